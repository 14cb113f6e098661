/*
 * A debug panel whose button handlers each read text fields at fixed node paths, parse the values,
 * and write them into the player singleton, the current save, or both. Most handlers then call
 * SaveCurSave so the change is stored, while the stat, consumable and item handlers do not call it
 * themselves. Gene split and assemble convert a gene string to and from indented JSON of its
 * parts, shown in a text box for editing. Numeric fields go through int.Parse, so empty or
 * non-numeric input throws FormatException before anything is written.
 */
using Godot;
using System.Collections.Generic;
using SELVILOR.Core;
using SELVILOR.Misc;
using static SELVILOR.Core.Player;

namespace SELVILOR.UI
{
    public partial class GMWindow : WindowBase
    {
        public override void _Ready()
        {
            base._Ready();

            // Prefills the field that GeneSplit reads with the saved gene, so it can be split
            // without typing.
            GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer3/LineEdit").Text = SaveSystem.Instance.CurSave.Gene;
        }

        public void ChangeMoney()
        {
            int newMoney = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer/LineEdit").Text);
            SaveSystem.Instance.Money = newMoney;
            SaveSystem.Instance.SaveCurSave();
        }

        /// <summary>
        /// The integer is cast straight to PlayerPhase with no range check, so 3 becomes
        /// (PlayerPhase)3. Growth is reset to 0 on both the player and the save so the two copies
        /// agree.
        /// </summary>
        public void ChangePhase()
        {
            int newPhase = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer4/LineEdit").Text);
            Player.Instance.CurPhase = (PlayerPhase)newPhase;
            Player.Instance.GrowthPoint = 0;
            SaveSystem.Instance.CurSave.GrowthPoint = 0;
            SaveSystem.Instance.CurSave.CurrentPhase = newPhase;
            SaveSystem.Instance.SaveCurSave();
        }

        public void ChangeGene()
        {
            var newGene = GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer2/LineEdit").Text;
            // The gene is set on AdultSkin first, so the skin passed to SetNewSkin already carries
            // it.
            Player.Instance.AdultSkin.SetGene(newGene);
            Player.Instance.SetNewSkin(Player.Instance.AdultSkin);
            SaveSystem.Instance.CurSave.Gene = newGene;
            SaveSystem.Instance.SaveCurSave();
        }

        public void GeneSplit()
        {
            // Reads the field filled in _Ready and writes the parts as indented JSON into the
            // GeneParts box, where they can be edited.
            var geneStr = GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer3/LineEdit").Text;
            var parts = GeneUtils.SplitGeneParts(geneStr);
            var str = Newtonsoft.Json.JsonConvert.SerializeObject(parts, Newtonsoft.Json.Formatting.Indented);
            GetNode<TextEdit>("Control/VBoxContainer/GeneParts").Text = str;
        }

        public void GeneAssemble()
        {
            var str = GetNode<TextEdit>("Control/VBoxContainer/GeneParts").Text;
            // Malformed JSON makes DeserializeObject throw. The rebuilt string goes to a different
            // field from the one GeneSplit reads.
            var part = Newtonsoft.Json.JsonConvert.DeserializeObject<PlayerAdultSkin.GeneParts>(str);

            var geneStr = GeneUtils.PartsToGeneString(part);

            GetNode<LineEdit>("Control/VBoxContainer/LineEdit").Text = geneStr;
        }

        public void OnCloseClicked()
        {
            QueueFree();
        }

        public void OnChestAddClicked()
        {
            int chestType = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer5/LineEdit").Text);
            // The chest is requested through the global PileChest signal rather than by changing
            // the save directly.
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, chestType, -1);
        }

        public void EditGuideStep()
        {
            int step = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer6/LineEdit").Text);
            // The step is stored on the profile with no bounds check and then saved.
            SaveSystem.Instance.CurProfile.step = step;
            SaveSystem.Instance.SaveCurSave();
        }

        public void AddConsumables()
        {
            int itemId = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer7/LineEdit").Text);
            int itemCount = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer7/LineEdit2").Text);
            // Hands the change to SaveSystem without calling SaveCurSave here.
            SaveSystem.Instance.AddConsumable(itemId, itemCount);
        }

        public void SetHealth()
        {
            int hp = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer8/LineEdit").Text);
            Player.Instance.HealthPoint = hp;
            SaveSystem.Instance.CurSave.HealthPoint = hp;
            SaveSystem.Instance.SaveCurSave();
        }

        public void SetStomach()
        {
            int mp = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer9/LineEdit").Text);
            Player.Instance.StomachPoint = mp;
            SaveSystem.Instance.CurSave.StomachPoint = mp;
            SaveSystem.Instance.SaveCurSave();
        }

        public void OnItemCollectClicked()
        {
            int itemId = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer10/LineEdit").Text);
            int itemCount = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer10/LineEdit2").Text);
            // The lookup runs on every pass, so an unknown id collects nothing and a count of 0 or
            // less skips the loop. A valid id with a count of 3 calls CollectItem three times.
            for (int i = 0; i < itemCount; i++)
            {
                if (GameData.Instance.TryGetGameItem(itemId, out var item))
                {
                    SaveSystem.Instance.CollectItem(item);
                }
            }
        }

        /// <summary>
        /// Each stat button adds a flat 100 to one player value and does not save.
        /// </summary>
        private void OnAddStrClicked()
        {
            Player.Instance.Strength += 100f;
        }

        private void OnAddIntClicked()
        {
            Player.Instance.Intelligence += 100f;
        }

        private void OnAddChaClicked()
        {
            Player.Instance.Charm += 100f;
        }

        private void OnAddLuckClicked()
        {
            Player.Instance.Fortune += 100f;
        }

        public void OnUnlockAllClicked()
        {
            // Collects every item whose enable flag is true.
            var items = GameData.Instance.FilterGameItems(item => item.enable == true);
            foreach (var item in items)
            {
                SaveSystem.Instance.CollectItem(item);
            }
            var genes = GameData.Instance.FilterGene(gene => true);
            foreach (var gene in genes)
            {
                // TryAdd leaves genes already in the dictionary untouched instead of throwing on a
                // duplicate key.
                SaveSystem.Instance.CurProfile.GeneUnlocked.TryAdd(gene.id, true);
            }
            // A single save runs after both loops rather than once per entry.
            SaveSystem.Instance.SaveCurSave();
        }

        public void UnlockGeneClicked()
        {
            int geneId = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer11/LineEdit").Text);
            SaveSystem.Instance.CurProfile.GeneUnlocked.TryAdd(geneId, true);
            SaveSystem.Instance.SaveCurSave();
        }

        public void OnSetPooClicked()
        {
            var poo = int.Parse(GetNode<LineEdit>("Control/VBoxContainer/HBoxContainer13/LineEdit").Text);
            Player.Instance.PooPoint = poo;
            SaveSystem.Instance.SaveCurSave();
        }
    }
}

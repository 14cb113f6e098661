/*
 * Draws one save slot and reports clicks on it. UpdateCellView takes the slot index and selection
 * state, reads the SaveSystem singleton and puts the cell in one of three states: a filled save,
 * an unlocked empty slot or a locked slot. A filled slot shows the sprite for the save's phase,
 * skinned from its stored gene. Both click handlers pass the index to the one registered callback,
 * with a flag that tells loading from unlocking.
 */
using Godot;
using System;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class SaveCell : Control
{

    [Export] Control unlockView;
    [Export] Control newView;
    [Export] Control selectedView;
    [Export] Control selfView;
    [Export] Control lockView;
    [Export] Control doUnlockView;
    [Export] Label textCost;
    [Export] public SpineSprite eggoAdultSpine;
    [Export] public SpineSprite eggoYouthSpine;
    [Export] public SpineSprite eggoBabySpine;
    [Export] public SpineSprite eggoEggSpine;

    /// <summary>
    /// Set on every UpdateCellView call and passed back through the click callback, so the handlers
    /// report whichever slot the cell last drew.
    /// </summary>
    int saveIndex;

    /// <summary>
    /// Holds a single listener, because registering replaces any earlier one. It is cleared in
    /// _ExitTree so the freed cell drops its reference to the owner.
    /// </summary>
    Action<int, bool> actSelfClick;

    public override void _Ready()
    {
    }

    public override void _ExitTree()
    {
        actSelfClick = null;
    }

    public void UpdateCellView(int index, bool isSelected)
    {
        saveIndex = index;
        selectedView.Visible = isSelected;
        // All four phase sprites are hidden first, so a reused cell never keeps a sprite from an
        // earlier save. If the phase matches no branch below, none is shown.
        eggoAdultSpine.Visible = false;
        eggoYouthSpine.Visible = false;
        eggoBabySpine.Visible = false;
        eggoEggSpine.Visible = false;

        // Indices below SaveList.Count are filled saves, indices below UnlockedSaveCount are empty
        // slots, and the rest are locked. For example, with 2 saves and 4 unlocked slots, indices
        // 2 and 3 are empty and index 4 is locked.
        if (saveIndex < SaveSystem.Instance.SaveList.Count)
        {
            //加载Cell
            unlockView.Visible = true;
            lockView.Visible = false;

            //如果是已进入存档，显示让用户进入存档
            if (SaveSystem.Instance.CurProfile.RecentSaveIdx == saveIndex)
            {
                selfView.Visible = true;
            }
            else
            {
                selfView.Visible = false;
            }

            //根据信息，加载对应命的的外观
            var saveJson = SaveSystem.Instance.SaveList[saveIndex];
            if (saveJson.CurrentPhase == (int)Player.PlayerPhase.Adult)
            {
                eggoAdultSpine.Visible = true;
                var skin = new PlayerAdultSkin();
                // Of the four phases, only the adult skin is given the stored skin dictionary
                // before the gene is applied.
                SaveSystem.Instance.ApplySkinDict(skin, saveJson.SkinDict);
                skin.SetGene(saveJson.Gene);
                skin.ApplyToSpine(eggoAdultSpine);
            }
            else if (saveJson.CurrentPhase == (int)Player.PlayerPhase.Youth)
            {
                eggoYouthSpine.Visible = true;
                var skin = new PlayerYouthSkin();
                skin.SetGene(saveJson.Gene);
                skin.ApplyToSpine(eggoYouthSpine);
            }
            else if (saveJson.CurrentPhase == (int)Player.PlayerPhase.Baby)
            {
                eggoBabySpine.Visible = true;
                var skin = new PlayerBabySkin();
                skin.SetGene(saveJson.Gene);
                skin.ApplyToSpine(eggoBabySpine);
            }
            else if (saveJson.CurrentPhase == (int)Player.PlayerPhase.Egg)
            {
                eggoEggSpine.Visible = true;
                // The egg sets a fixed skin name and then resets to the setup pose, instead of
                // building a skin object from the gene.
                eggoEggSpine.GetSkeleton().SetSkinByName("hong");
                eggoEggSpine.GetSkeleton().SetToSetupPose();
            }
        }
        else
        {
            selfView.Visible = false;
            //代表这是空位
            if (saveIndex < SaveSystem.Instance.CurProfile.UnlockedSaveCount)
            {
                //解锁过的位置为空, 等待加载新存档
                unlockView.Visible = true;
                lockView.Visible = false;
            }
            else
            {
                //这是未解锁的位置
                unlockView.Visible = false;
                lockView.Visible = true;
                // Only the first locked slot, whose index equals UnlockedSaveCount, offers
                // unlocking and shows the cost. With 4 unlocked slots, index 4 shows it and index
                // 5 does not.
                doUnlockView.Visible = saveIndex == SaveSystem.Instance.CurProfile.UnlockedSaveCount;
                if (doUnlockView.Visible)
                {
                    var cost = SaveSystem.Instance.GetUnlockSaveCost();
                    textCost.Text = cost.ToString();
                }
            }
        }
    }

    public void RegisterSaveCellClickEvent(Action<int, bool> action)
    {
        actSelfClick = action;
    }

    private void OnBtnLoadSaveClick()
    {
        GD.Print("OnBtnLoadSaveClick");
        // The true flag marks a load request; the unlock handler sends false for the same index.
        actSelfClick?.Invoke(saveIndex, true);
    }

    private void OnUnlockSaveClick()
    {
        GD.Print("UnlockSaveClick");
        actSelfClick?.Invoke(saveIndex, false);
    }
}

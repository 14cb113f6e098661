/*
 * Shows the player's appearance genes for one body part at a time, next to the character's name,
 * generation, money-saving numbers and four attribute values. Init hooks up the tab bar, the money
 * signal and the name edit once. On every call it then refreshes the labels, builds
 * partUnlockedTypes from the profile's unlock maps, sets the spines and fills the grid with the
 * "skin_color" tab. InitTab rebuilds the grid of CollectionItem views, setting lock state, the
 * check mark on the worn variant and a progress percentage. Item signals come back here to place
 * the selection frame and the tooltips and to toggle the color sub-panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;
using Array = System.Array;
using Color = Godot.Color;
using Label = Godot.Label;
using LabelSettings = Godot.LabelSettings;

namespace SELVILOR.UI;

public partial class GeneCollection : Control
{
    private static List<int> earGeneIds = [4143, 4116, 4008, 4035, 4062, 4089];

    [Export] public SpineSprite spine;
    [Export] public SpineSprite eggSpine;
    [Export] public SpineSprite babySpine;
    [Export] public SpineSprite youthSpine;
    [Export] public Label progressLabel;
    [Export] public Label geneLabel;
    [Export] public TextureProgressBar progressBar;
    [Export] public Control geneItemContainer;
    [Export] public PackedScene geneItemPrefab;
    [Export] public TabBar tabBar;
    [Export] public Selection selection;
    [Export] public LineEdit eggoNameEdit;
    [Export] public Label eggoSaveMoneySpeed;
    [Export] public Label eggoSavedMoney;
    [Export] public Label generationLabel;
    [Export] public TextureRect generationSprite;
    [Export] public Label eggoStrengthLabel;
    [Export] public Label eggoIntelligenceLabel;
    [Export] public Label eggoCharmLabel;
    [Export] public Label eggoFortuneLabel;
    [Export] public ColorSubPanel colorSubPanel;
    [Export] public Control lockedTips;
    [Export] public Control propTips;
    [Export] public Label propTipsLabel;
    [Export] public Control geneTips;

    /// <summary>
    /// Holds the item whose color sub-panel is open. An empty target means no item owns the panel,
    /// so the next arrow click opens it instead of closing it.
    /// </summary>
    private System.WeakReference<CollectionItem> subPanelShowItem = new(null);
    /// <summary>
    /// Built in InitSpine from the player's adult skin, with the backpack and machine arm cleared.
    /// InitTab reads it to decide which item gets the check mark, so InitSpine must run before the
    /// first InitTab.
    /// </summary>
    private PlayerAdultSkin eggoSkin;
    private bool inited = false;
    /// <summary>
    /// Maps a part name to the geneIndex values unlocked for that part. Only Contains is used on
    /// these lists, so duplicate indices do no harm.
    /// </summary>
    private Dictionary<string, List<int>> partUnlockedTypes = new();

    public void Init()
    {
        // Guards the subscriptions so that repeated Init calls don't attach the handlers twice;
        // the refresh below runs on every call.
        if (!inited)
        {
            tabBar.selection = selection;
            tabBar.TabChanged += OnTabChanged;
            GlobalSignals.Instance.PlayerSavedMoneyChanged += OnPlayerSavedMoneyChanged;
            eggoNameEdit.TextChanged += OnNameEditChanged;
            inited = true;
        }

        eggoNameEdit.Text = SaveSystem.Instance.CurSave.Name;
        generationLabel.Text = SaveSystem.Instance.CurSave.Generation.ToString(CultureInfo.InvariantCulture);
        ImageUtils.SetGenerationIcon(generationSprite, SaveSystem.Instance.CurSave.Generation);
        // The speed is scaled by 60 and shown without decimals: a saveMoneySpeed of 0.5 displays
        // as 30.
        eggoSaveMoneySpeed.Text = $"{Player.Instance.saveMoneySpeed * 60f:N0}";
        eggoSavedMoney.Text = $"{Player.Instance.CurrentSaveMoney:N0}/{Player.Instance.saveMoneyMax:N0}";
        eggoStrengthLabel.Text = Player.Instance.Strength.ToString(CultureInfo.InvariantCulture);
        eggoIntelligenceLabel.Text = Player.Instance.Intelligence.ToString(CultureInfo.InvariantCulture);
        eggoCharmLabel.Text = Player.Instance.Charm.ToString(CultureInfo.InvariantCulture);
        eggoFortuneLabel.Text = Player.Instance.Fortune.ToString(CultureInfo.InvariantCulture);
        // Editing stays off until OnEditNameClicked turns it on.
        eggoNameEdit.Editable = false;
        // The order matters: InitSpine sets eggoSkin, and InitTab reads it for the check marks.
        InitPartTypeUnlocked();
        InitSpine();
        InitTab("skin_color");
    }

    private void InitPartTypeUnlocked()
    {
        partUnlockedTypes.Clear();
        // A gene id that GameData can't resolve is skipped. Only the key is used here, so an entry
        // counts as unlocked even when its flag is false.
        foreach (var (geneId, unlocked) in SaveSystem.Instance.CurProfile.GeneUnlocked)
        {
            if (GameData.Instance.TryFindGene(geneId, out var gene))
            {
                if (!partUnlockedTypes.ContainsKey(gene.part))
                {
                    partUnlockedTypes.Add(gene.part, new List<int>());
                }

                partUnlockedTypes[gene.part].Add(gene.geneIndex);
                Log.Debug($"[GeneCollection] add partUnlockedTypes part: {gene.part} geneIndex: {gene.geneIndex}");
            }
        }

        foreach (var kvp in SaveSystem.Instance.CurProfile.EarGeneUnlocked)
        {
            int earId = kvp.Key;
            // Ear keys are ear part indices, which is what lookups compare against geneIndex. The
            // ear list is created if the first loop added none.
            if (!partUnlockedTypes.ContainsKey("ear"))
            {
                partUnlockedTypes.Add("ear", new List<int>());
            }

            partUnlockedTypes["ear"].Add(earId);
            Log.Debug($"[GeneCollection] add partUnlockedTypes part: ear geneIndex: {earId}");
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Removes the handlers Init attached to objects that outlive this node.
        GlobalSignals.Instance.PlayerSavedMoneyChanged -= OnPlayerSavedMoneyChanged;
        eggoNameEdit.TextChanged -= OnNameEditChanged;
    }

    private void OnNameEditChanged(string text)
    {
        // Trims the text with GetSubStringByLength(14) and writes it back. It then moves the caret
        // to the end so typing continues after the trimmed text, and saves the name at once.
        var res = text.GetSubStringByLength(14);
        eggoNameEdit.Text = res;
        eggoNameEdit.CaretColumn = res.Length;
        SaveSystem.Instance.SetNewName(res);
        SaveSystem.Instance.SaveCurSave();
    }

    public void OnEditNameClicked()
    {
        eggoNameEdit.Editable = true;
        eggoNameEdit.SetSelectAllOnFocus(true);
        eggoNameEdit.GrabFocus();
    }

    private void OnPlayerSavedMoneyChanged(int oldSaveMoney, int newSaveMoney)
    {
        eggoSavedMoney.Text = $"{newSaveMoney}/{Player.Instance.saveMoneyMax}";
    }

    private void OnTabChanged(int index)
    {
        // Tab index maps to part: 0 skin_color, 1 ear, 2 cheek, 3 eye, 4 mouth, 5 face_trait. Any
        // other index leaves the grid as it is but still hides the sub-panel.
        switch (index)
        {
            case 0:
                InitTab("skin_color");
                break;
            case 1:
                InitTab("ear");
                break;

            case 2:
                OnCheekClicked();
                break;

            case 3:
                InitTab("eye");
                break;
            case 4:
                InitTab("mouth");
                break;
            case 5:
                InitTab("face_trait");
                break;
        }

        // The open sub-panel was placed for an item of the previous grid, so every tab change
        // hides it.
        colorSubPanel.Visible = false;
    }

    private void InitSpine()
    {
        // Each listed phase shows exactly one spine; Old reuses babySpine, as Baby does. An
        // unlisted phase leaves visibility unchanged.
        switch (Player.Instance.CurPhase)
        {
            case Player.PlayerPhase.Egg:
                eggSpine.Visible = true;
                spine.Visible = false;
                babySpine.Visible = false;
                youthSpine.Visible = false;
                break;
            case Player.PlayerPhase.Baby:
                eggSpine.Visible = false;
                spine.Visible = false;
                babySpine.Visible = true;
                youthSpine.Visible = false;
                break;
            case Player.PlayerPhase.Adult:
                eggSpine.Visible = false;
                spine.Visible = true;
                babySpine.Visible = false;
                youthSpine.Visible = false;
                break;
            case Player.PlayerPhase.Old:
                eggSpine.Visible = false;
                spine.Visible = false;
                babySpine.Visible = true;
                youthSpine.Visible = false;
                break;
            case Player.PlayerPhase.Youth:
                eggSpine.Visible = false;
                spine.Visible = false;
                babySpine.Visible = false;
                youthSpine.Visible = true;
                break;
            default:
                break;
        }

        // All three skins are applied whatever the phase, so hidden spines are kept up to date
        // too.
        string geneSequence = SaveSystem.Instance.CurSave.Gene;
        geneLabel.Text = geneSequence;
        eggoSkin = new PlayerAdultSkin(Player.Instance.AdultSkin);
        eggoSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
        eggoSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
        eggoSkin.ApplyToSpine(spine);

        // Baby and youth looks are derived only from the gene string.
        PlayerBabySkin babySkin = new PlayerBabySkin();
        babySkin.SetGene(geneSequence);
        babySkin.ApplyToSpine(babySpine);

        PlayerYouthSkin youthSkin = new();
        youthSkin.SetGene(geneSequence);
        youthSkin.ApplyToSpine(youthSpine);
    }

    private IEnumerable<Gene> GetSkinColors()
    {
        // Yields every skin color whose id GameData resolves, unlocked or not. The one exception
        // is 1037 and 1038, which appear only once their id is in GeneUnlocked.
        foreach (var kv in PlayerAdultSkin.SkinColorsToId)
        {
            if (GameData.Instance.TryFindGene(kv.Value, out var gene))
            {
                if ((kv.Value == 1037 || kv.Value == 1038) && !SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(kv.Value))
                {
                    continue;
                }

                yield return gene;
            }
        }
    }

    private IEnumerable<Gene> GetEars()
    {
        // Only genes flagged styleRepresent are listed, so the grid holds one item per style of
        // the part.
        return GameData.Instance.FilterGene(g => g.part is "ear" && g.styleRepresent);
    }
    
    private IEnumerable<Gene> GetEyes()
    {
        return GameData.Instance.FilterGene(g => g.part is "eye" && g.styleRepresent);
    }
    
    private IEnumerable<Gene> GetCheek()
    {
        return GameData.Instance.FilterGene(g => g.part is "cheek" && g.styleRepresent);
    }
    
    private IEnumerable<Gene> GetMouth()
    {
        return GameData.Instance.FilterGene(g => g.part is "mouth" && g.styleRepresent);
    }

    private IEnumerable<Gene> GetFaceTrait()
    {
        return GameData.Instance.FilterGene(g => g.part is "face_trait" && g.styleRepresent);
    }

    private void InitTab(string part)
    {
        geneItemContainer.RemoveAllChildren();
        // Sorting on the bool puts unlocked genes first. OrderByDescending is stable, so each
        // group keeps its source order. An unknown part gives an empty list.
        IEnumerable<Gene> geneList = part switch
        {
            "skin_color" => GetSkinColors().OrderByDescending(g => SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)),
            "ear" => GetEars().OrderByDescending(g => SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)),
            "eye" => GetEyes().OrderByDescending(g => SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)),
            "cheek" => GetCheek().OrderByDescending(g => SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)),
            "mouth" => GetMouth().OrderByDescending(g => SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)),
            "face_trait" => GetFaceTrait().OrderByDescending(g => SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)),
            _ => [],
        };

        int unlockCount = 0;
        foreach (var gene in geneList)
        {
            var view = geneItemPrefab.Instantiate<CollectionItem>();
            // These parts hide the sub-panel arrow, so clicking them never opens the color panel.
            // Ear, eye and cheek keep the arrow.
            if (gene.part == "skin_color" || gene.part == "mouth" || gene.part == "face_trait")
            {
                view.ShowSubPanelArrow(false);
            }

            view.SetData(gene, SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(gene.id));
            view.Connect(CollectionItem.SignalName.HoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
            view.Connect(CollectionItem.SignalName.HoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
            view.Connect(CollectionItem.SignalName.ItemClicked, Callable.From<CollectionItem>(OnItemClicked));
            view.Connect(CollectionItem.SignalName.SubPanelArrowClicked, Callable.From<CollectionItem>(OnSubPanelArrowClicked));

            // Ears differ from the other parts only in the check mark: it compares geneIndex, so
            // the worn ear's style is marked whichever color variant is worn.
            if (part == "ear")
            {
                view.SetRedPointBasePath("root/collection/gene/" + gene.part);
                Log.Debug($"[GeneCollection] partEnum: {gene.part} geneIndex: {gene.geneIndex} {partUnlockedTypes.ContainsKey(gene.part)}");
                if (partUnlockedTypes.TryGetValue(gene.part, out var list1))
                {
                    Log.Debug("[GeneCollection] list1: " + list1.ToDetailString());
                }

                // Display lock state comes from partUnlockedTypes by part and geneIndex, not by
                // this gene's id. An item therefore shows unlocked when any unlocked gene of the
                // same part shares its index.
                if (partUnlockedTypes.TryGetValue(gene.part, out var list) && list.Contains(gene.geneIndex))
                {
                    view.SetLocked(false);
                }
                else
                {
                    view.SetLocked(true);
                }

                // The progress count needs this exact id with a true flag, which is stricter than
                // the lock display above.
                if (SaveSystem.Instance.CurProfile.GeneUnlocked.TryGetValue(gene.id, out var locked) && locked)
                {
                    unlockCount++;
                }

                if (eggoSkin.TryGetSkinPartId(PlayerAdultSkin.StringToPart(part), out int earId) && GameData.Instance.TryFindGene(earId, out var earGene))
                {
                    view.SetCheckMarkVisible(earGene.geneIndex == gene.geneIndex);
                }
            }
            else
            {
                view.SetRedPointBasePath("root/collection/gene/" + gene.part);
                // Same rule as for ears: unlocked when any unlocked gene of this part has the same
                // geneIndex.
                if (partUnlockedTypes.TryGetValue(gene.part, out var list) && list.Contains(gene.geneIndex))
                {
                    view.SetLocked(false);
                }
                else
                {
                    view.SetLocked(true);
                }

                if (SaveSystem.Instance.CurProfile.GeneUnlocked.TryGetValue(gene.id, out var locked) && locked)
                {
                    unlockCount++;
                }

                // For non-ear parts the mark needs an exact id match. If the worn id belongs to a
                // gene that isn't in the list, no item is marked.
                if (eggoSkin.TryGetSkinPartId(PlayerAdultSkin.StringToPart(part), out int skinId))
                {
                    view.SetCheckMarkVisible(skinId == gene.id);
                }
            }

            geneItemContainer.AddChild(view);
        }
        
        // Count() enumerates the query a second time. With 3 of 8 genes counted, progress is
        // 0.375: the bar gets the truncated 37 and the label rounds 37.5 to "38%".
        float progress = unlockCount / (float)geneList.Count();
        progressBar.Value = (int)(progress * 100);
        progressLabel.Text = $"{progress * 100:0}%";
    }

    private void OnItemHoverEntered(CollectionItem view)
    {
        // Centers the selection frame on the item and sizes it to match.
        var pos = view.GlobalPosition + view.Size * 0.5f;
        selection.MoveTo(pos, view.Size);
        // Items past x 700 get the tip on their left side, others on their right. An item at x 750
        // with a 200-wide tip puts the tip at x 550.
        if (view.GlobalPosition.X > 700)
        {
            geneTips.GlobalPosition = view.GlobalPosition - new Vector2(geneTips.Size.X, 0);
        }
        else
        {
            geneTips.GlobalPosition = view.GlobalPosition + new Vector2(view.Size.X, 0);
        }

        geneTips.Visible = true;
        // The tip's text is the localized string for the key "Gene_name_" plus the gene id.
        string textId = $"Gene_name_{view.gene.id}";
        GetNode<Label>("GeneTips/Name").Text = Tr(textId);
    }

    private void OnItemHoverExited(CollectionItem view)
    {
        selection.Visible = false;
        geneTips.Visible = false;
    }

    private void OnItemClicked(CollectionItem view)
    {
        // Any gene without a GeneUnlocked key ignores clicks. For skin color a click only moves
        // the check mark within the grid; eggoSkin and the save are left unchanged.
        var gene = view.gene;
        var part = PlayerAdultSkin.StringToPart(gene.part);
        if (part == PlayerAdultSkin.PlayerAdultSkinPart.SkinColor)
        {
            if (!SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(gene.id))
            {
                return;
            }

            foreach (var child in geneItemContainer.IterateChildren<CollectionItem>())
            {
                child.SetCheckMarkVisible(gene.id == child.gene.id);
            }
        }
        else if (part == PlayerAdultSkin.PlayerAdultSkinPart.Ear)
        {
            if (!SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(gene.id))
            {
                return;
            }

            // Mouth and face_trait items have the arrow hidden, so for them this branch does
            // nothing.
            if (view.IsSubPanelArrowVisible())
            {
                OnSubPanelArrowClicked(view);
            }
        }
        else
        {
            if (!SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(gene.id))
            {
                return;
            }

            if (view.IsSubPanelArrowVisible())
            {
                OnSubPanelArrowClicked(view);
            }
        }
    }

    private void OnSubPanelArrowClicked(CollectionItem view)
    {
        // Acts as a toggle. Clicking the item that owns the panel closes it. Clicking another
        // item, or clicking when no item owns the panel, moves the panel to the clicked item.
        if (subPanelShowItem.TryGetTarget(out CollectionItem oldSelectedItem))
        {
            if (oldSelectedItem == view)
            {
                colorSubPanel.Visible = false;
                subPanelShowItem = new(null);
            }
            else
            {
                subPanelShowItem = new(view);
                // The panel is set up by part and geneIndex, so it covers the style as a whole
                // rather than one gene id.
                colorSubPanel.InitPanel(view.gene.part, view.gene.geneIndex);
                colorSubPanel.GlobalPosition = GetSubPanelGlobalPosition(view);
                colorSubPanel.Visible = true;
            }
        }
        else
        {
            subPanelShowItem = new(view);
            colorSubPanel.InitPanel(view.gene.part, view.gene.geneIndex);
            colorSubPanel.GlobalPosition = GetSubPanelGlobalPosition(view);
            colorSubPanel.Visible = true;
        }
    }

    private Vector2 GetSubPanelGlobalPosition(CollectionItem view)
    {
        // Placement treats the grid as 4 columns, using the view's index among the container's
        // children. If the view isn't among them, the panel drops just below the view.
        int index = geneItemContainer.GetChildren().IndexOf(view);
        if (index == -1)
        {
            GD.PushError("clicked view is not found");
            return view.GlobalPosition + new Vector2(0, view.Size.Y);
        }

        int col = index % 4;
        GD.Print($"GeneCollection, col is {col}");
        GD.Print($"y position is {view.GlobalPosition.Y + view.Size.Y}");
        float xOffset = 0;
        float yOffset = 0;
        // In columns 2 and 3 the panel shifts left so its right edge lines up with the item's.
        // Index 6 is column 2: with a 400-wide panel and a 100-wide item, the panel starts 300
        // left of the item.
        if (col >= 2)
        {
            xOffset = colorSubPanel.Size.X - view.Size.X;
        }

        // When the item's bottom is past y 800, yOffset equals the panel height plus the item
        // height. The result is item y minus panel height, so the panel sits directly above the
        // item.
        if (view.GlobalPosition.Y + view.Size.Y > 800)
        {
            yOffset = colorSubPanel.Size.Y + view.Size.Y;
        }

        return view.GlobalPosition + new Vector2(0 - xOffset, view.Size.Y - yOffset);
    }

    /// <summary>
    /// Button handlers for single parts simply rebuild the grid for that part.
    /// </summary>
    public void OnSkinColorClicked()
    {
        InitTab("skin_color");
    }

    public void OnEarClicked()
    {
        InitTab("ear");
    }

    public void OnCheekClicked()
    {
        InitTab("cheek");
    }

    public void OnStrengthHoverEnter()
    {
        // Each attribute tip has its own fixed position; the four lie about 100 apart on one row.
        propTips.Position = new Vector2(199, 82);
        propTips.Visible = true;
        propTipsLabel.Text = Tr("PropStrengthTips");
    }

    public void OnIntelligenceHoverEnter()
    {
        propTips.Position = new Vector2(297, 82);
        propTips.Visible = true;
        propTipsLabel.Text = Tr("PropIntelligenceTips");
    }

    public void OnCharmHoverEnter()
    {
        propTips.Position = new Vector2(397, 82);
        propTips.Visible = true;
        propTipsLabel.Text = Tr("PropCharmTips");
    }

    public void OnFortuneHoverEnter()
    {
        propTips.Position = new Vector2(497, 82);
        propTips.Visible = true;
        propTipsLabel.Text = Tr("PropFortuneTips");
    }

    public void OnPropHoverExit()
    {
        propTips.Visible = false;
    }

    private async void ShowLockedTips()
    {
        selection.Visible = false;
        lockedTips.Visible = true;
        // Keeps the locked tip up for 1.5 seconds. The true argument lets the timer run even while
        // the tree is paused.
        await ToSignal(GetTree().CreateTimer(1.5f, true), Timer.SignalName.Timeout);
        lockedTips.Visible = false;
    }

    public void OnEyeClicked()
    {
        InitTab("eye");
    }

    public void OnTraitClick()
    {
        InitTab("face_trait");
    }
}

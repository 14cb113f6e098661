/*
 * Lets the player rename their eggo and choose among owned genes for each face part, previewing
 * the result on a Spine sprite before committing. _Ready copies the saved gene string into
 * previewGene, builds the owned-gene sets from the profile, and fills the first tab; each tab
 * change rebuilds the item list for one part. Clicking an item splits previewGene into parts,
 * overwrites the chosen part, rejoins the string and redraws the preview; eye and cheek items can
 * also open a sub-panel of owned color variants. The save and the player stay unchanged until
 * OnConfirmClicked writes the name and gene, updates the adult and baby skins, saves and emits
 * signals.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.Misc;
using SELVILOR.Core;

namespace SELVILOR.UI
{

    public partial class EditEggoWindow : WindowBase
    {
        /// <summary>
        /// Spine sprite that shows previewSkin; redrawn after every pick.
        /// </summary>
        [Export]
        public SpineSprite previewSpine;
        [Export]
        public Control itemContainer;
        [Export]
        public PackedScene itemPrefab;
        [Export]
        public TabBar tabBar;
        /// <summary>
        /// Highlight that moves onto the hovered item; hidden on tab change and on a sub-panel
        /// pick.
        /// </summary>
        [Export]
        public Selection selection;
        /// <summary>
        /// Pop-up holding variants of one style; its Visible flag is the open/closed state that
        /// OnArrowClicked toggles.
        /// </summary>
        [Export]
        public Control subPanel;
        /// <summary>
        /// Parent of the sub-panel items; cleared and refilled each time the sub-panel opens.
        /// </summary>
        [Export]
        public Control subPanelContainer;
        /// <summary>
        /// Shown for two seconds when confirm is pressed with a blank name.
        /// </summary>
        [Export]
        public Control emptyNameTips;

        /// <summary>
        /// Looked up by path relative to this window on every access.
        /// </summary>
        Control guideArrow => GetNode<Control>("Control/ConfirmButton/GuideArrow");

        // 预览基因
        string previewGene;
        // 预览成体皮肤
        PlayerAdultSkin previewSkin;

        /// <summary>
        /// Default name, so confirm passes the blank check unless the player clears the field.
        /// </summary>
        private string eggoName = "艾果";

        /// <summary>
        /// Every unlocked gene id of any part; the sub-panel filters variants against it.
        /// </summary>
        private HashSet<int> ownedGenes = new HashSet<int>();
        /// <summary>
        /// Skin colors are keyed by gene id, matching the g.id test in InitTabSkinColor.
        /// </summary>
        private HashSet<int> ownedSkinColors = new HashSet<int>();
        /// <summary>
        /// Ear, cheek, eye and mouth sets hold geneIndex, not id, so owning any gene of a style
        /// makes every listed gene with that index available.
        /// </summary>
        private HashSet<int> ownedEarTypes = new HashSet<int>();
        private HashSet<int> ownedCheekTypes = new HashSet<int>();
        private HashSet<int> ownedEyeTypes = new HashSet<int>();
        private HashSet<int> ownedMouthTypes = new HashSet<int>();
        /// <summary>
        /// Face traits are keyed by gene id, like skin colors.
        /// </summary>
        private HashSet<int> ownedFaceTraits = new HashSet<int>();

        /// <summary>
        /// Arrow visibility follows the guide state each time the window opens.
        /// </summary>
        public override void OnOpen(object args)
        {
            // 如果已完成编辑机的引导
            if (GuideSystem.Instance.IsGuideFinished())
            {
                guideArrow.Visible = false;
            }
            else
            {
                guideArrow.Visible = true;
            }

            // Moves the arrow up to y = -40 over one second, then back to y = -6; SetLoops(0)
            // repeats the pair endlessly.
            var tween = CreateTween();
            tween.TweenProperty(guideArrow, "position:y", -40f, 1.0f);
            tween.TweenProperty(guideArrow, "position:y", -6f, 1.0f);
            tween.SetLoops(0);
        }

        public override void _Ready()
        {
            // Base setup runs before the preview and tabs are built.
            base._Ready();

            // 初始化预览基因
            previewGene = SaveSystem.Instance.CurSave.Gene;
            // 初始化成体皮肤
            previewSkin = new PlayerAdultSkin(Player.Instance.AdultSkin);
            // Backpack and machine arm are cleared on the preview object, so the preview shows the
            // body without them.
            previewSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            previewSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
            previewSkin.ApplyToSpine(previewSpine);

            // Unsubscribed again in _ExitTree.
            tabBar.TabChanged += OnTabChanged;

            // Must run before InitTab, because every tab filter reads the owned sets.
            PrepareData();
            InitTab("skin_color");
        }

        /// <summary>
        /// 准备数据: 筛选已有的基因
        /// </summary>
        private void PrepareData()
        {
            // Cleared first so a second call cannot keep genes from an earlier profile.
            ownedGenes.Clear();
            ownedSkinColors.Clear();
            ownedEarTypes.Clear();
            ownedCheekTypes.Clear();
            ownedEyeTypes.Clear();
            ownedMouthTypes.Clear();
            ownedFaceTraits.Clear();

            // Every key in GeneUnlocked counts as owned; the paired unlocked value is not read.
            foreach (var (geneId, unlocked) in SaveSystem.Instance.CurProfile.GeneUnlocked)
            {
                ownedGenes.Add(geneId);

                // Ids missing from GameData stay only in ownedGenes; parts outside the six listed
                // here are ignored.
                if (GameData.Instance.TryFindGene(geneId, out var g))
                {
                    if (g.part == "skin_color")
                    {
                        ownedSkinColors.Add(geneId);
                    }
                    else if (g.part == "ear")
                    {
                        ownedEarTypes.Add(g.geneIndex);
                    }
                    else if (g.part == "cheek")
                    {
                        ownedCheekTypes.Add(g.geneIndex);
                    }
                    else if (g.part == "eye")
                    {
                        ownedEyeTypes.Add(g.geneIndex);
                    }
                    else if (g.part == "mouth")
                    {
                        ownedMouthTypes.Add(g.geneIndex);
                    }
                    else if (g.part == "face_trait")
                    {
                        ownedFaceTraits.Add(geneId);
                    }
                }
            }

        }

        public override void _ExitTree()
        {
            base._ExitTree();
            // Matches the subscription in _Ready.
            tabBar.TabChanged -= OnTabChanged;
        }

        /// <summary>
        /// Fire-and-forget: shows the tip, waits on a two-second scene-tree timer, then hides it.
        /// </summary>
        private async void ShowEmptyNameTips()
        {
            emptyNameTips.Visible = true;
            await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout);
            emptyNameTips.Visible = false;
        }

        public void OnConfirmClicked()
        {
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

            // A null, empty or whitespace-only name stops here, after the click sound, with
            // nothing saved.
            if (string.IsNullOrWhiteSpace(eggoName))
            {
                ShowEmptyNameTips();
                return;
            }

            // 保存名字
            SaveSystem.Instance.SetNewName(eggoName);

            // The method keeps running after closing: gene, skins, save and signals follow in that
            // order.
            CloseSelf();
            // 应用预览基因
            SaveSystem.Instance.CurSave.Gene = previewGene;
            // 应用成体皮肤
            var newSkin = new PlayerAdultSkin(Player.Instance.AdultSkin);
            // Built from the player's current adult skin, so it keeps the backpack and arm that
            // the preview cleared.
            newSkin.SetGene(previewGene);
            Player.Instance.SetNewSkin(newSkin);

            // 应用到 Player.BabySkin
            var geneParts = GeneUtils.SplitGeneParts(previewGene);
            // The baby skin starts empty and takes only the gene.
            var newBabySkin = new PlayerBabySkin();
            newBabySkin.SetGene(previewGene);
            Player.Instance.SetBabySkin(newBabySkin);

            // Runs after the gene and skins are set, so the written save holds the new gene.
            SaveSystem.Instance.SaveCurSave();

            // The window's own signal fires first, then the global edit signal.
            EmitSignalEditConfirmed();
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.EggoGeneEdited);
        }

        private void InitTab(string part)
        {
            // An unknown part name leaves the list empty.
            itemContainer.RemoveAllChildren();

            if (part == "skin_color")
            {
                InitTabSkinColor();
            }
            else if (part == "ear")
            {
                InitTabEar();
            }
            else if (part == "cheek")
            {
                InitTabCheek();
            }
            else if (part == "eye")
            {
                InitTabEye();
            }
            else if (part == "mouth")
            {
                InitTabMouth();
            }
            else if (part == "face_trait")
            {
                InitTabFaceTrait();
            }
        }

        private void InitTabSkinColor()
        {
            // Skin colors skip the styleRepresent filter; higher rare values come first, and
            // arrows are hidden because skin colors have no sub-panel.
            var genes = GameData.Instance.FilterGene(g => g.part == "skin_color" && ownedSkinColors.Contains(g.id)).OrderByDescending(g => g.rare);

            foreach (var gene in genes)
            {
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                item.SetData(gene);
                item.ShowArrow(false);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClicked));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                itemContainer.AddChild(item);
            }
        }

        private void InitTabEar()
        {
            Log.Debug($"[EditEggoWindow] InitTabEar {ownedEarTypes.ToDetailString()}");

            // Example: an owned ear gene with geneIndex 3 lists every styleRepresent ear gene
            // whose geneIndex is 3, even if that id itself is not unlocked.
            var genes = GameData.Instance.FilterGene(g => g.part == "ear" && g.styleRepresent && ownedEarTypes.Contains(g.geneIndex)).OrderByDescending(g => g.rare);

            foreach (var gene in genes)
            {
                Log.Debug($"[EditEggoWindow] ear gene.id: {gene.id}");
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                item.SetData(gene);
                item.ShowArrow(false);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClicked));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                itemContainer.AddChild(item);
            }
        }

        private void InitTabCheek()
        {
            // Cheek items keep their arrow and connect ArrowClicked, so variants sharing a
            // geneIndex are reached through the sub-panel.
            var genes = GameData.Instance.FilterGene(g => g.part == "cheek" && g.styleRepresent && ownedCheekTypes.Contains(g.geneIndex)).OrderByDescending(g => g.rare);

            foreach (var gene in genes)
            {
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                item.SetData(gene);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClicked));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                item.Connect(GeneItem.SignalName.ArrowClicked, Callable.From<GeneItem>(OnArrowClicked));
                itemContainer.AddChild(item);
            }
        }

        private void InitTabEye()
        {
            // Eye items are built like cheeks, with an arrow leading to color variants.
            var genes = GameData.Instance.FilterGene(g => g.part == "eye" && g.styleRepresent && ownedEyeTypes.Contains(g.geneIndex)).OrderByDescending(g => g.rare);

            foreach (var gene in genes)
            {
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                item.SetData(gene);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClicked));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                item.Connect(GeneItem.SignalName.ArrowClicked, Callable.From<GeneItem>(OnArrowClicked));
                itemContainer.AddChild(item);
            }
        }

        private void InitTabMouth()
        {
            // Mouth items hide the arrow; a pick sets only the geneIndex.
            var genes = GameData.Instance.FilterGene(g => g.part == "mouth" && g.styleRepresent && ownedMouthTypes.Contains(g.geneIndex)).OrderByDescending(g => g.rare);

            foreach (var gene in genes)
            {
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                item.SetData(gene);
                item.ShowArrow(false);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClicked));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                itemContainer.AddChild(item);
            }
        }

        private void InitTabFaceTrait()
        {
            // Face traits are matched by id and must also be flagged styleRepresent.
            var genes = GameData.Instance.FilterGene(g => g.part == "face_trait" && g.styleRepresent && ownedFaceTraits.Contains(g.id)).OrderByDescending(g => g.rare);

            foreach (var gene in genes)
            {
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                item.SetData(gene);
                item.ShowArrow(false);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClicked));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                itemContainer.AddChild(item);
            }
        }

        /// <summary>
        /// Example: an item at (100, 200) with width 80 gives a size of (80, 80), a center of (140,
        /// 240) and a target of (140, 250).
        /// </summary>
        private void OnItemHoverEntered(GeneItem view)
        {
            Vector2 viewSize = new Vector2(view.Size.X, view.Size.X);
            Vector2 viewBottomMiddle = view.GlobalPosition + viewSize * 0.5f;
            Vector2 centerPos = new Vector2(viewBottomMiddle.X, viewBottomMiddle.Y + 10);
            selection.MoveTo(centerPos, viewSize);
        }

        /// <summary>
        /// Handles picks from the sub-panel: closes it, hides the highlight, then applies the
        /// chosen variant.
        /// </summary>
        private void OnItemClickedSubPanel(GeneItem view)
        {
            subPanel.Visible = false;
            selection.Visible = false;

            var gene = view.gene;
            Log.Debug($"[EditEggoWindow] OnItemClickedSubPanel gene: {gene.id}");
            // Only the chosen part is overwritten; all other parts keep their preview values.
            var geneParts = GeneUtils.SplitGeneParts(previewGene);

            if (gene.part == "skin_color")
            {
                var (skinColor, skinColorDark) = PlayerAdultSkin.FindSkinColorById(gene.id);
                Log.Debug($"[EditEggoWindow] skinColor: {skinColor} skinColorDark: {skinColorDark}");
                geneParts.skinColor = skinColor;
                geneParts.skinColorDark = skinColorDark;
            }
            else if (gene.part == "ear")
            {
                geneParts.ear = gene.geneIndex;
            }
            else if (gene.part == "eye")
            {
                geneParts.eye = gene.geneIndex;
                // Eye and cheek also take colorIndex, so the chosen variant's color applies.
                geneParts.eyeColor = gene.colorIndex;
            }
            else if (gene.part == "cheek")
            {
                geneParts.cheek = gene.geneIndex;
                geneParts.cheekColor = gene.colorIndex;
            }
            else if (gene.part == "mouth")
            {
                geneParts.mouth = gene.geneIndex;
            }
            else if (gene.part == "face_trait")
            {
                geneParts.faceTrait = gene.geneIndex;
            }

            // Rejoined so later picks and confirm read the updated string.
            previewGene = GeneUtils.PartsToGeneString(geneParts);

            // 应用预览基因
            previewSkin = new PlayerAdultSkin(Player.Instance.AdultSkin);
            previewSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            previewSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
            previewSkin.SetGene(previewGene);
            previewSkin.ApplyToSpine(previewSpine);
        }

        /// <summary>
        /// Handles picks from the main list; eye and cheek may open the sub-panel instead of
        /// applying.
        /// </summary>
        private void OnItemClicked(GeneItem view)
        {
            var gene = view.gene;
            Log.Debug($"[EditEggoWindow] OnItemClicked gene: {gene.id}");
            var geneParts = GeneUtils.SplitGeneParts(previewGene);

            if (gene.part == "skin_color")
            {
                var (skinColor, skinColorDark) = PlayerAdultSkin.FindSkinColorById(gene.id);
                Log.Debug($"[EditEggoWindow] skinColor: {skinColor} skinColorDark: {skinColorDark}");
                geneParts.skinColor = skinColor;
                geneParts.skinColorDark = skinColorDark;
            }
            else if (gene.part == "ear")
            {
                geneParts.ear = gene.geneIndex;
                Log.Debug($"[EditEggoWindow] ear: {geneParts.ear}");
            }
            else if (gene.part == "eye")
            {
                // With the arrow visible, the click toggles the sub-panel and leaves geneParts
                // untouched, so previewGene comes out unchanged.
                if (view.IsArrowVisible())
                {
                    OnArrowClicked(view);
                }
                else
                {
                    geneParts.eye = gene.geneIndex;
                    geneParts.eyeColor = gene.colorIndex;
                }
            }
            else if (gene.part == "cheek")
            {
                // A cheek gene flagged noCheek applies directly even when its arrow shows; a null
                // skinCustom falls through to the arrow check.
                if (gene.skinCustom != null && gene.skinCustom.noCheek)
                {
                    geneParts.cheek = gene.geneIndex;
                    geneParts.cheekColor = gene.colorIndex;
                }
                else
                {
                    if (view.IsArrowVisible())
                    {
                        OnArrowClicked(view);
                    }
                    else
                    {
                        geneParts.cheek = gene.geneIndex;
                        geneParts.cheekColor = gene.colorIndex;
                    }
                }
            }
            else if (gene.part == "mouth")
            {
                geneParts.mouth = gene.geneIndex;
            }
            else if (gene.part == "face_trait")
            {
                // Face traits are owned by id but written into the gene by geneIndex.
                geneParts.faceTrait = gene.geneIndex;
            }

            // Recomputed even when nothing changed, which redraws the same preview.
            previewGene = GeneUtils.PartsToGeneString(geneParts);
            Log.Debug($"[EditEggoWindow] previewGene: {previewGene}");

            // 应用预览基因
            previewSkin = new PlayerAdultSkin(Player.Instance.AdultSkin);
            previewSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            previewSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
            previewSkin.SetGene(previewGene);
            previewSkin.ApplyToSpine(previewSpine);
        }


        private void OnArrowClicked(GeneItem view)
        {
            // Any arrow click while the panel is open only closes it, so another item needs a
            // second click to open its variants.
            if (subPanel.Visible)
            {
                subPanel.Visible = false;
                return;
            }

            subPanelContainer.RemoveAllChildren();
            subPanel.Visible = true;
            // Anchored at the item's bottom-left corner.
            subPanel.GlobalPosition = view.GlobalPosition + new Vector2(0, view.Size.Y);

            var gene = view.gene;

            // Variants share the clicked gene's part and geneIndex and must be unlocked by id;
            // styleRepresent is not required here.
            var subGenes = GameData.Instance.FilterGene(g => g.part == gene.part && g.geneIndex == gene.geneIndex && ownedGenes.Contains(g.id)).OrderByDescending(g => g.rare);

            foreach (var subGene in subGenes)
            {
                // 实例化项目
                var item = itemPrefab.Instantiate<GeneItem>();
                // Sub-panel items hide their arrow and send clicks to OnItemClickedSubPanel.
                item.SetData(subGene, true);
                item.ShowArrow(false);
                item.Connect(GeneItem.SignalName.ItemClicked, Callable.From<GeneItem>(OnItemClickedSubPanel));
                item.Connect(GeneItem.SignalName.ItemHoverEntered, Callable.From<GeneItem>(OnItemHoverEntered));
                subPanelContainer.AddChild(item);
            }
        }

        private void OnTabChanged(int index)
        {
            // An open sub-panel or highlight belongs to the previous tab's items, so both are
            // hidden.
            subPanel.Visible = false;
            selection.Visible = false;

            // Indexes follow the tab order; any other index changes nothing and keeps the current
            // list.
            switch (index)
            {
                case 0:
                    InitTab("skin_color");
                    break;
                case 1:
                    InitTab("ear");
                    break;
                case 2:
                    InitTab("cheek");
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
        }

        /// <summary>
        /// Stores the raw text; the blank check happens only at confirm.
        /// </summary>
        public void OnNameEdited(string name)
        {
            eggoName = name;
        }

        /// <summary>
        /// Godot generates EmitSignalEditConfirmed from this delegate, which OnConfirmClicked
        /// calls.
        /// </summary>
        [Signal]
        public delegate void EditConfirmedEventHandler();
    }
}

/*
 * A Godot window with five tabs: family tree, item collection, NPC, gene and achievement.
 * SetCurTab shows only the chosen tab's view and title, and PopTabButton pushes that tab's button
 * forward. On ready it finds the view nodes, builds a fixed pool of four FamilyGeneration widgets,
 * fills them with the first page of family data from SaveSystem, and sizes the page turner from
 * the marriage count. Turning a page refills the same pool. Hover signals from the item and
 * achievement sections move the shared selection frame and drive itemTips, and a global guide
 * signal toggles the NPC guide arrow.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;
using System;
using System.Collections.Generic;

namespace SELVILOR.UI
{
    public partial class FamilyWindow : WindowBase
    {
        [Export] public Control generationView;
        [Export] public Control generationContainer;
        [Export] public PackedScene generationPrefab;
        //NOTE 点击区域
        [Export] public Polygon2D ClickArea;
        [Export] public GeneCollection geneCollection;
        [Export] public Selection selection;
        [Export] public ItemCollectionSection itemClothSection;
        [Export] public ItemCollectionSection itemFurnitureSection;
        [Export] public ItemCollectionSection itemTrashSection;
        [Export] public ItemCollectionSection itemNoteMysteriousSection;
        [Export] public ItemCollectionSection itemNoteStrangeSection;
        [Export] public AchievementCollectionSection achiYangChengSection;
        [Export] public AchievementCollectionSection achiWaiChuSection;
        [Export] public AchievementCollectionSection achiShouJiSection;
        [Export] public AchievementCollectionSection achiJieHunSection;
        [Export] public ItemTips itemTips;
        [Export] public Control[] tabButtons;
        [Export] public Control lockTips;
        /// <summary>
        /// Looked up by path on every access rather than cached, so the node must exist whenever
        /// the arrow is shown or hidden.
        /// </summary>
        private Control npcGuideArrow => GetNode<Control>("Control/NPCGuideArrow");
        [Export] public NPCPage npcPage;
        [Export] PageTurner pageTurner;

        /// <summary>
        /// Sets three things at once: the size of the widget pool built in InitFamily, the page
        /// size sent to SaveSystem, and the divisor in the page-count math in _Ready.
        /// </summary>
        private int familyNumOnePage = 4;
        /// <summary>
        /// Only read by SetupFamily when the window opens; OnPageTurnerChange keeps it in step with
        /// the page turner.
        /// </summary>
        private int familyPageIndex = 0;


        private Control familyView;
        private Control familyTab;
        private Control itemView;
        private Control itemTab;
        private Control npcView;
        private Control npcTab;
        private Control genView;
        private Control genTab;
        private Control achiView;
        private Control achiTab;

        /// <summary>
        /// The declared order matches the indices the click handlers pass to PopTabButton (Family 0
        /// through Achievement 4), but nothing in code links the two.
        /// </summary>
        enum EFamilyWindowTab
        {
            Family,
            Item,
            Npc,
            Gen,
            Achievement
        }

        /// <summary>
        /// Filled once by InitFamily and reused for every page; widgets are hidden rather than
        /// freed when a page has fewer entries.
        /// </summary>
        private List<FamilyGeneration> listFamilyGen = new();

        public override void _Ready()
        {
            base._Ready();

            // All ten view and title nodes must exist at these paths, because SetCurTab sets
            // Visible on each of them without null checks.
            familyView = GetNode<Control>("Control/BG/GenerationView");
            familyTab = GetNode<Control>("Control/BG/FamilyTabTitle");
            itemView = GetNode<Control>("Control/BG/ItemScroller");
            itemTab = GetNode<Control>("Control/BG/ItemTabTitle");
            npcView = GetNode<Control>("Control/BG/NPCPage");
            npcTab = GetNode<Control>("Control/BG/NPCTitle");
            genView = GetNode<Control>("Control/BG/PlayerGeneInfo");
            genTab = GetNode<Control>("Control/BG/GeneTabTitle");
            achiView = GetNode<Control>("Control/BG/AchievementScroller");
            achiTab = GetNode<Control>("Control/BG/AchievementTitle");

            // InitFamily must run before SetupFamily, since UpdateFamilyPageByIndex only walks the
            // existing pool; with an empty pool no family data would appear.
            InitFamily();
            SetupFamily();
            // Only the button position is set here; SetCurTab is not called, so the scene's own
            // visibility settings decide which view shows first.
            PopTabButton(0);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.FamilyTreeOpened);

            // Each item section shares the same two handlers, so hovering any item category moves
            // the one selection frame and tips panel.
            itemClothSection.Connect(ItemCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
            itemClothSection.Connect(ItemCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
            itemFurnitureSection.Connect(ItemCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
            itemFurnitureSection.Connect(ItemCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
            itemTrashSection.Connect(ItemCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
            itemTrashSection.Connect(ItemCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
            itemNoteMysteriousSection.Connect(ItemCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
            itemNoteMysteriousSection.Connect(ItemCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
            itemNoteStrangeSection.Connect(ItemCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
            itemNoteStrangeSection.Connect(ItemCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
            // Achievement sections use their own handlers because they emit CollectionAchievement
            // rather than CollectionItem.
            achiYangChengSection.Connect(AchievementCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionAchievement>(OnAchievementHoverEntered));
            achiYangChengSection.Connect(AchievementCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionAchievement>(OnAchievementHoverExited));
            achiWaiChuSection.Connect(AchievementCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionAchievement>(OnAchievementHoverEntered));
            achiWaiChuSection.Connect(AchievementCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionAchievement>(OnAchievementHoverExited));
            achiShouJiSection.Connect(AchievementCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionAchievement>(OnAchievementHoverEntered));
            achiShouJiSection.Connect(AchievementCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionAchievement>(OnAchievementHoverExited));
            achiJieHunSection.Connect(AchievementCollectionSection.SignalName.ItemHoverEntered, Callable.From<CollectionAchievement>(OnAchievementHoverEntered));
            achiJieHunSection.Connect(AchievementCollectionSection.SignalName.ItemHoverExited, Callable.From<CollectionAchievement>(OnAchievementHoverExited));
            // Disconnected again in _ExitTree so the closed window stops reacting to guide
            // changes.
            GlobalSignals.Instance.Connect(GlobalSignals.SignalName.GuideEnter, Callable.From<string>(OnGuideEnter));


            //初始化翻页部件
            int marriageCount = SaveSystem.Instance.CurSave.Marriages.Count + 1;
            // One is added to the marriage count before dividing. For example, 9 marriages give 10
            // / 4 = 2 full pages, so totalPages is 3.
            int integerPages = marriageCount / familyNumOnePage;
            int totalPages = integerPages + 1;
            // The turner starts with at most six page slots while SetMaxPageNum gets the full
            // count. For example, 30 marriages give 31 / 4 = 7, so totalPages is 8 and initPages
            // is 6.
            int initPages = totalPages > 6 ? 6 : totalPages;
            pageTurner.Init(initPages);
            pageTurner.SetMaxPageNum(totalPages);
            pageTurner.RegisterPageChangeEvent(OnPageTurnerChange);

            // Covers a quest that was already active before the window opened; later quest changes
            // arrive through OnGuideEnter.
            if (GuideSystem.Instance.currentQuest != null && GuideSystem.Instance.currentQuest.id == "eggo_npc_collect_quest")
            {
                npcGuideArrow.Visible = true;
            }
            else
            {
                npcGuideArrow.Visible = false;
            }
        }

        /// <summary>
        /// Runs when the window leaves the scene tree.
        /// </summary>
        public override void _ExitTree()
        {
            base._ExitTree();
            // 退出时清理事件
            GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.GuideEnter, Callable.From<string>(OnGuideEnter));
        }

        /// <summary>
        /// Any quest id other than the NPC collection quest hides the arrow, so a new quest clears
        /// it.
        /// </summary>
        private void OnGuideEnter(string questId)
        {
            if (questId == "eggo_npc_collect_quest")
            {
                npcGuideArrow.Visible = true;
            }
            else
                npcGuideArrow.Visible = false;
        }

        /// <summary>
        /// Close button handler; the closing itself is done by CloseSelf in WindowBase.
        /// </summary>
        public void OnCloseClicked()
        {
            CloseSelf();
        }

        /// <summary>
        /// Instantiates familyNumOnePage generation widgets into the container. It is called once
        /// from _Ready; a second call would append a second set to both the container and the list.
        /// </summary>
        private void InitFamily()
        {
            for (int i = 0; i < familyNumOnePage; i++)
            {
                FamilyGeneration generation = generationPrefab.Instantiate<FamilyGeneration>();
                generationContainer.AddChild(generation);
                listFamilyGen.Add(generation);
            }
        }
        /// <summary>
        /// Marked async but contains no await, so it runs synchronously and shows the page in
        /// familyPageIndex, which is 0 when the window opens.
        /// </summary>
        private async void SetupFamily()
        {
            UpdateFamilyPageByIndex(familyPageIndex);
        }
        /// <summary>
        /// Asks SaveSystem for up to familyNumOnePage entries of the given page, then matches them
        /// to the pool by position. For example, 2 results show widgets 0 and 1 with data and hide
        /// widgets 2 and 3. Results beyond the pool size are never displayed.
        /// </summary>
        private void UpdateFamilyPageByIndex(int pageIndex)
        {
            var resultDatas = SaveSystem.Instance.GetFamilyListByIndex(pageIndex, familyNumOnePage);

            GD.Print("UpdateFamilyPageByIndex " + resultDatas.Count);
            for (int i = 0; i < listFamilyGen.Count; i++)
            {
                var generation = listFamilyGen[i];
                //使用预备数量的家族控件，但是根据数据是否存在来决定是否显示
                if (i < resultDatas.Count)
                {
                    generation.Visible = true;
                    generation.SetData(resultDatas[i]);
                }
                else
                {
                    generation.Visible = false;
                    continue;
                }
            }
        }
        /// <summary>
        /// InitItemCollection is async void and not awaited. Because of that, CollectionOpened is
        /// emitted after the cloth section's Init but before the remaining sections finish
        /// initializing.
        /// </summary>
        public void SetupItemCollection()
        {
            SetCurTab(EFamilyWindowTab.Item);
            selection.Visible = false;
            PopTabButton(1);
            InitItemCollection();
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.CollectionOpened);
        }
        /// <summary>
        /// Only switches the view and initializes the NPC page; hiding the selection and moving the
        /// tab button are left to OnNPCClicked.
        /// </summary>
        public void SetupNPCCollection()
        {
            SetCurTab(EFamilyWindowTab.Npc);
            npcPage.Init();
        }

        public void OnFamilyClicked()
        {
            Log.Debug($"[FamilyWindow] OnFamilyClicked");
            SetCurTab(EFamilyWindowTab.Family);
            selection.Visible = false;
            PopTabButton(0);
            // Clears the red-point counter for the family path each time this tab is chosen.
            RedPointSystem.Instance.ClearRedPointNumber("root/collection/family");
        }
        public void OnNPCClicked()
        {
            Log.Debug($"[FamilyWindow] OnNPCClicked");
            selection.Visible = false;
            PopTabButton(2);
            // 关闭引导提示
            npcGuideArrow.Visible = false;
            SetupNPCCollection();
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.NPCCollectionOpened);
        }
        public void OnItemClicked()
        {
            Log.Debug($"[FamilyWindow] OnItemClicked");
            SetupItemCollection();
        }
        public void OnGeneClicked()
        {
            Log.Debug($"[FamilyWindow] OnGeneClicked");
            SetCurTab(EFamilyWindowTab.Gen);
            selection.Visible = false;
            PopTabButton(3);
            // Gene data is reinitialized on every tab click, not cached.
            geneCollection.Init();
        }
        public void OnAchievementClicked()
        {
            Log.Debug($"[FamilyWindow] OnAchievementClicked");
            SetCurTab(EFamilyWindowTab.Achievement);
            selection.Visible = false;
            PopTabButton(4);
            InitAchievementCollection();
        }
        /// <summary>
        /// Looks up each item section by path, overwrites the matching field with it, and calls
        /// Init. It waits one processed frame between sections, spreading the work over several
        /// frames. Each click on the item tab starts a new sequence.
        /// </summary>
        private async void InitItemCollection()
        {
            itemClothSection = GetNode<ItemCollectionSection>("Control/BG/ItemScroller/ItemContainer/ItemClothSection");
            itemClothSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            itemFurnitureSection = GetNode<ItemCollectionSection>("Control/BG/ItemScroller/ItemContainer/ItemFurnitureSection");
            itemFurnitureSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            itemTrashSection = GetNode<ItemCollectionSection>("Control/BG/ItemScroller/ItemContainer/ItemTrashSection");
            itemTrashSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            itemNoteMysteriousSection = GetNode<ItemCollectionSection>("Control/BG/ItemScroller/ItemContainer/ItemNoteMysteriousSection");
            itemNoteMysteriousSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            itemNoteStrangeSection = GetNode<ItemCollectionSection>("Control/BG/ItemScroller/ItemContainer/ItemNoteStrangeSection");
            itemNoteStrangeSection.Init();


        }
        /// <summary>
        /// Uses the exported section references directly and initializes the four achievement
        /// sections one frame apart, like the item sections.
        /// </summary>
        private async void InitAchievementCollection()
        {
            achiYangChengSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            achiWaiChuSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            achiShouJiSection.Init();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            achiJieHunSection.Init();
        }

        /// <summary>
        /// The selected button sits at x = 0 and every other button at x = -15, so the active tab
        /// sticks out by 15 pixels; Y is kept unchanged.
        /// </summary>
        private void PopTabButton(int index)
        {
            for (int i = 0; i < tabButtons.Length; i++)
            {
                var button = tabButtons[i];
                button.Position = i == index ? new Vector2(0, button.Position.Y) : new Vector2(-15f, button.Position.Y);
            }
        }

        private void OnItemHoverEntered(CollectionItem view)
        {
            Log.Debug($"[FamilyWindow] OnItemHoverEntered item: {view.item.id}");
            // GlobalPosition is the top-left corner, so adding half the size gives the centre. For
            // example, a view at (100, 40) with size (60, 60) gives (130, 70), which
            // selection.MoveTo receives along with the size.
            var size = view.GetRect().Size;
            var position = view.GlobalPosition + size * 0.5f;
            selection.MoveTo(position, size);

            itemTips.ItemHoverEnter(view);
        }
        private void OnItemHoverExited(CollectionItem view)
        {
            itemTips.ItemHoverExit(view);
        }
        /// <summary>
        /// Same positioning as items, but without the debug log, since achievements are passed to
        /// itemTips through the same enter and exit calls.
        /// </summary>
        private void OnAchievementHoverEntered(CollectionAchievement view)
        {
            var size = view.GetRect().Size;
            var position = view.GlobalPosition + size * 0.5f;
            selection.MoveTo(position, size);

            itemTips.ItemHoverEnter(view);
        }
        private void OnAchievementHoverExited(CollectionAchievement view)
        {
            itemTips.ItemHoverExit(view);
        }
        /// <summary>
        /// Shows lockTips for two seconds. The timer is created with processAlways so the tip still
        /// hides while the scene tree is paused.
        /// </summary>
        private async void ShowLockTips()
        {
            lockTips.Visible = true;
            await ToSignal(GetTree().CreateTimer(2, processAlways: true), "timeout");
            lockTips.Visible = false;
        }

        /// <summary>
        /// Called by the page turner registered in _Ready; it stores the index and refills the
        /// widget pool for that page.
        /// </summary>
        private void OnPageTurnerChange(int pageIndex)
        {
            familyPageIndex = pageIndex;
            UpdateFamilyPageByIndex(pageIndex);
        }

        /// <summary>
        /// Each view and title is visible only when it matches the given tab, so exactly one pair
        /// shows after every call.
        /// </summary>
        private void SetCurTab(EFamilyWindowTab tab)
        {
            familyView.Visible = tab == EFamilyWindowTab.Family;
            familyTab.Visible = tab == EFamilyWindowTab.Family;
            itemView.Visible = tab == EFamilyWindowTab.Item;
            itemTab.Visible = tab == EFamilyWindowTab.Item;
            npcView.Visible = tab == EFamilyWindowTab.Npc;
            npcTab.Visible = tab == EFamilyWindowTab.Npc;
            genView.Visible = tab == EFamilyWindowTab.Gen;
            genTab.Visible = tab == EFamilyWindowTab.Gen;
            achiView.Visible = tab == EFamilyWindowTab.Achievement;
            achiTab.Visible = tab == EFamilyWindowTab.Achievement;
        }
    }
}

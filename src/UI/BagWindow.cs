/*
 * Builds and runs a four-tab inventory window: a sellable bag list, a clothes closet, a furniture
 * list and a drawing/coupon list, each filled from the save data with ShopItem views made from one
 * prefab. _Ready wires the tab and sub-tab buttons, builds every tab, then presses the first tab;
 * pressing a tab or a sub-tab makes it the only pressed button in its row and updates which
 * container or items are visible. Clicks on item views go to a handler for each tab: clothes
 * change the saved skin, furniture moves the home view, and drawings open a confirm dialog whose
 * confirmation charges money and removes the drawing from the bag. A BagChanged signal rebuilds
 * the bag, clothes and drawing grids, and red-point counters drive the dot on each main tab.
 */
using System;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.Misc;
using PlayerAdultSkinPart = SELVILOR.Core.PlayerAdultSkin.PlayerAdultSkinPart;


namespace SELVILOR.UI;


public partial class BagWindow : WindowBase
{
    #region Exports

    /// <summary>
    /// Grid of the first (bag) tab; InitBagTab refills it and OnSellClicked empties it.
    /// </summary>
    [Export] private Node _listContainer;
    /// <summary>
    /// Instantiated as a ShopItem for every entry in all four tabs.
    /// </summary>
    [Export] private PackedScene _itemPrefab;

    // bottom bar
    [Export] private Control _sellAllButton;
    /// <summary>
    /// Shows _bagTotalPrice, written only by UpdateSellButtonText.
    /// </summary>
    [Export] private Label _sellAllLabel;
    [Export] private Control _useAllButton;

    /// <summary>
    /// Shared hover highlight, moved by tab, sub-tab and item hovers and closed when the pointer
    /// leaves.
    /// </summary>
    [Export] private Selection _selection;

    // sub tabs
    [Export] private HBoxContainer[] _subTabButtons;
    /// <summary>
    /// Shown only while a sub-tab row is shown.
    /// </summary>
    [Export] private TextureRect _divider;

    // else
    [Export] private ItemTips _itemTips;
    /// <summary>
    /// Visibility of this container doubles as the busy flag for ShowTips.
    /// </summary>
    [Export] private Control _tipsContainer;
    [Export] private TipsFrame _tipsFrame;
    [Export] private Label _tipsLabel;

    /// <summary>
    /// Raises DrawingConfirmedOnItem for one drawing and DrawingConfirmAll for the use-all action.
    /// </summary>
    [Export] private DrawingConfirm _drawingConfirm;

    /// <summary>
    /// Indexed by main tab: 1, 2 and 3 hold the clothes, furniture and drawing grids found by
    /// FindChild("GridContainer"), and 0 is the tab that shows the sell button.
    /// </summary>
    [Export] private Control[] _tabContainers;

    [Export] public Polygon2D ClickArea;

    #endregion

    /// <summary>
    /// The sub-tab row shown for the current tab, or null on tabs without one;
    /// OnSubTabButtonToggled reads it, so it must be set by SetSubTabVisible first.
    /// </summary>
    private HBoxContainer _curSubTab;

    /// <summary>
    /// Sum of price * count over the non-drawing, non-coupon bag entries listed in the bag tab.
    /// </summary>
    private long _bagTotalPrice;    // the total price of unowned items in the bag
    private int _curTabIndex;

    /// <summary>
    /// Sets up buttons, grids, dialog events and red-point listeners, then selects the first tab.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();

        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.BagChanged, Callable.From(OnBagChanged));

        // The four tab buttons map to indices 0-3, matching the order of _tabContainers.
        var button = GetNode<TextureButton>(@"Bag/Head/HBoxContainer/Tab");
        AddTabButtonHover(button, 0);
        button = GetNode<TextureButton>(@"Bag/Head/HBoxContainer/Tab2");
        AddTabButtonHover(button, 1);
        button = GetNode<TextureButton>(@"Bag/Head/HBoxContainer/Tab3");
        AddTabButtonHover(button, 2);
        button = GetNode<TextureButton>(@"Bag/Head/HBoxContainer/Tab4");
        AddTabButtonHover(button, 3);

        // Sub tabs and grids must exist before the first tab is pressed, because pressing it shows
        // a sub-tab row and filters a grid.
        InitSubTabs();

        InitTabs();

        var button1 = GetNode<TextureButton>(@"Bag/Head/HBoxContainer/Tab");
        // Pressing fires Toggled, which runs OnTabButtonToggled and SetTabVisible(0), since the
        // handler was attached above.
        button1.SetPressed(true);   // select the first tab

        _drawingConfirm.DrawingConfirmedOnItem += OnDrawingItemConfirmed;
        _drawingConfirm.DrawingConfirmAll += OnAllDrawingConfirmed;

        SoundSystem.Instance.PlaySound("ui/UI_Shop_Show.wav");

        var rp = RedPointSystem.Instance.GetRedPoint("root/bag/misc");
        rp.NumberChanged += OnMiscRedPointChanged;
        // Each handler is called once with the current count so the dot is right before any change
        // arrives.
        OnMiscRedPointChanged(rp.number);

        rp = RedPointSystem.Instance.GetRedPoint("root/bag/cloth");
        rp.NumberChanged += OnClothRedPointChanged;
        OnClothRedPointChanged(rp.number);

        rp = RedPointSystem.Instance.GetRedPoint("root/bag/furniture");
        rp.NumberChanged += OnFurnitureRedPointChanged;
        OnFurnitureRedPointChanged(rp.number);

        rp = RedPointSystem.Instance.GetRedPoint("root/bag/drawing");
        rp.NumberChanged += OnDrawingRedPointChanged;
        OnDrawingRedPointChanged(rp.number);
    }

    /// <summary>
    /// Undoes the subscriptions made in _Ready; the red-point handlers call GetNode on this window,
    /// so they are detached once it leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();

        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.BagChanged,
            Callable.From(OnBagChanged));

        RedPointSystem.RedPointNode redPointNode = RedPointSystem.Instance.GetRedPoint("root/bag/misc");
        redPointNode.NumberChanged -= OnMiscRedPointChanged;

        redPointNode = RedPointSystem.Instance.GetRedPoint("root/bag/cloth");
        redPointNode.NumberChanged -= OnClothRedPointChanged;

        redPointNode = RedPointSystem.Instance.GetRedPoint("root/bag/furniture");
        redPointNode.NumberChanged -= OnFurnitureRedPointChanged;

        redPointNode = RedPointSystem.Instance.GetRedPoint("root/bag/drawing");
        redPointNode.NumberChanged -= OnDrawingRedPointChanged;
    }

    private void OnMiscRedPointChanged(int number)
    {
        // The dot shows for any positive count and hides at zero or below.
        GetNode<Control>("Bag/Head/HBoxContainer/Tab/RedPoint").Visible = number > 0;
    }

    private void OnClothRedPointChanged(int number)
    {
        GetNode<Control>("Bag/Head/HBoxContainer/Tab2/RedPoint").Visible = number > 0;
    }

    private void OnFurnitureRedPointChanged(int number)
    {
        GetNode<Control>("Bag/Head/HBoxContainer/Tab3/RedPoint").Visible = number > 0;
    }

    private void OnDrawingRedPointChanged(int number)
    {
        GetNode<Control>("Bag/Head/HBoxContainer/Tab4/RedPoint").Visible = number > 0;
    }

    private void InitTabs()
    {
        InitBagTab();
        InitClothesTab();
        InitFurnitureTab();
        InitDrawingTab();
    }

    /// <summary>
    /// Wires every TextureButton in each sub-tab row to hover effects and to OnSubTabButtonToggled;
    /// other children are reported and skipped.
    /// </summary>
    private void InitSubTabs()
    {
        foreach (var subTab in _subTabButtons)
        {
            foreach (var child in subTab.GetChildren(false))
            {
                if (child is not TextureButton subTabButton)
                {
                    GD.PushError("Sub tab nodes have children that are not TextureButton");
                    continue;
                }

                // Each sub-tab button needs HoverIcon and NormalIcon child nodes; the hover icon
                // also marks the pressed button.
                var hoverTexture = subTabButton.GetNode<TextureRect>("HoverIcon");
                var normalTexture = subTabButton.GetNode<TextureRect>("NormalIcon");

                subTabButton.Toggled += toggledOn =>
                {
                    OnSubTabButtonToggled(subTabButton, toggledOn);
                };
                subTabButton.MouseEntered += () =>
                {
                    // The highlight is 70% of the button size, centred on that smaller box: for a
                    // 100x40 button it is 70x28 at the button position plus (35, 14).
                    _selection.MoveTo(subTabButton.GlobalPosition + subTabButton.Size * 0.7f * 0.5f,
                        subTabButton.Size * .7f);
                    hoverTexture.Visible = true;
                    normalTexture.Visible = false;
                };
                subTabButton.MouseExited += () =>
                {
                    _selection.Close();
                    // A pressed button keeps its hover icon after the pointer leaves, so the
                    // selected sub tab stays marked.
                    if (!subTabButton.IsPressed())
                    {
                        hoverTexture.Visible = false;
                        normalTexture.Visible = true;
                    }
                };
            }
        }
    }
    
    /// <summary>
    /// Makes the toggled main tab the only pressed one, like a radio group, and shows its
    /// container.
    /// </summary>
    private void OnTabButtonToggled(TextureButton clickedButton, bool toggledOn)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        if (clickedButton.GetParent() is not HBoxContainer tabButtonsContainer)
        {
            GD.PushError("tab buttons have parent that are not HBoxContainer");
            return;
        }

        ResetScrollers();

        // index counts only TextureButton children, so it lines up with _tabContainers even if the
        // row holds other nodes.
        var index = -1;
        var tabIndex = 0;
        foreach (var child in  tabButtonsContainer.GetChildren(false))
        {
            if (child is not TextureButton tabButton)
            {
                GD.PushError("tab button nodes have children that are not TextureButton");
                continue;
            }

            if (tabButton != clickedButton)
            {
                if (tabButton.IsPressed())
                {
                    // NoSignal keeps the other buttons from re-entering this handler.
                    tabButton.SetPressedNoSignal(false);
                }
            }
            // found the clicked button
            else
            {
                index = tabIndex;
            }

            ++tabIndex;
        }

        if (index == -1)
        {
            GD.PushError("TabButton clicked is not from the current visible tab buttons");
            return;
        }

        _curTabIndex = index;
        if (toggledOn)
        {
            SetTabVisible(index);
        }
        else
        {
            // Toggling off the pressed tab is undone, so one tab always stays pressed.
            clickedButton.SetPressedNoSignal(true);
        }
    }

    /// <summary>
    /// Scrolls all four tab scroll containers back to the top, so a newly chosen tab or sub tab
    /// starts at its first row.
    /// </summary>
    private void ResetScrollers()
    {
        ScrollContainer furnitureScroller = GetNode<ScrollContainer>("Bag/Furniture");
        if (furnitureScroller != null)
        {
            furnitureScroller.ScrollVertical = 0;
        }
            
        ScrollContainer bagScroller = GetNode<ScrollContainer>("Bag/Bag");
        if (bagScroller != null)
        {
            bagScroller.ScrollVertical = 0;
        }
            
        ScrollContainer clothesScroller = GetNode<ScrollContainer>("Bag/Clothes");
        if (clothesScroller != null)
        {
            clothesScroller.ScrollVertical = 0;
        }

        ScrollContainer drawingScroller = GetNode<ScrollContainer>("Bag/Drawing");
        if (drawingScroller != null)
        {
            drawingScroller.ScrollVertical = 0;
        }
    }
    
    /// <summary>
    /// Radio-group handling for the current sub-tab row, then filters the grid of that tab to the
    /// chosen sub category.
    /// </summary>
    private void OnSubTabButtonToggled(TextureButton clickedButton, bool toggledOn)
    {
        ResetScrollers();

        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        var index = -1;
        var buttonIndex = 0;
        // Uses _curSubTab, so it only works after SetSubTabVisible has shown a row.
        foreach (var child in  _curSubTab.GetChildren(false))
        {
            if (child is not TextureButton button)
            {
                GD.PushError("Sub tab nodes have children that are not TextureButton");
                continue;
            }

            if (button != clickedButton)
            {
                if (button.IsPressed())
                {
                    button.SetPressedNoSignal(false);
                    // Unpressing another button also swaps its icons back, since MouseExited only
                    // does that while the pointer is on it.
                    var hoverTexture = button.GetNode<TextureRect>("HoverIcon");
                    var normalTexture = button.GetNode<TextureRect>("NormalIcon");
                    hoverTexture.Visible = false;
                    normalTexture.Visible = true;
                }
            }
            // found the clicked button
            else
            {
                index = buttonIndex;
            }

            ++buttonIndex;
        }

        if (index == -1)
        {
            GD.PushError("SubTabButton clicked is not from the current visible sub tab buttons");
            return;
        }

        // The row's position in _subTabButtons; its tab container is one higher, so row 0 filters
        // _tabContainers[1] and row 1 filters _tabContainers[2].
        var tabIndex = Array.IndexOf(_subTabButtons, _curSubTab);
        GD.Print($"ShopWindow.onSubTabButtonClicked: cur tab index is: {tabIndex}");

        if (toggledOn)
        {
            var hoverTexture = clickedButton.GetNode<TextureRect>("HoverIcon");
            var normalTexture = clickedButton.GetNode<TextureRect>("NormalIcon");
            hoverTexture.Visible = true;
            normalTexture.Visible = false;

            // set items visibility
            var parent = _tabContainers[tabIndex + 1].FindChild("GridContainer", true, true);
            SetSubTabItems(parent, tabIndex, index);
        }
        else
        {
            // As with main tabs, the pressed sub tab cannot be toggled off.
            clickedButton.SetPressedNoSignal(true);
        }
    }

    /// <summary>
    /// Hides every ShopItem in parent whose subCategory differs from the name given by GameData for
    /// (group, buttonIndex); the group is 0 when tabIndex is 2 and tabIndex otherwise.
    /// </summary>
    private void SetSubTabItems(Node parent, int tabIndex, int buttonIndex)
    {
        foreach (var child in parent.GetChildren(false))
        {
            if (child is not ShopItem rect)
            {
                GD.PushError("grid has child that are not ShopItem");
                continue;
            }

            GD.Print($"Bag item is {rect.item.id}");
            if (rect.item.subCategory == GameData.GetSubCategoryNameByIndex(tabIndex == 2 ? 0 : tabIndex, buttonIndex))
            {
                GD.Print($"Bag item visible is {rect.item.id}");
                rect.Visible = true;
            }
            else
            {
                GD.Print($"Bag item not visible is {rect.item.id}, subcategory is " +
                        $"{rect.item.subCategory} {GameData.GetSubCategoryNameByIndex(tabIndex == 2 ? 0 : tabIndex, buttonIndex)}");
                rect.Visible = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds the drawing grid from the profile bag, taking only drawing and coupon items, with
    /// prices shown.
    /// </summary>
    private void InitDrawingTab()
    {

        var Grid = _tabContainers[3].FindChild("GridContainer", true, true);
        Grid.RemoveAllChildren();
        foreach (var i in SaveSystem.Instance.CurProfile.Bag)
        {
            var itemId = i.Key;
            GD.Print($"Bag item: {itemId/10000}");
            if (GameData.Instance.TryGetGameItem(itemId, out var item))
            {
                // Every other category is listed by InitBagTab instead, which skips these two.
                if (item.category != "drawing" && item.category != "coupon")continue;
                var dataItem = _itemPrefab.Instantiate<ShopItem>();
                dataItem.SetData(item);
                dataItem.SetPriceShow(true);
                // Bag entries whose id has no game item are logged and get no view.
                dataItem.SetRedPointBasePath("root/bag/drawing");
                dataItem.ItemHoverEntered += OnItemHoverEntered;
                dataItem.ItemHoverExited += OnItemHoverExited;
                dataItem.OnClicked += OnDrawingClicked;
                Grid.AddChild(dataItem);
            }
            else
            {
                GD.PushError($"item id {itemId} not found.");
            }
        }
    }

    /// <summary>
    /// Rebuilds the closet grid from unlocked items and checks the ones the saved skin is wearing.
    /// </summary>
    private void InitClothesTab()
    {

        var Grid = _tabContainers[1].FindChild("GridContainer", true, true);
        Grid.RemoveAllChildren();
        foreach (var item in SaveSystem.Instance.CurProfile.Unlocked)
        {
            GD.Print($"Closet Init: item msg is: {item}");
            var itemId = item.Key;
            // Keeps ids from 5000 to 5999 (5123 / 1000 is 5; 6123 / 1000 is 6 and is skipped) plus
            // 501 and 502, the ids used below as the default upper and under.
            if (itemId / 1000 != 5 && itemId != 501 && itemId !=502) continue;

            if (GameData.Instance.TryGetGameItem(itemId, out var gameItems))
            {
                GD.Print("ClothId " + itemId);
                var dataItem = _itemPrefab.Instantiate<ShopItem>();
                // Each view is named after its item id.
                dataItem.Name = itemId.ToString();
                dataItem.SetData(gameItems);
                dataItem.SetPriceShow(false);
                dataItem.SetRedPointBasePath("root/bag/cloth/" + gameItems.subCategory);
                // An item is checked only when SkinDict holds an entry for its part equal to its
                // id; a part with no entry leaves the checkmark unset.
                if (gameItems.part == "upper")
                {
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkinPart.Upper, out var upper))
                    {
                        dataItem.SetCheckmark(upper == itemId);
                    }
                }
                else if (gameItems.part == "under")
                {
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkinPart.Under, out var under))
                    {
                        dataItem.SetCheckmark(under == itemId);
                    }
                }
                else if (gameItems.part == "headwear")
                {
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkinPart.Headwear, out var headwear))
                    {
                        dataItem.SetCheckmark(headwear == itemId);
                    }
                }
                else if (gameItems.part == "neckwear")
                {
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkinPart.Neckwear, out var neckwear))
                    {
                        dataItem.SetCheckmark(neckwear == itemId);
                    }
                }
                else if (gameItems.part == "suit")
                {
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkinPart.Suit, out var suit))
                    {
                        dataItem.SetCheckmark(suit == itemId);
                    }
                }
                dataItem.ItemHoverEntered += OnItemHoverEntered;
                // Only closet items add the hover sound.
                dataItem.ItemHoverEntered += OnItemHoverEnteredPlaySound;
                dataItem.ItemHoverExited += OnItemHoverExited;
                dataItem.OnClicked += OnClothesClicked;
                Grid.AddChild(dataItem);

            }
        }
    }
    /// <summary>
    /// Adds one view per unlocked furniture item with ids from 6000 to 6999, highest rare value
    /// first; the grid is not cleared here, and OnBagChanged does not call this.
    /// </summary>
    private void InitFurnitureTab()
    {
        // furniture
        IOrderedEnumerable<GameItem> furnitureItems =
            GameData.Instance.FilterGameItems(item =>
                item.IsFurniture() && SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id) &&
                item.id / 1000 == 6).OrderByDescending(item => item.rare);
        foreach (var gameItem in furnitureItems)
        {
            InitFurnitureBagItem(gameItem.id);
        }
    }
    
    /// <summary>
    /// Looks the id up again and appends a view to the furniture grid; an unknown id adds nothing.
    /// </summary>
    private void InitFurnitureBagItem(int itemId)
    {
        if (GameData.Instance.TryGetGameItem(itemId, out var gameItem))
        {
            var grid = _tabContainers[2].FindChild("GridContainer", true, true);
            var dataItem = _itemPrefab.Instantiate<ShopItem>();
            dataItem.SetData(gameItem);
            dataItem.SetPriceShow(false);
            dataItem.SetRedPointBasePath("root/bag/furniture/" + gameItem.subCategory);
            dataItem.ItemHoverEntered += OnItemHoverEntered;
            dataItem.ItemHoverExited += OnItemHoverExited;
            dataItem.OnClicked += OnFurnitureClicked;
            grid.AddChild(dataItem);
        }
    }

    /// <summary>
    /// Opens the confirm dialog for a drawing that is found in the drawing grid; the return value
    /// is false on both paths.
    /// </summary>
    private bool OnDrawingClicked(ShopItem item)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        ShopItem view = _tabContainers[3].FindChild("GridContainer", true, true)
            .IterateChildren<ShopItem>().FirstOrDefault(view => view.item.id == item.item.id);

        if (view == null)
        {
            GD.PushError($"BagWindow DrawingTab, clicked item {item.item.id} is not found.");
            return false;
        }
        
        GD.Print($"BagWindow DrawingTab, item {item.item.id} clicked.");
        _drawingConfirm.ShowAt(item);
        return false;
    }

    /// <summary>
    /// Uses one drawing or coupon: takes its price from the money, collects the item it stands for
    /// and removes it from the bag and the grid.
    /// </summary>
    private void OnDrawingItemConfirmed(ShopItem item)
    {
        if (item == null)
        {
            GD.PushError("BagWindow DrawingTab, item is null after confirmation");
            return;
        }

        // While the pet is an egg, nothing below runs: the coupon grant, the coin charge, the
        // collect, removal from the bag and the UI cleanup.
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg)
        {
            return;
        }

        if (item.item.category == "coupon")
        {
            // A coupon unlocks and adds one consumable whose id is its own divided by 10 (integer
            // division: 12345 gives 1234).
            SaveSystem.Instance.CurProfile.Unlocked.TryAdd(item.item.id / 10, true);
            SaveSystem.Instance.AddConsumable(item.item.id / 10, 1);
        }

        // Drawings and coupons alike collect the game item at id / 10; if none exists, nothing is
        // charged.
        if (!GameData.Instance.TryGetGameItem(item.item.id / 10, out var gameItem1))
        {
            GD.PushError($"drawing item {item.item.id} does not exist");
            return;
        }

        // With money equal to the price the purchase goes through; only a smaller amount shows the
        // tip and stops.
        if (SaveSystem.Instance.Money < item.item.price)
        {
            GD.Print("Not enough money");
            ShowTips("钱不够");
            return;
        }

        SaveSystem.Instance.Money -= item.item.price;
        SaveSystem.Instance.CollectItem(gameItem1);

        // red point
        RedPointSystem.Instance.AddRedPointNumber($"root/bag/drawing/{item.item.id}", -1);

        if (!SaveSystem.Instance.Bag.Remove(item.item.id))
        {
            GD.PushError("BagWindow DrawingTab, item id does not exist in bag.");
        }

        // The view is freed after the bag entry is removed, so the grid and the save agree.
        item.QueueFree();
        _selection.Close();
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.DrawingUsed);
    }

    /// <summary>
    /// Confirms every drawing in the grid at once, each the way a single one is confirmed. The
    /// views are listed first, because collecting an item rebuilds the grid.
    /// </summary>
    private void OnAllDrawingConfirmed()
    {
        // A view that fails a check, such as too little money, returns early and stays in the
        // grid; the loop goes on to the next one.
        var children = _tabContainers[3].FindChild("GridContainer", true, true)
            .IterateChildren<ShopItem>().ToList();
        foreach (var view in children)
        {
            OnDrawingItemConfirmed(view);
        }
    }

    /// <summary>
    /// Applies a furniture piece to the home and moves the view to the room it belongs to; blocked
    /// while the player is in the wild.
    /// </summary>
    private bool OnFurnitureClicked(ShopItem item)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        if (Player.Instance.IsInWild)
        {
            ShowTips(this.Tr("CannotChangeFurnitureInWild"));
            return false;
        }

        var children = _tabContainers[2].FindChild("GridContainer", true, true)
            .IterateChildren<ShopItem>();
        foreach (var view in children)
        {
            if (view.item.id == item.item.id)
            {
                Log.Debug("BagWindow FurnitureTab, view id is: "
                          + view.item.name + " subCategory: " + view.item.subCategory);
                // The signal gets the id minus 6001, so item 6005 sends 4, together with false.
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.HomeDecorationChanged, item.item.id - 6001,
                    false);
                var furnitureType = view.item.GetFurnitureType();
                // Room rooms map straight from subCategory; "background" pieces go by type, left
                // ones to Bedroom and right ones to Bathroom (a rightwall goes to Bathroom); any
                // other subCategory gives LivingRoom.
                var newRoom = item.item.subCategory switch
                {
                    "livingroom" => Core.World.HomeState.LivingRoom,
                    "bedroom" => Core.World.HomeState.Bedroom,
                    "bathroom" => Core.World.HomeState.Bathroom,
                    "background" => furnitureType switch
                    {
                        "leftceiling" => Core.World.HomeState.Bedroom,
                        "rightceiling" => Core.World.HomeState.Bathroom,
                        "leftwall" => Core.World.HomeState.Bedroom,
                        "rightwall" => Core.World.HomeState.Bathroom,
                        "leftfloor" => Core.World.HomeState.Bedroom,
                        "rightfloor" => Core.World.HomeState.Bathroom
                    },
                    _ => Core.World.HomeState.LivingRoom
                };
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShiftRoomByFurnitureChanged, (int)newRoom);
            }
        }

        // Returns true, unlike the clothes and drawing handlers.
        return true;
    }

    /// <summary>
    /// Toggles a clothing piece on the player and in SkinDict, keeping suits exclusive with upper
    /// and under, and updates the checkmarks.
    /// </summary>
    private bool OnClothesClicked(ShopItem item)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        var children = _tabContainers[1].FindChild("GridContainer", true, true)
            .IterateChildren<ShopItem>();
        foreach (var view in children)
        {
            // Other views on the same part lose their checkmark, since a part holds one item.
            if (view.item.id != item.item.id)
            {
                if (view.item.part == item.item.part)
                {
                    view.SetCheckmark(false);
                }
            }
            else
            {
                GD.Print($"OnDecorationClicked view.item.id: {view.item.id} " +
                         $"part: {view.item.part}, and item is: {item.item.id}");

                var part = item.item.part switch
                {
                    "upper" => PlayerAdultSkinPart.Upper,
                    "under" => PlayerAdultSkinPart.Under,
                    "headwear" => PlayerAdultSkinPart.Headwear,
                    "neckwear" => PlayerAdultSkinPart.Neckwear,
                    "suit" => PlayerAdultSkinPart.Suit
                };
                
                // Clicking the item already worn on its part takes it off and puts the defaults
                // back.
                if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(part, out int itemId) && itemId == item.item.id)
                {
                    Player.Instance.AdultSkin.ClearAdultSkinPart(part);
                    SaveSystem.Instance.CurSave.SkinDict.Remove(part);
                    
                    // Items 501 and 502 keep their checkmark, because the lines below put them
                    // straight back on.
                    if (item.item.id != 501 && item.item.id != 502)
                    {
                        item.SetCheckmark(false);
                    }
                    
                    // Upper falls back to 501, under to 502, and a suit to both; headwear and
                    // neckwear are left empty.
                    if (part == PlayerAdultSkinPart.Upper)
                    {
                        Player.Instance.AdultSkin.SetAdultPartId(part, 501);
                        SaveSystem.Instance.CurSave.SkinDict[part] = 501;
                    }
                    else if (part == PlayerAdultSkinPart.Under)
                    {
                        Player.Instance.AdultSkin.SetAdultPartId(part, 502);
                        SaveSystem.Instance.CurSave.SkinDict[part] = 502;   
                    }
                    else if (part == PlayerAdultSkinPart.Suit)
                    {
                        Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkinPart.Upper, 501);
                        SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkinPart.Upper] = 501;
                        Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkinPart.Under, 502);
                        SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkinPart.Under] = 502;   
                    }
                }
                else
                {
                    // Putting an item on: a suit clears upper and under, and upper or under clears
                    // any suit.
                    switch (part)
                    {
                        case PlayerAdultSkinPart.Suit:
                            Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkinPart.Upper);
                            SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkinPart.Upper);
                            Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkinPart.Under);
                            SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkinPart.Under);
                            break;
                        case PlayerAdultSkinPart.Upper or PlayerAdultSkinPart.Under:
                        {
                            Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkinPart.Suit);
                            var removedSuit = SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkinPart.Suit);
                            // When a suit was worn, both halves get their defaults first, then the
                            // line after the switch sets the clicked part: wearing a suit and
                            // clicking upper 5010 leaves upper 5010 and under 502.
                            if (removedSuit)
                            {
                                // reset upper and under
                                Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkinPart.Upper, 501);
                                SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkinPart.Upper] = 501;
                                Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkinPart.Under, 502);
                                SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkinPart.Under] = 502;   
                            }
                            break;
                        }
                    }
                    Player.Instance.AdultSkin.SetAdultPartId(part, item.item.id);
                    SaveSystem.Instance.CurSave.SkinDict[part] = item.item.id;
                    item.SetCheckmark(true);
                }
            }
        }

        // Runs after every click, even when no view matched, so the player sprite always reflects
        // AdultSkin.
        Player.Instance.SetNewSkin(Player.Instance.AdultSkin);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClothChanged);
        return false;
    }

    /// <summary>
    /// Hover puts the full-size highlight centred on the button; toggling goes to
    /// OnTabButtonToggled.
    /// </summary>
    public void AddTabButtonHover(TextureButton button, int index)
    {
        button.MouseEntered += () =>
        {
            _selection.MoveTo(button.GlobalPosition + button.Size * .5f, button.Size );
        };
        button.MouseExited += () =>
        {
            _selection.Close();
           
        };

        button.Toggled += toggledOn =>
        {
            OnTabButtonToggled(button, toggledOn);
        };
    }

    /// <summary>
    /// Shows only the container at index and the sell button only on tab 0.
    /// </summary>
    public void SetTabVisible(int index)
    {
        var containerIndex = 0;
        foreach (var container in _tabContainers)
        {
            _sellAllButton.Visible = index == 0; // only visible in backpack tab

            if (index == containerIndex)
            {
                container.Visible = true;
            }
            else
            {
                container.Visible = false;
            }

            ++containerIndex;
        }
        
        // handle subtab
        SetSubTabVisible(index is >= 1 and <= 2 ? index - 1 : -1 );
    }
    
    /// <summary>
    /// Shows at most one sub-tab row, records it in _curSubTab and presses its first button so the
    /// grid gets filtered.
    /// </summary>
    private void SetSubTabVisible(int index)
    {
        for (var i = 0; i < _subTabButtons.Length; ++i)
        {
            _subTabButtons[i].Visible = i == index;
        }

        _curSubTab = index == -1 ? null : _subTabButtons[index];
        _divider.Visible = index != -1;

        if (index != -1)
        {
            var button = _subTabButtons[index].GetChild(0, false) as TextureButton;
            if (button == null)
            {
                GD.PushError($"Sub tab nodes have children that are not TextureButton");
            }
            else
            {
                button.SetPressed(true);
            }
        }
    }

    /// <summary>
    /// Rebuilds the bag list and recomputes _bagTotalPrice from scratch.
    /// </summary>
    private void InitBagTab()
    {
        GD.Print("Bag Init");
        //init Grid
        _listContainer.RemoveAllChildren();
        _bagTotalPrice = 0;

        foreach (var item in SaveSystem.Instance.Bag)
        {
            var itemId = item.Key;
            var itemCount = item.Value;
            if (GameData.Instance.TryGetGameItem(itemId, out var gameItem))
            {
                if (gameItem.category == "drawing" || gameItem.category == "coupon") // skip drawings
                {
                    continue;
                }

                var dataItem = _itemPrefab.Instantiate<ShopItem>();
                dataItem.SetData(gameItem);
                dataItem.SetCount(itemCount);
                // The shown sell price is for the whole stack: price 15 and count 4 give 60.
                dataItem.SetSellPrice(gameItem.price * itemCount);
                dataItem.SetRedPointBasePath("root/bag/misc");
                dataItem.ItemHoverEntered += OnItemHoverEntered;
                dataItem.ItemHoverExited += OnItemHoverExited;
                _listContainer.AddChild(dataItem);

                _bagTotalPrice += gameItem.price * itemCount;
            }
        }

        // Label refreshed after the total is complete; with an empty bag it shows 0.
        UpdateSellButtonText();
    }

    /// <summary>
    /// Uses a square from the item width: for width 80 the highlight is 80x80, centred at the item
    /// position plus (40, 40) and moved 10 down.
    /// </summary>
    private void OnItemHoverEntered(ShopItem item)
    {
        var size = new Vector2(item.Size.X, item.Size.X);
        var itemTopCenterPosition = item.GlobalPosition + size * .5f;
        var selectionPosition = new Vector2(itemTopCenterPosition.X, itemTopCenterPosition.Y + 10);
        _selection.MoveTo(selectionPosition, size);
        
        _itemTips.ItemHoverEnter(item, true);
    }

    private void OnItemHoverExited(ShopItem item)
    {
        _selection.Close();
        _itemTips.ItemHoverExit(item);
    }

    private void OnItemHoverEnteredPlaySound(ShopItem item)
    {
        SoundSystem.Instance.PlayRadomSound("ui/UI_ShopItem_Enter_01.wav", 1, 3, 6);
    }

    /// <summary>
    /// Rebuilds every grid that lists bag or unlocked content except furniture.
    /// </summary>
    private void OnBagChanged()
    {
        InitBagTab();
        InitClothesTab();
        InitDrawingTab();
    }

    private void UpdateSellButtonText()
    {
        // sell button
        _sellAllLabel.Text = _bagTotalPrice.ToString("N0");
    }

    /// <summary>
    /// Sells everything in the bag list for _bagTotalPrice; drawings and coupons are not in this
    /// list, so they stay in the bag.
    /// </summary>
    public void OnSellClicked()
    {
        // A zero total means nothing to sell, so no signal, effect or sound fires.
        if (_bagTotalPrice <= 0)
        {
            return;
        }

        // red point
        foreach (var child in _listContainer.GetChildren(false))
        {
            // mark as viewed
            if (child is not ShopItem item)
            {
                GD.PushError($"BagWindow, BagTab, bag GridController has a child that is not  a ShopItem");
                continue;
            }
            SaveSystem.Instance.Bag.Remove(item.item.id);
            RedPointSystem.Instance.AddRedPointNumber($"root/bag/misc/{item.item.id}", -1);
        }
        // After the per-item decrements, the misc red point is cleared as a whole.
        RedPointSystem.Instance.ClearRedPointNumber("root/bag/misc");

        _listContainer.RemoveAllChildren();
        // Money is added before the total is reset, since both use _bagTotalPrice.
        SaveSystem.Instance.Money += _bagTotalPrice;
        _bagTotalPrice = 0;
        UpdateSellButtonText();
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TrashSold);
        // The coin effect plays once from frame 0.
        var sellAllCoinEffect = GetNode<SpineEffect>("Bag/SellAllButton/SellAllCoinEffect");
        sellAllCoinEffect.Visible = true;
        sellAllCoinEffect.SetAnimation("animation", false, 0);
        SoundSystem.Instance.PlaySound("ui/UI_QuickSell.wav", 12f);
    }

    /// <summary>
    /// Opens the confirm dialog with no item when the drawing grid has any views; OnDrawingClicked
    /// passes the clicked view instead.
    /// </summary>
    public void OnUseClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        var grid = _tabContainers[3].FindChild("GridContainer", true, true);
        var children = grid.GetChildren(false);
        if (children.Count == 0) return;
        _drawingConfirm.ShowAt(null);
    }

    /// <summary>
    /// Shows text for two seconds; a call made while a tip is showing is dropped, not queued.
    /// </summary>
    public async void ShowTips(string text)
    {
        if (_tipsContainer.Visible) return;

        _tipsContainer.Visible = true;

        _tipsLabel.Text = text;
        // The label size is saved so the frame-based size can be undone when the tip hides.
        var originalSize = _tipsLabel.Size;
        _tipsLabel.Size = _tipsFrame.CalculateSize(_tipsLabel.Size);
        await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout);
        _tipsContainer.Visible = false;
        _tipsLabel.Size = originalSize;
    }

    public void CloseClicked()
    {
        CloseSelf();
    }
}

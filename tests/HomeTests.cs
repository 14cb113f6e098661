/*
 * Drives the home, shop, bag, decoration, collection, achievement, GM and gene-editor features of
 * a booted game through the handlers their buttons and signals reach, then checks money, profile,
 * save and signal state. Most tests start from BootAdult, which forces the current save into the
 * adult phase and reloads it. Windows are opened through the main menu, and OpenScene and
 * OpenTabbed add the scene nodes the window's code looks up (head tabs, sub-tab rows, collection
 * sections) before the view enters the tree. Purchases and bag uses are made by calling a ShopItem
 * tile's button handler, and each test finishes by asserting that the host's tree recorded no
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using SELVILOR.Core;
using SELVILOR.UI;
using SELVILOR.World;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests;

/// <summary>The home and shop jobs H1-H12.</summary>
public class HomeTests
{
	// ---------------------------------------------------------------- helpers

	/// <summary>Starts the game and gives it an adult pet, as a loaded save of an adult does.</summary>
	private static GameHost BootAdult()
	{
		var host = GameHost.Boot();
		// Waits, with a limit of 10, for the main menu, so the profile and save exist before they
		// are changed.
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		// Only the save's phase field is changed here; Reload then rebuilds the game state from
		// the current profile and save, as loading a save would.
		SaveSystem.Instance.CurSave.CurrentPhase = (int)Player.PlayerPhase.Adult;
		SaveSystem.Instance.Reload(SaveSystem.Instance.CurProfile, SaveSystem.Instance.CurSave);
		// Two frames pass so the reload takes effect before the caller starts clicking.
		host.Frames(2);
		return host;
	}

	/// <summary>
	/// Each use calls HUD.Open for the main menu and casts the result; tests use it to reach menu
	/// handlers and to find chests placed under the menu.
	/// </summary>
	private static MainMenu Menu => (MainMenu)HUD.Instance.Open("main_menu");

	private static void Collect(int id, int count = 1)
	{
		// The test fails at once on an unknown id; otherwise CollectItem runs count times, so
		// Collect(101, 3) is three separate collects, and each one counts toward collect-based
		// tasks and red points (see H1 and H9).
		Assert.True(GameData.Instance.TryGetGameItem(id, out var item));
		for (int i = 0; i < count; i++)
			SaveSystem.Instance.CollectItem(item);
	}

	/// <summary>Clicks a shop, bag or decoration-bag tile as its button does.</summary>
	private static void Click(Node window, int itemId) =>
		All<ShopItem>(window).First(i => i.item.id == itemId).Call(ShopItem.MethodName.OnButtonPressed);

	/// <summary>Runs open, letting build add the parts of the opened view's scene before it enters the tree.</summary>
	private static T OpenScene<T>(string view, Action open, Action<T> build) where T : Node
	{
		// A named local function is used so the same delegate can be removed later; it runs build
		// only for a view of type T, so any other view opened during open is ignored.
		void Build(Node node)
		{
			if (node is T t)
				build(t);
		}
		// Subscribing before open lets build add its nodes when HUD raises ViewOpened, which the
		// summary places before the view enters the tree, so the view's own lookups find them.
		HUD.Instance.ViewOpened += Build;
		// The finally removes the handler even when open throws, so views opened later are not
		// built with these parts.
		try { open(); }
		finally { HUD.Instance.ViewOpened -= Build; }
		// The view is then fetched by name, and the test fails here if open produced no view of
		// that name.
		Assert.True(HUD.Instance.TryFindView(view, out var found));
		return (T)found;
	}

	/// <summary>
	/// The parts of the shop's or bag's scene the jobs click: four toggle tabs under headPath and
	/// rows of toggle sub-tab buttons.
	/// </summary>
	private static T OpenTabbed<T>(string view, Action open, string headPath, params int[] subTabButtons) where T : Node =>
		OpenScene<T>(view, open, window =>
		{
			// Builds the chain of nodes named by headPath, each nested under the previous one;
			// "Shop/Head/HBoxContainer" gives a Control Shop, a Control Head, then an
			// HBoxContainer.
			Node parent = window;
			foreach (var name in headPath.Split('/'))
			{
				// Only a segment named exactly HBoxContainer gets that type; every other segment
				// becomes a plain Control.
				var next = name == "HBoxContainer" ? new HBoxContainer() : new Control();
				next.Name = name;
				parent.AddChild(next);
				parent = next;
			}
			// Four toggle buttons Tab, Tab2, Tab3 and Tab4 go under the last node of the chain;
			// ShowShopTab addresses the first one as Tab, without a number.
			foreach (var name in new[] { "Tab", "Tab2", "Tab3", "Tab4" })
				parent.AddChild(new TextureButton { Name = name, ToggleMode = true });
			// One HBoxContainer row per argument, named SubTab0, SubTab1 and so on, holding that
			// many toggle buttons Button0 upward; with 5, 4, row 0 gets five buttons and row 1
			// gets four.
			var rows = new HBoxContainer[subTabButtons.Length];
			for (int r = 0; r < rows.Length; r++)
			{
				rows[r] = new HBoxContainer { Name = "SubTab" + r };
				for (int b = 0; b < subTabButtons[r]; b++)
					rows[r].AddChild(new TextureButton { Name = "Button" + b, ToggleMode = true });
				window.AddChild(rows[r]);
			}
			// The rows are written into the window's non-public _subTabButtons field by
			// reflection, so the window works with these rows as its sub-tab buttons; GetField
			// returns null for a type without that field, and SetValue then throws.
			window.GetType().GetField("_subTabButtons", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, rows);
		});

	/// <summary>
	/// The shop and the bag share one layout: head tabs under "&lt;Name&gt;/Head/HBoxContainer" and
	/// two sub-tab rows of 5 and 4 buttons, each opened through its main menu handler.
	/// </summary>
	private static ShopWindow OpenShop() =>
		OpenTabbed<ShopWindow>("shop_window", () => Menu.Call(MainMenu.MethodName.OnShopPressed), "Shop/Head/HBoxContainer", 5, 4);

	private static BagWindow OpenBag() =>
		OpenTabbed<BagWindow>("bag_window", () => Menu.Call(MainMenu.MethodName.OnBagPressed), "Bag/Head/HBoxContainer", 5, 4);

	/// <summary>Shows a shop tab and one of its sub-tabs (clothes: tab 2, row 0; furniture: tab 3, row 1).</summary>
	private static void ShowShopTab(ShopWindow shop, int tab, int row = -1, int button = 0)
	{
		// Tab 1 maps to the node Tab and any other number to TabN, so tab 3 clicks
		// Shop/Head/HBoxContainer/Tab3.
		shop.GetNode<TextureButton>("Shop/Head/HBoxContainer/Tab" + (tab == 1 ? "" : tab.ToString())).Click();
		// A sub-tab is clicked only when a row is given and button is above 0, so Button0 is never
		// clicked; ShowShopTab(shop, 3, 1, 1) clicks Tab3, then SubTab1/Button1.
		if (row >= 0 && button > 0)
			shop.GetNode<TextureButton>($"SubTab{row}/Button{button}").Click();
	}

	/// <summary>Adds a node at a path of a view's scene and sets the export that names it.</summary>
	private static void Place(Node root, string path, string export, Node node)
	{
		// Walks every segment except the last, reusing a child that already has that name or
		// adding a plain Control, so several sections can share one path prefix.
		Node parent = root;
		var parts = path.Split('/');
		foreach (var name in parts[..^1])
		{
			var next = parent.GetNodeOrNull(name);
			if (next == null)
			{
				next = new Control { Name = name };
				parent.AddChild(next);
			}
			parent = next;
		}
		// The last segment of the path becomes the node's own name.
		node.Name = parts[^1];
		parent.AddChild(node);
		// GetField without binding flags finds only public fields, so export must name a public
		// field on root; the node is assigned to it as the scene would assign the exported
		// reference, and an unknown name makes GetField return null and SetValue throw.
		root.GetType().GetField(export).SetValue(root, node);
	}

	/// <summary>
	/// With pressed null a mouse motion is pushed; otherwise a left-button press or release is
	/// pushed. Both event kinds carry the same point as their global and local positions.
	/// </summary>
	private static void PushMouse(Vector2 screen, bool? pressed = null)
	{
		var tree = SceneTree.Current;
		if (pressed == null)
			tree.PushInput(new InputEventMouseMotion { GlobalPosition = screen, Position = screen });
		else
			tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed.Value, GlobalPosition = screen, Position = screen });
	}

	// ---------------------------------------------------------------- H1 shop

	[Fact]
	public void H1_ShopSellsFoodAutomationFurnitureAndClothes()
	{
		using var host = BootAdult();
		// 2000 covers the four purchases: 10 + 500 + 200 + 300 = 1010, which leaves 990.
		SaveSystem.Instance.Money = 2000;
		var bought = new List<string>();
		// Each purchase signal appends a tagged entry, so the final check covers both the kind and
		// the order of the four purchases.
		GlobalSignals.Instance.PlayerBuyFood += id => bought.Add("food " + id);
		GlobalSignals.Instance.PlayerBuyAutomation += id => bought.Add("auto " + id);
		GlobalSignals.Instance.PlayerBuyFurniture += id => bought.Add("furniture " + id);
		GlobalSignals.Instance.PlayerBuyCloth += id => bought.Add("cloth " + id);
		var shop = OpenShop();

		Click(shop, 108);                   // food, 10
		Click(shop, 9101);                  // automation, 500
		// The sofa tile is searched for only after switching to furniture (tab 3, sub-tab row 1,
		// button 1).
		ShowShopTab(shop, 3, 1, 1);         // living-room furniture
		Click(shop, 6009);                  // sofa, 200
		ShowShopTab(shop, 2, 0, 1);         // outer clothes
		Click(shop, 5169);                  // coat, 300

		Assert.Equal(2000 - 10 - 500 - 200 - 300, SaveSystem.Instance.Money);
		// Bought food is not stored: it shows up in the pet's action queue as an Eat action for
		// item 108.
		Assert.Contains(Player.Instance.IterateActionQueue(), a => a.type == Player.EggoActionType.Eat && a.item.id == 108);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(9101));
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(6009));
		// Bought furniture also gets a layout entry whose Index is the item id minus 6001, so the
		// sofa 6009 has index 8, as in H2 and H3.
		Assert.Contains(SaveSystem.Instance.CurProfile.DecorationDataList, d => d.Index == 6009 - 6001);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(5169));
		// Clothes are worn at once: both the save's Upper slot and the live adult skin report the
		// coat.
		Assert.Equal(5169, SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Upper]);
		Assert.True(Player.Instance.AdultSkin.TryGetSkinPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, out var upper) && upper == 5169);
		// The four signals must fire once each, in purchase order.
		Assert.Equal(new[] { "food 108", "auto 9101", "furniture 6009", "cloth 5169" }, bought);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void H1_ShopRefusesWhatCannotBeBoughtAndKeepsTheMoney()
	{
		using var host = BootAdult();
		// 150 is less than the sofa's 200 but exactly the lamp's 150.
		SaveSystem.Instance.Money = 150;
		var shop = OpenShop();
		ShowShopTab(shop, 3, 1, 1);

		// A refused purchase leaves both the money and the unlock table unchanged.
		Click(shop, 6009);                  // a 200 sofa with 150
		Assert.Equal(150, SaveSystem.Instance.Money);
		Assert.False(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(6009));

		Click(shop, 6011);                  // a 150 lamp, then the same lamp again
		// The repeat click meets a balance of 0, so the money staying at 0 shows that nothing was
		// charged a second time.
		Click(shop, 6011);
		Assert.Equal(0, SaveSystem.Instance.Money);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(6011));
		Assert.Empty(host.Tree.Errors);
	}

	/// <summary>SaveSystem.ShopTaskUnlocked: coins, clothes, furniture, skins, chests and generations open clothes.</summary>
	[Fact]
	public void H1_TaskClothesOpenWhenTheirProgressIsReached()
	{
		using var host = BootAdult();
		// The tasks are indexed by task number; the asserts below use 2 for coins gained, 3 for
		// clothes collected, 4 for furniture collected and, in H6, 7 for chests opened.
		var tasks = SaveSystem.Instance.CurProfile.ShopTaskUnlocked;
		GameData.Instance.TryGetGameItem(5014, out var coinCoat);        // 5000 coins gained
		GameData.Instance.TryGetGameItem(5016, out var clothTrousers);   // 10 clothes collected
		GameData.Instance.TryGetGameItem(5169, out var plainCoat);       // no task
		// IsItemUnlockedViaTask is true for an item without a task, so the plain coat already
		// reads as unlocked.
		Assert.False(GameData.IsItemUnlockedViaTask(coinCoat));
		Assert.True(GameData.IsItemUnlockedViaTask(plainCoat));

		var shop = OpenShop();
		ShowShopTab(shop, 2, 0, 1);
		var tile = All<ShopItem>(shop).First(i => i.item.id == 5014);
		// A tile whose task is not reached is drawn locked, with its price container hidden.
		Assert.False(tile.GetNode<Control>("priceContainer").Visible);   // shown locked

		// The coin task may already have progress at boot, so the top-up is relative: with a start
		// of 300, money rises by 4699 and the task reaches 4999.
		var start = tasks[2].CurUnlockNum;
		SaveSystem.Instance.Money += 4999 - start;
		// Lowering the money neither adds nor removes progress, so the task stays at 4999 and one
		// more coin reaches 5000.
		SaveSystem.Instance.Money -= 100;                               // spending counts nothing
		Assert.False(GameData.IsItemUnlockedViaTask(coinCoat));
		SaveSystem.Instance.Money += 1;
		Assert.True(GameData.IsItemUnlockedViaTask(coinCoat));
		// Further gains are capped at the task's maximum of 5000.
		SaveSystem.Instance.Money += 1000;
		Assert.Equal(5000, tasks[2].CurUnlockNum);                      // stops at its maximum

		// Every collect counts, including repeats of the same item, so two collects of one coat
		// give 2; the trousers need 10, so they stay locked.
		Collect(5169);
		Collect(5169);
		Assert.Equal(2, tasks[3].CurUnlockNum);                         // each collect counts
		Assert.False(GameData.IsItemUnlockedViaTask(clothTrousers));
		// A furniture collect advances task 4 instead.
		Collect(6009);
		Assert.Equal(1, tasks[4].CurUnlockNum);

		// After switching to furniture and back, the tile is looked up again and must now show its
		// price.
		ShowShopTab(shop, 3, 1, 1);
		ShowShopTab(shop, 2, 0, 1);
		tile = All<ShopItem>(shop).First(i => i.item.id == 5014);
		Assert.True(tile.GetNode<Control>("priceContainer").Visible);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H2 bag

	[Fact]
	public void H2_BagSellsJunkEquipsClothesPlacesFurnitureAndUsesDrawingsAndCoupons()
	{
		using var host = BootAdult();
		// The bag is stocked with junk (101 three times, 104 once), the coat 5169, the sofa 6009,
		// the drawing 51350 and the coupon 1200.
		Collect(101, 3);
		Collect(104);
		Collect(5169);
		Collect(6009);
		Collect(51350);
		Collect(1200);
		SaveSystem.Instance.Money = 100;
		int sold = 0, drawings = 0;
		GlobalSignals.Instance.TrashSold += () => sold++;
		GlobalSignals.Instance.DrawingUsed += () => drawings++;
		var bag = OpenBag();

		bag.Call(BagWindow.MethodName.OnSellClicked);
		// Selling clears the junk: by these numbers 101 pays 2 each and 104 pays 8, so 100 + 6 + 8
		// = 114. Only the drawing and the coupon remain as bag keys.
		Assert.Equal(100 + 3 * 2 + 8, SaveSystem.Instance.Money);
		Assert.Equal(new[] { 1200, 51350 }, SaveSystem.Instance.Bag.Keys.Order());
		// One sell raises TrashSold once, however many items were sold.
		Assert.Equal(1, sold);

		Click(bag, 5169);
		Assert.Equal(5169, SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Upper]);
		// Clicking the worn coat takes it off, and the Upper slot falls back to 501.
		Click(bag, 5169);                   // off again: the plain top comes back
		Assert.Equal(501, SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Upper]);

		// Collected furniture is already placed at index 8 (6009 − 6001), so the first click
		// removes it from the layout and the second click places it again.
		Click(bag, 6009);                   // placed when bought: taken off, then put back
		Assert.DoesNotContain(SaveSystem.Instance.CurProfile.DecorationDataList, d => d.Index == 8);
		Click(bag, 6009);
		Assert.Contains(SaveSystem.Instance.CurProfile.DecorationDataList, d => d.Index == 8);

		// The bag holds a single DrawingConfirm, reused for every drawing and coupon; each use
		// goes through its confirmButton.
		var confirm = All<DrawingConfirm>(bag).Single();
		var money = SaveSystem.Instance.Money;
		// Confirming drawing 51350 charges 50 and unlocks 5135. Here each granted id is the bag id
		// divided by ten (51350 to 5135, and 1200 to 120 below).
		Click(bag, 51350);
		confirm.GetNode<TextureButton>("confirmButton").Click();
		Assert.Equal(money - 50, SaveSystem.Instance.Money);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(5135));

		Click(bag, 1200);
		confirm.GetNode<TextureButton>("confirmButton").Click();
		// A coupon adds one to a consumable instead of unlocking anything, and with it the bag is
		// empty.
		Assert.Equal(1, SaveSystem.Instance.CurProfile.Consumables[120]);
		Assert.Empty(SaveSystem.Instance.Bag);
		// DrawingUsed counts both the drawing and the coupon.
		Assert.Equal(2, drawings);

		// With the live pet switched to Egg, confirming a new coupon must leave consumable 120 at
		// 1 and the coupon still in the bag.
		Collect(1200);                      // an egg can't use a coupon: nothing is granted and it stays
		Player.Instance.CurPhase = Player.PlayerPhase.Egg;
		Click(bag, 1200);
		confirm.GetNode<TextureButton>("confirmButton").Click();
		Assert.Equal(1, SaveSystem.Instance.CurProfile.Consumables[120]);
		Assert.Equal(new[] { 1200 }, SaveSystem.Instance.Bag.Keys);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void H2_UsingAllDrawingsUsesEachForItsPriceWhileTheMoneyLasts()
	{
		using var host = BootAdult();
		Collect(51350);
		Collect(60160);
		// With 120, the 50 drawing is paid and the remaining 70 cannot cover the 100 one, so only
		// 60160 stays in the bag.
		SaveSystem.Instance.Money = 120;
		var bag = OpenBag();

		// Use-all opens the shared confirm once, and a single confirm applies it to every drawing
		// the money allows.
		bag.Call(BagWindow.MethodName.OnUseClicked);
		All<DrawingConfirm>(bag).Single().GetNode<TextureButton>("confirmButton").Click();

		Assert.Equal(70, SaveSystem.Instance.Money);                    // 50 paid, 100 not affordable
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(5135));
		Assert.False(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(6016));
		Assert.Equal(new[] { 60160 }, SaveSystem.Instance.Bag.Keys);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H3 decorating

	[Fact]
	public void H3_DecorationEditModeSavesTheLayoutAndRedrawsTheHome()
	{
		using var host = BootAdult();
		Collect(6009);                      // sofa, index 8
		Collect(6012);                      // rug, index 11
		// The home's furniture pictures, as the world scene holds them.
		var home = host.Main.World.GetNode<Node2D>("FrameMask/HomeRoot/BackgroundRoot1");
		// A sprite named RugBasic1 is added under Bedroom/Rug, so InitHomeDecoration has a picture
		// for the rug and must show it while the rug is in the layout.
		var rug = new Sprite2D { Name = "RugBasic1" };
		home.GetNode("Bedroom/Rug").AddChild(rug);
		host.Main.World.GetNode<HomeController>("FrameMask/HomeRoot").InitHomeDecoration();
		Assert.True(rug.Visible);

		bool paused = false;
		// WorldPause reports the paused flag; opening the editor must pause the world, and closing
		// it must resume it.
		GlobalSignals.Instance.WorldPause += p => paused = p;
		// The decoration window needs no extra scene parts, so build does nothing.
		var window = OpenScene<DecorationWindow>("decoration_window", () => Menu.Call(MainMenu.MethodName.OnDecorationClicked), _ => { });
		host.Frames(1);
		Assert.True(paused);
		var layout = SaveSystem.Instance.CurProfile.DecorationDataList;
		var items = All<DecorationItem>(window).ToList();
		// One DecorationItem per layout entry, in layout order: sofa 8, then rug 11.
		Assert.Equal(new[] { 8, 11 }, items.Select(i => i.Index));
		// ClickItem emits the item's InputEvent with a left press, as a click on its collision
		// area does, and passes the window as the viewport argument.
		void ClickItem(DecorationItem item) =>
			item.EmitSignal(CollisionObject2D.SignalName.InputEvent, window, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }, 0);
		// MoveMouseTo turns a window-local point into a screen point by adding the window's
		// position, then runs a frame so the motion is handled.
		void MoveMouseTo(Vector2 local)
		{
			PushMouse(window.Position + local);
			host.Frames(1);
		}

		// Selecting and deleting the rug removes it from the saved layout at once, before the
		// editor closes.
		ClickItem(items[1]);                // select the rug, then delete it
		window.GetNode<TextureButton>("deleteButton").EmitSignal(BaseButton.SignalName.Pressed);
		Assert.Equal(new[] { 8 }, layout.Select(d => d.Index));

		// The first click selects the sofa, the second picks it up, and the third drops it after
		// the mouse has moved.
		ClickItem(items[0]);                // select the sofa, pick it up, move it, drop it
		ClickItem(items[0]);
		MoveMouseTo(new Vector2(150, 60));
		ClickItem(items[0]);
		var moved = layout[0].Position;
		// The saved grid position must differ from (0, 0), and the item's drawn position must
		// match HomeController.GetDecorationPosition for that position, measured from the window's
		// origin marker, within 0.01.
		Assert.NotEqual(new Vector2I(0, 0), moved);
		var origin = window.Get("_originMarker").As<Marker2D>().Position;
		Assert.True((HomeController.GetDecorationPosition(origin, moved, items[0].Width, items[0].Height) - items[0].Position).Length() < 0.01f);

		// createButton leads to the decoration bag, which lists the owned furniture: both 6009 and
		// 6012, even though the rug was deleted from the layout.
		window.GetNode<TextureButton>("createButton").EmitSignal(BaseButton.SignalName.Pressed);
		var decorationBag = HUD.Instance.Open("decoration_bag_window");
		Assert.Equal(new[] { 6009, 6012 }, All<ShopItem>(decorationBag).Select(i => i.item.id).Order());
		// Picking the sofa there closes the bag and starts placing a second copy; the earlier
		// selection is dropped, so the delete button and the first sofa's grid background are
		// hidden.
		Click(decorationBag, 6009);         // a second sofa follows the mouse until dropped
		Assert.False(HUD.Instance.IsOpen("decoration_bag_window"));
		Assert.False(window.GetNode<TextureButton>("deleteButton").Visible);   // the dropped sofa is no longer selected
		Assert.False(items[0].GridBg.Visible);
		// The new sofa is the last DecorationItem, and dropping it elsewhere adds a second layout
		// entry at a different position.
		MoveMouseTo(new Vector2(-200, 30));
		ClickItem(All<DecorationItem>(window).Last());
		Assert.Equal(2, layout.Count);
		Assert.NotEqual(moved, layout[1].Position);

		// Closing saves the layout and redraws the home: the rug sprite hides, the layout holds
		// two sofas (8, 8), and WorldPause reports false.
		window.GetNode<TextureButton>("closeButton").EmitSignal(BaseButton.SignalName.Pressed);
		host.Frames(2);
		Assert.False(HUD.Instance.IsOpen("decoration_window"));
		Assert.False(rug.Visible);          // the home is redrawn without the deleted rug
		Assert.Equal(new[] { 8, 8 }, SaveSystem.Instance.CurProfile.DecorationDataList.Select(d => d.Index));
		Assert.False(paused);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H4 rooms

	[Fact]
	public void H4_RoomButtonsShiftTheHomeAndNewFurnitureCallsThePetToItsRoom()
	{
		using var host = BootAdult();
		var world = host.Main.World;

		// Emitting Toggled with true, as pressing the toggle does, switches to the bedroom and
		// puts the pet in Shift; half a second later it is Idle again.
		world.GetNode<TextureButton>("bedroomButton").EmitSignal(BaseButton.SignalName.Toggled, true);
		Assert.Equal(SELVILOR.Core.World.HomeState.Bedroom, world.CurRoom);
		Assert.Equal(Player.PlayerState.Shift, Player.Instance.CurState);
		host.Run(0.5);
		Assert.Equal(Player.PlayerState.Idle, Player.Instance.CurState);

		SaveSystem.Instance.Money = 1000;
		var shop = OpenShop();
		// Button 2 of furniture row 1 is the sub-tab that holds the bathtub 6013.
		ShowShopTab(shop, 3, 1, 2);
		Click(shop, 6013);                  // a bathtub: the pet goes to the bathroom, pleased
		Assert.Equal(SELVILOR.Core.World.HomeState.Bathroom, world.CurRoom);
		// Half a second after the bathtub purchase, the pet is in the Happy state.
		host.Run(0.5);
		Assert.Equal(Player.PlayerState.Happy, Player.Instance.CurState);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H5 automation

	[Fact]
	public void H5_BoughtMachinesShowAndActOnTheirTimers()
	{
		using var host = BootAdult();
		// The machines of the home, as the world scene holds them.
		var machines = host.Main.World.GetNode<AutoMachines>("FrameMask/HomeRoot/AutoMachines");
		// After one frame the feeder is hidden, because no machine has been bought yet.
		host.Frames(1);
		Assert.False(machines.GetNode<Node2D>("autoFoodMachine").Visible);
		int cleans = 0;
		GlobalSignals.Instance.DoAutoCleanToilet += () => cleans++;
		SaveSystem.Instance.Money = 2000;
		var shop = OpenShop();

		Click(shop, 9101);                  // feeder: 108 every 600 s
		Click(shop, 9301);                  // cleaner: every 300 s
		Assert.True(machines.GetNode<Node2D>("autoFoodMachine").Visible);
		Assert.True(machines.GetNode<Node2D>("autoCleanMachine").Visible);
		// Only the bought machines show; the toy machine stays hidden.
		Assert.False(machines.GetNode<Node2D>("autoToyMachine").Visible);
		Assert.Equal(1, cleans);            // each acts once when bought
		// The feeder's first action queues food 108 for the pet.
		Assert.Contains(Player.Instance.IterateActionQueue(), a => a.item?.id == 108);

		// 301 is one past the cleaner's 300 s period noted at the purchase, so a second clean is
		// expected; the feeder's 600 s period is then about half run, which gives a foodBar value
		// between 49 and 51.
		StandIn.Run(host.Tree, 301, 0.5);
		Assert.Equal(2, cleans);
		Assert.InRange(machines.GetNode<TextureProgressBar>("foodBar").Value, 49, 51);   // half way to the next meal
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void H5_OwnedMachinesActAgainAfterARestart()
	{
		string userDir;
		// The first host buys the cleaner, keeps its user directory and is closed, so the second
		// boot from that directory loads the saved profile.
		using (var first = BootAdult())
		{
			SaveSystem.Instance.Money = 2000;
			Click(OpenShop(), 9301);            // cleaner: every 300 s
			userDir = first.UserDir;
			first.Close();
		}
		using var host = GameHost.Boot(userDir);
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		int cleans = 0;
		// The counter is attached after the reboot, so a single clean after 301 shows that the
		// machine owned in the saved profile acts again on its timer.
		GlobalSignals.Instance.DoAutoCleanToilet += () => cleans++;

		StandIn.Run(host.Tree, 301, 0.5);
		Assert.Equal(1, cleans);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H6 chests

	[Fact]
	public void H6_AChestPiledOnTheDroneOpensAndItsItemFliesIn()
	{
		using var host = BootAdult();
		int opened = 0;
		GlobalSignals.Instance.ChestOpened += () => opened++;
		// Two chests are piled as an outing would pile them: the first with 51350 as its second
		// argument, the second with -1.
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, 1, 51350);   // as an outing piles one
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, 2, -1);
		// Piled chests appear as Chest nodes under the main menu.
		var chests = All<Chest>(Menu).ToList();
		Assert.Equal(2, chests.Count);

		// The first chest is hovered through its MouseEntered signal, then a left press and
		// release are pushed one frame apart.
		chests[0].EmitSignal(Control.SignalName.MouseEntered);
		PushMouse(Vector2.Zero, true);
		host.Frames(1);
		PushMouse(Vector2.Zero, false);
		// Half a second later one ChestItem is in flight; after another 1.5 s it has arrived: the
		// drawing is in the bag, no ChestItem is left, and only the second chest remains.
		host.Run(0.5);
		Assert.Single(All<ChestItem>(Menu));
		host.Run(1.5);

		Assert.Equal(1, SaveSystem.Instance.Bag[51350]);
		Assert.Empty(All<ChestItem>(Menu));
		Assert.Single(All<Chest>(Menu));
		Assert.Equal(1, opened);
		// Opening a chest advances task 7 and the OPEN_CHEST stat, one each.
		Assert.Equal(1, SaveSystem.Instance.CurProfile.ShopTaskUnlocked[7].CurUnlockNum);
		Assert.Equal(1, host.Steam.getStatInt("OPEN_CHEST"));
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H7 collection book

	/// <summary>The family window's sections, as its scene sets them up.</summary>
	private static void FamilyScene(FamilyWindow w)
	{
		// Item sections go under the item scroller, each with the category it lists; Place also
		// assigns each one to the window's public field of the given name.
		const string items = "Control/BG/ItemScroller/ItemContainer/";
		Place(w, items + "ItemClothSection", "itemClothSection", new ItemCollectionSection { collectionCategory = "cloth" });
		Place(w, items + "ItemFurnitureSection", "itemFurnitureSection", new ItemCollectionSection { collectionCategory = "furniture" });
		Place(w, items + "ItemTrashSection", "itemTrashSection", new ItemCollectionSection { collectionCategory = "trash" });
		Place(w, items + "ItemNoteMysteriousSection", "itemNoteMysteriousSection", new ItemCollectionSection { collectionCategory = "note_mysterious" });
		Place(w, items + "ItemNoteStrangeSection", "itemNoteStrangeSection", new ItemCollectionSection { collectionCategory = "note_strange" });
		// Achievement sections take an EAchievementType value instead of a category string.
		const string achievements = "Control/BG/AchievementScroller/";
		Place(w, achievements + "YangCheng", "achiYangChengSection", new AchievementCollectionSection { collectionCategory = EAchievementType.Yangcheng });
		Place(w, achievements + "WaiChu", "achiWaiChuSection", new AchievementCollectionSection { collectionCategory = EAchievementType.Waichu });
		Place(w, achievements + "ShouJi", "achiShouJiSection", new AchievementCollectionSection { collectionCategory = EAchievementType.Shouji });
		Place(w, achievements + "JieHun", "achiJieHunSection", new AchievementCollectionSection { collectionCategory = EAchievementType.Jiehun });
	}

	/// <summary>
	/// A tile counts as sketched only when its icon uses a ShaderMaterial whose sketch parameter is
	/// 1.
	/// </summary>
	private static bool Sketched(CollectionItem view) =>
		view.GetNode<TextureRect>("icon").Material is ShaderMaterial m && (int)m.GetShaderParameter("sketch") == 1;

	[Fact]
	public void H7_CollectionBookShowsWhatWasFoundAndPaysAchievementRewards()
	{
		using var host = BootAdult();
		Collect(5169);
		Collect(101);
		// StatFeedNum is called once, so the FEED_1 achievement later shows one red point to
		// claim.
		AchievementSystem.Instance.StatFeedNum();
		var window = OpenScene<FamilyWindow>("family_window", () => Menu.Call(MainMenu.MethodName.OnCollectionPressed), FamilyScene);
		// Ten frames let the window fill its sections before the tiles are read.
		host.Frames(10);

		var items = All<CollectionItem>(window).Where(v => v.item != null).ToList();
		Assert.False(Sketched(items.Single(v => v.item.id == 5169)));
		Assert.False(Sketched(items.Single(v => v.item.id == 101)));
		// Collected items (coat 5169, junk 101) are drawn normally, while the uncollected coat
		// 5014 is drawn sketched.
		Assert.True(Sketched(items.Single(v => v.item.id == 5014)));

		window.Call(FamilyWindow.MethodName.OnFamilyClicked);
		// The family page shows exactly one visible generation, and the NPC page lists at least
		// one NPC.
		Assert.Single(All<FamilyGeneration>(window), g => g.Visible);

		window.Call(FamilyWindow.MethodName.OnNPCClicked);
		Assert.NotEmpty(All<CollectionNPC>(window));

		window.Call(FamilyWindow.MethodName.OnGeneClicked);
		var genes = All<GeneCollection>(window).Single();
		genes.Call(GeneCollection.MethodName.OnEditNameClicked);
		// A text change in the name field is written to the save at once, without a confirm.
		genes.eggoNameEdit.EmitSignal(LineEdit.SignalName.TextChanged, "Pebble");
		Assert.Equal("Pebble", SaveSystem.Instance.CurSave.Name);

		window.Call(FamilyWindow.MethodName.OnAchievementClicked);
		// Sixty frames let the achievement page build its entries and red points.
		host.Frames(60);
		var feed = All<CollectionAchievement>(window).Single(a => a.csvData.id == "FEED_1");
		Assert.Equal(1, RedPointSystem.Instance.GetRedPoint("root/collection/achievement").number);
		feed.Call(CollectionAchievement.MethodName.OnMousePressed);
		feed.Call(CollectionAchievement.MethodName.OnMousePressed);   // claimed once only
		// The first press claims FEED_1, records its reward id and clears the achievement red
		// point to 0.
		Assert.Contains("FEED_1", SaveSystem.Instance.CurProfile.SetAchievementGetedRewardIds);
		Assert.Equal(0, RedPointSystem.Instance.GetRedPoint("root/collection/achievement").number);
		// Waits up to 30 for the claimed reward to drop at least three coins.
		Assert.True(host.RunUntil(() => DropCoin.globalCoinCount >= 3, 30));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void H7_GenePageShowsAnEarFoundOnASkinWithoutEarArt()
	{
		using var host = BootAdult();
		var profile = SaveSystem.Instance.CurProfile;
		// With both unlock tables cleared, only what CheckNewGeneUnlock finds below counts as
		// unlocked.
		profile.GeneUnlocked.Clear();
		profile.EarGeneUnlocked.Clear();
		// The gene keeps every character of the save's gene from index 4 on; only the first four
		// are replaced.
		SaveSystem.Instance.CheckNewGeneUnlock("aaMM" + SaveSystem.Instance.CurSave.Gene[4..]);   // skin 1015 has no ear genes
		Assert.Equal(new[] { 0 }, profile.EarGeneUnlocked.Keys);
		var window = OpenScene<FamilyWindow>("family_window", () => Menu.Call(MainMenu.MethodName.OnCollectionPressed), FamilyScene);

		window.Call(FamilyWindow.MethodName.OnGeneClicked);
		var genes = All<GeneCollection>(window).Single();
		genes.Call(GeneCollection.MethodName.OnEarClicked);
		var ear = All<CollectionItem>(genes).Single(v => v.gene?.id == 4008);   // the tile of ear 0
		// The unlocked ear 0 shows no question mark, even though the current skin has no ear art.
		Assert.False(ear.question.Visible);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H8 achievements and stats

	[Fact]
	public void H8_CountersWriteSteamStatsAndAchievementsAndLightRedPoints()
	{
		using var host = BootAdult();
		SaveSystem.Instance.Money = 2000;
		// The stored-stats count is read first, so the check below is relative to whatever boot
		// already stored.
		var stores = host.Steam.StoreStatsCount;
		var shop = OpenShop();

		Click(shop, 108);
		Click(shop, 108);
		// Two feeds bring FEED to 2, but stats are stored once, at the first feed, and FEED_1
		// shows a single badge.
		Assert.Equal(2, host.Steam.getStatInt("FEED"));
		Assert.Equal(stores + 1, host.Steam.StoreStatsCount);          // stored at the first feed
		Assert.Equal(1, RedPointSystem.Instance.GetRedPoint("root/collection/achievement/FEED_1").number);   // one badge, not one per feed
		// Feeding does not advance a furniture achievement.
		Assert.False(AchievementSystem.Instance.CheckAchievementIsFinish("BUY_FURNITURE_10"));

		Click(shop, 9101);
		// Buying the feeder completes BUY_AUTO_MACHINE in host.Steam and in AchievementSystem, at
		// 1/1, and lights its red point.
		Assert.True((bool)host.Steam.getAchievement("BUY_AUTO_MACHINE")["achieved"]);
		Assert.True(AchievementSystem.Instance.CheckAchievementIsFinish("BUY_AUTO_MACHINE"));
		Assert.Equal("1/1", AchievementSystem.Instance.GetAchievementProgressDesc("BUY_AUTO_MACHINE"));
		Assert.True(RedPointSystem.Instance.GetRedPoint("root/collection/achievement/BUY_AUTO_MACHINE").number > 0);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H9 red points

	[Fact]
	public void H9_RedPointsAddUpTheTreeAndComeBackWithTheProfile()
	{
		string userDir;
		using (var host = BootAdult())
		{
			userDir = host.UserDir;
			// Four new items (101 twice, 104, and drawing 51350) give root/bag a count of 4: one
			// per collect, summed from the leaves up.
			Collect(101, 2);
			Collect(104);
			Collect(51350);
			var bag = RedPointSystem.Instance.GetRedPoint("root/bag");
			Assert.Equal(4, bag.number);
			// Clearing the leaf misc/101 takes away its 2, which leaves 2 at root/bag; misc still
			// holds the 1 from 104.
			RedPointSystem.Instance.ClearRedPointNumber("root/bag/misc/101");
			Assert.Equal(2, bag.number);
			Assert.Equal(1, RedPointSystem.Instance.GetRedPoint("root/bag/misc").number);
			RedPointSystem.Instance.ClearRedPointNumber("root/bag/misc");   // a parent clears its leaves
			// After misc is cleared, root/bag falls to 1, the drawing's count.
			Assert.Equal(1, bag.number);
			// Another 104 raises the bag to 2, and the sell below brings it back to 1.
			Collect(104);
			OpenBag().Call(BagWindow.MethodName.OnSellClicked);   // takes 1 off 101 at 0 and 104 at 1
			Assert.Equal(1, bag.number);
			// A parent's number must equal the sum of its children's numbers.
			Assert.Equal(bag.children.Sum(c => c.number), bag.number);
			// SaveCurSave writes the red points, so the second boot from the same directory must
			// show 1 on root/bag and on the drawing, and 0 on misc.
			SaveSystem.Instance.SaveCurSave();
			Assert.Empty(host.Tree.Errors);
		}

		using var again = GameHost.Boot(userDir);
		again.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		Assert.Equal(1, RedPointSystem.Instance.GetRedPoint("root/bag").number);
		Assert.Equal(1, RedPointSystem.Instance.GetRedPoint("root/bag/drawing/51350").number);
		Assert.Equal(0, RedPointSystem.Instance.GetRedPoint("root/bag/misc").number);
		Assert.Empty(again.Tree.Errors);
	}

	// ---------------------------------------------------------------- H10 GM window

	[Fact]
	public void H10_GMWindowSetsMoneyPhaseItemsChestsAndUnlocksAll()
	{
		using var host = BootAdult();
		// The GM window is reached through the settings window's GM handler, then opened by name
		// to get a reference to it.
		var settings = HUD.Instance.Open("settings_window");
		settings.Call(SettingsWindow.MethodName.OnGMClicked);
		var gm = (GMWindow)HUD.Instance.Open("gm_window");
		// Type sets the text of a LineEdit under Control/VBoxContainer; each HBoxContainer row
		// holds the inputs of one GM command.
		void Type(string box, string text) => gm.GetNode<LineEdit>("Control/VBoxContainer/" + box).Text = text;

		Type("HBoxContainer/LineEdit", "1234");
		gm.Call(GMWindow.MethodName.ChangeMoney);
		Assert.Equal(1234, SaveSystem.Instance.Money);

		// In this check, phase input 4 gives Youth.
		Type("HBoxContainer4/LineEdit", "4");
		gm.Call(GMWindow.MethodName.ChangePhase);
		Assert.Equal(Player.PlayerPhase.Youth, Player.Instance.CurPhase);

		// The item row takes an id (101) and a count (2), and the bag then holds 2 of item 101.
		Type("HBoxContainer10/LineEdit", "101");
		Type("HBoxContainer10/LineEdit2", "2");
		gm.Call(GMWindow.MethodName.OnItemCollectClicked);
		Assert.Equal(2, SaveSystem.Instance.Bag[101]);

		// The chest command adds one chest under the main menu with rarity 3.
		Type("HBoxContainer5/LineEdit", "3");
		gm.Call(GMWindow.MethodName.OnChestAddClicked);
		Assert.Equal(3, All<Chest>(Menu).Single().Rarity);

		// Unlock-all unlocks item 6017 and puts every gene the data holds into GeneUnlocked.
		gm.Call(GMWindow.MethodName.OnUnlockAllClicked);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(6017));
		Assert.Equal(GameData.Instance.FilterGene(_ => true).Count(), SaveSystem.Instance.CurProfile.GeneUnlocked.Count);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H11 gene editor

	[Fact]
	public void H11_GeneEditorSplitsTheGeneAndAppliesEditedParts()
	{
		using var host = BootAdult();
		var editor = (GeneEditor)HUD.Instance.Open("gene_editor");
		// The editor opens with the save's gene in its input.
		Assert.Equal(SaveSystem.Instance.CurSave.Gene, editor.geneInput.Text);

		// Split writes the gene's parts into partsInput as JSON, and its mouth value must match
		// GeneUtils.SplitGeneParts.
		editor.Call(GeneEditor.MethodName.Split);
		var parts = Newtonsoft.Json.JsonConvert.DeserializeObject<PlayerAdultSkin.GeneParts>(editor.partsInput.Text);
		Assert.Equal(SELVILOR.Misc.GeneUtils.SplitGeneParts(SaveSystem.Instance.CurSave.Gene).mouth, parts.mouth);
		// The mouth always changes: 2 becomes 3, and any other value becomes 2.
		parts.mouth = parts.mouth == 2 ? 3 : 2;
		editor.partsInput.Text = parts.ToString();
		// Assemble reads the edited parts back into a gene and applies it to the live pet.
		editor.Call(GeneEditor.MethodName.Assemble);

		// The new gene differs from the save's and carries the new mouth; the skin's mouth part
		// becomes 7003 for mouth 2 and 7004 for mouth 3.
		Assert.NotEqual(SaveSystem.Instance.CurSave.Gene, editor.geneInput.Text);
		Assert.Equal(parts.mouth, SELVILOR.Misc.GeneUtils.SplitGeneParts(editor.geneInput.Text).mouth);
		Assert.True(Player.Instance.AdultSkin.TryGetSkinPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mouth, out var mouth));
		Assert.Equal(parts.mouth == 2 ? 7003 : 7004, mouth);
		Assert.Empty(host.Tree.Errors);
	}

	// ---------------------------------------------------------------- H12 action queue

	[Fact]
	public void H12_ActionQueueListsActionsAndACancelRefundsAllButTheRunningOne()
	{
		using var host = BootAdult();
		// The queue bar of the world scene.
		var queue = host.Main.World.GetNode<ActionQueue>("ActionQueue");
		SaveSystem.Instance.Money = 100;
		var shop = OpenShop();
		Click(shop, 108);
		Click(shop, 109);
		// The two food purchases give two queue views, indexed 0 and 1.
		var views = All<ActionQueueItem>(queue).ToList();
		Assert.Equal(new[] { 0, 1 }, views.Select(v => v.index));
		var money = SaveSystem.Instance.Money;

		views[0].Call(ActionQueueItem.MethodName.OnButtonPressed);     // the running one stays
		Assert.Equal(2, Player.Instance.IterateActionQueue().Count());
		// Cancelling the second action, which has not started, refunds its full price and removes
		// both the action and its view.
		views[1].Call(ActionQueueItem.MethodName.OnButtonPressed);
		GameData.Instance.TryGetGameItem(109, out var second);
		Assert.Equal(money + second.price, SaveSystem.Instance.Money);
		Assert.Single(Player.Instance.IterateActionQueue());
		Assert.Single(All<ActionQueueItem>(queue));
		Assert.Empty(host.Tree.Errors);
	}
}

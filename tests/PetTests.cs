/*
 * Plays the pet's life from egg to adult and checks its needs, actions and rewards by calling the
 * handlers that clicks, buttons and timers reach. Every test boots through BootPastGuide; most
 * then hatch a first-generation egg with Hatch, and some grow it on with GrowToYouth. Time-driven
 * rules are reached in three ways: by calling timer handlers through Player.MethodName, by
 * Time.Skip, or by running the host for a span. Purchases go through the shop or toy window's
 * ShopItem handlers, and dropped coins are gathered with CollectCoins before money is compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.UI;
using Xunit;
using static Game.Tests.GameHost;
using static SELVILOR.Core.Player;

namespace Game.Tests;

/// <summary>The pet jobs E1-E11, each from the handler the player's click, a button or a timer reaches.</summary>
public class PetTests
{
	[Fact]
	public void E1_GrownEggOpensIncubatorAndSecondGenerationHatchesThroughTheEditWindow()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		// Generation 2 makes the grown egg lead to the incubator and the edit window, unlike the
		// first-generation case below, which hatches at once.
		SaveSystem.Instance.CurSave.Generation = 2;
		// The first skin-colour gene not yet unlocked is unlocked here, so the edit window offers
		// a colour the pet does not already have.
		var otherSkin = GameData.Instance.FilterGene(g => g.part == "skin_color" && !SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(g.id)).First();
		SaveSystem.Instance.CurProfile.GeneUnlocked[otherSkin.id] = true;
		var phases = new List<(int, int)>();
		// Phase changes are recorded as (from, to) pairs.
		GlobalSignals.Instance.PlayerPhaseChanged += (a, b) => phases.Add((a, b));

		// The test waits for Walk, the state in which Hatch presses the egg, before pressing.
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Walk, 10));
		var incubator = (Incubator)p.Get("_incubator");
		Assert.True(incubator.light.Visible);
		Press(p);

		var window = (EditEggoWindow)View("edit_eggo_window");
		// The edit window pauses the pet.
		Assert.True((bool)p.Get("_paused"));
		All<GeneItem>(window.itemContainer).First(i => i.gene.id == otherSkin.id).OnItemClicked();
		window.OnNameEdited(" ");
		window.OnConfirmClicked();
		// A blank name is refused: the empty-name tip shows and the window stays open.
		Assert.True(window.emptyNameTips.Visible);
		Assert.True(HUD.Instance.IsOpen("edit_eggo_window"));
		window.OnNameEdited("Pip");
		window.OnConfirmClicked();
		host.RunUntil(() => p.CurPhase == PlayerPhase.Baby, 5);

		Assert.Equal(PlayerPhase.Baby, p.CurPhase);
		Assert.Contains(((int)PlayerPhase.Egg, (int)PlayerPhase.Baby), phases);
		Assert.False(HUD.Instance.IsOpen("edit_eggo_window"));
		Assert.False(HUD.Instance.IsOpen("set_name"));
		Assert.Equal("Pip", SaveSystem.Instance.CurSave.Name);
		var parts = GeneUtils.SplitGeneParts(SaveSystem.Instance.CurSave.Gene);
		Assert.Equal(PlayerAdultSkin.FindSkinColorById(otherSkin.id), (parts.skinColor, parts.skinColorDark));
		// The hatched baby starts with its stomach at 30% of its maximum, within 0.5.
		Assert.Equal(0.3f * p.StomachPointMax, p.StomachPoint, 0.5f);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E1_FirstGenerationHatchesAtOnceAndTheWorldWaitsForAName()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		// A growth of 100 completes the egg.
		p.GrowthPoint = 100;
		host.RunUntil(() => p.CurState == PlayerState.Walk, 5);
		Press(p);
		// A first-generation press puts the pet in the Ill state and opens no edit window.
		Assert.Equal(PlayerState.Ill, p.CurState);
		Assert.False(HUD.Instance.IsOpen("edit_eggo_window"));

		Assert.True(host.RunUntil(() => p.CurPhase == PlayerPhase.Baby, 5));
		// Once the pet is a baby, set_name opens and the pet stays paused until it is named.
		Assert.True(HUD.Instance.IsOpen("set_name"));
		Assert.True((bool)p.Get("_paused"));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E2_BabyGrowsToYouthThenAdultAndAgesAsAnAdult()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		int youthSignals = 0, age = 0;
		GlobalSignals.Instance.GrowUpToYouth += () => youthSignals++;
		GlobalSignals.Instance.PlayerAgeChanged += a => age = a;

		p.GrowthPoint = 100;
		// On a baby, growth 100 raises GrowUpToYouth once and leaves GrowthPoint below 5.
		Assert.True(host.RunUntil(() => youthSignals == 1, 10));
		Assert.Equal(PlayerPhase.Youth, p.CurPhase);
		Assert.True(p.GrowthPoint < 5);
		Assert.True(host.RunUntil(() => !(bool)p.Get("_paused"), 10));   // the action queue runs again

		p.GrowthPoint = 100;
		Assert.True(host.RunUntil(() => p.CurPhase == PlayerPhase.Adult && !(bool)p.Get("_paused"), 10));
		// Becoming an adult sets age 18, fills the stomach, counts BRING_UP once and queues a
		// GoOut with item 701.
		Assert.Equal(18, age);
		Assert.Equal(p.StomachPointMax, p.StomachPoint, 0.5f);
		Assert.Equal(1, host.Steam.getStatInt("BRING_UP"));
		Assert.Contains(p.IterateActionQueue(), a => a.type == EggoActionType.GoOut && a.item.id == 701);

		// With _agePoint 0.01 below DemandExistDuration, the next two frames cross it: age goes
		// from 18 to 19, and PlayerAgeChanged reports 19.
		p._agePoint = DemandExistDuration - 0.01f;
		host.Frames(2);
		Assert.Equal(19, p.Age);
		Assert.Equal(19, age);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E3_FeedFromShopChargesMoneyAndFillsStomach()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		var apple = Item(110);
		long money = SaveSystem.Instance.Money;
		float stomach = p.StomachPoint, strength = p.Strength, happy = p.Happy;
		int stomachMax = p.StomachPointMax;
		// The extra 10 happiness is expected only when the current demand asks for this apple.
		float demandMet = p.CurrentDemand?.demondItem?.id == apple.id ? 10 : 0;

		host.Main.World.OnShopClicked();
		ShopItemOf(View("shop_window"), apple.id).OnButtonPressed();
		// The price is charged as soon as the tile is pressed, before the pet eats.
		Assert.Equal(money - apple.price, SaveSystem.Instance.Money);
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Eat, 2));

		// Eating adds the apple's meal, stomach cap and strength, and 5 happiness plus any demand
		// bonus.
		Assert.Equal(stomachMax + apple.mealCapAdd, p.StomachPointMax);
		Assert.Equal(stomach + apple.meal, p.StomachPoint, 0.5f);
		Assert.Equal(strength + apple.strengthAdd, p.Strength, 0.01f);
		Assert.Equal(happy + 5 + demandMet, p.Happy);
		Assert.Equal(1, host.Steam.getStatInt("FEED"));
		// The action then ends, and the pet returns to Idle with no current action.
		Assert.True(host.RunUntil(() => p.CurrentAction == null && p.CurState == PlayerState.Idle, 5));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E4_PillFromShopHealsAndRaisesMaxHealth()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		var pill = Item(202);
		long money = SaveSystem.Instance.Money;
		float health = p.HealthPoint;
		int healthMax = p.HealthPointMax;

		host.Main.World.OnShopClicked();
		ShopItemOf(View("shop_window"), pill.id).OnButtonPressed();
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Heal, 2));

		Assert.Equal(money - pill.price, SaveSystem.Instance.Money);
		// The pill raises maximum health by its cap bonus, heals by its heal value and counts one
		// HEAL stat.
		Assert.Equal(healthMax + pill.healthCapAdd, p.HealthPointMax);
		Assert.Equal(health + pill.heal, p.HealthPoint, 0.5f);
		Assert.Equal(1, host.Steam.getStatInt("HEAL"));
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Idle, 5));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E5_ToyFromToyWindowIsPlayedAndRaisesItsAttribute()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		var tips = new List<string>();
		GlobalSignals.Instance.ShowTextTips += tips.Add;
		Hatch(host);
		host.Main.World.OnToyClicked();
		Assert.False(HUD.Instance.IsOpen("toy_window"));
		// A baby cannot open the toy window; a text tip with key CannotPlayToyBaby is shown
		// instead.
		Assert.Contains("CannotPlayToyBaby", tips);

		GrowToYouth(host);
		var windmill = Item(8012);
		// The windmill is given as a consumable, so playing it costs no money and uses up the one
		// copy.
		SaveSystem.Instance.AddConsumable(windmill.id, 1);
		int played = 0;
		GlobalSignals.Instance.PlayToy += () => played++;
		float intelligence = p.Intelligence;
		long money = SaveSystem.Instance.Money;
		host.Main.World.OnToyClicked();
		ShopItemOf(View("toy_window"), windmill.id).OnButtonPressed();

		// ToyPlayedCnt is already 1 right after the press, before the Play state starts.
		Assert.Equal(1, p.ToyPlayedCnt);
		Assert.Equal(money, SaveSystem.Instance.Money);
		// The consumable entry must be gone or at 0 after use.
		Assert.False(SaveSystem.Instance.CurProfile.Consumables.TryGetValue(windmill.id, out var left) && left > 0);
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Play, 2));
		Assert.True(host.RunUntil(() => p.CurState != PlayerState.Play, 10));
		Assert.Equal(1, played);
		// By the time Play has ended, PlayToy has fired once and intelligence has risen by the
		// toy's bonus.
		Assert.Equal(intelligence + windmill.intelligenceAdd, p.Intelligence, 0.01f);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E5_BallBubbleAndCurtainToysRaiseTheirAttributes()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		GrowToYouth(host);
		var (top, bubbles, curtain) = (Item(8036), Item(8027), Item(8010));
		float strength = p.Strength, charm = p.Charm, fortune = p.Fortune;

		foreach (var toy in new[] { top, bubbles, curtain })
			Assert.True(p.PushToyQueue(toy, true));
		Assert.True(host.RunUntil(() => p.CurrentAction == null && p.CurState == PlayerState.Idle, 30));

		Assert.Equal(strength + top.strengthAdd, p.Strength, 0.01f);
		Assert.Equal(charm + bubbles.charmAdd, p.Charm, 0.01f);
		Assert.Equal(fortune + curtain.fortuneAdd, p.Fortune, 0.01f);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E6_TimerDemandIsMetByTheMatchingPurchaseAndOtherwiseExpires()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		// A demand may already exist after hatching; otherwise RaiseDemand ticks the timer until
		// one shows.
		if (p.CurrentDemand == null)
			RaiseDemand(host);
		// One more tick while a demand is present must leave it an Eat demand with its bubble
		// showing.
		p.Call(Player.MethodName.DemandCheckTimer);
		var demand = p.CurrentDemand;
		Assert.Equal(EggoDemondType.Eat, demand.type);
		Assert.True(p.demandBubble.Visible);
		float happy = p.Happy;

		host.Main.World.OnShopClicked();
		ShopItemOf(View("shop_window"), demand.demondItem.id).OnButtonPressed();
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Eat, 2));
		Assert.Null(p.CurrentDemand);
		// Meeting the demand clears it and adds 10 for the demand plus 5 for eating.
		Assert.Equal(happy + 10 + 5, p.Happy);

		RaiseDemand(host);
		Assert.NotNull(p.CurrentDemand);
		// A new demand left unmet disappears after DemandExistDuration + 1, and happiness stays at
		// happy + 15, so expiry costs nothing.
		Time.Skip(DemandExistDuration + 1);
		host.Frames(1);
		Assert.Null(p.CurrentDemand);
		Assert.Equal(happy + 10 + 5, p.Happy);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E6_YouthAsksForFurnitureAndTouchAndIsPleasedWhenGiven()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		GrowToYouth(host);
		var seen = new HashSet<EggoDemondType>();
		// Up to 100 rounds; each round first lets any current demand expire, then raises a new
		// one, and checks only the first demand of each type.
		for (int i = 0; i < 100 && !(seen.Contains(EggoDemondType.Furniture) && seen.Contains(EggoDemondType.Touch)); i++)
		{
			if (p.CurrentDemand != null)
			{
				Time.Skip(DemandExistDuration + 1);
				host.Frames(1);
			}
			RaiseDemand(host);
			var demand = p.CurrentDemand;
			// HashSet.Add returns false for a type already seen, so repeated types are skipped.
			if (!seen.Add(demand.type))
				continue;
			float happy = p.Happy;
			if (demand.type == EggoDemondType.Furniture)
			{
				Assert.True(demand.demondItem.IsFurniture());
				Assert.Equal("商店", demand.demondItem.unlockDescription);
				// Emitting PlayerBuyFurniture directly, as a purchase does, meets the demand
				// without the shop.
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerBuyFurniture, demand.demondItem.id);
			}
			else if (demand.type == EggoDemondType.Touch)
			{
				// The pet's savings are set to 5 before the press that meets a touch demand.
				p.CurrentSaveMoney = 5;
				Press(p);
			}
			else
				continue;
			Assert.Null(p.CurrentDemand);
			// Each met demand adds exactly 10 happiness.
			Assert.Equal(happy + 10, p.Happy);
		}

		Assert.Contains(EggoDemondType.Furniture, seen);
		Assert.Contains(EggoDemondType.Touch, seen);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E7_AfterFiveMinutesThePetSleepsInTheBedroomAndHeals()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		Assert.Equal(SELVILOR.Core.World.HomeState.LivingRoom, host.Main.World.CurRoom);

		// Skipping 300 s (five minutes) and running one frame queues a Sleep action.
		Time.Skip(300);
		host.Frames(1);
		Assert.Equal(EggoActionType.Sleep, p.CurrentAction?.type);
		// The pet ends up asleep in the bedroom, with its Baby spine in the shuijiao state.
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Sleep && p.GetNode<SpineSprite>("SubViewportContainer/SubViewport/Baby").IsState("shuijiao"), 5));
		Assert.Equal(SELVILOR.Core.World.HomeState.Bedroom, host.Main.World.CurRoom);
		float health = p.HealthPoint;
		// Two seconds of sleep raise health.
		host.Run(2);
		Assert.True(p.HealthPoint > health);

		// Another 15 s ends the sleep and clears the action.
		Time.Skip(15);
		host.Frames(2);
		Assert.NotEqual(PlayerState.Sleep, p.CurState);
		Assert.Null(p.CurrentAction);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E8_BabyPooIsClickedAwayForCoins()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		int pooed = 0, cleaned = 0;
		GlobalSignals.Instance.EggoPoo += () => pooed++;
		GlobalSignals.Instance.CleanPoo += () => cleaned++;

		// A full poo meter makes the pet poo once and empties the meter below 1.
		p.PooPoint = p.PooPointMax;
		// The poos are laid 50 ms of real time apart, so the frames here give the clock time to pass.
		Assert.True(host.RunUntil(() => { System.Threading.Thread.Sleep(5); return pooed == 1; }, 3));
		Assert.True(p.PooPoint < 1);
		var poos = All<SELVILOR.World.Poo>(host.Main.World).ToList();
		Assert.NotEmpty(poos);

		long money = SaveSystem.Instance.Money;
		var click = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
		// Each poo is clicked until it is freed. When its hp is at or below 0, a second click
		// follows while it clears; between clicks the loop waits until the poo is freed or back in
		// enen_idle with hp left.
		foreach (var poo in poos)
		{
			while (GodotObject.IsInstanceValid(poo))
			{
				poo.Call(SELVILOR.World.Poo.MethodName.OnAreaInput, poo.GetViewport(), click, 0);
				if ((int)poo.Get("hp") <= 0)
					poo.Call(SELVILOR.World.Poo.MethodName.OnAreaInput, poo.GetViewport(), click, 0);   // clicked again while it clears
				host.RunUntil(() => !GodotObject.IsInstanceValid(poo) || (int)poo.Get("hp") > 0 && poo.GetNode<SpineSprite>("pooSpine").IsState("enen_idle"), 60);
			}
		}
		// Each poo raises CleanPoo once and drops 10 coins, so money rises by 10 times the count.
		Assert.Equal(poos.Count, cleaned);
		CollectCoins(host);
		Assert.Equal(money + 10 * poos.Count, SaveSystem.Instance.Money);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E8_YouthPooDirtiesTheToiletWhichIsScrubbedOrAutoCleaned()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		GrowToYouth(host);
		var toilet = (SELVILOR.World.Toilet)host.Main.World.Get("_toilet");
		int brushed = 0;
		GlobalSignals.Instance.BrushToilet += () => brushed++;

		// Full health and a full poo meter send the youth to the bathroom, where the toilet's
		// stain reaches 100.
		p.HealthPoint = p.HealthPointMax;
		p.PooPoint = p.PooPointMax;
		Assert.True(host.RunUntil(() => (int)toilet.Get("_stainedPoint") > 0, 10));
		Assert.Equal(SELVILOR.Core.World.HomeState.Bathroom, host.Main.World.CurRoom);
		Assert.Equal(100, (int)toilet.Get("_stainedPoint"));

		// Hovering, pushing a press and delivering it as the toilet's input starts cleaning. Ten
		// drags of (30, 40), each 50 long and five frames apart, bring the stain from 100 to 50.
		toilet.EmitSignal(Area2D.SignalName.MouseEntered);
		var press = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
		host.Tree.PushInput(press);
		toilet.EmitSignal(CollisionObject2D.SignalName.InputEvent, toilet.GetViewport(), press, 0);
		Assert.True(toilet.IsCleaning);
		for (int i = 0; i < 10; i++)
		{
			toilet.EmitSignal(CollisionObject2D.SignalName.InputEvent, toilet.GetViewport(), new InputEventMouseMotion { Relative = new Vector2(30, 40) }, 0);
			host.Frames(5);
		}
		Assert.Equal(50, (int)toilet.Get("_stainedPoint"));
		// A release pushed to the tree ends the manual cleaning.
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
		host.Frames(1);
		Assert.False(toilet.IsCleaning);

		SaveSystem.Instance.Money = 1000;
		host.Main.World.OnShopClicked();
		// Buying the cleaner 9301 charges its price and starts cleaning at once; the stain reaches
		// 0, and BrushToilet is raised once in the whole test.
		ShopItemOf(View("shop_window"), 9301).OnButtonPressed();
		Assert.Equal(1000 - Item(9301).price, SaveSystem.Instance.Money);
		Assert.True(toilet.IsCleaning);
		Assert.True(host.RunUntil(() => (int)toilet.Get("_stainedPoint") == 0, 20));
		Assert.Equal(1, brushed);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E9_SavingsGrowAndAClickDropsThemAsCoins()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		host.Main.World.OnShopClicked();
		// Buying food 110 ends the low-stomach state, during which savings do not grow (see the E9
		// rules test).
		ShopItemOf(View("shop_window"), 110).OnButtonPressed();
		host.RunUntil(() => !p.IsStomachLow, 2);

		// Each call of the savings timer adds saveMoneySpeed.
		for (int i = 0; i < 50; i++)
			p.Call(Player.MethodName.SaveMoneyTimer);
		Assert.Equal(50 * p.saveMoneySpeed, p.CurrentSaveMoney, 0.01f);
		// Only whole coins drop on a press and the fraction stays; 12.5 saved drops 12 coins and
		// keeps 0.5.
		int coins = (int)p.CurrentSaveMoney;
		long money = SaveSystem.Instance.Money;
		Press(p);
		host.Frames(15);
		Assert.Equal(50 * p.saveMoneySpeed - coins, p.CurrentSaveMoney, 0.01f);
		CollectCoins(host);
		Assert.Equal(money + coins, SaveSystem.Instance.Money);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E10_DragMovesThePetWithinBoundsDropsCoinsAndReleasePutsItDown()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		var world = host.Main.World;
		((Node2D)world.Get("_dragAreaLeftTop")).GlobalPosition = new Vector2(0, 0);
		((Node2D)world.Get("_dragAreaRightBottom")).GlobalPosition = new Vector2(900, 900);
		// The window's offset turns test points into the global positions the pushed events carry.
		var window = host.Tree.Root.Position;
		var start = p.GlobalPosition;
		int drops = 0;
		GlobalSignals.Instance.TouchEggoDropCoin += () => drops++;

		// A press on the pet's area starts the drag; the pushed press and motion then move the
		// pointer 1000 right and 200 up from (500, 500).
		p.Call(Player.MethodName.OnAreaInputEvent, p.GetViewport(), new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(500, 500) }, 0);
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, GlobalPosition = window + new Vector2(500, 500) });
		host.Tree.PushInput(new InputEventMouseMotion { GlobalPosition = window + new Vector2(1500, 300) });
		host.Run(1);
		// The pet is held at the drag area's right edge, x = 900, and rises by 200; the drag drops
		// coins at least twice.
		Assert.Equal(new Vector2(900, start.Y - 200), p.GlobalPosition);
		Assert.True(drops >= 2);

		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, GlobalPosition = window + new Vector2(1500, 300) });
		host.Frames(1);
		// The release puts the pet back at its starting height, keeps x at 900, and ends the
		// yaohuang state.
		Assert.Equal(new Vector2(900, start.Y), p.GlobalPosition);
		Assert.False(p.GetNode<SpineSprite>("SubViewportContainer/SubViewport/Baby").IsState("yaohuang"));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E11_AttributesReachThePlayerInfoPanelAndStatsTheStatusBubble()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		var info = (PlayerInfo)p.Get("_playerInfo");
		var changes = new List<(float, float)>();
		GlobalSignals.Instance.PlayerCharmChanged += (a, b) => changes.Add((a, b));

		// The fresh baby is hungry, so after 15 frames the status bubble offers QuickFood.
		Assert.True(p.IsStomachLow);
		host.Frames(15);
		Assert.True(p.statusBubble.Visible);
		Assert.Equal(PlayerStatusBubble.BubbleInfo.QuickFood, p.statusBubble.info);
		host.Main.World.OnShopClicked();
		// OnBtnQuickFoodClick on tile 111 picks it for the bubble; pressing the bubble then buys
		// 111 at its price.
		ShopItemOf(View("shop_window"), 111).OnBtnQuickFoodClick();
		long money = SaveSystem.Instance.Money;
		p.statusBubble.OnBubblePressed();
		Assert.Equal(money - Item(111).price, SaveSystem.Instance.Money);
		Assert.True(host.RunUntil(() => p.CurState == PlayerState.Eat, 2));
		// Charm goes from 1 to 2, reported once.
		Assert.Equal((1f, 2f), changes.Single());
		host.Frames(1);
		Assert.True(info.Visible);
		// The info panel shows +1 at once and the new charm 2 after two seconds; two more seconds
		// hide it, and hovering the pet shows it again.
		Assert.Equal("+1", ((Label)info.Get("_charmIncText")).Text);
		host.Run(2);
		Assert.Equal("2", ((Label)info.Get("_charmText")).Text);
		Assert.False(p.statusBubble.Visible);
		host.Run(2);
		Assert.False(info.Visible);
		p.OnMouseEnterPlayer();
		host.Frames(1);
		Assert.True(info.Visible);
		Assert.Empty(host.Tree.Errors);
	}

	// ---- rules the jobs rest on ----

	[Fact]
	public void E3_ShopRefusesAnEggOrShortMoneyAndCancellingGivesBackWhatWasPaid()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		var tips = new List<string>();
		GlobalSignals.Instance.ShowTextTips += tips.Add;
		// Before hatching, the shop refuses to open and shows PrioritizeIncubateTips.
		host.Main.World.OnShopClicked();
		Assert.False(HUD.Instance.IsOpen("shop_window"));
		Assert.Contains("PrioritizeIncubateTips", tips);

		Hatch(host);
		host.Main.World.OnShopClicked();
		var shop = View("shop_window");
		// With 5 money, food 110 is refused: the tips label reads NotEnoughMoneyTips, nothing is
		// queued and the money is kept.
		SaveSystem.Instance.Money = 5;
		ShopItemOf(shop, 110).OnButtonPressed();
		Assert.Equal("NotEnoughMoneyTips", ((Label)shop.Get("_tipsLabel")).Text);
		Assert.Empty(p.IterateActionQueue());
		Assert.Equal(5, SaveSystem.Instance.Money);

		SaveSystem.Instance.Money = 300;
		SaveSystem.Instance.AddConsumable(110, 1);
		// With one 110 in consumables, 110 is taken from there while 111 costs 50 and 202 costs
		// 30: 300 − 50 − 30 = 220.
		foreach (var id in new[] { 111, 110, 202 })
			ShopItemOf(shop, id).OnButtonPressed();
		Assert.Equal(300 - 50 - 30, SaveSystem.Instance.Money);
		Assert.False(SaveSystem.Instance.CurProfile.Consumables.ContainsKey(110));

		// Action 0 is running, so cancelling it refunds nothing and it stays; cancelling action 2
		// refunds its 30.
		p.CancelAction(0);
		p.CancelAction(2);
		Assert.Equal(300 - 50, SaveSystem.Instance.Money);
		// Cancelling the 110 paid from consumables returns the consumable, not money, so only 111
		// is left queued.
		p.CancelAction(1);
		Assert.Equal(300 - 50, SaveSystem.Instance.Money);
		Assert.Equal(1, SaveSystem.Instance.CurProfile.Consumables[110]);
		Assert.Equal(new[] { 111 }, p.IterateActionQueue().Select(a => a.item.id));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E5_AFullQueueTakesNoMoreToysAndChargesNothing()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		GrowToYouth(host);
		SaveSystem.Instance.AddConsumable(8012, 9);
		host.Main.World.OnToyClicked();
		var window = View("toy_window");

		// Eight presses with nine windmills: 7 are queued, ToyPlayedCnt is 7 and 9 − 7 = 2 remain,
		// so the eighth press is refused and uses nothing.
		for (int i = 0; i < 8; i++)
			ShopItemOf(window, 8012).OnButtonPressed();

		Assert.Equal(7, p.IterateActionQueue().Count());
		Assert.Equal(7, p.ToyPlayedCnt);
		Assert.Equal(2, SaveSystem.Instance.CurProfile.Consumables[8012]);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E9_SavingsWaitForAFedPetStopAtTheCapAndTheFullBubbleCollectsThem()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);
		long money = SaveSystem.Instance.Money;
		// A press with no savings still yields one coin.
		Press(p);
		CollectCoins(host);
		Assert.Equal(money + 1, SaveSystem.Instance.Money);

		Assert.True(p.IsStomachLow);
		// While the pet is hungry, the savings timer adds nothing.
		p.Call(Player.MethodName.SaveMoneyTimer);
		Assert.Equal(0, p.CurrentSaveMoney);

		host.Main.World.OnShopClicked();
		ShopItemOf(View("shop_window"), 110).OnButtonPressed();
		host.RunUntil(() => !p.IsStomachLow, 2);
		// Ten ticks beyond what reaches saveMoneyMax (60 ticks for a maximum of 100 at speed 2)
		// show that the savings stop at the cap.
		for (int i = 0; i < p.saveMoneyMax / p.saveMoneySpeed + 10; i++)
			p.Call(Player.MethodName.SaveMoneyTimer);
		Assert.Equal(p.saveMoneyMax, p.CurrentSaveMoney);
		host.Frames(15);
		// At the cap the bubble offers MoneyFull, and pressing it drops the whole saved coins,
		// leaving less than 1.
		Assert.Equal(PlayerStatusBubble.BubbleInfo.MoneyFull, p.statusBubble.info);
		Assert.True(p.statusBubble.Visible);

		money = SaveSystem.Instance.Money;
		int saved = (int)p.CurrentSaveMoney;
		p.statusBubble.OnBubblePressed();
		host.Frames(30);
		CollectCoins(host);
		Assert.Equal(money + saved, SaveSystem.Instance.Money);
		Assert.True(p.CurrentSaveMoney < 1);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void E11_LowHealthOffersAPillInTheStatusBubble()
	{
		using var host = BootPastGuide();
		var p = Player.Instance;
		Hatch(host);

		host.Main.World.OnShopClicked();
		ShopItemOf(View("shop_window"), 111).OnButtonPressed();
		host.RunUntil(() => !p.IsStomachLow, 2);
		host.Run(1);
		// After eating, health at 20% of maximum makes the bubble offer QuickHeal; pressing it
		// queues a Heal with QuickFoodSystem's quick-heal item.
		p.HealthPoint = 0.2f * p.HealthPointMax;
		host.Run(1);
		Assert.Equal(PlayerStatusBubble.BubbleInfo.QuickHeal, p.statusBubble.info);
		Assert.True(p.statusBubble.Visible);
		p.statusBubble.OnBubblePressed();
		Assert.Contains(p.IterateActionQueue(), a => a.type == EggoActionType.Heal && a.item.id == QuickFoodSystem.Instance.GetQuickHealId());
		Assert.Empty(host.Tree.Errors);
	}

	// ---- helpers ----

	/// <summary>Starts a profile whose opening guide is behind it (its step past the last one).</summary>
	private static GameHost BootPastGuide()
	{
		var host = GameHost.Boot();
		// The guide step is set to 1000 before the wait, so the guide is already behind the
		// profile when the player and menu appear.
		SaveSystem.Instance.CurProfile.step = 1000;
		host.RunUntil(() => Player.Instance != null && HUD.Instance.IsOpen("main_menu"), 10);
		return host;
	}

	/// <summary>A left press and release on the pet, as its area delivers them.</summary>
	private static void Press(Player p)
	{
		// A press, then a release, each sent through OnAreaInputEvent without a position.
		foreach (var pressed in new[] { true, false })
			p.Call(Player.MethodName.OnAreaInputEvent, p.GetViewport(), new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed }, 0);
	}

	/// <summary>A first-generation egg grown, hatched by a click and named.</summary>
	private static void Hatch(GameHost host)
	{
		var p = Player.Instance;
		// Growth 100, a wait for Walk and a press hatch the egg; set_name is then confirmed with
		// its default name, and one frame passes.
		p.GrowthPoint = 100;
		host.RunUntil(() => p.CurState == PlayerState.Walk, 5);
		Press(p);
		host.RunUntil(() => p.CurPhase == PlayerPhase.Baby, 5);
		((SetName)View("set_name")).OnConfirmClicked();
		host.Frames(1);
	}

	/// <summary>A hatched baby grown on into a youth.</summary>
	private static void GrowToYouth(GameHost host)
	{
		var p = Player.Instance;
		p.GrowthPoint = 100;
		// Fails unless the pet becomes a youth and is unpaused within 10.
		Assert.True(host.RunUntil(() => p.CurPhase == PlayerPhase.Youth && !(bool)p.Get("_paused"), 10));
	}

	/// <summary>The demand timer's ticks, as its timer delivers them, until a demand shows.</summary>
	private static void RaiseDemand(GameHost host)
	{
		var p = Player.Instance;
		// At most 20 timer ticks, with 5 s skipped after each, then a demand must exist.
		for (int i = 0; i < 20 && p.CurrentDemand == null; i++)
		{
			p.Call(Player.MethodName.DemandCheckTimer);
			Time.Skip(5);
		}
		Assert.NotNull(p.CurrentDemand);
		host.Frames(1);
	}

	/// <summary>The pointer passes over every dropped coin, once it may be picked up.</summary>
	private static void CollectCoins(GameHost host)
	{
		// Coins are hovered only after 0.4, and checked 0.3 later; every coin must have been
		// picked up by then.
		host.Run(0.4);
		foreach (var coin in All<DropCoin>(host.Tree.Root).ToList())
			coin.OnMouseEnter();
		host.Run(0.3);
		Assert.Empty(All<DropCoin>(host.Tree.Root));
	}

	private static GameItem Item(int id)
	{
		// The lookup result is not checked, so the caller gets whatever TryGetGameItem left in its
		// out value.
		GameData.Instance.TryGetGameItem(id, out var item);
		return item;
	}

	private static Node View(string name)
	{
		// Fails with the view's name when the view is not open.
		Assert.True(HUD.Instance.TryFindView(name, out var view), name + " is not open");
		return view;
	}

	/// <summary>
	/// The first tile whose item has this id; tiles with a null item are skipped by the ?. check.
	/// </summary>
	private static ShopItem ShopItemOf(Node window, int id) => All<ShopItem>(window).First(i => i.item?.id == id);
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.UI;
using SELVILOR.World;
using Xunit;
using WorldNode = SELVILOR.Core.World;

namespace Game.Tests;

public class OutingTests
{
	/// <summary>
	/// Boots, opens the egg gift box as the guide asks, then loads the save again with the pet in
	/// the given phase, well fed for a long outing and healthy (the guide finished unless told
	/// otherwise).
	/// </summary>
	internal static GameHost BootPet(Player.PlayerPhase phase = Player.PlayerPhase.Adult, bool finishGuide = true)
	{
		var host = GameHost.Boot();
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		host.Frames(2);
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.OpenEggGiftBox);
		var player = Player.Instance;
		if (finishGuide)
			SaveSystem.Instance.CurProfile.step = GuideSystem.Instance.stepMax + 1;
		player.CurPhase = phase;
		player.StomachPointMax = 100;
		player.StomachPoint = player.StomachPointMax;
		player.HealthPoint = player.HealthPointMax;
		SaveSystem.Instance.SwitchSave(SaveSystem.Instance.CurProfile.RecentSaveIdx);
		host.Frames(2);
		return host;
	}

	internal static T Field<T>(object obj, string name) =>
		(T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);

	/// <summary>Runs game time in 1/20 s frames (the outing's clocks run on frame time) until the condition holds.</summary>
	internal static bool RunUntil(GameHost host, Func<bool> condition, double maxSeconds)
	{
		for (double t = 0; t < maxSeconds; t += 0.05)
		{
			if (condition())
				return true;
			host.Tree.Step(0.05);
		}
		return condition();
	}

	/// <summary>
	/// Walks the wild until the condition holds; while walking it sends TryToFindNpc, the guide's
	/// signal that brings the next stage event after 5 s instead of 180 s.
	/// </summary>
	internal static bool Explore(GameHost host, Func<bool> condition, double maxSeconds) =>
		RunUntil(host, () =>
		{
			if (Player.Instance.CurState == Player.PlayerState.Walk)
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TryToFindNpc);
			return condition();
		}, maxSeconds);

	/// <summary>Opens the selector with the go-out button and presses the map's item until it is picked; returns the wild.</summary>
	internal static WildController GoOut(GameHost host, int index)
	{
		var world = host.Main.World;
		world.Call(WorldNode.MethodName.OnGoOutButtonClicked);
		Assert.True(HUD.Instance.TryFindView("wild_selector", out var view));
		var item = view.FindChildren("*", nameof(WildUnlockItem)).Cast<WildUnlockItem>().ElementAt(index);
		for (int i = 0; i < 2 && HUD.Instance.IsOpen("wild_selector"); i++)
			item.Call(WildUnlockItem.MethodName.OnPressed);
		Assert.True(host.RunUntil(() => Player.Instance.IsInWild && Player.Instance.CurState == Player.PlayerState.Walk, 10));
		return Field<WildController>(world, "_wildCtrl");
	}

	/// <summary>Hovers the dialogue's tick and clicks it, as the player confirms a finished task.</summary>
	internal static void ClickTick(GameHost host, Node dialogue)
	{
		dialogue.Call("OnMouseEntered");
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
		host.Frames(1);
	}

	[Fact]
	public void W1_GoOutBuysAMapPicksItAndGoesHome()
	{
		using var host = BootPet();
		var world = host.Main.World;
		var player = Player.Instance;
		bool wentOut = false;
		GlobalSignals.Instance.PlayerGoOut += () => wentOut = true;

		world.Call(WorldNode.MethodName.OnGoOutButtonClicked);
		Assert.True(HUD.Instance.TryFindView("wild_selector", out var view));
		var ruins = view.FindChildren("*", nameof(WildUnlockItem)).Cast<WildUnlockItem>().ElementAt(1);

		// Too little money: the locked map stays locked and nothing is charged.
		SaveSystem.Instance.Money = 999;
		ruins.Call(WildUnlockItem.MethodName.OnPressed);
		Assert.Equal(999, SaveSystem.Instance.Money);
		Assert.False(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(702));

		SaveSystem.Instance.Money = 1500;
		ruins.Call(WildUnlockItem.MethodName.OnPressed);
		Assert.Equal(500, SaveSystem.Instance.Money);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(702));
		Assert.True(HUD.Instance.IsOpen("wild_selector"));
		Assert.False(player.IsGoOutInActionQueue());

		ruins.Call(WildUnlockItem.MethodName.OnPressed);
		Assert.False(HUD.Instance.IsOpen("wild_selector"));
		Assert.True(host.RunUntil(() => player.IsInWild && wentOut, 10));
		var wild = Field<WildController>(world, "_wildCtrl");
		Assert.Equal(2, Field<Map>(wild, "_currentMap").id);
		Assert.True(wild.Visible);
		Assert.Equal(Player.PlayerState.Walk, player.CurState);

		world.Call(WorldNode.MethodName.OnGoHomeButtonClicked);
		Assert.True(host.RunUntil(() => !player.IsInWild && player.IsAtHomeAfterTeleport, 10));
		Assert.False(wild.Visible);
		Assert.Equal(Player.PlayerState.Idle, player.CurState);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void W2_WildStagesPickUpMeetEventsPassSignsAndEndAtTheFlag()
	{
		using var host = BootPet();
		var player = Player.Instance;
		var profile = SaveSystem.Instance.CurProfile;
		player.Strength = 1;
		player.Intelligence = 1;
		GameData.Instance.TryGetMap(1, out var forest);
		forest.timeMachineProb = 0;
		var wild = GoOut(host, 0);
		var bar = Field<WildProgressBar>(wild, "_wildProgressBar");
		var chests = new List<int>();
		GlobalSignals.Instance.PileChest += (rarity, id) => chests.Add(rarity);
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TryToPickChest);
		var states = new HashSet<Player.PlayerState>();
		long moneyAtSign = -1;
		int phaseAfterFirstSign = -1;

		Assert.True(Explore(host, () =>
		{
			states.Add(player.CurState);
			if (player.CurState == Player.PlayerState.WildSignIdle && moneyAtSign < 0)
				moneyAtSign = SaveSystem.Instance.Money;
			if (moneyAtSign >= 0 && phaseAfterFirstSign < 0 && player.CurState == Player.PlayerState.Walk)
				phaseAfterFirstSign = Field<int>(wild, "_curBgIdx");
			return !player.IsInWild;
		}, 200));

		Assert.Contains(Player.PlayerState.Throw, states);
		Assert.Contains(profile.Bag.Keys, id => GameData.Instance.TryGetGameItem(id, out var item) && item.category == "junk");
		Assert.NotEmpty(chests);
		// One NPC of the map per phase, and the map's object event in each phase.
		Assert.Equal(new[] { 1, 2, 3 }, profile.WildEventEncounterNums.Keys.Where(id => id != 4).OrderBy(id => id));
		Assert.Equal(3, profile.WildEventEncounterNums[4]);
		// The first sign checks strength 1, pays the phase's 30 coins and moves to the next phase.
		Assert.Equal(1, phaseAfterFirstSign);
		Assert.True(SaveSystem.Instance.Money >= moneyAtSign + 30);
		Assert.Contains(Player.PlayerState.WildFlagIdle, states);
		Assert.Equal(2, Field<int>(wild, "_curBgIdx"));
		Assert.Equal(8, Field<int>(bar, "_iconIndex"));
		Assert.Contains(Player.PlayerState.YunDao, states);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void W3_TimeMachineTripRunsOnTheSameMapAndReturnsAfter120Seconds()
	{
		using var host = BootPet();
		var player = Player.Instance;
		GameData.Instance.TryGetMap(1, out var forest);
		forest.timeMachineProb = 1;
		var wild = GoOut(host, 0);
		bool tripEnded = false;
		wild.TimeMachineTripEnded += () => tripEnded = true;

		Assert.True(Explore(host, () => Field<bool>(wild, "_isTimeMachineTrip"), 60));
		var tripStart = Time.GetUnixTimeFromSystem();
		Assert.True(RunUntil(host, () => player.CurState == Player.PlayerState.Walk, 5));
		Assert.True(player.IsInWild);
		Assert.Equal(1, Field<Map>(wild, "_currentMap").id);
		Assert.DoesNotContain(17, SaveSystem.Instance.CurProfile.WildEventEncounterNums.Keys);

		Assert.True(RunUntil(host, () => tripEnded, 130));
		Assert.True(Time.GetUnixTimeFromSystem() - tripStart >= 120);
		Assert.True(RunUntil(host, () => player.CurState == Player.PlayerState.Walk, 5));
		Assert.False(Field<bool>(wild, "_isTimeMachineTrip"));
		Assert.Equal(0, Field<int>(wild, "_curBgIdx"));
		Assert.Equal(1, Field<Map>(wild, "_currentMap").id);
		Assert.True(player.IsInWild);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void W4_GuestArrivesGreetsTakesTheJunkAndPaysCoins()
	{
		using var host = BootPet();
		var world = host.Main.World;
		var profile = SaveSystem.Instance.CurProfile;
		var guestRoom = Field<GuestRoom>(world, "_guestRoom");
		bool taskFinished = false;
		GlobalSignals.Instance.NPCTaskFinish += () => taskFinished = true;
		// The tree was met in the wild, and has visited twice before: its next task is the junk one.
		profile.WildEventEncounterNums[1] = 1;
		profile.GuestRoomEncounterNums[1] = 2;
		foreach (var id in new[] { 101, 102, 103 })
			profile.Bag[id] = 4;

		host.Frames(2);
		Assert.True(profile.GuestTaskData.IsGuestVisited);
		Assert.Equal(1, guestRoom.EventConfig.id);
		Assert.Equal(SaveSystem.GuestTaskType.JunkRecycle, profile.GuestTaskData.TaskType);
		var taskItem = profile.GuestTaskData.EventTierData.JunkTaskId;

		world.Call(WorldNode.MethodName.OnGuestRoomButtonToggled, true);
		Assert.True(RunUntil(host, () => Field<TaskDialogue>(guestRoom, "_taskDialogueCtrl")?.IsCompleted == true, 10));
		Assert.True(profile.GuestTaskData.IsGreetingTriggered);
		Assert.Equal(1, profile.Bag[taskItem]);
		Assert.Equal(3, profile.GuestTaskData.CurItemCount);

		var money = SaveSystem.Instance.Money;
		ClickTick(host, Field<TaskDialogue>(guestRoom, "_taskDialogueCtrl"));
		Assert.True(RunUntil(host, () => taskFinished, 5));
		Assert.Equal(money + 20, SaveSystem.Instance.Money);
		Assert.Equal(3, profile.GuestRoomEncounterNums[1]);
		Assert.False(profile.GuestTaskData.IsGuestVisited);
		Assert.Empty(host.Tree.Errors);
	}
}

/*
 * Tests the rules of outings and guest visits by driving the real game through the OutingTests
 * helpers, which are imported with using static. Each test boots its own host, sets player stats
 * and profile counters directly, and then steps frames until the game reacts. Private state is
 * read by reflection through Field. Every test ends by asserting that the scene tree logged no
 * errors.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.World;
using Xunit;
using static Game.Tests.OutingTests;
using WorldNode = SELVILOR.Core.World;

namespace Game.Tests;

public class OutingRulesTests
{
	[Fact]
	public void W2_FailedSignCheckFaintsAndSendsThePetHomeWithoutRewardOrNextPhase()
	{
		using var host = BootPet();
		var player = Player.Instance;
		// The ruins' first sign asks for strength 3 and charm 3.
		player.Strength = 0;
		player.Charm = 0;
		SaveSystem.Instance.Money = 1000;
		GameData.Instance.TryGetMap(2, out var ruins);
		// A zero time machine chance keeps the outing on the ruins' own stages, so no trip can cut
		// in before the sign.
		ruins.timeMachineProb = 0;
		var wild = GoOut(host, 1);
		// A value of -1 means the sign has not been reached yet; the first frame in WildSignIdle
		// records the money held at that moment.
		long money = -1;

		Assert.True(Explore(host, () =>
		{
			if (player.CurState == Player.PlayerState.WildSignIdle && money < 0)
				money = SaveSystem.Instance.Money;
			return money >= 0;
		}, 60));
		Assert.True(RunUntil(host, () => player.CurState == Player.PlayerState.YunDao, 5));
		// The pet faints within 5 s and then leaves the wild within 10 s, without any go-home
		// call.
		Assert.True(RunUntil(host, () => !player.IsInWild, 10));
		Assert.Equal(Player.PlayerState.YunDao, player.CurState);
		Assert.Equal(3, Field<int>(wild, "_curBgIdx"));
		// Money equal to the value taken at the sign shows that the failed check paid nothing.
		Assert.Equal(money, SaveSystem.Instance.Money);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void W2_JunkOnTheSecondMapComesFromItsOwnPhaseTable()
	{
		using var host = BootPet();
		SaveSystem.Instance.Money = 1000;
		var junk = new List<int>();
		// Only pickups whose item category is "junk" are collected, so other finds do not count
		// toward the three.
		GlobalSignals.Instance.PickUpInWild += id =>
		{
			if (GameData.Instance.TryGetGameItem(id, out var item) && item.category == "junk")
				junk.Add(id);
		};
		GoOut(host, 1);

		Assert.True(RunUntil(host, () => junk.Count >= 3, 90));
		// Index 1 in GoOut is the second selector item, so every junk id must come from entry
		// [2][0] of TrashPhaseConfig.
		Assert.All(junk, id => Assert.Contains(id, WildController.TrashPhaseConfig[2][0]));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void W4_FirstVisitAsksForHappinessAndTheNextGuestComesAfterTheWaitWithAFreshTask()
	{
		using var host = BootPet();
		var player = Player.Instance;
		var world = host.Main.World;
		var profile = SaveSystem.Instance.CurProfile;
		var guestRoom = Field<GuestRoom>(world, "_guestRoom");
		// Met in the wild and visited once: the next two visits are its special tiers.
		profile.WildEventEncounterNums[1] = 1;
		profile.GuestRoomEncounterNums[1] = 1;
		// Charm shortens the wait between guests: 1020 - 1000 = 20 s, as the later time skips
		// check.
		player.Charm = 1000;
		// Happiness 50 leaves the HappyCheck task unfinished; raising it to 80 below completes it.
		player.Happy = 50;
		host.Frames(2);
		Assert.Equal(SaveSystem.GuestTaskType.HappyCheck, profile.GuestTaskData.TaskType);

		world.Call(WorldNode.MethodName.OnGuestRoomButtonToggled, true);
		// The task dialogue is only created after the room opens, so the test polls for it.
		Assert.True(RunUntil(host, () => Field<TaskDialogue>(guestRoom, "_taskDialogueCtrl") != null, 10));
		var dialogue = Field<TaskDialogue>(guestRoom, "_taskDialogueCtrl");
		host.Frames(2);
		Assert.False(dialogue.IsCompleted);
		// Confirming an unfinished task does nothing.
		ClickTick(host, dialogue);
		Assert.True(profile.GuestTaskData.IsGuestVisited);
		// The encounter count still at 1 shows the early click did not close the visit.
		Assert.Equal(1, profile.GuestRoomEncounterNums[1]);

		player.Happy = 80;
		host.Frames(2);
		Assert.True(dialogue.IsCompleted);
		ClickTick(host, dialogue);
		var reward = guestRoom.GetChildren().OfType<ChestItem>().Single();
		Assert.Contains(Field<GameItem>(reward, "_item").id, new[] { 901, 109 });
		Assert.True(RunUntil(host, () => !profile.GuestTaskData.IsGuestVisited, 5));
		// Finishing the task advances the tree's visit count from 1 to 2.
		Assert.Equal(2, profile.GuestRoomEncounterNums[1]);

		// The wait is 1020 s less the charm: 20 s here.
		Time.Skip(15);
		host.Frames(2);
		Assert.False(profile.GuestTaskData.IsGuestVisited);
		Time.Skip(6);
		host.Frames(2);
		Assert.True(profile.GuestTaskData.IsGuestVisited);
		Assert.Equal(SaveSystem.GuestTaskType.JunkRecycle, profile.GuestTaskData.TaskType);
		Assert.True(RunUntil(host, () => Field<TaskDialogue>(guestRoom, "_taskDialogueCtrl")?.Visible == true, 10));
		host.Frames(2);
		// A count of 0 shows the new junk task starts fresh, with nothing carried over from the
		// finished one.
		Assert.Equal(0, profile.GuestTaskData.CurItemCount);
		Assert.False(Field<TaskDialogue>(guestRoom, "_taskDialogueCtrl").IsCompleted);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void W4_YouthGuestChecksAttributesBeforeItRewards()
	{
		using var host = BootPet(Player.PlayerPhase.Youth, finishGuide: false);
		var player = Player.Instance;
		var world = host.Main.World;
		var profile = SaveSystem.Instance.CurProfile;
		var guestRoom = Field<GuestRoom>(world, "_guestRoom");
		player.Strength = 1;
		// Strength 1 leaves the check unmet; raising it to 2 below completes it.
		player.Intelligence = 2;
		host.Frames(2);
		Assert.Equal(24, guestRoom.EventConfig.id);
		Assert.Equal(SaveSystem.GuestTaskType.AttributeCheck, profile.GuestTaskData.TaskType);

		world.Call(WorldNode.MethodName.OnGuestRoomButtonToggled, true);
		Assert.True(RunUntil(host, () => Field<AttributeCheckDialogue>(guestRoom, "_attributeCheckDialogueCtrl") != null, 10));
		var dialogue = Field<AttributeCheckDialogue>(guestRoom, "_attributeCheckDialogueCtrl");
		host.Frames(2);
		Assert.False(dialogue.IsCompleted);

		player.Strength = 2;
		host.Frames(2);
		Assert.True(dialogue.IsCompleted);
		// Money is taken before the click so the 50-coin reward can be checked as an exact
		// difference.
		var money = SaveSystem.Instance.Money;
		ClickTick(host, dialogue);
		Assert.True(RunUntil(host, () => !profile.GuestTaskData.IsGuestVisited, 5));
		Assert.Equal(money + 50, SaveSystem.Instance.Money);
		Assert.Equal(1, profile.GuestRoomEncounterNums[24]);
		Assert.Empty(host.Tree.Errors);
	}
}

/*
 * Tests the edge cases of the lobby features, each starting from a fresh boot. It covers gacha
 * draws that can't be paid or only give duplicates, marriage when no save slot is free, join
 * errors and overlay invites, messages that arrive before any lobby, and online gifts. It reuses
 * the boot, lobby and message helpers of LobbyTests through a static import and drives UI handlers
 * with Call on their method names. Frames advance through GameHost, and each test ends by checking
 * that the tree logged no errors.
 */
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Multiplayer;
using SELVILOR.UI;
using Xunit;
using static Game.Tests.LobbyTests;
using static SELVILOR.Core.LobbySystem;

namespace Game.Tests;

/// <summary>The rules and error paths the lobby jobs rest on.</summary>
public class LobbyRulesTests
{
	/// <summary>
	/// Returns null when no gacha window opened, as in the full-slot case where the proposal waits
	/// on the slot purchase first.
	/// </summary>
	private static MarriageGachaWindow ProposeToFirstNpc(GameHost host)
	{
		// Every caller boots an adult first, because the list window is reached from the main
		// menu.
		EnterOfflineLobby(host);
		Npcs()[0].Call(LobbyNPC.MethodName.OnMarriagePressed);
		return HUD.Instance.TryFindView("marriage_gacha_window", out var node) ? (MarriageGachaWindow)node : null;
	}

	[Fact]
	public void Gacha_OwnedGenesConvertToCoinsAndDrawsNeedTheMoney()
	{
		using var host = BootAdult();
		// Owning every gene makes each later draw a duplicate, so the result and refund are fixed
		// rather than random.
		foreach (var gene in GameData.Instance.FilterGene(g => true))
			SaveSystem.Instance.CurProfile.GeneUnlocked.TryAdd(gene.id, true);
		SaveSystem.Instance.Money = 400;
		var gacha = ProposeToFirstNpc(host);
		// Draws are only tried after the confirm step, the same order a player follows.
		gacha.Call(MarriageGachaWindow.MethodName.OnConfirmClicked);

		// 400 doesn't pay a 500 draw: nothing is drawn or charged.
		gacha.Call(MarriageGachaWindow.MethodName.OnDraw1Clicked);
		Assert.Equal(400, SaveSystem.Instance.Money);
		// No result rows and a hidden hatch button show that the failed draw left the window
		// untouched.
		Assert.Empty(gacha.resultContainer.GetChildren());
		Assert.False(gacha.hatchButton.Visible);

		// With every gene owned, each draw turns into 50 coins, paid back at once.
		SaveSystem.Instance.Money = 3000;
		// Worked numbers: 3000 minus six draws at 500 leaves 0, and six refunds of 50 bring it to
		// the 300 asserted below.
		gacha.Call(MarriageGachaWindow.MethodName.OnDraw6Clicked);
		// One frame lets the result rows appear in the container.
		host.Frames(1);
		var results = gacha.resultContainer.GetChildren().OfType<ShopItem>().ToArray();
		Assert.Equal(6, results.Length);
		Assert.All(results, r => Assert.Equal(999, r.item.id));
		Assert.Equal(300, SaveSystem.Instance.Money);
		// The stat counts draws, not new genes, so duplicates still add 6.
		Assert.Equal(6, host.Steam.Stats["GACHA_GENE"]);
		Assert.True(gacha.hatchButton.Visible);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void Marriage_NoFreeSlotMustBeBoughtAndTheChildIsTheNextGeneration()
	{
		using var host = BootAdult();
		SaveSystem.Instance.CurSave.Generation = 2;
		// SaveList holds only the current save here, which is why the count read after the
		// purchase is 2.
		SaveSystem.Instance.CurProfile.UnlockedSaveCount = SaveSystem.Instance.SaveList.Count;   // every slot taken
		// The cost is read before the purchase, so the 500 left over after paying it shows the
		// proposal itself charged nothing.
		var cost = SaveSystem.Instance.GetUnlockSaveCost();

		// The proposal waits on the slot purchase, then goes on to the gacha.
		SaveSystem.Instance.Money = cost + 500;
		Assert.Null(ProposeToFirstNpc(host));
		Lobby.Instance.Call(Lobby.MethodName.OnBtnBuySaveOkClick);
		Assert.Equal(2, SaveSystem.Instance.CurProfile.UnlockedSaveCount);
		Assert.Equal(500, SaveSystem.Instance.Money);
		Assert.True(HUD.Instance.TryFindView("marriage_gacha_window", out var node));
		var gacha = (MarriageGachaWindow)node;
		gacha.Call(MarriageGachaWindow.MethodName.OnConfirmClicked);
		gacha.Call(MarriageGachaWindow.MethodName.OnDraw1Clicked);
		gacha.Call(MarriageGachaWindow.MethodName.OnHatchClicked);
		// The child save is written on later frames, so the test polls for up to 10 seconds of
		// game time.
		Assert.True(host.RunUntil(() => SaveSystem.Instance.SaveList.Count == 2, 10));
		Assert.Equal(3, SaveSystem.Instance.CurSave.Generation);
		// The parent stays at index 0 with its generation unchanged, and the new current save is
		// one generation on.
		Assert.Equal(2, SaveSystem.Instance.SaveList[0].Generation);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void Join_ErrorsShowTheirTipAndAnOverlayInviteNeedsAnAdult()
	{
		// A plain boot keeps the pet below adult, which the overlay check below relies on.
		using var host = GameHost.Boot();
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		// With maxMembers 1 the owner alone fills the lobby, so a join gives the Full error.
		var full = AddRemoteLobby(host, Bob, "Bob", LobbyGameplayType.Marriage, maxMembers: 1);

		// An invite accepted in the Steam overlay is ignored while the pet is not an adult.
		host.Steam.QueueJoinRequested(full, Bob);
		host.Frames(2);
		// A joined lobby id of 0 means no lobby was entered.
		Assert.Equal(0, SteamManager.Instance.currentJoinedLobbyId);

		Player.Instance.Call(Player.MethodName.SetPhase, (int)Player.PlayerPhase.Adult);
		var list = OpenMarriageList(host);
		var codeEdit = list.GetNode<LineEdit>("Control/EnterLobbyCode/LobbyCodeEdit");
		// An id 100 past a lobby that exists is encoded to a code that leads to no lobby.
		codeEdit.Text = SELVILOR.Misc.SteamUtils.LobbyId2Code(full + 100);
		list.Call(LobbyListWindow.MethodName.OnJoinCodeClicked);
		host.Frames(2);
		Assert.Equal("LobbyJoinError_DoesntExist (2)", list.tipsLabel.Text);
		Assert.True(list.tipsContainer.Visible);
		codeEdit.Text = SELVILOR.Misc.SteamUtils.LobbyId2Code(full);
		list.Call(LobbyListWindow.MethodName.OnJoinCodeClicked);
		host.Frames(2);
		Assert.Equal("LobbyJoinError_Full (4)", list.tipsLabel.Text);
		Assert.Equal(0, SteamManager.Instance.currentJoinedLobbyId);

		var open = AddRemoteLobby(host, Ann, "Ann", LobbyGameplayType.Marriage);
		// Now that the pet is an adult, the same kind of overlay request is followed and the lobby
		// opens with Ann's pet in it.
		host.Steam.QueueJoinRequested(open, Ann);
		host.Frames(3);
		Assert.Equal(open, SteamManager.Instance.currentJoinedLobbyId);
		Assert.True(Lobby.Instance.Visible && Lobby.Instance.TryFindNPC(Ann, out _));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void Message_BeforeAnyLobbyIsDroppedAndAJoinStillWorks()
	{
		using var host = BootAdult();
		// Ten frames give the message time to be read and dropped with no lobby open.
		Receive(host, Bob, new LobbyMessagePayload { action = "emoji", selfId = Bob, emojiName = "emoji_0001" }, 10);
		Assert.Empty(host.Tree.Errors);

		JoinBobsLobby(host);
		Assert.True(Lobby.Instance.TryFindNPC(Bob, out var bob));
		// After the join the same payload is handled, so the earlier drop left no state behind
		// that blocks messages.
		Receive(host, Bob, new LobbyMessagePayload { action = "emoji", selfId = Bob, emojiName = "emoji_0001" });
		Assert.True(bob.emojiBubble.Visible);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void OnlineGift_GoesToOthersNotToOneself()
	{
		using var host = BootAdult();
		int gifts = 0;
		// The handler counts every gift signal, so a gift to one's own pet would show up as a
		// nonzero count.
		GlobalSignals.Instance.LobbyGiftSent += () => gifts++;
		JoinBobsLobby(host);
		Lobby.Instance.TryFindNPC(Me, out var me);
		Lobby.Instance.TryFindNPC(Bob, out var bob);

		Lobby.Instance.Call(Lobby.MethodName.OnGiftFlowerClicked);
		// Clicking one's own pet with a gift picked leaves the gift panel open and sends nothing.
		me.Call(LobbyNPC.MethodName.OnMousePressed);
		Assert.Equal(0, gifts);
		Assert.True(Lobby.Instance.lobbyGift.Visible);
		Assert.Empty(Sent(host, Bob));

		// Clicking Bob's pet spends the gift: one signal, the panel closes and one message goes to
		// Bob.
		bob.Call(LobbyNPC.MethodName.OnMousePressed);
		Assert.Equal(1, gifts);
		Assert.False(Lobby.Instance.lobbyGift.Visible);
		var sent = Sent(host, Bob).Single();
		Assert.Equal(("gift", Me, Bob), (sent.action, sent.selfId, sent.marriageId));
		Assert.Empty(host.Tree.Errors);
	}
}

/*
 * Runs the lobby and Steam features end to end from a booted game. Tests drive UI handlers by
 * method name and feed the Steam object exposed by GameHost with lobbies, member data, friends,
 * messages and DLC events. AddRemoteLobby and SetRemotePet write the lobby and member keys the
 * game reads, Receive queues a JSON payload and runs frames, and Sent drains and parses what the
 * game sent to a member. JoinBobsLobby and EnterOfflineLobby go through the list window as a
 * player would, so later steps start inside a lobby. LobbyRulesTests imports these helpers
 * statically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Newtonsoft.Json;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.Multiplayer;
using SELVILOR.UI;
using Xunit;
using static SELVILOR.Core.LobbySystem;

namespace Game.Tests;

/// <summary>The lobby and Steam jobs (L1-L8, S1), each from the boot, on the Steam stand-in.</summary>
public class LobbyTests
{
	/// <summary>
	/// The game's own Steam id, used to find the local pet and to check the selfId of sent
	/// messages.
	/// </summary>
	public const long Me = SteamStandIn.Steam.LocalSteamId;
	public const long Bob = 76561190000000002, Ann = 76561190000000003, Cid = 76561190000000004;
	public const string BobGene = "jjNNscVcYA";

	/// <summary>Boots to the main menu with an adult pet (lobbies are for adults).</summary>
	public static GameHost BootAdult(params string[] args)
	{
		// A null folder gives each boot its own fresh temp user folder.
		var host = GameHost.Boot(null, args);
		// Setting the phase waits until the main menu is open, so the player singleton is set up
		// by then.
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		Player.Instance.Call(Player.MethodName.SetPhase, (int)Player.PlayerPhase.Adult);
		return host;
	}

	/// <summary>
	/// Builds the skin text the game would write for a gene, so tests can compare skins as strings.
	/// </summary>
	public static string Skin(string gene)
	{
		var skin = new PlayerAdultSkin();
		skin.SetGene(gene);
		return skin.ToString();
	}

	/// <summary>
	/// Names and introductions are stored Base64 of UTF-8 in member data, which is why L2 and L6
	/// decode them the same way.
	/// </summary>
	private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

	/// <summary>A lobby another player made, with the lobby and member data the game writes.</summary>
	public static long AddRemoteLobby(GameHost host, long owner, string name, LobbyGameplayType type, int maxMembers = 4)
	{
		var id = host.Steam.AddLobby(owner, name, maxMembers: maxMembers);
		// The lobby gets every key a real lobby carries, so the list window can show it without
		// missing data.
		host.Steam.SetLobbyDataForTest(id, "title", name + "'s planet");
		host.Steam.SetLobbyDataForTest(id, "gameplayType", type.ToString());
		host.Steam.SetLobbyDataForTest(id, "eggoSkin", Skin(BobGene));
		// The owner also needs member data, or the lobby has no pet to show for them.
		SetRemotePet(host, id, owner, name);
		return id;
	}

	public static void SetRemotePet(GameHost host, long lobby, long member, string name)
	{
		host.Steam.SetMemberDataForTest(lobby, member, "eggoSkin", Skin(BobGene));
		host.Steam.SetMemberDataForTest(lobby, member, "eggoName", B64(name));
		host.Steam.SetMemberDataForTest(lobby, member, "eggoGene", BobGene);
		host.Steam.SetMemberDataForTest(lobby, member, "introduction", B64("hi"));
		// All four stats get the same value of 5.
		foreach (var stat in new[] { "eggoStrength", "eggoIntelligence", "eggoCharm", "eggoFortune" })
			host.Steam.SetMemberDataForTest(lobby, member, stat, "5");
	}

	/// <summary>A message from another member, as MultiplayerGameplay sends it.</summary>
	public static void Receive(GameHost host, long from, LobbyMessagePayload payload, int frames = 2)
	{
		// The payload travels as JSON text, the same form Sent parses back.
		host.Steam.QueueTextMessage(from, 0, JsonConvert.SerializeObject(payload));
		host.Frames(frames);
	}

	/// <summary>What the game sent to a member since the last look.</summary>
	public static LobbyMessagePayload[] Sent(GameHost host, long to) =>
		host.Steam.TakeMessagesFor(to).Select(m => JsonConvert.DeserializeObject<LobbyMessagePayload>(m.Text)).ToArray();

	/// <summary>
	/// Only LobbyItem rows are kept, so other children of the container are left out.
	/// </summary>
	public static LobbyItem[] Rows(LobbyListWindow win) => win.lobbyListContainer.GetChildren().OfType<LobbyItem>().ToArray();

	/// <summary>
	/// Lists the pets directly under the lobby scene root, in child order.
	/// </summary>
	public static LobbyNPC[] Npcs() => Lobby.Instance.SceneRoot.GetChildren().OfType<LobbyNPC>().ToArray();

	/// <summary>
	/// Looks up the lobby the game reports as joined; it only finds one after a join.
	/// </summary>
	public static SteamStandIn.Steam.Lobby JoinedLobby(GameHost host) => host.Steam.GetLobbyForTest(SteamManager.Instance.currentJoinedLobbyId);

	public static LobbyListWindow OpenMarriageList(GameHost host)
	{
		((MainMenu)HUD.Instance.Open("main_menu")).Call(MainMenu.MethodName.OnLobbyPressed);
		// Two frames let the list window open and fill its rows.
		host.Frames(2);
		// Returns null when the window did not open.
		return HUD.Instance.TryFindView("lobby_list_window", out var node) ? (LobbyListWindow)node : null;
	}

	/// <summary>The visit list's scene: the lobby list script with the Visit gameplay type.</summary>
	public static LobbyListWindow OpenVisitList(GameHost host)
	{
		// The visit list's scene is registered with StandIn before the menu opens it, and it uses
		// the Visit gameplay type.
		StandIn.AddScene("res://ui/visit_lobby_list_window.tscn", () => new LobbyListWindow { lobbyGameplayType = LobbyGameplayType.Visit });
		((MainMenu)HUD.Instance.Open("main_menu")).Call(MainMenu.MethodName.OnVisitOtherClicked);
		host.Frames(2);
		return HUD.Instance.TryFindView("visit_lobby_list_window", out var node) ? (LobbyListWindow)node : null;
	}

	public static void EnterOfflineLobby(GameHost host)
	{
		// There is exactly one offline row, and Single fails the test if that changes.
		Rows(OpenMarriageList(host)).Single(r => r.style == LobbyItem.LobbyItemStyle.NPCLobby).Call(LobbyItem.MethodName.OnClicked);
		// One frame lets the offline lobby show its pets before the caller looks.
		host.Frames(1);
	}

	/// <summary>Joins Bob's lobby from the list; what the join sent is taken off his queue.</summary>
	public static long JoinBobsLobby(GameHost host)
	{
		// The lobby is made before the list opens, so it is among the rows from the start.
		var bobs = AddRemoteLobby(host, Bob, "Bob", LobbyGameplayType.Marriage);
		var list = OpenMarriageList(host);
		Rows(list).First(r => r.lobbyId == bobs).Call(LobbyItem.MethodName.OnClicked);
		host.Frames(2);
		// Draining Bob's queue here leaves only the messages of later steps for Sent to see.
		host.Steam.TakeMessagesFor(Bob);
		return bobs;
	}

	[Fact]
	public void L1_LobbyListsShowPublicFriendAndOfflineRows()
	{
		using var host = BootAdult();
		// Ann's lobby is of the Visit type, so it must stay out of the marriage list.
		var bobs = AddRemoteLobby(host, Bob, "Bob", LobbyGameplayType.Marriage);
		var anns = AddRemoteLobby(host, Ann, "Ann", LobbyGameplayType.Visit);
		var cids = AddRemoteLobby(host, Cid, "Cid", LobbyGameplayType.Marriage);
		// Cid is a friend inside his own lobby, so his lobby shows as a Friend row as well as in
		// the public list.
		host.Steam.AddFriend(Cid, "Cid", lobbyId: cids);

		var list = OpenMarriageList(host);
		var rows = Rows(list);
		Assert.Equal(LobbyItem.LobbyItemStyle.NPCLobby, rows[0].style);
		Assert.Equal(cids, rows.Single(r => r.style == LobbyItem.LobbyItemStyle.Friend).lobbyId);
		Assert.Equal("Cid", rows.Single(r => r.style == LobbyItem.LobbyItemStyle.Friend).titleLabel.Text);
		var bobRow = rows.Single(r => r.lobbyId == bobs && r.style == LobbyItem.LobbyItemStyle.NormalLobby);
		// The count reads 1/4 because only the owner is in the lobby and the default maximum is 4.
		Assert.Equal(("Bob's planet", "1/4"), (bobRow.titleLabel.Text, bobRow.membersCountLabel.Text));
		Assert.DoesNotContain(rows, r => r.lobbyId == anns);

		// The refresh timer lists a lobby made since, and keeps a single offline row.
		var dans = AddRemoteLobby(host, 76561190000000005, "Dan", LobbyGameplayType.Marriage);
		// The refresh handler is called directly, so the test doesn't wait on the timer.
		list.Call(LobbyListWindow.MethodName.OnRefreshTimeout);
		host.Frames(2);
		Assert.Contains(Rows(list), r => r.lobbyId == dans);
		// A refresh must not add a second offline row next to the one already there.
		Assert.Single(Rows(list), r => r.style == LobbyItem.LobbyItemStyle.NPCLobby);

		list.Call(LobbyListWindow.MethodName.OnFriendTabClicked);
		host.Frames(1);
		// The friend tab lists only the lobby of a friend, here Cid's.
		Assert.Equal(new[] { cids }, Rows(list).Select(r => r.lobbyId));
		list.Call(LobbyListWindow.MethodName.OnCloseClicked);
		host.Frames(1);

		var visit = OpenVisitList(host);
		host.Frames(1);
		rows = Rows(visit);
		// The visit list puts the offline visit row first, and Ann's Visit lobby is its only
		// public row.
		Assert.Equal(new[] { LobbyItem.LobbyItemStyle.OfflineVisit, LobbyItem.LobbyItemStyle.NormalLobby }, rows.Select(r => r.style));
		Assert.Equal(anns, rows[1].lobbyId);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L2_CreateJoinByListAndCodeInviteAndCopyCode()
	{
		using var host = BootAdult();
		var bobs = AddRemoteLobby(host, Bob, "Bob", LobbyGameplayType.Marriage);
		host.Steam.AddFriend(Ann, "Ann");

		var list = OpenMarriageList(host);
		// Joining by clicking the row opens the online lobby and closes the list window.
		Rows(list).First(r => r.lobbyId == bobs).Call(LobbyItem.MethodName.OnClicked);
		host.Frames(2);
		Assert.Equal(bobs, SteamManager.Instance.currentJoinedLobbyId);
		Assert.True(Lobby.Instance.Visible && Lobby.Instance.onlineLobby);
		Assert.False(HUD.Instance.IsOpen("lobby_list_window"));
		var mine = host.Steam.GetLobbyForTest(bobs).MemberData[Me];
		// On joining, the game writes its own skin and Base64 name into its member data, and says
		// join_hello to the others.
		Assert.Equal(Player.Instance.AdultSkin.ToString(), mine["eggoSkin"]);
		Assert.Equal(SaveSystem.Instance.CurSave.Name, Encoding.UTF8.GetString(Convert.FromBase64String(mine["eggoName"])));
		Assert.Equal("join_hello", Sent(host, Bob).Single().action);
		Assert.True(Lobby.Instance.TryFindNPC(Bob, out _) && Lobby.Instance.TryFindNPC(Me, out _));

		Lobby.Instance.Call(Lobby.MethodName.OnOpenInviteListOpen);
		var friend = Lobby.Instance.inviteList.friendListContainer.GetChildren().OfType<LobbyInviteFriendItem>().Single();
		friend.Call(LobbyInviteFriendItem.MethodName.OnInviteClicked);
		// The invite names Bob's lobby, the one joined at that moment, and Ann as the only friend.
		Assert.Equal((bobs, Ann), host.Steam.Invites.Single());
		Lobby.Instance.inviteList.Call(LobbyInviteList.MethodName.OnCopyCodeClicked);
		var code = DisplayServer.ClipboardGet();
		// The copied code decodes back to the joined lobby's id, and it is reused below for the
		// join by code.
		Assert.Equal(bobs, SteamUtils.Code2LobbyId(code));
		Lobby.Instance.Call(Lobby.MethodName.OnCloseClicked);

		// A lobby of one's own (the create panel as its scene joins it); the old one is left.
		list = OpenMarriageList(host);
		list.Call(LobbyListWindow.MethodName.OnOpenCreateClicked);
		list.lobbyCreate.Connect(LobbyCreate.SignalName.CreateClicked, new Callable(list, LobbyListWindow.MethodName.OnCreateClicked));
		list.lobbyCreate.Call(LobbyCreate.MethodName.OnMinusClicked);
		// Two minus clicks bring the member count to the 5 asserted for the new lobby.
		list.lobbyCreate.Call(LobbyCreate.MethodName.OnMinusClicked);
		list.lobbyCreate.Call(LobbyCreate.MethodName.OnConfirmClicked);
		host.Frames(2);
		var created = JoinedLobby(host);
		Assert.Equal((Me, 5, "Marriage"), (created.Owner, created.MaxMembers, created.Data["gameplayType"]));
		Assert.Equal(SaveSystem.Instance.CurSave.Name + "的星球", created.Data["title"]);
		// Creating a lobby leaves the previous one, so only Bob stays in his.
		Assert.Equal(new[] { Bob }, host.Steam.GetLobbyForTest(bobs).Members);
		Lobby.Instance.Call(Lobby.MethodName.OnCloseClicked);

		list = OpenMarriageList(host);
		list.Call(LobbyListWindow.MethodName.OnOpenCodeClicked);
		// The spaces around the code check that the join trims its input.
		list.GetNode<LineEdit>("Control/EnterLobbyCode/LobbyCodeEdit").Text = " " + code + " ";
		list.Call(LobbyListWindow.MethodName.OnJoinCodeClicked);
		host.Frames(2);
		Assert.Equal(bobs, SteamManager.Instance.currentJoinedLobbyId);
		Assert.Contains(Me, host.Steam.GetLobbyForTest(bobs).Members);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L2_ConnectLobbyOnTheCommandLineJoinsIt()
	{
		string userDir;
		// The first boot saves and then closes through using, which keeps its user folder for the
		// second boot.
		using (var first = BootAdult())
		{
			SaveSystem.Instance.SaveCurSave();
			userDir = first.UserDir;
		}
		// Steam starts the game with the lobby of an accepted invite; it exists before the game runs.
		using var host = GameHost.Boot(userDir, "+connect_lobby", SteamStandIn.Steam.FirstLobbyId.ToString());
		// The lobby is added after the boot but before any frame runs, so it already exists when
		// the join is tried.
		var bobs = AddRemoteLobby(host, Bob, "Bob", LobbyGameplayType.Marriage);
		Assert.Equal(SteamStandIn.Steam.FirstLobbyId, bobs);

		// The join happens on later frames, so the test polls until the lobby shows.
		Assert.True(host.RunUntil(() => Lobby.Instance?.Visible == true, 10));
		Assert.Equal(bobs, SteamManager.Instance.currentJoinedLobbyId);
		Assert.True(Lobby.Instance.TryFindNPC(Bob, out _));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L3_OfflineLobbyShowsSavedNpcsAndGiftsRaiseLike()
	{
		using var host = BootAdult();
		int gifts = 0;
		GlobalSignals.Instance.LobbyGiftSent += () => gifts++;
		EnterOfflineLobby(host);
		Assert.True(Lobby.Instance.Visible);
		Assert.False(Lobby.Instance.onlineLobby);
		// The offline lobby shows exactly the pets stored in the save, in the same order.
		Assert.Equal(SaveSystem.Instance.CurSave.LobbyNPCs.Select(n => n.name), Npcs().Select(n => n.NpcInfo.name));

		// NPCs come in at full like; one that has lost it gets it back with gifts.
		var npc = Npcs()[0];
		// Like is set to 0 so the two gifts' effects can be read apart: the candy gives 25 and the
		// ring brings it to 100.
		npc.like = 0;
		Lobby.Instance.Call(Lobby.MethodName.OnGiftCandyClicked);
		npc.Call(LobbyNPC.MethodName.OnMousePressed);
		Assert.Equal(25, npc.like);
		// Giving a gift closes the gift panel, so each gift needs its own button press.
		Assert.False(Lobby.Instance.lobbyGift.Visible);
		Lobby.Instance.Call(Lobby.MethodName.OnGiftRingClicked);
		npc.Call(LobbyNPC.MethodName.OnMousePressed);
		Assert.Equal(100, npc.like);
		Assert.Equal(2, gifts);

		// A walking NPC that is picked up and let go rests, then walks on.
		host.Run(1);
		Assert.Equal(LobbyNPC.BrainState.Pacing, npc.brainState);
		npc.EnterDrag();
		host.Frames(10);
		// Releasing the left button through the tree's input ends the drag.
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
		var dropped = npc.Position;
		host.Run(25);
		// Twenty-five seconds cover the rest after the drop and some walking, so the pet has moved
		// off its drop point.
		Assert.NotEqual(dropped, npc.Position);

		// Two hours on, entering again draws a new set of NPCs for the save.
		var refreshed = SaveSystem.Instance.CurSave.lastLobbyRefreshTime;
		Lobby.Instance.Call(Lobby.MethodName.OnCloseClicked);
		// Skipping one refresh interval of the clock makes the next entry redraw the pets.
		Time.Skip(Lobby.LobbyRefreshTime);
		EnterOfflineLobby(host);
		Assert.Equal(6, SaveSystem.Instance.CurSave.LobbyNPCs.Length);
		Assert.True(SaveSystem.Instance.CurSave.lastLobbyRefreshTime >= refreshed + Lobby.LobbyRefreshTime);
		// Six pets are stored, and the lobby shows the first five of them in order.
		Assert.Equal(SaveSystem.Instance.CurSave.LobbyNPCs.Take(5).Select(n => n.gene), Npcs().Select(n => n.NpcInfo.gene));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L4_MarriageThroughTheGachaMakesTheChildSave()
	{
		using var host = BootAdult();
		// 1000 pays for one 500 draw with money to spare.
		SaveSystem.Instance.Money = 1000;
		var parent = SaveSystem.Instance.CurSave;
		EnterOfflineLobby(host);
		var partner = Npcs()[0];
		var partnerName = partner.NpcInfo.name;
		var partnerGene = partner.NpcInfo.gene;

		partner.Call(LobbyNPC.MethodName.OnMarriagePressed);
		Assert.True(HUD.Instance.TryFindView("marriage_gacha_window", out var node));
		var gacha = (MarriageGachaWindow)node;
		gacha.Call(MarriageGachaWindow.MethodName.OnConfirmClicked);
		gacha.Call(MarriageGachaWindow.MethodName.OnDraw1Clicked);
		// One draw costs 500, leaving 500, or 550 when a duplicate pays 50 back.
		Assert.Contains(SaveSystem.Instance.Money, new long[] { 500, 550 });   // 50 back for a duplicate
		Assert.Single(gacha.resultContainer.GetChildren());
		gacha.Call(MarriageGachaWindow.MethodName.OnHatchClicked);
		Assert.False(HUD.Instance.IsOpen("marriage_gacha_window"));

		// Hatching writes the child save on later frames, so the test polls up to 10 seconds.
		Assert.True(host.RunUntil(() => SaveSystem.Instance.SaveList.Count == 2, 10));
		var child = SaveSystem.Instance.CurSave;
		// The child becomes the current save at index 1, so the parent stays at 0.
		Assert.Equal(1, SaveSystem.Instance.CurProfile.RecentSaveIdx);
		Assert.Equal((2, 0), (child.Generation, child.CurrentPhase));
		var marriage = child.Marriages.Single();
		// The marriage record keeps the partner's name and gene and the parent's gene.
		Assert.Equal((partnerName, partnerGene, parent.Gene), (marriage.MarriageName, marriage.MarriageGene, marriage.MyEggoGene));
		Assert.Equal(Player.PlayerPhase.Egg, Player.Instance.CurPhase);
		Assert.False(Lobby.Instance.Visible);
		Assert.True(host.Main.World.Visible);
		// After the hatch, the world Main reports must be the only one under Main that isn't
		// queued to be freed.
		Assert.Same(host.Main.World, host.Tree.Root.GetNode("Main").GetChildren().OfType<World>().Single(w => !w.IsQueuedForDeletion()));
		Assert.True(SaveSystem.Instance.CurProfile.Consumables.GetValueOrDefault(8002) >= 1);
		Assert.Equal(1, host.Steam.Stats["LAY_EGG"]);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L5_MessagesAreSentToMembersAndHandledOnReceipt()
	{
		using var host = BootAdult();
		var bobs = JoinBobsLobby(host);
		Lobby.Instance.TryFindNPC(Bob, out var bob);

		// Saying an emoji sends one message to each other member; Bob is the only one here.
		LobbySystem.Instance.SayEmoji("emoji_0003");
		var sent = Sent(host, Bob).Single();
		Assert.Equal(("emoji", Me, "emoji_0003"), (sent.action, sent.selfId, sent.emojiName));

		// Received messages act on the sender's pet: an emoji bubble, a new skin, then a new
		// introduction.
		Receive(host, Bob, new LobbyMessagePayload { action = "emoji", selfId = Bob, emojiName = "emoji_0001" });
		Assert.True(bob.emojiBubble.Visible);
		Assert.EndsWith("emoji_0001.png", bob.emojiSprite.Texture.ResourcePath);
		Receive(host, Bob, new LobbyMessagePayload { action = "skin", eggoSkin = Skin("llMmwcVcYA") });
		Assert.Equal(Skin("llMmwcVcYA"), bob.npcSkin.ToString());
		Receive(host, Bob, new LobbyMessagePayload { action = "intro", introduction = "hello there" });
		Assert.Equal("hello there", bob.NpcInfo.introduction);

		host.Steam.AddRemoteMember(bobs, Ann, "Ann");
		SetRemotePet(host, bobs, Ann, "Ann");
		// A new member appears only once its join_hello arrives, after its member data is set.
		Receive(host, Ann, new LobbyMessagePayload { action = "join_hello" });
		Assert.True(Lobby.Instance.TryFindNPC(Ann, out var ann));
		Assert.Equal("Ann", ann.NpcInfo.name);
		// Removing Ann from the lobby deletes her pet within two frames.
		host.Steam.RemoveRemoteMember(bobs, Ann);
		host.Frames(2);
		Assert.False(Lobby.Instance.TryFindNPC(Ann, out _));

		// Bob marries our pet: a wedding plays, and the egg waits in our marriage history.
		var wedding = new LobbyMessagePayload { action = "marriage", selfId = Bob, selfName = "Bob", selfGene = BobGene, selfSkin = Skin(BobGene), marriageId = Me, newGene = BobGene, eggSkinName = "hong" };
		// 480 frames let the wedding play out before the history is read.
		Receive(host, Bob, wedding, 60 * 8);
		var history = ((MultiPlayerGameplayMarriageLobby)LobbySystem.Instance.gameplay).marriageHistory.Single();
		Assert.Equal((Bob, Me), (history.selfId, history.marriageId));
		Assert.True(Lobby.Instance.GetNode<Control>("HBoxContainer/EggButton/RedPoint").Visible);
		Assert.Equal(1, host.Steam.Stats["ATTEND_WEDDING"]);
		Assert.True(Lobby.Instance.TryFindNPC(Bob, out var bobAfter));
		// Same checks that the wedding kept the pet object, rather than building a new one.
		Assert.Same(bob, bobAfter);         // Bob's own pet stays

		// A second egg, deleted from the list, stays deleted when the list opens again.
		Receive(host, Bob, wedding, 60 * 8);
		Lobby.Instance.Call(Lobby.MethodName.OnChooseEggClicked);
		var eggs = Lobby.Instance.chooseEgg.itemContainer.GetChildren().OfType<LobbyChooseEggItem>().ToArray();
		Assert.Equal(2, eggs.Length);
		eggs[1].Call(LobbyChooseEggItem.MethodName.OnDeleteClicked);
		Lobby.Instance.chooseEgg.deleteConfirm.Call(ConfirmDialog.MethodName.OnConfirmClicked);
		Lobby.Instance.Call(Lobby.MethodName.OnChooseEggClicked);

		Lobby.Instance.Call(Lobby.MethodName.OnChooseEggClicked);
		host.Frames(1);
		// Only the egg that was not deleted is left, and confirming it marries Bob from our side.
		var egg = Lobby.Instance.chooseEgg.itemContainer.GetChildren().OfType<LobbyChooseEggItem>().Single();
		egg.Call(LobbyChooseEggItem.MethodName.OnConfirmClicked);
		Lobby.Instance.chooseEgg.chooseConfirm.Call(ConfirmDialog.MethodName.OnConfirmClicked);
		sent = Sent(host, Bob).Single();
		Assert.Equal(("marriage", Me, Bob), (sent.action, sent.selfId, sent.marriageId));
		// The child save comes on later frames, and making it leaves the online lobby.
		Assert.True(host.RunUntil(() => SaveSystem.Instance.SaveList.Count == 2, 10));
		var marriage = SaveSystem.Instance.CurSave.Marriages.Single();
		Assert.Equal(("Bob", Bob, BobGene), (marriage.MarriageName, marriage.SteamId, marriage.MarriageGene));
		Assert.Equal(0, SteamManager.Instance.currentJoinedLobbyId);
		Assert.DoesNotContain(Me, host.Steam.GetLobbyForTest(bobs).Members);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L6_LobbyClothesIntroductionEmojiAndNpcInfo()
	{
		using var host = BootAdult();
		// The suit item is collected before the join, so the clothes panel offers exactly one
		// tile.
		GameData.Instance.TryGetGameItem(5124, out var suit);
		SaveSystem.Instance.CollectItem(suit);
		JoinBobsLobby(host);
		Lobby.Instance.TryFindNPC(Me, out var me);

		Lobby.Instance.Call(Lobby.MethodName.OnChangeClothClicked);
		var cloth = Lobby.Instance.changeCloth;
		var tile = cloth.clothContainer.GetChildren().OfType<ClothItem>().Single();
		tile.Call(ClothItem.MethodName.OnItemClicked, tile.shopItem);
		// Choosing the clothes rewrites the skin in member data, on our pet and in a skin message
		// to Bob, all with the same text.
		var skin = JoinedLobby(host).MemberData[Me]["eggoSkin"];
		Assert.Contains("\"Suit\":5124", skin);
		Assert.Equal(skin, me.npcSkin.ToString());
		Assert.Equal(("skin", skin), Sent(host, Bob).Select(p => (p.action, p.eggoSkin)).Single());

		// The text is trimmed, and its leading words come back masked as asterisks in the pet, the
		// member data and the intro message.
		cloth.introductionEdit.Text = " 加微信 hi ";
		cloth.Call(LobbyChangeCloth.MethodName.OnIntroductionChanged);
		Assert.Equal("*** hi", me.NpcInfo.introduction);
		Assert.Equal("*** hi", Encoding.UTF8.GetString(Convert.FromBase64String(JoinedLobby(host).MemberData[Me]["introduction"])));
		Assert.Equal(("intro", "*** hi"), Sent(host, Bob).Select(p => (p.action, p.introduction)).Single());

		// The panel is hidden first so that the toggle call below opens it.
		Lobby.Instance.emojiPanel.Visible = false;   // as its scene starts
		Lobby.Instance.Call(Lobby.MethodName.OnEmojiClicked);
		var emoji = Lobby.Instance.emojiPanel.emojiContainer.GetChildren().OfType<TextureButton>().ToArray();
		Assert.Equal(20, emoji.Length);
		// The sixth button, at index 5, sends the name ending 0005.
		emoji[5].EmitSignal(BaseButton.SignalName.Pressed);
		Assert.True(me.emojiBubble.Visible);
		Assert.Equal(("emoji", "emoji_0005"), Sent(host, Bob).Select(p => (p.action, p.emojiName)).Single());
		// The second call closes the emoji panel again, as the first call opened it.
		Lobby.Instance.Call(Lobby.MethodName.OnEmojiClicked);

		// Hovering Bob's pet shows its marriage button and the info panel, whose avatar links his profile.
		Lobby.Instance.TryFindNPC(Bob, out var bob);
		// A frame after hovering, only the hovered remote pet shows a marriage button; our own pet
		// never shows one.
		bob.Call(LobbyNPC.MethodName.OnMouseEnter);
		host.Frames(1);
		Assert.True(bob.GetNode<Control>("MarriageButton").Visible);
		Assert.False(me.GetNode<Control>("MarriageButton").Visible);
		Lobby.Instance.Call(Lobby.MethodName.OnLobbyInfoAvatarClicked);
		// The avatar opens Bob's Steam profile page through OS, and it is the only thing opened.
		Assert.Equal("steam://url/SteamIDPage/" + Bob, OS.Opened.Single());
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L7_SlotMachinePullGivesCoinsOrAnItem()
	{
		using var host = BootAdult();
		EnterOfflineLobby(host);
		// Toggling the button on shows the slot machine inside the lobby's children, internal ones
		// included.
		Lobby.Instance.Call(Lobby.MethodName.OnSlotMachineButtonToggled, true);
		var slot = Lobby.Instance.GetChildren(true).OfType<SlotMachine>().Single();
		Assert.True(slot.Visible);
		var money = SaveSystem.Instance.Money;
		var unlocked = SaveSystem.Instance.CurProfile.Unlocked.Keys.ToList();

		// The press only pulls the lever while the mouse is over it, so the enter handler runs
		// first.
		slot.Call(SlotMachine.MethodName.OnLeverMouseEntered);
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
		// Ten seconds let the reels stop and the reward be paid.
		host.Run(10);

		var gained = SaveSystem.Instance.CurProfile.Unlocked.Keys.Except(unlocked).ToList();
		var coins = SaveSystem.Instance.Money - money;
		// Patterns 2, 10 and 11 pay fixed coins; any other pattern gives coins or exactly one
		// newly unlocked item.
		switch (slot.RewardPatternIndex)
		{
			case 2: Assert.Equal(2000, coins); break;
			case 10: Assert.Equal(20, coins); break;
			case 11: Assert.Equal(10, coins); break;
			// Relational operators bind tighter than ^, so this holds when exactly one of the two
			// is true, never both and never neither.
			default: Assert.True(coins > 0 ^ gained.Count == 1); break;
		}
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void L8_VisitLobbyPetsSpillCoinsClapInviteAndExit()
	{
		using var host = BootAdult();
		var visit = LobbySystem.Instance.visitLobby;
		// Entering the offline visit shows one pet, ours, and hides the world until exit brings it
		// back.
		Rows(OpenVisitList(host)).Single(r => r.style == LobbyItem.LobbyItemStyle.OfflineVisit).Call(LobbyItem.MethodName.OnClicked);
		Assert.Single(visit.eggoContainer.GetChildren().OfType<VisitEggo>());
		Assert.False(host.Main.World.Visible);
		visit.Call(VisitLobby.MethodName.OnExitClicked);
		host.Frames(1);
		Assert.True(host.Main.World.Visible);

		var bobs = AddRemoteLobby(host, Bob, "Bob", LobbyGameplayType.Visit);
		// Bob's pet gets intelligence 600 instead of the default 5 set by SetRemotePet.
		host.Steam.SetMemberDataForTest(bobs, Bob, "eggoIntelligence", "600");
		host.Steam.AddFriend(Ann, "Ann");
		var list = OpenVisitList(host);
		host.Frames(1);
		Rows(list).Single(r => r.lobbyId == bobs).Call(LobbyItem.MethodName.OnClicked);
		host.Frames(2);
		// Draining Bob's queue leaves only later messages for Sent.
		host.Steam.TakeMessagesFor(Bob);
		Assert.False(HUD.Instance.IsOpen("visit_lobby_list_window"));
		Assert.True(visit.TryFindEggo(Bob, out var bob));
		Assert.True(visit.TryFindEggo(Me, out var me));

		// Bob's pet saves coins as it waits; picking it up spills them, and they fly into our money.
		host.Run(1);
		// After one second Bob's pet holds at least 10 saved coins.
		Assert.True(bob.savedMoney >= 10);
		var money = SaveSystem.Instance.Money;
		bob.EnterDrag();
		host.Frames(30);
		var coins = visit.eggoContainer.GetChildren().OfType<DropCoin>().ToArray();
		// Picking the pet up spills 10 coins into the container within 30 frames.
		Assert.Equal(10, coins.Length);
		foreach (var coin in coins)
			coin.OnMouseEnter();
		host.Frames(10);
		Assert.Equal(money + 10, SaveSystem.Instance.Money);
		// Held past its rest, the pet stays in the hand.
		var held = bob.GlobalPosition;
		// Thirty-one seconds of holding leave the pet in place, swaying in the hand.
		host.Run(31);
		Assert.Equal(held, bob.GlobalPosition);
		Assert.True(bob.spine.IsState("yaohuang"));
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });

		// Any key claps our pet and tells the lobby; Bob's input claps his.
		host.Tree.PushInput(new InputEventKey { Pressed = true });
		Assert.True(me.spine.IsState("guzhang"));
		Assert.Equal(("player_input", Me), Sent(host, Bob).Select(p => (p.action, p.selfId)).Single());
		Receive(host, Bob, new LobbyMessagePayload { action = "player_input", selfId = Bob });
		Assert.True(bob.spine.IsState("guzhang"));

		// The list is hidden first so that the friends button opens it.
		visit.inviteList.Visible = false;   // as its scene starts
		visit.Call(VisitLobby.MethodName.OnFriendsClicked);
		// Two of four places are taken: ours and Bob's.
		Assert.Equal("2/4", visit.inviteList.memberCountLabel.Text);
		var rows = visit.inviteList.friendListContainer.GetChildren().OfType<LobbyInviteFriendItem>().ToArray();
		// The list shows the lobby's members before the friends not yet in it, so Ann is the only
		// invitable row.
		Assert.Equal(new[] { "Player", "Ann" }, rows.Select(r => r.nicknameLabel.Text));
		rows[1].Call(LobbyInviteFriendItem.MethodName.OnInviteClicked);
		Assert.Equal((bobs, Ann), host.Steam.Invites.Single());
		host.Steam.AddRemoteMember(bobs, Cid, "Cid");     // a newcomer stands in the next free place
		SetRemotePet(host, bobs, Cid, "Cid");
		Receive(host, Cid, new LobbyMessagePayload { action = "join_hello" });
		Assert.True(visit.TryFindEggo(Cid, out _));
		// Three pets at three distinct positions show the newcomer did not land on a taken place.
		Assert.Equal(3, visit.eggoContainer.GetChildren().OfType<VisitEggo>().Select(e => e.Position).Distinct().Count());
		visit.Call(VisitLobby.MethodName.OnSettingsClicked);
		Assert.True(HUD.Instance.IsOpen("settings_window"));

		// Exiting leaves the lobby, clears the gameplay and shows the world again; Bob and Cid
		// stay in Bob's lobby.
		visit.Call(VisitLobby.MethodName.OnExitClicked);
		Assert.Equal(0, SteamManager.Instance.currentJoinedLobbyId);
		Assert.Equal(new[] { Bob, Cid }, host.Steam.GetLobbyForTest(bobs).Members);
		Assert.Null(LobbySystem.Instance.gameplay);
		Assert.True(host.Main.World.Visible);
		Assert.False(visit.root.Visible);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void S1_SteamInitIdStatsAndTheAddOnOnlyWhenOwned()
	{
		using var host = BootAdult();
		Assert.True(SteamManager.Instance.inited);
		// A status of 0 in the init result goes with inited being true.
		Assert.Equal(0, SteamManager.Instance.initResult["status"].AsInt32());
		Assert.Equal(Me, SteamManager.Instance.GetSteamID());
		// The strength stat is written to Steam as the player's value cast to int.
		Assert.Equal((int)Player.Instance.Strength, host.Steam.Stats["STRENGTH"]);

		// Not owned: the start's check leaves the supporter pack out.
		Assert.False(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(5301));
		Assert.False(SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(1037));

		// Owning the add-on and queueing its installed event lets the next frame grant the items
		// and genes that were missing at start.
		host.Steam.SetDlcOwnedForTest(0);
		host.Steam.QueueDlcInstalledForTest(0);
		host.Frames(1);
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(5301));
		Assert.True(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(6020));
		Assert.True(SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(1037));
		Assert.True(SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(1038));
		Assert.Empty(host.Tree.Errors);
	}
}

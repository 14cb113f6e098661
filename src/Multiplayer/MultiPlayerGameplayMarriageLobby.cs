/*
 * Handles the marriage lobby's multiplayer traffic: incoming network messages are parsed from JSON
 * and routed by their action string to the lobby scene, and local player actions (clothes,
 * introduction, emoji, marriage, gift) are written to Steam lobby member data where needed and
 * broadcast to the other members. Joining or creating a lobby publishes the player's skin, name,
 * gene, introduction and four stats as member data. Joining also clears the marriage history,
 * announces entry and sends a join_hello greeting. Peers are added when that greeting arrives and
 * removed when Steam reports them leaving.
 */
using Godot;
using System.Collections.Generic;
using System.Globalization;
using SELVILOR.Core;
using SELVILOR.UI;

namespace SELVILOR.Multiplayer;

// 实现多人联机游戏玩法相关的核心逻辑（大厅）
public partial class MultiPlayerGameplayMarriageLobby : MultiplayerGameplay
{
	/// <summary>
	/// Records every marriage message received, including those whose NPCs were not found locally.
	/// It is emptied on each successful lobby join.
	/// </summary>
	public List<LobbyMarriageHistory> marriageHistory = new();

	// 处理收到的网络消息
	public override void OnReceiveMessage(SteamManager.SteamNetworkingMessage msg)
	{
		// The JSON payload is paired with the sender's identity so that handlers can act on the
		// player who sent it.
		LobbyMessagePayload data = Newtonsoft.Json.JsonConvert.DeserializeObject<LobbyMessagePayload>(msg.payload);
		LobbyMessage lobbyMsg = new LobbyMessage
		{
			playerId = msg.identity,
			payload = data
		};
		OnMessageReceived(lobbyMsg); // 分发消息到具体处理逻辑
	}

	// 分发处理不同类型的大厅消息
	private void OnMessageReceived(LobbyMessage msg)
	{
		GD.Print($"ReceiveMessages action: {msg.payload.action}, from: {msg.playerId}");

		// Action strings must match those sent by the broadcast methods below; an unknown action
		// is ignored.
		switch (msg.payload.action)
		{
			case "emoji":
				// The emoji is attributed to selfId from the payload, not to the sender identity,
				// and is dropped if no NPC with that id exists.
				if (Lobby.Instance.TryFindNPC(msg.payload.selfId, out LobbyNPC npc))
				{
					npc.SayEmoji(msg.payload.emojiName);
				}

				break;

			case "marriage":
				// The animation runs only if both the proposer and the partner are present
				// locally.
				if (Lobby.Instance.TryFindNPC(msg.payload.selfId, out _) &&
				    Lobby.Instance.TryFindNPC(msg.payload.marriageId, out LobbyNPC to))
				{
					// The wedding frees the NPC it is given, so the proposer's own pet stays.
					Lobby.Instance.MarriageAnimation(
						Lobby.Instance.BuildTempNPC(msg.payload.selfId, msg.payload.selfName, msg.payload.selfGene, msg.payload.selfSkin),
						to,
						msg.payload.newGene,
						msg.payload.eggSkinName,
						false);
				}

				// History is recorded whether or not the animation ran.
				marriageHistory.Add(new LobbyMarriageHistory
				{
					selfId = msg.payload.selfId,
					selfName = msg.payload.selfName,
					selfGene = msg.payload.selfGene,
					selfSkin = msg.payload.selfSkin,
					marriageId = msg.payload.marriageId,
					newGene = msg.payload.newGene,
					eggSkinName = msg.payload.eggSkinName
				});
				// The signal carries only the partner's id; listeners read the rest from
				// marriageHistory.
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyMarriageHistoryNew,
					msg.payload.marriageId);

				break;

			case "intro":
				Lobby.Instance.PlayerChangeIntroduction(msg.playerId, msg.payload.introduction);
				break;

			case "skin":
				Lobby.Instance.PlayerChangeSkin(msg.playerId, msg.payload.eggoSkin);
				break;

			case "join_hello":
				// Peers are added through this greeting rather than through the Steam Entered
				// state, which OnLobbyChatUpdate ignores.
				Lobby.Instance.OnlinePlayerJoined(msg.playerId);
				break;

			case "gift":
				// Only marriageId (the gift target) is used; the sender id in selfId is not read
				// here.
				Lobby.Instance.NetworkSendGift(msg.payload.marriageId);
				break;
		}
	}

	//---覆盖父类的方法---

	// 处理加入大厅回调
	public override void OnLobbyJoined(long lobbyId, int permissions, bool locked, int response)
	{
		// Any response other than 1 is treated as a failed join and forwarded to listeners as an
		// error code.
		if (response != 1)
		{
			GD.PrintErr($"LobbySystem.OnLobbyJoined failed to join lobby. response: {response}");
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyJoinError, response);
			return;
		}

		HUD.Instance.Close("lobby_list_window");
		// Prevents marriages from a previous lobby from appearing in this one.
		marriageHistory.Clear();

		string strSkin = Player.Instance.AdultSkin.ToString();
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoSkin", strSkin, base64Encode: false);
		// Name and introduction are base64 encoded; skin, gene and stats are not.
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoName", SaveSystem.Instance.CurSave.Name,
			base64Encode: true);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoGene", SaveSystem.Instance.CurSave.Gene,
			base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "introduction", Tr("LobbyNPCIntroduction1"),
			base64Encode: true);
		// 设置属性
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoStrength",
			Player.Instance.Strength.ToString(CultureInfo.InvariantCulture), base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoIntelligence",
			Player.Instance.Intelligence.ToString(CultureInfo.InvariantCulture), base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoCharm",
			Player.Instance.Charm.ToString(CultureInfo.InvariantCulture), base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoFortune",
			Player.Instance.Fortune.ToString(CultureInfo.InvariantCulture), base64Encode: false);

		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyEntered); // 通知大厅已进入
		Lobby.Instance.LoadOnlineLobby(); // 加载在线大厅内容
		// Member data is written first, so the values are already set when peers receive the
		// greeting.
		BoardcastMessageInLobby(new LobbyMessagePayload { action = "join_hello" }); // 广播加入信息
	}

	// 处理创建大厅回调
	public override void OnLobbyCreated(int connect, long lobbyId)
	{
		// Publishes the same member data as a join, but it does not clear history, emit
		// LobbyEntered, load the lobby or send join_hello.
		string strSkin = Player.Instance.AdultSkin.ToString();
		GD.Print($"LobbySystem.OnLobbyCreated lobbyId: {lobbyId}, eggoSkin: {strSkin}");

		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoSkin", strSkin, base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoName", SaveSystem.Instance.CurSave.Name,
			base64Encode: true);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoGene", SaveSystem.Instance.CurSave.Gene,
			base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "introduction", Tr("LobbyNPCIntroduction1"),
			base64Encode: true);
		// 刚创建大厅先设置一次属性数据
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoStrength",
			Player.Instance.Strength.ToString(CultureInfo.InvariantCulture), base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoIntelligence",
			Player.Instance.Intelligence.ToString(CultureInfo.InvariantCulture), base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoCharm",
			Player.Instance.Charm.ToString(CultureInfo.InvariantCulture), base64Encode: false);
		SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoFortune",
			Player.Instance.Fortune.ToString(CultureInfo.InvariantCulture), base64Encode: false);
	}

	// 处理大厅成员变更
	public override void OnLobbyChatUpdate(long lobbyId, long changeId, long makingChangeId, int chatState)
	{
		SteamManager.ChatMemberStateChange state = (SteamManager.ChatMemberStateChange)chatState;
		GD.Print($"[MultiPlayerGameplayMarriageLobby] OnLobbyChatUpdate lobbyId: {lobbyId}, " +
		         $"changeId: {changeId}, makingChangeId: {makingChangeId}, state: {state}");

		switch (state)
		{
			// No action is taken here; arrivals are handled by the join_hello message.
			case SteamManager.ChatMemberStateChange.Entered:
				break;
			case SteamManager.ChatMemberStateChange.Left:
			case SteamManager.ChatMemberStateChange.Disconnected:
			case SteamManager.ChatMemberStateChange.Kicked:
			case SteamManager.ChatMemberStateChange.Banned:
				// changeId is the member whose state changed. Other states fall through unhandled.
				Lobby.Instance.OnlinePlayerLeaved(changeId); // 玩家离开大厅
				break;
		}
	}

	//---业务核心方法---

	// 更换部件逻辑
	public override void ChangeCloth(GameItem item)
	{
		// The current skin is read back from this player's lobby member data, so earlier
		// ChangeCloth edits build on one another instead of restarting from the save.
		string strSkin = SteamManager.Instance.GetLobbyMemberData(currentLobbyId, mySteamId, "eggoSkin");
		PlayerAdultSkin skin = new(strSkin);

		PlayerAdultSkin.PlayerAdultSkinPart partType = item.part switch
		{
			"upper" => PlayerAdultSkin.PlayerAdultSkinPart.Upper,
			"under" => PlayerAdultSkin.PlayerAdultSkinPart.Under,
			"headwear" => PlayerAdultSkin.PlayerAdultSkinPart.Headwear,
			"neckwear" => PlayerAdultSkin.PlayerAdultSkinPart.Neckwear,
			"suit" => PlayerAdultSkin.PlayerAdultSkinPart.Suit
		};

		// Backpack and machine arm are removed on every clothing change before the chosen part is
		// set.
		skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
		skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
		skin.SetAdultPartId(partType, item.id);
		string newSkin = skin.ToString(); // 获取更换后的皮肤数据

		// The change is applied in three places: member data for players who read it later, the
		// local NPC, and a broadcast to current members.
		SteamManager.Instance.SetLobbyMemberData(currentLobbyId, "eggoSkin", newSkin, base64Encode: false);
		Lobby.Instance.PlayerChangeSkin(mySteamId, newSkin); // 本地NPC更换

		BoardcastMessageInLobby(new LobbyMessagePayload { action = "skin", eggoSkin = newSkin }); // 广播皮肤变更
	}


	// 更改玩家介绍（广播用户选择的介绍文本）
	public void ChangePlayerIntroduction(string intro)
	{
		// The introduction takes the same three paths as a skin change.
		SteamManager.Instance.SetLobbyMemberData(currentLobbyId, "introduction", intro, base64Encode: true);
		Lobby.Instance.PlayerChangeIntroduction(mySteamId, intro);
		BoardcastMessageInLobby(new LobbyMessagePayload { action = "intro", introduction = intro });
	}

	//提出交友请求逻辑（结婚）
	public void DoMarriage(long selfId, string selfName, string selfGene, string selfSkin, long otherId, string newGene,
		string eggSkinName)
	{
		// The marriage is only broadcast here. This method neither plays the animation locally nor
		// adds to marriageHistory.
		BoardcastMessageInLobby(new LobbyMessagePayload
		{
			action = "marriage",
			selfId = selfId,
			selfName = selfName,
			selfGene = selfGene,
			selfSkin = selfSkin,
			marriageId = otherId,
			newGene = newGene,
			eggSkinName = eggSkinName
		});
	}

	// 玩家选择在大厅发表情
	public override void SayEmoji(string emojiName)
	{
		long playerId = SteamManager.Instance.GetSteamID();
		// If this player's NPC is missing, the emoji is neither shown nor broadcast.
		if (!Lobby.Instance.TryFindNPC(playerId, out LobbyNPC npc))
			return;

		npc.SayEmoji(emojiName); // 本地显示表情
		BoardcastMessageInLobby(new LobbyMessagePayload
			{ action = "emoji", selfId = playerId, emojiName = emojiName }); // 广播表情消息
	}

	//选择送礼
	public void SendGift(long srcPlayerId, long targetPlayerId)
	{
		// Only the broadcast is done here; receivers act on the target in marriageId.
		BoardcastMessageInLobby(new LobbyMessagePayload
			{ action = "gift", selfId = srcPlayerId, marriageId = targetPlayerId }); // 广播送礼消息
	}

	// 检测大厅UI是否打开
	public bool CheckLobbyIsOpen()
	{
		// Reports the visibility of the lobby node.
		return Lobby.Instance.Visible;
	}
}

/*
 * Handles Steam lobby events for the visit lobby. Incoming JSON payloads are decoded and
 * dispatched by action to the visit lobby. On create or join, the local player's skin, name and
 * four stats are published as lobby member data, and members are removed when they leave. Local
 * emoji, input and outfit changes are applied to the local scene first and then broadcast to the
 * lobby.
 */
using Godot;
using Newtonsoft.Json;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.UI;
using static SELVILOR.Core.SteamManager;
using static SELVILOR.Multiplayer.MultiPlayerGameplayMarriageLobby;

namespace SELVILOR.Multiplayer;

// MultiPlayerGameplay子类.负责各种网络事件(Steam).
public partial class MultiPlayerGameplayVisitLobby : MultiplayerGameplay
{
    public override void OnReceiveMessage(SteamNetworkingMessage msg)
    {
        // The sender identity comes from the network message rather than the payload, so handlers
        // can rely on msg.playerId.
        LobbyMessagePayload payload = JsonConvert.DeserializeObject<LobbyMessagePayload>(msg.payload);
        LobbyMessage lobbyMessage = new LobbyMessage() {playerId = msg.identity, payload = payload};
        OnMessageReceived(lobbyMessage);
    }

    private void OnMessageReceived(LobbyMessage msg)
    {
        GD.Print($"ReceiveMessages action: {msg.payload.action}, from: {msg.playerId}");
        // Actions that match no case are ignored. The emoji and player_input cases find the eggo
        // by payload.selfId, while skin and join_hello use the sender's id.
        switch (msg.payload.action)
        {
            case "emoji":
            {
                if (LobbySystem.Instance.visitLobby.TryFindEggo(msg.payload.selfId, out var eggo))
                {
                    eggo.SayEmoji(msg.payload.emojiName);
                }
                break;
            }
            case "skin":
            {
                LobbySystem.Instance.visitLobby.PlayerChangeSkin(msg.playerId, msg.payload.eggoSkin);
                break;
            }
            case "join_hello":
            {
                LobbySystem.Instance.visitLobby.OnPlayerJoined(msg.playerId);
                break;
            }
            case "player_input":
            {
                if (LobbySystem.Instance.visitLobby.TryFindEggo(msg.payload.selfId, out var eggo))
                {
                    // The player_input payload carries only selfId, so every such message plays
                    // one clap.
                    eggo.Clap();
                }
                break;
            }
        }
    }

    public override void OnLobbyCreated(int connect, long lobbyId)
    {
        string skin = Player.Instance.AdultSkin.ToString();
        GD.Print($"[MultiPlayerGameplayVisitLobby] OnLobbyCreated lobbyId: {lobbyId}, eggoSkin: {skin}");
        // The stats are formatted with InvariantCulture, which gives a fixed decimal separator
        // whatever the local culture is. Only the name entry passes true as the last argument.
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoSkin", skin, false); // Set self EggoSkin;
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoName", SaveSystem.Instance.CurSave.Name, true); // Set self name;
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoStrength", Player.Instance.Strength.ToString(CultureInfo.InvariantCulture), false);
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoIntelligence", Player.Instance.Intelligence.ToString(CultureInfo.InvariantCulture), false);
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoCharm", Player.Instance.Charm.ToString(CultureInfo.InvariantCulture), false);
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoFortune", Player.Instance.Fortune.ToString(CultureInfo.InvariantCulture), false);
    }

    public override void OnLobbyJoined(long lobbyId, int permissions, bool locked, int response)
    {
        // On a failed join, the response code is emitted through GlobalSignals and no member data
        // is written.
        if (response != (int)LobbyJoinError.Success)
        {
            GD.PrintErr($"[MultiPlayerGameplayVisitLobby] OnLobbyJoined failed to join lobby. response: {response}");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyJoinError, response);
            return;
        }

        // The lobby list window is closed only after a successful join.
        HUD.Instance.Close("visit_lobby_list_window");

        string skin = Player.Instance.AdultSkin.ToString();
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoSkin", skin, false); // Set self EggoSkin;
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoName", SaveSystem.Instance.CurSave.Name, true); // Set self name;
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoStrength", Player.Instance.Strength.ToString(CultureInfo.InvariantCulture), false);
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoIntelligence", Player.Instance.Intelligence.ToString(CultureInfo.InvariantCulture), false);
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoCharm", Player.Instance.Charm.ToString(CultureInfo.InvariantCulture), false);
        SteamManager.Instance.SetLobbyMemberData(lobbyId, "eggoFortune", Player.Instance.Fortune.ToString(CultureInfo.InvariantCulture), false);
        // Member data is written before the online lobby is loaded and before join_hello is
        // broadcast to the peers.
        LobbySystem.Instance.visitLobby.LoadOnlineLobby();
        
        BoardcastMessageInLobby(new LobbyMessagePayload {action = "join_hello"});
    }

    public override void OnLobbyChatUpdate(long lobbyId, long changeId, long makingChangeId, int chatState)
    {
        // A member entering does nothing here, because arrivals are handled when their join_hello
        // message reaches OnPlayerJoined.
        var state = (ChatMemberStateChange)chatState;
        GD.Print($"[MultiPlayerGameplayVisitLobby] OnLobbyChatUpdate lobbyId: {lobbyId}, changeId: {changeId}, makingChangeId: {makingChangeId}, state: {state}");
        switch (state)
        {
            case ChatMemberStateChange.Entered:    break;
            case ChatMemberStateChange.Left:
            case ChatMemberStateChange.Disconnected:
            case ChatMemberStateChange.Kicked:
            case ChatMemberStateChange.Banned:
                // changeId is the member whose state changed. Leaving, disconnecting, being kicked
                // and being banned all remove that member the same way.
                LobbySystem.Instance.visitLobby.OnPlayerLeft(changeId);
                break;
        }
    }

    public override void SayEmoji(string emojiName)
    {
        Log.Debug("[MultiPlayerGameplayVisitLobby] SayEmoji: " + emojiName);
        long steamId = SteamManager.Instance.GetSteamID();
        // The local eggo is looked up by the local Steam id. If it is missing, the error is logged
        // and nothing is broadcast.
        if (!LobbySystem.Instance.visitLobby.TryFindEggo(steamId, out var eggo))
        {
            Log.Error($"[MultiPlayerGameplayVisitLobby] SayEmoji. Couldn't find Eggo steamId: {steamId}");
            return;
        }
        eggo.SayEmoji(emojiName);
        // selfId lets each receiver find the sender's eggo through TryFindEggo.
        BoardcastMessageInLobby(new LobbyMessagePayload {action = "emoji", selfId = steamId, emojiName = emojiName});
    }

    public override void SendPlayerInput()
    {
        long steamId = SteamManager.Instance.GetSteamID();
        BoardcastMessageInLobby(new LobbyMessagePayload {action = "player_input", selfId = steamId});
    }

    public override void ChangeCloth(GameItem item)
    {
        // The current skin is read from the player's own lobby member data, not from
        // Player.Instance. Successive outfit changes therefore build on the last published skin.
        var skin = SteamManager.Instance.GetLobbyMemberData(currentLobbyId, mySteamId, "eggoSkin", false);
        var playerAdultSkin = new PlayerAdultSkin(skin);

        // Maps the item's part string to a skin part. The switch has no default arm, so any other
        // string throws SwitchExpressionException before the skin is changed.
        var part = item.part switch
        {
            "upper" => PlayerAdultSkin.PlayerAdultSkinPart.Upper,
            "under" => PlayerAdultSkin.PlayerAdultSkinPart.Under,
            "headwear" => PlayerAdultSkin.PlayerAdultSkinPart.Headwear,
            "neckwear" => PlayerAdultSkin.PlayerAdultSkinPart.Neckwear,
            "suit" => PlayerAdultSkin.PlayerAdultSkinPart.Suit,
        };
        // Do some clear
        playerAdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
        // Backpack and MachineArm are cleared on every outfit change, whichever part is being set.
        playerAdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
        // Set New part
        playerAdultSkin.SetAdultPartId(part, item.id);
        
        // The same serialized skin is stored as member data, applied to the local eggo and
        // broadcast as "skin". Receivers pass it to PlayerChangeSkin along with the sender's id.
        string skinStr = playerAdultSkin.ToString();
        SteamManager.Instance.SetLobbyMemberData(currentLobbyId, "eggoSkin", skinStr, false);
        LobbySystem.Instance.visitLobby.PlayerChangeSkin(mySteamId, skinStr);
        BoardcastMessageInLobby(new LobbyMessagePayload {action = "skin", eggoSkin = skinStr});
    }
}

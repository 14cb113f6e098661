/*
 * Base for lobby-based multiplayer gameplay over Steam: its virtual hooks for incoming messages,
 * lobby events and player actions do nothing here and are meant to be overridden. Broadcasting
 * sends one string to every other lobby member through the SteamManager singleton, and the payload
 * overload turns a payload into JSON before taking that path.
 */
using Godot;
using SELVILOR.Core;
using Newtonsoft.Json;
using static SELVILOR.Core.SteamManager;

namespace SELVILOR.Multiplayer;

public partial class MultiplayerGameplay : GodotObject
{
    /// <summary>
    /// Read from SteamManager on each access, so it follows whichever lobby is currently joined.
    /// </summary>
    public long currentLobbyId => SteamManager.Instance.currentJoinedLobbyId;
    public long mySteamId => SteamManager.Instance.GetSteamID();

    #region 接口

    // 收包
    public virtual void OnReceiveMessage(SteamNetworkingMessage msg)
    {
    }

    public virtual void OnLobbyJoined(long lobbyId, int permissions, bool locked, int response)
    {
    }

    public virtual void OnLobbyCreated(int connect, long lobbyId)
    {
    }

    public virtual void OnLobbyChatUpdate(
        long lobbyId,
        long changeId,
        long makingChangeId,
        int chatState
    )
    {
    }

    public virtual void OnLobbyDataUpdate(bool success, long lobbyId, long memberId)
    {
    }

    public void BoardcastMessageInLobby(string msg)
    {
        GD.Print($"BoardcastMessageInLobby msg: {msg}");
        // The member count is read once; an empty lobby sends nothing.
        var cnt = SteamManager.Instance.GetNumLobbyMembers(currentLobbyId);
        for (int i = 0; i < cnt; i++)
        {
            var steamId = SteamManager.Instance.GetLobbyMemberByIndex(currentLobbyId, i);
            // Skips the local player so the sender never messages itself.
            if (steamId == SteamManager.Instance.GetSteamID())
                continue;
            GD.Print($"BoardcastMessageInLobby sendTo: {steamId}, msg: {msg}");
            // Sent reliably without Nagle delay on channel 0, restarting broken sessions.
            SteamManager.Instance.SendMessageToUser(
                steamId,
                msg,
                SteamNetworkingSendFlag.NoNagle
                    | SteamNetworkingSendFlag.Reliable
                    | SteamNetworkingSendFlag.AutoRestartBrokenSession,
                0
            );
        }
    }

    public virtual void ChangeCloth(GameItem item)
    { }

    public virtual void SayEmoji(string emojiName)
    { }

    public virtual void SendPlayerInput()
    { }
    #endregion

    #region 发送包

    /// <summary>
    /// Serialized with default Newtonsoft settings; receivers must parse the same JSON shape.
    /// </summary>
    public void BoardcastMessageInLobby(LobbyMessagePayload payload)
    {
        var msg = JsonConvert.SerializeObject(payload);
        BoardcastMessageInLobby(msg);
    }
    #endregion
}

// Stand-in for the GodotSteam "Steam" engine singleton (a sign-in and store service), written
// from the calls the game makes in src/Core/SteamManager.cs. The game reaches it by name only
// (Engine.GetSingleton("Steam").Call("name", ...) and Connect("signal_name", ...)), so every
// game-facing method below is named exactly as the string the game passes (camelCase /
// snake_case) and takes exactly the arguments the caller passes.
//
// There is no network and no store: one signed-in local user; lobbies, lobby lists with their
// filters, lobby and member data, messages queued per receiver, friends, avatars, stats and
// achievements all live in memory. Callbacks are queued and emitted from run_callbacks, which
// the game calls every frame, in the order Steam would send them.
//
// The add-on check (isSubscribedApp, isDLCInstalled) answers false: nothing in here turns
// ownership on (not installDLC, not a setting, not the date); only a test's own call to
// SetDlcOwnedForTest does. Test-facing helpers are PascalCase, a form the game never calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using GArray = Godot.Collections.Array;
using GDictionary = Godot.Collections.Dictionary;

namespace SteamStandIn;

public partial class Steam : GodotObject
{
	// ---- Signals, with the argument lists SteamManager connects ----
	[Signal] public delegate void lobby_match_listEventHandler(GArray lobbies);
	[Signal] public delegate void lobby_createdEventHandler(int connect, long lobbyId);
	[Signal] public delegate void lobby_joinedEventHandler(long lobbyId, int permissions, bool locked, int response);
	[Signal] public delegate void lobby_chat_updateEventHandler(long lobbyId, long changedId, long makingChangeId, int chatState);
	[Signal] public delegate void lobby_inviteEventHandler(long inviter, long lobbyId, long gameId);
	[Signal] public delegate void join_requestedEventHandler(long lobbyId, long steamId);
	[Signal] public delegate void network_messages_session_requestEventHandler(long identity);
	[Signal] public delegate void lobby_data_updateEventHandler(int success, long lobbyId, long memberId);
	[Signal] public delegate void avatar_image_loadedEventHandler(long steamId, long imageHandle, int width, int height);
	[Signal] public delegate void avatar_loadedEventHandler(long avatarId, int size, GArray data);
	[Signal] public delegate void dlc_installedEventHandler(int dlcId);

	// ---- Constants (values as the game's enums in SteamManager use them) ----
	public const long LocalSteamId = 76561190000000001;
	public const long FirstLobbyId = 109775241000000001;
	public const int ResultOk = 1, ResultFail = 2, ResultInvalidParam = 8;
	public const int JoinSuccess = 1, JoinDoesntExist = 2, JoinFull = 4;
	public const int ChatEntered = 1, ChatLeft = 2;
	public const int LobbyPublic = 2;
	public const int FriendImmediate = 4;
	public const int PersonaOffline = 0, PersonaOnline = 1;
	public const int MediumAvatarSize = 64, SmallAvatarSize = 32;
	public const int MaxLobbyListResults = 50;

	// ---- State ----
	public class User
	{
		public long Id;
		public string Name = "";
		public int PersonaState = PersonaOnline;
		public int FriendFlags;            // 0 = not a friend; FriendImmediate for a friend
		public long GameAppId;             // 0 = not playing
		public long GameLobbyId;
	}

	public class Lobby
	{
		public long Id;
		public long Owner;
		public int Type;
		public int MaxMembers;
		public readonly List<long> Members = new();
		public readonly Dictionary<string, string> Data = new();
		public readonly Dictionary<long, Dictionary<string, string>> MemberData = new();
	}

	public class Message
	{
		public long From;
		public long To;
		public int Channel;
		public int Flags;
		public byte[] Payload;
		public string Text => Encoding.UTF8.GetString(Payload);
	}

	private readonly Dictionary<long, User> _users = new();
	private readonly Dictionary<long, Lobby> _lobbies = new();
	private readonly Dictionary<long, List<Message>> _inbox = new();
	private readonly HashSet<long> _openSessions = new();
	private readonly HashSet<long> _pendingSessionRequests = new();
	private readonly List<(string Key, string Value, int Comparison)> _stringFilters = new();
	private readonly List<(string Name, Variant[] Args)> _callbacks = new();
	private readonly Dictionary<(long User, int Size), long> _avatarHandles = new();
	private readonly Dictionary<long, int> _imageSizes = new();
	private readonly Dictionary<string, int> _stats = new();
	private readonly HashSet<string> _achieved = new();
	private readonly HashSet<int> _ownedDlcs = new();
	private readonly HashSet<int> _installedDlcs = new();
	private long _nextLobbyId = FirstLobbyId;
	private long _nextImageHandle = 1;

	public string PersonaName { get; set; } = "Player";
	public int StoreStatsCount { get; private set; }
	public List<(long LobbyId, long PlayerId)> Invites { get; } = new();

	private void Queue(string signal, params Variant[] args) => _callbacks.Add((signal, args));

	private Lobby FindLobby(long lobbyId) => _lobbies.TryGetValue(lobbyId, out var l) ? l : null;

	private bool IsLocalMember(Lobby lobby) => lobby != null && lobby.Members.Contains(LocalSteamId);

	private User GetOrAddUser(long id)
	{
		if (!_users.TryGetValue(id, out var u))
		{
			u = new User { Id = id };
			_users[id] = u;
		}
		return u;
	}

	// =====================================================================================
	// Game-facing calls (names and arguments exactly as src/ passes them)
	// =====================================================================================

	/// <summary>Emits the queued callbacks; ones queued while emitting wait for the next frame.</summary>
	public void run_callbacks()
	{
		if (_callbacks.Count == 0) return;
		var batch = _callbacks.ToArray();
		_callbacks.Clear();
		foreach (var (name, args) in batch)
			EmitSignal(name, args);
	}

	public bool restartAppIfNecessary(long appId) => false;

	public GDictionary steamInitEx(long appId)
	{
		return new GDictionary
		{
			{ "status", 0L },
			{ "verbal", "Steamworks active." },
		};
	}

	public long getSteamID() => LocalSteamId;

	// ---- Lobby list ----
	public void addRequestLobbyListDistanceFilter(int distance) { }

	public void addRequestLobbyListStringFilter(string key, string value, int comparison) =>
		_stringFilters.Add((key ?? "", value ?? "", comparison));

	/// <summary>Queues lobby_match_list with the public, not full lobbies passing the filters added since the last request.</summary>
	public void requestLobbyList()
	{
		var filters = _stringFilters.ToList();
		_stringFilters.Clear();
		var result = new GArray();
		foreach (var lobby in _lobbies.Values)
		{
			if (result.Count >= MaxLobbyListResults) break;
			if (lobby.Type != LobbyPublic || lobby.Members.Count >= lobby.MaxMembers) continue;
			if (filters.All(f => Matches(lobby, f.Key, f.Value, f.Comparison)))
				result.Add(lobby.Id);
		}
		Queue("lobby_match_list", result);
	}

	private static bool Matches(Lobby lobby, string key, string value, int comparison)
	{
		// The comparison reads "lobby value <op> filter value" (-2 <=, -1 <, 0 ==, 1 >, 2 >=, 3 !=).
		var cmp = string.CompareOrdinal(lobby.Data.GetValueOrDefault(key, ""), value);
		return comparison switch
		{
			-2 => cmp <= 0,
			-1 => cmp < 0,
			0 => cmp == 0,
			1 => cmp > 0,
			2 => cmp >= 0,
			3 => cmp != 0,
			_ => false,
		};
	}

	// ---- Create, join, leave ----
	/// <summary>Creates a lobby owned by the local user; queues lobby_created then lobby_joined.</summary>
	public void createLobby(int lobbyType, int maxMembers)
	{
		if (maxMembers < 1 || maxMembers > 250)
		{
			Queue("lobby_created", ResultFail, 0L);
			return;
		}
		var lobby = NewLobby(LocalSteamId, lobbyType, maxMembers);
		Queue("lobby_created", ResultOk, lobby.Id);
		Queue("lobby_joined", lobby.Id, 0, false, JoinSuccess);
	}

	private Lobby NewLobby(long owner, int type, int maxMembers)
	{
		var lobby = new Lobby { Id = _nextLobbyId++, Owner = owner, Type = type, MaxMembers = maxMembers };
		lobby.Members.Add(owner);
		lobby.MemberData[owner] = new Dictionary<string, string>();
		_lobbies[lobby.Id] = lobby;
		return lobby;
	}

	/// <summary>Joins a lobby; queues lobby_joined with response 1, 2 (doesn't exist) or 4 (full).</summary>
	public void joinLobby(long lobbyId)
	{
		var lobby = FindLobby(lobbyId);
		int response;
		if (lobby == null) response = JoinDoesntExist;
		else if (IsLocalMember(lobby)) response = JoinSuccess;
		else if (lobby.Members.Count >= lobby.MaxMembers) response = JoinFull;
		else
		{
			lobby.Members.Add(LocalSteamId);
			lobby.MemberData[LocalSteamId] = new Dictionary<string, string>();
			response = JoinSuccess;
		}
		Queue("lobby_joined", lobbyId, 0, false, response);
	}

	/// <summary>Leaves a lobby (no callback to the leaver); ownership passes on; an empty lobby is gone.</summary>
	public void leaveLobby(long lobbyId)
	{
		var lobby = FindLobby(lobbyId);
		if (!IsLocalMember(lobby)) return;
		RemoveMember(lobby, LocalSteamId);
	}

	private void RemoveMember(Lobby lobby, long steamId)
	{
		lobby.Members.Remove(steamId);
		lobby.MemberData.Remove(steamId);
		if (lobby.Members.Count == 0)
			_lobbies.Remove(lobby.Id);
		else if (lobby.Owner == steamId)
			lobby.Owner = lobby.Members[0];
	}

	public long getLobbyOwner(long lobbyId) => FindLobby(lobbyId)?.Owner ?? 0;

	public int getNumLobbyMembers(long lobbyId) => FindLobby(lobbyId)?.Members.Count ?? 0;

	public int getLobbyMemberLimit(long lobbyId) => FindLobby(lobbyId)?.MaxMembers ?? 0;

	/// <summary>As in Steam, member ids are only given for a lobby the local user is in.</summary>
	public long getLobbyMemberByIndex(long lobbyId, int index)
	{
		var lobby = FindLobby(lobbyId);
		if (!IsLocalMember(lobby) || index < 0 || index >= lobby.Members.Count) return 0;
		return lobby.Members[index];
	}

	public bool inviteUserToLobby(long lobbyId, long playerId)
	{
		if (playerId == 0 || !IsLocalMember(FindLobby(lobbyId))) return false;
		Invites.Add((lobbyId, playerId));
		return true;
	}

	// ---- Lobby and member data ----
	public string getLobbyData(long lobbyId, string key) =>
		FindLobby(lobbyId)?.Data.GetValueOrDefault(key ?? "", "") ?? "";

	/// <summary>Owner only; queues lobby_data_update(1, lobby, lobby).</summary>
	public bool setLobbyData(long lobbyId, string key, string value)
	{
		var lobby = FindLobby(lobbyId);
		if (lobby == null || lobby.Owner != LocalSteamId || string.IsNullOrEmpty(key)) return false;
		lobby.Data[key] = value ?? "";
		Queue("lobby_data_update", 1, lobbyId, lobbyId);
		return true;
	}

	/// <summary>Queues lobby_data_update with success 1 for a known lobby, 0 otherwise.</summary>
	public bool requestLobbyData(long lobbyId)
	{
		if (lobbyId == 0) return false;
		Queue("lobby_data_update", FindLobby(lobbyId) != null ? 1 : 0, lobbyId, lobbyId);
		return true;
	}

	public string getLobbyMemberData(long lobbyId, long userId, string key)
	{
		var lobby = FindLobby(lobbyId);
		if (lobby == null || !lobby.MemberData.TryGetValue(userId, out var data)) return "";
		return data.GetValueOrDefault(key ?? "", "");
	}

	/// <summary>Sets the local user's member data; queues lobby_data_update(1, lobby, local id).</summary>
	public bool setLobbyMemberData(long lobbyId, string key, string value)
	{
		var lobby = FindLobby(lobbyId);
		if (!IsLocalMember(lobby) || string.IsNullOrEmpty(key)) return false;
		lobby.MemberData[LocalSteamId][key] = value ?? "";
		Queue("lobby_data_update", 1, lobbyId, LocalSteamId);
		return true;
	}

	// ---- Friends and users ----
	public string getFriendPersonaName(long steamId)
	{
		if (steamId == LocalSteamId) return PersonaName;
		return _users.TryGetValue(steamId, out var u) && u.Name != "" ? u.Name : "[unknown]";
	}

	public int getFriendPersonaState(long steamId)
	{
		if (steamId == LocalSteamId) return PersonaOnline;
		return _users.TryGetValue(steamId, out var u) ? u.PersonaState : PersonaOffline;
	}

	private List<User> Friends(int flags) => _users.Values.Where(u => (u.FriendFlags & flags) != 0).ToList();

	public int getFriendCount(int flags) => Friends(flags).Count;

	public long getFriendByIndex(int index, int flags)
	{
		var list = Friends(flags);
		return index >= 0 && index < list.Count ? list[index].Id : 0;
	}

	/// <summary>Empty when the user plays nothing (no app, no lobby); else id, ip, game_port, query_port, lobby.</summary>
	public GDictionary getFriendGamePlayed(long steamId)
	{
		var dict = new GDictionary();
		if (!_users.TryGetValue(steamId, out var u) || u.GameAppId == 0 && u.GameLobbyId == 0) return dict;
		dict["id"] = u.GameAppId;
		dict["ip"] = "0.0.0.0";
		dict["game_port"] = 0;
		dict["query_port"] = 0;
		dict["lobby"] = u.GameLobbyId;
		return dict;
	}

	// ---- Avatars: blank RGBA images ----
	public long getMediumFriendAvatar(long steamId) => AvatarHandle(steamId, MediumAvatarSize);

	public long getSmallFriendAvatar(long steamId) => AvatarHandle(steamId, SmallAvatarSize);

	/// <summary>
	/// 0 for no user. The local user's and friends' avatars are at hand at once; anyone else's
	/// first request answers -1 and queues avatar_image_loaded, later requests give the handle.
	/// </summary>
	private long AvatarHandle(long steamId, int size)
	{
		if (steamId == 0) return 0;
		if (!_avatarHandles.TryGetValue((steamId, size), out var handle))
		{
			handle = _nextImageHandle++;
			_avatarHandles[(steamId, size)] = handle;
			_imageSizes[handle] = size;
			var atHand = steamId == LocalSteamId || (_users.TryGetValue(steamId, out var u) && u.FriendFlags != 0);
			if (!atHand)
			{
				Queue("avatar_image_loaded", steamId, handle, size, size);
				return -1;
			}
		}
		return handle;
	}

	public GDictionary getImageSize(long imageHandle)
	{
		var size = _imageSizes.GetValueOrDefault(imageHandle, 0);
		return new GDictionary { { "width", size }, { "height", size } };
	}

	public GDictionary getImageRGBA(long imageHandle)
	{
		var known = _imageSizes.TryGetValue(imageHandle, out var size);
		return new GDictionary
		{
			{ "buffer", new byte[known ? size * size * 4 : 0] },
			{ "success", known },
		};
	}

	// ---- Networking messages ----
	public bool allowP2PPacketRelay(bool allow) => true;

	public bool acceptSessionWithUser(long steamId)
	{
		if (steamId == 0) return false;
		_openSessions.Add(steamId);
		_pendingSessionRequests.Remove(steamId);
		return true;
	}

	public GDictionary getSessionConnectionInfo(long steamId)
	{
		var open = _openSessions.Contains(steamId);
		return new GDictionary
		{
			{ "identity", steamId },
			{ "connection_state", open ? 3 : 0 },   // 3 = connected, 0 = none
			{ "end_reason", 0 },
			{ "end_debug", "" },
			{ "debug_description", open ? "connected (stand-in)" : "" },
		};
	}

	/// <summary>Stores the message in the receiver's queue (a test reads remote ones); opens the session with them.</summary>
	public long sendMessageToUser(long steamId, byte[] data, int flags, int channel)
	{
		if (steamId == 0 || data == null) return ResultInvalidParam;
		_openSessions.Add(steamId);
		AddToInbox(new Message { From = LocalSteamId, To = steamId, Channel = channel, Flags = flags, Payload = data });
		return ResultOk;
	}

	/// <summary>Returns and removes up to maxMessages of the local user's messages on the channel from open sessions.</summary>
	public GArray receiveMessagesOnChannel(int channel, int maxMessages)
	{
		var result = new GArray();
		if (!_inbox.TryGetValue(LocalSteamId, out var inbox)) return result;
		var taken = inbox
			.Where(m => m.Channel == channel && (m.From == LocalSteamId || _openSessions.Contains(m.From)))
			.Take(Math.Max(0, maxMessages)).ToList();
		foreach (var m in taken)
		{
			inbox.Remove(m);
			result.Add(new GDictionary
			{
				{ "payload", m.Payload },
				{ "size", (long)m.Payload.Length },
				{ "identity", m.From },
				{ "channel", m.Channel },
				{ "flags", m.Flags },
			});
		}
		return result;
	}

	private void AddToInbox(Message m)
	{
		if (!_inbox.TryGetValue(m.To, out var list)) _inbox[m.To] = list = new List<Message>();
		list.Add(m);
		// A message from someone without an open session first raises a session request.
		if (m.To == LocalSteamId && m.From != LocalSteamId && !_openSessions.Contains(m.From)
			&& _pendingSessionRequests.Add(m.From))
			Queue("network_messages_session_request", m.From);
	}

	// ---- Stats and achievements (any non-empty name is known) ----
	/// <summary>{ret: the name is known, achieved: it is set}.</summary>
	public GDictionary getAchievement(string name)
	{
		var known = !string.IsNullOrEmpty(name);
		return new GDictionary { { "ret", known }, { "achieved", known && _achieved.Contains(name) } };
	}

	public bool setAchievement(string name)
	{
		if (string.IsNullOrEmpty(name)) return false;
		_achieved.Add(name);
		return true;
	}

	public bool clearAchievement(string name)
	{
		if (string.IsNullOrEmpty(name)) return false;
		_achieved.Remove(name);
		return true;
	}

	public int getStatInt(string name) => _stats.GetValueOrDefault(name ?? "", 0);

	public bool setStatInt(string name, int value)
	{
		if (string.IsNullOrEmpty(name)) return false;
		_stats[name] = value;
		return true;
	}

	public bool storeStats()
	{
		StoreStatsCount++;
		return true;
	}

	// ---- Add-on (DLC): not owned unless a test says so ----
	public bool isSubscribedApp(int appId) => _ownedDlcs.Contains(appId);

	public bool isDLCInstalled(int dlcId) => _installedDlcs.Contains(dlcId);

	/// <summary>Grants nothing and raises nothing (there is no store here).</summary>
	public void installDLC(int dlcId) { }

	// =====================================================================================
	// Test-facing helpers (PascalCase; the game never calls these)
	// =====================================================================================

	/// <summary>Adds an immediate friend; gameAppId or lobbyId makes getFriendGamePlayed report a game.</summary>
	public void AddFriend(long steamId, string name, int personaState = PersonaOnline, long gameAppId = 0, long lobbyId = 0)
	{
		var u = GetOrAddUser(steamId);
		u.Name = name ?? "";
		u.PersonaState = personaState;
		u.FriendFlags = FriendImmediate;
		u.GameAppId = gameAppId;
		u.GameLobbyId = lobbyId;
	}

	/// <summary>Makes a lobby owned by another user (who is its first member); returns its id.</summary>
	public long AddLobby(long ownerId, string ownerName = "", int lobbyType = LobbyPublic, int maxMembers = 4)
	{
		var owner = GetOrAddUser(ownerId);
		if (!string.IsNullOrEmpty(ownerName)) owner.Name = ownerName;
		return NewLobby(ownerId, lobbyType, maxMembers).Id;
	}

	/// <summary>Adds another user to a lobby; a local member hears lobby_chat_update(Entered).</summary>
	public bool AddRemoteMember(long lobbyId, long steamId, string name = "")
	{
		var lobby = FindLobby(lobbyId);
		if (lobby == null || lobby.Members.Contains(steamId) || lobby.Members.Count >= lobby.MaxMembers) return false;
		var u = GetOrAddUser(steamId);
		if (!string.IsNullOrEmpty(name)) u.Name = name;
		lobby.Members.Add(steamId);
		lobby.MemberData[steamId] = new Dictionary<string, string>();
		if (IsLocalMember(lobby))
			Queue("lobby_chat_update", lobbyId, steamId, steamId, ChatEntered);
		return true;
	}

	/// <summary>Removes another user (chatState 2 left, 4 disconnected, 8 kicked, 16 banned); a local member hears it.</summary>
	public bool RemoveRemoteMember(long lobbyId, long steamId, int chatState = ChatLeft)
	{
		var lobby = FindLobby(lobbyId);
		if (lobby == null || steamId == LocalSteamId || !lobby.Members.Contains(steamId)) return false;
		RemoveMember(lobby, steamId);
		if (IsLocalMember(lobby))
			Queue("lobby_chat_update", lobbyId, steamId, steamId, chatState);
		return true;
	}

	/// <summary>Sets lobby data as its owner would; a local member hears lobby_data_update.</summary>
	public void SetLobbyDataForTest(long lobbyId, string key, string value)
	{
		var lobby = FindLobby(lobbyId);
		if (lobby == null) return;
		lobby.Data[key] = value ?? "";
		if (IsLocalMember(lobby)) Queue("lobby_data_update", 1, lobbyId, lobbyId);
	}

	/// <summary>Sets a member's data as that member would; a local member hears lobby_data_update.</summary>
	public void SetMemberDataForTest(long lobbyId, long steamId, string key, string value)
	{
		var lobby = FindLobby(lobbyId);
		if (lobby == null || !lobby.MemberData.TryGetValue(steamId, out var data)) return;
		data[key] = value ?? "";
		if (IsLocalMember(lobby)) Queue("lobby_data_update", 1, lobbyId, steamId);
	}

	/// <summary>Queues a message for a receiver; for the local user from a new sender, a session request comes first.</summary>
	public void QueueMessage(long fromSteamId, long toSteamId, int channel, byte[] payload) =>
		AddToInbox(new Message { From = fromSteamId, To = toSteamId, Channel = channel, Payload = payload ?? Array.Empty<byte>() });

	/// <summary>Queues a UTF-8 text message for the local user.</summary>
	public void QueueTextMessage(long fromSteamId, int channel, string text) =>
		QueueMessage(fromSteamId, LocalSteamId, channel, Encoding.UTF8.GetBytes(text ?? ""));

	/// <summary>The messages waiting for a receiver (e.g. what the game sent to a remote member), oldest first.</summary>
	public IReadOnlyList<Message> MessagesFor(long receiverId) =>
		_inbox.TryGetValue(receiverId, out var list) ? list.ToList() : new List<Message>();

	/// <summary>Returns and removes the messages waiting for a receiver.</summary>
	public List<Message> TakeMessagesFor(long receiverId)
	{
		var list = MessagesFor(receiverId).ToList();
		_inbox.Remove(receiverId);
		return list;
	}

	/// <summary>Queues join_requested(lobby, friend), as when the user accepts a friend's invite in the overlay.</summary>
	public void QueueJoinRequested(long lobbyId, long friendId) => Queue("join_requested", lobbyId, friendId);

	/// <summary>The only way the add-on becomes owned (and installed): a test's own call.</summary>
	public void SetDlcOwnedForTest(int dlcId, bool installed = true)
	{
		_ownedDlcs.Add(dlcId);
		if (installed) _installedDlcs.Add(dlcId);
	}

	/// <summary>Queues dlc_installed(dlcId), as Steam does when an owned add-on finishes installing; nothing for one not owned.</summary>
	public void QueueDlcInstalledForTest(int dlcId)
	{
		if (_ownedDlcs.Contains(dlcId)) Queue("dlc_installed", dlcId);
	}

	public IReadOnlyDictionary<string, int> Stats => _stats;

	public Lobby GetLobbyForTest(long lobbyId) => FindLobby(lobbyId);
}

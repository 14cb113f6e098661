using Godot;
using System;
using SELVILOR.Misc;

using System.Collections;
using System.Collections.Generic;
using Godot.Collections;
using System.Diagnostics;
using System.Linq;

namespace SELVILOR.Core;

public partial class SteamManager : Node {
	/// <summary>
	/// Set in _Ready, and the last node to become ready replaces it; it is null until then.
	/// </summary>
	public static SteamManager Instance;

	/** Steam DLC app id */
	private const int SteamDlcAppId = 0;

	/** 当前的APPID */
	public long currentAppId
	{
		get;
		private set;
	}
	/** 当前的SDK初始化状态 */
	public bool inited
	{
		get;
		private set;
	}
	/** 当前的SDK初始化的数据 */
	public Dictionary initResult
	{
		get;
		private set;
	}
	/** 当前的大厅ID */
	public long currentJoinedLobbyId
	{
		get;
		private set;
	}

	private GodotObject steamApi;

	/// <summary>
	/// false turns off the BOM, so decoded payloads carry no leading marker character.
	/// </summary>
	private System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding(false);

	public override void _Ready()
	{
		Stopwatch time = new Stopwatch();
		time.Start();
		base._Ready();
		Instance = this;
		// 初始化steam API实例
		steamApi = Engine.GetSingleton("Steam");
		if (steamApi == null)
		{
			Log.Error("[Steam] Can't find Steam API Singleton");
		}
		else
		{
			// 开始监听回调, 先注册回调实践
			// 局域网房间获取
			steamApi.Connect("lobby_match_list", Callable.From<Godot.Collections.Array>(OnLobbyMatchList));
			// 房间创建成功
			steamApi.Connect("lobby_created", Callable.From<int, long>(OnLobbyCreated));
			// 加入房间成功
			steamApi.Connect("lobby_joined", Callable.From<long, int, bool, int>(OnLobbyJoined));
			// 玩家改变状态
			steamApi.Connect("lobby_chat_update", Callable.From<long, long, long, int>(OnLobbyChatUpdate));
			// 被邀请进入房间
			steamApi.Connect("lobby_invite", Callable.From<long, long, long>(OnLobbyInvited));
			steamApi.Connect("join_requested", Callable.From<long, long>(OnJoinRequested));
			// p2p通信请求
			steamApi.Connect("network_messages_session_request", Callable.From<long>(OnNetworkMessageSessionRequest));
			// 大厅信息发生改变
			steamApi.Connect("lobby_data_update", Callable.From<int, long, long>(OnLobbyDataUpdate));
			// 头像载入完成
			steamApi.Connect("avatar_image_loaded", Callable.From<long, long, int, int>(OnAvatarImageLoaded));
			// 头像载入成功
			steamApi.Connect("avatar_loaded", Callable.From<long, int, Godot.Collections.Array>(OnAvatarLoaded));

			steamApi.Connect("dlc_installed", Callable.From<int>(OnDLCInstalled));

			time.Stop();
			Log.Debug($"[SteamManager] ready time: {time.ElapsedMilliseconds} ms");
		}
	}

	public override void _Process(double delta)
	{ 
		base._Process(delta);
		// Without the singleton there is nothing to pump; every other public method here still
		// calls steamApi directly and does not check for null.
		if (steamApi == null) {
			return;
		}
		// 调用steam接受回调方法
		steamApi.Call("run_callbacks");
	}

	#region Steam API
	/// <summary>
	/// 初始化steam API
	/// </summary>
	/// <param name="appId">游戏所属APP的ID</param>
	/// <param name="restartIfNeeded">是否需要重启动</param>
	/// <returns></returns>
	public bool InitSteam(uint appId, bool restartIfNeeded = true)
	{
		if (restartIfNeeded) {
			// 判断是否有Steamworks SDK是否正常运行
			if (steamApi.Call("restartAppIfNecessary", appId).AsBool()) {
				GetTree().Quit();
				return false;
			}
		}
		currentAppId = appId;
		// 记录APPID并初始化API
		var result = steamApi.Call("steamInitEx", appId);
		// Any status other than 0 counts as failure; initResult keeps the whole dictionary so the
		// caller can read the details.
		var dict = result.AsGodotDictionary();
		this.initResult = dict;
		Log.Debug($"[Steam] Init result: {dict}");
		// 判断初始化是否成功
		var status = dict["status"].AsInt64();
		if (status == 0)
		{
			inited = true;
			// Runs only after a status of 0, so the add-on reward is checked once per successful
			// init; a failed init never grants it.
			CheckIsSubscribedApp();
		}
		else
		{
			inited = false;
		}
		return status == 0;
	}
	/// <summary>
	/// 获取当前登录的Steam账号ID
	/// </summary>
	/// <returns>账号ID</returns>
	public long GetSteamID()
	{
		return steamApi.Call("getSteamID").AsInt64();
	}
	/// <summary>
	/// 添加一个获取大厅时的距离过滤器
	/// </summary>
	/// <param name="filter">过滤器</param>
	public void AddRequestLobbyListDistanceFilter(LobbyDistanceFilter filter)
	{
		Log.Debug($"[Steam] AddRequestLobbyListDistanceFilter filter: {filter}");
		steamApi.Call("addRequestLobbyListDistanceFilter", (int)filter);
	}
	/// <summary>
	/// 添加一个获取大厅时的字符串过滤器
	/// </summary>
	/// <param name="key">标签名</param>
	/// <param name="value">过滤表达式的值</param>
	/// <param name="compare">过滤表达式</param>
	public void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison compare)
	{
		Log.Debug($"[Steam] AddRequestLobbyListStringFilter key: {key}, value: {value}, compare: {compare}");
		steamApi.Call("addRequestLobbyListStringFilter", key, value, (int)compare);
	}
	/// <summary>
	/// 请求获取大厅列表, 信号: lobby_match_list
	/// </summary>
	public void RequestLobbyList()
	{
		Log.Debug($"[Steam] RequestLobbyList");
		steamApi.Call("requestLobbyList");
	}
	/// <summary>
	/// 创建大厅, 信号: lobby_created
	/// </summary>
	/// <param name="lobbyType">房间类型</param>
	/// <param name="maxMembers">最大人数</param>
	public void CreateLobby(LobbyType lobbyType, int maxMembers)
	{
		Log.Debug($"[Steam] Create lobby lobbyType: {lobbyType}, maxMembers: {maxMembers}");
		steamApi.Call("createLobby", (int)lobbyType, maxMembers);
	}
	/// <summary>
	/// 添加大厅, 信号: lobby_joined
	/// </summary>
	/// <param name="lobbyId">所要加入的大厅ID</param>
	public void JoinLobby(long lobbyId)
	{
		steamApi.Call("joinLobby", lobbyId);
	}
	/// <summary>
	/// 离开大厅
	/// </summary>
	/// <param name="lobbyId">所要离开的大厅ID</param>
	public void LeaveLobby(long lobbyId)
	{
		// The id is cleared before the call and whatever the call returns, so currentJoinedLobbyId
		// reads 0 even if the leave does not go through.
		currentJoinedLobbyId = 0;
		steamApi.Call("leaveLobby", lobbyId);
	}
	/// <summary>
	/// 获取当前大厅的房主 Steam ID
	/// </summary>
	/// <param name="lobbyId">所要获取的大厅ID</param>
	/// <returns return = "房主 Steam ID"></returns>
	public long GetLobbyOwner(long lobbyId)
	{
		return steamApi.Call("getLobbyOwner", lobbyId).AsInt64();
	}
	/// <summary>
	/// 获取大厅内指定索引对应的大厅成员Id
	/// </summary>
	/// <param name="lobbyId">所在大厅ID</param>
	/// <param name="index">成员索引</param>
	/// <returns></returns>
	public long GetLobbyMemberByIndex(long lobbyId, int index)
	{
		return steamApi.Call("getLobbyMemberByIndex", lobbyId, index).AsInt64();
	}
	/// <summary>
	/// 枚举迭代Lobby内的成员Id列表
	/// </summary>
	/// <param name="lobbyId">所在大厅Id</param>
	/// <returns></returns>
	public IEnumerable<long> GetLobbyMembers(long lobbyId)
	{
		// The count is read once before the loop; if members join or leave while the caller
		// iterates, indexes can skip or repeat members.
		var count = GetNumLobbyMembers(lobbyId);
		for (var i = 0; i < count; ++i)
		{
			var memberId = GetLobbyMemberByIndex(lobbyId, i);
			yield return memberId;
		}
	}
	/// <summary>
	/// 发送数据给指定的Steam用户
	/// </summary>
	/// <param name="steamId">接收者Steam ID</param>
	/// <param name="message">数据</param>
	/// <param name="flags">数据传输可以配置的属性</param>
	/// <param name="channel">数据发送的通道</param>
	/// <returns return = "接收者Steam ID"></returns>
	public long SendMessageToUser(long steamId, string message, SteamNetworkingSendFlag flags, int channel)
	{
		// The string goes out as UTF-8 bytes; the returned long is whatever the Steam call
		// reports, converted with AsInt64.
		return steamApi.Call("sendMessageToUser", steamId, message.ToUtf8Buffer(), (int)flags, channel).AsInt64();
	}
	/// <summary>
	/// 邀请好友加入房间
	/// </summary>
	/// <param name="lobbyId">所在大厅ID</param>
	/// <param name="playerId">被邀请用户Steam ID</param>
	/// <returns return = "邀请结果true/false"></returns>
	public bool InviteUserToLobby(long lobbyId, long playerId)
	{
		return steamApi.Call("inviteUserToLobby", lobbyId, playerId).AsBool();
	}
	/// <summary>
	/// 获取指定Steam用户的通信信息
	/// </summary>
	/// <param name="steamId">目标Steam ID</param>
	/// <returns return = "连接数据"></returns>
	public Godot.Collections.Dictionary GetSessionConnectionInfo(long steamId)
	{
		return steamApi.Call("getSessionConnectionInfo", steamId).AsGodotDictionary();
	}
	/// <summary>
	/// 获取好友的昵称
	/// </summary>
	/// <param name="steamId">目标好友Steam ID</param>
	/// <returns return = "好友昵称"></returns>
	public string GetFriendPersonaName(long steamId)
	{
		return steamApi.Call("getFriendPersonaName", steamId).AsString();
	}
	/// <summary>
	/// 通过数据通道收包，返回接收到的包内容
	/// </summary>
	/// <param name="channel">目标数据通道</param>
	/// <param name="maxMessages">收包数量上限</param>
	/// <returns></returns>
	public IEnumerable<SteamNetworkingMessage> ReceiveMessagesOnChannel(int channel, int maxMessages)
	{
		// Being an iterator, nothing runs until enumeration; before init it yields an empty
		// sequence instead of calling Steam.
		if (!inited) { yield break; }
		var ret = steamApi.Call("receiveMessagesOnChannel", channel, maxMessages);
		var arr = ret.AsGodotArray();
		if (arr.Count > 0)
		{
			Log.Debug($"[Steam] ReceiveMessagesOnChannel {arr}");
		}
		foreach (var t in arr)
		{
			var dict = t.AsGodotDictionary();
			var msg = new SteamNetworkingMessage();
			// Payloads are decoded as UTF-8 without a BOM, matching the ToUtf8Buffer used when
			// sending; invalid bytes come out as replacement characters.
			msg.payload = encoding.GetString(dict["payload"].AsByteArray());
			msg.size = dict["size"].AsInt64();
			msg.identity = dict["identity"].AsInt64();
			yield return msg;
		}
	}
	/// <summary>
	/// 获取大厅的数据
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <param name="key">存储数据的标签, 相当于key-value中的key</param>
	/// <returns return = "标签对应的数据">数据</returns>
	public string GetLobbyData(long lobbyId, string key)
	{
		return steamApi.Call("getLobbyData", lobbyId, key).AsString();
	}
	/// <summary>
	/// 设置大厅的数据
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <param name="key">存储数据的标签, 相当于key-value中的key</param>
	/// <param name="value">准备存储的数据</param>
	/// <returns return = "是否成功">设置是否成功</returns>
	public bool SetLobbyData(long lobbyId, string key, string value)
	{
		var success = steamApi.Call("setLobbyData", lobbyId, key, value).AsBool();
		Log.Debug($"[Steam] SetLobbyData lobbyId: {lobbyId} key: {key} value: {value} success: {success}");
		return success;
	}
	/// <summary>
	/// 获取大厅内用户的数据
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <param name="playerId">目标玩家ID</param>
	/// <param name="key">存储数据的标签, 相当于key-value中的key</param>
	/// <param name="base64Decode">是否需要base64解码</param>
	/// <returns return = "标签对应的数据">数据</returns>
	public string GetLobbyMemberData(long lobbyId, long playerId, string key, bool base64Decode = false)
	{
		var ret = steamApi.Call("getLobbyMemberData", lobbyId, playerId, key).AsString();
		if (base64Decode)
		{
			// Throws FormatException if the stored value is not valid base64, for example data
			// written without base64Encode; an empty string decodes to an empty result.
			var decode = Convert.FromBase64String(ret);
			return System.Text.Encoding.UTF8.GetString(decode);
		}
		else
		{
			return ret;
		}
	}
	/// <summary>
	/// 设置大厅内用户的数据
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <param name="key">存储数据的标签, 相当于key-value中的key</param>
	/// <param name="value">准备存储的数据</param>
	/// <param name="base64Encode">是否需要base64编码</param>
	/// <returns return = "是否成功">设置是否成功</returns>
	public bool SetLobbyMemberData(long lobbyId, string key, string value, bool base64Encode = false)
	{
		var newVal = value;
		if (base64Encode)
		{
			// Encode with UTF-8 then base64 so that GetLobbyMemberData with base64Decode=true
			// gives back the same string.
			newVal = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
		}
		return steamApi.Call("setLobbyMemberData", lobbyId, key, newVal).AsBool();
	}
	/// <summary>
	/// 获取当前大厅内用户的数据; 返回空时需要调用RequestLobbyData请求大厅数据
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <returns return = "用户数">大厅内的用户数</returns>
	public int GetNumLobbyMembers(long lobbyId)
	{
		return steamApi.Call("getNumLobbyMembers", lobbyId).AsInt32();
	}
	/// <summary>
	/// 获取房间最大人数; 返回空心时需要调用RequestLobbyData请求大厅数据
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <returns return = "最大人数">大厅最大人数</returns>
	public int GetLobbyMemberLimit(long lobbyId)
	{
		return steamApi.Call("getLobbyMemberLimit", lobbyId).AsInt32();
	}
	/// <summary>
	/// 获取目标用户的中等尺寸头像
	/// </summary>
	/// <param name="steamId">目标好友Steam ID</param>
	/// <returns return = "图片索引">图片索引</returns>
	public long GetMediumFriendAvatar(long steamId)
	{
		return steamApi.Call("getMediumFriendAvatar", steamId).AsInt64();
	}
	/// <summary>
	/// 获取指定用户的小尺寸头像
	/// </summary>
	/// <param name="steamId">目标好友Steam ID</param>
	/// <returns return = "图片索引">图片索引</returns>
	public long GetSmallFriendAvatar(long steamId)
	{
		return steamApi.Call("getSmallFriendAvatar", steamId).AsInt64();
	}
	/// <summary>
	/// 获取好友的数量
	/// </summary>
	/// <param name="flags">过滤标签, 目前用不上</param>
	/// <returns return = "好友数量">当前用户的好友数量</returns>
	public int GetFriendCount(SteamFriendFlags flags= SteamFriendFlags.All)
	{
		return steamApi.Call("getFriendCount", (int)flags).AsInt32();
	}
	/// <summary>
	/// 根据索引获取用户Id
	/// </summary>
	/// <param name="index">目标索引</param>
	/// <param name="flags">过滤标签, 目前用不上</param>
	/// <returns return = "好友Steam ID">对应的好友Steam ID</returns>
	public long GetFriendByIndex(int index, SteamFriendFlags flags = SteamFriendFlags.All)
	{
		return steamApi.Call("getFriendByIndex", index, (int)flags).AsInt64();
	}
	/// <summary>
	/// 枚举可迭代好友Id列表
	/// </summary>
	/// <param name="flags">过滤标签, 目前用不上</param>
	/// <returns return = "好友Steam ID">所有好友Steam ID</returns>
	public IEnumerable<long> IterateFriends(SteamFriendFlags flags = SteamFriendFlags.All)
	{
		// Like GetLobbyMembers, this is lazy: the count is read when iteration starts, not when
		// the method is called, and each step makes one more Steam call.
		var count = GetFriendCount(flags);
		for (var i = 0; i < count; ++i)
		{
			yield return GetFriendByIndex(i, flags);
		}
	}
	/// <summary>
	/// 获取指定用户的状态信息
	/// </summary>
	/// <param name="steamId">目标好友Steam ID</param>
	/// <returns return = "用户状态">用户状态</returns>
	public PersonaState GetFriendPersonaState(long steamId)
	{
		return (PersonaState)steamApi.Call("getFriendPersonaState", steamId).AsInt32();
	}
	/// <summary>
	/// 尝试获取用户正在游戏的信息
	/// </summary>
	/// <param name="steamId">目标好友Steam ID</param>
	/// <param name="outGame">用户正在游戏的信息</param>
	/// <returns return = "用户正在游戏的信息">用户正在游戏的信息</returns>
	public bool TryGetFriendGamePlayed(long steamId, out SteamFriendGamePlayed outGame)
	{
		var ret = steamApi.Call("getFriendGamePlayed", steamId);
		var dict = ret.AsGodotDictionary();
		// An empty dictionary means the friend is not playing; outGame is then null, so read it
		// only when the method returns true.
		if (dict.Count <= 0)
		{
			outGame = null;
			return false;
		}
		outGame = new()
		{
			gameId = dict["id"].AsInt64(),
			ip = dict["ip"].AsString(),
			gamePort = dict["game_port"].AsInt32(),
			queryPort = dict["query_port"].AsInt32(),
			lobbyId = dict["lobby"].AsInt64()
		};
		return true;
	}
	/// <summary>
	/// 请求大厅的数据更新; 会触发lobby_data_update
	/// </summary>
	/// <param name="lobbyId">目标大厅ID</param>
	/// <returns return = "是否成功">是否请求成功</returns>
	public bool RequestLobbyData(long lobbyId)
	{
		var ret = steamApi.Call("requestLobbyData", lobbyId);
		var success = ret.AsBool();
		Log.Debug($"[Steam] RequestLobbyData lobbyId: {lobbyId} success: {success}");
		return success;
	}
	/// <summary>
	/// 获取图片的尺寸
	/// </summary>
	/// <param name="imageHandle">图片索引</param>
	/// <returns return = "尺寸">图片尺寸</returns>
	public (int width, int height) GetImageSize(long imageHandle)
	{
		var ret = steamApi.Call("getImageSize", imageHandle);
		var dict = ret.AsGodotDictionary();
		return (dict["width"].AsInt32(), dict["height"].AsInt32());
	}
	/// <summary>
	/// 获取图片的原始数据
	/// </summary>
	/// <param name="imageHandle">图片索引</param>
	/// <returns return = "缓冲数据">图片原始数据</returns>
	public Dictionary GetImageRGBA(long imageHandle)
	{
		var ret = steamApi.Call("getImageRGBA", imageHandle);
		var dict = ret.AsGodotDictionary();
		return dict;
	}
	/// <summary>
	/// 创建一个图片材质
	/// </summary>
	/// <param name="imageHandle">图片索引</param>
	/// <returns return = "图片材质">生成的图片材质</returns>
	public ImageTexture CreateImageTexture(long imageHandle)
	{
		var (width, height) = GetImageSize(imageHandle);
		var rgba = GetImageRGBA(imageHandle);
		// The buffer is expected to hold width*height*4 bytes of RGBA8; for example a 64x64 avatar
		// needs 16384 bytes, and a different length makes CreateFromData fail.
		var image = Godot.Image.CreateFromData(width, height, false, Image.Format.Rgba8, rgba["buffer"].AsByteArray());
		return Godot.ImageTexture.CreateFromImage(image);
	}
	/// <summary>
	/// 创建一个图片材质
	/// </summary>
	/// <param name="imageHandle">图片索引</param>
	/// <param name="width">材质宽度</param>
	/// <param name="height">材质高度</param>
	/// <returns return = "图片材质">生成的图片材质</returns>
	public ImageTexture CreateImageTexture(long imageHandle, int width, int height)
	{
		var rgba = GetImageRGBA(imageHandle);
		// The caller must pass the image's real size, for example from avatar_image_loaded, or the
		// buffer length will not match width*height*4.
		var image = Godot.Image.CreateFromData(width, height, false, Image.Format.Rgba8, rgba["buffer"].AsByteArray());
		return Godot.ImageTexture.CreateFromImage(image);
	}
	#endregion

	#region Steam Signals
	[Signal]
	public delegate void LobbyMatchListEventHandler(Godot.Collections.Array list);

	private void OnLobbyMatchList(Godot.Collections.Array list)
	{
		Log.Debug($"[Steam] OnLobbyMatchList list: {list}");
		EmitSignalLobbyMatchList(list);
	}

	[Signal]
	public delegate void LobbyCreatedEventHandler(int connect, long lobbyId);
	/// <summary>
	/// 房间创建成功时的回调信息
	/// </summary>
	/// <param name="connect">回调结果, 1 = 成功, 其他为失败</param>
	/// <param name="lobbyId">房间的Steam ID</param>
	private void OnLobbyCreated(int connect, long lobbyId)
	{
		// Relay is switched on right when the lobby is created, before listeners hear of it; the
		// result is only logged.
		var relay = steamApi.Call("allowP2PPacketRelay", true);
		Log.Debug($"[Steam] Created connect: {connect}, lobbyId: {lobbyId}, relay: {relay}");
		EmitSignalLobbyCreated(connect, lobbyId);
	}

	[Signal]
	public delegate void LobbyJoinedEventHandler(long lobbyId, int permissions, bool locked, int response);
	/// <summary>
	/// 加入大厅后的回调信息
	/// </summary>
	/// <param name="lobbyId">大厅的Steam ID</param>
	/// <param name="permissions"></param>
	/// <param name="locked">大厅是否被锁</param>
	/// <param name="response">是否成功: 1成功，其它均为失败</param>
	private void OnLobbyJoined(long lobbyId, int permissions, bool locked, int response)
	{
		Log.Debug($"[Steam] Lobby joined lobbyId: {lobbyId}, permissions: {permissions}, locked: {locked}, response: {response}");
		if (response == 1)
		{
			// Only a response of 1 (LobbyJoinError.Success) records the lobby; a failed join
			// leaves the earlier id in place but still raises the signal.
			currentJoinedLobbyId = lobbyId;
		}
		EmitSignalLobbyJoined(lobbyId, permissions, locked, response);
	}

	/// <summary>
	/// 大厅内用户状态变动类型
	/// </summary>
	[Flags]
	public enum ChatMemberStateChange : int
	{
		/// <summary>
		/// These are bit flags, so chatState can hold more than one; test bits instead of comparing
		/// for equality.
		/// </summary>
		Entered				= 0x0001,		// This user has joined or is joining the lobby.
		Left				= 0x0002,		// This user has left or is leaving the lobby.
		Disconnected		= 0x0004,		// User disconnected without leaving the lobby first.
		Kicked				= 0x0008,		// User was kicked.
		Banned				= 0x0010,		// User was kicked and banned.
	}

	[Signal]
	public delegate void LobbyChatUpdateEventHandler(long lobbyId, long changeId, long makingChangeId, int chatState);
	/// <summary>
	/// 当大厅内某个用户发生状态改变(进出加入, 包括自己)
	/// </summary>
	/// <param name="lobbyId">大厅的Steam ID</param>
	/// <param name="changeId">产生改变的用户Steam ID</param>
	/// <param name="makingChangeId">进行改变的用户Steam ID</param>
	/// <param name="chatState">参考枚举值ChatMemberStateChange, 包括用户离开, 进入, 被踢, 封号</param>
	private void OnLobbyChatUpdate(long lobbyId, long changeId, long makingChangeId, int chatState)
	{
		Log.Debug($"[Steam] Lobby chat update lobbyId: {lobbyId}, changeId: {changeId}, makingChangeId: {makingChangeId}, chatState: {chatState}");
		EmitSignalLobbyChatUpdate(lobbyId, changeId, makingChangeId, chatState);
	}

	[Signal]
	public delegate void LobbyInvitedEventHandler(long inviter, long lobbyId, long gameId);
	/// <summary>
	/// 当被某个玩家邀请加入大厅
	/// </summary>
	/// <param name="inviter">邀请者的Steam ID</param>
	/// <param name="lobbyId">大厅的Steam ID</param>
	/// <param name="gameId">游戏的Steam ID</param>
	private void OnLobbyInvited(long inviter, long lobbyId, long gameId)
	{
		Log.Debug($"[Steam] Lobby invited inviter: {inviter}, lobbyId: {lobbyId}, gameId: {gameId}");
		EmitSignalLobbyInvited(inviter, lobbyId, gameId);
	}

	[Signal]
	public delegate void LobbyJoinRequestedEventHandler(long lobbyId, long steamId);
	/// <summary>
	/// 当玩家尝试加入大厅时的一些事件
	/// </summary>
	/// <param name="lobbyId">大厅的Steam ID</param>
	/// <param name="steamId">申请者的Steam ID</param>
	private void OnJoinRequested(long lobbyId, long steamId)
	{
		Log.Debug($"[Steam] Lobby requested lobbyId: {lobbyId}, steamId: {steamId}");
		EmitSignalLobbyJoinRequested(lobbyId, steamId);
	}

	/// <summary>
	/// 响应Steam顶层网络中的通知处理
	/// </summary>
	/// <param name="steamUserId">申请者的Steam ID</param>
	private void OnNetworkMessageSessionRequest(long steamUserId)
	{
		// Every incoming session request is accepted whoever the sender is, with no lobby
		// membership check.
		steamApi.Call("acceptSessionWithUser", steamUserId);
	}

	[Signal]
	public delegate void LobbyDataUpdateEventHandler(bool success, long lobbyId, long memberId);

	private void OnLobbyDataUpdate(int success, long lobbyId, long memberId)
	{
		Log.Debug($"[Steam] OnLobbyDataUpdate success: {success}, lobbyId: {lobbyId}, memberId: {memberId}");
		// The raw int becomes a bool here, so any value above 0 counts as success, and 0 or below
		// counts as failure.
		EmitSignalLobbyDataUpdate(success > 0, lobbyId, memberId);
	}

	public enum LobbyType : int 
	{
		Private = 0, FriendsOnly = 1, Public = 2, Invisible = 3, PrivateUnique = 4
	}
	public enum ELobbyComparison : int
	{
		EqualToOrLessThan = -2,
		LessThan = -1,
		Equal = 0,
		GreaterThan = 1,
		EqualToOrGreaterThan = 2,
		NotEqual = 3
	}
	public enum LobbyJoinError : int
	{
		Success = 1,
		DoesntExist = 2,			// Lobby no longer exists
		NotAllowed = 3,				// You are not allowed to join this lobby
		Full = 4,					// Lobby is now full
		Error = 5,					// A miscellaneous error occurred
		Banned = 6,					// You are banned from this lobby
		Limited = 7,				// You cannot join due to having a limited account
		ClanDisabled = 8,			// This lobby is locked or disabled
		CommunityBan = 9,			// This lobby is community locked
		MemberBlockedYou = 10,		// A user in the lobby has blocked you from joining
		YouBlockedMember = 11,		// A user you have blocked is in the lobby
		RateLimitExceeded = 15,		// Too many join attempts in a very short period of time
	}
	/// <summary>
	/// 服务器房间的匹配距离
	/// </summary>
	public enum LobbyDistanceFilter : int 
	{
		Close = 0,			// only lobbies in the same immediate region will be returned
		Default = 1,		// only lobbies in the same region or nearby regions
		Far = 2,			// for games that don't have many latency requirements, will return lobbies about half-way around the globe
		Worldwide = 3,		// no filtering, will match lobbies as far as India to NY (not recommended, expect multiple seconds of latency between the clients)
	}

	/// <summary>
	/// 用户在线状态
	/// </summary>
	public enum PersonaState : int
	{
		Offline = 0,
		Online = 1,
		Busy = 2,
		Away = 3,
		Snooze = 4,
		LookingToTrade = 5,
		LookingToPlay = 6,
		Max = 7
	}

	/// <summary>
	/// 好友关系过滤标签
	/// </summary>
	[Flags]
	public enum SteamFriendFlags : int
	{
		None = 0,
		Blocked = 1,
		FriendshipRequested = 2,
		Immediate = 4,
		ClanMember = 8,
		OnGameServer = 16,
		RequestingFriendship = 128,
		RequestingInfo = 256,
		Ignored = 512,
		IgnoredFriend = 1024,
		ChatMember = 4096,
		/// <summary>
		/// 65535 sets every low 16 bit, so it covers all listed flags.
		/// </summary>
		All = 65535
	}

	public class SteamNetworkingMessage
	{
		public string payload;
		public long size;
		public long identity;
	}
	public class SteamFriendGamePlayed
	{
		public long gameId;
		public string ip;
		public int gamePort;
		public int queryPort;
		public long lobbyId;
	}

	[Flags]
	public enum SteamNetworkingSendFlag:int
	{
		/**
		* Send the message unreliably. Can be lost. Messages *can* be larger than a
		* single MTU (UDP packet), but there is no retransmission, so if any piece
		* of the message is lost, the entire message will be dropped.
		*
		* The sending API does have some knowledge about the underlying connection,
		* so if there is no NAT-traversal accomplished or no directly route, then when
		* you first start sending, the message might be dropped as the API will
		* still be trying to figure out the connection arrangements.
		*
		* Otherwise, if there is no network coverage to reach the endpoint at all,
		* then usually the message won't be dropped sending, but will be discarded
		* by the receiving system if they are not able to reach you.
		*
		* In general, unreliable messages are better for, e.g. voice chat data, or 
		* in-game data like player movement, where it does you no good to use a
		* message that gets delayed and then arrives out of order.
		*/
		Unreliable = 0,

		/**
		* Disable Nagle's algorithm.
		* UDP packets are not subject to Nagle's algorithm (it's an artifact
		* of TCP), so when unreliable is selected, this flag has no effect.
		*
		* Normally, Nagle's algorithm is used for the reliable channel, to improve
		* utilization of the underlying network. If you are streaming at low
		* bandwidth and are willing to accept much slower busy message
		* completion to save overhead, you can avoid them merging/interleaving
		* messages in-flight and waiting until the accumulated messages reach the MTU
		* to start transit.
		*/
		NoNagle = 1,

		/**
		* If the message cannot be sent very soon (because the connection is still
		* doing some initial handshaking, route negotiations, etc), then just drop it.
		* This is only applicable for unreliable messages. Using this flag on reliable
		* messages is invalid.
		*/
		NoDelay = 4,

		/**
		* Send the message reliably; it is retransmitted until it arrives, in order.
		*/
		Reliable = 8,

		/**
		* Automatically restart a broken session before sending.
		*/
		AutoRestartBrokenSession = 32
	}
	#endregion

	#region Steam 成就统计系统

	[Signal]
	public delegate void AvatarImageLoadedEventHandler(long steamId, long imageHandle, int width, int height);
	private void OnAvatarImageLoaded(long steamId, long imageHandle, int width, int height)
	{
		Log.Debug($"[Steam] OnAvatarImageLoaded steamId: {steamId}, imageHandle: {imageHandle}, width: {width}, height: {height}");
		EmitSignalAvatarImageLoaded(steamId, imageHandle, width, height);
	}

	[Signal]
	public delegate void AvatarLoadedEventHandler(long avatarId, int size, Godot.Collections.Array data);
	private void OnAvatarLoaded(long avatarId, int size, Godot.Collections.Array data)
	{
		Log.Debug($"[Steam] OnAvatarLoaded avatarId: {avatarId}, size: {size}");
		EmitSignalAvatarLoaded(avatarId, size, data);
	}

	/// <summary>
	/// 获取指定成就是否达成, 需要GetAchievenment来进行数据更新
	/// </summary>
	/// <param name="achievementName"></param>
	/// <returns></returns>
	public bool GetAchievenment(string achievementName)
	{
		var ret = steamApi.Call("getAchievement", achievementName);
		var dict = ret.AsGodotDictionary();
		// ret being false means the lookup itself failed, for example an unknown name, which is
		// logged; an existing but unachieved one returns false without a log.
		if (dict["ret"].AsBool())
		{
			if (dict["achieved"].AsBool())
			{
				return true;
			}
		}
		else
		{
			Log.Debug("[Steam] GetAchievenment CannotFind achievementName: " + achievementName + " ");
		}
		return false;
	}

	/// <summary>
	/// 完成指定成就, 某些成就可以手动完成
	/// </summary>
	/// <param name="achievementName"></param>
	/// <returns></returns>
	public bool SetAchievenment(string achievementName)
    {
		var success = steamApi.Call("setAchievement", achievementName).AsBool();
		if (success)
		{
			Log.Debug("[Steam] SetAchievenment achievementName: " + achievementName + " success");
			// Writing stats right after a successful change saves the achievement without the
			// caller having to call StoreStats.
			StoreStats();
		}
		else
		{
			Log.Debug("[Steam] SetAchievenment achievementName: " + achievementName + " fail");
		}
		return success;
	}

	/// <summary>
	/// 重置指定成就
	/// </summary>
	/// <param name="achievementName"></param>
	/// <returns></returns>
	public bool ClearAchievenment(string achievementName)
	{
		var success = steamApi.Call("clearAchievement", achievementName).AsBool();
		if (success)
		{
			Log.Debug("[Steam] ClearAchievenment achievementName: " + achievementName + " success");
			// Clearing is saved immediately too, so a reset sticks without a later StoreStats.
			StoreStats();
		}
		else
		{
			Log.Debug("[Steam] ClearAchievenment achievementName: " + achievementName + " fail");
		}
		return success;
	}
	
	/// <summary>
	/// 获取指定统计数据
	/// </summary>
	/// <param name="statName"></param>
	/// <returns></returns>
	public int GetStatInt(string statName)
    {
		var ret = steamApi.Call("getStatInt", statName);
		return ret.AsInt32();
	}
	
	/// <summary>
	/// 设置指定的统计数据, 需要使用storestats来存储数据
	/// </summary>
	/// <param name="statName"></param>
	/// <returns></returns>
	public bool SetStatInt(string statName, int value)
    {
		// Before init this returns false without calling Steam; the value is only staged and still
		// needs StoreStats to be saved.
		if (!inited)
		{
			return false;
		}
		var success = steamApi.Call("setStatInt", statName, value).AsBool();
		if (success)
		{
			Log.Debug($"[Steam] SetStatInt statName: {statName} value: {value} success");
		}
		else
		{
			Log.Debug("[Steam] SetStatInt statName: " + statName + " fail");
		}
		return success;
    }
	
	/// <summary>
	/// 存储统计数据
	/// </summary>
	/// <returns></returns>
	public bool StoreStats()
	{
		var success = steamApi.Call("storeStats").AsBool();
		if (success)
		{
			Log.Debug($"[Steam] StoreStats success");
		}
		else
		{
			Log.Debug($"[Steam] StoreStats fail");
		}
		return success;
	}

	#endregion
	#region Steam DLC
	/// <summary>
	/// 安装并且解锁DLC
	/// </summary>
	public void InstallDLC()
	{
		int dlcId = SteamDlcAppId;
		steamApi.Call("installDLC", dlcId);
	}
	/// <summary>
	/// 截止到读取Steam返回消息的时候，游戏是否已安装并解锁DLC
	/// </summary>
	/// <returns></returns>
	public bool CheckDLCIsUnlock()
	{
		int dlcId = SteamDlcAppId;
		var ret = steamApi.Call("isDLCInstalled", dlcId);
		var success = ret.AsBool();
		if (success)
		{
			// Checking installation also grants the reward as a side effect, so each successful
			// check calls CheckToGetDLCReward again.
			SaveSystem.Instance.CheckToGetDLCReward();
			Log.Debug($"[Steam] isDLCInstalled success");
		}
		else
		{
			Log.Debug($"[Steam] isDLCInstalled fail");
		}
		return success;
	}
	public bool CheckIsSubscribedApp()
	{
		int dlcId = SteamDlcAppId;
		// Uses the same add-on id as the install check; owning it is enough to trigger the reward
		// even if it is not installed.
		var ret = steamApi.Call("isSubscribedApp", dlcId);
		var success = ret.AsBool();
		if (success)
		{
			SaveSystem.Instance.CheckToGetDLCReward();
			Log.Debug($"[Steam] isSubscribedApp success");
		}
		else
		{
			Log.Debug($"[Steam] isSubscribedApp fail");
		}
		return success;
	}
	private void OnDLCInstalled(int dlcId)
	{
		Log.Debug($"[Steam] OnDLCInstalled {dlcId}");
		// Installs of any other add-on id are logged but ignored.
		if (dlcId == SteamDlcAppId)
		{
			SaveSystem.Instance.CheckToGetDLCReward();
		}
	}
	#endregion
}

/*
 * Connects the game to Steam lobbies and routes lobby events to a per-lobby gameplay object.
 * Create and join commands choose a Marriage or Visit gameplay from the lobby's "gameplayType"
 * value, and Steam callbacks arriving later go to whichever object is current. The `gameplay`
 * field is the shared state: the create command sets it before Steam reports the new lobby, a
 * successful join replaces it, and leaving disposes and clears it. Each frame, incoming messages
 * on channel 0 are passed to that object. A launch argument or a Steam join request can start a
 * join, but only for an adult player.
 */
using System;
using Godot;
using Godot.NativeInterop;
using System.Diagnostics;
using SELVILOR.UI;
using SELVILOR.Misc;
using SELVILOR.Multiplayer;
using System.Collections.Generic;


namespace SELVILOR.Core
{
	public partial class LobbySystem : Node
	{
		/// <summary>
		/// Singleton reference, assigned in _Ready; other code reaches this node through it.
		/// </summary>
		public static LobbySystem Instance;
		public MultiplayerGameplay gameplay = null;

		private VisitLobby _visitLobby = null;
		/// <summary>
		/// Lazily built: on first access the visit_lobby scene is instantiated and added under the
		/// tree root, and later reads return the same node.
		/// </summary>
		public VisitLobby visitLobby {
			get {
				if (_visitLobby == null) {
					var visitLobbyScene = GD.Load<PackedScene>("res://scenes/visit_lobby.tscn");
					_visitLobby = visitLobbyScene.Instantiate<VisitLobby>();
					GetTree().Root.AddChild(_visitLobby);
				}
				return _visitLobby;
			}
		}
		/// <summary>
		/// The lobby data stores a member's name as text. A value that fails to parse leaves the
		/// default, Marriage, which is also the switch default below.
		/// </summary>
		public enum LobbyGameplayType {
			Marriage,
			Visit
		}

		/// <summary>
		/// Held from DoCreateLobby until OnLobbyCreated, which writes them into the new lobby's
		/// data.
		/// </summary>
		private string creatingLobbyTitle;
		private LobbyGameplayType creatingLobbyGameplayType;
		
		#region Godot Functions
		public override void _Ready()
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			base._Ready();
			// Set here rather than in the constructor, so Instance is null until the node enters
			// the tree.
			Instance = this;

			// The pet the check reads is loaded with the world, after the autoloads are ready.
			GlobalSignals.Instance.GameLoaded += CheckCommandLine;

			SteamManager.Instance.LobbyJoined += this.OnLobbyJoined;
			SteamManager.Instance.LobbyCreated += this.OnLobbyCreated;
			SteamManager.Instance.LobbyChatUpdate += this.OnLobbyChatUpdate;
			SteamManager.Instance.LobbyJoinRequested += this.OnLobbyJoinRequested;
			SteamManager.Instance.LobbyDataUpdate += this.OnLobbyDataUpdate;

			stopwatch.Stop();
			Log.Debug($"[LobbySystem] ready time: {stopwatch.ElapsedMilliseconds} ms");
		}

		/// <summary>
		/// Looks for "+connect_lobby &lt;id&gt;" among the launch arguments. If the player is
		/// adult, it joins that lobby with the gameplay type read from the lobby's data.
		/// </summary>
		private void CheckCommandLine() {
			
			var cmdArgs = OS.GetCmdlineArgs();
			GD.Print("LobbySystem.CheckCommandLine cmdArgs: " + cmdArgs.ToDetailString());

			if (cmdArgs.Length == 0) {
				return;
			}
			
			for (int i = 0; i < cmdArgs.Length; i++) {
				if (cmdArgs[i] == "+connect_lobby") {
					if (long.TryParse(cmdArgs[i + 1], out var inviteLobbyId))
					{
						GD.Print($"LobbySystem.CheckCommandLine found invite. lobbyId: {inviteLobbyId}");
						// 아직 어ㄱ니면 그냥 리턴해버리기
						if (Player.Instance.CurPhase != Player.PlayerPhase.Adult) {
							GD.Print($"LobbySystem.CheckCommandLine eggo is not adult");
							return;
						}
						SteamManager.Instance.RequestLobbyData(inviteLobbyId);
						string gameplayTypeStr = SteamManager.Instance.GetLobbyData(inviteLobbyId, "gameplayType");

						// Case-insensitive, so "visit" also gives Visit. If the data is not yet
						// available, the type stays Marriage.
						Enum.TryParse(gameplayTypeStr, true, out LobbyGameplayType inviteGameplayType);

						DoJoinLobby(inviteLobbyId, inviteGameplayType);
					}
				}
			}
		}

		/// <summary>
		/// Unsubscribes every handler added in _Ready, so the singletons do not keep calling into a
		/// freed node.
		/// </summary>
		public override void _ExitTree()
		{
			base._ExitTree();
			SteamManager.Instance.LobbyJoined -= this.OnLobbyJoined;
			SteamManager.Instance.LobbyCreated -= this.OnLobbyCreated;
			SteamManager.Instance.LobbyChatUpdate -= this.OnLobbyChatUpdate;
			SteamManager.Instance.LobbyJoinRequested -= this.OnLobbyJoinRequested;
			SteamManager.Instance.LobbyDataUpdate -= this.OnLobbyDataUpdate;
			GlobalSignals.Instance.GameLoaded -= CheckCommandLine;
		}

		public override void _Process(double delta)
		{
			base._Process(delta);
			ReceiveMessages();
		}

		private void ReceiveMessages()
        {
			var channel = 0;
			var messages = SteamManager.Instance.ReceiveMessagesOnChannel(channel, 10);
			foreach (var message in messages)
			{
				// gameplay is null until a lobby is created or joined, so a message that arrives
				// first is dropped.
				gameplay?.OnReceiveMessage(message);
			}
		}

		#endregion 

		#region Steam Networking Signal Functions
		/// <summary>
		/// A response other than 1 counts as failure and is reported through LobbyJoinError. On
		/// success, a fresh gameplay object for the lobby's type replaces any object DoJoinLobby
		/// made, and the callback is forwarded to it.
		/// </summary>
		private void OnLobbyJoined(long lobbyId, int permissions, bool locked, int response)
		{
			if (response != 1)
			{
				Log.Error($"[LobbySystem] OnLobbyJoined failed to join lobby. response: {response}");
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyJoinError, response);
				return;
			}
			string gameplayTypeStr = SteamManager.Instance.GetLobbyData(lobbyId, "gameplayType");
			Enum.TryParse(gameplayTypeStr, true, out LobbyGameplayType gameplayType);
			// 방 게임 플레이 타입에 따라 같은 방에 접속했다가 다른 게임에 접속했을 때 오류가 발생할 수 있음.
			// (가끔씩 다른 게임의 stun 메세지가 오는 현상이 관측됨.)
			// 어차피 비정상적인 케이스이니 로그를 남기기는 하되 문제 생기지 않도록 다른 처리는 하지 않겠습니다.
			Log.Debug($"[LobbySystem] OnLobbyJoined gameplayTypeStr: {gameplayTypeStr}");
			switch (gameplayType) {
				case LobbyGameplayType.Marriage:
				default:
					gameplay = new MultiPlayerGameplayMarriageLobby();
					break;
				case LobbyGameplayType.Visit:
					gameplay = new MultiPlayerGameplayVisitLobby();
					break;

			}
			gameplay.OnLobbyJoined(lobbyId, permissions, locked, response);
		}

		/// <summary>
		/// Relies on DoCreateLobby having set the title, type and gameplay object before it asked
		/// Steam to create the lobby.
		/// </summary>
		private void OnLobbyCreated(int connect, long lobbyId)
		{
			var eggoSkin = Player.Instance.AdultSkin.ToString();
			SteamManager.Instance.SetLobbyData(lobbyId, "title", creatingLobbyTitle);
			SteamManager.Instance.SetLobbyData(lobbyId, "gameplayType", creatingLobbyGameplayType.ToString());
			SteamManager.Instance.SetLobbyData(lobbyId, "eggoSkin", eggoSkin);
			Log.Debug($"[LobbySystem] OnLobbyCreated connect: {connect} lobbyId: {lobbyId} title: {creatingLobbyTitle} gameplayType: {creatingLobbyGameplayType.ToString()} eggoSkin: {eggoSkin}");
			gameplay.OnLobbyCreated(connect, lobbyId);
		}

		private void OnLobbyChatUpdate(long lobbyId, long changeId, long makingChangeId, int chatState) {
			gameplay.OnLobbyChatUpdate(lobbyId, changeId, makingChangeId, chatState);
		}

		#endregion

		#region Lobby Commands
		/// <summary>
		/// Leaves the lobby whose id is currently recorded, then disposes the gameplay object so
		/// later messages are dropped.
		/// </summary>
		public void DoLeaveLobby()
		{
			SteamManager.Instance.LeaveLobby(SteamManager.Instance.currentJoinedLobbyId);
			if (gameplay != null) {
				gameplay.Dispose();
				gameplay = null;
			}
		}

		/// <summary>
		/// The title and type are stored, and the gameplay object is built, before CreateLobby is
		/// called, because OnLobbyCreated reads all three.
		/// </summary>
		public void DoCreateLobby(string lobbyName, SteamManager.LobbyType lobbyType, int maxMembers, LobbyGameplayType lobbyGameplayType)
		{
			Log.Debug($"[LobbySystem] DoCreateLobby lobbyName: {lobbyName} lobbyType: {lobbyType} maxMembers: {maxMembers} lobbyGameplayType: {lobbyGameplayType}");
			if (SteamManager.Instance.currentJoinedLobbyId != 0)
			{
				SteamManager.Instance.LeaveLobby(SteamManager.Instance.currentJoinedLobbyId);
			}
			
			creatingLobbyTitle = lobbyName;
			creatingLobbyGameplayType = lobbyGameplayType;
			switch (lobbyGameplayType) {
				case LobbyGameplayType.Marriage:
				default:
					gameplay = new MultiPlayerGameplayMarriageLobby();
					break;
				case LobbyGameplayType.Visit:
					gameplay = new MultiPlayerGameplayVisitLobby();
					break;
			}
			SteamManager.Instance.CreateLobby(lobbyType, maxMembers);
		}

		public void DoJoinLobby(long lobbyId, LobbyGameplayType gameplayType)
		{
			Log.Debug($"[LobbySystem] DoJoinLobby lobbyId: {lobbyId} lobbyType: {gameplayType}");
			// Only the switch depends on this condition. A gameplay object that already exists for
			// the same lobby is kept.
			if (SteamManager.Instance.currentJoinedLobbyId != lobbyId || gameplay == null)
			switch (gameplayType) {
				case LobbyGameplayType.Marriage:
				default:
					gameplay = new MultiPlayerGameplayMarriageLobby();
					break;
				case LobbyGameplayType.Visit:
					gameplay = new MultiPlayerGameplayVisitLobby();
					break;
			}
			// Already in this lobby: no Steam join is made, and only the lobby UI is shown. If it
			// is hidden, LobbyEntered is emitted and the online lobby is loaded; if it is visible
			// but not online, the online lobby is loaded.
			if (SteamManager.Instance.currentJoinedLobbyId == lobbyId)
			{
				if (!Lobby.Instance.Visible) {
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyEntered);
					Lobby.Instance.LoadOnlineLobby();
				} else {
					if (!Lobby.Instance.onlineLobby) {
						Lobby.Instance.LoadOnlineLobby();
					}
				}
			}
			else
				SteamManager.Instance.JoinLobby(lobbyId);
		}

		public void DoJoinOfflineNPCLobby() {
			HUD.Instance.Close("lobby_list_window");
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyEntered);
			Lobby.Instance.LoadOfflineLobby();
		}

		#endregion
		
		#region Lobby Receive Signal Functions
		/// <summary>
		/// Ignored unless the player is adult. Unlike the launch-argument path, this parse is
		/// case-sensitive.
		/// </summary>
		private void OnLobbyJoinRequested(long lobbyId, long steamId)
		{
			Log.Debug($"[LobbySystem.OnLobbyJoinRequested] lobbyId: {lobbyId} steamId: {steamId}");
			if (Player.Instance.CurPhase != Player.PlayerPhase.Adult)
			{
				return;
			}
			SteamManager.Instance.RequestLobbyData(lobbyId);
			string gameplayTypeStr = SteamManager.Instance.GetLobbyData(lobbyId, "gameplayType");
			Enum.TryParse(gameplayTypeStr, out LobbyGameplayType gameplayType);
			Log.Debug($"[LobbySystem.OnLobbyJoinRequested] gameplayTypeStr: {gameplayTypeStr} gameplayType: {gameplayType}");
			DoJoinLobby(lobbyId, gameplayType);
		}

		private void OnLobbyInvited(long inviter, long lobbyId, long gameId)
		{

		}
		#endregion

		#region Member Functions
		/// <summary>
		/// ChangeCloth, SayEmoji and SendPlayerInput forward to the current gameplay object, so
		/// each needs a lobby to have been created or joined first.
		/// </summary>
		public void ChangeCloth(GameItem item)
		{
			gameplay.ChangeCloth(item);
		}

		public void SayEmoji(string emojiName)
		{
			gameplay.SayEmoji(emojiName);
		}

		public void SendPlayerInput()
		{
			gameplay.SendPlayerInput();
		}

		public string RandomIntroduction()
        {
			return "";
        }

		public void OnLobbyDataUpdate(bool success, long lobbyId, long memberId) {
			GD.Print($"OnLobbyDataUpdate success: {success}, lobbyId: {lobbyId}, memberId: {memberId}");
		}

		/// <summary>
		/// Reports only whether the lobby UI is visible, not whether a Steam lobby is joined.
		/// </summary>
		public bool CheckLobbyIsOpen()
		{
			return Lobby.Instance.Visible;
		}

		/// <summary>
		/// Builds the offline visitor list: the current save first, then other adult saves in save
		/// order. For example, with otherEggoNum 2 and saves [current, adult B, child C, adult D,
		/// adult E], the result is [current, B, D].
		/// </summary>
		public List<SaveSystem.SaveJsonFile> GetOfflineVisitEggoList(int otherEggoNum = 0) {
			// 오프라인에도 최대 n명 제한은 한다.
			List<SaveSystem.SaveJsonFile> visitList = new List<SaveSystem.SaveJsonFile>();
			var curSaveIdx = SaveSystem.Instance.CurProfile.RecentSaveIdx;
			var saveList = SaveSystem.Instance.SaveList;
			// npc는 항상 넣음
			visitList.Add(saveList[curSaveIdx]);
			int curOtherEggoNum = 0;
			
			for (int i = 0; i < saveList.Count; i++) {
				var saveFile = saveList[i];
				if (curSaveIdx != i && saveFile.CurrentPhase == (int)Player.PlayerPhase.Adult) {
					visitList.Add(saveFile);
					curOtherEggoNum++;
				}
				// Checked after each index, so the scan stops as soon as the requested number of
				// other saves is reached.
				if (curOtherEggoNum >= otherEggoNum) {
					break;
				}
			}
			return visitList;
		}
		#endregion
	}
}

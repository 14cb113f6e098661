using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SELVILOR.Misc;
using SELVILOR.UI;

namespace SELVILOR.Core;

public partial class Main : Node
{
	private const uint ReleaseAppId = 0;

#if RELEASE
	private const uint AppId = ReleaseAppId;
#else
	private const uint AppId = 0;
#endif

	private Dictionary<ClickAreaChangeType, int> _clickAreaStates;
	private List<Vector2> _clickAreaPointList;

	public World World;
	private Node2D _nodeLobby;
	private Note _nodeNote;
	private Node2D _nodeBossKey;

	[Export]
	public Path2D Path;
	[Export]
	public Polygon2D ClickArea;
	[Export]
	private Marker2D outsideMarker;

	private Cursor cursor;

	private bool _lastWorldVisible = true;
	private bool _lastLobbyVisible = false;

	public override void _Ready()
	{
		Stopwatch timer = new();
		timer.Start();

		HUD.Instance.Open("loading_window");

		LoadCursor();
		SetupCursor();

		GD.Print($"Main.Ready version: {ProjectSettings.GetSetting("application/config/version")}");
		GD.Print($"Main.Ready current rendering method: {RenderingServer.GetCurrentRenderingMethod()}, driver: {RenderingServer.GetCurrentRenderingDriverName()}");
		GD.Print($"Main.Ready locale: {OS.GetLocale()} localeLanguage: {OS.GetLocaleLanguage()}");
		GD.Print($"Main.Ready IsEditorHint: {Engine.IsEditorHint()}");

		AsyncLoad();
		AsyncLoadLobby();

		_nodeNote = GetNode<Note>("Note");
		_nodeBossKey = GetNode<Node2D>("BossKey");

		HUD.Instance.ViewOpened += OnViewOpened;
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ClickAreaChanged, Callable.From<ClickAreaChangeType, int>(OnClickAreaChanged));
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.LobbyEntered, Callable.From(OnLobbyEntered));
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.LobbyExited, Callable.From(OnLobbyExited));
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.GameShowOrHide, Callable.From<bool>(OnGameShowOrHide));
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ShowOrHideWorld, Callable.From<bool>(ShowOrHideWorld));
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.VisitLobbyEntered, Callable.From(OnVisitLobbyEntered));
		GlobalSignals.Instance.Connect(GlobalSignals.SignalName.VisitLobbyExited, Callable.From(OnVisitLobbyExited));

		InitMainWindow();

		// 设置音量
		SoundSystem.Instance.SetVolume("Master", SaveSystem.Instance.CurProfile.MainVolume);
		SoundSystem.Instance.SetVolume("BGM", SaveSystem.Instance.CurProfile.MusicVolume);
		SoundSystem.Instance.SetVolume("SFX", SaveSystem.Instance.CurProfile.SfxVolume);
		SoundSystem.Instance.SetVolume("ENV", SaveSystem.Instance.CurProfile.EnvVolume);
		GetTree().Root.AlwaysOnTop = SaveSystem.Instance.CurProfile.AlwaysOnTop;

		InitSteam();

		RedPointSystem.Instance.LoadSave();
		SaveSystem.Instance.CheckNewGeneUnlock(SaveSystem.Instance.CurSave.Gene);

		timer.Stop();
		Log.Debug($"[Main] ready time: {timer.ElapsedMilliseconds} ms");
	}

	private async Task AsyncLoadLobby()
	{
		Stopwatch timer = new();
		timer.Start();

		var (packed, error) = await AsyncUtils.AsyncLoadResource<PackedScene>(this, "res://ui/lobby.tscn");
		if (error != Error.Ok)
		{
			Log.Error($"[Main] Failed to load lobby, error: {error}");
			return;
		}
		_nodeLobby = packed.Instantiate<Node2D>();
		_nodeLobby.Position = new Vector2(191, 643);
		_nodeLobby.Visible = false;
		AddChild(_nodeLobby);

		timer.Stop();
		Log.Debug($"[Main] Loaded lobby in: {timer.ElapsedMilliseconds} ms");
	}

	private async Task AsyncLoadWorld()
	{
		Stopwatch timer = new();
		timer.Start();

		var (packed, error) = await AsyncUtils.AsyncLoadResource<PackedScene>(this, "res://scenes/world.tscn");
		if (error != Error.Ok)
		{
			Log.Error($"[Main] Failed to load world, error: {error}");
			return;
		}
		World = packed.Instantiate<World>();
		World.Position = new Vector2(464, 680);
		AddChild(World);

		timer.Stop();
		Log.Debug($"[Main] Loaded world in: {timer.ElapsedMilliseconds} ms");
	}

	private async void AsyncLoad()
	{
		await AsyncLoadWorld();

		if (!GuideSystem.Instance.IsInOpeningStep())
		{
			HUD.Instance.Open("main_menu");
		}
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.GameLoaded);

		if (HUD.Instance.IsOpen("loading_window"))
		{
			HUD.Instance.Close("loading_window");
		}
	}

	private void LoadCursor()
	{
		PackedScene cursorScene = ResourceLoader.Load<PackedScene>("res://scenes/cursor.tscn");
		cursor = cursorScene.Instantiate<Cursor>();
		AddChild(cursor);

		GetTree().Root.MouseEntered += OnMainWindowMouseEntered;
		GetTree().Root.MouseExited += OnMainWindowMouseExited;

		Input.MouseMode = Input.MouseModeEnum.Visible;
	}

	private void SetupCursor()
	{
	}


	private void OnViewOpened(Node newView)
	{
		if (newView is SettingsWindow view)
		{
			view.WindowSizeChanged += OnWindowSizeChanged;
		}
	}

	private void InitSteam()
	{
		bool steam = SteamManager.Instance.InitSteam(AppId);
		Log.Debug($"[Main] InitSteam result: {steam}");
		if (!steam)
		{
			Log.Error("[Main] InitSteam failed");
		}
		else
		{
			long mySteamId = SteamManager.Instance.GetSteamID();
			GD.Print($"mySteamId: {mySteamId}");
			AchievementSystem.Instance.InitData();
		}
	}

	/// <summary>
	/// 将窗口放在 屏幕最右下角<br />
	/// 但是因为windowSize会导致比屏幕UsableRect位置大，所以要从UsableRect最右下角的点向左上移动 windowSize 以确保看到整个窗口 <br />
	/// </summary>
	private void InitMainWindow()
	{
		SetWindowSize(SaveSystem.Instance.WindowSizes[(int)SaveSystem.Instance.CurProfile.WindowSize]);

		// 屏幕尺寸有变化（或者判断目前窗口位置不在任何一个屏幕内, 改为在任务栏上方靠右放置
		if (SaveSystem.Instance.CurProfile.UserScreenSize != DisplayServer.ScreenGetSize()
			|| !CheckIsInsideScreen())
		{
			DisplayServer.WindowSetPosition(DisplayServer.ScreenGetPosition() + new Vector2I(DisplayServer.ScreenGetSize().X, DisplayServer.ScreenGetUsableRect().Size.Y) - DisplayServer.WindowGetSize());
			GD.Print($"screen position is: {DisplayServer.ScreenGetPosition()}, screen size is: {DisplayServer.ScreenGetSize()}, screen usableRect is: {DisplayServer.ScreenGetUsableRect().Size}, window size: {DisplayServer.WindowGetSize()}");
			SaveSystem.Instance.CurProfile.UserScreenSize = DisplayServer.ScreenGetSize();
			SaveSystem.Instance.CurProfile.WindowPosition = DisplayServer.WindowGetPosition();
			SaveSystem.Instance.SaveCurSave();
		}
		else
		{
			DisplayServer.WindowSetPosition(SaveSystem.Instance.CurProfile.WindowPosition);
		}
		InitClickArea();
	}

	private void OnWindowSizeChanged(SaveSystem.WindowSizeType windowSize)
	{
		Window window = GetWindow();
		Vector2I oldSize = window.GetSize();
		Vector2I newSize = SaveSystem.Instance.WindowSizes[(int)windowSize];
		if (newSize == oldSize)
		{
			return;
		}
		// 设置窗口大小视为 拉动左下角改变窗口大小，反向拉动的话，会右上侧也会变成一样长度
		SetWindowSize(newSize);
		window.Position += oldSize - newSize;
		SaveSystem.Instance.CurProfile.WindowPosition = DisplayServer.WindowGetPosition();
		SaveSystem.Instance.SaveCurSave();
	}

	/// <summary>
	/// 设置窗口大小 => 随之修改穿透区域
	/// </summary>
	/// <param name="newSize">大杯 宝杯</param>
	private void SetWindowSize(Vector2I newSize)
	{
		DisplayServer.WindowSetSize(newSize);
		SetPassThrough();
	}

	/// <summary>
	/// 设置窗口穿透区域
	/// </summary>
	private void SetPassThrough()
	{
		var points = ClickArea.Polygon;
		for (int i = 0; i < points.Length; i++)
		{
			// 倍率确定
			points[i] *= (Vector2)SaveSystem.Instance.WindowSizes[(int)SaveSystem.Instance.CurProfile.WindowSize] / (Vector2)SaveSystem.Instance.WindowSizes[0];
		}
		DisplayServer.WindowSetMousePassthrough(points);
	}

	public enum ClickAreaChangeType
	{
		ChestHeight,
		ChestOpenedToggle,
		LobbyToggle,
		DroneLightToggle,
		PickOrThrowToggle,
		PlayerInfoToggle,
		GuideQuestToggle,
		WildEventToggle,
	}
	private void OnClickAreaChanged(ClickAreaChangeType changeType, int data)
	{
		_clickAreaStates[changeType] = data;
		SetClickArea();
	}

	private void InitClickArea()
	{
		_clickAreaPointList = new();
		foreach (var point in ClickArea.Polygon)
		{
			_clickAreaPointList.Add(point);
		}

		_clickAreaStates = new()
		{
			{ ClickAreaChangeType.ChestHeight, 530},
			{ ClickAreaChangeType.ChestOpenedToggle, 0},
			{ ClickAreaChangeType.LobbyToggle, 0},
			{ ClickAreaChangeType.DroneLightToggle, 0},
			{ ClickAreaChangeType.PickOrThrowToggle, 0},
			{ ClickAreaChangeType.PlayerInfoToggle, 0},
			{ ClickAreaChangeType.GuideQuestToggle, 0},
			{ ClickAreaChangeType.WildEventToggle, 0},
		};
		SetClickArea();
	}

	private void SetClickArea()
	{
		var points = ClickArea.Polygon;

		// 设置纵向高度
		int chestY = _clickAreaStates[ClickAreaChangeType.ChestHeight] - 124;   // 用于判断宝箱高度
		bool droneLightToggle = _clickAreaStates[ClickAreaChangeType.DroneLightToggle] == 1;
		bool lobbyToggle = _clickAreaStates[ClickAreaChangeType.LobbyToggle] == 1;
		bool chestOpenedToggle = _clickAreaStates[ClickAreaChangeType.ChestOpenedToggle] == 1;
		bool pickOrThrowToggle = _clickAreaStates[ClickAreaChangeType.PickOrThrowToggle] == 1;
		bool playerInfoToggle = _clickAreaStates[ClickAreaChangeType.PlayerInfoToggle] == 1;
		int questToggle = _clickAreaStates[ClickAreaChangeType.GuideQuestToggle];
		bool wildEventToggle = _clickAreaStates[ClickAreaChangeType.WildEventToggle] == 1;
		float topY = (droneLightToggle || questToggle == 1) || pickOrThrowToggle || playerInfoToggle ? _clickAreaPointList[1].Y : _clickAreaPointList[0].Y;
		float chestHeightY = Mathf.Max(0, chestY);
		if (pickOrThrowToggle) chestHeightY = Mathf.Min(chestHeightY, topY);

		points[0] = new Vector2(lobbyToggle & playerInfoToggle ? _clickAreaPointList[7].X : _clickAreaPointList[6].X, lobbyToggle & playerInfoToggle ? _clickAreaPointList[7].Y : _clickAreaPointList[0].Y);
		points[1] = new Vector2(
			questToggle == 2 ? _clickAreaPointList[7].X : ((droneLightToggle || questToggle == 1) || chestOpenedToggle || playerInfoToggle ? _clickAreaPointList[0].X : (pickOrThrowToggle ? _clickAreaPointList[1].X : _clickAreaPointList[2].X)),
			questToggle == 2 ? _clickAreaPointList[3].Y : (chestOpenedToggle ? Mathf.Min(chestHeightY, topY) : topY)
		);
		points[2] = new Vector2(_clickAreaPointList[2].X, questToggle == 2 ? _clickAreaPointList[3].Y : (chestOpenedToggle ? Mathf.Min(chestHeightY, _clickAreaPointList[2].Y) : _clickAreaPointList[2].Y));
		points[3] = new Vector2(_clickAreaPointList[3].X, chestHeightY);
		points[4] = new Vector2(1200, chestHeightY);
		points[6] = new Vector2((lobbyToggle | wildEventToggle) ? _clickAreaPointList[7].X : _clickAreaPointList[6].X, _clickAreaPointList[6].Y);
		points[7] = new Vector2((lobbyToggle | wildEventToggle) ? _clickAreaPointList[7].X : _clickAreaPointList[6].X, _clickAreaPointList[7].Y);

		ClickArea.SetPolygon(points);
		SetPassThrough();
	}

	private void OnLobbyEntered()
	{
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)ClickAreaChangeType.LobbyToggle, 1);
		World.Pause(true);
		World.Visible = false;
		Lobby.Instance.Visible = true;
		SoundSystem.Instance.PlaySound("ui/UI_Shop_Show.wav");
		SoundSystem.Instance.PlaySound("player/Act_Eggo_Enter_Lobby.wav", 6f);
	}

	private void OnLobbyExited()
	{
		World.Pause(false);
		World.Visible = true;
		HUD.Instance.Open("main_menu");
		Lobby.Instance.Visible = false;
	}

	private void OnVisitLobbyEntered()
	{
		// 有可能下次打开的时候还是处于访问中的状态，所以这里先瞬切一下鼠标穿透范围
		var points = new Vector2[]{
			new(0, 0),
			new(0, 1),
			new(1, 1),
		};
		DisplayServer.WindowSetMousePassthrough(points);
	}

	private void OnVisitLobbyExited()
	{
		SetClickArea();
	}

	private void ShowOrHideWorld(bool visible)
	{
		World.Pause(visible == false);
		World.Visible = visible;
	}

	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest)
		{
			SaveSystem.Instance.SaveCurSave();
		}
	}

	private void OnGameShowOrHide(bool isShow)
	{
		HUD.BossKeyType bossKeyType = SaveSystem.Instance.CurProfile.BossKeyType;
		switch (bossKeyType)
		{
			case HUD.BossKeyType.Note:
				_nodeNote.Visible = !isShow;
				if (!isShow)
				{
					_nodeNote.UpdateView();
				}
				break;
			case HUD.BossKeyType.Button:
				_nodeBossKey.Visible = !isShow;
				_nodeBossKey.GlobalPosition = World.BossKey.GlobalPosition;
				break;
			default:
				break;
		}
		// 恢复就要记忆中的状态
		if (isShow)
		{
			World.Visible = _lastWorldVisible;
			_nodeLobby.Visible = _lastLobbyVisible;
		}
		// 隐藏需要记忆当前的状态
		else
		{
			_lastWorldVisible = World.Visible;
			_lastLobbyVisible = _nodeLobby.Visible;
			World.Visible = false;
			_nodeLobby.Visible = false;
		}
	}

	/// <summary>
	/// 检测上次记录的位置是否在任何一个屏幕范围内
	/// </summary>
	private bool CheckIsInsideScreen()
	{
		Vector2 originPos = SaveSystem.Instance.CurProfile.WindowPosition + outsideMarker.GlobalPosition;
		var screenCount = DisplayServer.GetScreenCount();
		for (int i = 0; i < screenCount; i++)
		{
			var position = DisplayServer.ScreenGetPosition(i);
			var size = DisplayServer.ScreenGetUsableRect(i).Size;

			if (position.X < originPos.X && originPos.X < position.X + size.X
				&& position.Y < originPos.Y && originPos.Y < position.Y + size.Y)
			{
				return true;
			}
		}
		// 没有屏幕包含这个点
		return false;
	}

	public static uint GetCurAppId()
	{
		return AppId;
	}

	public static bool CheckIsRelease()
	{
		return GetCurAppId() == ReleaseAppId;
	}

	private void OnMainWindowMouseEntered()
	{
		cursor?.Show();
	}

	private void OnMainWindowMouseExited()
	{
		cursor?.Hide();
	}
}

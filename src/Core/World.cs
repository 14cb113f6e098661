/*
 * Ties the home rooms, the wild map and the shared HUD buttons to one Player. `_Ready` wires
 * player queries, wild-controller events, save reloads and global signals to handlers here.
 * `_isInWild`, `_curRoom` and `_wildMapIndex` are the shared state they all read. A room change
 * goes through `ShiftRoom`: the player enters the Shift state, `HomeController` animates, and
 * `OnPostRoomShifted` applies the final state. A trip between home and wild runs in order:
 * `CloseBackground`, then `CoTeleport` flips `_isInWild`, `SetWorld` rebuilds visibility and
 * audio, `OpenBackground` plays, and last `StartWorld` starts the new side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.UI;
using SELVILOR.World;

namespace SELVILOR.Core;

public partial class World : Node2D
{
    /// <summary>
    /// Numeric values matter because `OnShiftRoomByFurnitureChanged` casts a raw int to this enum.
    /// The left-to-right screen order is a separate thing, given by `GetRoomIdx`.
    /// </summary>
    public enum HomeState
    {
        LivingRoom = 0,
        Bedroom = 1,
        Bathroom = 2,
        GuestRoom = 3,
    }

    /// <summary>
    /// Each value maps to one exported marker node in `OnPlayerPivotQueried`. A new value needs a
    /// matching switch arm there, or the query throws `ArgumentOutOfRangeException`.
    /// </summary>
    public enum PlayerPivotEnum
    {
        Sleep = 0,
        YouthSleep = 1,
        BabySleep = 2,
        Poo = 3,
        Toy = 4,
        DragLeftTop = 5,
        DragRightBottom = 6,
        WalkLeftTop = 7,
        WalkRightBottom = 8,
        YouthBallToyLeft = 9,
        YouthBallToyRight = 10,
    }

    public HomeState CurRoom => _curRoom;

    [Export] private PackedScene _poo;
    [Export] private Toilet _toilet;
    [Export] private ToyGiftBox _toyGiftBox;
    [Export] private Label _moneyLabel;

    /// <summary>
    /// Set only through `Pause`. While true, `_Process` skips the guest-visit check and the faint
    /// check.
    /// </summary>
    private bool _paused = false;

    private Player _player;
    /// <summary>
    /// The player's position as placed in the scene, captured once in `_Ready`. It is the base
    /// point that `SetWorld` and the trip setup use to reposition the player.
    /// </summary>
    private Vector2 _playerPosition;
    /// <summary>
    /// Keyed by the wild map index, the same value `OnWildSelected` stores in `_wildMapIndex`. An
    /// index with no entry makes `SetWorld` stop the ambient sound instead of playing one.
    /// </summary>
    private Dictionary<int, string> SceneEnvSoundMap = new Dictionary<int, string>
    {
        { 0, "env/Forest_Scene_Env.wav" },
        { 1, "env/Industry_Scene_Env.wav" },
        { 2, "env/Sky_Scene_Env.wav" },
        { 3, "env/China_Scene_Env.wav" },
    };
    private WildController _wildCtrl;
    private HomeController _homeCtrl;
    private Control _maskRoot;
    private NinePatchRect _frameSprite;

    [Export] private HBoxContainer _homeBottomUI;
    [Export] private TextureButton _goHomeButton;
    [Export] private TextureButton _goOutButton;
    [Export] private TextureButton _guestRoomButton;
    [Export] private TextureButton _bedroomButton;
    [Export] private TextureButton _livingRoomButton;
    [Export] private TextureButton _bathroomButton;
    [Export] private TextureButton _decorationButton;
    [Export] private TextureButton _toyButton;
    [Export] private GuestRoom _guestRoom;

    [Export] private PackedScene _wildEvent;
    [Export] private Marker2D _wildEventCharacterPsn;
    [Export] private Marker2D _wildEventObjectPsn;
    [Export] private Node2D _sleepPivot;
    [Export] private Marker2D _youthSleepPivot;
    [Export] private Node2D _babySleepPivot;
    [Export] private Node2D _pooPivot;
    [Export] private Marker2D _toyPivot;

    [Export] private Node2D _dragAreaLeftTop;
    [Export] private Node2D _dragAreaRightBottom;
    [Export] private Node2D _walkAreaLeftTop;
    [Export] private Node2D _walkAreaRightBottom;
    [Export] private Node2D _youthBallToyLeft;
    [Export] private Node2D _youthBallToyRight;

    [Export] private Marker2D _wildSelectorPivot;

    [Export] private Control _tipsContainer;
    [Export] private TipsFrame _tipsFrame;
    [Export] private Label _tipsLabel;
    [Export] private Control _steamTips;
    [Export] private Control _guideArrow;

    [Export] public PlayerDemandBubble DemandBubble;

    [Export] public Control BossKey;

    private HomeState _curRoom;
    private bool _isInWild;
    private bool _playerHasSlept;
    private int _wildMapIndex;

    /// <summary>
    /// The same duration is handed to both the player and `HomeController` in `ShiftRoom`, so the
    /// player's shift animation and the room slide last equally long.
    /// </summary>
    private const double ShiftDuration = 0.22f;
    private const double PostShiftDuration = 0.11f;

    /// <summary>
    /// Picks the work or home minute setting from the profile by `_isInWild` and scales it by 10.
    /// For example, a work time of 3 gives 30 while in the wild.
    /// </summary>
    private double WorkHomeDuration => (_isInWild ? SaveSystem.Instance.CurProfile.WorkTimeInMinutes : SaveSystem.Instance.CurProfile.HomeTimeInMinutes) * 10;
    /// <summary>
    /// Stamped with Unix time in seconds each time `StartWorld` finishes a home/wild switch.
    /// </summary>
    private double _workHomeSwitchStartTime = 0;
    /// <summary>
    /// Set by `GuideWorldEntrance` and consumed by `GuideShowEgg`, which frees the box.
    /// </summary>
    private EggGiftBox _eggGiftBox;

    /// <summary>
    /// Setup order matters. The player, mask and controllers are resolved before `OnReload` runs,
    /// because `OnReload` calls `SetWorld` and `StartWorld`, and both touch those nodes.
    /// </summary>
    public override void _Ready()
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();

        var steamButton = GetNode<NormalButton>("LeftButtonList/SteamButton");
        // The store shortcut is shown only when `Main.CheckIsRelease` reports a non-release build.
        steamButton.Visible = !Main.CheckIsRelease();

        _player = GetNode<Player>("Player");
        _playerPosition = _player.Position;
        _maskRoot = GetNode<Control>("FrameMask");
        _frameSprite = GetNode<NinePatchRect>("FrameSprite");
        _wildCtrl = _maskRoot.GetNode<WildController>("WildRoot");
        _wildCtrl.WildEventSetUp += OnWildEventSetUp;
        _wildCtrl.TimeMachineTripEnded += OnTimeMachineTripEnded;
        _homeCtrl = _maskRoot.GetNode<HomeController>("HomeRoot");

        _bedroomButton.Toggled += OnBedroomButtonToggled;
        _livingRoomButton.Toggled += OnLivingRoomButtonToggled;
        _bathroomButton.Toggled += OnBathroomButtonToggled;
        _guestRoomButton.Toggled += OnGuestRoomButtonToggled;

        // These player events are queries that return values. The player pulls pivots, the home
        // root, the room and the toilet state from World instead of holding references to them.
        _player.PlayerPivotQueried += OnPlayerPivotQueried;
        _player.HomeRootQueried += OnHomeRootQueried;
        _player.QueryHomeState += QueryHomeState;
        _player.IsToiletBrushingQueried += OnIsToiletBrushingQueried;
        // Wild-specific player events go straight to the wild controller rather than through
        // World.
        _player.CheckNextWildState += _wildCtrl.OnCheckPlayerNextWildState;
        _player.PickItem += OnPickedUp;
        _player.Teleport += OnTeleport;
        _player.Poo += OnPoo;
        _player.PrePoo += OnPrePoo;
        _player.PreSleep += OnPreSleep;
        _player.PreToy += OnPreToy;
        _player.GiftBoxDropped += OnGiftBoxDropped;
        _player.OnItemCollected += OnItemCollected;
        _player.InEventStateStarted += _wildCtrl.OnEventStarted;
        _player.InEventStateEnded += _wildCtrl.OnEventEnded;
        _player.statusBubble = GetNode<PlayerStatusBubble>("PlayerStatusBubble");
        _player.demandBubble = DemandBubble;
        // Applies the current profile and save once at startup. Later reloads arrive through the
        // `SaveSystem.Reload` subscription below.
        OnReload(SaveSystem.Instance.CurProfile, SaveSystem.Instance.CurSave);

        _guestRoom.Init(_player, this);
        _guestRoom.IsGuestRoomFocusedInWorldQueried += OnIsGuestRoomFocusedInWorldQueried;
        _guestRoom.GuestRemoved += OnGuestRemoved;
        SaveSystem.Instance.Reload += OnReload;
        SaveSystem.Instance.UpdateSave += OnUpdateSave;

        // Godot signal connections. Each one is paired with a `Disconnect` in `_ExitTree` that
        // builds a Callable from the same handler.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.MoneyChanged, Callable.From<long, long>(OnMoneyChanged));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerPhaseChanged, Callable.From<int, int>(OnPlayerPhaseChanged));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerAgeChanged, Callable.From<int>(OnPlayerAgeChanged));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.SetGoHomeBtnVisible, Callable.From<bool>(OnSetGoHomeBtnVisible));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.SetGoOutBtnVisible, Callable.From<bool>(OnSetGoOutBtnVisible));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.SetToyButtonVisible, Callable.From<bool>(OnSetToyButtonVisible));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.GuideEnter, Callable.From<string>(OnGuideEnter));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ShiftRoom, Callable.From<World.HomeState, Player.PlayerState>(OnShiftRoom));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.AchievementGetReward, Callable.From<int>(OnAchievementGetReward));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ShiftRoomByFurnitureChanged, Callable.From<int>(OnShiftRoomByFurnitureChanged));

        OnPlayerAgeChanged(_player.Age);

        GlobalSignals.Instance.ShowTextTips += OnShowTextTips;
        _tipsContainer.Visible = false;

        // The toy button stays hidden for Egg and Baby phases and while the guide system disallows
        // it. `OnPlayerPhaseChanged` repeats the same rule.
        _toyButton.Visible = _player.CurPhase != Player.PlayerPhase.Egg && _player.CurPhase != Player.PlayerPhase.Baby && GuideSystem.Instance.CanShowToyButton();
        InitTheme();

        Log.Debug($"[World] ready time: {stopwatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// `SaveSystem` and `GlobalSignals` are singletons that can outlive this node, so their C#
    /// event handlers are removed here to stop them firing into a freed World.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        SaveSystem.Instance.Reload -= OnReload;
        SaveSystem.Instance.UpdateSave -= OnUpdateSave;
        GlobalSignals.Instance.ShowTextTips -= OnShowTextTips;

        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.MoneyChanged, Callable.From<long, long>(OnMoneyChanged));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PlayerPhaseChanged, Callable.From<int, int>(OnPlayerPhaseChanged));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PlayerAgeChanged, Callable.From<int>(OnPlayerAgeChanged));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.SetGoHomeBtnVisible, Callable.From<bool>(OnSetGoHomeBtnVisible));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.SetGoOutBtnVisible, Callable.From<bool>(OnSetGoOutBtnVisible));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.SetToyButtonVisible, Callable.From<bool>(OnSetToyButtonVisible));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.GuideEnter, Callable.From<string>(OnGuideEnter));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.AchievementGetReward, Callable.From<int>(OnAchievementGetReward));
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.ShiftRoomByFurnitureChanged, Callable.From<int>(OnShiftRoomByFurnitureChanged));
    }

    /// <summary>
    /// Only direct Control children get the root theme assigned. Deeper Controls pick it up through
    /// Godot's theme inheritance from their Control parent.
    /// </summary>
    public void InitTheme()
    {
        foreach (var node in GetChildren())
        {
            if (node is Control uiNode)
            {
                uiNode.Theme = GetTree().Root.Theme;
            }
        }
    }

    public void OnToyButtonClicked()
    {
    }

    /// <summary>
    /// Opens the store page through the OS shell. The first click also grants unlock id 5018. The
    /// `ContainsKey` guard means repeated clicks never add the clothes count or emit `UnlockItem`
    /// again.
    /// </summary>
    public void OnSteamButtonClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        // The project's configured version string is appended as a query value.
        var url = $"steam://openurl/https://store.steampowered.com/app/3700760?utm_source=gameV{ProjectSettings.GetSetting("application/config/version")}";
        GD.Print("OnSteamButtonClicked url:" + url);
        OS.ShellOpen(url);

        var id = 5018;
        if (SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(id) == false)
        {
            SaveSystem.Instance.CurProfile.Unlocked.TryAdd(id, true);
            SaveSystem.Instance.AddClothesUnlockNum(3, 1);
            _steamTips.Visible = false;
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.UnlockItem, id);
        }
    }

    public void OnSteamButtonMouseEnter() {
        _steamTips.Visible = true;
    }

    public void OnSteamButtonMouseExit() {
        _steamTips.Visible = false;
    }

    private void OnShowTextTips(string text)
    {
        ShowTips(text);
    }

    /// <summary>
    /// Shows a transient tip for 2 seconds on a `SceneTree` timer. If a tip is already visible, the
    /// new text is dropped, not queued. The label is resized to fit the frame and then restored to
    /// its earlier size when the tip hides.
    /// </summary>
    public async void ShowTips(string text)
    {
        if (_tipsContainer.Visible)
            return;
        _tipsContainer.Visible = true;
        _tipsLabel.Text = text;
        var originalSize = _tipsLabel.Size;
        // `TipsFrame.CalculateSize` derives the fitted size from the label's current size. The
        // result replaces the label size for the tip's duration.
        _tipsLabel.Size = _tipsFrame.CalculateSize(_tipsLabel.Size, false);
        await ToSignal(GetTree().CreateTimer(2f), "timeout");
        _tipsContainer.Visible = false;
        _tipsLabel.Size = originalSize;
    }

    /// <summary>
    /// Holds the label size from before the pause tip was shown, so hiding the tip can put it back.
    /// </summary>
    Vector2 originalPauseTipsSize;
    /// <summary>
    /// Persistent pause tip with no timer. Showing is skipped if any tip is already on screen.
    /// Hiding restores the stored size and hides the shared container, which also hides any
    /// `ShowTips` text currently showing.
    /// </summary>
    public void ShopPauseTips(bool show)
    {
        if (show)
        {
            if (_tipsContainer.Visible)
                return;
            _tipsLabel.Text = Tr("GamePauseTips");
            originalPauseTipsSize = _tipsLabel.Size;
            _tipsLabel.Size = _tipsFrame.CalculateSize(_tipsLabel.Size, false);
        }
        else
        {
            _tipsLabel.Size = originalPauseTipsSize;
        }
        _tipsContainer.Visible = show;
    }

    private void OnPlayerAgeChanged(int newAge)
    {

    }

    /// <summary>
    /// Signal arguments arrive as ints and are cast back to `PlayerPhase`. On the Egg-to-Baby hatch
    /// in generation 1, the world pauses and the naming screen opens. The world unpauses only when
    /// that screen emits `NameSet`, and then the name is saved.
    /// </summary>
    private void OnPlayerPhaseChanged(int oldPhase, int newPhase)
    {
        var phase1 = (Player.PlayerPhase)oldPhase;
        var phase2 = (Player.PlayerPhase)newPhase;
        if (phase1 == Player.PlayerPhase.Egg && phase2 == Player.PlayerPhase.Baby)
        {
            if (SaveSystem.Instance.CurSave.Generation == 1)
            {
                Pause(true);
                var setScreen = HUD.Instance.Open("set_name") as SetName;
                setScreen.Connect(UI.SetName.SignalName.NameSet, Callable.From<string>((name) =>
                {
                    Pause(false);
                    GD.Print($"NameSet name: {name}");
                    SaveSystem.Instance.SetNewName(name);
                    SaveSystem.Instance.SaveCurSave();
                }));
            }
        }

        // Reaching Adult can reveal the go-out button when the guide permits it. This handler
        // never hides the button again.
        if (phase2 == Player.PlayerPhase.Adult)
        {
            if (GuideSystem.Instance.CanShowGoOutButton())
            {
                _goOutButton.Visible = true;
            }
        }

        _toyButton.Visible = phase2 != Player.PlayerPhase.Egg && phase2 != Player.PlayerPhase.Baby && GuideSystem.Instance.CanShowToyButton();
    }

    /// <summary>
    /// Converts a pivot request into the global position of the matching marker. Any value without
    /// an arm throws, so callers must pass a defined enum value.
    /// </summary>
    private Vector2 OnPlayerPivotQueried(PlayerPivotEnum pivotType)
    {
        return pivotType switch
        {
            PlayerPivotEnum.Sleep => _sleepPivot.GlobalPosition,
            PlayerPivotEnum.YouthSleep => _youthSleepPivot.GlobalPosition,
            PlayerPivotEnum.BabySleep => _babySleepPivot.GlobalPosition,
            PlayerPivotEnum.Poo => _pooPivot.GlobalPosition,
            PlayerPivotEnum.Toy => _toyPivot.GlobalPosition,
            PlayerPivotEnum.DragLeftTop => _dragAreaLeftTop.GlobalPosition,
            PlayerPivotEnum.DragRightBottom => _dragAreaRightBottom.GlobalPosition,
            PlayerPivotEnum.WalkLeftTop => _walkAreaLeftTop.GlobalPosition,
            PlayerPivotEnum.WalkRightBottom => _walkAreaRightBottom.GlobalPosition,
            PlayerPivotEnum.YouthBallToyLeft => _youthBallToyLeft.GlobalPosition,
            PlayerPivotEnum.YouthBallToyRight => _youthBallToyRight.GlobalPosition,
            _ => throw new ArgumentOutOfRangeException(nameof(pivotType), pivotType, null)
        };
    }

    /// <summary>
    /// True only when the guest room is the current room and the player is at home. The guest room
    /// therefore treats itself as unfocused during a wild trip even though `_curRoom` keeps its
    /// value.
    /// </summary>
    private bool OnIsGuestRoomFocusedInWorldQueried()
    {
        return _curRoom == HomeState.GuestRoom && !_isInWild;
    }

    private Node OnHomeRootQueried()
    {
        return _homeCtrl;
    }

    private HomeState QueryHomeState()
    {
        return _curRoom;
    }

    /// <summary>
    /// Searches the home tree recursively for a scene-owned node named Toilet, then reads its child
    /// Toilet. If that child is missing or is not a `Toilet`, an error is logged and the player is
    /// told no brushing is under way.
    /// </summary>
    private bool OnIsToiletBrushingQueried()
    {
        if ((_homeCtrl.FindChild("Toilet", true, true).GetNode("Toilet") is Toilet toilet))
        {
            return toilet.IsCleaning;
        }
        else
        {
            GD.PushError($"Can't find toilet at home");
            return false;
        }

    }

    /// <summary>
    /// Keeps three things in step: the local flag that gates `_Process`, the player's own pause,
    /// and a `WorldPause` broadcast to other listeners.
    /// </summary>
    public void Pause(bool pause)
    {
        _paused = pause;
        _player.Pause(pause);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.WorldPause, pause);
    }

    /// <summary>
    /// Counts the money label from the old value to the new one over 0.5 seconds. For example, 100
    /// to 160 shows intermediate integers until 160.
    /// </summary>
    private void OnMoneyChanged(long oldMoney, long newMoney)
    {
        var tween = CreateTween();
        tween.TweenMethod(Callable.From<int>(v => { _moneyLabel.Text = v.ToString(); }), oldMoney, newMoney, 0.5);
    }

    /// <summary>
    /// Builds the wild event node as a child of World. Callers receive null if the scene does not
    /// instantiate to a `WildEvent`.
    /// </summary>
    private WildEvent OnWildEventSetUp(Event eventConfig)
    {
        if (_wildEvent.Instantiate() is not WildEvent wildEvent)
        {
            GD.PrintErr("World: wildEvent scene is null");
            return null;
        }

        AddChild(wildEvent);
        // Character-type events and the time_machine picture sit at the character marker. Every
        // other event uses the object marker.
        wildEvent.Position = (eventConfig.type == "人物" || eventConfig.pic == "time_machine")
            ? _wildEventCharacterPsn.Position
            : _wildEventObjectPsn.Position;

        wildEvent.InitPlayer(_player);
        // Lets a time-machine event start the trip sequence in `OnTimeMachineTripStarted`.
        wildEvent.TimeMachineTripStarted += OnTimeMachineTripStarted;
        return wildEvent;
    }

    /// <summary>
    /// Runs per frame unless paused. The guest-visit check is deferred while in the wild, so a
    /// pending visit fires on the first frame back home. `IsWorldNotified` makes it fire once per
    /// visit.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_paused) return;

        if (SaveSystem.Instance.CurProfile.GuestTaskData.IsGuestVisited && !_guestRoom.IsWorldNotified && !_isInWild)
        {
            _guestRoom.IsWorldNotified = true;
            GuestVisited();
        }

        // An adult walking in the wild with stomach or health at or below zero is switched to the
        // YunDao state. The `IsWaitingToTeleport` check skips this while a teleport is pending;
        // `StartWorld` clears that flag.
        if (_player.CurPhase == Player.PlayerPhase.Adult && !_player.IsWaitingToTeleport)
        {
            if (_isInWild && _player.CurState == Player.PlayerState.Walk)
            {
                if (_player.StomachPoint <= 0f || _player.HealthPoint <= 0f)
                {
                    _player.SetState(Player.PlayerState.YunDao);
                }
            }
        }

    }

    /// <summary>
    /// Both branches set `_isInWild` to false, so a reload always rebuilds and starts the home
    /// side, whatever the phase.
    /// </summary>
    private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
    {
        _moneyLabel.Text = curProfile.Money.ToString();

        if (_player.CurPhase == Player.PlayerPhase.Adult)
        {
            _isInWild = false;
        }
        else
        {
            _isInWild = false;
        }

        SetWorld();
        StartWorld();
    }

    private void OnUpdateSave(List<SaveSystem.SaveJsonFile> saveList, SaveSystem.ProfileJsonFile curProfile, int saveIndex)
    {

    }

    /// <summary>
    /// Asks the wild controller for the picked item. When it returns one, the next chest id is
    /// dequeued for the player, so `ChestItemIds` must hold an entry; `Dequeue` on an empty `Queue`
    /// throws.
    /// </summary>
    private GameItem OnPickedUp()
    {
        var item = _wildCtrl.OnPickedUp();

        if (item != null)
        {
            Log.Debug($"[World] OnPickedUp: {item}");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PickUpInWild, item.id);
            _player.ChestItemId = _wildCtrl.ChestItemIds.Dequeue();
        }

        if (item != null && item.category == "junk")
        {
            // `TryAdd` returns false when the id is already unlocked, so the collection red point
            // is raised only on the first pickup of each junk item.
            var result = SaveSystem.Instance.CurProfile.Unlocked.TryAdd(item.id, true);
            if (result)
            {
                RedPointSystem.Instance.AddRedPointNumber($"root/collection/item/{item.id}", 1);
            }
        }
        return item;
    }

    private void OnItemCollected(GameItem gameItem)
    {
        SaveSystem.Instance.CollectItem(gameItem);
    }

    /// <summary>
    /// Only the item with that literal name has a gate: it is refused (false) while the player is
    /// an egg or not Idle, and otherwise it sets the Eat state. Every other item is accepted.
    /// </summary>
    public bool OnItemPurchased(GameItem item)
    {
        if (item.name == "曲奇饼")
        {
            if (_player.CurPhase == Player.PlayerPhase.Egg ||
                _player.CurState != Player.PlayerState.Idle)
                return false;
            _player.SetState(Player.PlayerState.Eat);
        }
        return true;
    }

    /// <summary>
    /// Adult, Baby and Youth phases walk to the bedroom with Sleep as the state applied after the
    /// shift. The result comes from `ShiftRoom`, so it is false when the player is already in the
    /// bedroom or is an egg.
    /// </summary>
    private bool OnPreSleep()
    {
        if (_player.CurPhase is Player.PlayerPhase.Adult or Player.PlayerPhase.Baby or Player.PlayerPhase.Youth)
        {
            return ShiftRoom(HomeState.Bedroom, Player.PlayerState.Sleep);
        }
        return false;
    }

    /// <summary>
    /// Only a Youth is sent to the living room, with Play applied once the shift completes.
    /// </summary>
    private bool OnPreToy()
    {
        if (_player.CurPhase == Player.PlayerPhase.Youth)
        {
            return ShiftRoom(HomeState.LivingRoom, Player.PlayerState.Play);
        }
        return false;
    }

    private void OnGiftBoxDropped()
    {
        // The gift box lands 100 px left of the toy pivot.
        _toyGiftBox.DropDown(_toyPivot.GlobalPosition + new Vector2(-100, 0));
    }

    /// <summary>
    /// Adult and Youth phases go to the bathroom with Poo as the follow-up state. Returns false in
    /// the bathroom already, or for other phases.
    /// </summary>
    private bool OnPrePoo()
    {
        if (_player.CurPhase is Player.PlayerPhase.Adult or Player.PlayerPhase.Youth)
        {
            return ShiftRoom(HomeState.Bathroom, Player.PlayerState.Poo);
        }
        return false;
    }

    /// <summary>
    /// The poo count rises as health falls. With a maximum of 100, health 25 is below 30 but not
    /// below 10, giving 2, and health 5 gives 3. An adult uses the toilet while it is not full.
    /// Otherwise loose poo nodes are spawned 50 ms apart, and `EggoPoo` is emitted only after the
    /// last one.
    /// </summary>
    private async void OnPoo(bool isAdult)
    {
        var pooNum = 1;
        if (_player.HealthPoint < 0.1f * _player.HealthPointMax)
        {
            pooNum = 3;
        }
        else if (_player.HealthPoint < 0.3f * _player.HealthPointMax)
        {
            pooNum = 2;
        }
        if (isAdult && !_toilet.CheckIsFull())
        {
            _toilet.OnPoo(pooNum);
        }
        else
        {
            for (int i = 0; i < pooNum; ++i)
            {
                var quality = GetPooQuality();
                if (_poo.Instantiate() is Poo poo)
                {
                    poo.SetPooData(quality);
                    // Spawned poo is parented to whichever controller is on screen, so it belongs
                    // to the wild or the home scene.
                    if (_isInWild)
                        _wildCtrl.AddChild(poo);
                    else
                        _homeCtrl.AddChild(poo);
                    // Horizontal scatter within 100 px either side of the player, at the player's
                    // height.
                    float offsetx = MathUtils.RandomRange(-100, 100);
                    poo.GlobalPosition = _player.GlobalPosition + new Vector2(offsetx, 0);
                }
                await Task.Delay(50);
            }
        }

        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.EggoPoo);
    }

    /// <summary>
    /// Rolls 0 to 99 and maps it to quality 1 to 3 by phase. The splits are 60/25/15 for Adult,
    /// 40/35/25 for Youth and 70/20/10 for Baby. For example, an adult roll of 80 is at least 60
    /// but below 85, so it returns 2. Any other phase returns 1.
    /// </summary>
    private int GetPooQuality()
    {
        var rand = new Random();
        var val = rand.Next(100);

        switch (_player.CurPhase)
        {
            case Player.PlayerPhase.Adult:
                if (val < 60)
                {
                    return 1;
                }
                if (val < 85)
                {
                    return 2;
                }
                return 3;
            case Player.PlayerPhase.Youth:
                if (val < 40)
                {
                    return 1;
                }
                if (val < 75)
                {
                    return 2;
                }
                return 3;
            case Player.PlayerPhase.Baby:
                if (val < 70)
                {
                    return 1;
                }
                if (val < 90)
                {
                    return 2;
                }
                return 3;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Returns false without side effects when the target room is already current. `_curRoom` is
    /// updated before the animation, so queries made during the shift already see the target room.
    /// </summary>
    private bool ShiftRoom(HomeState newState, Player.PlayerState playerState)
    {
        var oldState = _curRoom;
        if (oldState == newState)
            return false;
        _curRoom = newState;

        {
            var fromIdx = GetRoomIdx(oldState);
            var toIdx = GetRoomIdx(newState);
            // Direction comes from screen order. Bedroom (0) to Bathroom (2) gives 0 < 2, so the
            // player shifts left; leaving the guest room (-1) for any other room also counts as
            // left.
            var isShiftingLeft = fromIdx < toIdx;
            _player.IsShiftingLeft = isShiftingLeft;
        }

        {
            _player.ShiftDuration = ShiftDuration;
            _player.SetState(Player.PlayerState.Shift);
        }

        {
            _guestRoom.OnPreRoomShifted(newState);
        }

        // `HomeController` raises `PostRoomShifted` when its slide ends. `OnPostRoomShifted` then
        // applies the requested player state.
        _homeCtrl.PostRoomShifted += OnPostRoomShifted;
        _homeCtrl.ShiftRoom(newState, playerState, ShiftDuration, PostShiftDuration, GetRoomIdx(oldState) < GetRoomIdx(newState));

        // Uses `SetPressedNoSignal` so syncing the radio-style room buttons does not re-enter the
        // toggle handlers and start another shift.
        switch (oldState)
        {
            case HomeState.LivingRoom:
                _livingRoomButton.SetPressedNoSignal(false);
                break;
            case HomeState.Bedroom:
                _bedroomButton.SetPressedNoSignal(false);
                break;
            case HomeState.Bathroom:
                _bathroomButton.SetPressedNoSignal(false);
                break;
            case HomeState.GuestRoom:
                _guestRoomButton.SetPressedNoSignal(false);
                break;
        }
        switch (_curRoom)
        {
            case HomeState.LivingRoom:
                _livingRoomButton.SetPressedNoSignal(true);
                break;
            case HomeState.Bedroom:
                _bedroomButton.SetPressedNoSignal(true);
                break;
            case HomeState.Bathroom:
                _bathroomButton.SetPressedNoSignal(true);
                break;
            case HomeState.GuestRoom:
                _guestRoomButton.SetPressedNoSignal(true);
                break;
        }
        return true;
    }

    /// <summary>
    /// Completes a shift: the guest room reacts first, then the player takes the state that was
    /// requested in `ShiftRoom`.
    /// </summary>
    private void OnPostRoomShifted(HomeState newHomeState, Player.PlayerState newPlayerState)
    {
        _guestRoom.OnPostRoomShifted(newHomeState);
        _player.SetState(newPlayerState);
    }

    /// <summary>
    /// Left-to-right screen position of each room: guest -1, bedroom 0, living room 1, bathroom 2.
    /// Only the ordering is used, to pick the slide direction.
    /// </summary>
    private static int GetRoomIdx(HomeState homeState)
    {
        return homeState switch
        {
            HomeState.LivingRoom => 1,
            HomeState.Bedroom => 0,
            HomeState.Bathroom => 2,
            HomeState.GuestRoom => -1,
            _ => throw new ArgumentOutOfRangeException(nameof(homeState), homeState, null)
        };
    }

    /// <summary>
    /// The room buttons act as radio buttons. Clicking the already-pressed button re-presses it.
    /// While the egg is not incubated, the press is undone. A shift happens only from Idle, Walk or
    /// `InGuestRoomIdle`; in any other state the press is reverted.
    /// </summary>
    private void OnBedroomButtonToggled(bool isToggled)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        if (!isToggled)
        {
            _bedroomButton.SetPressedNoSignal(!isToggled);
        }
        else if (isToggled && !Player.Instance.CheckEggoIsIncubate(true))
        {
            _bedroomButton.SetPressedNoSignal(false);
        }
        else if (_player.CurState == Player.PlayerState.Idle ||
                 _player.CurState == Player.PlayerState.Walk ||
                 _player.CurState == Player.PlayerState.InGuestRoomIdle)
        {
            ShiftRoom(HomeState.Bedroom, Player.PlayerState.Idle);
        }
        else
        {
            _bedroomButton.SetPressedNoSignal(!isToggled);
        }
    }

    /// <summary>
    /// Same radio-button rules as the bedroom handler, targeting the living room with Idle as the
    /// follow-up state.
    /// </summary>
    private void OnLivingRoomButtonToggled(bool isToggled)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        if (!isToggled)
        {
            _livingRoomButton.SetPressedNoSignal(!isToggled);
        }
        else if (isToggled && !Player.Instance.CheckEggoIsIncubate(true))
        {
            _livingRoomButton.SetPressedNoSignal(false);
        }
        else if (_player.CurState == Player.PlayerState.Idle || _player.CurState == Player.PlayerState.Walk ||
                 _player.CurState == Player.PlayerState.InGuestRoomIdle)
        {
            ShiftRoom(HomeState.LivingRoom, Player.PlayerState.Idle);
        }
        else
        {
            _livingRoomButton.SetPressedNoSignal(!isToggled);
        }
    }

    /// <summary>
    /// Same radio-button rules, targeting the bathroom with Idle as the follow-up state.
    /// </summary>
    private void OnBathroomButtonToggled(bool isToggled)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        if (!isToggled)
        {
            _bathroomButton.SetPressedNoSignal(!isToggled);
        }
        else if (isToggled && !Player.Instance.CheckEggoIsIncubate(true))
        {
            _bathroomButton.SetPressedNoSignal(false);
        }
        else if (_player.CurState == Player.PlayerState.Idle || _player.CurState == Player.PlayerState.Walk ||
                 _player.CurState == Player.PlayerState.InGuestRoomIdle)
        {
            ShiftRoom(HomeState.Bathroom, Player.PlayerState.Idle);
        }
        else
        {
            _bathroomButton.SetPressedNoSignal(!isToggled);
        }
    }

    /// <summary>
    /// Same radio-button rules. The follow-up state is `InGuestRoomIdle` when a guest has visited
    /// and Idle otherwise, and each successful press also emits `NPCVisit`.
    /// </summary>
    private void OnGuestRoomButtonToggled(bool isToggled)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        if (!isToggled)
        {
            _guestRoomButton.SetPressedNoSignal(!isToggled);
        }
        else if (isToggled && !Player.Instance.CheckEggoIsIncubate(true))
        {
            _guestRoomButton.SetPressedNoSignal(false);
        }
        else if (_player.CurState == Player.PlayerState.Idle || _player.CurState == Player.PlayerState.Walk ||
                 _player.CurState == Player.PlayerState.InGuestRoomIdle)
        {
            ShiftRoom(HomeState.GuestRoom, SaveSystem.Instance.CurProfile.GuestTaskData.IsGuestVisited ? Player.PlayerState.InGuestRoomIdle : Player.PlayerState.Idle);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.NPCVisit);
        }
        else
        {
            _guestRoomButton.SetPressedNoSignal(!isToggled);
        }
    }

    /// <summary>
    /// Ignored until `StartWorld` has marked the player as at home. A second click while the wild
    /// selector is open closes it. The stomach and health checks only warn below half; they do not
    /// block the selector.
    /// </summary>
    private void OnGoOutButtonClicked()
    {
        if (!_player.IsAtHomeAfterTeleport)
            return;
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        GD.Print($"OnGoOutButtonClicked StomachPoint: {Player.Instance.StomachPoint}");

        if (HUD.Instance.TryFindView("wild_selector", out var view))
        {
            HUD.Instance.Close("wild_selector");
            return;
        }

        // Threshold is half the maximum. For example, a maximum of 200 gives 50 * 200 * 0.01 =
        // 100.
        if (Player.Instance.StomachPoint < 50 * Player.Instance.StomachPointMax * 0.01f)
        {
            GD.Print($"Go outside but stomach point under 50%");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("EggoNotSatiatedWarning"));
        }
        else if (Player.Instance.HealthPoint < 0.5f * Player.Instance.HealthPointMax)
        {
            GD.Print($"Go outside but health point under 50%");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("EggoNotHealthyWarning"));
        }

        if (HUD.Instance.Open("wild_selector") is WildSelector uiView)
        {
            uiView.GlobalPosition = _wildSelectorPivot.GlobalPosition;
            // The handler is attached to the freshly opened selector view each time it opens.
            uiView.WildSelected += OnWildSelected;
        }
    }

    /// <summary>
    /// Ignored while a go-out action is already queued. The index is kept in `_wildMapIndex` for
    /// `SetWorld`, the ambient sound lookup and trip ends. Only 0 to 3 map to an item id; the
    /// switch has no default arm, so other values throw.
    /// </summary>
    private void OnWildSelected(int idx)
    {
        if (_player.IsGoOutInActionQueue()) {
            return;
        }

        _wildMapIndex = idx;
        HUD.Instance.Close("wild_selector");
        var wildMapId = idx switch
        {
            0 => 701,
            1 => 702,
            2 => 703,
            3 => 704,
        };
        GameData.Instance.TryGetGameItem(wildMapId, out var gameItem);
        _player.PushGoOutQueue(gameItem);
    }

    /// <summary>
    /// Blocked while a go-out is in progress, and when a go-home is already queued, so the queue
    /// never holds two go-home actions.
    /// </summary>
    private void OnGoHomeButtonClicked()
    {
        if (_player.IsGoingOut()) {
            return;
        }

        if (_player.IsGoHomeInActionQueue()) {
            return;
        }

        GD.Print($"OnGoHomeButtonClicked");
        _player.PushGoHomeQueue();
    }

    /// <summary>
    /// A time-machine trip reuses the teleport curtain but keeps `_isInWild` unchanged. The wild
    /// controller is rebuilt for the event's map in StartTrip mode, and `_wildMapIndex` stays as
    /// the map to return to.
    /// </summary>
    private void OnTimeMachineTripStarted(int mapIdx)
    {
        _player.SetShadow(false);
        _player.SetState(Player.PlayerState.Teleport);
        var tween = CloseBackground();
        tween.TweenCallback(Callable.From(() => CoTimeMachineTripStarted(mapIdx)));
    }

    /// <summary>
    /// Runs after the curtain has fully closed. The map swap happens while hidden, then the reopen
    /// tween ends by restarting the wild.
    /// </summary>
    private void CoTimeMachineTripStarted(int mapIdx)
    {
        SetTripStartWild(mapIdx);
        var tween = OpenBackground();
        tween.TweenCallback(Callable.From(StartTripWild));
    }

    private void SetTripStartWild(int mapIdx)
    {
        _wildCtrl.SetWild(mapIdx, _player, WildController.TripEnum.StartTrip);
        _player.Position = _playerPosition;
    }

    /// <summary>
    /// Shared end step for both trip directions. It restarts wild play and puts the player into the
    /// state the wild controller expects next.
    /// </summary>
    private void StartTripWild()
    {
        _wildCtrl.StartWild();
        _player.SetState(_player.NextStateInWild);
        _player.SetShadow(true);
    }

    /// <summary>
    /// Ends a time-machine trip through the same curtain sequence, rebuilding the wild for the
    /// stored `_wildMapIndex` in EndTrip mode.
    /// </summary>
    private void OnTimeMachineTripEnded()
    {
        _player.SetShadow(false);
        _player.SetState(Player.PlayerState.Teleport);
        var tween = CloseBackground();
        tween.TweenCallback(Callable.From(CoTimeMachineTripEnded));
    }

    private void CoTimeMachineTripEnded()
    {
        SetTripEndWild();
        var tween = OpenBackground();
        tween.TweenCallback(Callable.From(StartTripWild));
    }

    private void SetTripEndWild()
    {
        _wildCtrl.SetWild(_wildMapIndex, _player, WildController.TripEnum.EndTrip);
        _player.Position = _playerPosition;
    }

    /// <summary>
    /// Entry point for a home/wild switch raised by the player. Leaving the wild restores the home
    /// skin parts and hides the wild progress bar. Leaving home clears `IsAtHomeAfterTeleport`, so
    /// go-out clicks are ignored during the transition.
    /// </summary>
    private void OnTeleport()
    {
        _player.SetShadow(false);
        if (_isInWild)
        {
            _player.SetSkinPartHome(true);
            _wildCtrl.HideProgressBar();
        }
        else
        {
            _player.IsAtHomeAfterTeleport = false;
        }
        var tween = CloseBackground();
        tween.TweenCallback(Callable.From(CoTeleport));
    }

    /// <summary>
    /// After a 0.47 s wait, the mask narrows to zero width over 0.2 s while moving to x 260, its
    /// centre for a 520 px width. The home and wild content move by -260 at the same time, so the
    /// view closes toward the middle without the scene sliding. Callers append callbacks that run
    /// once the curtain is shut.
    /// </summary>
    public Tween CloseBackground()
    {
        var dura = 0.2f;
        var ease = Tween.EaseType.In;
        var trans = Tween.TransitionType.Quad;
        var tween = CreateTween();
        tween.TweenInterval(0.47f);
        tween.TweenProperty(_maskRoot, "size", new Vector2(0f, _maskRoot.Size.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_maskRoot, "position", new Vector2(260f, _maskRoot.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_homeCtrl, "position", new Vector2(-260f, _homeCtrl.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_wildCtrl, "position", new Vector2(-260f, _wildCtrl.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_frameSprite, "size", new Vector2(0f, _frameSprite.Size.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_frameSprite, "position", new Vector2(260f, _frameSprite.Position.Y), dura).SetEase(ease).SetTrans(trans);
        return tween;
    }

    /// <summary>
    /// Runs with the curtain closed. This and `OnReload` are the only places `_isInWild` changes,
    /// and `StartWorld` runs only after the reopen finishes.
    /// </summary>
    private void CoTeleport()
    {
        _isInWild = !_isInWild;
        SetWorld();
        var tween = OpenBackground();
        tween.TweenCallback(Callable.From(AfterTeleport));
    }

    /// <summary>
    /// Reverse of `CloseBackground`. After 0.23 s the mask widens back to 520 and the frame to 1052
    /// at x -3 over 0.2 s, then a 0.4 s hold follows. Appended callbacks run roughly 0.83 s after
    /// the call.
    /// </summary>
    private Tween OpenBackground()
    {
        GD.Print("World.OpenBackground");
        var dura = 0.2f;
        var ease = Tween.EaseType.Out;
        var trans = Tween.TransitionType.Quad;
        var tween = CreateTween();
        tween.TweenInterval(0.23f);
        tween.TweenProperty(_maskRoot, "size", new Vector2(520f, _maskRoot.Size.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_maskRoot, "position", new Vector2(0f, _maskRoot.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_homeCtrl, "position", new Vector2(0f, _homeCtrl.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_wildCtrl, "position", new Vector2(0f, _wildCtrl.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_frameSprite, "size", new Vector2(1052f, _frameSprite.Size.Y), dura).SetEase(ease).SetTrans(trans);
        tween.Parallel().TweenProperty(_frameSprite, "position", new Vector2(-3f, _frameSprite.Position.Y), dura).SetEase(ease).SetTrans(trans);
        tween.TweenInterval(0.4f);
        return tween;
    }

    /// <summary>
    /// Second step of the intro: reveals and unpauses the player hidden by `GuideWorldEntrance`. It
    /// expects that method to have set `_eggGiftBox`, whose position places the dust cloud before
    /// the box is freed.
    /// </summary>
    public void GuideShowEgg()
    {
        _player.Pause(false);
        _player.Visible = true;

        {
            var dustCloud = GD.Load<PackedScene>("res://effects/dust_cloud/dust_cloud.tscn").Instantiate<DustCloud>();
            AddChild(dustCloud);
            dustCloud.GlobalPosition = _eggGiftBox.GlobalPosition;
            dustCloud.Play();
        }

        _eggGiftBox?.QueueFree();
    }

    /// <summary>
    /// Intro sequence. The player and the bottom and money UI are hidden, then the view opens over
    /// 0.8 s from the collapsed layout set by `From`. The returned tween restores the UI and opens
    /// the main menu at its end.
    /// </summary>
    public Tween GuideWorldEntrance()
    {
        _player.Pause(true);
        _player.Visible = false;
        _homeBottomUI.Visible = false;
        var moneyTag = GetNode<Control>("WorldUI/MoneyTag");
        moneyTag.Visible = false;

        var dura = 0.8f;
        var ease = Tween.EaseType.Out;
        var trans = Tween.TransitionType.Quad;
        var tween = CreateTween();
        tween.TweenProperty(_maskRoot, "size", new Vector2(520f, _maskRoot.Size.Y), dura).SetEase(ease).SetTrans(trans)
            .From(new Vector2(0f, _maskRoot.Size.Y));
        tween.Parallel().TweenProperty(_maskRoot, "position", new Vector2(0f, _maskRoot.Position.Y), dura).SetEase(ease)
            .SetTrans(trans).From(new Vector2(260f, _maskRoot.Position.Y));
        tween.Parallel().TweenProperty(_homeCtrl, "position", new Vector2(0f, _homeCtrl.Position.Y), dura).SetEase(ease)
            .SetTrans(trans).From(new Vector2(-260f, _homeCtrl.Position.Y));
        tween.Parallel().TweenProperty(_wildCtrl, "position", new Vector2(0f, _wildCtrl.Position.Y), dura).SetEase(ease)
            .SetTrans(trans).From(new Vector2(-260f, _wildCtrl.Position.Y));
        tween.Parallel().TweenProperty(_frameSprite, "size", new Vector2(1052f, _frameSprite.Size.Y), dura).SetEase(ease)
            .SetTrans(trans).From(new Vector2(0f, _frameSprite.Size.Y));
        tween.Parallel().TweenProperty(_frameSprite, "position", new Vector2(-3f, _frameSprite.Position.Y), dura)
            .SetEase(ease).SetTrans(trans).From(new Vector2(260f, _frameSprite.Position.Y));
        tween.TweenInterval(0.4f);

        var eggGiftBox = GD.Load<PackedScene>("res://scenes/egg_gift_box.tscn").Instantiate<EggGiftBox>();
        AddChild(eggGiftBox);
        var giftStartPivot = GetNode<Marker2D>("FrameMask/HomeRoot/EggGiftBoxStartPivot");
        var giftEndPivot = GetNode<Marker2D>("FrameMask/HomeRoot/EggGiftBoxEndPivot");
        eggGiftBox.GlobalPosition = giftStartPivot.GlobalPosition;
        _eggGiftBox = eggGiftBox;
        // Gift-box drop of 0.3 s ending in a dust cloud. It is appended as a subtween, so it plays
        // after the main tween's opening and hold.
        var giftTween = CreateTween();
        giftTween.TweenProperty(eggGiftBox, "global_position", giftEndPivot.GlobalPosition, 0.3f)
            .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
        giftTween.TweenCallback(Callable.From(() =>
        {
            var dustCloud = GD.Load<PackedScene>("res://effects/dust_cloud/dust_cloud.tscn").Instantiate<DustCloud>();
            AddChild(dustCloud);
            dustCloud.GlobalPosition = giftEndPivot.GlobalPosition;
            dustCloud.Play();
        }));
        tween.TweenSubtween(giftTween);

        var drone = GD.Load<PackedScene>("res://scenes/fly_drone.tscn").Instantiate<FlyDrone>();
        AddChild(drone);
        var flyDroneStartPivot = GetNode<Marker2D>("FrameMask/HomeRoot/BackgroundRoot/FlyDroneStartPivot");
        var flyDroneEndPivot = GetNode<Marker2D>("FrameMask/HomeRoot/FlyDroneEndPivot");
        drone.GlobalPosition = flyDroneStartPivot.GlobalPosition;
        // `Parallel` joins the 1.2 s drone flight to the gift-box subtween step. The closing
        // callback therefore waits for the longer of the two.
        tween.Parallel().TweenProperty(drone, "global_position", flyDroneEndPivot.GlobalPosition, 1.2f)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Sine);
        tween.TweenCallback(Callable.From(() =>
        {
            drone.QueueFree();
            HUD.Instance.Open("main_menu");
            _homeBottomUI.Visible = true;
            moneyTag.Visible = true;
        }));
        return tween;
    }

    /// <summary>
    /// Toys are refused until the egg is incubated, and babies get a tip instead of the toy window.
    /// </summary>
    public void OnToyClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        if (!Player.Instance.CheckEggoIsIncubate(true))
            return;
        if (Player.Instance.CurPhase == Player.PlayerPhase.Baby)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("CannotPlayToyBaby"));
            return;
        }
        HUD.Instance.Open("toy_window");
    }

    private void AfterTeleport()
    {
        StartWorld();
    }

    /// <summary>
    /// Configures whichever side `_isInWild` selects without starting it. It swaps controller
    /// visibility, sets the go-home and go-out buttons, repositions the player and changes the
    /// music. It ends by copying `_isInWild` to the player.
    /// </summary>
    private void SetWorld()
    {
        if (_isInWild)
        {
            _homeCtrl.Visible = false;
            _wildCtrl.Visible = true;
            _wildCtrl.SetWild(_wildMapIndex, _player, WildController.TripEnum.None);
            _homeBottomUI.Visible = false;

            // In the wild, only an adult outside the travel guide sees go-home. Go-out is always
            // hidden there.
            if (_player.CurPhase == Player.PlayerPhase.Adult)
            {
                if (GuideSystem.Instance.IsInTravelGuide())
                {
                    _goHomeButton.Visible = false;
                }
                else
                {
                    _goHomeButton.Visible = true;
                }
                _goOutButton.Visible = false;
            }
            else
            {
                _goHomeButton.Visible = false;
                _goOutButton.Visible = false;
            }

            _player.Position = _playerPosition;

            SoundSystem.Instance.PlayBGM("bgm/Eggo_Travel.mp3", 5f);

            // Ambient sound follows the stored map index; an index missing from the map silences
            // it.
            if (SceneEnvSoundMap.TryGetValue(_wildMapIndex, out var audioName))
            {
                SoundSystem.Instance.PlayEnvSound(audioName, 10f);
            }
            else
            {
                SoundSystem.Instance.StopEnvSound();
            }
        }
        else
        {
            _wildCtrl.Visible = false;
            _homeCtrl.Visible = true;
            // Returning home ends the wild session before the home UI reappears.
            _wildCtrl.EndWild();
            _homeBottomUI.Visible = true;

            {
                if (_player.CurPhase == Player.PlayerPhase.Adult)
                {
                    _goHomeButton.Visible = false;
                    if (GuideSystem.Instance.CanShowGoOutButton())
                    {
                        _goOutButton.Visible = true;
                    }
                    else
                    {
                        _goOutButton.Visible = false;
                    }
                }
                else
                {
                    _goHomeButton.Visible = false;
                    _goOutButton.Visible = false;
                }
            }

            // At home, the player is placed 150 px left of the captured position, and an egg sits
            // another 100 px higher.
            if (_player.CurPhase == Player.PlayerPhase.Egg)
            {
                _player.Position = _playerPosition + new Vector2(-150, -100);
            }
            else
            {
                _player.Position = _playerPosition + new Vector2(-150, 0);
            }
            _playerHasSlept = false;
            SoundSystem.Instance.PlayBGM("bgm/Eggo-Room-background-track.mp3", 10f);
            SoundSystem.Instance.StopEnvSound();
        }
        _player.IsInWild = _isInWild;
    }

    /// <summary>
    /// Second half of a switch, run after the curtain reopens. In the wild it starts play and emits
    /// `PlayerGoOut`. At home, a fainted player runs the YunDao recovery instead of going Idle. The
    /// arrival time is stamped and go-out is re-enabled.
    /// </summary>
    private void StartWorld()
    {
        if (_isInWild)
        {
            _wildCtrl.StartWild();
            _player.SetState(_player.NextStateInWild);
            _player.SetSkinPartHome(false);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerGoOut);
        }
        else
        {
            if (_player.CurState == Player.PlayerState.YunDao)
            {
                _player.YunDaoQiLi();
            }
            else
            {
                _player.SetSkinPartHome(true);
                _player.SetState(Player.PlayerState.Idle);
            }

            _player.teleportHomeTime = Time.GetUnixTimeFromSystem();
            _player.IsAtHomeAfterTeleport = true;
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerGoHome);
        }
        _player.SetShadow(true);
        // Clearing this flag lets the faint check in `_Process` run again.
        _player.IsWaitingToTeleport = false;
        _workHomeSwitchStartTime = Time.GetUnixTimeFromSystem();
    }

    /// <summary>
    /// `SpawnGuest` decides whether a guest actually appears. If one does, the guest-room button
    /// gets a red dot, and the guest is met at once when that room is already on screen.
    /// </summary>
    private void GuestVisited()
    {
        if (_guestRoom.SpawnGuest())
        {
            _guestRoomButton.GetNode<TextureRect>("RedDot").Visible = true;
            if (_curRoom == HomeState.GuestRoom)
            {
                _guestRoom.MeetGuest();
            }
        }
    }

    /// <summary>
    /// Cleared whenever the guest room reports its guest gone.
    /// </summary>
    private void OnGuestRemoved()
    {
        _guestRoomButton.GetNode<TextureRect>("RedDot").Visible = false;
    }

    public void OnBossKeyClick()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        HUD.Instance.HideGame();
    }

    /// <summary>
    /// Both the shop and the bag are refused until the egg is incubated.
    /// </summary>
    public void OnShopClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        if (!Player.Instance.CheckEggoIsIncubate(true))
            return;
        HUD.Instance.Open("shop_window");
    }

    public void OnBagClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        if (!Player.Instance.CheckEggoIsIncubate(true))
            return;
        HUD.Instance.Open("bag_window");
    }

    /// <summary>
    /// Each visibility request applies only on the side where the button belongs: go-home in the
    /// wild, go-out and toy at home. A request for the other side is dropped.
    /// </summary>
    public void OnSetGoHomeBtnVisible(bool isShow)
    {
        if (_isInWild)
        {
            _goHomeButton.Visible = isShow;
        }
    }

    public void OnSetGoOutBtnVisible(bool isShow)
    {
        if (!_isInWild)
        {
            _goOutButton.Visible = isShow;
        }
    }

    public void OnSetToyButtonVisible(bool isShow)
    {
        if (!_isInWild)
        {
            _toyButton.Visible = isShow;
        }
    }

    /// <summary>
    /// Waits two frames before reading node positions and visibility. The npc-visit quest shows its
    /// own arrow. Otherwise the general arrow is placed at the right edge and vertical middle of
    /// the named button. For example, a button at (10, 200) of size (40, 60) puts it at (50, 230).
    /// Empty or unknown quests hide it.
    /// </summary>
    private async void OnGuideEnter(string questId)
    {
        await AsyncUtils.AwaitOneFrame(this);
        await AsyncUtils.AwaitOneFrame(this);

        var arrow = GetNode<Control>("WorldUI/VisitGuideArrow");

        if (questId == "eggo_npcvisit_quest")
        {
            arrow.Visible = true;
            return;
        }
        else
        {
            arrow.Visible = false;
            if (!string.IsNullOrEmpty(questId))
            {
                if (GameData.Instance.TryFindQuest(questId, out var quest))
                    switch (quest.arrowGuide)
                    {
                        case "shop":
                            _guideArrow.Visible = true;
                            var shopButton = GetNode<NormalButton>("LeftButtonList/Shop");
                            _guideArrow.GlobalPosition = shopButton.GlobalPosition +
                                                         new Vector2(shopButton.Size.X, shopButton.Size.Y * 0.5f);
                            return;
                        case "bag":
                            _guideArrow.Visible = true;
                            var bagButton = GetNode<NormalButton>("LeftButtonList/Bag");
                            _guideArrow.GlobalPosition = bagButton.GlobalPosition +
                                                         new Vector2(bagButton.Size.X, bagButton.Size.Y * 0.5f);
                            return;
                        case "toy":
                            _guideArrow.Visible = true;
                            var toyButton = GetNode<NormalButton>("LeftButtonList/Toy");
                            _guideArrow.GlobalPosition = toyButton.GlobalPosition +
                                                         new Vector2(toyButton.Size.X, toyButton.Size.Y * 0.5f);
                            return;
                    }
            }
            _guideArrow.Visible = false;
        }
    }

    /// <summary>
    /// Routes the global `ShiftRoom` signal into `ShiftRoom` and discards its result, so a request
    /// for the current room silently does nothing.
    /// </summary>
    private void OnShiftRoom(World.HomeState homeState, Player.PlayerState playerState)
    {
        ShiftRoom(homeState, playerState);
    }

    /// <summary>
    /// Spawns `num` coins one at a time, 50 ms apart, at the centre of the `ActionQueue` control.
    /// For example, position (100, 100), size (80, 40) and scale 1 give (140, 120). Each coin
    /// carries a count of 1, and zero produces none.
    /// </summary>
    private async void OnAchievementGetReward(int num)
    {
        GameData.Instance.TryGetGameItem(GameItem.CoinId, out var coinItem);
        var posNode = GetNode<Control>("ActionQueue");
        var prefab = ResourceLoader.Load<PackedScene>("res://scenes/drop_coin.tscn");
        for (int i = 0; i < num; ++i)
        {
            await Task.Delay(50);
            var instance = prefab.Instantiate<DropCoin>();
            instance.GlobalPosition = posNode.GlobalPosition + posNode.Size * posNode.Scale * 0.5f;
            instance.SetData(coinItem, 1);
            // Coins are parented to the tree root rather than to World.
            GetTree().Root.AddChild(instance);
        }
    }

    /// <summary>
    /// The room arrives as a raw int and is cast to `HomeState`. The player's current state is
    /// reused as the follow-up, so the shift leaves the activity unchanged.
    /// </summary>
    private void OnShiftRoomByFurnitureChanged(int roomType)
    {
        var homeState = (World.HomeState)roomType;
        ShiftRoom(homeState, _player.CurState);
    }
}

/*
 * Drives the main menu around a drone. Pressing the drone toggles a light panel that shows either
 * the menu buttons, typed talk text or quest bubbles, and SetDisplayMode picks which from the
 * current quest and the toggle state. Chests arrive through the global PileChest signal and stack
 * upward inside ChestRoot. Opening one moves _Process through Open, Fall and back to Normal, which
 * tweens the remaining chests down into their slots and bounces the drone. Each frame ChestRoot
 * follows the drone's green light slot using an offset captured in _Ready. Most state changes are
 * reported to other code through ClickAreaChanged, with a change type and an integer value.
 */
using Godot;
using System;
using SELVILOR.Misc;
using System.Collections.Generic;
using SELVILOR.UI.RichText;
using SELVILOR.Core;
using SELVILOR.World;

namespace SELVILOR.UI;

public partial class MainMenu : Control
{

    /// <summary>
    /// Phases of the chest stack, advanced by _Process. The stack stays Normal until a chest
    /// pre-opens, is Open for a short delay, is in Fall while the rest tween down, and then returns
    /// to Normal.
    /// </summary>
    public enum ChestState
    {
        Normal,
        Open,
        Fall
    }

    /// <summary>
    /// Selects what the drone light panel shows. SetDisplayMode turns the text, buttons, bubbles
    /// and arrows on or off for each value.
    /// </summary>
    public enum DisplayMode {
        NormalMenu,
        Talk,
        SingleGuide,
        SecondGuide,
    }
    
    
    public bool IsTalking => _isTalking;

    /// <summary>
    /// True whenever SetQuestData has stored a quest, whatever the display mode is.
    /// </summary>
    public bool IsGuiding => _currentQuest != null;
    
    [Export] PackedScene _chestScene;
    [Export] PackedScene _chestItemScene;
    
    [Export] Selection _selection;
    [Export] public Node2D DroneHornPoint;
    [Export] GreenLight _greenLight;
    [Export] private SpineSprite _droneSprite;
    [Export] RichTextLabel _talkText;
    [Export] Control _buttonsContainer;
    [Export] QuestBubble _singleQuestBubble;
    [Export] QuestBubble _secondQuestBubble;
    [Export] Control _guideArrow;
    [Export] Control _guideArrowDrone;
    [Export] Control _chestArrow;
    
    [Export] private AudioStreamPlayer2D _hoverLoopSound;

    TextureRect _droneLight;
    Button _droneButton;
    SpineSlotNode _droneSignal;
    /// <summary>
    /// Distance from the drone's green light slot to ChestRoot, captured once so _Process can keep
    /// the stack attached while the drone animates or bounces.
    /// </summary>
    Vector2 _chestDroneOffset;
    SpineSkin _outlinedGearSkin;
    SpineSkin _normalGearSkin;
    [Export] Control _quitPopupView;

    ChestState _curChestState;
    Tween _chestTween;
    Control _chestRoot;
    List<Chest> _chests;
    /// <summary>
    /// Only the top chest adds to the velocity in RefreshChest, and only when it moves. The value
    /// then sizes the drone bounce. The count holds how many chests moved in the current refresh
    /// and feeds the Friction term.
    /// </summary>
    int _totalFallVelocity = 0;
    int _totalFallCount = 0;
    bool _isDroneTweened = false;
    /// <summary>
    /// All three timestamps are wall-clock Unix seconds compared against
    /// Time.GetUnixTimeFromSystem, not accumulated frame delta.
    /// </summary>
    double _refreshDelayStartTime;
    /// <summary>
    /// When the first moving chest lands, which triggers the drone bounce. The max is when the last
    /// one lands, which ends the Fall state.
    /// </summary>
    double _minFallEndTime = 0;
    double _maxFallEndTime = 0;

    /// <summary>
    /// The chest in zero-based slot n rests at BottomChestY - ChestHeight * n in ChestRoot's local
    /// space. For example, the third chest rests at 409 - 124 = 285.
    /// </summary>
    const float BottomChestY = 409;
    const float ChestHeight = 62;
    /// <summary>
    /// Fall times are FallSpeed times the square root of the distance measured in chest heights,
    /// plus a Friction term during RefreshChest.
    /// </summary>
    const float FallSpeed = 0.08f;
    const float Friction = 5f;
    /// <summary>
    /// Time scales for the gear animation on track 1, slow when idle and fast while the mouse is
    /// over the drone.
    /// </summary>
    const float MinGearRotationSpeed = 0.4f;
    const float MaxGearRotationSpeed = 1.4f;

    bool _isTalking = false;

    DisplayMode _displayMode;
    Quest _currentQuest = null;

    public override void _Ready()
    {
        _droneButton = GetNode<Button>("DroneButton");
        _droneLight = GetNode<TextureRect>("DroneLight");
        _droneLight.Visible = false;

        _droneSignal = _droneSprite.GetNode<SpineSlotNode>("GreenLightPoint");
        _chestRoot = GetNode<Control>("ChestRoot");
        _chests = new List<Chest>();

        // Read before anything has moved the drone, so the offset reflects the scene's layout.
        _chestDroneOffset = _chestRoot.GlobalPosition - _droneSignal.GlobalPosition;

        _normalGearSkin = _droneSprite.GetSkeletonDataRes().FindSkin("gear_no_outline");
        _outlinedGearSkin = _droneSprite.GetSkeletonDataRes().FindSkin("gear_outline");
        // Resetting to the setup pose after the skin change lets Spine apply the new skin's
        // attachments to the slots.
        _droneSprite.GetSkeleton().SetSkin(_normalGearSkin);
        _droneSprite.GetSkeleton().SetToSetupPose();

        // Track 0 holds the body idle and track 1 the gear spin, whose time scale hover changes.
        // Track 2 is used by the atk1 animation while the panel is open.
        _droneSprite.SetAnimation("idl2",loop:true,trackId:0);
        _droneSprite.SetAnimation("idl", loop:true, trackId:1).SetTimeScale(MinGearRotationSpeed);

        _curChestState = ChestState.Normal;

        // Hovering any of these six buttons slides the shared selection highlight onto it.
        AddButtonEnter("DroneLight/HBoxContainer/LobbyButton");
        AddButtonEnter("DroneLight/HBoxContainer/ShopButton");
        AddButtonEnter("DroneLight/HBoxContainer/VisitOtherButton");
        AddButtonEnter("DroneLight/HBoxContainer/SaveButton");
        AddButtonEnter("DroneLight/HBoxContainer/SettingsButton");
        AddButtonEnter("DroneLight/HBoxContainer/CollectionButton");

        // The two property tweens run in sequence, and SetLoops with no count repeats them
        // forever. The arrow therefore bobs between two positions, one second each way. The three
        // tweens below do the same.
        var guideArrowTween = CreateTween();
        guideArrowTween.TweenProperty(GetNode("DroneLight/GuideArrow"), "position:y", 77f, 1);
        guideArrowTween.TweenProperty(GetNode("DroneLight/GuideArrow"), "position:y", 59f, 1);
        guideArrowTween.SetLoops();

        var nextArrowTween = CreateTween();
        nextArrowTween.TweenProperty(GetNode("DroneLight/TalkText/NextArrow"), "position:y", 70f, 1);
        nextArrowTween.TweenProperty(GetNode("DroneLight/TalkText/NextArrow"), "position:y", 57f, 1);
        nextArrowTween.SetLoops();

        var menuGuideArrowTween = CreateTween();
        menuGuideArrowTween.TweenProperty(_guideArrowDrone, "position:y", 633f, 1);
        menuGuideArrowTween.TweenProperty(_guideArrowDrone, "position:y", 660f, 1);
        menuGuideArrowTween.SetLoops();

        var chestArrowTween = CreateTween();
        chestArrowTween.TweenProperty(_chestArrow, "position:x", 591f, 1);
        chestArrowTween.TweenProperty(_chestArrow, "position:x", 566f, 1);
        chestArrowTween.SetLoops();
        
        // Restores the guide display if a quest was already active when the menu entered the tree.
        if(GuideSystem.Instance.currentQuest != null)
            SetQuestData(GuideSystem.Instance.currentQuest);
        
        // Paired with the Disconnect in _ExitTree so the global singleton stops calling
        // OnChestPiled after this node leaves the tree.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PileChest,Callable.From<int, int>(OnChestPiled));

        AchievementSystem.Instance.UpdateAllRedPoint();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PileChest,Callable.From<int, int>(OnChestPiled));
    }

    /// <summary>
    /// Centres the selection on the button by adding half its size to its top-left global position,
    /// and matches its size.
    /// </summary>
    void AddButtonEnter(string path)
    {
        var button = GetNode<TextureButton>(path);
        button.MouseEntered += () =>
        {
            _selection.MoveTo(button.GlobalPosition + button.Size * 0.5f, button.Size);
        };
    }

    /// <summary>
    /// Acts only in SingleGuide or SecondGuide. In NormalMenu or Talk nothing happens and the
    /// callback is never invoked. After the visible bubble finishes collecting the reward, the
    /// quest is cleared first, which returns the panel to NormalMenu, and then the callback runs.
    /// </summary>
    public void FinishQuest(Action callback)
    {
        if(_displayMode == DisplayMode.SingleGuide)
        {
            _singleQuestBubble.FinishQuestCollectReward(()=>
            {
                SetQuestData(null);
                callback?.Invoke();
            });
            _selection.Visible = false;
        } else if(_displayMode == DisplayMode.SecondGuide)
        {
            _secondQuestBubble.FinishQuestCollectReward(()=>
            {
                SetQuestData(null);
                callback?.Invoke();
            });
            _selection.Visible = false;
        }
    }
    /// <summary>
    /// A null quest returns to the plain menu and reports GuideQuestToggle 0. A quest arriving from
    /// NormalMenu or Talk uses the bubble-only SingleGuide mode and reports 1. A quest arriving
    /// while a guide mode is already showing uses SecondGuide with the buttons and reports 2.
    /// </summary>
    public void SetQuestData(Quest quest)
    {
        // Assigned before SetDisplayMode runs so that its arrow checks see the new quest.
        _currentQuest = quest;
        if(quest == null)
        {
            SetDisplayMode(DisplayMode.NormalMenu);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.GuideQuestToggle, 0);
        }
        else
        {
            if(_displayMode == DisplayMode.NormalMenu || _displayMode == DisplayMode.Talk)
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.GuideQuestToggle, 1);
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.DroneLightToggle, 1);
                SetDisplayMode(DisplayMode.SingleGuide);
                _selection.Visible = false;                
            }
            else
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.GuideQuestToggle, 2);
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.DroneLightToggle, 2);
                SetDisplayMode(DisplayMode.SecondGuide);
                _selection.Visible = true;
            }
            _droneLight.Visible = true;
            var tween = CreateTween();
            // Both bubbles get the grow-in tween whichever one is visible, the second one over 0.5
            // s and the single one over 0.2 s.
            tween.TweenProperty(GetNode("DroneLight/SecondQuestBubble"), "scale", Vector2.One, 0.5f).From(Vector2.One * 0.5f);
            var tween1 = CreateTween();
            tween1.TweenProperty(GetNode("DroneLight/SingleQuestBubble"), "scale", Vector2.One, 0.2f).From(Vector2.One * 0.5f);
            Misc.Log.Debug($"[MainMenu] SetQuestData questId: {quest.id} arrowGuide: {quest.arrowGuide}");
            // Places the guide arrow over the button that matches arrowGuide. An unrecognised
            // value leaves the arrow where it was.
            switch(quest.arrowGuide)
            {
            case "decoration":
                _guideArrow.Position = new(201, 59);
                break;
            case "lobby":
                _guideArrow.Position = new(47, 59);
                break;
            case "family":
                _guideArrow.Position = new(124, 59);
                break;
            case "save":
                _guideArrow.Position = new(276, 59);
                break;
            case "settings":
                _guideArrow.Position = new(357, 59);
                break;
            default:
                break;
            }
            // If the reward id is unknown, neither bubble is updated, so they keep whatever quest
            // they showed before.
            if(GameData.Instance.TryGetGameItem(quest.rewardId, out var gameItem))
            {
                _singleQuestBubble.SetQuest(quest.id, gameItem, quest.rewardCount);
                _secondQuestBubble.SetQuest(quest.id, gameItem, quest.rewardCount);
            }
            SoundSystem.Instance.PlaySound("ui/UI_View_Show.wav");
        }
    }

    /// <summary>
    /// Parses the markup into a tree and tweens an integer length from 0 to PureTextLength + 1 over
    /// one second. Each step writes tree.Substring(len) into the label, so any text types out in
    /// one second. The finish callback runs after the sweep completes.
    /// </summary>
    void DoTextTween(string ctx, Action finish)
    {
        var tree = RichTextTree.Create(ctx);
        var tw = CreateTween();
        tw.TweenMethod(Callable.From((int len) =>
        {
            _talkText.Text = tree.Substring(len);
        }), 0, tree.PureTextLength + 1, 1f);
        tw.TweenCallback(Callable.From(finish));
    }
    
    /// <summary>
    /// Opens the panel in Talk mode. IsTalking stays true until the typewriter tween finishes.
    /// </summary>
    public void ShowTalk(string text)
    {
        SetDisplayMode(DisplayMode.Talk);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.DroneLightToggle, 1);
        _droneLight.Visible = true;

        // Loops atk1 on track 2. OnDronePressed clears the track with an empty animation when the
        // drone is untoggled.
        _droneSprite.SetAnimation("atk1", true, 2);
        _selection.Visible = false;

        _greenLight.StartBlink();

        _isTalking = true;
        DoTextTween(text, () =>
        {
            _isTalking = false;
        });
        var tween = CreateTween();
        tween.TweenProperty(GetNode("DroneLight"), "scale", Vector2.One, 0.2f).From(Vector2.One * 0.5f);
        SoundSystem.Instance.PlaySound("ui/UI_View_Show.wav");
    }

    /// <summary>
    /// Sets only the panel's children. _droneLight and _selection visibility are left to the
    /// callers.
    /// </summary>
    void SetDisplayMode(DisplayMode mode)
    {
        _displayMode = mode;
        switch(mode)
        {
        case DisplayMode.NormalMenu:
            _talkText.Visible = false;
            _buttonsContainer.Visible = true;
            _singleQuestBubble.Visible = false;
            _secondQuestBubble.Visible = false;
            // This check always returns false, so in NormalMenu and Talk the guide arrow stays
            // hidden unless SetupMenuGuideArrow shows it afterwards.
            _guideArrow.Visible = CheckShowSecondGuideGuideArrowTalk();
            _guideArrowDrone.Visible = false;
            _chestArrow.Visible = false;
            break;
        case DisplayMode.Talk:
            _talkText.Visible = true;
            _buttonsContainer.Visible = false;
            _singleQuestBubble.Visible = false;
            _secondQuestBubble.Visible = false;
            _guideArrow.Visible = CheckShowSecondGuideGuideArrowTalk();
            _guideArrowDrone.Visible = ShouldShowGuideArrowDroneTalk();
            _chestArrow.Visible = false;
            break;
        case DisplayMode.SingleGuide:
            _talkText.Visible = false;
            _buttonsContainer.Visible = false;
            _singleQuestBubble.Visible = true;
            _secondQuestBubble.Visible = false;
            _guideArrow.Visible = false;
            _guideArrowDrone.Visible = ShouldShowGuideArrowDrone();
            _chestArrow.Visible = ShouldShowChestArrow();
            break;
        case DisplayMode.SecondGuide:
            _talkText.Visible = false;
            _buttonsContainer.Visible = true;
            _singleQuestBubble.Visible = false;
            _secondQuestBubble.Visible = true;
            _guideArrow.Visible = CheckShowSecondGuideGuideArrow();
            _guideArrowDrone.Visible = false;
            _chestArrow.Visible = ShouldShowChestArrow();
            break;
        }
    }

    /// <summary>
    /// Points at the chest stack only during open_chest_quest and only while at least one chest is
    /// stacked. OnPreOpened hides the arrow once a chest is opened.
    /// </summary>
    bool ShouldShowChestArrow()
    {
        if(_currentQuest == null) return false;
        if(_currentQuest.id == "open_chest_quest" && _chests.Count > 0)
        {
            return true;
        }
        return false;
    }

    bool CheckShowSecondGuideGuideArrowTalk()
    {
        return false;
    }

    /// <summary>
    /// Used in SecondGuide, where the buttons are visible. marriage_quest shows the arrow only
    /// while the Main/Lobby node is hidden. Any of the five listed arrowGuide values always shows
    /// it.
    /// </summary>
    bool CheckShowSecondGuideGuideArrow()
    {
        if(_currentQuest == null) return false;
        var lobbyVisible = GetTree().Root.GetNode<Node2D>("Main/Lobby").Visible;
        if(_currentQuest.id == "marriage_quest" && !lobbyVisible)
        {
            return true;
        }
        if(_currentQuest.arrowGuide == "decoration"
            || _currentQuest.arrowGuide == "family"
            || _currentQuest.arrowGuide == "save"
            || _currentQuest.arrowGuide == "settings"
            || _currentQuest.arrowGuide == "lobby")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// True while the guide is unfinished and its current step is marked OpenLobby. Talk mode then
    /// shows the drone arrow, and SetupMenuGuideArrow puts the guide arrow over the lobby button.
    /// </summary>
    bool ShouldShowGuideArrowDroneTalk()
    {
        if(!GuideSystem.Instance.IsGuideFinished() && GuideSystem.Instance.currentGuide.Mark == GuideSystem.EGuideMark.OpenLobby)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Shows the drone arrow in SingleGuide while the window the quest needs is not open, which
    /// prompts the player to open the menu first. The two lobby quests also require the lobby to be
    /// closed.
    /// </summary>
    bool ShouldShowGuideArrowDrone()
    {
        if(_currentQuest == null) return false;
        
        var lobbyIsOpen = Lobby.IsLobbyOpen();
        if(_currentQuest.id == "lobby_choose_eggo_quest" && !lobbyIsOpen && !HUD.Instance.TryFindView("lobby_list_window", out var lobbyListWindow))
        {
            return true;
        }
        if(_currentQuest.id == "lobby_confirm_eggo_quest" && !lobbyIsOpen && !HUD.Instance.TryFindView("lobby_list_window", out var confirmListWindow))
        {
            return true;
        }
        if(_currentQuest.id == "open_family_tree_quest" && !HUD.Instance.TryFindView("family_window", out var familyWindow))
        {
            return true;
        }
        if(_currentQuest.id == "change_size_quest" && !HUD.Instance.TryFindView("settings_window", out var settingsWindow))
        {
            return true;
        }
        if(_currentQuest.arrowGuide == "decoration"
            || _currentQuest.arrowGuide == "family"
            || _currentQuest.arrowGuide == "save"
            )
        {
            return true;
        }
        return false;
    }

    public override void _Process(double delta)
    {
        // Runs every frame so the chest stack stays on the drone through its idle animation and
        // the bounce tween.
        _chestRoot.GlobalPosition = _droneSignal.GlobalPosition + _chestDroneOffset;

        if (_curChestState == ChestState.Open)
        {
            // Open waits 0.68 s after the last OnPreOpened before RefreshChest drops the remaining
            // chests. A new pre-open during the wait restarts the timer.
            if (Time.GetUnixTimeFromSystem() - _refreshDelayStartTime >= 0.68)
            {
                _curChestState = ChestState.Fall;
                RefreshChest();
            }
        }

        if (_curChestState == ChestState.Fall)
        {
            // The bounce fires once per Fall, as soon as the first moving chest lands.
            if (!_isDroneTweened && Time.GetUnixTimeFromSystem() >= _minFallEndTime)
            {
                _isDroneTweened = true;

                var tween = CreateTween();

                var fallDuration = 0.2f;
                // For example, a velocity of 1 moves the drone 20 + 30 = 50 px and a velocity of 4
                // moves it 80 px. It drops over 0.2 s and rises back over 0.4 s.
                var moveDistance = 20 + Mathf.Sqrt(_totalFallVelocity) * 30;
                var originalDronePosition = _droneButton.GlobalPosition;

                tween
                    .TweenProperty(_droneButton, "global_position",
                        originalDronePosition + new Vector2(0, moveDistance), fallDuration).SetEase(Tween.EaseType.In)
                    .SetTrans(Tween.TransitionType.Sine);
                tween
                    .TweenProperty(_droneButton, "global_position", originalDronePosition, fallDuration * 2)
                    .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Sine);
            }

            // When the last chest has landed, the stack reports its new top. That is the floored
            // global Y of the highest chest, or 530 when no chests remain. It also clears the
            // opened flag that OnPreOpened set.
            if (Time.GetUnixTimeFromSystem() >= _maxFallEndTime)
            {
                _curChestState = ChestState.Normal;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.ChestHeight, _chests.Count == 0 ? 530 : Mathf.FloorToInt(_chests[^1].GlobalPosition.Y));
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.ChestOpenedToggle, 0);

            }
        }
    }


    /// <summary>
    /// Chests may be opened in Normal or during the Open delay, but not while the stack is falling.
    /// </summary>
    bool OnCanOpen()
    {
        return _curChestState == ChestState.Normal || _curChestState == ChestState.Open;
    }

    /// <summary>
    /// Stacks a new chest one ChestHeight above the current top, or at BottomChestY when the stack
    /// is empty, with 0 to 20 px of random horizontal jitter. It hooks the chest's open and spawn
    /// events, then reports the new stack height.
    /// </summary>
    public void OnChestPiled(int rarity, int itemId)
    {
        var chest = _chestScene.Instantiate() as Chest;
        if (chest == null)
        {
            GD.Print("couldn't instantiate chest");
            return;
        }

        _chestRoot.AddChild(chest);
        chest.Position = _chests.Count == 0 ? new Vector2(0, BottomChestY) : new Vector2(0, _chests[^1].Position.Y - ChestHeight);
        chest.Position += new Vector2(GD.Randf() * 20, 0);

        chest.PreOpen += OnPreOpened;
        chest.PostOpen += OnPostOpened;
        chest.CanOpen += OnCanOpen;
        chest.ItemSpawned += OnItemSpawned;
        chest.Rarity = rarity;
        chest.ForcedItemId = itemId;
        _chests.Add(chest);

        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.ChestHeight, Mathf.FloorToInt(chest.GlobalPosition.Y));

        // During Fall the top chest may still be above its slot, so the new chest can start high.
        // It is tweened to its own slot, worked out from the count. For example, with three chests
        // the new one goes to 409 - 124 = 285.
        if (_curChestState == ChestState.Fall)
        {

            var newY = BottomChestY - (ChestHeight * (_chests.Count - 1));
            var diff = newY - chest.Position.Y;
            if (diff > 0.01f)
            {

                var chestTween = CreateTween();

                // Unlike RefreshChest, this time has no Friction term. A drop of 248 px, four
                // heights, takes 0.08 × 2 = 0.16 s.
                var time = FallSpeed * Mathf.Sqrt(diff / ChestHeight);

                chestTween
                    .TweenProperty(chest, "position", new Vector2(chest.Position.X, newY), time).SetEase(Tween.EaseType.In)
                    .SetTrans(Tween.TransitionType.Sine);
                chestTween.TweenCallback(Callable.From(() =>
                {
                }));

                // Moves the end of Fall so that _Process does not return to Normal before this
                // chest lands.
                _maxFallEndTime = Time.GetUnixTimeFromSystem() + time;
            }
        }
        // Spawns the dust at the chest's bottom edge, 50 px in from its left.
        PlayDustEffect(chest.Position + new Vector2(50,ChestHeight));
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ChestFound);
    }

    /// <summary>
    /// Loads and instantiates a fresh dust cloud scene on each call, scaled to 0.65 inside
    /// ChestRoot.
    /// </summary>
    void PlayDustEffect(Vector2 pos)
    {
        Log.Debug($"[MainMenu] PlayDustEffect {pos}");
        var scene = GD.Load<PackedScene>("res://effects/dust_cloud/dust_cloud.tscn");
        var dustCloud = scene.Instantiate<Effect.DustCloud>();
        _chestRoot.AddChild(dustCloud);
        dustCloud.Position = pos;
        dustCloud.Scale = new(0.65f, 0.65f);
        dustCloud.Play();
    }

    /// <summary>
    /// Starts the Open delay that _Process measures. It reports ChestOpenedToggle 1, which _Process
    /// resets to 0 when the fall ends.
    /// </summary>
    void OnPreOpened(Chest chest)
    {
        GD.Print($"OnPreOpened chest: {chest}");
        if(_chestArrow.Visible)
        {
            _chestArrow.Visible = false;
        }
        _refreshDelayStartTime = Time.GetUnixTimeFromSystem();

        var index = _chests.IndexOf(chest);

        _curChestState = ChestState.Open;
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.ChestOpenedToggle, 1);
    
    }

    /// <summary>
    /// Removing the chest here means RefreshChest recomputes slots only for the chests that remain.
    /// </summary>
    void OnPostOpened(Chest chest)
    {
        _chests.Remove(chest);
    }

    /// <summary>
    /// The item appears where the chest spawned it. Its target is the drone horn point converted
    /// into ChestRoot's local coordinates, so it flies toward the drone.
    /// </summary>
    void OnItemSpawned(GameItem gameItem, Vector2 position)
    {
        var item = _chestItemScene.Instantiate() as ChestItem;
        if (item == null) return;
        item.SetData(gameItem,1);
        item.GlobalScale = new Vector2(0.65f, 0.65f);
        _chestRoot.AddChild(item);
        item.GlobalPosition = position;
        item.TargetPosition = _chestRoot.MakeCanvasPositionLocal(DroneHornPoint.GlobalPosition);
    }

    /// <summary>
    /// Walks the chests from the bottom up, with i as the one-based slot. Chests already at or
    /// below their slot are skipped. Each moving chest takes longer as more chests move, so higher
    /// ones land later. For example, the first mover dropping one height takes 0.08 × sqrt(1 + 5) ≈
    /// 0.196 s, and the second takes 0.08 × sqrt(1 + 10) ≈ 0.265 s.
    /// </summary>
    void RefreshChest()
    {
        
        _isDroneTweened = false;
        
        var i = 0;
        // If no chest moves, _maxFallEndTime is now and _minFallEndTime stays -1. The drone then
        // makes its minimum 20 px bounce and Fall ends on the next frame.
        _maxFallEndTime = Time.GetUnixTimeFromSystem();
        _minFallEndTime = -1;
        _totalFallVelocity = 0;
        _totalFallCount = 0;

        foreach (var chest in _chests)
        {

            i += 1;

            var y = BottomChestY - (ChestHeight * (i - 1));
            var diff = y - chest.Position.Y;
            if (diff <= 0.01f)
            {
                //it was already on the ground
                continue;
            }

            _totalFallCount += 1;

            //apply positions

            var chestTween = CreateTween();

            chestTween.SetParallel(true);
            var time = FallSpeed * Mathf.Sqrt((diff / ChestHeight) + Friction * _totalFallCount);
            chestTween
                .TweenProperty(chest, "position", new Vector2(chest.Position.X, y), time).SetEase(Tween.EaseType.In)
                .SetTrans(Tween.TransitionType.Sine);

            if (_minFallEndTime < 0) _minFallEndTime = Time.GetUnixTimeFromSystem() + time;

            // Only the top chest sets the end time and adds its drop, counted in whole chest
            // heights rounded up, to the bounce velocity.
            if (i == _chests.Count)
            {
                _maxFallEndTime = Time.GetUnixTimeFromSystem() + time;
                _totalFallVelocity += Mathf.CeilToInt(diff / ChestHeight);
            }
        }
    }

    /// <summary>
    /// Uses the same position as the lobby case in SetQuestData, putting the arrow over the lobby
    /// button.
    /// </summary>
    void SetupMenuGuideArrow()
    {
        if(ShouldShowGuideArrowDroneTalk())
        {
            _guideArrow.Position = new(47, 59);
            _guideArrow.Visible = true;
        }
    }

    /// <summary>
    /// The press sound plays even when the guide blocks the menu. With a quest, opening shows
    /// SecondGuide with buttons and bubble, and closing falls back to the SingleGuide bubble with
    /// the panel still visible. Without a quest, opening shows the plain menu and closing hides the
    /// panel.
    /// </summary>
    public void OnDronePressed(bool toggledOn)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Press.wav");
        if(!GuideSystem.Instance.IsAbleToOpenMainMenu())
        {
            return;
        }
        if(toggledOn) {
            if(_currentQuest != null)
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.GuideQuestToggle, 2);
                SetDisplayMode(DisplayMode.SecondGuide);
            }
            else
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.GuideQuestToggle, 1);
                SetDisplayMode(DisplayMode.NormalMenu);
            }
            SetupMenuGuideArrow();
            _droneLight.Visible = true;
            _droneSprite.SetAnimation("atk1", true, 2);

            _greenLight.StartBlink();

        } else {
            GD.Print($"OnDronePressed: _currentQuest: {_currentQuest}");
            if(_currentQuest != null)
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.GuideQuestToggle, 1);
                SetDisplayMode(DisplayMode.SingleGuide);
                _droneLight.Visible = true;
            }
            else
            {
                _droneLight.Visible = false;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.DroneLightToggle, 0);
            }
            
            _droneSprite.GetAnimationState().SetEmptyAnimation(2,0);
            _selection.Visible = false;

            _greenLight.StopBlink();
        }
    }

    /// <summary>
    /// Hover swaps in the outlined gear skin, speeds up the gear track and starts the looping hover
    /// sound. The exit handler reverses all three.
    /// </summary>
    public void OnDroneMouseEntered()
    {
        _droneSprite.GetSkeleton().SetSkin(_outlinedGearSkin);
        _droneSprite.GetSkeleton().SetToSetupPose();
        _droneSprite.GetAnimationState().GetCurrent(1).SetTimeScale(MaxGearRotationSpeed);
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Hover_In.wav");
        _hoverLoopSound.Play();
    }
    public void OnDroneMouseExited()
    {
        _droneSprite.GetSkeleton().SetSkin( _normalGearSkin);
        _droneSprite.GetSkeleton().SetToSetupPose();
        _droneSprite.GetAnimationState().GetCurrent(1).SetTimeScale(MinGearRotationSpeed);
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Hover_Out.wav");
        _hoverLoopSound.Stop();
    }

    public void OnButtonHover()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Hover.wav");
    }

    public void OnShopPressed()
    {
        // open shop
        GD.Print("OnShopPressed");
        // Each menu action opens its HUD window and unpresses the drone. SetPressed, unlike
        // SetPressedNoSignal, emits toggled, so any handler on that signal sees the drone turned
        // off.
        HUD.Instance.Open("shop_window");
        _droneButton.SetPressed(false);
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
    }

    public void OnBagPressed()
    {
        // open bag
        GD.Print("OnBagPressed");
        HUD.Instance.Open("bag_window");
        _droneButton.SetPressed(false);
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
    }

    public void OnSavePressed()
    {
        HUD.Instance.Open("save_window");
        _droneButton.SetPressed(false);
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
    }

    public void OnSettingPressed()
    {
        HUD.Instance.Open("settings_window");
        _droneButton.SetPressed(false);
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
    }

    /// <summary>
    /// An adult in the wild during the travel guide is refused with the tip message. Egg, baby and
    /// youth phases are refused the same way. Otherwise the wild selector is closed before the
    /// lobby list opens, and the drone is unpressed only in that case.
    /// </summary>
    public void OnLobbyPressed()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        if (
            GuideSystem.Instance.IsInTravelGuide() 
            && Player.Instance.IsInWild 
            && Player.Instance.CurPhase == Player.PlayerPhase.Adult)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("BabyEggoCannotGoToLobby"));
            return;
        }
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg ||  Player.Instance.CurPhase == Player.PlayerPhase.Baby || Player.Instance.CurPhase == Player.PlayerPhase.Youth)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("BabyEggoCannotGoToLobby"));
        }
        else
        {
            if(HUD.Instance.TryFindView("wild_selector", out var node))
            {
                HUD.Instance.Close("wild_selector");
            }
            HUD.Instance.Open("lobby_list_window");
            _droneButton.SetPressed(false);
        }
    }

    /// <summary>
    /// Stops early when the incubation check fails. Otherwise the opened view is cast to
    /// FamilyWindow and switched to the item collection.
    /// </summary>
    public void OnCollectionPressed()
    {
        if (!Player.Instance.CheckEggoIsIncubate(true))
            return;
        var win = HUD.Instance.Open("family_window") as FamilyWindow;
        win.SetupItemCollection();
    }

    public void OnQuitPressed()
    {
        _quitPopupView.Visible = true;
    }

    public void OnVisitOtherClicked()
    {
        // Apart from the incubation check up front, this follows OnLobbyPressed's phase rule and
        // opens the visit list instead.
        if (!Player.Instance.CheckEggoIsIncubate(true))
            return;
        
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg ||  Player.Instance.CurPhase == Player.PlayerPhase.Baby || Player.Instance.CurPhase == Player.PlayerPhase.Youth)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("BabyEggoCannotGoToLobby"));
        }
        else
        {
            if(HUD.Instance.TryFindView("wild_selector", out var node))
            {
                HUD.Instance.Close("wild_selector");
            }
            HUD.Instance.Open("visit_lobby_list_window");
            _droneButton.SetPressed(false);
        }
    }

    public void OnDecorationClicked()
    {
        if (!Player.Instance.CheckEggoIsIncubate(true))
            return;
        HUD.Instance.Open("decoration_window");
    }
    
    /// <summary>
    /// Sends the window-close-request notification through the whole tree before quitting, so nodes
    /// that react to it get to run.
    /// </summary>
    void OnBtnQuitGameConfirmClick()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        GetTree().Root.PropagateNotification((int)NotificationWMCloseRequest);
        GetTree().Quit();
    }
    /// <summary>
    /// Hides the popup without any other change, leaving the game running.
    /// </summary>
    void OnBtnQuitGameCancelClick()
    {
        _quitPopupView.Visible = false;
    }
}

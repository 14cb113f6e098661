/*
 * Runs the side-scrolling wild travel sequence: it owns the background controllers, grouped in
 * threes per map, and decides what the player meets next while walking. SetWild picks the map and
 * phase and StartWild starts the rolling and the stage clock, which _Process advances while it
 * also slides dropped-item sprites, the sign and the flag to the right. Each time the player asks
 * through OnCheckPlayerNextWildState, it either walks, queues a dropped item, starts an event, or
 * places a sign (attribute check) or a flag (last phase). Sign, flag and trip-end handlers
 * subscribe to player events one at a time and unsubscribe themselves when they fire. Dropped
 * items go into two queues filled in the same order, and OnPickedUp drains them in pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.UI;
using GameItem = SELVILOR.Core.GameItem;

namespace SELVILOR.World;

public partial class WildController : Node2D
{
    /// <summary>
    /// Local position used as the pickup line: dirt sprites spawn to its left, and OnPickedUp
    /// accepts the front sprite only once it reaches this X.
    /// </summary>
    [Export] public Marker2D ItemPickedUpPosition;
    /// <summary>
    /// The flag and the sign are placed 0.75 * 300 = 225 px left of this marker, then drift right
    /// while rolling.
    /// </summary>
    [Export] public Marker2D FlagAndSignPosition;
    /// <summary>
    /// The gift box drops here, and reward items spawn 60 px above it.
    /// </summary>
    [Export] public Marker2D GiftBoxPosition;

    [Export] private WildProgressBar _wildProgressBar;

    [Export] private PackedScene _itemScene;
    private List<BackgroundController> _backgroundControllers;
    /// <summary>
    /// Copied into every background controller; movement in this class always uses index 4 (300
    /// px/s).
    /// </summary>
    private readonly float[] _speed = { 150, 200, 250, 300, 300 };
    private BackgroundController _curBackgroundController;

    private Sprite2D _flag;
    private Sprite2D _sign;
    private ToyGiftBox _giftBox;
    private Texture2D _normalGiftTexture;
    private Texture2D _completeGiftTexture;

    private SELVILOR.Core.Player _player;

    /// <summary>
    /// Equals mapIdx * WildPhaseCnt + phaseIdx; it indexes _backgroundControllers, and %
    /// WildPhaseCnt gives the phase within the map.
    /// </summary>
    private int _curBgIdx;
    /// <summary>
    /// Stage within the current phase, 0 to 2; the progress-bar slot is phase * WildStageCnt +
    /// stage.
    /// </summary>
    private int _curStageIdx;

    /// <summary>
    /// Maps a map id (1-based), then a phase index 0..2, to the candidate item ids for junk drops.
    /// </summary>
    public static Dictionary<int, Dictionary<int, List<int>>> TrashPhaseConfig = new Dictionary<int, Dictionary<int, List<int>>>
    {
        { 1, new Dictionary<int, List<int>>
        {
            { 0, new List<int> { 101, 105, 106, 107 } },
            { 1, new List<int> { 102, 103, 101, 107 } },
            { 2, new List<int> { 208, 104, 102, 103 } }
        } },
        { 2, new Dictionary<int, List<int>>
        {
            { 0, new List<int> { 209, 210, 211, 212 } },
            { 1, new List<int> { 213, 215, 210, 211 } },
            { 2, new List<int> { 214, 216, 213, 215 } }
        } },
        { 3, new Dictionary<int, List<int>>
        {
            { 0, new List<int> { 217, 224, 225, 226 } },
            { 1, new List<int> { 227, 228, 224, 226 } },
            { 2, new List<int> { 229, 230, 227, 228 } }
        } },
        { 4, new Dictionary<int, List<int>>
        {
            { 0, new List<int> { 218, 219, 220, 221 } },
            { 1, new List<int> { 222, 231, 219, 221 } },
            { 2, new List<int> { 232, 223, 222, 231 } }
        } }
    };
    
    /// <summary>
    /// Filled in step with _itemSprites, so the front item always matches the front sprite.
    /// </summary>
    private Queue<SELVILOR.Core.GameItem> _wildItems;
    private Queue<Sprite2D> _itemSprites;

    /// <summary>
    /// Gets one entry per drop roll: 51350 when a chest pick was forced, otherwise -1.
    /// </summary>
    public Queue<int> ChestItemIds;

    /// <summary>
    /// Number of SetUpDroppedItem calls that return without a drop before the next drop is rolled.
    /// </summary>
    private int GetItemDropCountDown()
    {
        return MathUtils.RandomRangeInt(3, 11);
    }

    /// <summary>
    /// SetUpEvent calls this; a missing factory or a null result makes the player walk on instead.
    /// </summary>
    public Func<SELVILOR.Core.Event, WildEvent> WildEventSetUp; // WildEvent 工厂函数
    private WildEvent _wildEvent;


    private int _itemDroppedCooldown;
    private int _itemDroppedCountDown;

    /// <summary>
    /// Cycles through 0, 1, 2 so that every three junk-pile queries share one shuffle list.
    /// </summary>
    private int _junkPileQueryCnt;
    private List<int> _curJunkPileOrderList;
    
    /// <summary>
    /// NPC character ids already picked on this map; SetWild clears it so NPCs are not repeated
    /// within one map.
    /// </summary>
    private List<int> _npcMetIndexList;

    /// <summary>
    /// Elapsed stage time is _stageCurTime - _stageStartTime; both start at the Unix time, and then
    /// only _Process adds delta to the current value.
    /// </summary>
    private double _stageStartTime;
    private double _stageCurTime;
    /// <summary>
    /// Normally 180 s; the TryToFindNpc signal lowers it to 5 s for the running stage.
    /// </summary>
    private double _nextStageInterval;

    private bool _isRolling;

    private List<int> _requiredAttributes;

    public Action TimeMachineTripEnded;
    private bool _isTimeMachineTrip;
    /// <summary>
    /// Phase to return to when a time machine trip ends, saved before SetBackgrounds overwrites
    /// _curBgIdx.
    /// </summary>
    private int _lastPhaseIdxBeforeTrip;

    /// <summary>
    /// Seconds of stage time before the next stage event or marker is offered.
    /// </summary>
    private const float WildStageTriggerInterval = 180f;
    /// <summary>
    /// On a time machine trip, the trip ends once this much stage time has passed.
    /// </summary>
    private const float WildTripDuration = 120f;

    public enum TripEnum
    {
        None,
        StartTrip,
        EndTrip
    }
    
    /// <summary>
    /// Three phases per map and three stage slots per phase, so each map has nine progress-bar
    /// slots.
    /// </summary>
    private const int WildPhaseCnt = 3;
    private const int WildStageCnt = WildPhaseCnt;
    private Map _currentMap;

    /// <summary>
    /// Set by global signals and consumed by the next drop roll in SetUpDroppedItem.
    /// </summary>
    private bool _isNextPickAChest;
    private bool _isNextPickATrash;

    /// <summary>
    /// Caches the flag, sign, gift box and textures, then collects the backgrounds; InitBackgrounds
    /// must run before SetWild or StartWild index into the list.
    /// </summary>
    public override void _Ready()
    {
        _flag = GetNode<Sprite2D>("Flag");
        _flag.Visible = false;
        _sign = GetNode<Sprite2D>("Sign");
        _sign.Visible = false;
        _giftBox = GetNode<ToyGiftBox>("WildGiftBox");
        _normalGiftTexture =
            ResourceLoader.Load<Texture2D>("res://textures/ui/wild_progress/wild_reward_normal.png",
                cacheMode: ResourceLoader.CacheMode.Reuse);
        _completeGiftTexture =
            ResourceLoader.Load<Texture2D>("res://textures/ui/wild_progress/wild_reward_complete.png",
                cacheMode: ResourceLoader.CacheMode.Reuse);

        _wildItems = new Queue<SELVILOR.Core.GameItem>();
        _itemSprites = new Queue<Sprite2D>();
        ChestItemIds = new Queue<int>();
        _npcMetIndexList = new List<int>();
        _curJunkPileOrderList = new List<int>();
        
        InitBackgrounds();

        _itemDroppedCountDown = GetItemDropCountDown();

        // The global requests only set flags here; they take effect on later drop rolls or stage
        // checks.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.TryToPickTrash, Callable.From(OnTryToPickTrash));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.TryToPickChest, Callable.From(OnTryToPickChest));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.TryToFindNpc, Callable.From(OnTryToFindNpc));
    }

    /// <summary>
    /// Does nothing unless rolling. Stage time does not grow during the travel guide, so time spent
    /// there does not count toward the next stage.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_isRolling) return;
        if (!GuideSystem.Instance.IsInTravelGuide())
        {
            _stageCurTime += delta;
        }

        if (_itemSprites.Count > 0)
        {
            foreach (var t in _itemSprites)
            {
                // Sprites move in local space at 300 px/s toward ItemPickedUpPosition.
                t.Position += new Vector2(_speed[4] * (float)delta, 0);
            }
        }

        if (_sign.Visible)
        {
            _sign.GlobalPosition += new Vector2(_speed[4] * (float)delta, 0);
        }

        if (_flag.Visible)
        {
            _flag.GlobalPosition += new Vector2(_speed[4] * (float)delta, 0);
        }
    }

    /// <summary>
    /// A plain entry starts at phase 0 and records travel start. StartTrip saves the current phase
    /// and jumps to a random phase 0..2. EndTrip returns to the saved phase. Every path resets the
    /// stage to 0 and clears the met NPCs.
    /// </summary>
    public void SetWild(int mapIdx, SELVILOR.Core.Player player, TripEnum tripType = TripEnum.None)
    {
        _player = player;
        _isTimeMachineTrip = tripType == TripEnum.StartTrip;
        int targetPhaseIdx = 0;
        switch (tripType)
        {
            // 正常进一个新地图取两两出现
            case TripEnum.None:
                AchievementSystem.Instance.StatTravelStart(mapIdx + 1);
                break;
            // 进时光机穿越历程取切换另一个三联图
            case TripEnum.StartTrip:
                // Must be read before SetBackgrounds reassigns _curBgIdx; otherwise the phase of
                // the trip would be saved instead.
                _lastPhaseIdxBeforeTrip = _curBgIdx % WildPhaseCnt;
                targetPhaseIdx = Random.Shared.Next(WildPhaseCnt);
                break;
            // 曾经历过的三联图
            case TripEnum.EndTrip:
                targetPhaseIdx = _lastPhaseIdxBeforeTrip;
                break;
        }

        SetBackgrounds(mapIdx, targetPhaseIdx);
        _curStageIdx = 0;
        _npcMetIndexList.Clear();
        _wildProgressBar.SetBar();
    }

    /// <summary>
    /// Restarts the stage clock and the progress bar at the current slot. For example, map index 1
    /// in phase 1 gives _curBgIdx 4 and slot 4 % 3 * 3 + 0 = 3.
    /// </summary>
    public void StartWild()
    {
        StartRolling();
        _stageStartTime = Time.GetUnixTimeFromSystem();
        _stageCurTime = _stageStartTime;
        _nextStageInterval = WildStageTriggerInterval;
        ShowProgressBar();
        _wildProgressBar.StartBar(_curBgIdx % WildPhaseCnt * WildStageCnt + _curStageIdx, true,
            WildStageTriggerInterval);
    }

    public void EndWild()
    {
        StopRolling();
        HideProgressBar();
    }

    public void ShowProgressBar()
    {
        _wildProgressBar.Visible = true;
    }

    public void HideProgressBar()
    {
        _wildProgressBar.Visible = false;
    }

    /// <summary>
    /// Makes every background visible but transparent, shows only the chosen one, and hands each
    /// background the shared junk-pile shuffle callback. Map data is looked up by the 1-based id
    /// mapIdx + 1.
    /// </summary>
    private void SetBackgrounds(int mapIdx, int phaseIdx)
    {
        Godot.GD.Print($"WildController.SetBackgrounds(), map index is {mapIdx}, phase index is {phaseIdx}");
        foreach (var bg in _backgroundControllers)
        {
            bg.Visible = true;
            bg.SetAlpha(0);
            bg.SetJunkPiles(OnJunkPileShuffleQueried);
        }

        // For example, mapIdx 2 and phase 1 select background 7.
        _curBgIdx = mapIdx * WildPhaseCnt + phaseIdx;
        _curBackgroundController = _backgroundControllers[_curBgIdx];
        _curBackgroundController.SetAlpha(1f);

        // 切换地图数值配置
        if (!GameData.Instance.TryGetMap(mapIdx + 1, out _currentMap))
        {
            GD.PushError($"WildController: cannot find map with index {mapIdx + 1}");
        }
    }

    /// <summary>
    /// Moves to the next background in list order and restarts the stage clock. The bar slot wraps
    /// by phase, so from phase 1 of map 0 (_curBgIdx 1) it goes to _curBgIdx 2, slot 6.
    /// </summary>
    private void SwitchPhase()
    {
        var lastBgController = _curBackgroundController;
        _curBgIdx += 1;
        _curStageIdx = 0;
        _stageStartTime = Time.GetUnixTimeFromSystem();
        _stageCurTime = _stageStartTime;
        _nextStageInterval = WildStageTriggerInterval;
        _wildProgressBar.StartBar(_curBgIdx % WildPhaseCnt * WildStageCnt + _curStageIdx, true,
            WildStageTriggerInterval);

        _curBackgroundController = _backgroundControllers[_curBgIdx];
        _backgroundControllers[_curBgIdx - 1].Visible = false;
        _backgroundControllers[_curBgIdx].Visible = true;
        lastBgController.FadeOut();
        _curBackgroundController.FadeIn();
    }

    /// <summary>
    /// Pauses rolling, which freezes the stage clock and the moving sprites, while an event runs.
    /// </summary>
    public void OnEventStarted()
    {
        PauseRolling();
        _wildProgressBar.StartBar(_curBgIdx % WildPhaseCnt * WildStageCnt + _curStageIdx, false);
    }

    /// <summary>
    /// Advances to the next stage and gives it a fresh 180 s interval, undoing any 5 s shortcut.
    /// </summary>
    public void OnEventEnded()
    {
        StartRolling();
        _curStageIdx += 1;
        _stageStartTime = Time.GetUnixTimeFromSystem();
        _stageCurTime = _stageStartTime;
        _nextStageInterval = WildStageTriggerInterval;
        _wildProgressBar.StartBar(_curBgIdx % WildPhaseCnt * WildStageCnt + _curStageIdx, true,
            WildStageTriggerInterval);
    }
    
    public void StartRolling()
    {
        _isRolling = true;
        foreach (var bg in _backgroundControllers)
        {
            bg.StartRolling();
        }
    }

    /// <summary>
    /// When exactly one dropped sprite is still queued, it snaps to 0.32 * 300 = 96 px left of the
    /// pickup line. More than one queued sprite is logged as an error.
    /// </summary>
    private void StopRolling()
    {
        _isRolling = false;
        
        foreach (var bg in _backgroundControllers)
        {
            bg.StopRolling();
        }

        var cnt = _itemSprites.Count;
        if (cnt is <= 1 and not 0)
        {
            _itemSprites.Peek().Position =
                ItemPickedUpPosition.Position - new Vector2(_speed[4] * 0.32f, 0); //this value is magic
        }
        else
        {
            if(_itemSprites.Count > 1) GD.PushError($"queue count is now {_itemSprites.Count}");
        }
    }

    public void PauseRolling()
    {
        _isRolling = false;
        foreach (var bg in _backgroundControllers)
        {
            bg.PauseRolling();
        }
    }

    /// <summary>
    /// Unsubscribes first, so one SetUpSign subscription fires once. On success it shows the gift
    /// box, rewards the current phase's tier item, resumes rolling and switches phase. On failure
    /// the player enters YunDao, rolling stays paused, and the sign hides after 3 s. The timers
    /// process always, so they keep running while the tree is paused.
    /// </summary>
    private async void OnWildSignStateStarted()
    {
        _player.WildSignStateStarted -= OnWildSignStateStarted;
        PauseRolling();
        var curPhaseIdx = _curBgIdx % WildPhaseCnt;
        // Jumps the bar straight to the last stage slot of the current phase.
        _wildProgressBar.StartBar(curPhaseIdx * WildStageCnt + 2);
        
        // Computed before the waits, from the attributes as they are when the state starts. Adding
        // 0.01 before flooring lets 4.999 count as 5; the order is Strength, Intelligence, Charm,
        // Fortune.
        var isRewarded =
            Mathf.FloorToInt(_player.Strength + 0.01f) >= _requiredAttributes[0] &&
            Mathf.FloorToInt(_player.Intelligence + 0.01f) >= _requiredAttributes[1] &&
            Mathf.FloorToInt(_player.Charm + 0.01f) >= _requiredAttributes[2] &&
            Mathf.FloorToInt(_player.Fortune + 0.01f) >= _requiredAttributes[3];

        await ToSignal(GetTree().CreateTimer(0.5, processAlways: true),
            SceneTreeTimer.SignalName.Timeout);
        
        _player.PlayAttributeCheckDialogueAnim(_requiredAttributes.ToArray());

        await ToSignal(GetTree().CreateTimer(1.2, processAlways: true),
            SceneTreeTimer.SignalName.Timeout);

        if (isRewarded)
        {
            _giftBox.DropDown(GiftBoxPosition.GlobalPosition, _normalGiftTexture);
            await ToSignal(GetTree().CreateTimer(0.3, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);

            _player.PlaySearchAnim();
            await ToSignal(GetTree().CreateTimer(1.73, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);

            RewardItem(curPhaseIdx);
            await ToSignal(GetTree().CreateTimer(0.9, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);
            _player.SetState(SELVILOR.Core.Player.PlayerState.Walk);

            //成功即直接开启流动状态并直接切换情景
            StartRolling();
            SwitchPhase();

            await ToSignal(GetTree().CreateTimer(3, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);
            _sign.Visible = false;
        }
        else
        {
            _player.SetState(SELVILOR.Core.Player.PlayerState.YunDao);
            await ToSignal(GetTree().CreateTimer(3, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);
            _sign.Visible = false;
        }
    }

    /// <summary>
    /// phaseCnt indexes the map's tierItemIds and tierItemCounts. The ChestItem spawns at half
    /// scale above the gift box and targets the main menu's DroneHornPoint, converted to this
    /// canvas. Without a main menu it keeps no target.
    /// </summary>
    private void RewardItem(int phaseCnt)
    {
        if (!GameData.Instance.TryGetGameItem(_currentMap.tierItemIds[phaseCnt], out var tripItem))
            return;
        var chestItem = _itemScene.Instantiate() as ChestItem;
        
        if (chestItem == null)
        {
            GD.PrintErr("WildEvent: Chest item scene is null");
            return;
        }
        AddChild(chestItem);

        chestItem.GlobalScale = new Vector2(0.5f, 0.5f);
        chestItem.SetData(tripItem, _currentMap.tierItemCounts[phaseCnt], true);
        
        chestItem.GlobalPosition = GiftBoxPosition.GlobalPosition + new Vector2(0f, -60f);
        
        var mainMenu = HUD.Instance.Open("main_menu") as MainMenu;

        if (mainMenu == null)
        {
            GD.PrintErr("WildEvent: main menu is not found.");
        }
        else
            chestItem.TargetPosition = MakeCanvasPositionLocal(mainMenu.DroneHornPoint.GlobalPosition);
    }

    /// <summary>
    /// The final phase always rewards tier index 2 without an attribute check. It records travel
    /// end and leaves rolling paused.
    /// </summary>
    private async void OnWildFlagStateStarted()
    {
        _player.WildFlagStateStarted -= OnWildFlagStateStarted;

        PauseRolling();
        _giftBox.DropDown(GiftBoxPosition.GlobalPosition, _completeGiftTexture);
        await ToSignal(GetTree().CreateTimer(0.3, processAlways: true),
            SceneTreeTimer.SignalName.Timeout);

        _player.PlaySearchAnim();
        await ToSignal(GetTree().CreateTimer(1.73, processAlways: true),
            SceneTreeTimer.SignalName.Timeout);
        
        RewardItem(2);
        await ToSignal(GetTree().CreateTimer(0.9, processAlways: true),
            SceneTreeTimer.SignalName.Timeout);
        
        _player.SetState(SELVILOR.Core.Player.PlayerState.YunDao);

        AchievementSystem.Instance.StatTravelEnd(_currentMap.id);

        await ToSignal(GetTree().CreateTimer(3, processAlways: true),
            SceneTreeTimer.SignalName.Timeout);
        _flag.Visible = false;
    }


    /// <summary>
    /// Pauses rolling and hands control to whoever set TimeMachineTripEnded, which is expected to
    /// call SetWild with EndTrip.
    /// </summary>
    private void OnWildEndTripStateStarted()
    {
        _player.WildEndTripStateStarted -= OnWildEndTripStateStarted;
        PauseRolling();

        TimeMachineTripEnded.Invoke();
    }
    /// <summary>
    /// The first of every three calls refills the list with junkCnt random ints, and the next two
    /// get the same list instance. For example, calls 1 to 3 share one order and call 4 draws a new
    /// one.
    /// </summary>
    private List<int> OnJunkPileShuffleQueried(int junkCnt)
    {
        //一个trip中的有scroll的三个bg都会查询它们争取是同一份list。
        if (_junkPileQueryCnt == 0)
        {
            _curJunkPileOrderList.Clear();
            for (var i = 0; i < junkCnt; i++)
            {
                _curJunkPileOrderList.Add(Random.Shared.Next());
            }
        }

        _junkPileQueryCnt++;
        if (_junkPileQueryCnt == WildPhaseCnt) _junkPileQueryCnt = 0;

        return _curJunkPileOrderList;
    }

    /// <summary>
    /// Expects at least one queued drop. It returns null until the front sprite is within 0.1 px of
    /// the pickup X; then it frees that sprite and returns its paired item.
    /// </summary>
    public Core.GameItem OnPickedUp()
    {
        if (_itemSprites.Peek().Position.X < ItemPickedUpPosition.Position.X - 0.1f) return null;

        var sprite = _itemSprites.Dequeue();
        sprite.QueueFree();
        return _wildItems.Dequeue();
    }

    /// <summary>
    /// Checks run in this order: travel guide, trip timeout, stage interval not yet reached (drop
    /// roll), stages 0 and 1 (events), and finally a flag on the last phase or a sign otherwise.
    /// </summary>
    public SELVILOR.Core.Player.PlayerState OnCheckPlayerNextWildState()
    {
        if (GuideSystem.Instance.IsInTravelGuide())
        {
            if (GuideSystem.Instance.currentGuide != null &&
                GuideSystem.Instance.currentGuide.Mark == GuideSystem.EGuideMark.FindBear)
            {
                // In the FindBear guide step SetUpEvent replaces this id with 2.
                return SetUpEvent(1);
            }
            else
            {
                return SetUpDroppedItem();
            }
        }

        if (_isTimeMachineTrip && _stageCurTime - _stageStartTime >= WildTripDuration)
        {
            return SetUpTripEnding();
        }

        if (_stageCurTime - _stageStartTime < _nextStageInterval) 
        {
            return SetUpDroppedItem();
        }
        
        if (_curStageIdx < 2)
        {
            int eventIdx;
            if (_curStageIdx == 0)
            {
                // Unmet NPCs are drawn with equal weights of 1 each, and the pick is recorded so
                // later stage-0 events on this map skip it.
                var validNpcIdx = new List<int>();
                var weights = new List<float>();
                for (var i = 0; i < _currentMap.npcChaIdList.Length; i++)
                {
                    if (_npcMetIndexList.Contains(_currentMap.npcChaIdList[i])) 
                        continue;

                    validNpcIdx.Add(_currentMap.npcChaIdList[i]);
                    weights.Add(1);
                }
                eventIdx = validNpcIdx[MathUtils.RandomIndexViaWeight(weights.ToArray())];
                _npcMetIndexList.Add(eventIdx);
            }
            else
            {
                // Stage 1 uses the map's NPC object event, replaced by the time machine event with
                // probability timeMachineProb; for example, 0.2 gives a time machine about one
                // time in five.
                eventIdx = _currentMap.npcObjId;
                if (Random.Shared.NextSingle() < _currentMap.timeMachineProb)
                {
                    eventIdx = _currentMap.timeMachineId;
                }
            }

            return SetUpEvent(eventIdx);
        }

        // For example, _curBgIdx 5 is phase 2, the last one, so a flag appears; phases 0 and 1 get
        // a sign.
        var curPhaseIdx = _curBgIdx % WildPhaseCnt;
        if (curPhaseIdx == WildPhaseCnt - 1)
        {
            return SetUpFlag();
        }
        else
            return SetUpSign();
    }

    private SELVILOR.Core.Player.PlayerState SetUpTripEnding()
    {
        _player.WildEndTripStateStarted += OnWildEndTripStateStarted;
        return SELVILOR.Core.Player.PlayerState.WildEndTripIdle;
    }

    /// <summary>
    /// Places the flag 225 px left of the marker and waits for the player's flag state to start the
    /// final reward.
    /// </summary>
    private SELVILOR.Core.Player.PlayerState SetUpFlag()
    {
        _flag.Visible = true;
        _flag.GlobalPosition = FlagAndSignPosition.GlobalPosition - new Vector2(_speed[4] * 0.75f, 0);
        _player.WildFlagStateStarted += OnWildFlagStateStarted;
        return SELVILOR.Core.Player.PlayerState.WildFlagIdle;
    }


    /// <summary>
    /// The required values come from the map's per-phase config and are shown on the sign; the same
    /// list is checked later in OnWildSignStateStarted.
    /// </summary>
    private SELVILOR.Core.Player.PlayerState SetUpSign()
    {
        _sign.Visible = true;
        _sign.GlobalPosition = FlagAndSignPosition.GlobalPosition - new Vector2(_speed[4] * 0.75f, 0);
        _requiredAttributes = GameData.GetRequiredAttributeValues(_currentMap.phaseRequiredAttributes[_curBgIdx % WildPhaseCnt]).ToList();
        _sign.GetNode<AttributeCheckInfo>("AttributeCheckInfo")
            .ShowAttributes(_requiredAttributes.ToArray());
        _player.WildSignStateStarted += OnWildSignStateStarted;
        return SELVILOR.Core.Player.PlayerState.WildSignIdle;
    }

    /// <summary>
    /// The guide can force event 2. A missing event or a missing WildEvent gives Walk; otherwise
    /// the event is configured with the current map and the player idles in the event.
    /// </summary>
    private SELVILOR.Core.Player.PlayerState SetUpEvent(int eventIdx)
    {
        //指引
        if (GuideSystem.Instance.CheckIsGuideFindBearStep())
        {
            eventIdx = 2;
        }
        if (!GameData.Instance.TryFindEvent(eventIdx, out var curEvent))
        {
            GD.PushError($"Map index {_currentMap.id}'s event id {eventIdx} not found");
            return SELVILOR.Core.Player.PlayerState.Walk;
        }

        _wildEvent = WildEventSetUp?.Invoke(curEvent);
        
        if (_wildEvent == null)
        {
            GD.PrintErr("WildController: WildEvent is null.");
            return SELVILOR.Core.Player.PlayerState.Walk;
        }
        
        _wildEvent.InitEventConfig(curEvent, _currentMap);
        return SELVILOR.Core.Player.PlayerState.InEventIdle;
    }

    /// <summary>
    /// Returns a rarity from 1 to 5 by weight for the current map id; map 4 favours rarity 2, the
    /// other maps favour rarity 1.
    /// </summary>
    private int RandomChestRarity()
    {
        switch (_currentMap.id)
        {
            case 1:
                return MathUtils.RandomIndexViaWeight(new float[] { 0.54f, 0.30f, 0.124f, 0.03f, 0.006f }) + 1;
            case 2:
                return MathUtils.RandomIndexViaWeight(new float[] { 0.49f, 0.31f, 0.14f, 0.05f, 0.01f }) + 1;
            case 3:
                return MathUtils.RandomIndexViaWeight(new float[] { 0.415f, 0.33f, 0.165f, 0.07f, 0.02f }) + 1;
            case 4:
                return MathUtils.RandomIndexViaWeight(new float[] { 0.11f, 0.42f, 0.30f, 0.12f, 0.05f }) + 1;
            default:
                return MathUtils.RandomIndexViaWeight(new float[] { 0.5f, 0.3f, 0.14f, 0.05f, 0.01f }) + 1;
        }
    }

    /// <summary>
    /// Every call counts the countdown down; a drop is rolled only when it is already 0. For
    /// example, with a countdown of 3 the calls give Walk, Walk, Walk, then a drop. A roll is 80%
    /// junk and 20% chest; a forced trash always gives item 104 in the Pick state, and a forced
    /// chest overrides the rolled category.
    /// </summary>
    private SELVILOR.Core.Player.PlayerState SetUpDroppedItem()
    {
        var rarity = 1;
        var category = "";

        if (_itemDroppedCountDown != 0)
        {
            _itemDroppedCountDown--;
        }
        else
        {
            _itemDroppedCountDown = GetItemDropCountDown();

            category = MathUtils.RandomIndexViaWeight(new float[] { 0.8f, 0.2f }) switch
            {
                0 => "junk",
                1 => "chest",
                _ => ""
            };

            // Recorded before the forced-trash return, so that branch also adds one entry.
            ChestItemIds.Enqueue(_isNextPickAChest? 51350 : -1);
            if (_isNextPickATrash)
            {
                Log.Debug($"[WildController] Force to pick a trash");
                
                // 力降的时候强行设置捡垃圾，永远捡计算器
                if(GameData.Instance.TryGetGameItem(104, out var jsq))
                {
                    SetItemIconInDirt(jsq);
                    _wildItems.Enqueue(jsq);
                }
                
                _isNextPickATrash = false;
                return SELVILOR.Core.Player.PlayerState.Pick;
            }

            if (_isNextPickAChest)
            {
                category = "chest";
                _isNextPickAChest = false;
            }
        }

        if (category == "")
        {
            return SELVILOR.Core.Player.PlayerState.Walk;
        }

        rarity = 1;
        GameItem resultItem;

        if (category == "chest")
        {
            rarity = RandomChestRarity();
            // Takes the first item with the drawn rarity, so each rarity gives one fixed chest
            // item.
            resultItem = GameData.Instance.FilterGameItems(item => item.rare == rarity && item.category == category)
                .First();
        }
        else
        {
            // 筛选出垃圾道具在 TrashPhaseConfig
            // (正在思考使用这种处理方式，当前地图+年代，直接映射到 TrashPhaseConfig 对应配置)
            // 问题在于求垃圾都是常驻 没有 rarity 概念 
            GameItem[] items;
            Log.Debug($"[WildController] Pick trash. mapId: {_currentMap.id} _curBgIdx: {_curBgIdx}");
            // The trash table is keyed by map id and then by the phase within the map; a map or
            // phase it lacks falls through to the rarity-1 junk filter.
            if (TrashPhaseConfig.TryGetValue(_currentMap.id, out var _targetPhaseDict) &&
                _targetPhaseDict.TryGetValue(_curBgIdx % WildPhaseCnt, out var _phaseTrashConfig))
            {
                // Candidates are the item ids listed for this map and phase, whatever their
                // rarity.
                items = GameData.Instance.FilterGameItems(item => _phaseTrashConfig.Contains(item.id)).ToArray();
            }
            else
            {
                // 找不到不按 mapId & _curBgIdx 抽取
                Log.Error($"[WildController] Pick trash config not found");
                // Fallback: all junk items of rarity 1, since rarity is still 1 on the junk path.
                items = GameData.Instance.GetAllGameItems()
                    .Where(item => rarity == item.rare && item.category == category)
                    .ToArray();
            }

            // Uniform pick among the candidates.
            var item2 = items[Random.Shared.Next(0, items.Length)];
            resultItem = item2;
        }

        SetItemIconInDirt(resultItem);
        _wildItems.Enqueue(resultItem);
        Log.Debug($"[WildController] Pick category: {category} resultItem.id: {resultItem.id}");
        // Chests use the Pick state and junk uses Throw.
        return category == "chest" ? SELVILOR.Core.Player.PlayerState.Pick : SELVILOR.Core.Player.PlayerState.Throw;
    }

    /// <summary>
    /// Formats item ids for logging, e.g. ids 101 and 105 become "[101 105 ]" with a trailing
    /// space.
    /// </summary>
    private string ListToString(GameItem[] array)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append('[');
        foreach (var item in array)
        {
            sb.Append(item.id);
            sb.Append(' ');
        }

        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Junk uses its own "&lt;icon&gt;_dirt.png" texture and everything else uses the generic dirt
    /// texture. The sprite starts 1.07 * 300 = 321 px left of the pickup line, so it reaches the
    /// line after about 1.07 s of rolling.
    /// </summary>
    private void SetItemIconInDirt(GameItem item)
    {
        Sprite2D sprite = new Sprite2D();
        Texture2D icon_texture = GD.Load<Texture2D>("res://textures/items/dirt_junk.png");
        if (item.category == "junk")
            icon_texture = GD.Load<Texture2D>("res://textures/items/" + item.icon + "_dirt.png");
        if (icon_texture == null)
            GD.Print("item " + item.id.ToString() + ": " + item.name + " has no in dirt icon");
        sprite.Texture = icon_texture;
        AddChild(sprite);
        sprite.Position = ItemPickedUpPosition.Position - new Vector2(_speed[4] * 1.07f, 0);
        sprite.Scale = new Vector2(0.402f, 0.402f);
        _itemSprites.Enqueue(sprite);
    }

    private void OnTryToPickTrash()
    {
        _isNextPickATrash = true;
    }

    private void OnTryToPickChest()
    {
        _isNextPickAChest = true;
    }

    /// <summary>
    /// Lets the next stage event fire after 5 s of stage time; OnEventEnded and SwitchPhase restore
    /// 180 s.
    /// </summary>
    private void OnTryToFindNpc()
    {
        _nextStageInterval = 5;
    }
    /// <summary>
    /// Collects BackgroundController children in scene order, and each gets its own copy of the
    /// speed table. The count should be a multiple of three, one group per map. The save's
    /// MapPhaseProgressList is padded with 1s to one entry per map; for example, 12 backgrounds and
    /// 1 saved entry add three entries, and a longer list is left as is.
    /// </summary>
    private void InitBackgrounds()
    {
        _backgroundControllers = new List<BackgroundController>();

        foreach (var child in GetChildren())
        {
            if (child is not BackgroundController backgroundController) continue;
            _backgroundControllers.Add(backgroundController);
        }

        foreach (var backgroundController in _backgroundControllers)
        {
            backgroundController.Speed = new float[_speed.Length];
            for (var i = 0; i < _speed.Length; i++)
            {
                backgroundController.Speed[i] = _speed[i];
            }
        }

        _curBgIdx = 0;
        _curBackgroundController = _backgroundControllers[_curBgIdx];

        if (_backgroundControllers.Count % WildPhaseCnt != 0)
        {
            GD.PushError("wild background nodes in world scene is not the multiplier of 3");
        }

        var phaseCnt = _backgroundControllers.Count / WildPhaseCnt;

        if (SaveSystem.Instance.CurProfile.MapPhaseProgressList == null)
        {
            GD.PushError("wild map phase progress is null");
            SaveSystem.Instance.CurProfile.MapPhaseProgressList = new List<int>();
        }

        var mappedCnt = phaseCnt - SaveSystem.Instance.CurProfile.MapPhaseProgressList.Count;
        for (int i = 0; i < mappedCnt; i++)
        {
            SaveSystem.Instance.CurProfile.MapPhaseProgressList.Add(1);
        }
    }
}

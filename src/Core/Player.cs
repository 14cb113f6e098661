/*
 * Holds the pet's live state and the queue of actions it will carry out. Stomach, health,
 * happiness, savings and the four attributes are properties, and most of their setters broadcast
 * old and new values through GlobalSignals so other listeners can react. PushAction, PopAction,
 * CancelAction and ClearActionQueue manage the queue, and removing an action other than by popping
 * it passes through RefundAction to return its cost. _Ready caches the phase sprites, loads the
 * current save through OnReload and subscribes handlers, and predelete removes them again. Those
 * handlers turn purchases and threshold crossings into demands, mood changes or facing changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Godot.Collections;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.UI;
using SELVILOR.World;
using Vector2 = Godot.Vector2;

namespace SELVILOR.Core
{
    [ScriptPath("res://scripts/Core/Player.cs")]
    public partial class Player : Node2D
    {
        /// <summary>
        /// Assigned in _Ready, so it refers to whichever Player became ready most recently.
        /// </summary>
        public static Player Instance;
        public PlayerPhase CurPhase;
        public PlayerState CurState;
        public bool IsWaitingToTeleport;

        private SpineSprite _adultSpine;
        private SpineSprite _youthSpine;
        private SpineSprite _babySpine;
        private SpineSprite _eggSpine;
        /// <summary>
        /// The phase sprite in use. PlayHelloAnim and PlaySearchAnim call it without a null check,
        /// so it must be set before either runs.
        /// </summary>
        private SpineSprite _curSpine;
        private Sprite2D _adultBagShadow;
        private Sprite2D _adultShadow;
        private Sprite2D _babyShadow;

        [Export] private PackedScene _growUpEffect;
        [Export] private PackedScene _youthGrowUpEffect;
        [Export] private PackedScene _playerSfxScene;
        [Export] public PackedScene DropCoinPrefab;
        [Export] private PackedScene _healEfxScene;
        [Export] private PackedScene _pillBubbleScene;
        [Export] private PackedScene _attributeCheckDialogueScene;
        [Export] private PackedScene _toySprite;
        [Export] private PackedScene _curtainScene;
        [Export] private PackedScene _toyBubbleScene;
        [Export] private PackedScene _attributeIncEfxScene;
        [Export] private PackedScene _attributeIncLabelScene;
        [Export] private Marker2D _youthToyChestPivot;
        [Export] private Marker2D _youthToyHandPivot;
        [Export] private Marker2D _youthBallToyGroundPivot;
        [Export] private Marker2D _youthBallToySkyPivot;
        [Export] private Marker2D _youthToyBubblePivot;
        [Export] private Marker2D _youthStrengthIncLabelPivot;
        [Export] private Marker2D _youthIntelligenceIncLabelPivot;
        [Export] private Marker2D _youthCharmIncLabelPivot;
        [Export] private Marker2D _youthFortuneIncLabelPivot;

        private ToyItem _curToySprite;
        private Node2D _curCurtainToy;
        private GameItem _curPlayingToy;
        private SELVILOR.Effect.ToyBubble _toyBubble;
        private bool _isToyAnimTriggered;
        private bool _isBallAnimCompleted;
        private List<SELVILOR.Effect.AttributeIncEfx> _attributeEfxList;
        private SELVILOR.Effect.AttributeCheckDialogue _attributeCheckDialogueCtrl;

        /// <summary>
        /// Callbacks supplied from outside. QueryHomeState is invoked unchecked in
        /// ReactOnFurnitureBuy, so it must be assigned before a furniture purchase arrives while
        /// the pet is idle or walking at home.
        /// </summary>
        public Func<World.PlayerPivotEnum, Vector2> PlayerPivotQueried;
        public Func<World.HomeState> QueryHomeState;
        public Func<Node> HomeRootQueried;
        public Func<bool> IsToiletBrushingQueried;

        [Export] private Marker2D _healEfxPivot;
        private AnimatedSprite2D _healEfx;
        [Export] private Marker2D _adultPillBubblePivot;
        [Export] private Marker2D _babyPillBubblePivot;
        [Export] public Marker2D AdultEventBubblePivot;
        [Export] private SELVILOR.Effect.Bubble _bubbleAnimCtrl;
        [Export] private Incubator _incubator;

        private double _lastClickDropTime;
        /// <summary>
        /// Cap of 7 applies only to actions whose NeedLimit is set.
        /// </summary>
        private const int _acitonMaximum = 7;

        public PlayerDemandBubble demandBubble;
        public EggoDemand CurrentDemand;
        public const float DemandExistDuration = 300f;
        private double _lastDemandDisappearTime;

        private double _lastSleepTimeLeft;
        private float _breakSleepWaitDeltaTime;

        private double _lastTimeDropCoin;
        [Export] private Node2D _coinDropPivot;
        private double _lastClickDropCoinTime;
        private double _idleStayTime;
        private Vector2 _randomMoveTarget;
        private Vector2 _eggSpineOriginalScale;
        private Vector2 _babySpineOriginalScale;
        private Vector2 _youthSpineOriginalScale;
        private Vector2 _adultSpineOriginalScale;
        private Vector2 _originalPosition;
        private Sprite2D _itemInClaw;

        public Action Teleport;
        public Func<GameItem> PickItem;
        private bool _isItemPicked;
        private bool _isClawClenched;
        private GameItem _pickedItem;
        public bool IsShiftingLeft;
        public double ShiftDuration;

        public Action<GameItem> OnItemCollected;
        private bool _isItemCollected;
        public Func<bool> PreSleep;
        public Func<bool> PreToy;
        public Action GiftBoxDropped;
        public Func<bool> PrePoo;
        public Action<bool> Poo;
        public Action EatFinished;
        private bool _isPooed;
        public Func<PlayerState> CheckNextWildState;
        private bool _isItemDropChecked;
        public Action InEventStateStarted;
        public Action InEventStateEnded;
        public Action WildSignStateStarted;
        public Action WildFlagStateStarted;
        public Action WildEndTripStateStarted;

        private float _currentSaveMoney;
        public PlayerStatusBubble statusBubble;
        /// <summary>
        /// A percentage of StomachPointMax, not an absolute amount; see RealLowStomachPoint.
        /// </summary>
        public const int LowStomachPoint = 30;
        private int _HealthPointMax;
        /// <summary>
        /// A percentage of HealthPointMax for IsHealthLow. OnPlayerHealthChanged compares against
        /// it as a raw value.
        /// </summary>
        public const int LowHealthPoint = 30;
        private float _strength;
        private float _intelligence;
        private float _charm;
        private float _fortune;
        public int Age;
        public float _agePoint;
        public int ToyPlayedCnt;

        [Export] private Node2D _babyFoodPivot;
        [Export] public PackedScene BabyFoodPrefab;
        private GameItem _currentEatingFood;
        private double _eatStartTime;
        [Export] private Node2D _handBone;
        [Export] private Node2D _youthChestBone;

        public double _hatchTime;
        private float _pooPoint;
        private float _happy;
        private double _playSubstateStartTime;
        private PlayerAdultSkin _myAdultSkin;
        public double SleepDuration;
        private double _sleepStartTime;
        private PlayerSfx _sleepSfx;
        private double _teleportOutAnimEndTime;
        private bool _isFadedDuringTeleport;
        private float _lastFrameTime;
        private bool _paused;
        private Vector2 _dragStartPosition;
        private bool _isDragging;
        private double _startDraggingTime;
        private Vector2 _dragStartMousePosition;
        private double _lastDragDropCoinTime;
        [Export] private SELVILOR.UI.PlayerInfo _playerInfo;
        private bool _isEggJumpSfxPlayed;
        private bool _isEggoJumpSfxPlayed;
        private bool _isEggoHungrySfxPlayed;
        private bool _isEggoWalkPlayed;
        private bool _isEggoWalkBagPlayed;
        private bool _isYunDaoZhuanChang;
        public bool IsAtHomeAfterTeleport;
        private bool _isInWild;
        public double teleportHomeTime;
        private int _playerChildIndex;

        /// <summary>
        /// Head of the queue, or null when it is empty. This is the action being carried out, which
        /// is why CancelAction leaves index 0 alone and BreakSleep edits it in place.
        /// </summary>
        public EggoAction CurrentAction => _actionQueue.FirstOrDefault();

        /// <summary>
        /// Removes one waiting action and refunds it. An index at or past Count is ignored without
        /// a signal.
        /// </summary>
        public void CancelAction(int index)
        {
            if (index >= _actionQueue.Count)
                return;

            // The head is already running, so it is never cancelled here; ClearActionQueue is the
            // only path that refunds it.
            if (index == 0)
                return;

            var action = _actionQueue[index];
            _actionQueue.RemoveAt(index);
            // The action is refunded only after it has left the queue, so its cost comes back
            // exactly once.
            RefundAction(action);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerActionQueueUpdated);
        }

        /// <summary>
        /// Appends to the tail and returns false only when the limit refuses the action. With 7
        /// queued, an action with NeedLimit is rejected, but one without it is still added, making
        /// 8.
        /// </summary>
        public bool PushAction(EggoAction action)
        {
            // Logs 0 as the item id when the action carries no item.
            Log.Debug($"[Player] PushAction type:{action.type} item:{action.item?.id ?? 0}");
            if (action.NeedLimit && _actionQueue.Count >= _acitonMaximum)
                return false;

            _actionQueue.Add(action);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerActionQueueUpdated);
            return true;
        }

        /// <summary>
        /// Removes and returns the head without refunding it, because popping means the action is
        /// taken up. An empty queue returns null and emits no signal.
        /// </summary>
        public EggoAction PopAction()
        {
            var action = _actionQueue.FirstOrDefault();
            if (action == null)
                return null;

            _actionQueue.RemoveAt(0);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerActionQueueUpdated);
            return action;
        }

        /// <summary>
        /// Returns the queue object itself rather than a copy, so callers see later changes.
        /// ClearActionQueue swaps in a new list, so an enumerable taken before a clear refers to
        /// the old, emptied list.
        /// </summary>
        public IEnumerable<EggoAction> IterateActionQueue()
        {
            return _actionQueue;
        }

        /// <summary>
        /// Returns what an action cost, by type. Eat and Heal always add PriceWithOff to money, and
        /// also put one unit of the item back into consumables when IsPricedWithOff is set. Play
        /// returns one unit of the item. Sleep and Poo return nothing. Eat, Heal and Play read
        /// action.item without a null check.
        /// </summary>
        private void RefundAction(EggoAction action)
        {
            switch (action.type)
            {
                case EggoActionType.Sleep:
                    break;
                case EggoActionType.Eat:
                case EggoActionType.Heal:
                    if (action.IsPricedWithOff)
                    {
                        SaveSystem.Instance.AddConsumable(action.item.id, 1);
                    }
                    Log.Debug($"[Player] CancelAction itemId: {action.item.id} price: {action.item.PriceWithOff()}");
                    SaveSystem.Instance.Money += action.item.PriceWithOff();
                    break;
                case EggoActionType.Play:
                    SaveSystem.Instance.AddConsumable(action.item.id, 1);
                    break;
                case EggoActionType.Poo:
                    break;
            }
        }

        /// <summary>
        /// Refunds every action the predicate does not keep, head included, and keeps the rest in
        /// their original order. A null predicate refunds everything. For example, [Sleep, Eat,
        /// Play] with except = a =&gt; a.type == Sleep keeps [Sleep], adds Eat's price back to
        /// money and returns the Play item.
        /// </summary>
        public void ClearActionQueue(Func<EggoAction, bool> except = null)
        {
            var keptActions = new List<EggoAction>();
            foreach (var action in _actionQueue)
            {
                if (except != null && except(action))
                    keptActions.Add(action);
                else
                    RefundAction(action);
            }

            // The old list is emptied before the reference is replaced, so any holder of the
            // earlier IterateActionQueue result sees no actions.
            _actionQueue.Clear();
            _actionQueue = keptActions;
            // The sleep-break wait counter starts over whenever the queue is rebuilt.
            _breakSleepWaitDeltaTime = 0f;
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerActionQueueUpdated);
        }

        /// <summary>
        /// Ends a running sleep by setting the head's duration to 0. The action stays at the head,
        /// and nothing happens if the head is not a Sleep action.
        /// </summary>
        private void BreakSleep()
        {
            if (CurrentAction != null && CurrentAction.type == EggoActionType.Sleep)
            {
                CurrentAction.duration = 0d;
            }
        }

        /// <summary>
        /// Returns the remembered remaining sleep when it is positive, otherwise the full sleep
        /// duration. A remembered 12.5 gives 12.5; 0 or a negative value gives
        /// _sleepActionDuration.
        /// </summary>
        private float GetSleepTimeLeft()
        {
            if (_lastSleepTimeLeft > 0d)
                return (float)_lastSleepTimeLeft;
            return _sleepActionDuration;
        }

        /// <summary>
        /// Every assignment emits PlayerSavedMoneyChanged with old and new values, even when they
        /// are equal. No bounds are applied.
        /// </summary>
        public float CurrentSaveMoney
        {
            get => _currentSaveMoney;
            set
            {
                float oldValue = _currentSaveMoney;
                _currentSaveMoney = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerSavedMoneyChanged, oldValue, value);
            }
        }

        /// <summary>
        /// Recomputed on each read from Intelligence, so raising Intelligence changes the saving
        /// rate immediately. saveMoneyMax below does the same from Strength.
        /// </summary>
        public float saveMoneySpeed => GameMathUtils.CalculateSaveMoneySpeed(Intelligence);

        public float saveMoneyMax => GameMathUtils.CalculateSaveMoneyMax(Strength);

        /// <summary>
        /// No clamping to StomachPointMax. The signal carries the value exactly as assigned.
        /// </summary>
        public float StomachPoint
        {
            get => _stomachPoint;
            set
            {
                float oldValue = _stomachPoint;
                _stomachPoint = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerStomachChanged, oldValue, _stomachPoint);
            }
        }

        /// <summary>
        /// With StomachPointMax 200, this is 30 * 200 * 0.01 = 60.
        /// </summary>
        public float RealLowStomachPoint => LowStomachPoint * StomachPointMax * 0.01f;

        /// <summary>
        /// Uses the same threshold as RealLowStomachPoint and is inclusive, so with max 200 a
        /// stomach of exactly 60 counts as low.
        /// </summary>
        public bool IsStomachLow => StomachPoint <= LowStomachPoint * StomachPointMax * 0.01f;

        public int StomachPointMax
        {
            get => _StomachPointMax;
            set
            {
                _StomachPointMax = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerStomachMaxChanged);
            }
        }

        /// <summary>
        /// Only positive mealCapAdd counts, and the result is capped at 999. For example, 990 + 20
        /// gives 1010, which is then set to 999. In that case the setter runs twice and emits
        /// PlayerStomachMaxChanged twice.
        /// </summary>
        public void AddStomachPointMax(GameItem item)
        {
            if (item.mealCapAdd <= 0)
                return;

            StomachPointMax += item.mealCapAdd;
            if (StomachPointMax >= 999)
                StomachPointMax = 999;
        }

        public float HealthPoint
        {
            get => _healthPoint;
            set
            {
                float oldValue = _healthPoint;
                _healthPoint = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerHealthChanged, oldValue, _healthPoint);
            }
        }

        public int HealthPointMax
        {
            get => _HealthPointMax;
            set
            {
                _HealthPointMax = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerHealthMaxChanged);
            }
        }

        /// <summary>
        /// Same rule as AddStomachPointMax, applied to healthCapAdd: positive values only, capped
        /// at 999.
        /// </summary>
        public void AddHealthMax(GameItem item)
        {
            if (item.healthCapAdd <= 0)
                return;

            HealthPointMax += item.healthCapAdd;
            if (HealthPointMax >= 999)
                HealthPointMax = 999;
        }

        /// <summary>
        /// Inclusive threshold at 30% of the maximum. With HealthPointMax 150, health of 45 or less
        /// is low.
        /// </summary>
        public bool IsHealthLow => HealthPoint <= LowHealthPoint * HealthPointMax * 0.01f;

        /// <summary>
        /// The change signal fires on every assignment. The attribute-up sound and the achievement
        /// attribute count fire only when the value rises; equal or lower assignments only emit.
        /// Intelligence, Charm and Fortune follow the same pattern.
        /// </summary>
        public float Strength
        {
            get => _strength;
            set
            {
                float oldValue = _strength;
                _strength = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerStrengthChanged, oldValue, _strength);
                if (oldValue < _strength)
                {
                    PlayPropertyUpSound();
                    AchievementSystem.Instance.StatAttributeNum();
                }
            }
        }

        public float Intelligence
        {
            get => _intelligence;
            set
            {
                float oldValue = _intelligence;
                _intelligence = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerIntelligenceChanged, oldValue, _intelligence);
                if (oldValue < _intelligence)
                {
                    PlayPropertyUpSound();
                    AchievementSystem.Instance.StatAttributeNum();
                }
            }
        }

        public float Charm
        {
            get => _charm;
            set
            {
                float oldValue = _charm;
                _charm = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerCharmChanged, oldValue, _charm);
                if (oldValue < _charm)
                {
                    PlayPropertyUpSound();
                    AchievementSystem.Instance.StatAttributeNum();
                }
            }
        }

        public float Fortune
        {
            get => _fortune;
            set
            {
                float oldValue = _fortune;
                _fortune = value;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerFortuneChanged, oldValue, _fortune);
                if (oldValue < _fortune)
                {
                    PlayPropertyUpSound();
                    AchievementSystem.Instance.StatAttributeNum();
                }
            }
        }

        /// <summary>
        /// Plain storage with no signal and no cap. PooPointMax is not enforced here.
        /// </summary>
        public float PooPoint
        {
            get => _pooPoint;
            set => _pooPoint = value;
        }

        /// <summary>
        /// Depends only on the current phase and is recomputed on each read: 15 for Egg and Baby,
        /// 30 for Youth, and 100 for Adult, Old and any other phase. A phase change alters the cap
        /// without touching PooPoint.
        /// </summary>
        public int PooPointMax
        {
            get
            {
                switch (CurPhase)
                {
                    case PlayerPhase.Egg:
                    case PlayerPhase.Baby:
                        return 15;
                    case PlayerPhase.Adult:
                    case PlayerPhase.Old:
                        return 100;
                    case PlayerPhase.Youth:
                        return 30;
                    default:
                        return 100;
                }
            }
        }

        /// <summary>
        /// Capped at 100 only, with no lower bound, and the signal carries the capped value. For
        /// example, 95 + 10 is stored and emitted as 100.
        /// </summary>
        public float Happy
        {
            get => _happy;
            set
            {
                float oldValue = _happy;
                _happy = value;
                if (_happy > 100f)
                    _happy = 100f;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerHappyChanged, oldValue, _happy);
            }
        }

        public PlayerAdultSkin AdultSkin
        {
            get => _myAdultSkin;
            set => _myAdultSkin = value;
        }

        public bool IsInWild
        {
            get => _isInWild;
            set => _isInWild = value;
        }

        /// <summary>
        /// Node paths must match the scene tree; GetNode fails if any of these sprites is missing.
        /// </summary>
        public override void _Ready()
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            Instance = this;
            _adultSpine = GetNode<SpineSprite>("SubViewportContainer/SubViewport/Adult");
            _youthSpine = GetNode<SpineSprite>("SubViewportContainer/SubViewport/Youth");
            _babySpine = GetNode<SpineSprite>("SubViewportContainer/SubViewport/Baby");
            _eggSpine = GetNode<SpineSprite>("SubViewportContainer/SubViewport/Egg");
            _itemInClaw = GetNode<Sprite2D>("SubViewportContainer/SubViewport/Adult/ClawCenterFollower/ItemInClaw");
            _adultBagShadow = GetNode<Sprite2D>("ShadowAdultBag");
            _babyShadow = GetNode<Sprite2D>("ShadowBaby");
            _adultShadow = GetNode<Sprite2D>("ShadowAdult");

            // The original scales are kept so SetScaleFaceToFurniture can flip X relative to them
            // instead of compounding flips.
            _eggSpineOriginalScale = _eggSpine.Scale;
            _babySpineOriginalScale = _babySpine.Scale;
            _youthSpineOriginalScale = _youthSpine.Scale;
            _adultSpineOriginalScale = _adultSpine.Scale;
            _originalPosition = GlobalPosition;

            // Loads the current profile and save once by direct call, then subscribes so each
            // later reload or save update runs the same handlers.
            OnReload(SaveSystem.Instance.CurProfile, SaveSystem.Instance.CurSave);
            SaveSystem.Instance.Reload += OnReload;
            SaveSystem.Instance.UpdateSave += OnUpdateSave;
            SpeedUpViaInput.Instance.ChangeSpeed += OnSpeedChanged;

            GD.Print("Player.Ready");

            GlobalSignals.Instance.Connect(GlobalSignals.SignalName.UnlockItem, Callable.From<int>(OnUnlockItem));
            GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ClothChanged, Callable.From(OnClothChanged));
            GlobalSignals.Instance.Connect(GlobalSignals.SignalName.NewDecorationSettled, Callable.From<int, Vector2>(OnNewDecorationSettled));
            GlobalSignals.Instance.PlayerStomachChanged += OnPlayerStomachChanged;
            GlobalSignals.Instance.PlayerHealthChanged += OnPlayerHealthChanged;
            GlobalSignals.Instance.PlayerHappyChanged += OnPlayerHappyChanged;
            GlobalSignals.Instance.PlayerBuyCloth += OnPlayerBuyCloth;
            GlobalSignals.Instance.PlayerBuyFurniture += OnPlayerBuyFurniture;
            GlobalSignals.Instance.PlayerFaceToFurniture += OnPlayerFaceToFurniture;

            stopwatch.Stop();
            Log.Debug($"[Player] ready time: {stopwatch.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// On predelete, the handlers are removed from the singletons so they are not called on a
        /// freed node.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationPredelete)
            {
                SaveSystem.Instance.Reload -= OnReload;
                SaveSystem.Instance.UpdateSave -= OnUpdateSave;
                SpeedUpViaInput.Instance.ChangeSpeed -= OnSpeedChanged;
                GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.NewDecorationSettled, Callable.From<int, Vector2>(OnNewDecorationSettled));
                GlobalSignals.Instance.PlayerStomachChanged -= OnPlayerStomachChanged;
                GlobalSignals.Instance.PlayerHealthChanged -= OnPlayerHealthChanged;
                GlobalSignals.Instance.PlayerHappyChanged -= OnPlayerHappyChanged;
                GlobalSignals.Instance.PlayerBuyCloth -= OnPlayerBuyCloth;
                GlobalSignals.Instance.PlayerBuyFurniture -= OnPlayerBuyFurniture;
                GlobalSignals.Instance.PlayerFaceToFurniture -= OnPlayerFaceToFurniture;
            }
        }

        /// <summary>
        /// Demands are allowed only once the guide has passed its decoration step.
        /// </summary>
        public bool IsAbleToRequestDemand()
        {
            return GuideSystem.Instance.IsAfterDecorationStep();
        }

        /// <summary>
        /// TryAdd keeps the first position recorded for an index, so a later settle with the same
        /// index is ignored.
        /// </summary>
        private void OnNewDecorationSettled(int index, Vector2 position)
        {
            newDecorationPlaced.TryAdd(index, position);
        }

        /// <summary>
        /// Fulfils the current demand only if it is a Cloth demand for exactly this item id. It
        /// then adds 10 happiness, capped at 100 by Happy.
        /// </summary>
        private void OnPlayerBuyCloth(int itemId)
        {
            if (CurrentDemand != null && CurrentDemand.type == EggoDemondType.Cloth)
            {
                if (CurrentDemand.demondItem.id == itemId)
                {
                    DemandDisappear(true);
                    this.Happy += 10;
                }
            }
        }

        /// <summary>
        /// Reacts only when at home and in Idle or Walk. The item's subCategory chooses a room, and
        /// any unknown value maps to LivingRoom. If the pet is in another room, a ShiftRoom request
        /// is emitted and the method returns without the Happy state. An unknown item id does
        /// nothing.
        /// </summary>
        private void ReactOnFurnitureBuy(int itemId)
        {
            if (IsInWild || (CurState != PlayerState.Idle && CurState != PlayerState.Walk))
                return;

            if (GameData.Instance.TryGetGameItem(itemId, out var demondItem))
            {
                SELVILOR.Core.World.HomeState targetHomeState = demondItem.subCategory switch
                {
                    "livingroom" => World.HomeState.LivingRoom,
                    "bedroom" => World.HomeState.Bedroom,
                    "bathroom" => World.HomeState.Bathroom,
                    _ => World.HomeState.LivingRoom
                };

                var playerHomeState = QueryHomeState();
                if (playerHomeState != targetHomeState)
                {
                    GlobalSignals.Instance.EmitSignal(
                        GlobalSignals.SignalName.ShiftRoom, (int)targetHomeState, 12);
                    return;
                }

                SetState(Player.PlayerState.Happy);
            }
        }
        
        /// <summary>
        /// The reaction runs first, then the demand check. The demand check does not depend on
        /// room, state or being in the wild, so a matching Furniture demand is fulfilled even when
        /// the reaction was skipped.
        /// </summary>
        private void OnPlayerBuyFurniture(int itemId)
        {
            ReactOnFurnitureBuy(itemId);
            
            if (CurrentDemand != null && CurrentDemand.type == EggoDemondType.Furniture)
            {
                if (CurrentDemand.demondItem.id == itemId)
                {
                    DemandDisappear(true);
                    this.Happy += 10;
                }
            }
        }

        /// <summary>
        /// Set by the PlayerFaceToFurniture signal and consumed once by SetScaleFaceToFurniture.
        /// </summary>
        private Node2D needFacingFurniture = null;
        private void OnPlayerFaceToFurniture(Node2D furniture)
        {
            needFacingFurniture = furniture;
        }

        /// <summary>
        /// Furniture to the left (dir.X &lt; 0) keeps the original scales; anything else, including
        /// dir.X == 0, negates X. For example, furniture at x 100 and the player at x 300 give
        /// dir.X = -200, so the original scales are used. The egg sprite is never flipped.
        /// </summary>
        private void SetScaleFaceToFurniture()
        {
            if (needFacingFurniture == null)
                return;

            var dir = needFacingFurniture.GlobalPosition - GlobalPosition;
            Log.Debug($"[Player] SetScaleFaceToFurniture furniture position: {needFacingFurniture.GlobalPosition} GlobalPosition: {GlobalPosition} dir: {dir}");
            _youthSpine.Scale = dir.X < 0 ? _youthSpineOriginalScale : new Vector2(-_youthSpineOriginalScale.X, _youthSpineOriginalScale.Y);
            _babySpine.Scale = dir.X < 0 ? _babySpineOriginalScale : new Vector2(-_babySpineOriginalScale.X, _babySpineOriginalScale.Y);
            _adultSpine.Scale = dir.X < 0 ? _adultSpineOriginalScale : new Vector2(-_adultSpineOriginalScale.X, _adultSpineOriginalScale.Y);
            // The request is cleared so the flip is applied once per signal.
            needFacingFurniture = null;
        }

        /// <summary>
        /// Ignored while an egg or in the wild. Only a downward crossing of RealLowStomachPoint can
        /// raise a food demand, with a 50% chance; with max 200, going from 61 to 59 qualifies, but
        /// 59 to 58 does not. Unlike health, this path does not check IsAbleToRequestDemand.
        /// </summary>
        private void OnPlayerStomachChanged(int oldValue, int newValue)
        {
            if (CurPhase == PlayerPhase.Egg)
                return;

            if (IsInWild)
            {
                return;
            }

            if (oldValue >= RealLowStomachPoint && newValue < RealLowStomachPoint)
            {
                // 饥饿到达临界值，有概率产生请求
                if (Random.Shared.NextSingle() < 0.5f)
                {
                    RandomDemandFoodAppear();
                }
            }
            else if (!IsStomachLow)
            {
                // 如果不饥饿且先前请求饮食，清除饮食请求气泡
                if (statusBubble.info == PlayerStatusBubble.BubbleInfo.QuickFood)
                    statusBubble.Hide();
            }
        }

        /// <summary>
        /// Ignored while an egg, in the wild or before the guide allows demands. The crossing test
        /// uses LowHealthPoint directly, so it triggers when health drops from 30 or more to below
        /// 30, with a 50% chance of a heal demand.
        /// </summary>
        private void OnPlayerHealthChanged(int oldValue, int newValue)
        {
            if (CurPhase == PlayerPhase.Egg)
                return;

            if (IsInWild)
            {
                return;
            }

            if (!IsAbleToRequestDemand())
            {
                return;
            }

            if (oldValue >= LowHealthPoint && newValue < LowHealthPoint)
            {
                // 伤口到达临界值，有概率产生请求
                if (Random.Shared.NextSingle() < 0.5f)
                {
                    RandomDemandHealAppear();
                }
            }
            else if (!IsHealthLow)
            {
                // 如果治疗且先前请求治疗，清除治疗请求气泡
                if (statusBubble.info == PlayerStatusBubble.BubbleInfo.QuickHeal)
                    statusBubble.Hide();
            }
        }

        /// <summary>
        /// Ignored while an egg or in the wild. Dropping from 50 or more to below 50 always calls
        /// RandomDemandAppear, with no chance roll at this level.
        /// </summary>
        private void OnPlayerHappyChanged(float oldValue, float newValue)
        {
            if (CurPhase == PlayerPhase.Egg)
                return;

            if (IsInWild)
            {
                return;
            }

            if (oldValue >= 50f && newValue < 50f)
            {
                // 不开心到达临界值，有概率产生请求
                RandomDemandAppear();
            }
        }

        /// <summary>
        /// Shows the unlocked item's icon in a bubble. An unknown id shows nothing.
        /// </summary>
        private void OnUnlockItem(int itemId)
        {
            if (GameData.Instance.TryGetGameItem(itemId, out var item))
            {
                PlayBubbleAnim(item.icon, false);
            }
        }

        /// <summary>
        /// Stores the skin and applies it to the adult sprite only.
        /// </summary>
        public void SetNewSkin(PlayerAdultSkin skin)
        {
            _myAdultSkin = skin;
            skin.ApplyToSpine(_adultSpine);
        }

        private double _healStartTime = 0;
        private const double _healDuration = 2;

        /// <summary>
        /// Looks up the skin by name in the egg's skeleton data. It then resets bones and slots to
        /// the setup pose so the new skin's attachments show in their default state.
        /// </summary>
        public void SetEggSkin(string name)
        {
            _eggSkinName = name;
            var skin = _eggSpine.GetSkeletonDataRes().FindSkin(name);
            _eggSpine.GetSkeleton().SetSkin(skin);
            _eggSpine.GetSkeleton().SetToSetupPose();
        }

        public PlayerBabySkin babySkin = null;

        public void SetBabySkin(PlayerBabySkin skin)
        {
            babySkin = skin;

            skin.ApplyToSpine(_babySpine);
        }

        public PlayerYouthSkin youthSkin = null;

        public void SetYouthSkin(PlayerYouthSkin skin)
        {
            youthSkin = skin;
            skin.ApplyToSpine(_youthSpine);
        }

        /// <summary>
        /// Plays "bye" once on track 0, then queues the phase's base animation looping with no
        /// delay.
        /// </summary>
        public void PlayHelloAnim()
        {
            _curSpine.SetAnimation("bye", false, 0);
            _curSpine.AddAnimation(GetAnimationName(0), 0f, true, 0);
        }

        /// <summary>
        /// Queues appear, idle and out once each, then returns to the looping base animation on
        /// track 0.
        /// </summary>
        public void PlaySearchAnim()
        {
            _curSpine.SetAnimation("fanzhao_appear", false, 0);
            _curSpine.AddAnimation("fanzhao_idle", 0f, false, 0);
            _curSpine.AddAnimation("fanzhao_out", 0f, false, 0);
            _curSpine.AddAnimation(GetAnimationName(0), 0f, true, 0);
        }

        /// <summary>
        /// Creates the dialogue on first use and reuses it afterwards, moving it to
        /// AdultEventBubblePivot each time. The order passed is strength, intelligence, charm,
        /// fortune, alongside the caller's required values.
        /// </summary>
        public void PlayAttributeCheckDialogueAnim(int[] requiredAttributeValues)
        {
            if (_attributeCheckDialogueCtrl == null)
            {
                _attributeCheckDialogueCtrl = _attributeCheckDialogueScene.Instantiate<SELVILOR.Effect.AttributeCheckDialogue>();
                AddChild(_attributeCheckDialogueCtrl);
                _attributeCheckDialogueCtrl.Position = AdultEventBubblePivot.Position;
            }
            else
            {
                _attributeCheckDialogueCtrl.Position = AdultEventBubblePivot.Position;
                _attributeCheckDialogueCtrl.Visible = true;
            }

            // Adding 0.01 before flooring absorbs float error: 4.9999 becomes 5, while 4.98 still
            // becomes 4.
            _attributeCheckDialogueCtrl.Play(new int[]
            {
                Mathf.FloorToInt(_strength + 0.01f),
                Mathf.FloorToInt(_intelligence + 0.01f),
                Mathf.FloorToInt(_charm + 0.01f),
                Mathf.FloorToInt(_fortune + 0.01f),
            }, true, requiredAttributeValues);
        }
    }
}

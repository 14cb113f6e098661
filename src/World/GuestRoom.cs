/*
 * Runs the guest-room visit cycle: a timer-gated guest arrival, a task chosen from the player's
 * phase, an NPC with its dialogue, and a reward when the task is confirmed. Visit state lives in
 * the saved profile's GuestTaskData, so a guest, its task and the greeting flag survive a reload
 * and are restored in _Ready. _Process re-checks each frame that the guest still suits the
 * player's phase, starts visits once the cooldown has passed, tracks task progress and toggles
 * dialogue visibility. Room shifts call OnPostRoomShifted, which runs MeetGuest: first a timed
 * greeting, then the task or attribute dialogue, whose CompletionConfirmed event runs RemoveGuest
 * to pay out, count the visit and restart the cooldown.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.UI;
using static SELVILOR.Core.SaveSystem;

namespace SELVILOR.World;

public partial class GuestRoom : Node2D
{
    [Export] private Sprite2D _mailBox;
    
    [Export] private PackedScene _bubbleScene;
    [Export] private PackedScene _attributeDialogueScene;
    [Export] private PackedScene _taskDialogueScene;
    [Export] private PackedScene _itemScene;
    
    [Export] private Marker2D _npcPivot;
    [Export] private Marker2D _playerPivot;
    
    [Export] private DustCloud _dustCloud;

    /// <summary>
    /// Invoked without a null check in _Process whenever a dialogue exists, so the owner must
    /// assign it; it decides whether the dialogue may be visible.
    /// </summary>
    public Func<bool> IsGuestRoomFocusedInWorldQueried;
    /// <summary>
    /// Raised when a guest leaves, either through RemoveGuest or when CheckGuestType drops an
    /// unsuitable guest.
    /// </summary>
    public Action GuestRemoved;
    public Event EventConfig;
    public GameItem CurTaskItem;
    
    /// <summary>
    /// Reset to false each time a new guest arrives in _Process.
    /// </summary>
    public bool IsWorldNotified = false;
    // 是否已经完成当前的task
    public bool IsCompleted = false;

    private Player _player;
    private WildNpc _curNpc;
    private Bubble _bubbleAnimCtrl;
    private AttributeCheckDialogue _attributeCheckDialogueCtrl;
    private TaskDialogue _taskDialogueCtrl;
    /// <summary>
    /// Bubble anchor of the current NPC, taken in SpawnGuest; the bubble and both dialogues are
    /// placed on it, so a guest must be spawned before they are shown.
    /// </summary>
    private Marker2D _curBubblePivot;
    /// <summary>
    /// Unix time in seconds when the last visit ended (or when the room loaded); the cooldown is
    /// measured from it.
    /// </summary>
    private double _taskEndTime;
    private double _guestVisitedCooldown;
    private bool _isOneNpcEncountered; // 是否已经遭遇过至少一个野生事件
    private bool _isBabyOrYouthQuickCooldown;
    /// <summary>
    /// Gates dialogue visibility in _Process together with room focus.
    /// </summary>
    private bool _isTaskDialogueShown;
    private bool _isRewarded;

    /// <summary>
    /// Reads the current profile on every access rather than caching it.
    /// </summary>
    public GuestTaskData GuestTaskData => SaveSystem.Instance.CurProfile.GuestTaskData;

    private double GetGuestVistiedCooldown()
    {
        // Seconds between visits, reduced by whole points of Charm: Charm 20.7 gives 1020 - 20 =
        // 1000 seconds.
        var defaultCooldown = 1020; //1020
        if (_player != null)
        {
            defaultCooldown -= (int)_player.Charm;
        }
        return defaultCooldown;
    }
    
    public override void _Ready()
    {
        // Starting the clock at load means a fresh cooldown must pass after each start before the
        // first arrival.
        _taskEndTime = Time.GetUnixTimeFromSystem();
        if (GuestTaskData.IsGuestVisited)
        {
            // A guest saved as present gets its event restored from the stored id, so SpawnGuest
            // can reuse it instead of picking anew.
            GameData.Instance.TryFindEvent(GuestTaskData.EventConfigId, out EventConfig);
        }
        _isOneNpcEncountered = SaveSystem.Instance.CurProfile.WildEventEncounterNums.Count > 0;
        _isBabyOrYouthQuickCooldown = false;
        _guestVisitedCooldown = GetGuestVistiedCooldown();
        // If the greeting already ran before the save, the dialogue may show again without
        // replaying it.
        _isTaskDialogueShown = GuestTaskData.IsGuestVisited && GuestTaskData.IsGreetingTriggered;
        
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerPhaseChanged,
            Callable.From<int, int>(OnPlayerPhaseChanged));
    }

    public override void _ExitTree()
    {
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PlayerPhaseChanged,
            Callable.From<int, int>(OnPlayerPhaseChanged));
    }

    private void OnPlayerPhaseChanged(int oldPhase, int newPhase)
    {
        // The signal carries phases as ints, cast back to the enum here.
        var oldPlayerPhase = (Player.PlayerPhase)oldPhase;
        var newPlayerPhase = (Player.PlayerPhase)newPhase;
        if (oldPlayerPhase == Player.PlayerPhase.Baby && newPlayerPhase == Player.PlayerPhase.Youth)
        {
            // Clearing the flag on Baby to Youth lets _Process zero the cooldown again on entering
            // Youth, so a Youth guest can arrive at once.
            _isBabyOrYouthQuickCooldown = false;
        }
    }

    public override void _Process(double delta)
    {
        // The first wild encounter ever recorded zeroes the cooldown, so a guest can come on the
        // next eligible frame.
        if (!_isOneNpcEncountered && SaveSystem.Instance.CurProfile.WildEventEncounterNums.Count > 0)
        {
            _isOneNpcEncountered = true;
            _guestVisitedCooldown = 0;
        }
        // Runs before the arrival check so a guest that no longer fits the phase is dropped first.
        CheckGuestType();
        
        // 检测是否婴幼儿状态下快速开启了冷却
        if (!_isBabyOrYouthQuickCooldown && _player.CurPhase is Player.PlayerPhase.Baby or Player.PlayerPhase.Youth && GuestTaskData.IsGuestVisited)
        {
            _isBabyOrYouthQuickCooldown = true;
        }
        
        // With no guest present, Baby or Youth zeroes the cooldown once; combined with the arrival
        // check below, a Youth player gets a guest on the same frame.
        if (!_isBabyOrYouthQuickCooldown && _player.CurPhase is Player.PlayerPhase.Baby or Player.PlayerPhase.Youth &&
            !GuestTaskData.IsGuestVisited)
        {
            _isBabyOrYouthQuickCooldown = true;
            _guestVisitedCooldown = 0;
        }
        
        // The guest arrives only once the cooldown has passed since the last task ended, and only
        // in the Youth, Old or Adult phase; Baby never triggers a visit here.
        if (!GuestTaskData.IsGuestVisited && Time.GetUnixTimeFromSystem() - _taskEndTime >= _guestVisitedCooldown && _player.CurPhase is Player.PlayerPhase.Youth or Player.PlayerPhase.Old or Player.PlayerPhase.Adult)
        {
            // The greeting is marked pending and the cooldown recomputed from current Charm for
            // the next cycle.
            GuestTaskData.IsGuestVisited = true;
            IsWorldNotified = false;
            GuestTaskData.IsGreetingTriggered = false;
            _guestVisitedCooldown = GetGuestVistiedCooldown();
            SoundSystem.Instance.PlaySound("visit/Act_NPC_Visit.wav", 12);
        }

        if (GuestTaskData.IsGuestVisited)
        {
            // A junk task counts as done once its dialogue reports completion.
            if (GuestTaskData.TaskType == GuestTaskType.JunkRecycle)
            {
                if (_taskDialogueCtrl?.IsCompleted == true && !IsCompleted)
                {
                    IsCompleted = true;
                }
            }
            else if (GuestTaskData.TaskType == GuestTaskType.AttributeCheck)
            {
                if (_attributeCheckDialogueCtrl != null && !_attributeCheckDialogueCtrl.IsCompleted &&
                    !IsCompleted)
                {
                    // Polled each frame until the player's attributes reach the requirement; then
                    // both flags are set and polling stops.
                    if (CheckAttributeCompletion())
                    {
                        _attributeCheckDialogueCtrl.IsCompleted = true;
                        IsCompleted = true;
                    }
                }
            }
            else if (GuestTaskData.TaskType == GuestTaskType.HappyCheck)
            {
                if (_taskDialogueCtrl != null)
                {
                    // The happiness task's progress mirrors current Happy rounded, so 69.6 shows
                    // as 70.
                    GuestTaskData.CurItemCount = Mathf.RoundToInt(_player.Happy);
                    _taskDialogueCtrl.SetLabel();
                }
            }
        }

        // Visibility is re-applied every frame, so a dialogue hides whenever the room loses focus
        // and reappears when it regains it.
        if (GuestTaskData.TaskType is GuestTaskType.JunkRecycle or GuestTaskType.HappyCheck)
        {
            if (_taskDialogueCtrl != null)
            {
                _taskDialogueCtrl.Visible = IsGuestRoomFocusedInWorldQueried() && _isTaskDialogueShown;
            }
        }
        else if (GuestTaskData.TaskType == GuestTaskType.AttributeCheck)
        {
            if (_attributeCheckDialogueCtrl != null)
            {
                _attributeCheckDialogueCtrl.Visible = IsGuestRoomFocusedInWorldQueried() && _isTaskDialogueShown;
            }
        }
    }

    public void Init(Player player, SELVILOR.Core.World world)
    {
        // Stores the player that _Process, spawning and the greeting read.
        _player = player;
    }

    private void CheckGuestType()
    {
        // Only a chosen event is checked, and it is dropped when it no longer suits the phase: Egg
        // never; Baby only after marriage start with a black_bear happiness task; Youth before
        // marriage start only event 24, after it only a black_bear happiness task; Adult neither
        // black_bear nor event 24. Old has no case and keeps any guest.
        if (EventConfig != null)
        {
            bool isOk = true;
            switch (_player.CurPhase)
            {
                case Player.PlayerPhase.Egg:
                    isOk = false;
                    break;
                case Player.PlayerPhase.Baby:
                    if (GuideSystem.Instance.IsBeforeMarriageStart())
                    {
                        isOk = false;
                    }
                    else
                    {
                        if (EventConfig.pic != "black_bear" ||
                            GuestTaskData.TaskType != GuestTaskType.HappyCheck)
                            isOk = false;
                    }

                    break;
                case Player.PlayerPhase.Youth:
                    if (GuideSystem.Instance.IsBeforeMarriageStart() && GuestTaskData.EventConfigId != 24)
                    {
                        isOk = false;
                    }
                    else if (!GuideSystem.Instance.IsBeforeMarriageStart() &&
                             (EventConfig.pic != "black_bear" ||
                              GuestTaskData.TaskType != GuestTaskType.HappyCheck))
                        isOk = false;
                    break;
                case Player.PlayerPhase.Adult:
                    if (EventConfig.pic == "black_bear" || EventConfig.id == 24)
                        isOk = false;
                    break;
            }

            if (!isOk)
            {
                GD.Print("GuestRoom.CheckGuestType(), is quit");
                // Clearing the event and the visit flag, then saving, keeps a reload from
                // restoring the dropped guest.
                EventConfig = null;
                GuestTaskData.IsGuestVisited = false;
                SaveSystem.Instance.SaveCurSave();
                // 删除访客并且删除显示效果
                if (_curNpc != null)
                {
                    // With an NPC on screen it is also removed, and the cooldown restarts from
                    // now.
                    _isTaskDialogueShown = false;
                    GuestRemoved?.Invoke();
                    _curNpc.QueueFree();
                    GuestTaskData.IsGuestVisited = false;
                    _taskEndTime = Time.GetUnixTimeFromSystem();
                }
            }
        }
    }
    
    public bool SpawnGuest()
    {
        if (EventConfig != null)
        {
            // Same phase rules as CheckGuestType; a saved event that fails them is dropped and
            // nothing is spawned this call.
            bool isOk = true;
            switch (_player.CurPhase)
            {
                case Player.PlayerPhase.Egg:
                    isOk = false;
                    break;
                case Player.PlayerPhase.Baby:
                    if (GuideSystem.Instance.IsBeforeMarriageStart())
                    {
                        isOk = false;
                    }
                    else
                    {
                        if (EventConfig.pic != "black_bear" ||
                            GuestTaskData.TaskType != GuestTaskType.HappyCheck)
                            isOk = false;
                    }

                    break;
                case Player.PlayerPhase.Youth:
                    if (GuideSystem.Instance.IsBeforeMarriageStart() && GuestTaskData.EventConfigId != 24)
                    {
                        isOk = false;
                    }
                    else if (!GuideSystem.Instance.IsBeforeMarriageStart() &&
                             (EventConfig.pic != "black_bear" ||
                              GuestTaskData.TaskType != GuestTaskType.HappyCheck))
                        isOk = false;
                    break;
                case Player.PlayerPhase.Adult:
                    if (EventConfig.pic == "black_bear" || EventConfig.id == 24)
                        isOk = false;
                    break;
            }

            if (!isOk)
            {
                EventConfig = null;
                GuestTaskData.IsGuestVisited = false;
                SaveSystem.Instance.SaveCurSave();
                return false;
            }
        }
        
        // A valid restored event skips this block and keeps its saved tier and task type.
        if (EventConfig == null)
        {
            // 基于当前解锁的event列表调选择合适当前阶段的
            bool isAdult = _player.CurPhase == Player.PlayerPhase.Adult;
            bool isBeforeMarriage = GuideSystem.Instance.IsBeforeMarriageStart();
            GD.Print($"Enter spawn guest step, isAdult = {isAdult} and isBeforeMarriageStart = {isBeforeMarriage}");
            // Non-adults (Old included) may get black_bear after marriage start or event 24 before
            // it; adults get any other event already met as a wild event; every candidate must
            // have type "人物".
            var events = GameData.Instance.FilterEvent((e) =>
                (((!isAdult && 
                  ((!isBeforeMarriage && e.pic == "black_bear") || (isBeforeMarriage && e.id == 24))) || (isAdult && 
                    e.pic != "black_bear" && e.id != 24 && SaveSystem.Instance.CurProfile.WildEventEncounterNums.ContainsKey(e.id))) && 
                  e.type == "人物")).ToArray();

            // No eligible event means no guest now; EventConfig stays null so a later call tries
            // again.
            if (events.Length == 0)
            {
                GD.Print($"is quit");
                return false;
            }

            EventConfig = events[Random.Shared.Next(events.Length)];
            GuestTaskData.EventConfigId = EventConfig.id;

            // Adults use the count of completed visits to this event as an index into its tiers:
            // with 1 prior visit, tier 1 is used if special; otherwise, or once the list is
            // exhausted, a common tier is built with a random task item from the pool.
            if (_player.CurPhase == Player.PlayerPhase.Adult)
            {
                int encounterTime =
                    SaveSystem.Instance.CurProfile.GuestRoomEncounterNums.GetValueOrDefault(EventConfig.id, 0);
                if (encounterTime < EventConfig.junkTierDataList.Count && EventConfig.junkTierDataList[encounterTime].IsSpecial)
                {
                    GuestTaskData.EventTierData = EventConfig.junkTierDataList[encounterTime];
                }
                else
                {
                    GuestTaskData.EventTierData = new EventTierData()
                    {
                        IsSpecial = false,
                        ItemCount = EventConfig.JunkTierCommonItemCount,
                        ItemId = EventConfig.JunkTierCommonItemId,
                        JunkTaskCount = EventConfig.JunkTaskItemCount,
                        JunkTaskId = EventConfig.JunkTaskItemIdPool[Random.Shared.Next(EventConfig.JunkTaskItemIdPool.Count)]
                    };
                }
            }
            else if (EventConfig.id == 24)
            {
                // Event 24 takes its first special tier, whose attribute requirements and reward
                // drive the attribute task.
                GuestTaskData.EventTierData = EventConfig.junkTierDataList.FirstOrDefault((data) => data.IsSpecial);
            }

            if (_player.CurPhase == Player.PlayerPhase.Adult)
            {
                // For adults a special tier means a happiness task and the common tier, built
                // above with its task item, means a junk hand-in.
                GuestTaskData.TaskType = GuestTaskData.EventTierData.IsSpecial ? GuestTaskType.HappyCheck : GuestTaskType.JunkRecycle;
            }
            else if (EventConfig.id == 24)
            {
                GuestTaskData.TaskType = GuestTaskType.AttributeCheck;
            }
            else
            {
                // Any other non-adult guest is a happiness task; RewardItem picks its reward from
                // the event's special tiers.
                GuestTaskData.TaskType = GuestTaskType.HappyCheck;
            }
        }
        
        _dustCloud.Play();

        if (ResourceLoader.Load<PackedScene>("res://scenes/npc/wild_npc_" + EventConfig.pic + ".tscn")
                .Instantiate() is not WildNpc npc)
        {
            GD.PushError("cannot load npc scene named wild_npc_tree.tscn");
            return false;
        }

        _curNpc = npc;
        AddChild(_curNpc);
        // Child index 1 puts the NPC after the first child in draw order and before later
        // siblings.
        MoveChild(_curNpc, 1);
        _curNpc.GlobalPosition = _npcPivot.GlobalPosition;
        _curNpc.Init(EventConfig);
        _curNpc.SetNpcState(WildNpc.NpcStateEnum.Idle);
        _curBubblePivot = _curNpc.GetBubblePivot();
        // 标识还未完成
        IsCompleted = false;
        return true;
    }

    public void OnPreRoomShifted(SELVILOR.Core.World.HomeState newHomeState)
    {
        if (newHomeState == SELVILOR.Core.World.HomeState.GuestRoom)
        {
            // The mailbox shows only while no guest is present.
            if (GuestTaskData.IsGuestVisited)
            {
                _mailBox.Visible = false;
            }
            else
            {
                _mailBox.Visible = true;
            }
        }
        else
        {
            if (_taskDialogueCtrl != null)
            {
                // Leaving the room hides the task dialogue before the shift.
                _taskDialogueCtrl.Visible = false;
            }
        }
    }

    public void OnPostRoomShifted(SELVILOR.Core.World.HomeState newHomeState)
    {
        if (newHomeState == SELVILOR.Core.World.HomeState.GuestRoom && GuestTaskData.IsGuestVisited)
        {
            // Meeting after the shift lets the player be placed in the arrived room.
            MeetGuest();
        }
    }

    public void MeetGuest()
    {
        // The player is moved to its spot facing the guest before any animation.
        _player.GlobalPosition = _playerPivot.GlobalPosition;
        
        if (!GuestTaskData.IsGreetingTriggered)
        {
            StartGreeting();
            GD.Print($"post room shifted: isGreetingTriggered: {GuestTaskData.IsGreetingTriggered}");
        }
        else
        {
            // After a greeting, returning to the room reopens the existing dialogue for the task
            // type.
            if (GuestTaskData.TaskType is GuestTaskType.JunkRecycle or GuestTaskType.HappyCheck)
            {
                ShowTaskDialogue();
            }
            else if (GuestTaskData.TaskType == GuestTaskType.AttributeCheck)
            {
                ShowAttributeDialogue();
            }
        }
    }

    public void StartGreeting()
    {
        // Saving the flag before the async greeting keeps a reload from replaying it.
        GuestTaskData.IsGreetingTriggered = true;
        SaveSystem.Instance.SaveCurSave();
        Greeting();
    }

    private async void Greeting()
    {
        // Timed sequence: 0.4 s, adults wave for 2 s, 0.3 s, the player's bubble for 1.2 s, the
        // NPC's bubble for 1.2 s, then the dialogue; 5.1 s for adults, 3.1 s otherwise.
        await ToSignal(GetTree().CreateTimer(0.4f), SceneTreeTimer.SignalName.Timeout);
        if (_player.CurPhase == Player.PlayerPhase.Adult)
        {
            _player.PlayHelloAnim();
            await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout);
        }
        
        await ToSignal(GetTree().CreateTimer(0.3f), SceneTreeTimer.SignalName.Timeout);
        _player.PlayBubbleAnim(EventConfig.eggoEmojiIcon);
        await ToSignal(GetTree().CreateTimer(1.2f), SceneTreeTimer.SignalName.Timeout);

        PlayBubbleAnim();

        await ToSignal(GetTree().CreateTimer(1.2f), SceneTreeTimer.SignalName.Timeout);
        if (GuestTaskData.TaskType == GuestTaskType.AttributeCheck)
        {
            // The attribute task also shows the requirements on the player before opening its
            // dialogue.
            _player.PlayAttributeCheckDialogueAnim(GuestTaskData.EventTierData.RequiredAttributeValues);
            ShowAttributeDialogue();
        }
        else
        {
            ShowTaskDialogue();
        }
    }

    public async void RemoveGuest()
    {
        Log.Debug("GuestRoom RemoveGuest 1");
        // Wired to both dialogues' CompletionConfirmed; the reward is paid while EventConfig and
        // the NPC still exist, since RewardItem reads both.
        GuestRemoved?.Invoke();
        _isTaskDialogueShown = false;
        RewardItem();
        // 刷新完成任务的统计
        if (!SaveSystem.Instance.CurProfile.GuestRoomEncounterNums.TryAdd(EventConfig.id, 1))
        {
            SaveSystem.Instance.CurProfile.GuestRoomEncounterNums[EventConfig.id] += 1;
        }
        SoundSystem.Instance.PlaySound("visit/Act_NPC_Visit_Finish.wav", 12);
        AchievementSystem.Instance.StatFinishNpcDemand();
        Log.Debug("GuestRoom RemoveGuest 2");
        RedPointSystem.Instance.AddRedPointNumber($"root/collection/npc/visit/{EventConfig.id}", 1);
        // The NPC stays 2 seconds for the reward and finish sound before the dust cloud and
        // removal.
        await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout);
        _dustCloud.Play();
        _curNpc.QueueFree();
        GuestTaskData.IsGuestVisited = false;
        // The cooldown for the next visit counts from this moment.
        _taskEndTime = Time.GetUnixTimeFromSystem();
        // Clearing the event makes the next SpawnGuest pick a new one; the next guest's task
        // gets its own dialogue and starts from a count of zero.
        EventConfig = null;
        _taskDialogueCtrl?.QueueFree();
        _taskDialogueCtrl = null;
        _attributeCheckDialogueCtrl?.QueueFree();
        _attributeCheckDialogueCtrl = null;
        GuestTaskData.CurItemCount = 0;
        // The flags and count cleared above come before this signal.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.NPCTaskFinish);
    }
    
    // 领取完成任务的奖励
    private void RewardItem()
    {
        // Default count 1 applies to happiness and attribute rewards; only junk tasks use the
        // tier's ItemCount.
        GameItem item = null;
        int itemCount = 1;
        if (GuestTaskData.TaskType == GuestTaskType.JunkRecycle)
        {
            if (!GameData.Instance.TryGetGameItem(GuestTaskData.EventTierData.ItemId, out item))
            {
                return;
            }

            itemCount = GuestTaskData.EventTierData.ItemCount;
        }
        else if (GuestTaskData.TaskType == GuestTaskType.HappyCheck)
        {
            var itemIds = EventConfig.junkTierDataList.Where((data) => data.IsSpecial)
                .Select((data) => data.ItemId).ToArray();
            // One special tier of the event is chosen at random for the item.
            if (!GameData.Instance.TryGetGameItem(itemIds[Random.Shared.Next(itemIds.Length)], out item))
            {
                return;
            }
        }
        else if (GuestTaskData.TaskType == GuestTaskType.AttributeCheck)
        {
            if (!GameData.Instance.TryGetGameItem(GuestTaskData.EventTierData.ItemId, out item))
            {
                return;
            }
        }
        
        // The reward appears as a chest item flying toward the main menu.
        if (_itemScene.Instantiate() is not ChestItem itemInWorld)
        {
            GD.PrintErr("WildEvent: Chest item scene is null");
            return;
        }

        AddChild(itemInWorld);
        itemInWorld.GlobalScale = new Vector2(0.5f, 0.5f);
        itemInWorld.SetData(item, itemCount);

        // Guests of type "人物" release it from the NPC's bubble anchor, anything else from the
        // player's.
        itemInWorld.GlobalPosition = EventConfig.type == "人物"
            ? _curNpc.GetBubblePivot().GlobalPosition
            : _player.AdultEventBubblePivot.GlobalPosition;
        if (HUD.Instance.Open("main_menu") is not MainMenu mainMenu)
        {
            GD.PrintErr("WildEvent: main menu is not found.");
            return;
        }

        // The menu point's position is converted to this node's local space as the flight target.
        itemInWorld.TargetPosition = MakeCanvasPositionLocal(mainMenu.DroneHornPoint.GlobalPosition);
    }
    
    // 一次性获得所有task所需item
    private void TakeAllTaskItemsAfterGreeting()
    {
        // Moves as many task items from the bag as still needed: bag 7, max 5, current 2 takes 3,
        // leaving 4 in the bag and 5 counted. Callers check that the bag holds the item.
        int bagCount = SaveSystem.Instance.CurProfile.Bag[CurTaskItem.id];
        int itemCount = Mathf.Min(bagCount, GuestTaskData.MaxItemCount - GuestTaskData.CurItemCount);
        SaveSystem.Instance.CurProfile.Bag[CurTaskItem.id] = bagCount - itemCount;
        // A slot emptied to zero is removed from the bag.
        if (SaveSystem.Instance.CurProfile.Bag[CurTaskItem.id] == 0)
            SaveSystem.Instance.CurProfile.Bag.Remove(CurTaskItem.id);
        GuestTaskData.CurItemCount += itemCount;
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BagChanged);
        // Other systems hear of the bag change, the new counts are saved, then the dialogue shows
        // them.
        SaveSystem.Instance.SaveCurSave();
        _taskDialogueCtrl.UpdateJunkRecycleCount();
    }
    
    // 检查能力要求是否已经完成
    private bool CheckAttributeCompletion()
    {
        // Adding 0.01 before flooring absorbs float error, so a Strength of 4.9999 counts as 5;
        // indices 0 to 3 are Strength, Intelligence, Charm and Fortune.
        return Mathf.FloorToInt(_player.Strength + 0.01f) >= GuestTaskData.EventTierData.RequiredAttributeValues[0] && 
               Mathf.FloorToInt(_player.Intelligence + 0.01f) >= GuestTaskData.EventTierData.RequiredAttributeValues[1] && 
               Mathf.FloorToInt(_player.Charm + 0.01f) >= GuestTaskData.EventTierData.RequiredAttributeValues[2] && 
               Mathf.FloorToInt(_player.Fortune + 0.01f) >= GuestTaskData.EventTierData.RequiredAttributeValues[3];
    }
    
    // 初始化和展现任务对话框，打开所有内容
    public void ShowTaskDialogue()
    {
        GD.Print($"show task dialogue: task dialogue is null ? {_taskDialogueCtrl == null}");
        // Built once per guest; later calls only move it and show it again.
        if (_taskDialogueCtrl == null)
        {
            _taskDialogueCtrl = _taskDialogueScene.Instantiate<TaskDialogue>();
            // Placed under the player's parent and positioned on the guest's bubble anchor.
            _player.GetParent().AddChild(_taskDialogueCtrl);
            _taskDialogueCtrl.Visible = true;
            _taskDialogueCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;

            if (GuestTaskData.TaskType == GuestTaskType.JunkRecycle)
            {
                // Resolves the item the junk task asks for into CurTaskItem, which
                // TakeAllTaskItemsAfterGreeting also uses; on failure it returns before the
                // dialogue is marked shown or wired to RemoveGuest.
                if (!GameData.Instance.TryGetGameItem(GuestTaskData.EventTierData.JunkTaskId, out CurTaskItem))
                {
                    GD.PushError($"Event id {EventConfig.id}'s junkTaskId {GuestTaskData.EventTierData.JunkTaskId} is not invalid");
                    return;
                }
                _taskDialogueCtrl.InitJunkRecycle(CurTaskItem, GuestTaskData.EventTierData.JunkTaskCount);
            }
            else
            {
                // Happiness tasks pass 70 to the dialogue; _Process then feeds it the current
                // happiness.
                _taskDialogueCtrl.InitHappyCheck(70);
            }

            _isTaskDialogueShown = true;
            // Subscribed only on creation, so RemoveGuest runs once per confirmation.
            _taskDialogueCtrl.CompletionConfirmed += RemoveGuest;
            if (GuestTaskData.TaskType == GuestTaskType.JunkRecycle)
            {
                // Items the player already holds are handed in as soon as the dialogue opens.
                if (SaveSystem.Instance.CurProfile.Bag.ContainsKey(CurTaskItem.id))
                {
                    TakeAllTaskItemsAfterGreeting();
                }
            }
        }
        else
        {
            // Repositioned because the guest and its anchor may have changed.
            _taskDialogueCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
            _isTaskDialogueShown = true;
            if (GuestTaskData.TaskType == GuestTaskType.JunkRecycle)
            {
                _taskDialogueCtrl.UpdateJunkRecycleCount();
            }
        }
    }

    public void ShowAttributeDialogue()
    {
        if (_attributeCheckDialogueCtrl == null)
        {
            _attributeCheckDialogueCtrl = _attributeDialogueScene.Instantiate<AttributeCheckDialogue>();
            _player.GetParent().AddChild(_attributeCheckDialogueCtrl);
            _attributeCheckDialogueCtrl.Visible = true;
            _attributeCheckDialogueCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
            // The dialogue shows the four required attribute values of the tier.
            _attributeCheckDialogueCtrl.ShowAttributeTask(GuestTaskData.EventTierData.RequiredAttributeValues);
            _isTaskDialogueShown = true;
            // Subscribed only on creation; _Process marks completion, and confirming it runs
            // RemoveGuest.
            _attributeCheckDialogueCtrl.CompletionConfirmed += RemoveGuest;
        }
        else
        {
            _attributeCheckDialogueCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
            _isTaskDialogueShown = true;
        }
    }
    
    private void PlayBubbleAnim()
    {
        if (_bubbleAnimCtrl == null)
        {
            // The bubble is built once and reused for later guests.
            _bubbleAnimCtrl = _bubbleScene.Instantiate<Bubble>();
            _player.GetParent().AddChild(_bubbleAnimCtrl);
            _bubbleAnimCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
        }
        else
        {
            // Reused bubbles move to the current guest's anchor and are made visible again.
            _bubbleAnimCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
            _bubbleAnimCtrl.Visible = true;
        }

        // Shows the event's NPC emoji, answering the player's bubble from Greeting.
        _bubbleAnimCtrl.PlayBubble(EventConfig.npcEmojiIcon);
    }
}

/*
 * Applies the pet's state machine: each call to SetState records the new state, settles any
 * matching demand, then runs a phase-specific handler for the current growth phase (Egg, Baby,
 * Youth or Adult). Each phase handler first undoes what the old state set up, such as the snore
 * sound or animation-completed subscriptions, then starts the new state's animation, stats,
 * effects and sounds. CheckTeleport and SetNextWildState are subscribed to the spine's
 * AnimationCompleted event while certain states are active, so wild-trip walking advances one
 * animation cycle at a time. The file also copies stats between the player and the save system
 * (OnReload, OnUpdateSave), handles picked-up items, and sets the engine time scale for wild
 * speed-up.
 */
using System;
using System.Collections.Generic;
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class Player : Node2D
{
    
    /// <summary>
    /// Rewards fulfilling the current demand: when the new state is Eat, Heal or Play and the
    /// action's item id equals the demanded item id for that demand type, the demand is dismissed
    /// and Happy gains 10. With no demand it returns immediately, and other states are ignored.
    /// </summary>
    private void SetStateCheckDemand(PlayerState newState)
    {
        // Nothing to settle without an active demand. This also keeps the demand-field reads below
        // off a null object.
        if (CurrentDemand == null) return;
        switch (newState)
        {
            case PlayerState.Eat:
                GameItem currentFood = CurrentAction.item;
                // Both the demand type and the item id must match, so the right food given during
                // a Heal demand earns nothing here.
                if (CurrentDemand.type == EggoDemondType.Eat &&
                    currentFood.id == CurrentDemand.demondItem.id)
                {
                    DemandDisappear(true);
                    // This bonus comes on top of the phase handler's own gain. For example, a baby
                    // eating the demanded food gains 10 here plus 5 in SetStateBaby.
                    Happy += 10;
                }

                break;

            case PlayerState.Heal:
                GameItem currentHealItem = CurrentAction.item;
                if (CurrentDemand.type == EggoDemondType.Heal &&
                    currentHealItem.id == CurrentDemand.demondItem.id)
                {
                    DemandDisappear(true);
                    Happy += 10;
                }

                break;

            case PlayerState.Play:
                GameItem curToy = CurrentAction.item;
                if (CurrentDemand.type == EggoDemondType.Play &&
                    curToy.id == CurrentDemand.demondItem.id)
                {
                    DemandDisappear(true);
                    Happy += 10;
                }

                break;
        }
    }
    
    /// <summary>
    /// This is the single entry point for state changes. CurState is assigned before anything else,
    /// so the skin, the shadow and the phase handlers, along with anything they call, already see
    /// the new state.
    /// </summary>
    public void SetState(PlayerState newState)
    {
        PlayerState oldState = CurState;
        CurState = newState;
        SetEggSkin();
        // The shadow is switched back on for every state. The baby Sleep branch then turns it off
        // again, and leaving baby Sleep restores it.
        SetShadow(true);
        // The demand check runs before the phase handler. Its Happy bonus is therefore applied
        // before any Happy change the handler makes.
        SetStateCheckDemand(newState);
        // The phase selects which handler runs. A phase outside these four cases changes CurState
        // but starts no animation.
        switch (CurPhase)
        {
            case PlayerPhase.Egg:
                SetStateEgg(oldState, newState);

                break;
            case PlayerPhase.Baby:
                SetStateBaby(oldState, newState);

                break;
            case PlayerPhase.Youth:
                SetStateYouth(oldState, newState);

                break;
            case PlayerPhase.Adult:
                SetStateAdult(oldState, newState);

                break;
        }
    }

    /// <summary>
    /// The egg phase only reacts to Idle, Walk and Ill, and only by changing the animation. Other
    /// states leave the current animation running.
    /// </summary>
    private void SetStateEgg(PlayerState oldState, PlayerState newState)
    {
        switch (newState)
        {
            case PlayerState.Idle:
                // Re-entering Idle from Idle does not restart the animation, so repeated Idle
                // requests don't reset the loop.
                if (oldState != PlayerState.Idle) _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.Walk:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.Ill:
                // Ill is the only egg state that passes false as the second SetAnimation argument.
                _curSpine.SetAnimation(GetAnimationName(0), false);
                break;
        }
    }
    
    /// <summary>
    /// Two passes run here. The first switch tears down what oldState created, and the second sets
    /// up newState.
    /// </summary>
    private void SetStateBaby (PlayerState oldState, PlayerState newState)
    {
        switch (oldState)
        {
            case PlayerState.Idle:
                break;
            case PlayerState.Eat:
                break;
            case PlayerState.Poo:
                break;
            case PlayerState.Sleep:
                // The snore sound created on entering Sleep is freed and the reference cleared. A
                // later Sleep entry can then create a fresh one without leaving the old one
                // playing.
                if (_sleepSfx != null)
                {
                    _sleepSfx.QueueFree();
                    _sleepSfx = null;
                }
                
                // This restores the shadow that baby Sleep switched off.
                SetShadow(true);
                break;
            case PlayerState.Walk:
                break;
            case PlayerState.InGuestRoomIdle:
                // This removes the subscription added on entering InGuestRoomIdle, keeping one
                // handler per entry. A failure is logged instead of aborting the transition.
                try
                {
                    _curSpine.AnimationCompleted -= CheckTeleport;
                }
                catch (Exception exception)
                {
                    Log.Error(exception.ToString());
                }

                break;
        }

        switch (newState)
        {
            case PlayerState.Idle:
                if (oldState != PlayerState.Idle) _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.Eat:
                Log.Debug("[Player] baby start to eat food");
                Happy += 5;
                // Unix time is in seconds, so the player info is scheduled to hide 2 seconds from
                // now.
                _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
                _currentEatingFood = CurrentAction.item;
                // The stomach maximum is raised before the meal is added. This ordering lets the
                // meal count against the raised capacity.
                AddStomachPointMax(_currentEatingFood);
                StomachPoint += _currentEatingFood.meal;
                AddAttributeViaFoodOrToy(_currentEatingFood);
                Log.Debug(
                    $"[Player] baby start to eat food Happy: {_happy} StomachPoint: {StomachPoint} meal: {_currentEatingFood.meal}");
                _eatStartTime = Time.GetUnixTimeFromSystem();
                // In this phase the food bubble is added to the scene root rather than to the
                // player, so it stays where it was placed if the pet moves.
                var bubble = BabyFoodPrefab.Instantiate<EatFoodBaby>();
                bubble.SetFoodItem(_currentEatingFood);
                bubble.GlobalPosition = _babyFoodPivot.GlobalPosition;
                GetTree().Root.AddChild(bubble);
                bubble.Scale = new Vector2(0.5f, 0.5f);
                PlaySfx("chew");
                // This resets any scale change made by another state, such as a flip from facing
                // furniture, before the eat animation plays.
                _babySpine.Scale = _babySpineOriginalScale;
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.Play:
                Log.Debug("[Player] baby start to play");
                GameItem toy = CurrentAction.item;
                // Playing adds the toy's own happyAdd instead of a fixed 5. The start time is
                // recorded so the play sub-state can be timed elsewhere.
                Happy += toy.happyAdd;
                _playSubstateStartTime = Time.GetUnixTimeFromSystem();
                _babySpine.Scale = _babySpineOriginalScale;
                break;
            case PlayerState.Heal:
                Log.Debug("[Player] baby start to heal");
                Happy += 5;
                _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
                GameItem healItem = CurrentAction.item;
                HealthPoint += healItem.heal;
                AddHealthMax(healItem);
                // The heal effect is created and subscribed to OnHealFinished only once. Later
                // heals reuse it by showing and replaying it, so the handler is never attached
                // twice.
                if (_healEfx == null)
                {
                    _healEfx = _healEfxScene.Instantiate<AnimatedSprite2D>();
                    AddChild(_healEfx);
                    _healEfx.Position = _healEfxPivot.Position;
                    _healEfx.AnimationFinished += OnHealFinished;
                }
                else
                {
                    _healEfx.Visible = true;
                    _healEfx.Play();
                }

                PlayBubbleAnim(healItem.icon, false);
                _healStartTime = Time.GetUnixTimeFromSystem();
                _curSpine.SetAnimation(GetAnimationName(0));
                SoundSystem.Instance.PlaySound("player/Act_Eggo_Heal.wav", 9);
                break;
            case PlayerState.Poo:
                break;
            case PlayerState.Sleep:
                // The pet moves to the baby sleep pivot. If nobody answers the query or the answer
                // is null, the current position is kept.
                GlobalPosition = PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.BabySleep) ??
                                 GlobalPosition;
                // The sleep setup is skipped only when a PreSleep handler returns true. With no
                // subscriber the result is null, which is not true, so the pet sleeps normally.
                if (PreSleep?.Invoke() != true)
                {
                    _sleepSfx = PlaySfx("snore", true, false);
                    _sleepStartTime = Time.GetUnixTimeFromSystem();
                    _curSpine.SetAnimation(GetAnimationName(0));
                    // The shadow is hidden while the baby sleeps. Leaving Sleep turns it back on.
                    SetShadow(false);
                }

                break;

            case PlayerState.Walk:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
                
            case PlayerState.Happy:
                SetScaleFaceToFurniture();
                _curSpine.SetAnimation(GetAnimationName(0), false);
                break;
            case PlayerState.InGuestRoomIdle:
                // The adult spine's scale is reset here even in the baby phase.
                _adultSpine.Scale = _adultSpineOriginalScale;
                if (oldState != PlayerState.Idle)
                {
                    _curSpine.SetAnimation(GetAnimationName(0));
                }

                // While in this state, CheckTeleport runs at the end of every animation cycle. The
                // matching removal happens when the state is left.
                _curSpine.AnimationCompleted += CheckTeleport;
                break;
        }
    }

    private void SetStateYouth(PlayerState oldState, PlayerState newState)
    {
        switch (oldState)
        {
            case PlayerState.Idle:
            case PlayerState.Eat:
            case PlayerState.Poo:
                break;
            case PlayerState.Sleep:
                // This clears the snore sound as in the baby phase. Youth sleep never hides the
                // shadow, so none is restored.
                if (_sleepSfx != null)
                {
                    _sleepSfx.QueueFree();
                    _sleepSfx = null;
                }

                break;
            case PlayerState.Walk:
                break;
            case PlayerState.InGuestRoomIdle:
                try
                {
                    _curSpine.AnimationCompleted -= CheckTeleport;
                }
                catch (Exception exception)
                {
                    Log.Error(exception.ToString());
                }

                break;
        }

        switch (newState)
        {
            case PlayerState.Idle:
                if (oldState != PlayerState.Idle)
                {
                    _curSpine.SetAnimation(GetAnimationName(0));
                }

                break;
            case PlayerState.Eat:
                Happy += 5;
                _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
                _currentEatingFood = CurrentAction.item;
                AddStomachPointMax(_currentEatingFood);
                StomachPoint += _currentEatingFood.meal;
                AddAttributeViaFoodOrToy(_currentEatingFood);


                // Here the bubble becomes a child of the player. GlobalScale is set after AddChild
                // so that 0.4 is the on-screen scale regardless of the player's own scale.
                var bubble = BabyFoodPrefab.Instantiate<EatFoodBaby>();
                bubble.SetFoodItem(_currentEatingFood);
                AddChild(bubble);
                bubble.GlobalScale = new Vector2(0.4f, 0.4f);
                bubble.GlobalPosition = _youthToyChestPivot.GlobalPosition;
                PlaySfx("chew");
                _curSpine.SetAnimation(GetAnimationName(0), false);
                break;
            case PlayerState.Heal:
                Happy += 5;
                _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
                GameItem item = CurrentAction.item;
                HealthPoint += item.heal;
                AddHealthMax(item);
                if (_healEfx == null)
                {
                    _healEfx = _healEfxScene.Instantiate<AnimatedSprite2D>();
                    AddChild(_healEfx);
                    _healEfx.Position = _healEfxPivot.Position;
                    _healEfx.AnimationFinished += OnHealFinished;
                }
                else
                {
                    _healEfx.Visible = true;
                    _healEfx.Play();
                }

                // The icon is read again from CurrentAction.item, the same object stored in item
                // above.
                PlayBubbleAnim(CurrentAction.item.icon, false);
                _healStartTime = Time.GetUnixTimeFromSystem();
                _curSpine.SetAnimation(GetAnimationName(0));
                SoundSystem.Instance.PlaySound("player/Act_Eggo_Heal.wav", 0);
                break;
            case PlayerState.Poo:
                // Poo first moves the pet to the poo pivot, keeping the current position if there
                // is no answer. A PrePoo handler returning true cancels the animation.
                GlobalPosition = PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.Poo) ?? GlobalPosition;
                _youthSpine.Scale = _youthSpineOriginalScale;
                if (PrePoo?.Invoke() != true)
                {
                    _curSpine.SetAnimation(GetAnimationName(0), false);
                    // Animation 0 is set, then animations 1 and 2 are queued after it with zero
                    // delay, so the three play in order.
                    _curSpine.AddAnimation(GetAnimationName(1), 0, false);
                    _curSpine.AddAnimation(GetAnimationName(2), 0, false);
                }

                break;
            case PlayerState.Play:
                _youthSpine.Scale = _youthSpineOriginalScale;
                GlobalPosition = PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.Toy) ?? GlobalPosition;
                // Play is cancelled only when a PreToy handler returns true. Otherwise the start
                // time is recorded, GiftBoxDropped is raised, and the global PlayToy signal is
                // emitted.
                if (PreToy?.Invoke() != true)
                {
                    Log.Debug("[Player] youth start to play");
                    _playSubstateStartTime = Time.GetUnixTimeFromSystem();
                    _curSpine.SetAnimation(GetAnimationName(0));
                    GiftBoxDropped?.Invoke();
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayToy);
                }

                break;
            case PlayerState.Sleep:
                _youthSpine.Scale = _youthSpineOriginalScale;
                GlobalPosition = PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.YouthSleep) ??
                                 GlobalPosition;
                if (PreSleep?.Invoke() != true)
                {
                    _sleepSfx = PlaySfx("snore", true, false);
                    _curSpine.SetAnimation(GetAnimationName(0));
                    _sleepStartTime = Time.GetUnixTimeFromSystem();
                }

                break;

            case PlayerState.Walk:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.InGuestRoomIdle:
                _adultSpine.Scale = _adultSpineOriginalScale;

                if (oldState != PlayerState.Idle)
                {
                    _curSpine.SetAnimation(GetAnimationName(0));
                }

                _curSpine.AnimationCompleted += CheckTeleport;
                break;
            case PlayerState.Happy:
                SetScaleFaceToFurniture();
                _curSpine.SetAnimation(GetAnimationName(0), false);
                break;
        }
    }

    /// <summary>
    /// The adult phase uses the same teardown-then-setup pattern. It also manages the wild-trip
    /// states, whose progression is driven by AnimationCompleted subscriptions.
    /// </summary>
    private void SetStateAdult(PlayerState oldState, PlayerState newState)
    {
        switch (oldState)
        {
            case PlayerState.Idle:
                // Adult Idle subscribes CheckTeleport on entry, so leaving it removes that
                // subscription. An Idle-to-Idle call therefore removes one handler and adds one
                // back, keeping the count at one.
                try
                {
                    _curSpine.AnimationCompleted -= CheckTeleport;
                }
                catch (Exception exception)
                {
                    Log.Error(exception.ToString());
                }

                break;
            case PlayerState.Eat:
            case PlayerState.Poo:
                break;
            case PlayerState.Sleep:
                if (_sleepSfx != null)
                {
                    _sleepSfx.QueueFree();
                    _sleepSfx = null;
                }

                break;
            case PlayerState.Walk:
            case PlayerState.Pick:
            case PlayerState.Throw:
                // CurState already holds newState at this point, because SetState assigned it
                // first. This signal therefore depends on the state being entered, not the one
                // being left.
                if (CurState is PlayerState.Pick or PlayerState.Throw)
                {
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged,
                        (int)Main.ClickAreaChangeType.PickOrThrowToggle, 1);
                }

                try
                {
                    // Walk, Pick and Throw subscribe both handlers on entry, so both are removed
                    // here. This keeps each at one subscription across repeated Walk entries.
                    _curSpine.AnimationCompleted -= CheckTeleport;
                    _curSpine.AnimationCompleted -= SetNextWildState;
                }
                catch (Exception exception)
                {
                    Log.Error(exception.ToString());
                }

                break;
            case PlayerState.InGuestRoomIdle:
                try
                {
                    _curSpine.AnimationCompleted -= CheckTeleport;
                }
                catch (Exception exception)
                {
                    Log.Error(exception.ToString());
                }

                break;
            case PlayerState.Ill:
                break;
            case PlayerState.Heal:
                break;
        }

        switch (newState)
        {
            case PlayerState.Idle:
                // The idle animation restarts when coming from another state or when the spine is
                // not currently showing it, for example after a one-shot animation left a
                // different one playing.
                if (oldState != PlayerState.Idle || !_curSpine.IsState(GetAnimationName(0)))
                {
                    _curSpine.SetAnimation(GetAnimationName(0));
                }

                _curSpine.AnimationCompleted += CheckTeleport;
                break;
            case PlayerState.Eat:
                Log.Debug("[Player] adult start to eat food");
                _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
                _currentEatingFood = CurrentAction.item;
                AddStomachPointMax(_currentEatingFood);
                StomachPoint += _currentEatingFood.meal;
                AddAttributeViaFoodOrToy(_currentEatingFood);
                var bubble = BabyFoodPrefab.Instantiate<EatFoodBaby>();
                bubble.SetFoodItem(_currentEatingFood);
                // The adult food bubble is parented to the hand bone, so it follows the hand as
                // the eat animation moves.
                _handBone.AddChild(bubble);
                PlaySfx("chew");
                _curSpine.SetAnimation(GetAnimationName(0), false);
                break;
            case PlayerState.Heal:
                Log.Debug("[Player] adult start to heal");
                _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
                GameItem item = CurrentAction.item;
                HealthPoint += item.heal;
                AddHealthMax(item);
                if (_healEfx == null)
                {
                    _healEfx = _healEfxScene.Instantiate<AnimatedSprite2D>();
                    AddChild(_healEfx);
                    _healEfx.Position = _healEfxPivot.Position;
                    _healEfx.AnimationFinished += OnHealFinished;
                }
                else
                {
                    _healEfx.Visible = true;
                    _healEfx.Play();
                }

                PlayBubbleAnim(CurrentAction.item.icon, false);
                _healStartTime = Time.GetUnixTimeFromSystem();
                _curSpine.SetAnimation(GetAnimationName(0));
                SoundSystem.Instance.PlaySound("player/Act_Eggo_Heal.wav");
                break;
            case PlayerState.Poo:
                GlobalPosition = PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.Poo) ?? GlobalPosition;
                _adultSpine.Scale = _adultSpineOriginalScale;
                if (PrePoo?.Invoke() != true)
                {
                    _curSpine.SetAnimation(GetAnimationName(0), false);
                    _curSpine.AddAnimation(GetAnimationName(1), 0, false);
                    _curSpine.AddAnimation(GetAnimationName(2), 0, false);
                }

                break;
            case PlayerState.Sleep:
                _adultSpine.Scale = _adultSpineOriginalScale;
                GlobalPosition = PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.Sleep) ??
                                 GlobalPosition;
                if (PreSleep?.Invoke() != true)
                {
                    _sleepSfx = PlaySfx("snore", true, false);
                    _curSpine.SetAnimation(GetAnimationName(0));
                    _sleepStartTime = Time.GetUnixTimeFromSystem();
                }

                break;
            case PlayerState.Walk:
            case PlayerState.Pick:
            case PlayerState.Throw:
                // Entering Pick or Throw emits ClickAreaChanged with PickOrThrowToggle and 0.
                // Plain Walk emits nothing.
                if (CurState is PlayerState.Pick or PlayerState.Throw)
                {
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged,
                        (int)Main.ClickAreaChangeType.PickOrThrowToggle, 0);
                }

                // The animation restarts only on a real change of state. Walk followed by Walk
                // keeps the current cycle, while Walk followed by Pick restarts it.
                if (oldState != newState)
                {
                    _curSpine.SetAnimation(GetAnimationName(0));
                }

                // At the end of each animation cycle, SetNextWildState may move the pet to its
                // next wild state and CheckTeleport may start a teleport. Both are removed when
                // any of these three states is left.
                _curSpine.AnimationCompleted += SetNextWildState;
                _curSpine.AnimationCompleted += CheckTeleport;
                break;
            case PlayerState.InEventIdle:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.WildSignIdle:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.WildFlagIdle:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;
            case PlayerState.WildEndTripIdle:
                _curSpine.SetAnimation(GetAnimationName(0));
                break;

            case PlayerState.InGuestRoomIdle:
                _adultSpine.Scale = _adultSpineOriginalScale;

                if (oldState != PlayerState.Idle)
                {
                    _curSpine.SetAnimation(GetAnimationName(0));
                }

                _curSpine.AnimationCompleted += CheckTeleport;
                break;
            case PlayerState.Shift:
                // Index 1 is used when shifting left and index 0 otherwise, and the returned track
                // entry plays at twice its normal speed.
                SpineTrackEntry trackEntry = _curSpine.SetAnimation(GetAnimationName(IsShiftingLeft ? 1 : 0), false);
                trackEntry.SetTimeScale(2.0f);
                break;

            case PlayerState.Teleport:
                _curSpine.SetAnimation(GetAnimationName(0), false);
                // The fade flag is cleared so each teleport begins unfaded, whatever an earlier
                // teleport left behind.
                _isFadedDuringTeleport = false;
                SoundSystem.Instance.PlaySound("player/Act_Eggo_Leave.wav");
                break;

            case PlayerState.Happy:
                SetScaleFaceToFurniture();
                _curSpine.SetAnimation(GetAnimationName(0), false);
                break;

            case PlayerState.YunDao:
                // Requesting YunDao again while already in it does nothing. This prevents
                // restarting the sequence or clearing _isYunDaoZhuanChang midway.
                if (oldState != PlayerState.YunDao)
                {
                    _isYunDaoZhuanChang = false;
                    _curSpine.SetAnimation(GetAnimationName(0), false);
                    // The first animation is followed by a queued second one with true as its last
                    // argument. Animation 1 is therefore the one that continues.
                    _curSpine.AddAnimation(GetAnimationName(1), 0, true);
                }

                break;
        }
    }

    /// <summary>
    /// Handler for AnimationCompleted whose three arguments are ignored. It switches to Teleport
    /// only when a teleport is pending and the pet is in the wild, so the switch waits for the
    /// current animation cycle to finish.
    /// </summary>
    void CheckTeleport(GodotObject sprite, GodotObject animationState, GodotObject trackEntry)
    {
        if (IsWaitingToTeleport && _isInWild)
        {
            SetState(PlayerState.Teleport);
        }
    }

    /// <summary>
    /// Handler for AnimationCompleted that advances the wild trip. SetState runs before the
    /// matching started event is raised, so listeners already see the new state.
    /// </summary>
    void SetNextWildState(GodotObject sprite, GodotObject animationState, GodotObject trackEntry)
    {
        if (_isInWild)
        {
            SetState(NextStateInWild);
            switch (NextStateInWild)
            {
                case PlayerState.InEventIdle:
                    InEventStateStarted?.Invoke();
                    break;
                case PlayerState.WildSignIdle:
                    WildSignStateStarted?.Invoke();
                    break;
                case PlayerState.WildFlagIdle:
                    WildFlagStateStarted?.Invoke();
                    break;
                case PlayerState.WildEndTripIdle:
                    WildEndTripStateStarted?.Invoke();
                    break;
            }

            // The idle-type wild states are one-shot targets. NextStateInWild is reset to Walk, so
            // the next cycle that reaches this handler keeps walking. For example, with
            // WildSignIdle pending, the pet enters WildSignIdle, WildSignStateStarted fires, and
            // the pending state becomes Walk.
            if (NextStateInWild is PlayerState.InEventIdle or
                PlayerState.WildSignIdle or
                PlayerState.WildFlagIdle or
                PlayerState.WildEndTripIdle)
            {
                NextStateInWild = PlayerState.Walk;
            }
        }
    }

    /// <summary>
    /// Plays animation index 2, then loads and attaches a toy scene whose file name comes from the
    /// current action item's icon under the curtain_toy folder. The toy is added to the spine so it
    /// moves with it.
    /// </summary>
    private void OnCurtainOpened()
    {
        _curSpine.SetAnimation(GetAnimationName(2), false);
        _curCurtainToy = GD.Load<PackedScene>("res://effects/curtain_toy/" + CurrentAction.item.icon + ".tscn")
            .Instantiate() as Node2D;
        _curSpine.AddChild(_curCurtainToy);
    }

    /// <summary>
    /// Walk is entered before InEventStateEnded is raised, so listeners observe the pet already
    /// walking.
    /// </summary>
    public void EndEventState()
    {
        SetState(PlayerState.Walk);
        InEventStateEnded?.Invoke();
    }

    /// <summary>
    /// Dispatches on the picked item's category. A null item or an unlisted category does nothing.
    /// </summary>
    private void CollectItem()
    {
        if (_pickedItem == null) return;
        switch (_pickedItem.category)
        {
            case "chest":
                // A chest emits PileChest with its rarity and ChestItemId, then resets the id to
                // -1. It returns early, so chests do not count toward the trash-pickup statistic.
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, _pickedItem.rare, ChestItemId);
                ChestItemId = -1;
                return;
            case "junk":
            case "coin_bag":
            case "big_coin_bag":
            case "food":
            case "decoration":
                OnItemCollected?.Invoke(_pickedItem);
                break;
            default:
                return;
        }
        
        // This is reached only by the five listed categories, after OnItemCollected has been
        // raised.
        AchievementSystem.Instance.StatPickUpTrash();
    }

    /// <summary>
    /// Restores every stat from the loaded save and rebuilds all three phase skins from the saved
    /// gene. SetPhase runs last so the phase starts with the loaded values and skins.
    /// </summary>
    private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
    {
        // setup global attributes here
        CurPhase = (PlayerPhase)curSave.CurrentPhase;
        GrowthPoint = curSave.GrowthPoint;
        StomachPointMax = curSave.StomachPointMax;
        StomachPoint = curSave.StomachPoint;
        GD.Print("Reload StomachPointMax: " + StomachPointMax);
        HealthPoint = curSave.HealthPoint;
        GD.Print("Reload healthpoint: " + HealthPoint);
        HealthPointMax = curSave.HealthPointMax;
        GD.Print("Reload HealthPointMax: " + HealthPointMax);
        _pooPoint = curSave.PooPoint;
        _hatchTime = curSave.HatchTime;
        Age = curSave.Age;
        _agePoint = curSave.AgePoint;
        ToyPlayedCnt = curSave.ToyPlayedCnt;
        Strength = curSave.Strength;
        Intelligence = curSave.Intelligence;
        Charm = curSave.Charm;
        Fortune = curSave.Fortune;
        Happy = curSave.Happy;
        CurrentSaveMoney = curSave.SaveMoneyFloat;

        if (curSave.SkinDict.Count > 0)
        {
            // The interpolated string evaluates left to right, so TryGetValue fills upperId before
            // it is formatted. A missing Upper entry prints False and 0.
            GD.Print($"face changed, upper part changed: {curSave.SkinDict.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Upper, out int upperId)} and is {upperId}");
            // A saved skin dictionary is copied part by part into a new adult skin.
            _myAdultSkin = new PlayerAdultSkin();
            foreach ((var key, int v) in curSave.SkinDict)
            {
                _myAdultSkin.SetAdultPartId(key, v);
            }
        } 
        else 
        {
            // An empty dictionary gets a fixed default part id for each of the seven parts.
            _myAdultSkin = new PlayerAdultSkin();
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Backpack, 504);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 1001);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm, 506);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Face, 2001);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mask, 3001);
        }
        
        // Actions queued under the previous save are dropped before the new phase is applied.
        ClearActionQueue();

        // The gene is set after the part ids and before ApplyToSpine, so the adult spine receives
        // the full skin. The baby and youth skins get the same gene.
        _myAdultSkin.SetGene(curSave.Gene);
        _myAdultSkin.ApplyToSpine(_adultSpine);
        var skin = new PlayerBabySkin();
        skin.SetGene(curSave.Gene);
        SetBabySkin(skin);
        var youthSkin = new PlayerYouthSkin();
        youthSkin.SetGene(curSave.Gene);
        SetYouthSkin(youthSkin);
        SetPhase(CurPhase);
    }
    
    /// <summary>
    /// Writes the stats back into SaveSystem.Instance.CurSave, mirroring the fields OnReload reads.
    /// The list, profile and index parameters are not used, and the skin dictionary and gene are
    /// not written here.
    /// </summary>
    private void OnUpdateSave(List<SaveSystem.SaveJsonFile> saveList, SaveSystem.ProfileJsonFile curProfile,
        int saveIndex)
    {
        SaveSystem.SaveJsonFile _curSave = SaveSystem.Instance.CurSave;
        _curSave.CurrentPhase = (int)CurPhase;
        _curSave.GrowthPoint = GrowthPoint;
        _curSave.StomachPoint = StomachPoint;
        _curSave.StomachPointMax = StomachPointMax;
        _curSave.HealthPoint = HealthPoint;
        _curSave.HealthPointMax = HealthPointMax;
        _curSave.PooPoint = _pooPoint;
        _curSave.HatchTime = _hatchTime;
        _curSave.Age = Age;
        _curSave.AgePoint = _agePoint;
        _curSave.ToyPlayedCnt = ToyPlayedCnt;
        _curSave.Strength = Strength;
        _curSave.Intelligence = Intelligence;
        _curSave.Charm = Charm;
        _curSave.Fortune = Fortune;
        _curSave.Happy = Happy;
        _curSave.SaveMoneyFloat = CurrentSaveMoney;
    }

    /// <summary>
    /// The speed-up factor applies only in the wild, while walking, picking or throwing, and while
    /// the lobby is closed. Every other case resets the time scale to 1.
    /// </summary>
    private void OnSpeedChanged()
    {
        // The two "or"s are pattern combinators inside "is", so this reads as: in the wild, and
        // CurState is one of the three states, and the lobby is not open.
        if (_isInWild && CurState is PlayerState.Walk or PlayerState.Pick or PlayerState.Throw &&
            !LobbySystem.Instance.CheckLobbyIsOpen())
        {
            Engine.SetTimeScale(SpeedUpViaInput.Instance.Speed);
        }
        else Engine.SetTimeScale(1);
    }
}

/*
 * Runs the per-call behaviour of the player creature as a state machine. The machine is split by
 * life phase: Egg, Baby, Youth and Adult. ProcessState picks one phase handler from CurPhase, and
 * that handler switches on CurState. Each handler moves between states with SetState when a
 * Unix-time timer runs out, when _curSpine reports that an animation has ended, or when the value
 * from GetEventTime(0) crosses a threshold. Boolean flags make sounds and actions fire once per
 * crossing, and they are re-armed when that value falls back below the threshold. SetPhase changes
 * which spine is current and restarts the state at Idle, so every later spine query in the
 * handlers targets the new phase.
 */
using Godot;
using Godot.Collections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.World;
using static SELVILOR.Core.Player;

namespace SELVILOR.Core
{
    public partial class Player : Node2D
    {
        /// <summary>
        /// Drives the egg. Idle waits for GrowthPoint to reach 100, then starts the hatch by
        /// opening the incubator and entering Walk. The Ill state finishes the hatch: when its
        /// first animation ends, it turns the egg into a Baby. Walk here only plays the jump sound;
        /// it has no exit of its own in this method.
        /// </summary>
        private void ProcessStateEgg(float dt)
        {
            switch (CurState)
            {
                case PlayerState.Idle:
                    {
                        // GrowthPoint of exactly 100 already counts. Opening the cover and turning
                        // on the hatch light happen once, because the state leaves Idle in the
                        // same call.
                        if (GrowthPoint >= 100f)
                        {
                            _incubator.OpenCoverAnimation();
                            _incubator.ShowHatchLight(true);
                            SetState(PlayerState.Walk);
                        }
                        break;
                    }
                case PlayerState.Walk:
                    {
                        // One-shot trigger. The sound plays the first time the event time lands in
                        // (0.01, 0.2]. It is re-armed only after the time passes 0.2, so each
                        // animation cycle plays it once. If a single call jumps from below 0.01 to
                        // above 0.2, that cycle stays silent.
                        var time = _curSpine.GetEventTime(0);
                        if (time > 0.01f && time <= 0.2f && !_isEggJumpSfxPlayed)
                        {
                            _isEggJumpSfxPlayed = true;
                            PlaySfx("Act_Egg_Jump");
                        }
                        if (time > 0.2f)
                            _isEggJumpSfxPlayed = false;
                        break;
                    }
                case PlayerState.Ill:
                    {
                        // Hatching finishes only when the animation named by GetAnimationName(0)
                        // is the current one and has ended. Until then, every call falls through
                        // with no change.
                        if (_curSpine.IsState(GetAnimationName(0)) && _curSpine.IsAnimationEnd())
                        {
                            // GrowthPoint is cleared before SetPhase. Otherwise the Baby Idle
                            // handler would see the old value of 100 or more and call
                            // BabyGrowUpToYouth on the very next call.
                            GrowthPoint = 0;
                            SetPhase(PlayerPhase.Baby);
                            PlaySfx("Act_Eggo_Showup");
                            // The hatch time and the last coin-drop time are both stamped with the
                            // current Unix time, so any timers measured from them start at the
                            // moment of hatching.
                            _hatchTime = Time.GetUnixTimeFromSystem();
                            // New babies start at fixed fractions of the maximums. For example,
                            // with StomachPointMax 200 and HealthPointMax 50, the baby gets
                            // StomachPoint 60 and HealthPoint 20.
                            StomachPoint = 0.3f * StomachPointMax;
                            HealthPoint = 0.4f * HealthPointMax;
                            _pooPoint = 0;
                            _lastTimeDropCoin = Time.GetUnixTimeFromSystem();
                            // 下落蛋壳
                            GlobalPosition += Vector2.Down * 100;
                            // 解锁皮肤
                            var geneParts = GeneUtils.SplitGeneParts(SaveSystem.Instance.CurSave.Gene);
                            // Looks up the skin colour pair from the saved gene in SkinColorsToId.
                            // If the pair is not in the table, nothing is unlocked and no counter
                            // changes.
                            if (PlayerAdultSkin.SkinColorsToId.TryGetValue((geneParts.skinColor, geneParts.skinColorDark), out var id))
                            {
                                // The Contains check keeps UnlockedSkinColor free of duplicates.
                                // AddClothesUnlockNum(5, 1) runs only when a new id is actually
                                // added, so hatching the same colour twice adds nothing.
                                if (!SaveSystem.Instance.CurProfile.UnlockedSkinColor.Contains(id))
                                {
                                    SaveSystem.Instance.CurProfile.UnlockedSkinColor.Add(id);
                                    SaveSystem.Instance.AddClothesUnlockNum(5, 1);
                                }
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Drives the baby phase. The baby wanders between random targets, plays jump and hunger
        /// sounds while walking, and runs fixed-length timers for eating, healing and playing. Both
        /// Idle and Walk check growth first, so reaching 100 GrowthPoint interrupts a walk at once.
        /// </summary>
        private void ProcessStateBaby(float dt)
        {
            switch (CurState)
            {
                case PlayerState.Idle:
                    {
                        // The growth check comes before the idle timer. A baby ready to grow never
                        // picks a new walk target.
                        if (GrowthPoint >= 100f)
                        {
                            BabyGrowUpToYouth();
                        }
                        else
                        {
                            // _idleStayTime is stamped when a walk reaches its target. After 5
                            // seconds of idling, a new random room target is chosen and Walk
                            // begins.
                            if (Time.GetUnixTimeFromSystem() - _idleStayTime >= 5)
                            {
                                _randomMoveTarget = RandomMoveTargetInRoom();
                                SetState(PlayerState.Walk);
                            }
                        }
                        break;
                    }
                case PlayerState.Walk:
                    {
                        if (GrowthPoint >= 100f)
                        {
                            BabyGrowUpToYouth();
                        }
                        else
                        {
                            // Each call moves the baby along the unit vector toward the target, by
                            // _babyMoveSpeed * dt. For example, at speed 100 with dt 0.016, it
                            // moves 1.6 units per call.
                            var dir = (_randomMoveTarget - GlobalPosition).Normalized();
                            // A negative X direction keeps the original scale. Any other direction
                            // mirrors the spine by negating X. For example, an original scale of
                            // (0.5, 0.5) becomes (-0.5, 0.5) while moving right.
                            _babySpine.Scale = dir.X < 0 ? _babySpineOriginalScale : new Vector2(-_babySpineOriginalScale.X, _babySpineOriginalScale.Y);
                            var newPos = GlobalPosition + dir * _babyMoveSpeed * dt;
                            // When MathUtils.IsReachTarget judges that this step reaches the
                            // target, the position snaps exactly onto it instead of overshooting.
                            // The idle timer restarts, and the state goes back to Idle.
                            if (MathUtils.IsReachTarget(GlobalPosition, newPos, _randomMoveTarget))
                            {
                                GlobalPosition = _randomMoveTarget;
                                _idleStayTime = Time.GetUnixTimeFromSystem();
                                SetState(PlayerState.Idle);
                            }
                            else
                            {
                                GlobalPosition = newPos;
                            }
                            // 跳
                            if (_curSpine.IsState("tiaozou"))
                            {
                                // This uses the same one-shot window as the egg jump, (0.01, 0.2],
                                // re-armed after 0.2. It applies only while the "tiaozou"
                                // animation is current.
                                var time = _curSpine.GetEventTime(0);
                                if (time > 0.01f && time <= 0.2f && !_isEggoJumpSfxPlayed)
                                {
                                    _isEggoJumpSfxPlayed = true;
                                    PlaySfx("Act_Eggo_Jump", false, true);
                                }
                                if (time > 0.2f)
                                    _isEggoJumpSfxPlayed = false;
                            }
                            // 腹饿
                            else if (_curSpine.IsState("e"))
                            {
                                var time = _curSpine.GetEventTime(0);
                                if (time > 0.01f && time <= 0.2f && !_isEggoHungrySfxPlayed)
                                {
                                    // The flag is set even when the random roll fails. A hunger
                                    // sound gets one 30% chance per cycle (NextSingle() < 0.3),
                                    // not a new roll on every call inside the window.
                                    _isEggoHungrySfxPlayed = true;
                                    if (Random.Shared.NextSingle() < 0.3f)
                                        PlaySfx("Act_Eggo_Hunger");
                                }
                                if (time > 0.2f)
                                    _isEggoHungrySfxPlayed = false;
                            }

                        }
                        break;
                    }
                case PlayerState.Poo:
                    {
                        // The baby's poo finishes within one call: the sound plays, Poo fires with
                        // false, the state returns to Idle, and _pooPoint is cleared. No animation
                        // is waited on.
                        PlaySfx("poo");
                        Poo?.Invoke(false);
                        SetState(PlayerState.Idle);
                        _pooPoint = 0;
                        break;
                    }
                case PlayerState.Sleep:
                    {
                        // Recovery is SleepHealthRecoverSpeed percent of HealthPointMax per
                        // second. For example, speed 2 with max 100 and dt 0.5 adds 1 point. This
                        // handler applies no upper clamp to HealthPoint.
                        HealthPoint += SleepHealthRecoverSpeed * HealthPointMax * 0.01f * dt;
                        // The sleep ends once the time elapsed since _sleepStartTime reaches
                        // GetSleepTimeLeft().
                        if (Time.GetUnixTimeFromSystem() - _sleepStartTime >= GetSleepTimeLeft())
                        {
                            SetState(PlayerState.Idle);
                            // Waking also restamps _sleepStartTime, so the next sleep length is
                            // measured from the moment the baby woke.
                            _sleepStartTime = Time.GetUnixTimeFromSystem();
                        }
                        break;
                    }
                case PlayerState.Eat:
                    {
                        // Eating lasts a fixed 1 second from _eatStartTime. The food reference is
                        // then cleared, EatFinished is raised, and the baby goes to Happy rather
                        // than Idle.
                        if (Time.GetUnixTimeFromSystem() - _eatStartTime >= 1f)
                        {
                            SetState(PlayerState.Happy);
                            _currentEatingFood = null;
                            EatFinished?.Invoke();
                        }
                        break;
                    }
                case PlayerState.Heal:
                    {
                        // Healing is a fixed 2 seconds from _healStartTime, whatever animation is
                        // playing.
                        if (Time.GetUnixTimeFromSystem() - _healStartTime >= 2f)
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Play:
                    {
                        // After 5 seconds of play, the attributes of CurrentAction.item are
                        // applied in one step, and the baby moves to Happy.
                        if (Time.GetUnixTimeFromSystem() - _playSubstateStartTime >= 5f)
                        {
                            AddAttributeViaFoodOrToy(CurrentAction.item);
                            SetState(PlayerState.Happy);
                        }
                        break;
                    }
                case PlayerState.Happy:
                    {
                        // Happy ends only when the "tiao" animation is current and has ended. If
                        // another animation is current, the state stays Happy.
                        if (_curSpine.IsState("tiao") && _curSpine.IsAnimationEnd())
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Drives the youth phase. The movement, growth, heal, sleep and happy logic mirrors the
        /// baby's, with a few differences. Eating ends when the animation ends, play runs a
        /// multi-stage toy sequence, and poo fires at a set event time inside its animation.
        /// </summary>
        private void ProcessStateYouth(float dt)
        {
            switch (CurState)
            {
                case PlayerState.Idle:
                    {
                        // GrowthPoint is checked before the idle timer, so a youth at 100 or more
                        // grows up instead of wandering.
                        if (GrowthPoint >= 100f)
                        {
                            YouthGrowUpToAdult();
                        }
                        else if (Time.GetUnixTimeFromSystem() - _idleStayTime >= 5)
                        {
                            _randomMoveTarget = RandomMoveTargetInRoom();
                            SetState(PlayerState.Walk);
                        }
                        break;
                    }
                case PlayerState.Walk:
                    {
                        if (GrowthPoint >= 100f)
                        {
                            YouthGrowUpToAdult();
                        }
                        else
                        {
                            // Movement matches the baby's, but it uses _moveSpeed and flips
                            // _youthSpine instead of _babySpine.
                            var dir = (_randomMoveTarget - GlobalPosition).Normalized();
                            _youthSpine.Scale = dir.X < 0 ? _youthSpineOriginalScale : new Vector2(-_youthSpineOriginalScale.X, _youthSpineOriginalScale.Y);
                            var newPos = GlobalPosition + dir * _moveSpeed * dt;
                            if (MathUtils.IsReachTarget(GlobalPosition, newPos, _randomMoveTarget))
                            {
                                GlobalPosition = _randomMoveTarget;
                                _idleStayTime = Time.GetUnixTimeFromSystem();
                                SetState(PlayerState.Idle);
                            }
                            else
                            {
                                GlobalPosition = newPos;
                            }
                        }
                        break;
                    }
                case PlayerState.Eat:
                    {
                        // Eating lasts as long as the first eat animation. When it ends, the food
                        // reference is cleared and the shadow is turned back on before returning
                        // to Idle.
                        if (_curSpine.IsState(GetAnimationName(0)) && _curSpine.IsAnimationEnd())
                        {
                            _currentEatingFood = null;
                            SetShadow(true);
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Heal:
                    {
                        if (Time.GetUnixTimeFromSystem() - _healStartTime >= 2f)
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Play:
                    {
                        // Play advances through animation stages on track 0. Stage one is the
                        // first animation, held for at least 0.3 seconds. Stage two is the
                        // gift-opening animation. Then comes the toy-specific stage, then a reward
                        // animation (index 7), and finally Idle. Nothing advances while track 0
                        // has no current entry.
                        var entry = _curSpine.GetAnimationState().GetCurrent(0);
                        if (entry != null)
                        {
                            // _playSubstateStartTime marks when play began. After 0.3 seconds of
                            // the first animation, the gift-opening animation starts without
                            // looping, and the timer is restamped.
                            if (_curSpine.IsState(GetAnimationName(0), 0) && Time.GetUnixTimeFromSystem() - _playSubstateStartTime >= 0.3f)
                            {
                                _curSpine.SetAnimation(GetAnimationName(1), false, 0);
                                _playSubstateStartTime = Time.GetUnixTimeFromSystem();
                                SoundSystem.Instance.PlaySound("player/Act_Eggo_OpenGift.wav", 12f, false, 0f);
                                // The flag is cleared here so that the end of the gift-opening
                                // animation triggers the toy setup exactly once.
                                _isToyAnimTriggered = false;
                            }
                            else if (!_isToyAnimTriggered && _curSpine.IsState(GetAnimationName(1), 0) && _curSpine.IsAnimationEnd())
                            {
                                // Setting the flag first stops the setup from repeating on later
                                // calls while the ended gift-opening animation is still current.
                                _isToyAnimTriggered = true;
                                _curPlayingToy = CurrentAction.item;
                                SoundSystem.Instance.PlaySound("player/Act_Eggo_PlayToy_Stand_Like.wav", 12f, false, 0f);
                                // Each toy subCategory sets up its own props. Hand and bubble
                                // attach a ToyItem to the chest bone and play animation 2. Ball
                                // hands off to PlayBallToyAnim. Curtain clears track 0 and plays a
                                // Curtain child. Any other value sets up nothing.
                                switch (_curPlayingToy.subCategory)
                                {
                                    case "hand":
                                        _curToySprite = _toySprite.Instantiate<ToyItem>();
                                        _curToySprite.SetData(_curPlayingToy);
                                        _curSpine.SetAnimation(GetAnimationName(2), false, 0);
                                        _youthChestBone.AddChild(_curToySprite);
                                        // The sprite is rotated 90 degrees relative to the chest
                                        // bone it is parented to.
                                        _curToySprite.RotationDegrees = 90;
                                        break;
                                    case "ball":
                                        _curToySprite = _toySprite.Instantiate<ToyItem>();
                                        _curToySprite.SetData(_curPlayingToy);
                                        // The ball branch does not wait on a spine animation. Its
                                        // completion is signalled through _isBallAnimCompleted,
                                        // which is cleared here before the ball animation starts.
                                        _isBallAnimCompleted = false;
                                        PlayBallToyAnim();
                                        break;
                                    case "curtain":
                                        // Track 0 is cleared with a zero mix duration. The Curtain
                                        // node then plays its own animation and calls
                                        // OnCurtainOpened through the CurtainOpened event.
                                        _curSpine.GetAnimationState().SetEmptyAnimation(0, 0);
                                        var curtain = _curtainScene.Instantiate<Curtain>();
                                        AddChild(curtain);
                                        curtain.PlayAnim();
                                        curtain.CurtainOpened += OnCurtainOpened;
                                        break;
                                    case "bubble":
                                        _curToySprite = _toySprite.Instantiate<ToyItem>();
                                        _curToySprite.SetData(_curPlayingToy);
                                        _curSpine.SetAnimation(GetAnimationName(2), false, 0);
                                        _youthChestBone.AddChild(_curToySprite);
                                        _curToySprite.RotationDegrees = 90;
                                        // Bubble does the same as hand, and also spawns a
                                        // ToyBubble at the youth bubble pivot. It is added under
                                        // the player and fed the same toy data.
                                        _toyBubble = _toyBubbleScene.Instantiate<ToyBubble>();
                                        AddChild(_toyBubble);
                                        _toyBubble.GlobalPosition = _youthToyBubblePivot.GlobalPosition;
                                        _toyBubble.SetData(_curPlayingToy);
                                        break;
                                }
                            }
                            else if (((_curSpine.IsState(GetAnimationName(2), 0) || _curSpine.IsState(GetAnimationName(6), 0)) && _curSpine.IsAnimationEnd()) || _isBallAnimCompleted)
                            {
                                // Completion is reached when animation 2 or 6 ends, or when the
                                // ball flag is set. The flag is cleared first so this branch runs
                                // once per ball play. The toy nodes for the current subCategory
                                // are freed.
                                _isBallAnimCompleted = false;
                                switch (_curPlayingToy.subCategory)
                                {
                                    case "hand":
                                        _curToySprite.QueueFree();
                                        break;
                                    case "ball":
                                        break;
                                    case "curtain":
                                        _curCurtainToy.QueueFree();
                                        break;
                                    case "bubble":
                                        _curToySprite.QueueFree();
                                        _toyBubble.QueueFree();
                                        break;
                                }
                                var item = _curPlayingToy;
                                // 播放属性增加的特效和音效
                                _attributeEfxList ??= new List<AttributeIncEfx>();
                                // One effect and one floating label are spawned for each attribute
                                // whose gain exceeds 0.01. Zero or near-zero gains show nothing.
                                // The actual values are not applied until the reward animation
                                // ends.
                                if (item.strengthAdd > 0.01f)
                                {
                                    var efx = _attributeIncEfxScene.Instantiate<AttributeIncEfx>();
                                    AddChild(efx);
                                    // MoveChild(efx, 0) makes the effect the first child. Godot
                                    // draws children in tree order, so the effect draws beneath
                                    // the player's other children.
                                    MoveChild(efx, 0);
                                    efx.Play(AttributeType.Strength);
                                    _attributeEfxList.Add(efx);
                                    PlayAttributeIncLabelAnim(AttributeType.Strength, item.strengthAdd, _youthStrengthIncLabelPivot.GlobalPosition);
                                }
                                if (item.intelligenceAdd > 0.01f)
                                {
                                    var efx = _attributeIncEfxScene.Instantiate<AttributeIncEfx>();
                                    AddChild(efx);
                                    MoveChild(efx, 0);
                                    efx.Play(AttributeType.Intelligence);
                                    _attributeEfxList.Add(efx);
                                    PlayAttributeIncLabelAnim(AttributeType.Intelligence, item.intelligenceAdd, _youthIntelligenceIncLabelPivot.GlobalPosition);
                                }
                                if (item.charmAdd > 0.01f)
                                {
                                    var efx = _attributeIncEfxScene.Instantiate<AttributeIncEfx>();
                                    AddChild(efx);
                                    MoveChild(efx, 0);
                                    efx.Play(AttributeType.Charm);
                                    _attributeEfxList.Add(efx);
                                    PlayAttributeIncLabelAnim(AttributeType.Charm, item.charmAdd, _youthCharmIncLabelPivot.GlobalPosition);
                                }
                                if (item.fortuneAdd > 0.01f)
                                {
                                    var efx = _attributeIncEfxScene.Instantiate<AttributeIncEfx>();
                                    AddChild(efx);
                                    MoveChild(efx, 0);
                                    efx.Play(AttributeType.Fortune);
                                    _attributeEfxList.Add(efx);
                                    PlayAttributeIncLabelAnim(AttributeType.Fortune, item.fortuneAdd, _youthFortuneIncLabelPivot.GlobalPosition);
                                }
                                // Switching to animation 7 lets the final branch take over once it
                                // ends. The satisfy sound plays together with it.
                                _curSpine.SetAnimation(GetAnimationName(7), false, 0);
                                SoundSystem.Instance.PlaySound("player/Act_Eggo_SatisfyDemand.wav", 12f, false, 0f);
                            }
                            else if (_curSpine.IsState(GetAnimationName(7)) && _curSpine.IsAnimationEnd())
                            {
                                // Frees every attribute effect spawned at completion and empties
                                // the list, so the next play starts with none. The toy's
                                // attributes are applied only now, followed by Idle.
                                foreach (var efx in _attributeEfxList)
                                {
                                    efx.QueueFree();
                                }
                                _attributeEfxList.Clear();
                                AddAttributeViaFoodOrToy(_curPlayingToy);
                                SetState(PlayerState.Idle);
                            }
                        }
                        break;
                    }
                case PlayerState.Poo:
                    {
                        // The poo sequence spans several animations. While animation 1's event
                        // time is below 2.5, the one-shot flag is re-armed. The first call at 2.5
                        // or later plays the sound and raises Poo with true.
                        var eventTime = _curSpine.GetEventTime(0);
                        if (_curSpine.IsState(GetAnimationName(1)) && eventTime < 2.5f)
                        {
                            _isPooed = false;
                        }
                        if (!_isPooed && _curSpine.IsState(GetAnimationName(1)) && eventTime >= 2.5f)
                        {
                            _isPooed = true;
                            PlaySfx("poo");
                            Poo?.Invoke(true);
                        }
                        // Only the end of animation 2 clears _pooPoint and returns to Idle. Until
                        // then, the state stays Poo through the earlier animations.
                        if (_curSpine.IsState(GetAnimationName(2)) && _curSpine.IsAnimationEnd())
                        {
                            _pooPoint = 0;
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Sleep:
                    {
                        // This uses the same percent-per-second recovery as the baby. On waking,
                        // _sleepStartTime is left unchanged here.
                        HealthPoint += SleepHealthRecoverSpeed * HealthPointMax * 0.01f * dt;
                        if (Time.GetUnixTimeFromSystem() - _sleepStartTime >= GetSleepTimeLeft())
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Happy:
                    {
                        if (_curSpine.IsState("tiao") && _curSpine.IsAnimationEnd())
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Drives the adult phase. Indoors it wanders, eats, heals, sleeps and poos like the youth.
        /// The adult adds several more states: walk, pick and throw in the wild with claw and
        /// footstep sounds; a Teleport fade-out and fade-in; and the YunDao room change.
        /// </summary>
        private void ProcessStateAdult(float dt)
        {
            switch (CurState)
            {
                case PlayerState.Idle:
                    {
                        // Idle wandering only happens outside the wild. In the wild, the adult
                        // stays in Idle until something else changes its state.
                        if (!IsInWild && Time.GetUnixTimeFromSystem() - _idleStayTime >= 5)
                        {
                            _randomMoveTarget = RandomMoveTargetInRoom();
                            SetState(PlayerState.Walk);
                        }
                        break;
                    }
                case PlayerState.Eat:
                    {
                        // Eating is tied to the first eat animation, as in the youth phase, and
                        // restores the shadow when it ends.
                        if (_curSpine.IsState(GetAnimationName(0)) && _curSpine.IsAnimationEnd())
                        {
                            _currentEatingFood = null;
                            SetShadow(true);
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Heal:
                    {
                        if (Time.GetUnixTimeFromSystem() - _healStartTime >= 2f)
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Poo:
                    {
                        // This is the same one-shot poo trigger as the youth phase, but the drop
                        // happens at event time 2.61 inside animation 1.
                        var eventTime = _curSpine.GetEventTime(0);
                        if (_curSpine.IsState(GetAnimationName(1)) && eventTime < 2.61f)
                        {
                            _isPooed = false;
                        }
                        if (!_isPooed && _curSpine.IsState(GetAnimationName(1)) && eventTime >= 2.61f)
                        {
                            _isPooed = true;
                            PlaySfx("poo");
                            Poo?.Invoke(true);
                        }
                        if (_curSpine.IsState(GetAnimationName(2)) && _curSpine.IsAnimationEnd())
                        {
                            _pooPoint = 0;
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                case PlayerState.Sleep:
                    {
                        HealthPoint += SleepHealthRecoverSpeed * HealthPointMax * 0.01f * dt;
                        if (Time.GetUnixTimeFromSystem() - _sleepStartTime >= GetSleepTimeLeft())
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
                // Walk, Pick and Throw share one handler. Walk outside the wild takes the first
                // branch: it checks poo, then moves. Every other case takes the event-time branch.
                // That means Walk in the wild, and Pick or Throw anywhere.
                case PlayerState.Walk:
                case PlayerState.Pick:
                case PlayerState.Throw:
                    {
                        // Indoors, a walk turns into Poo once _pooPoint reaches PooPointMax and
                        // GuideSystem allows it. Otherwise the adult steps toward the target, as
                        // the baby and youth do.
                        if (CurState == PlayerState.Walk && !IsInWild)
                        {
                            // 在走路状态中,判断当前腹便值是否达到上限,如果达到,则转大便状态
                            if (_pooPoint >= PooPointMax && GuideSystem.Instance.IsAbleToPoo())
                            {
                                SetState(PlayerState.Poo);
                            }
                            else
                            {
                                var dir = (_randomMoveTarget - GlobalPosition).Normalized();
                                _adultSpine.Scale = dir.X < 0 ? _adultSpineOriginalScale : new Vector2(-_adultSpineOriginalScale.X, _adultSpineOriginalScale.Y);
                                var newPos = GlobalPosition + dir * _moveSpeed * dt;

                                if (MathUtils.IsReachTarget(GlobalPosition, newPos, _randomMoveTarget))
                                {
                                    GlobalPosition = _randomMoveTarget;
                                    _idleStayTime = Time.GetUnixTimeFromSystem();
                                    SetState(PlayerState.Idle);
                                }
                                else
                                {
                                    GlobalPosition = newPos;
                                }
                            }
                        }
                        else
                        {
                            // The event-time branch works on thresholds. Below 0.32 the drop check
                            // and pick flags are re-armed. At 0.32 the next wild state is decided
                            // and an item is picked. Items are collected at 0.63 for Pick and 0.56
                            // for Throw.
                            var time = _curSpine.GetEventTime(0);
                            if (time < 0.32f)
                            {
                                _isItemDropChecked = false;
                            }
                            if (time >= 0.32f && !_isItemDropChecked)
                            {
                                _isItemDropChecked = true;
                                // This runs once per cycle. If CheckNextWildState has no handler,
                                // the next wild state defaults to Walk.
                                NextStateInWild = CheckNextWildState?.Invoke() ?? PlayerState.Walk;
                            }
                            if ((CurState == PlayerState.Pick || CurState == PlayerState.Throw) && time < 0.32f)
                            {
                                _isItemPicked = false;
                                _isItemCollected = false;
                            }
                            // The claw sound is re-armed below 0.03 and plays once at 0.03 or
                            // later. It applies only to Pick and Throw.
                            if ((CurState == PlayerState.Pick || CurState == PlayerState.Throw) && time < 0.03f)
                            {
                                _isClawClenched = false;
                            }
                            if ((CurState == PlayerState.Pick || CurState == PlayerState.Throw) && time >= 0.03f && !_isClawClenched)
                            {
                                _isClawClenched = true;
                                PlaySfx("claw_clenched");
                            }
                            if ((CurState == PlayerState.Pick || CurState == PlayerState.Throw) && time >= 0.32f && !_isItemPicked)
                            {
                                // If PickItem returns null or has no handler, _isItemPicked stays
                                // false. The pick is then retried on every call while the event
                                // time stays at 0.32 or more.
                                _pickedItem = PickItem?.Invoke();
                                if (_pickedItem != null)
                                {
                                    _isItemPicked = true;
                                    _itemInClaw.Visible = true;
                                    // The claw sprite loads its texture from textures/items, using
                                    // the item's icon field as the file name with a .png
                                    // extension.
                                    var tex = GD.Load<Texture2D>($"res://textures/items/{_pickedItem.icon}.png");
                                    _itemInClaw.Texture = tex;
                                }
                            }
                            // Pick collects at 0.63 and Throw at 0.56. In both cases the claw
                            // sprite is hidden before CollectItem runs, and the flag stops a
                            // second collection in the same cycle.
                            if (CurState == PlayerState.Pick && time >= 0.63f && !_isItemCollected)
                            {
                                _isItemCollected = true;
                                _itemInClaw.Visible = false;
                                CollectItem();
                            }
                            if (CurState == PlayerState.Throw && time >= 0.56f && !_isItemCollected)
                            {
                                _isItemCollected = true;
                                _itemInClaw.Visible = false;
                                CollectItem();
                            }
                            // 黑武士移动音效播放
                            if (IsInWild)
                            {
                                // Footsteps play once per window, in (0.15, 0.2] or (0.7, 0.77].
                                // The flag is re-armed only in (0.2, 0.7] or at 0.15 or below.
                                // After 0.77, the second step cannot repeat until the time wraps
                                // back down.
                                if (((time > 0.15f && time <= 0.2f) || (time > 0.7f && time <= 0.77f)) && !_isEggoWalkPlayed)
                                {
                                    _isEggoWalkPlayed = true;
                                    var path = "player/Act_Eggo_Run/Act_Eggo_Run_Footstep_{0}.wav";
                                    // PlayRadomSound receives a path template with a {0} slot,
                                    // together with the bounds 1 and 14. The bag sounds below use
                                    // the bounds 1 and 6.
                                    SoundSystem.Instance.PlayRadomSound(path, 1, 14, 4f, false, 0f);
                                }
                                if ((time > 0.2f && time <= 0.7f) || time <= 0.15f)
                                {
                                    _isEggoWalkPlayed = false;
                                }

                                if (CurState == PlayerState.Walk)
                                {
                                    // While walking, the bag sound windows are (0.35, 0.4] and
                                    // (0.9, 0.95]. Re-arming happens in (0.4, 0.9] or at 0.35 or
                                    // below.
                                    if (((time > 0.35f && time <= 0.4f) || (time > 0.9f && time <= 0.95f)) && !_isEggoWalkBagPlayed)
                                    {
                                        _isEggoWalkBagPlayed = true;
                                        var path = "player/Act_Eggo_Run/Act_Eggo_Run_Bag_{0}.wav";
                                        SoundSystem.Instance.PlayRadomSound(path, 1, 6, 4f, false, 0f);
                                    }
                                    if ((time > 0.4f && time <= 0.9f) || time <= 0.35f)
                                    {
                                        _isEggoWalkBagPlayed = false;
                                    }
                                }
                                else if (CurState == PlayerState.Pick)
                                {
                                    // Pick has three bag windows: (0.4, 0.45], (0.75, 0.8] and
                                    // (0.89, 0.94]. The gaps between them, and times of 0.4 or
                                    // below, re-arm the flag.
                                    if (((time > 0.4f && time <= 0.45f) || (time > 0.75f && time <= 0.8f) || (time > 0.89f && time <= 0.94f)) && !_isEggoWalkBagPlayed)
                                    {
                                        _isEggoWalkBagPlayed = true;
                                        var path = "player/Act_Eggo_Run/Act_Eggo_Run_Bag_{0}.wav";
                                        SoundSystem.Instance.PlayRadomSound(path, 1, 6, 4f, false, 0f);
                                    }
                                    if ((time > 0.45f && time <= 0.75f) || (time > 0.8f && time <= 0.89f) || time <= 0.4f)
                                    {
                                        _isEggoWalkBagPlayed = false;
                                    }
                                }
                                else if (CurState == PlayerState.Throw)
                                {
                                    // Throw uses the windows (0.3, 0.35] and (0.9, 0.95], and
                                    // re-arms in (0.35, 0.9] or at 0.3 or below.
                                    if (((time > 0.3f && time <= 0.35f) || (time > 0.9f && time <= 0.95f)) && !_isEggoWalkBagPlayed)
                                    {
                                        _isEggoWalkBagPlayed = true;
                                        var path = "player/Act_Eggo_Run/Act_Eggo_Run_Bag_{0}.wav";
                                        SoundSystem.Instance.PlayRadomSound(path, 1, 6, 4f, false, 0f);
                                    }
                                    if ((time > 0.35f && time <= 0.9f) || time <= 0.3f)
                                    {
                                        _isEggoWalkBagPlayed = false;
                                    }
                                }
                            }
                        }
                        break;
                    }
                case PlayerState.Teleport:
                    {
                        // Teleport has three steps. First, the skeleton is made fully transparent
                        // at 0.47 into the exit animation. When that animation ends, animation 1
                        // starts frozen, with a time scale of 0. After 0.23 seconds it is unfrozen
                        // and made opaque again.
                        var time = _curSpine.GetEventTime(0);
                        if (_curSpine.IsState(GetAnimationName(0)) && time >= 0.47f && !_isFadedDuringTeleport)
                        {
                            _isFadedDuringTeleport = true;
                            _curSpine.GetSkeleton().SetColor(new Color(1, 1, 1, 0));
                        }
                        if (_curSpine.IsState(GetAnimationName(0)) && _curSpine.IsAnimationEnd())
                        {
                            _teleportOutAnimEndTime = Time.GetUnixTimeFromSystem();
                            var entry = _curSpine.SetAnimation(GetAnimationName(1), false, 0);
                            // A time scale of 0 holds animation 1 on its first pose while the
                            // skeleton is invisible. _teleportOutAnimEndTime marks when this hold
                            // began.
                            entry.SetTimeScale(0);
                        }
                        // This check keeps matching on every call after the 0.23-second delay. It
                        // resets the time scale and colour to the same values each time.
                        if (_curSpine.IsState(GetAnimationName(1)) && Time.GetUnixTimeFromSystem() - _teleportOutAnimEndTime >= 0.23f)
                        {
                            _curSpine.GetAnimationState().GetCurrent(0).SetTimeScale(1);
                            _curSpine.GetSkeleton().SetColor(new Color(1, 1, 1, 1));
                        }
                        // Any active demand is dismissed while teleporting, with
                        // DemandDisappear(false). The check runs on every call in this state.
                        if (CurrentDemand != null)
                        {
                            DemandDisappear(false);
                        }
                        break;
                    }
                case PlayerState.YunDao:
                    {
                        // 播放隐身动画结束后，切换房间
                        if (_curSpine.IsState(GetAnimationName(1)) && !_isYunDaoZhuanChang)
                        {
                            // While animation 1 plays, the action queue is cleared and Teleport is
                            // raised. _isYunDaoZhuanChang limits this to once, and it is not reset
                            // in this method.
                            ClearActionQueue();
                            Teleport?.Invoke();
                            _isYunDaoZhuanChang = true;
                        }
                        // 播放现身动画结束后，切换为闲置状态
                        else if (_curSpine.IsState(GetAnimationName(2)))
                        {
                            // During animation 2, the adult returns to Idle once the event time
                            // reaches 1.5, even if the animation is still playing.
                            var time = _curSpine.GetEventTime(0);
                            if (time >= 1.5f)
                            {
                                SetState(PlayerState.Idle);
                            }
                        }
                        break;
                    }
                case PlayerState.Happy:
                    {
                        // The adult Happy state is identical to the other phases: it waits for
                        // "tiao" to end, then goes to Idle.
                        if (_curSpine.IsState("tiao") && _curSpine.IsAnimationEnd())
                        {
                            SetState(PlayerState.Idle);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Dispatches to the handler for the current phase. If CurPhase matches none of the four
        /// cases, the call does nothing.
        /// </summary>
        private void ProcessState(float dt)
        {
            switch (CurPhase)
            {
                case PlayerPhase.Egg:
                    {
                        ProcessStateEgg(dt);
                        break;
                    }
                case PlayerPhase.Baby:
                    {
                        ProcessStateBaby(dt);
                        break;
                    }
                case PlayerPhase.Youth:
                    {
                        ProcessStateYouth(dt);
                        break;
                    }
                case PlayerPhase.Adult:
                    {
                        ProcessStateAdult(dt);
                        break;
                    }
            }
        }

        /// <summary>
        /// Switches the life phase. All four spines are hidden, then only the new phase's spine is
        /// shown, and _curSpine and its original scale are pointed at it. Later calls to _curSpine
        /// in the handlers therefore act on the new body.
        /// </summary>
        private void SetPhase(PlayerPhase newPhase)
        {
            var prevPhase = CurPhase;
            _eggSpine.Visible = false;
            _babySpine.Visible = false;
            _youthSpine.Visible = false;
            _adultSpine.Visible = false;
            CurPhase = newPhase;
            switch (CurPhase)
            {
                case PlayerPhase.Egg:
                    _eggSpine.Visible = true;
                    _curSpine = _eggSpine;
                    _curSpineOriginalScale = _eggSpineOriginalScale;
                    _incubator.Visible = true;
                    break;
                case PlayerPhase.Baby:
                    _babySpine.Visible = true;
                    _curSpine = _babySpine;
                    _curSpineOriginalScale = _babySpineOriginalScale;
                    // Every non-egg phase restarts the sleep timer on entry, so sleep length is
                    // measured from the phase change. Only the egg keeps the incubator visible.
                    _sleepStartTime = Time.GetUnixTimeFromSystem();
                    _incubator.Visible = false;
                    break;
                case PlayerPhase.Youth:
                    _youthSpine.Visible = true;
                    _curSpine = _youthSpine;
                    _curSpineOriginalScale = _youthSpineOriginalScale;
                    _sleepStartTime = Time.GetUnixTimeFromSystem();
                    _incubator.Visible = false;
                    break;
                case PlayerPhase.Adult:
                    _adultSpine.Visible = true;
                    _curSpine = _adultSpine;
                    _curSpineOriginalScale = _adultSpineOriginalScale;
                    _sleepStartTime = Time.GetUnixTimeFromSystem();
                    _incubator.Visible = false;
                    break;
            }
            // The previous and new phases are sent as ints with PlayerPhaseChanged. The signal is
            // emitted before the state is reset below.
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerPhaseChanged, (int)prevPhase, (int)newPhase);
            // Going through None first means the switch to Idle always comes from a different
            // state, even if the player was already Idle before the phase change.
            SetState(PlayerState.None);
            SetState(PlayerState.Idle);
        }
    }
}

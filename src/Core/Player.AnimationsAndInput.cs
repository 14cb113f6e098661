/*
 * Handles how the pet character looks and reacts to input. It maps the current phase and state to
 * Spine animation names and shows the matching shadow sprite. It spawns attribute labels, toy
 * sprites and sound effects, and turns left mouse presses on the character into dragging,
 * hatching, a squash effect or coin drops. The two growth steps run as async sequences: they set
 * _paused, play timed animations and a shader fade, then call SetPhase and SetState, so later
 * GetAnimationName and SetShadow calls pick up the new phase. Stored money is paid out as dropped
 * coins spread over several frames, and drag state is shared between OnAreaInputEvent and
 * DragReleaseResetGround.
 */
using System;
using System.Threading.Tasks;
using Godot;
using SELVILOR;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.UI;

namespace SELVILOR.Core
{
    public partial class Player : Node2D
    {
        /// <summary>
        /// 通过食物或者玩具添加体魄精魅气属性
        /// </summary>
        public void AddAttributeViaFoodOrToy(GameItem item)
        {
            // Each bonus is added only when it is above 0.01, so zero, tiny and negative values on
            // the item leave the attribute unchanged.
            if (item.strengthAdd > 0.01f) {
                Strength += item.strengthAdd;
            }
            if (item.intelligenceAdd > 0.01f) {
                Intelligence += item.intelligenceAdd;
            }
            if (item.charmAdd > 0.01f) {
                Charm += item.charmAdd;
            }
            if (item.fortuneAdd > 0.01f) {
                Fortune += item.fortuneAdd;
            }
            // Sets the info panel's hide deadline two seconds from now (Unix seconds), presumably
            // so the raised values stay visible for a moment before the panel hides.
            _playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2.0;
            // Saves the whole current save right away, so the attribute gain persists even if
            // nothing else triggers a save.
            SaveSystem.Instance.SaveCurSave();
        }

        /// <summary>
        /// Creates a floating label for one attribute gain as a child of the player, so it moves
        /// with the player and is freed along with it.
        /// </summary>
        private void PlayAttributeIncLabelAnim(AttributeType attributeType, float incDelta, Vector2 globalPsn)
        {
            var attributeIncLabel = _attributeIncLabelScene.Instantiate<SELVILOR.Effect.AttributeIncLabel>();
            AddChild(attributeIncLabel);
            // Scale is set before the global position and before Init; the label is drawn at 40%
            // of its scene size.
            attributeIncLabel.Scale = new Vector2(0.4f, 0.4f);
            attributeIncLabel.GlobalPosition = globalPsn;
            attributeIncLabel.Init(attributeType, incDelta);
        }

        /// <summary>
        /// Plays the youth ball-toy routine. The toy sprite appears near the Toy pivot, and after
        /// 0.3 s it jumps to the sky or ground pivot. The player is reparented under the home root
        /// while it runs left, then right, then back, and everything is put back when the chase
        /// tween ends. _curToySprite and _curPlayingToy must be set before this is called.
        /// </summary>
        private async void PlayBallToyAnim()
        {
            AddChild(_curToySprite);
            _curToySprite.Scale = new Vector2(0.5f, 0.5f);
            _curToySprite.GlobalPosition = PlayerPivotQueried(World.PlayerPivotEnum.Toy) + new Vector2(-100, -50);
            await ToSignal(GetTree().CreateTimer(0.30f), SceneTreeTimer.SignalName.Timeout);
            bool isSpinning = false;
            bool isInSky = false;
            // Picks the motion style by item id: the first group of ids gets a spin tween and the
            // second group starts at the sky pivot; any other id stays on the ground without
            // spinning.
            switch (_curPlayingToy.id) {
                case 8036:
                case 8043:
                case 8044:
                case 8046:
                    isSpinning = true;
                    break;
                case 8040:
                case 8041:
                    isInSky = true;
                    break;
                default:
                    break;
            }
            var homeRoot = HomeRootQueried?.Invoke();
            _curToySprite.GlobalPosition = (isInSky) ? _youthBallToySkyPivot.GlobalPosition : _youthBallToyGroundPivot.GlobalPosition;
            // The current parent and sibling index are captured before reparenting, so the final
            // callback can put the player back in the same place in the draw order.
            _playerChildIndex = GetIndex();
            var curRoot = GetParent();
            var childIdx = GetIndex();
            curRoot.RemoveChild(this);
            homeRoot.AddChild(this);
            // Moving to index -1 makes the player the last child of the home root, so it draws
            // above its siblings during the chase.
            homeRoot.MoveChild(this, -1);
            _curSpine.SetAnimation(GetAnimationName(4), loop: true);
            var ballSpinTween = CreateTween();
            if (isSpinning) {
                // Five loops of 0.4 s spin the toy for 2.0 s, which matches the chase tween's 0.5
                // + 1 + 0.5 s, so both end together.
                ballSpinTween
                    .SetLoops(5)
                    .TweenProperty(_curToySprite, "rotation", Mathf.DegToRad(0), 0.40f)
                    .From(Mathf.DegToRad(360));
            }
            var playerChaseTween = CreateTween();
            // If the pivot query delegate is null, the X falls back to the current X and that leg
            // becomes a 0.5 s pause instead of a move. Y stays fixed, so the chase is horizontal
            // only.
            playerChaseTween.TweenProperty(this, "global_position", new Vector2(PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.YouthBallToyLeft).X ?? GlobalPosition.X, GlobalPosition.Y), 0.5f);
            playerChaseTween.TweenCallback(Callable.From(() => {
                // Negating the X scale mirrors the player so it faces the right-hand run. The next
                // callback restores the original scale.
                Scale = new Vector2(-_adultSpineOriginalScale.X, _adultSpineOriginalScale.Y);
            }));
            playerChaseTween.TweenProperty(this, "global_position", new Vector2(PlayerPivotQueried?.Invoke(World.PlayerPivotEnum.YouthBallToyRight).X ?? GlobalPosition.X, GlobalPosition.Y), 1f);
            playerChaseTween.TweenCallback(Callable.From(() => {
                Scale = _adultSpineOriginalScale;
            }));
            // GlobalPosition is read when this tweener is built, before any movement, so the last
            // leg returns the player to where the chase started.
            playerChaseTween.TweenProperty(this, "global_position", GlobalPosition, 0.5f);
            // Runs last: frees the toy, sets _isBallAnimCompleted for whatever polls it, and
            // returns the player to its old parent at the saved index.
            playerChaseTween.TweenCallback(Callable.From(() => {
                _curToySprite.QueueFree();
                _isBallAnimCompleted = true;
                homeRoot.RemoveChild(this);
                curRoot.AddChild(this);
                curRoot.MoveChild(this, childIdx);
            }));
        }

        /// <summary>
        /// Returns the Spine animation name for the current phase and state. idx picks a step in
        /// multi-step states such as Poo, Play, Shift, Teleport and YunDao. Any phase/state pair or
        /// idx without a binding falls through to a warning and returns null, so callers must
        /// handle null.
        /// </summary>
        private string GetAnimationName(int idx = 0)
        {
            switch (CurPhase) {
                case PlayerPhase.Egg:
                    switch (CurState) {
                        case PlayerState.Idle:
                            return "dan_idle";
                        case PlayerState.Walk:
                            return "dan_jump";
                        case PlayerState.Ill:
                            return "dan_posui";
                        default:
                            break;
                    }
                    break;
                case PlayerPhase.Baby:
                    switch (CurState) {
                        case PlayerState.Idle:
                            // For a baby, low health wins over an empty stomach; a baby that is
                            // both shows only the sick animation.
                            if (IsHealthLow) {
                                return "shengbing";
                            }
                            if (IsStomachLow) {
                                return "e";
                            }
                            return "zhengchang";
                        case PlayerState.InGuestRoomIdle:
                            return "zhengchang";
                        case PlayerState.Walk:
                            if (IsHealthLow) {
                                return "shengbing";
                            }
                            if (IsStomachLow) {
                                return "e";
                            }
                            return "tiaozou";
                        case PlayerState.Sleep:
                            return "shuijiao";
                        case PlayerState.Ill:
                            return "shengbing";
                        case PlayerState.Eat:
                            return "chifan";
                        case PlayerState.Heal:
                            return "zhengchang";
                        case PlayerState.Happy:
                            return "tiao";
                    }
                    break;
                case PlayerPhase.Youth:
                    switch (CurState) {
                        case PlayerState.Idle:
                            // The hunger cut-off is 20% of the maximum, e.g. StomachPointMax 150
                            // gives 30, so StomachPoint 30 counts as hungry and 31 does not.
                            // Hungry only gives "e", sick only gives "shengbing", and both give
                            // "shengbing_e".
                            if (IsHealthLow || StomachPoint <= 20 * StomachPointMax * 0.01f) {
                                if (IsHealthLow == false) {
                                    return "e";
                                }
                                else if (StomachPoint > 20 * StomachPointMax * 0.01f) {
                                    return "shengbing";
                                }
                                return "shengbing_e";
                            }
                            return "idle";
                        case PlayerState.Walk:
                            return "zou";
                        case PlayerState.InGuestRoomIdle:
                            return "idle";
                        case PlayerState.Happy:
                            return "tiao";
                        case PlayerState.Sleep:
                            return "shuijiao";
                        case PlayerState.Eat:
                            return "chifan";
                        case PlayerState.Heal:
                            return "idle";
                        case PlayerState.Poo:
                            // The Poo sequence uses three steps, idx 0 to 2. An idx outside that
                            // range breaks out and ends in the warning.
                            switch (idx) {
                                case 0:
                                    return "laba_tiao";
                                case 1:
                                    return "laba_lababa";
                                case 2:
                                    return "laba_qili";
                            }
                            break;
                        case PlayerState.Play:
                            // Play maps idx 0 to 7 to separate clips. PlayBallToyAnim uses idx 4
                            // for its chase loop.
                            switch (idx) {
                                case 0:
                                    return "idle";
                                case 1:
                                    return "cuoyan";
                                case 2:
                                    return "nadongxi_kaixin";
                                case 3:
                                    return "nadongxi_bukaixin";
                                case 4:
                                    return "pao_kuai";
                                case 5:
                                    return "pao_man";
                                case 6:
                                    return "cengceng";
                                case 7:
                                    return "tiao";
                            }
                            break;
                        // These youth states have no clip of their own, so they reach the warning
                        // and return null.
                        case PlayerState.Ill:
                            break;
                        case PlayerState.Pick:
                            break;
                        case PlayerState.Throw:
                            break;
                        case PlayerState.Teleport:
                            break;
                        case PlayerState.Shift:
                            break;
                            
                    }
                    break;
                case PlayerPhase.Adult:
                    switch (CurState)
                    {
                        case PlayerState.Idle:
                            // Same hunger and sickness rule as the youth idle, using the same 20%
                            // cut-off.
                            if (IsHealthLow || StomachPoint <= 20 * StomachPointMax * 0.01f)
                            {
                                if (IsHealthLow == false)
                                {
                                    return "e";
                                }
                                else if (StomachPoint > 20 * StomachPointMax * 0.01f)
                                {
                                    return "shengbing";
                                }
                                return "shengbing_e";
                            }
                            // The adult idle clip name is spelled "idel" here and in the other
                            // idle-like adult states below; it has to match the name in the adult
                            // Spine data.
                            return "idel";
                        case PlayerState.Walk:
                            return "zou";
                        case PlayerState.Eat:
                            return "chifan";
                        case PlayerState.Heal:
                            return "idel";
                        case PlayerState.Poo:
                            switch (idx)
                            {
                                case 0:
                                    return "laba_tiao";
                                case 1:
                                    return "laba_lababa";
                                case 2:
                                    return "laba_qili";
                            }
                            break;
                        case PlayerState.Sleep:
                            return "shuijiao";
                        case PlayerState.Pick:
                            return "jian";
                        case PlayerState.Throw:
                            return "pao";
                        // All the wild, event and guest-room idle states reuse the adult idle
                        // clip.
                        case PlayerState.InEventIdle:
                            return "idel";
                        case PlayerState.WildSignIdle:
                            return "idel";
                        case PlayerState.WildFlagIdle:
                            return "idel";
                        case PlayerState.WildEndTripIdle:
                            return "idel";
                        case PlayerState.InGuestRoomIdle:
                            return "idel";
                        case PlayerState.Shift:
                            // Shift uses idx 0 and 1 as two direction variants; Teleport likewise
                            // uses idx 0 and 1 for its two steps.
                            switch (idx)
                            {
                                case 0:
                                    return "guanxin_zuo";
                                case 1:
                                    return "guanxin_you";
                            }
                            break;
                        case PlayerState.Teleport:
                            switch (idx)
                            {
                                case 0:
                                    return "zhuangchangtiao";
                                case 1:
                                    return "zhuangchangluodi";
                            }
                            break;
                        case PlayerState.Happy:
                            return "tiao";
                        case PlayerState.YunDao:
                            // YunDao runs as three steps, idx 0 to 2; any other idx returns null.
                            switch (idx)
                            {
                                case 0:
                                    return "yun_dao";
                                case 1:
                                    return "yun_idle";
                                case 2:
                                    return "yun_qi";
                            }
                            break;
                    }
                    break;
            }
            // Reached only when no branch above returned a name. The warning names the phase and
            // state so missing bindings show up in the log.
            GD.PushWarning($"phase {CurPhase} and state {CurState} has no animation binding");
            return null;
        }

        /// <summary>
        /// Applies the egg skin only while in the Egg phase; in any other phase it does nothing.
        /// </summary>
        private void SetEggSkin()
        {
            switch (CurPhase) {
                case PlayerPhase.Egg:
                    _curSpine.SetSkinByName(_eggSkinName);
                    // Resetting to the setup pose makes the slots redraw with the new skin's
                    // attachments instead of keeping those from the previous pose.
                    _curSpine.GetSkeleton().SetToSetupPose();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Hides all three shadow sprites, then shows at most one that fits the phase and state.
        /// With visible false, every shadow ends up hidden, which is how dragging hides them.
        /// </summary>
        public void SetShadow(bool visible = true)
        {
            _adultBagShadow.Visible = false;
            _adultShadow.Visible = false;
            _babyShadow.Visible = false;
            switch (CurPhase) {
                case PlayerPhase.Egg:
                    break;
                case PlayerPhase.Baby:
                    _babyShadow.Visible = visible;
                    break;
                case PlayerPhase.Youth:
                    // Sleep and Poo use clips without a separate shadow, so the youth shadow stays
                    // hidden for those states.
                    switch (CurState) {
                        case PlayerState.Sleep:
                            break;
                        case PlayerState.Poo:
                            break;
                        default:
                            _babyShadow.Visible = visible;
                            break;
                    }
                    break;
                case PlayerPhase.Adult:
                    switch (CurState) {
                        case PlayerState.Sleep:
                            break;
                        case PlayerState.Walk:
                            // When in the wild, the walking, picking and throwing poses use the
                            // bag shadow; at home they use the plain adult shadow.
                            if (IsInWild) 
                                _adultBagShadow.Visible = visible;
                            else
                                _adultShadow.Visible = visible;
                            break;
                        case PlayerState.Pick:
                            if (IsInWild) 
                                _adultBagShadow.Visible = visible;
                            else
                                _adultShadow.Visible = visible;
                            break;
                        case PlayerState.Throw:
                            if (IsInWild) 
                                _adultBagShadow.Visible = visible;
                            else
                                _adultShadow.Visible = visible;
                            break;
                        case PlayerState.Poo:
                            break;
                        // Any other adult state, including idles and Teleport, gets the plain
                        // adult shadow even when in the wild.
                        default:
                            _adultShadow.Visible = visible;
                            break;
                    }
                    break;
                default:
                    break;
            }
        }

        public void OnMouseEnterPlayer()
        {
            // Ignored while a growth sequence has _paused set, so the hover info and cursor don't
            // change during those animations.
            if (_paused)
                return;
            _mouseEnterShowInfo = true;
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.PlayerInfoToggle, 1);
            // The egg shows a hammer cursor to hint that it can be clicked; every later phase
            // shows the petting cursor.
            if (CurPhase == PlayerPhase.Egg)
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.EggHammer);
            else
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.FondleHover);
        }

        /// <summary>
        /// Unlike the enter handler this does not check _paused, so leaving always clears the info
        /// flag and resets the cursor to the arrow.
        /// </summary>
        public void OnMouseExitPlayer()
        {
            _mouseEnterShowInfo = false;
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.PlayerInfoToggle, 0);
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
        }

        /// <summary>
        /// Finishes hatching: unpauses the world and its shop tips, plays the crack sound and then
        /// the shell sound 1.9 s later, and moves to the Ill state. Ill then blocks the hatch
        /// branch in OnAreaInputEvent, so repeated clicks don't start hatching again.
        /// </summary>
        void OnEggoEditConfirmed()
        {
            var main = GetTree().Root.GetNode<Main>("Main");
            main.World.Pause(false);
            main.World.ShopPauseTips(false);
            PlaySfx("Act_Egg_Crack");
            // The returned task is not awaited, so the method goes on while the delayed sound
            // waits on its timer.
            PlaySfxWithDelay("Act_Egg_Crack_Shell", 1.9f);
            SetState(PlayerState.Ill);
        }

        /// <summary>
        /// Handles left mouse clicks on the character's area. A press can start a drag, wake it
        /// from sleep, begin hatching, or play a squash and pay out money. A release ends a drag
        /// and puts the character back on its ground line.
        /// </summary>
        public void OnAreaInputEvent(Node viewport, InputEvent input, int shapeIndex)
        {
            if (input is InputEventMouseButton mouseEvent
                && mouseEvent.ButtonIndex == MouseButton.Left) {
                if (mouseEvent.Pressed) {
                    // Dragging is allowed for baby and youth, and for adult only at home, and only
                    // while idle, walking or sleeping. The toilet-brush query must not report
                    // true; a null delegate counts as not brushing.
                    if ((CurPhase == PlayerPhase.Baby || CurPhase == PlayerPhase.Youth || 
                        (CurPhase == PlayerPhase.Adult && IsInWild == false)) &&
                        (CurState == PlayerState.Idle || CurState == PlayerState.Walk || CurState == PlayerState.Sleep) &&
                        IsToiletBrushingQueried?.Invoke() != true) {
                        _isDragging = true;
                        _startDraggingTime = Time.GetUnixTimeFromSystem();
                        SetShadow(visible: false);
                        _dragStartPosition = GlobalPosition;
                        // The start position and mouse position are saved here;
                        // DragReleaseResetGround later uses _dragStartPosition.Y to put the
                        // character back on the ground.
                        _dragStartMousePosition = mouseEvent.Position;
                    }
                    // A press while asleep wakes the character. This also happens when the drag
                    // conditions above were not met.
                    if (CurState == PlayerState.Sleep) {
                        BreakSleep();
                    }
                    // Hatching needs a full growth bar (100), a state other than Ill, and
                    // permission from the guide system.
                    if (CurPhase == PlayerPhase.Egg && GrowthPoint >= 100f && CurState != PlayerState.Ill && GuideSystem.Instance.IsAbleToClickHatch()) {
                        // From the second generation on, the edit window opens first and the world
                        // stays paused until its EditConfirmed signal calls OnEggoEditConfirmed.
                        // For the first generation, hatching happens at once.
                        if (SaveSystem.Instance.CurSave.Generation > 1) {
                            if (HUD.Instance.IsOpen("save_window")) {
                                HUD.Instance.Close("save_window");
                            }
                            var editWindow = HUD.Instance.Open("edit_eggo_window") as EditEggoWindow;
                            editWindow.Connect(EditEggoWindow.SignalName.EditConfirmed, Callable.From(OnEggoEditConfirmed));
                            var main = GetTree().Root.GetNode<Main>("Main");
                            main.World.Pause(true);
                            main.World.ShopPauseTips(true);
                        }
                        else {
                            OnEggoEditConfirmed();
                        }
                    }
                    else {
                        // Keeps the sign of the current horizontal scale, so the squash doesn't
                        // flip the facing. It shrinks to 90% in 0.05 s and returns in another 0.05
                        // s.
                        var targetScale = (_curSpine.Scale.X < 0 
                            ? new Vector2(-1, 1) : new Vector2(1, 1)) * _curSpineOriginalScale;
                        var tween = CreateTween();
                        tween.TweenProperty(_curSpine, "scale", targetScale * 0.9f, 0.05f).SetEase(Tween.EaseType.Out);
                        tween.Chain().TweenProperty(_curSpine, "scale", targetScale, 0.05f).SetEase(Tween.EaseType.Out);

                        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.FondleDown);

                        // Money logic runs only for a hatched character that isn't paused and is
                        // at home; an egg click gets just the squash and cursor.
                        if (CurPhase != PlayerPhase.Egg && _paused == false && IsInWild == false) {
                            var curSaveMoney = CurrentSaveMoney;
                            // With less than one unit stored, a click drops a single coin instead.
                            // Clicks within 0.2 s of the last drop are ignored, and the return
                            // skips the touch-demand check.
                            if (curSaveMoney < 1)
                            {
                                if (Time.GetUnixTimeFromSystem() - _lastClickDropTime > 0.2)
                                {
                                    GenerateDropCoin(1);
                                    _lastClickDropTime = Time.GetUnixTimeFromSystem();
                                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TouchEggoDropCoin);
                                }
                                return;
                            }
                            // A pending touch demand is completed by this click and gives +10
                            // Happy before the stored money is paid out.
                            if (CurrentDemand != null && CurrentDemand.type == EggoDemondType.Touch) {
                                DemandDisappear(true);
                                Happy += 10f;
                            }
                            CollectSaveMoney();
                            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TouchEggoDropCoin);
                        }
                    }
                } else {
                    if (_isDragging) {
                        _isDragging = false;
                        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
                        // If the drag swapped the clip to the "yaohuang" swing state, releasing
                        // returns to Idle; other states are left as they are.
                        if (_curSpine.IsState("yaohuang"))
                            SetState(PlayerState.Idle);
                        DragReleaseResetGround();
                    }
                }
            }
        }

        /// <summary>
        /// Empties the whole-unit part of CurrentSaveMoney and drops it as coins, one per frame.
        /// The first up to 10 coins are worth 1 each, then the rest is split into 100s, 10s and 1s.
        /// For example, 235 becomes 10 ones (225 left), 2 hundreds, 2 tens and 5 ones, which is 19
        /// coins.
        /// </summary>
        public async void CollectSaveMoney()
        {
            var audio = SoundSystem.Instance.PlaySound("player/Act_Eggo_CollectSaveMoney.wav");
            // The cast truncates, so a fractional part stays in CurrentSaveMoney after the
            // subtraction.
            var totalMoney = (int)CurrentSaveMoney;
            var money = (int)CurrentSaveMoney;
            SELVILOR.Misc.Log.Debug($"[Player] CollectSaveMoney CurrentSaveMoney: {CurrentSaveMoney} money: {money}");
            // The balance is reduced and the achievement is credited before any coin spawns, so a
            // second call during payout finds the whole part already taken.
            CurrentSaveMoney -= totalMoney;
            AchievementSystem.Instance.StatMoneyByEggo(totalMoney);

            var count = 0;
            // Limited to 10 coins, so small amounts give a burst of single coins while large
            // amounts still end up as only a few big coins.
            while (money > 0 && count < 10)
            {
                GenerateDropCoin(1);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                count += 1;
                money -= 1;
            }

            while (money >= 100)
            {
                GenerateDropCoin(100);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                money -= 100;
            }
            
            while (money >= 10)
            {
                GenerateDropCoin(10);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                money -= 10;
            }

            while (money >= 1)
            {
                GenerateDropCoin(1);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                money -= 1;
            }

            // Clamps the balance at zero in case it went below zero while the payout awaited
            // frames.
            if (CurrentSaveMoney < 0)
            {
                CurrentSaveMoney = 0;
            }
        }

        /// <summary>
        /// Runs the baby-to-youth growth sequence when the guide allows it. It clears queued
        /// actions and sets _paused to block hover and other input. The baby is frozen, then jumps,
        /// then is swapped for a growth effect, a sketch shader fades out, and the phase changes to
        /// Youth.
        /// </summary>
        private async void BabyGrowUpToYouth()
        {
            if (!GuideSystem.Instance.IsAbleToGrowUpToYouth()) return;

            ClearActionQueue();
            _paused = true;
            
            Node2D exclamationMark = GetNode<Node2D>("ExclamationMark");
            exclamationMark.Visible = true;

            Vector2 originalScale = exclamationMark.Scale;
            var tween = CreateTween();
            // Pops the exclamation mark from zero to its authored scale in 0.1 s.
            tween.TweenProperty(exclamationMark, "scale", originalScale, 0.1f)
                .From(Vector2.Zero);
            SoundSystem.Instance.PlaySound("player/Act_Eggo_Growup.wav");
            try {
                _babySpine.SetAnimation("zhengchang");
                // Time scale 0 holds the idle clip still for 0.65 s as a pause before the jump.
                _babySpine.GetAnimationState().SetTimeScale(0);
                await ToSignal(GetTree().CreateTimer(0.65f), SceneTreeTimer.SignalName.Timeout);
                exclamationMark.Visible = false;
                _babySpine.GetAnimationState().SetTimeScale(1);
                _babySpine.SetAnimation("tiao2", loop: true);
                await ToSignal(GetTree().CreateTimer(1.1f), SceneTreeTimer.SignalName.Timeout);
                _babySpine.Visible = false;
                var ge = _growUpEffect.Instantiate<SELVILOR.Effect.Growup>();
                // The growth effect gets the baby skin built from the save's gene, so it matches
                // the character's look.
                var skin = new PlayerBabySkin();
                skin.SetGene(SaveSystem.Instance.CurSave.Gene);
                skin.ApplyToSpine(ge);
                GetNode("GrowupEffectPivot").AddChild(ge);

                await ToSignal(GetTree().CreateTimer(1.36f), SceneTreeTimer.SignalName.Timeout);

                var viewport = GetNode<SubViewportContainer>("SubViewportContainer");
                var mat = viewport.Material as ShaderMaterial;
                // Shader mode 1 turns on the sketch effect; sketch_power then goes from 1 to 0
                // over 0.5 s, and the callback sets mode back to 0 when it ends.
                mat.SetShaderParameter("mode", 1);
                tween = CreateTween();
                tween.TweenProperty(viewport, "material:shader_parameter/sketch_power", 0f, 0.5f)
                    .From(1f);
                tween.TweenCallback(Callable.From(() => {
                    mat.SetShaderParameter("mode", 0);
                }));
                // The phase changes while the effect is still playing, so the youth visuals are in
                // place once it ends. GrowthPoint restarts from 0 for the next stage.
                SetPhase(PlayerPhase.Youth);
                GrowthPoint = 0;
                SetState(PlayerState.Idle);
                AutoSystem.Instance.DoAutoToy();
                await ToSignal(ge, Growup.SignalName.EffectEnded);
            } finally {
                _babySpine.GetAnimationState().SetTimeScale(1);
                _paused = false;
            }
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.GrowUpToYouth);
        }

        /// <summary>
        /// Runs the youth-to-adult growth sequence when the guide allows it. It follows the same
        /// steps as the baby sequence, then sets Age to 18, refills stomach and health, and either
        /// starts an automatic outing or adds guide red points. The adult skin parts are restored
        /// from the save in the finally block.
        /// </summary>
        private async void YouthGrowUpToAdult()
        {
            if (!GuideSystem.Instance.IsAbleToGrowUpToAdult()) return;

            ClearActionQueue();
            _paused = true;
            
            Node2D exclamationMark = GetNode<Node2D>("ExclamationMark");
            exclamationMark.Visible = true;

            Vector2 originalScale = exclamationMark.Scale;
            var tween = CreateTween();
            tween.TweenProperty(exclamationMark, "scale", originalScale, 0.1f)
                .From(Vector2.Zero);
            SoundSystem.Instance.PlaySound("player/Act_Eggo_Growup.wav");
            try {
                exclamationMark.Visible = false;
                _youthSpine.GetAnimationState().SetTimeScale(1);
                _youthSpine.SetAnimation("tiao", loop: true);
                await ToSignal(GetTree().CreateTimer(1.1f), SceneTreeTimer.SignalName.Timeout);
                _youthSpine.Visible = false;
                var ge = _youthGrowUpEffect.Instantiate<SELVILOR.Effect.Growup>();
                youthSkin.ApplyToSpine(ge);
                GetNode("GrowupEffectPivot").AddChild(ge);

                await ToSignal(GetTree().CreateTimer(1.36f), SceneTreeTimer.SignalName.Timeout);

                var viewport = GetNode<SubViewportContainer>("SubViewportContainer");
                var mat = viewport.Material as ShaderMaterial;
                mat.SetShaderParameter("mode", 1);
                tween = CreateTween();
                tween.TweenProperty(viewport, "material:shader_parameter/sketch_power", 0f, 0.5f)
                    .From(1f);
                tween.TweenCallback(Callable.From(() => {
                    mat.SetShaderParameter("mode", 0);
                }));
                // After SetPhase, SetSkinPartHome picks home or wild skin parts based on IsInWild.
                SetPhase(PlayerPhase.Adult);
                Age = 18;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerAgeChanged, Age);
                SetState(PlayerState.Idle);
                SetSkinPartHome(!IsInWild);
                await ToSignal(ge, Growup.SignalName.EffectEnded);
                // Waits one more second after the effect before refilling stomach and health to
                // their maximums.
                await ToSignal(GetTree().CreateTimer(1f), SceneTreeTimer.SignalName.Timeout);
                StomachPoint = StomachPointMax;
                HealthPoint = HealthPointMax;
                // If an automatic outing is allowed, it is queued with item 701 and lastGoOutMapId
                // is set to match. Otherwise two red points mark the go-out guide instead.
                if (GuideSystem.Instance.CheckCanAutoGoOut())
                {
                    lastGoOutMapId = 701;
                    GameData.Instance.TryGetGameItem(701, out var lastMapItem);
                    PushGoOutQueue(lastMapItem);
                }
                else
                {
                    RedPointSystem.Instance.AddRedPointNumber("root/go_out_guide");
                    RedPointSystem.Instance.AddRedPointNumber("root/go_out_guide_location");
                }
            } finally {
                _youthSpine.GetAnimationState().SetTimeScale(1);
                _paused = false;
                // A saved suit takes priority over upper, under and neckwear. Without a suit,
                // upper and under fall back to items 501 and 502, and neckwear is set only if it
                // was saved. Headwear is applied separately in both cases.
                if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Suit, out var suitId))
                {
                    AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Suit, suitId);
                }
                else
                {
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Upper, out var upperWearId))
                    {
                        AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, upperWearId);
                    }
                    else
                    {
                        AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
                    }
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Under, out var underWearId))
                    {
                        AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, underWearId);
                    }
                    else
                    {
                        AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
                    }
                    if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Neckwear, out var neckwearId))
                    {
                        AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Neckwear, neckwearId);
                    }
                }
                if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Headwear, out var headwearId))
                {
                    AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Headwear, headwearId);
                }
                // Because this is in finally, the raised-pet statistic is counted whenever the
                // sequence passes the guide check, even if a step throws.
                AchievementSystem.Instance.StatEggoBringUpNum();
            }
        }

        /// <summary>
        /// The timer is created with processAlways false, so it stops while the scene tree is
        /// paused and the sound plays later.
        /// </summary>
        private async Task PlaySfxWithDelay(string soundName, float delay)
        {
            var timer = GetTree().CreateTimer(delay, false);
            await ToSignal(timer, SceneTreeTimer.SignalName.Timeout);
            PlaySfx(soundName);
        }

        /// <summary>
        /// Loads and instantiates the SFX scene on every call and adds it as a child of the player.
        /// The returned instance can be null if the scene root is not a PlayerSfx.
        /// </summary>
        private PlayerSfx PlaySfx(string soundName, bool isLoop = false, bool isRandomPitch = false)
        {
            var audio = GD.Load<PackedScene>("res://scenes/player_sfx.tscn").Instantiate() as PlayerSfx;
            AddChild(audio);
            audio?.PlaySfx(soundName, isLoop, isRandomPitch);
            return audio;
        }

        /// <summary>
        /// Ends a drag: shows the shadow again, keeps the dropped X but puts Y back to the
        /// drag-start height, and stops the looping drag sound.
        /// </summary>
        private void DragReleaseResetGround()
        {
            SetShadow(visible: true);
            GlobalPosition = new Vector2(GlobalPosition.X, _dragStartPosition.Y);
            SoundSystem.Instance.DestroyLoopAudio("player/Act_Eggo_Drag_02.wav");
        }
    }
}

/*
 * Runs one lobby character that wanders, can be dragged, reacts to hover and clicks, pops emoji
 * bubbles and shows a marriage button whose hearts follow an affection value. Each frame, the Idle
 * brain counts down a rest timer and then asks RandomTargetDelegate for a target, which switches
 * the brain to Pacing and the motion state to Moving. Arrival sets motion back to Idle and, after
 * pacing, starts a new rest. A drag overrides position every frame until the left button is
 * released. The Marriage brain blocks dragging and hover or click handling, and it resets
 * affection to zero.
 */
using SELVILOR.Misc;
using SELVILOR.Effect;
using Godot;

namespace SELVILOR.Core;

public partial class LobbyNPC : Node2D
{
    #region Public Export
    [Export] public float moveSpeed = 3.0f;
    /// <summary>
    /// The node is looked up by path on every access rather than being cached.
    /// </summary>
    private TextureRect guideArrow => GetNode<TextureRect>("MarriageButton/Arrow");
    /// <summary>
    /// SetMarriageButtonVisible compares this with the local Steam ID. A value of zero skips that
    /// check.
    /// </summary>
    public long playerSteamId;

    [Export] public CanvasItem outline;
    [Export] private SpineSprite _spine;
    [Export] public Node2D emojiBubble;
    [Export] public Sprite2D emojiSprite;
    /// <summary>
    /// The value is clamped to 0..100 before anything else uses it. The fill is then half of that
    /// fraction, so 60 gives 0.3. Each band check below replays the appear effects for one heart
    /// group, depending on the old and new values.
    /// </summary>
    public int like
    {
        get => _like;
        set
        {
            var oldValue = _like;
            _like = value;
            _like = Mathf.Clamp(_like, 0, 100);
            // A value of 100 fills the shader to 0.5, not 1.0.
            var fill = _like * 0.5f / 100.0f;
            (marriageHeartFill.Material as ShaderMaterial).SetShaderParameter("fill", fill);
            GD.Print($"LobbyNPC oldValue: {oldValue} _like: {_like} ");
            if (IsSegContain(oldValue, _like, 0, 25))
            {
                GD.Print("LobbyNPC heart1 contain");
                var spineEffect = GetNode<SpineEffect>("MarriageButton/LeftHeart1");
                spineEffect.Visible = true;
                spineEffect.SetAnimation("appear", true);
                var spineEffect1 = GetNode<SpineEffect>("MarriageButton/RightHeart1");
                spineEffect1.Visible = true;
                spineEffect1.SetAnimation("appear", true);
            }

            if (IsSegContain(oldValue, _like, 40, 60))
            {
                GD.Print("LobbyNPC heart2 contain");
                var spineEffect = GetNode<SpineEffect>("MarriageButton/LeftHeart2");
                spineEffect.Visible = true;
                spineEffect.SetAnimation("appear", true);
                var spineEffect1 = GetNode<SpineEffect>("MarriageButton/RightHeart2");
                spineEffect1.Visible = true;
                spineEffect1.SetAnimation("appear", true);
            }

            if (IsSegContain(oldValue, _like, 80, 100))
            {
                GD.Print("LobbyNPC center contain");
                var spineEffect = GetNode<SpineEffect>("MarriageButton/CenterHeart");
                spineEffect.Visible = true;
                spineEffect.SetAnimation("appear", true);
            }

            // This part runs only at full affection: the like100 textures, the
            // sweep effect and the LobbyLike100 signal.
            if (_like == 100)
            {
                // All three button states get the same like100 texture.
                marriageButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_marriage_like100.png");
                marriageButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_marriage_like100.png");
                marriageButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_marriage_like100.png");
                var saoGuang = GetNode<SpineSprite>("MarriageButton/SaoGuang");
                saoGuang.Visible = true;
                saoGuang.SetAnimation("saoguang", true);
                // The guide arrow is shown only while the guide system reports the lobby marriage
                // step.
                guideArrow.Visible = GuideSystem.Instance.IsGuideInLobbyMarriage();
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyLike100);
            }
        }
    }

    private bool IsSegContain(int l1, int r1, int l2, int r2)
    {
        // True when the two differences have opposite signs or either one is zero. For example,
        // (30, 70, 40, 60) gives -10 * 10 = -100, which is true, and (70, 90, 40, 60) gives 30 *
        // 30 = 900, which is false.
        return (l1 - l2) * (r1 - r2) <= 0;
    }

    /// <summary>
    /// Read-only. Changes go through SetBrainState or the internal pacing and arrival transitions.
    /// </summary>
    public BrainState brainState
    {
        get => _brainState;
    }

    #endregion

    #region Public Signal
    [Signal]
    public delegate void MouseEnterEventHandler(LobbyNPC npc);
    [Signal]
    public delegate void MouseExitEventHandler(LobbyNPC npc);
    [Signal]
    public delegate void MousePressedEventHandler(LobbyNPC npc);
    [Signal]
    public delegate void MarriagePressedEventHandler(LobbyNPC npc);
    #endregion

    #region Public Enum
    /// <summary>
    /// Idle counts down a rest and then starts pacing. Pacing walks to a random target. Marriage
    /// has no per-frame behaviour and blocks the drag and mouse handlers.
    /// </summary>
    public enum BrainState
    {
        Pacing,
        Idle,
        Marriage
    }

    /// <summary>
    /// Each state selects a looping Spine animation in SetNPCState. Only Moving has per-frame work.
    /// </summary>
    public enum NPCState
    {
        Moving,
        Idle,
        TieTie,
        Bye,
        Dragging,
    }
    #endregion

    #region Private Fields
    private int _like = 0;
    private BrainState _brainState = BrainState.Idle;
    private NPCState _state = NPCState.Idle;
    /// <summary>
    /// Counts down in seconds. Because it starts at 0, the first Idle frame tries to start pacing
    /// right away.
    /// </summary>
    private float _restingRemainTime = 0.0f;
    public SaveSystem.LobbyNPCInfo NpcInfo;
    private Tween emojiTween;

    #endregion
    private bool isDragging = false;
    private bool isHovering = false;
    private Vector2 dragStartMousePos;
    private Vector2 dragStartEggoPos;
    /// <summary>
    /// The last global position at which the local position was inside the drag bounds. A released
    /// drag snaps back here.
    /// </summary>
    private Vector2 lastDragValidEggoPos;

    #region Public Ref Fields
    [Export] public TextureRect marriageHeartFill;
    [Export] public TextureButton marriageButton;
    /// <summary>
    /// Returns pacing targets in the same space as Position, since ProcessMoving measures against
    /// Position.
    /// </summary>
    public System.Func<Vector2> RandomTargetDelegate;
    public PlayerAdultSkin npcSkin;
    #endregion

    #region Private Ref Fields
    private Vector2 _movingTarget;
    /// <summary>
    /// Captured in _Ready. ProcessMoving negates X to face right and restores this value to face
    /// left.
    /// </summary>
    private Vector2 _initScale;
    #endregion 

    public override void _Ready()
    {
        base._Ready();

        // Moves the arrow to x -88 and then back to -21, one second each. SetLoops(0) repeats this
        // forever, even while the arrow is hidden.
        Tween guideTween = CreateTween();
        guideTween.TweenProperty(guideArrow, "position:x", -88.0f, 1.0f);
        guideTween.TweenProperty(guideArrow, "position:x", -21.0f, 1.0f);
        guideTween.SetLoops(0);
        guideArrow.Visible = false;

        var shaderMat = outline.Material as ShaderMaterial;
        shaderMat.SetShaderParameter("outline_color", Color.FromHtml("#e3d6ff"));
        _spine.GetAnimationState().SetAnimation("idel", true);
        _initScale = Scale;

        // Starting from 0, this passes all three band checks: 0 * 75 = 0, -40 * 40 < 0 and -80 * 0
        // = 0. As a result, every heart appears, the like100 branch runs and LobbyLike100 is
        // emitted.
        like = 100;
    }
    public override void _Process(double delta)
    {
        base._Process(delta);
        // The brain runs first, then motion, then dragging. While dragging, the state is Dragging,
        // so ProcessMoving does not run and ProcessBrainIdle skips its countdown.
        switch (_brainState)
        {
            case BrainState.Idle:
                ProcessBrainIdle((float)delta);
                break;
            case BrainState.Pacing:
                break;
            case BrainState.Marriage:
                break;
        }

        switch (_state)
        {
            case NPCState.Idle:
                break;
            case NPCState.Moving:
                ProcessMoving((float)delta);
                break;
        }

        ProcessDragging();
    }

    public void EnterDrag()
    {
        if (_brainState == BrainState.Marriage)
        {
            return;
        }

        isDragging = true;

        dragStartMousePos = GetGlobalMousePosition();
        // Both the drag origin and the fallback position start at the current spot. If the NPC
        // never enters the bounds, a release puts it back where the drag began.
        dragStartEggoPos = lastDragValidEggoPos = GlobalPosition;

        // A quick squash to 0.9 and back over 0.1 seconds in total.
        var tween = CreateTween();
        tween.TweenProperty(_spine, "scale", new Vector2(0.9f, 0.9f), 0.05f).SetEase(Tween.EaseType.Out);
        tween.Chain().TweenProperty(_spine, "scale", new Vector2(1.0f, 1.0f), 0.05f).SetEase(Tween.EaseType.Out);

        SetNPCState(NPCState.Dragging);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Drag);
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        if (@event is InputEventMouseButton mouseButtonEvent)
        {
            // Any left-button release ends the drag, wherever the cursor is, because this is
            // global input.
            if (mouseButtonEvent.ButtonIndex == MouseButton.Left && mouseButtonEvent.Pressed == false)
            {
                if (isDragging)
                {
                    isDragging = false;

                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
                    GlobalPosition = lastDragValidEggoPos;
                    // Arrival logic runs as if a move had finished. An interrupted pacing walk
                    // therefore becomes Idle with a fresh rest.
                    ArriveMoveTarget();
                }
            }
        }
    }

    private void ProcessDragging()
    {
        if (isDragging == false) return;
        var offsetMousePos = GetGlobalMousePosition() - dragStartMousePos;
        GlobalPosition = dragStartEggoPos + offsetMousePos;
        // The bounds are tested on the local Position, with exclusive limits of 100..870 by
        // 304..447, while the saved value is the GlobalPosition.
        if (Position.X > 100 && Position.X < 870 && Position.Y > 304 && Position.Y < 447)
        {
            lastDragValidEggoPos = GlobalPosition;
        }
    }

    public void MoveTo(Vector2 target)
    {
        _movingTarget = target;
        SetNPCState(NPCState.Moving);
    }

    public void SetBrainState(BrainState brainState)
    {
        _brainState = brainState;

        // Going through the like setter from 100 to 0 passes every band check, for example 100 *
        // (0 - 25) < 0, so the appear effects replay. The white outline stays because the hover
        // handlers return early in Marriage.
        if (brainState == BrainState.Marriage)
        {
            var mat = outline.Material as ShaderMaterial;
            mat.SetShaderParameter("outline_color", Colors.White);
            like = 0;
        }
    }

    /// <summary>
    /// Only the motion state and its animation change here. The brain state is left as it was.
    /// </summary>
    public void SetNPCState(NPCState npcState)
    {
        _state = npcState;
        switch (_state)
        {
            case NPCState.Moving:
                _spine.GetAnimationState().SetAnimation("zou", true);
                break;
            case NPCState.Idle:
                _spine.GetAnimationState().SetAnimation("idel", true);
                break;

            case NPCState.TieTie:
                _spine.GetAnimationState().SetAnimation("bye2", true);
                break;

            case NPCState.Bye:
                _spine.GetAnimationState().SetAnimation("bye", true);
                break;
            case NPCState.Dragging:
                _spine.GetAnimationState().SetAnimation("yaohuang", true);
                break;
        }
    }

    #region private functions
    private void ProcessBrainIdle(float delta)
    {
        if (!isDragging)
        {
            _restingRemainTime -= delta;

            if (_restingRemainTime <= 0.0f)
            {
                ChangeToBrainPacing();
            }
        }
    }

    /// <summary>
    /// Only a finished pacing walk changes the brain. It returns to Idle with a rest time from
    /// MathUtils.RandomRange(10, 20).
    /// </summary>
    private void ArriveMoveTarget()
    {
        SetNPCState(NPCState.Idle);
        switch (_brainState)
        {
            case BrainState.Pacing:
                _restingRemainTime = MathUtils.RandomRange(10f, 20f);
                _brainState = BrainState.Idle;
                break;
            case BrainState.Idle:
                break;
            case BrainState.Marriage:
                break;
        }
    }

    private void ProcessMoving(float delta)
    {
        // A move to the right mirrors the sprite by negating the initial X scale.
        var dir = (_movingTarget - Position).Normalized();
        if (dir.X > 0)
        {
            Scale = new Vector2(-_initScale.X, _initScale.Y);
        }
        else
        {
            Scale = new Vector2(_initScale.X, _initScale.Y);
        }
        // With the default moveSpeed of 3, the node covers 3 units per second along the direction.
        var newPos = Position + dir * moveSpeed * delta;
        // When the step reaches the target, the node is placed exactly on the target and the
        // arrival logic runs.
        if (MathUtils.IsReachTarget(Position, newPos, _movingTarget))
        {
            Position = _movingTarget;
            ArriveMoveTarget();
        }
        else
        {
            Position = newPos;
        }
    }

    private void ChangeToBrainPacing()
    {
        // Without a delegate, the brain stays Idle with an expired timer, so this is retried every
        // frame.
        if (RandomTargetDelegate == null) return;
        _movingTarget = RandomTargetDelegate.Invoke();
        _brainState = BrainState.Pacing;
        MoveTo(_movingTarget);
    }
    #endregion

    #region button handler
    /// <summary>
    /// Hovering switches the outline to white. OnMouseExit restores the resting lilac colour.
    /// </summary>
    public void OnMouseEnter()
    {
        if (_brainState == BrainState.Marriage) return;
        var mat = outline.Material as ShaderMaterial;
        mat.SetShaderParameter("outline_color", Colors.White);
        EmitSignalMouseEnter(this);
    }

    public void OnMouseExit()
    {
        if (_brainState == BrainState.Marriage) return;
        var mat = outline.Material as ShaderMaterial;
        mat.SetShaderParameter("outline_color", Color.FromHtml("#e3d6ff"));
        EmitSignalMouseExit(this);
    }

    public void OnMousePressed()
    {
        if (_brainState == BrainState.Marriage) return;
        GD.Print("LobbyNPC.OnMousePressed");
        EmitSignalMousePressed(this);
    }

    /// <summary>
    /// Presses are ignored until affection is exactly 100.
    /// </summary>
    public void OnMarriagePressed()
    {
        if (like < 100) return;
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        EmitSignalMarriagePressed(this);
    }
    #endregion

    public void ApplySkin(PlayerAdultSkin skin)
    {
        npcSkin = skin;
        skin.ApplyToSpine(_spine);
    }

    public void SetMarriageButtonVisible(bool visible)
    {
        // The button is hidden on the NPC that belongs to the local Steam user, even when shown is
        // requested.
        if (visible && playerSteamId != 0 && playerSteamId == SteamManager.Instance.GetSteamID())
        {
            visible = false;
        }

        GetNode<Godot.Control>("MarriageButton").Visible = visible;
        // The button and its effect overlay always share visibility.
        GetNode<TextureRect>("MarriageButtonEffect").Visible = visible;
    }

    /// <summary>
    /// Only a left-button press counts. Releases and other buttons are ignored, and the result goes
    /// to OnMousePressed.
    /// </summary>
    public void OnAreaInputEvent(Godot.Node viewport, Godot.InputEvent input, int shapeIndex)
    {
        if (input is InputEventMouseButton inputEvent)
        {
            if (inputEvent.Pressed && inputEvent.ButtonIndex == MouseButton.Left)
            {
                OnMousePressed();
            }
        }
    }

    /// <summary>
    /// Another entry point with the same filter, for signals that pass only the event.
    /// </summary>
    public void OnAreaInput1(Godot.InputEvent input)
    {
        if (input is InputEventMouseButton inputEvent)
        {
            if (inputEvent.Pressed && inputEvent.ButtonIndex == MouseButton.Left)
            {
                OnMousePressed();
            }
        }
    }

    public void SetAnimation(string name, bool loop)
    {
        _spine.SetAnimation(name, loop);
        // Only the "guzhang" animation also plays the applause sound.
        if (name == "guzhang")
        {
            SoundSystem.Instance.PlaySound("player/Act_Eggo_Applause.wav");
        }
    }


    public async void SayEmoji(string emojiName)
    {
        emojiSprite.Texture = GD.Load<Texture2D>("res://textures/ui/lobby/emoji/" + emojiName + ".png");
        emojiBubble.Visible = true;
        // Killing the running tween lets a new emoji restart the bubble instead of the old
        // sequence hiding it early.
        if (emojiTween != null)
        {
            emojiTween.Kill();
            emojiTween = null;
        }

        // The sequence grows the bubble from 0 to 1 over 0.2 seconds, holds it for 2 seconds,
        // shrinks it over 0.2 seconds and then hides it, 2.4 seconds in total.
        emojiTween = emojiBubble.CreateTween();
        emojiTween.TweenProperty(emojiBubble, "scale", Vector2.One, 0.2f).From(Vector2.Zero);
        emojiTween.TweenInterval(2.0f);
        emojiTween.TweenProperty(emojiBubble, "scale", Vector2.Zero, 0.2f).From(Vector2.One);
        emojiTween.TweenCallback(Callable.From(() =>
        {
            emojiBubble.Visible = false;
        }));

        SoundSystem.Instance.PlaySound("player/Act_Eggo_Emoji.wav");
    }
}

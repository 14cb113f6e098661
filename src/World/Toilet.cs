/*
 * Tracks how dirty a toilet is as a point count, shows it as a progress bar and one of three stain
 * sprites, and lets the player scrub it clean by holding the left mouse button on it and dragging.
 * Input handlers set IsCleaning and add up drag distance, and each _Process frame turns every 10
 * units of drag into one removed point. The auto-clean signal removes one point per frame with no
 * dragging. OnPoo adds dirt in steps of 100, up to 1000. At zero the toilet shows a sparkle
 * effect, resets its cleaning state, emits BrushToilet and, for manual cleaning only, counts an
 * achievement stat.
 */
using Godot;
using System;
using System.Collections.Generic;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.World;

public partial class Toilet : Area2D
{
    #region Property
    [Export] private AnimatedSprite2D _blinkAnim;
    [Export] private Sprite2D _brushDialogue;
    private Sprite2D _toiletSprite;
    [Export] private SpineSprite _spineEffect;
    [Export] private SpineSprite _blinkSpineEffect;
    [Export] private TextureProgressBar _shitBar;
    [Export] private AudioStreamPlayer2D _washSound;
    [Export] private AudioStreamPlayer2D _brushSound;


    /// <summary>
    /// Thresholds for the first three Stained* children, in child order, so _stainedSprites must
    /// hold at least three entries.
    /// </summary>
    private static readonly int[] StainedLevels = { 100, 300, 600 };
    private List<Sprite2D> _stainedSprites;
    private List<Sprite2D> _brushBubbleSprites;
    private int _stainedPoint;

    private int StainedPoint
    {
        get => _stainedPoint;
        // Only the top end is clamped; _Process decrements only while the value is above zero.
        // Every assignment through the property refreshes the stain sprites.
        set
        {
            _stainedPoint = value;
            if (_stainedPoint >= 1000) _stainedPoint = 1000;
            UpdateStainedSprites();
        }
    }

    private float _totalCleanMotionDistance;
    /// <summary>
    /// Drag distance used up for each point removed during manual cleaning.
    /// </summary>
    private const float CleanMotionDistance = 10f;
    private bool _isHovered = false; // 添加成员变量跟踪悬停状态
    public bool IsCleaning = false;

    private bool _isAutoClean = false; // 是否宠物自动清理

    private bool _isBrushing = false; // 是否正在刷
    private int currentSoundIndex = 0;

    private int _brushBubbleIdx = 0; // 当前刷动画的索引
    private double _brushBubbleStartTime = 0; // 当前刷动画的开始时间
    #endregion

    public override void _Ready()
    {
        _stainedSprites = new List<Sprite2D>();
        _brushBubbleSprites = new List<Sprite2D>();
        // FindChildren returns plain nodes, so non-Sprite2D matches are skipped; child order
        // decides which sprite goes with which threshold.
        foreach (var stainSprite in GetNode<Sprite2D>("Sprite").FindChildren("Stained*", recursive: false))
        {
            if (stainSprite is not Sprite2D) continue;
            _stainedSprites.Add(stainSprite as Sprite2D);
        }

        foreach (var brushSprite in GetNode<Sprite2D>("Sprite").FindChildren("BrushBubble*", recursive: false))
        {
            if (brushSprite is not Sprite2D) continue;
            _brushBubbleSprites.Add(brushSprite as Sprite2D);
        }

        // Written to the field, not the property, so the stain sprites keep their scene visibility
        // until the first change.
        _stainedPoint = 0;
        _brushDialogue.Visible = false;
        _blinkAnim.Visible = false;
        _toiletSprite = GetNode<Sprite2D>("Sprite");

        MouseEntered += OnMouseEntered;
        MouseExited += OnMouseExited;
        InputEvent += OnInputEvent;
        _blinkAnim.AnimationFinished += OnBlinkAnimFinished;

        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.DoAutoCleanToilet, Callable.From(OnAutoClean));
    }

    public override void _ExitTree()
    {
        // Pairs with the connection made in _Ready, so the global signal stops reaching this node
        // once it leaves the tree.
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.DoAutoCleanToilet, Callable.From(OnAutoClean));
        base._ExitTree();
    }

    public override void _Process(double delta)
    {
        // The brush hint shows only while hovered, dirty and not already being cleaned.
        _brushDialogue.Visible = _isHovered && StainedPoint > 0 && !IsCleaning;
        _shitBar.Visible = StainedPoint > 0;
        _shitBar.Value = StainedPoint;

        if (IsCleaning && StainedPoint > 0)
        {
            // Example: 25 units of drag removes one point and leaves 15, the next frame removes
            // another and leaves 5, then cleaning waits for more drag. Auto-clean ignores distance
            // and removes a point every frame.
            if (_isAutoClean || _totalCleanMotionDistance >= CleanMotionDistance)
            {
                StainedPoint -= 1;
                _totalCleanMotionDistance -= CleanMotionDistance;

                if (!_washSound.Playing)
                {
                    _washSound.Play();
                }

                // Resumes the foam if it was paused mid-state, otherwise starts it.
                if (_spineEffect.IsState("paomo"))
                {
                    _spineEffect.ResumeAnimation();
                }
                else
                {
                    _spineEffect.SetAnimation("paomo", loop: true);
                }

                if (_stainedPoint == 0)
                {
                    // Read before the reset below, so only manual cleaning counts toward the
                    // achievement.
                    bool wasAutoClean = _isAutoClean;
                    SetCursorBrush(false);
                    PlayBlinkAnim();
                    EndBrushBubbleAnim();
                    IsCleaning = false;
                    _isAutoClean = false;
                    _totalCleanMotionDistance = 0;
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BrushToilet);
                    
                    // 为成就统计加入刷厕所次数
                    if (!wasAutoClean)
                    {
                        AchievementSystem.Instance.StatBrushToiletNum();
                    }
                }
            } else
            {
                // No qualifying drag this frame, so the wash sound and foam pause until scrubbing
                // resumes.
                if (_washSound.Playing)
                {
                    _washSound.StreamPaused = true;
                }
                _spineEffect.PauseAnimation();
            }
            
        }

        // Releasing the button anywhere ends manual cleaning and throws away leftover drag.
        // Auto-clean is exempt, so it runs to zero without input.
        if (!_isAutoClean && !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _brushSound.Stop();
            IsCleaning = false;
            EndBrushBubbleAnim();
            _totalCleanMotionDistance = 0;
        }


        // Restarts the bubble timer every half second while brushing.
        if (_isBrushing && (Time.GetUnixTimeFromSystem() - _brushBubbleStartTime) >= 0.5)
        {
            _brushBubbleStartTime = Time.GetUnixTimeFromSystem();
        }
    }

    public void OnSoundPlayFinished()
    {
    }

    public void SetNewToilet(string furnitureSpriteName)
    {
        // Loads the texture by name from the home_default folder, reusing a cached copy if one
        // exists.
        _toiletSprite.Texture = ResourceLoader.Load<Texture2D>($"res://textures/environments/home_default/{furnitureSpriteName}.png", cacheMode: ResourceLoader.CacheMode.Reuse);
        _toiletSprite.Visible = true;
    }

    private void SetCursorBrush(bool brush)
    {
        if (brush)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Brush);
        } else
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
        }
    }

    private void OnInputEvent(Node viewport, InputEvent @event, long shapeIdx)
    {
        if (@event is InputEventMouseButton mouseEvent)
        {
            if (mouseEvent.ButtonIndex == MouseButton.Left)
            {
                if (mouseEvent.Pressed)
                {
                    // A press starts cleaning only when the pointer is over the toilet, it is
                    // dirty and no cleaning is running.
                    if (_isHovered && !IsCleaning && StainedPoint > 0)
                    {
                        IsCleaning = true;
                        StartBrushBubbleAnim();
                    }
                }
            } 
        }
        
        if (@event is InputEventMouseMotion mouseMotion)
        {
            if (IsCleaning)
            {
                // Only drags made while cleaning count; the drag length, not its direction, builds
                // toward the next point.
                _totalCleanMotionDistance += mouseMotion.Relative.Length();
                
                if (!_brushSound.IsPlaying()) {
                    _brushSound.Play();
                }
            }
        }
    }

    public void OnPoo(int pooNum)
    {
        // Example: pooNum 3 adds 300, which shows the second stain sprite.
        StainedPoint += 100 * pooNum;
    }

    private void OnMouseEntered()
    {
        _isHovered = true; // 鼠标进入时设置为 true
        SetCursorBrush(_stainedPoint > 0);
    }

    private void OnMouseExited()
    {
        _isHovered = false;
        SetCursorBrush(false);
    }

    private void UpdateStainedSprites()
    {
        // 清除现有的污渍精灵
        foreach (Sprite2D sprite in _stainedSprites)
        {
            sprite.Visible = false;
        }

        // 根据当前的污渍点数添加新的污渍精灵
        for (int i = StainedLevels.Length - 1; i >= 0; i--)
        {
            if (_stainedPoint >= StainedLevels[i])
            {
                _stainedSprites[i].Visible = true;
                break;
            }
        }
    }

    /// <summary>
    /// Runs on its own after the caller returns: the sparkle loops for 1.5 seconds of scene-tree
    /// time, then is hidden.
    /// </summary>
    private async void PlayBlinkAnim()
    {
        _blinkSpineEffect.Visible = true;
        _blinkSpineEffect.SetAnimation("ganjing", loop: true);
        await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout);
        _blinkSpineEffect.Visible = false;
    }

    private void OnBlinkAnimFinished()
    {
        _spineEffect.Visible = false;
    }

    private void StartBrushBubbleAnim()
    {
        _isBrushing = true;
        _spineEffect.Visible = true;
        _spineEffect.SetAnimation("paomo", loop: true);
        _brushBubbleStartTime = Time.GetUnixTimeFromSystem();
    }

    private void EndBrushBubbleAnim()
    {
        _isBrushing = false;
        _spineEffect.Visible = false;
    }

    private void OnAutoClean()
    {
        // From here _Process removes one point per frame until zero, ignoring mouse input.
        _isAutoClean = true;
        IsCleaning = true;
        StartBrushBubbleAnim();
    }

    public bool CheckIsFull()
    {
        // Compares against the bar's MaxValue, not the 1000 cap in the setter.
        return StainedPoint >= _shitBar.MaxValue;
    }
}

/*
 * Shows a collected item or a stack of one item, then flies it along a curve to TargetPosition and
 * credits it to the save data. SetData chooses between the plain icon and the drawing icon and
 * loads the texture. The node waits ShowDuration after _Ready, and then _Process starts the flight
 * and a shrink tween. _PhysicsProcess interpolates the position until FlyDuration has passed, then
 * PostFly pays out and frees the node. Timing uses wall-clock time, not frame deltas.
 */
using System;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.World;

public partial class ChestItem : Node2D
{
    [Export] private Sprite2D _drawingBackground;
    [Export] private Sprite2D _icon;
    [Export] private Sprite2D _drawingIcon;
    [Export] private Label _countLabel;

    private Sprite2D _curIcon;

    public Vector2 TargetPosition;

    private GameItem _item;
    private int _count;
    private int Count
    {
        get => _count;
        set
        {
            _count = value;
            // The label is only shown for stacks, so a count of 1 or less hides it.
            _countLabel.Visible = _count > 1;
            _countLabel.Text = _count.ToString();
        }
    }
    
    private const float ShowDuration = 0.4f;

    private bool _isClockwise;
    
    private double _showStartTime;

    private bool _isFlying;
    private double _flyStartTime;
    private const double FlyDuration = 0.46f;
    
    private Vector2 _bezierRefPoint;
    private Vector2 _startPosition;

    public override void _Ready()
    {
        _showStartTime = Time.GetUnixTimeFromSystem();
    }

    public override void _Process(double delta)
    {
        // The !_isFlying check makes this start only once, because after landing the node is
        // already freed.
        if (!_isFlying && Time.GetUnixTimeFromSystem() - _showStartTime >= ShowDuration)
        {
            _isFlying = true;
            _flyStartTime = Time.GetUnixTimeFromSystem();
            _startPosition = Position;
            GetBezierRefPoint();

            var tween = CreateTween();
            tween.TweenProperty(this, "global_scale", new Vector2(0.05f, 0.05f), FlyDuration).
                SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quart);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_isFlying)
        {
            if (Time.GetUnixTimeFromSystem() - _flyStartTime < FlyDuration)
            {
                // Slerp rotates and rescales the offset from the reference point, so the path
                // swings around that point instead of following a straight line.
                Position = (_startPosition - _bezierRefPoint).Slerp(TargetPosition - _bezierRefPoint, (float)((Time.GetUnixTimeFromSystem() - _flyStartTime) / FlyDuration)) + _bezierRefPoint;
            }
            else
            {
                Position = TargetPosition;
                _isFlying = false;
                PostFly();
            }
        }
    }

    public void SetData(GameItem gameItem, int count = 1, bool isClockwise = false)
    {
        _item = gameItem;
        _isClockwise = isClockwise;
        if (_item.category == "drawing")
        {
            _curIcon = _drawingIcon;
            _drawingIcon.Visible = true;
            _icon.Visible = false;
        }
        else
        {
            _curIcon = _icon;
            _drawingIcon.Visible = false;
            _icon.Visible = true;
        }

        
        Count = count;
        _curIcon.Texture = GD.Load<Texture2D>("res://textures/items/" + gameItem.icon + ".png");
        _drawingBackground.Visible = _item.category == "drawing";
    }
    
    private void GetBezierRefPoint()
    {
        var vecTarget = TargetPosition - _startPosition;
        // A point chosen at random between 60% and 90% of the way toward the target.
        var tempVec = _startPosition + vecTarget * (Random.Shared.NextSingle() * 0.3f + 0.6f);
        // The reference point is pushed 0.2 units sideways from that point, and _isClockwise picks
        // the side. For start (0,0), target (100,0) and factor 0.75, it lands near (75,±0.2).
        _bezierRefPoint = (_startPosition - tempVec).Rotated(Mathf.DegToRad(_isClockwise ? -90.0f : 90.0f)).Normalized() * 0.2f + tempVec;
    }

    private void PostFly()
    {
        if (_item.category == "coin")
        {
            // Coins add the whole count to the money at once. Any other item is collected once per
            // unit.
            SaveSystem.Instance.Money += Count;
        }
        else
        {
            for (var i = 0; i < Count; i++)
            {
                SaveSystem.Instance.CollectItem(_item);
            }
        }
        
        QueueFree();
    }
}

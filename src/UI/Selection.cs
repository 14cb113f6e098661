/*
 * Animated selection highlight that glides to a target. MoveTo sets a target position and a target
 * sprite size, snapping straight there if hidden, and restarts a looping scale pulse. Each frame
 * then steps the position and the sprite size toward their targets at constant speeds until
 * MathUtils.IsReachTarget reports arrival. Close only hides the control.
 */
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class Selection : Control
{
    [Export] public float MoveSpeed = 1;
    [Export] public float ResizeSpeed = 1;
    [Export] public NinePatchRect Sprite;

    private bool _moving = false;
    private bool _resizing = false;
    private Vector2 _targetPos;
    private Vector2 _targetSize;
    private Tween _sizeTween;

    public void MoveTo(Vector2 pos, Vector2 size)
    {
        // Centres this control on pos using its own Size, e.g. Size (40,40) and pos (100,100) give
        // (80,80).
        _targetPos = pos - Size * 0.5f;
        _targetSize = size;
        _moving = true;
        _resizing = true;

        // When hidden, it appears at the target instead of gliding from a stale spot.
        if (Visible == false)
        {
            Visible = true;
            GlobalPosition = _targetPos;
            Sprite.Size = _targetSize;
            // Centres the sprite in this control and puts its pivot in the middle, so the scale
            // pulse grows from the centre.
            Sprite.Position = (Size - Sprite.Size) * 0.5f;
            Sprite.PivotOffset = Sprite.Size / 2;
        }

        PlaySizeTween(size);
    }

    public void Close()
    {
        Visible = false;
    }

    public void PlaySizeTween(Vector2 size)
    {
        // Kills the previous pulse so repeated MoveTo calls do not stack looping tweens.
        if (_sizeTween != null)
        {
            _sizeTween.Kill();
        }

        _sizeTween = CreateTween();
        _sizeTween.TweenProperty(Sprite, "scale", new Vector2(1.15f, 1.15f), 0.25f);
        _sizeTween.TweenProperty(Sprite, "scale", Vector2.One, 0.25f);
        // Scales up to 1.15 and back over 0.5 s in total, repeating indefinitely.
        _sizeTween.SetLoops(-1);
    }

    public override void _Ready()
    {
        base._Ready();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        ProcessMovement(delta);
        ProcessSize(delta);
    }

    private void ProcessMovement(double delta)
    {
        if (_moving == false)
            return;

        var curPos = GlobalPosition;
        var dir = (_targetPos - curPos).Normalized();
        // Speed is in units per second, e.g. MoveSpeed 200 at delta 0.016 moves 3.2 units.
        var newPos = curPos + dir * MoveSpeed * (float)delta;

        // When the step reaches the target, it snaps exactly there and stops updating.
        if (MathUtils.IsReachTarget(curPos, newPos, _targetPos))
        {
            GlobalPosition = _targetPos;
            _moving = false;
        }
        else
        {
            GlobalPosition = newPos;
        }
    }

    private void ProcessSize(double delta)
    {
        if (_resizing == false)
            return;

        var curSize = Sprite.Size;
        var dir = (_targetSize - curSize).Normalized();
        var newSize = curSize + dir * ResizeSpeed * (float)delta;

        if (MathUtils.IsReachTarget(curSize, newSize, _targetSize))
        {
            Sprite.Size = _targetSize;
            _resizing = false;
        }
        else
        {
            Sprite.Size = newSize;
        }

        // Re-centres the sprite and pivot every frame while its size changes.
        Sprite.Position = (Size - Sprite.Size) * 0.5f;
        Sprite.PivotOffset = Sprite.Size / 2;
    }
}

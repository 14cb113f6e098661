/*
 * Makes a shadow breathe horizontally: from _Ready on, its X scale swings 3% around its starting
 * value, with two full cycles per _duration, phase-shifted by _offset times π.
 */
using Godot;

namespace SELVILOR.World;

public partial class ShadowController : Sprite2D
{
    [Export] private float _duration;
    [Export] private float _offset;

    private float _initialScale;
    private float _passedTime;
    
    
    private bool _isShaking;


    public override void _Ready()
    {
        _initialScale = Scale.X;
        StartShaking();
    }

    public override void _Process(double delta)
    {
        if (_isShaking)
        {
            _passedTime += (float)delta;
            // With _offset 0, at _duration/8 the sine is 1, giving 1.03 times the starting scale.
            Scale = new Vector2(_initialScale * (1 + 0.03f * Mathf.Sin( (_passedTime/_duration)*2 * 2 * Mathf.Pi + _offset * Mathf.Pi)),Scale.Y);
        }
    }

    public void StartShaking()
    {
        _isShaking = true;
        _passedTime = 0;
    }

    public void StopShaking()
    {
        _isShaking = false;
    }

}

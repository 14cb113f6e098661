/*
 * Raises a shared Speed value to 2 for half a second after any key or mouse button press, then
 * sets it back to 1. _Input stores the press time from the system clock and fires ChangeSpeed plus
 * the global SpeedUp signal. _Process compares the clock with that time each frame and fires
 * ChangeSpeed again when the window ends. Each new press restarts the half-second window.
 */
using Godot;
using System;
using System.Diagnostics;
using SELVILOR.Misc;

namespace SELVILOR.Core;

/// <summary>
/// 输入加速
/// </summary>
public partial class SpeedUpViaInput : Node
{
    public static SpeedUpViaInput Instance
    {
        get;
        private set;
    }

    /// <summary>
    /// 当前速度
    /// </summary>
    public float Speed;

    /// <summary>
    /// 速度改变事件
    /// </summary>
    public Action ChangeSpeed;

    private const double SpeedUpDuration = 0.5;

    private const float MaxSpeed = 2.0f;

    private double _speedUpStartTime;

    private bool _isSpeedUp;

    public override void _Ready()
    {
        var stop = new Stopwatch();
        stop.Start();

        // A second instance frees itself, leaving the first one as Instance.
        if (Instance != null)
        {
            QueueFree();
        }
        else
        {
            Instance = this;
            stop.Stop();
            Log.Debug($"[SpeedUpViaInput] time: {stop.ElapsedMilliseconds} ms");
        }
    }

    public override void _Process(double delta)
    {
        // 检查是否处于加速状态，并且加速持续时间已经过去了 0.5 秒
        if (_isSpeedUp && Time.GetUnixTimeFromSystem() - _speedUpStartTime >= SpeedUpDuration)
        {
            // The window is measured in system-clock seconds rather than with delta, so engine
            // time scaling does not stretch it.
            _isSpeedUp = false;
            Speed = 1.0f;
            ChangeSpeed?.Invoke();
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey keyEvent)
        {
            if (keyEvent.Pressed)
            {
                // Only presses start or extend the window; releases fall through unchanged.
                _isSpeedUp = true;
                Speed = MaxSpeed;
                _speedUpStartTime = Time.GetUnixTimeFromSystem();
                SpeedUp();
            }
        }
        else if (@event is InputEventMouseButton mouseEvent)
        {
            if (mouseEvent.Pressed)
            {
                _isSpeedUp = true;
                Speed = MaxSpeed;
                _speedUpStartTime = Time.GetUnixTimeFromSystem();
                SpeedUp();
            }
        }
    }

    private void SpeedUp()
    {
        ChangeSpeed?.Invoke();
        // ChangeSpeed listeners are notified before the global signal is emitted.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SpeedUp);
    }
}

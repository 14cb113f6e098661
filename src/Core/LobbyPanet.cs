/*
 * Makes the node bob vertically forever, starting after a random 0–5 second delay.
 */
using Godot;
using System;
using SELVILOR.Misc;

namespace SELVILOR.Core;
public partial class LobbyPanet : Node2D
{
    [Export] public float FloatStrength = 1f;
    [Export] public float FloatSpeed = 1f;
    private Tween _tween;
    public override void _Ready()
    {
        base._Ready();
        StartFloating();
    }

    async void StartFloating()
    {
        await ToSignal(GetTree().CreateTimer(MathUtils.RandomRange(0f,5f)), SceneTreeTimer.SignalName.Timeout);

        // Captured after the delay, so the bobbing centres on wherever the node sits at that
        // moment.
        Vector2 origin = Position;

        _tween = CreateTween();
        // Each leg lasts 1/FloatSpeed seconds; for example, FloatSpeed 2 gives 0.5 s.
        _tween.TweenProperty(this, "position", origin + Vector2.Up * FloatStrength, 1f / FloatSpeed);
        // Goes from the top to below the origin, so looping legs span twice FloatStrength.
        _tween.Chain().TweenProperty(this, "position", origin + Vector2.Down * FloatStrength, 1f / FloatSpeed);
        // With no count given, the up and down pair repeats without end.
        _tween.SetLoops();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
    }
}

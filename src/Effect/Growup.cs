/*
 * Plays the zhuanchang transition once when ready, forwarding each Spine animation event as
 * EffectEvent, then frees itself and emits EffectEnded on completion.
 */
using Godot;

namespace SELVILOR.Effect;

public partial class Growup : SpineSprite
{
    [Signal]
    public delegate void EffectEndedEventHandler();
    [Signal]
    public delegate void EffectEventEventHandler();

    public override void _Ready()
    {
        base._Ready();
        GetAnimationState().SetAnimation("zhuanchang", false);
        AnimationCompleted += (GodotObject _, GodotObject _, GodotObject _) =>
        {
            // Freeing is deferred to the end of the frame, so the following emit still runs.
            QueueFree();
            EmitSignalEffectEnded();
        };
        AnimationEvent += (GodotObject _, GodotObject _, GodotObject _, GodotObject spineEvent) =>
        {
            var ev = spineEvent as SpineEvent;
            EmitSignalEffectEvent();
        };
    }
}

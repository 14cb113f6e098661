/*
 * Opens an incubator by tweening the cover sprite upward while fading it out, and shows or hides a
 * hatch light animation. Both exported sprites must be assigned before either method runs.
 */
using Godot;

namespace SELVILOR.Core;

public partial class Incubator : Node2D
{   
    [Export] public Sprite2D cover;
    [Export] public AnimatedSprite2D light;

    public override void _Ready()
    {
        base._Ready();

    }

    // 孵化盖子打开动画
    public void OpenCoverAnimation()
    {
        var tween = CreateTween();
        // The cover moves to an absolute y of -495, not an offset from its current position.
        tween.TweenProperty(cover, "position:y", -495f, 1.0f).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Sine);
        // Parallel() runs the fade alongside the slide, so both finish together after one second.
        tween.Parallel().TweenProperty(cover, "modulate:a", 0f, 1.0f).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Sine);
    }
    public void ShowHatchLight(bool visible)
    {
        if (visible)
        {
            light.Visible = true;
            light.Play("hatch");
        }
        else
        {
            // Hiding the light does not stop its animation.
            light.Visible = false;
        }
    }
}

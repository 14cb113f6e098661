/*
 * Drives a Spine drone: _Ready picks the gear_no_outline skin and loops idl2 at 0.4 speed, and
 * PlayFly restarts the same loop at normal speed.
 */
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class FlyDrone : Node2D
{

    [Export] public SpineSprite spine;

    public override void _Ready()
    {
        base._Ready();

        SpineSkin skin = spine.GetSkeletonDataRes().FindSkin("gear_no_outline");
        spine.GetSkeleton().SetSkin(skin);

        spine.SetAnimation("idl2", true, 0).SetTimeScale(.4f); // 慢速播放动画

    }

    public void PlayFly()
    {
        spine.SetAnimation("idl2", true, 0).SetTimeScale(1f); // 播放动画
    }
}

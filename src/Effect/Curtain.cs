using System;
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Effect;

public partial class Curtain : Node2D
{
    [Export]
    private SpineSprite _spine;
    public Action CurtainOpened;
    public override void _Process(double delta)
    {
        if (_spine.IsState("doudong") && _spine.IsAnimationEnd())
        {
            CurtainOpened?.Invoke();
        }

        if (_spine.IsState("out") && _spine.IsAnimationEnd())
        {
            QueueFree();
        }
    }

    /// <summary>
    /// Queues appear, doudong, then out; _Process reports the opening after doudong and frees the
    /// node after out.
    /// </summary>
    public void PlayAnim()
    {
        _spine.SetAnimation("appear", false);
        _spine.AddAnimation("doudong");
        _spine.AddAnimation("out");
    }
}

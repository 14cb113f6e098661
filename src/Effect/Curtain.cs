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
            _spine.SetAnimation("out", false);
        }

        if (_spine.IsState("out") && _spine.IsAnimationEnd())
        {
            QueueFree();
        }
    }

    /// <summary>
    /// Queues appear, then doudong once; _Process reports the opening when doudong ends, plays out
    /// and frees the node after out.
    /// </summary>
    public void PlayAnim()
    {
        _spine.SetAnimation("appear", false);
        _spine.AddAnimation("doudong", 0, false);
    }
}

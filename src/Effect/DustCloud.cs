/*
 * Plays a one-shot dust animation: Play shows the node and starts appear, and any completed
 * animation hides it again.
 */
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Effect;

public partial class DustCloud : Node2D
{
    [Export]
    private SpineSprite _dustSprite;

    public override void _Ready()
    {
        _dustSprite.AnimationCompleted += (_, _, _) =>
        {
            Visible = false;
        };
    }

    public void Play()
    {
        _dustSprite.SetAnimation("appear", false);
        Visible = true;
    }
}

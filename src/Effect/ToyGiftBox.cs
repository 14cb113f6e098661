/*
 * Animates a gift box sprite falling 300 pixels straight down onto a target point over 0.3
 * seconds, then hides it 1.3 seconds after landing. The box stays hidden until DropDown is called.
 */
using Godot;
using System;

namespace SELVILOR.Effect;

public partial class ToyGiftBox : Node2D
{
    private Sprite2D _giftBox;

    public override void _Ready()
    {
        _giftBox = GetNode<Sprite2D>("Sprite2D");
        _giftBox.Visible = false;
    }

    public void DropDown(Vector2 targetGlobalPsn, Texture2D texture2D = null)
    {
        // Passing no texture keeps whichever texture the sprite last had.
        if (texture2D != null)
        {
            _giftBox.Texture = texture2D;
        }

        _giftBox.GlobalPosition = targetGlobalPsn + new Vector2(0, -300);
        _giftBox.Visible = true;
        Tween tween = CreateTween();
        tween.TweenProperty(_giftBox, "global_position", targetGlobalPsn, 0.3f).SetTrans(Tween.TransitionType.Linear);
        tween.TweenCallback(Callable.From(new Action(OnDropDownEnded)));
    }

    private async void OnDropDownEnded()
    {
        await ToSignal(GetTree().CreateTimer(1.3), "timeout");
        _giftBox.Visible = false;
    }
}

/*
 * Shows a toy's icon loaded by name and, when Spin is called, reveals a child spinner sprite and
 * rotates it.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.World;

[Godot.ScriptPath("res://scripts/World/ToyItem.cs")]
public partial class ToyItem : Node2D
{
    [Export] private Sprite2D _icon;
    private Sprite2D _spinner;

    public override void _Ready()
    {
        _spinner = GetNode<Sprite2D>("Spinner");
    }

    public void SetData(GameItem item)
    {
        _icon.Texture = GD.Load<Texture2D>($"res://textures/toys/{item.icon}.png");
    }
    public void Spin()
    {
        _spinner.Visible = true;
        var tw = CreateTween();
        tw.SetLoops(5);
        // Each loop turns from 360 to 0 degrees in 0.4 seconds, so five loops last 2 seconds.
        tw.TweenProperty(_spinner, "rotation", Mathf.DegToRad(0), 0.4f).From(Mathf.DegToRad(360));
    }
}

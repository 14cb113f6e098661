/*
 * Shows an item's bubble picture, loaded by the item's icon name from the toy_bubbles texture
 * folder.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.Effect;

public partial class ToyBubble : Node2D
{
    [Export] public Marker2D BubbleCenterPivot;
    [Export] private Sprite2D _icon;

    public void SetData(GameItem item)
    {
        _icon.Texture = GD.Load<Texture2D>("res://textures/toy_bubbles/" + item.icon + ".png");
    }
}

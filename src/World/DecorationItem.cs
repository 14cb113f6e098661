/*
 * Builds a clickable decoration tile. Init picks a texture by index, sizes the grid backgrounds
 * and rectangular collision shape to whole 64-pixel cells, and switches picking and area
 * monitoring on or off. Left-button presses on the area are passed on through ItemClicked.
 */
using Godot;
using System;
using SELVILOR.Core;

namespace SELVILOR.World;

public partial class DecorationItem : Area2D
{
    [Export] public Sprite2D GridBackground;
    [Export] public NinePatchRect GridBg;
    [Export] public Sprite2D Sprite;
    [Export] public CollisionShape2D Shape;

    public RectangleShape2D Rectangle;
    public Action<DecorationItem> ItemClicked;
    public int Index;
    public int Width;
    public int Height;

    public void Init(int index, bool isArea)
    {
        InputEvent += OnAreaInputEvent;
        Index = index;
        // Indices cycle through 14 sprite names, and each later block of 14 adds a numbered colour
        // suffix; for example, index 30 uses name 2 with suffix 2.
        var name = SaveSystem.Instance.DecorationSpriteName[index % 14] + (index / 14 > 0 ? $"_配色{index / 14}" : "");
        Sprite.Texture = ResourceLoader.Load<Texture2D>($"res://textures/environments/home_default/{name}.png");
        var rect = Sprite.GetRect();
        // Rounds down and adds one, so a sprite 128 pixels wide covers 3 cells.
        Width = Mathf.FloorToInt(rect.Size.X / 64) + 1;
        Height = Mathf.FloorToInt(rect.Size.Y / 64) + 1;

        GridBackground.Scale = new Vector2(Width * 0.47f, Height * 0.47f);
        GridBg.Size = new Vector2(Width * 0.47f * 64, Height * 0.47f * 64);
        GridBg.Position = Vector2.Zero - GridBg.GetSize() / 2f;

        Rectangle = Shape.Shape as RectangleShape2D;
        if (Rectangle == null)
        {
            GD.PushError("Decoration item's shape is not RectangleShape2D");
            // Returning here leaves picking and monitoring at their previous settings.
            return;
        }
        Rectangle.Size = new Vector2(Width * 0.47f * 64, Height * 0.47f * 64);
        SetPickable(isArea);
        Monitorable = isArea;
        Monitoring = isArea;
    }

    private void OnAreaInputEvent(Node viewport, InputEvent @event, long shapeIndex)
    {
        if(@event is InputEventMouseButton mb)
        {
            if(mb.ButtonIndex == MouseButton.Left)
                if (mb.Pressed)
                {
                    ItemClicked?.Invoke(this);
                }
        }
    }
}

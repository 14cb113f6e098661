/*
 * Swaps the mouse cursor while the pointer is over the box. On a left-button press it broadcasts
 * OpenEggGiftBox through the shared GlobalSignals instance.
 */
using Godot;

namespace SELVILOR.Core;

public partial class EggGiftBox : Node2D
{
    public void OnMouseEnter()
    {
        Input.SetCustomMouseCursor(GD.Load<Texture2D>("res://textures/cursor/click_hover_cursor.png"));
    }

    public void OnMouseExit()
    {
        Input.SetCustomMouseCursor(GD.Load<Texture2D>("res://textures/cursor/default_cursor.png"));
    }

    public void OnAreaInputEvent(Node viewport, InputEvent input, int shapeIndex)
    {
        if (input is not InputEventMouseButton mouseEvent)
            return;
        if (mouseEvent.ButtonIndex != MouseButton.Left)
            return;
        // Release events are ignored, so one click emits only once.
        if (!mouseEvent.Pressed)
            return;

        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.OpenEggGiftBox);
    }
}

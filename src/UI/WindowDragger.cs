/*
 * Lets the user move a Window by holding ClickMouseBtn over this control and dragging it. A press
 * records the starting screen positions, each mouse motion during the drag moves the window, and a
 * release ends the drag, with cursor changes sent through GlobalSignals.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class WindowDragger : Control
{
    [Export] public Window Window;
    [Export] public MouseButton ClickMouseBtn = MouseButton.Right;

    private bool _dragging = false;
    private Vector2I _startMousePosition;
    private Vector2I _startWindowPosition;

    public override void _Input(InputEvent @event)
    {

        base._Input(@event);
        if (@event is InputEventMouseButton mouseEvent)
        {
            if (mouseEvent.ButtonIndex == ClickMouseBtn && mouseEvent.Pressed)
            {
                if (GetGlobalRect().HasPoint(mouseEvent.Position))
                {
                    // Screen coordinates are used because event positions are relative to the
                    // window, which itself moves during the drag.
                    _startMousePosition = DisplayServer.MouseGetPosition(); //鼠标在屏幕上的位置
                    _startWindowPosition = Window.GetPosition();

                    _dragging = true;
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
                        (int)ECursorType.Move);
                }
            }
            else if (!mouseEvent.Pressed && _dragging) //拖拽结束
            {
                // A release of any button ends the drag, not only ClickMouseBtn.
                _dragging = false;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
                    (int)ECursorType.Arrow);
            }
        }

        if (_dragging && @event is InputEventMouseMotion)
        {
            // For example, with a start mouse of (100,100) and a start window of (500,300), a
            // mouse at (130,90) places the window at (530,290).
            Window.Position = DisplayServer.MouseGetPosition() - _startMousePosition + _startWindowPosition;
        }
    }
}

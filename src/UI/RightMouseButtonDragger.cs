/*
 * Lets the user move the OS window by holding the right mouse button over this panel. A right
 * press while the hover flag is set starts a drag and records the mouse and window screen
 * positions. While dragging, each frame moves the window by the mouse's offset from its start. Any
 * right-button release ends the drag, restores the arrow cursor and saves the window position to
 * the current profile.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class RightMouseButtonDragger : Panel
{
    /// <summary>
    /// Set and cleared by OnMouseEnter and OnMouseExit; a drag only starts while it is true.
    /// </summary>
    private bool _isHovering;
    private bool _isDragging;
    private Vector2I _startMousePosition;
    private Vector2I _startWindowPosition;

    public override void _Process(double delta)
    {
        if (_isDragging)
            DisplayServer.WindowSetPosition(DisplayServer.MouseGetPosition() - _startMousePosition + _startWindowPosition);
    }

    public override void _Input(InputEvent @event)
    {
        // Input is read globally, so a release outside the panel still ends the drag.
        if (@event is InputEventMouseButton e && e.ButtonIndex == MouseButton.Right)
        {
            // 鼠标按下
            if (e.Pressed)
            {
                // 鼠标不在拖动状态
                if (_isDragging == false)
                {
                    // 鼠标在窗口范围内
                    if (_isHovering)
                    {
                        // 开始拖动
                        _isDragging = true;
                        // 记录当前鼠标位置
                        _startMousePosition = DisplayServer.MouseGetPosition();
                        // 记录窗口当前位置
                        _startWindowPosition = DisplayServer.WindowGetPosition();

                        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.DragWindowBegan);
                        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Drag);
                    }
                }
            }
            // 鼠标抬起
            else
            {
                // 结束拖动
                _isDragging = false;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);

                var curProfile = SaveSystem.Instance.CurProfile;
                curProfile.WindowPosition = DisplayServer.WindowGetPosition();
                SaveSystem.Instance.SaveCurSave();
            }
        }
    }

    private void OnMouseEnter()
    {
        _isHovering = true;
    }

    private void OnMouseExit()
    {
        _isHovering = false;
    }
}

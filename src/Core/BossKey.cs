/*
 * Shows a cover screen that, while it is visible, can be dragged with the right mouse button to
 * move the whole game window, and whose button plays a click sound and brings back the game view
 * through the HUD.
 */
using Godot;

using SELVILOR.UI;

namespace SELVILOR.Core
{
    public partial class BossKey : Node2D
    {
        private bool _dragging = false;
        private Vector2I _startMousePosition;
        private Vector2I _startWindowPosition;


        public override void _Ready()
        {
            
        }

        public override void _Process(double delta)
        {
           
        }

        public override void _Input(InputEvent @event)
        {
            base._Input(@event);

            if (!Visible)
            {
                return;
            }

            if (@event is InputEventMouseButton mouseEvent)
            {
                if (mouseEvent.ButtonIndex == MouseButton.Right && mouseEvent.Pressed)
                {
                    _startMousePosition = DisplayServer.MouseGetPosition();
                    // Screen positions from DisplayServer are used, so moving the window does not
                    // shift the reference point.
                    _startWindowPosition = GetTree().Root.Position;
                    _dragging = true;
                }
                else if (!mouseEvent.Pressed && _dragging)
                {
                    _dragging = false;
                }
            }

            if (_dragging && @event is InputEventMouseMotion)
            {
                // New position is the window start plus the mouse movement: pressed at (500, 300)
                // with the window at (100, 100), moving to (520, 310) puts the window at (120,
                // 110).
                GetTree().Root.Position = DisplayServer.MouseGetPosition() - _startMousePosition + _startWindowPosition;
            }
        }

        public void OnBtnBossKeyClick()
        {
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
            HUD.Instance.ShowGame();
        }
    }
}

/*
 * Shows an overlay that drives the highlight bar and hides the right-mouse-button dragger while
 * open. Close reverses each step of Open, and stores the current window position in the current
 * profile and saves only if the position flag is set.
 */
using Godot;

namespace SELVILOR.UI
{
    public partial class DragMask : ColorRect
    {
        [Export]
        private HighlightBarRoller _highlightBarRoller;

        [Export]
        private RightMouseButtonDragger _rightMouseButtonDragger;

        private bool _isHovering = false;

        private bool _isDragging = false;

        private bool _isWindowPsnDirty;

        private Vector2I _startMousePosition = default;

        private Vector2I _startWindowPosition = default;

        public override void _Ready()
		{
			Visible = false;
			// Input handling stays off until Open, so the hidden mask reacts to no input events.
			SetProcessInput(false);
		}

        private void OnMouseEntered()
        {
			_isHovering = true;
        }

        private void OnMouseExited()
        {
			_isHovering = false;
        }

		public void Open()
		{
			// The flag is cleared on every Open, so whether Close saves depends only on what
			// happens while this mask is open.
			_isWindowPsnDirty = false;
			Visible = true;
			_highlightBarRoller.StartRolling();
			SetProcessInput(true);
			_rightMouseButtonDragger.Visible = false;
		}

		public void Close()
		{
			_isDragging = false;
			// When the flag is false, nothing is written to the profile and no save happens.
			if (_isWindowPsnDirty)
			{
				SELVILOR.Core.SaveSystem.Instance.CurProfile.WindowPosition = DisplayServer.WindowGetPosition();
				SELVILOR.Core.SaveSystem.Instance.SaveCurSave();
			}
			Visible = false;
			_highlightBarRoller.StopRolling();
            SetProcessInput(false);
			_rightMouseButtonDragger.Visible = true;
		}
    }
}

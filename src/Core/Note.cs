/*
 * Shows note slot 1 in a text box, saves it on every edit, and lets the user drag the whole game
 * window with the right mouse button.
 */
using Godot;
using SELVILOR.UI;

namespace SELVILOR.Core;

public partial class Note : Node2D
{
    [Export] private TextEdit txtEdit;

    private bool _dragging = false;
    private Vector2I _startMousePosition;
    private Vector2I _startWindowPosition;

    public override void _Ready()
    {
        txtEdit.TextChanged += OnTextChanged;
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
    			// Screen-space mouse and window positions are captured at press time.
    			_startMousePosition = DisplayServer.MouseGetPosition();
    			_startWindowPosition = GetTree().Root.Position;
    			_dragging = true;
    		}
    		else if (!mouseEvent.Pressed && _dragging)
    		{
    			_dragging = false;
    		}
        }
        
        if (_dragging && @event is InputEventMouseMotion motionEvent)
        { 
            // Moves the window by the mouse travel since the press: for a press at (100,100) with
            // the window at (0,0), a mouse at (130,110) puts the window at (30,10).
            GetTree().Root.Position = DisplayServer.MouseGetPosition() - _startMousePosition + _startWindowPosition;
        }
    }

    public void OnBtnCloseClick()
    {
        HUD.Instance.ShowGame();
    }
    
    public void UpdateView()
    {
        var index = 1;
        var content = SaveSystem.Instance.GetNoteString(index);
        txtEdit.Text = content;
        txtEdit.GrabFocus();
    }

    private void OnTextChanged()
    {
        var index = 1;
        SaveSystem.Instance.SaveNote(index, txtEdit.Text);
    }
}

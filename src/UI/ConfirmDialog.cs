/*
 * A confirmation panel that reports which button was pressed along with the state of its optional
 * toggle, then hides itself. Both click handlers read the toggle, using false when none is
 * assigned, emit Confirmed or Cancelled with that value, and set Visible to false.
 */
using Godot;

namespace SELVILOR.UI;

public partial class ConfirmDialog : Control
{
    [Export] public Toggle toggle;

    [Signal]
    public delegate void ConfirmedEventHandler(bool toggle);

    [Signal]
    public delegate void CancelledEventHandler(bool toggle);

    #region Control Methods

    public override void _Ready()
    {
        base._Ready();
        
        //初始化一些默认状态
        if (toggle != null)
        {
            // Starts unchecked, so a dialog whose toggle is never touched reports false.
            toggle.Toggled = false;
        }
    }
    #endregion

    #region Signal Handlers - 信号处理

    public void OnConfirmClicked()
    {
        var toggleState = false;
        if (toggle != null)
        {
            toggleState = toggle.Toggled;
        }
        EmitSignal(SignalName.Confirmed, toggleState);
        Visible = false;
    }
    
    
    public void OnCancelClicked()
    {
        var toggleState = false;
        if (toggle != null)
        {
            toggleState = toggle.Toggled;
        }
        EmitSignal(SignalName.Cancelled, toggleState);
        Visible = false;
    }

    #endregion
}

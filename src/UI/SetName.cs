/*
 * Lets the player enter a name: it fills in a default chosen by OS locale, cuts each edit to a
 * length limit, and on confirm sends the trimmed name through a local signal and a global one,
 * then closes the "set_name" HUD view.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI
{

public partial class SetName : Control
{
    private readonly int MAX_NAME_BYTE = 14;
    [Export] private LineEdit _nameEdit;
    [Signal]
    public delegate void NameSetEventHandler(string newName);

    public override void _Ready()
    {
        base._Ready();
        var lang = OS.GetLocale();
        GD.Print("SetName.Ready lang:" + lang);
        if (lang == "zh_CN")
            _nameEdit.Text = "艾果";
        else if (lang == "zh_TW")
            _nameEdit.Text = "艾果";
        else
            _nameEdit.Text = "Eggo";
        _nameEdit.TextChanged += OnNameChange;
        SoundSystem.Instance.PlaySound("ui/UI_View_Show.wav");
    }

    public void OnConfirmClicked()
    {
        // Nothing checks for an empty result, so all-space input is sent as an empty string.
        var newName = _nameEdit.Text.Trim();
        EmitSignal(SignalName.NameSet, newName);
        SoundSystem.Instance.PlaySound("ui/UI_Confirm.wav");
        HUD.Instance.Close("set_name");
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.EggoNameSet, newName);
    }

    private void OnNameChange(string name)
    {
        var subName = StringExt.GetSubStringByLength(name, MAX_NAME_BYTE);
        _nameEdit.Text = subName;
        // Keeps the caret after the kept text once it is written back.
        _nameEdit.CaretColumn = subName.Length;
    }
}

}

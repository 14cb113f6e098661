/*
 * Confirming inherits the demo save data, and either button then re-enables autosave, unpauses the
 * tree and frees the window.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class SaveInheritWindow : WindowBase
{
    private void OnBtnOKClick()
    {
        SaveSystem.Instance.InheritDemoSaveData();
        Close();
    }

    private void OnBtnCancelClick()
    {
        Close();
    }

    void Close()
    {
        SaveSystem.Instance.IsAutoSaving = true;
        GetTree().Paused = false;
        QueueFree();
    }
}

/*
 * A confirm and cancel panel that starts hidden and is opened with ShowAt. On confirm it plays a
 * sound, hides, and calls DrawingConfirmedOnItem if an item is stored, or DrawingConfirmAll if
 * not. Cancel only hides the panel and clears the stored item.
 */
using Godot;
using System;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class DrawingConfirm : Control
{
    [Export] private TextureButton _confirmButton;
    [Export] private TextureButton _cancelButton;
    public Action DrawingConfirmAll;
    public Action<ShopItem> DrawingConfirmedOnItem;
    private ShopItem _item = null;
	public override void _Ready()
	{
        Visible = false;
        _confirmButton.Pressed += OnConfirmed;
        _cancelButton.Pressed += OnCanceled;
	}

    /// <summary>
    /// Passing null opens the panel in "all" mode, because OnConfirmed chooses the callback by
    /// whether _item is null.
    /// </summary>
    public void ShowAt(ShopItem item)
    {
        Visible = true;
        _item = item;
    }
    private void OnConfirmed()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        Visible = false;
        if (_item != null)
            DrawingConfirmedOnItem?.Invoke(_item);
        else
            DrawingConfirmAll?.Invoke();
    }
    private void OnCanceled()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        Visible = false;
        _item = null;
    }
}

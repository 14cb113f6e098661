/*
 * Displays progress toward a guest task as a "current/max" label. Both numbers are kept in the
 * current save profile's guest task data. Either init method sets the icon, writes the target into
 * the save and persists it, then calls SetLabel to copy the saved current count into the display.
 * The CurLabelCount setter is where the label text and the completion state change together. Each
 * frame the tick shows while the task is completed, and a left press while completed and hovered
 * raises CompletionConfirmed.
 */
using System;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.Effect;

public partial class TaskDialogue : Node2D
{
    [Export] private AnimatedSprite2D _animatedBackground;
    [Export] private Sprite2D _itemIcon;
    [Export] private Label _itemLabel;
    [Export] private Sprite2D _tick;
    [Export] private Sprite2D _tickHover;

    public Action CompletionConfirmed;

    public bool IsCompleted;
    private bool _isHovered;

    private int _curLabelCount;

    private int CurLabelCount
    {
        get => _curLabelCount;
        set
        {
            _curLabelCount = value;
            // Reaching the max counts as complete: with a max of 5, a count of 4 gives "4/5" and
            // hides the background, while 5 gives "5/5" and shows it.
            _itemLabel.Text = CurLabelCount + "/" + SaveSystem.Instance.CurProfile.GuestTaskData.MaxItemCount;
            if (_curLabelCount < SaveSystem.Instance.CurProfile.GuestTaskData.MaxItemCount)
            {
                IsCompleted = false;
                _animatedBackground.Visible = false;
            }
            else
            {
                IsCompleted = true;
                _animatedBackground.Visible = true;
            }
        }
    }

    public void InitJunkRecycle(GameItem taskItem, int itemCount)
    {
        _animatedBackground.Visible = false;
        _animatedBackground.Play();
        IsCompleted = false;
        _itemIcon.Texture =
            (Texture2D)ResourceLoader.Load("res://textures/items/" + taskItem.icon + ".png", null,
                ResourceLoader.CacheMode.Reuse);
        // The max is stored before SetLabel so that the setter compares against the new target.
        SaveSystem.Instance.CurProfile.GuestTaskData.MaxItemCount = itemCount;
        SaveSystem.Instance.SaveCurSave();
        SetLabel();
    }


    public void InitHappyCheck(int happyRequired)
    {
        _animatedBackground.Visible = false;
        _animatedBackground.Play();
        IsCompleted = false;
        _itemIcon.Texture =
            (Texture2D)ResourceLoader.Load("res://textures/ui/player_info/icon_happy.png", null,
                ResourceLoader.CacheMode.Reuse);
        SaveSystem.Instance.CurProfile.GuestTaskData.MaxItemCount = happyRequired;
        SaveSystem.Instance.SaveCurSave();
        SetLabel();
    }

    public override void _Process(double delta)
    {
        if (IsCompleted)
        {
            _tick.Visible = true;
            _tickHover.Visible = _isHovered;
        }
        else
        {
            _tick.Visible = false;
            _tickHover.Visible = false;
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (!IsCompleted) return;
        if (!_isHovered) return;
        if (@event is InputEventMouseButton am)
        {
            if (am.GetButtonIndex() == MouseButton.Left && am.IsPressed())
            {
                CompletionConfirmed?.Invoke();
            }
        }
    }

    public void SetLabel()
    {
        CurLabelCount = SaveSystem.Instance.CurProfile.GuestTaskData.CurItemCount;
    }

    /// <summary>
    /// Steps the shown count up by one every 0.1 seconds until it matches the saved count, so going
    /// from 2 to 5 takes three ticks. A shown count above the saved one snaps down at once through
    /// SetLabel.
    /// </summary>
    public async void UpdateJunkRecycleCount()
    {
        while (CurLabelCount < SaveSystem.Instance.CurProfile.GuestTaskData.CurItemCount)
        {
            await ToSignal(GetTree().CreateTimer(0.1), "timeout");
            CurLabelCount++;
        }

        if (CurLabelCount > SaveSystem.Instance.CurProfile.GuestTaskData.CurItemCount)
            SetLabel();
    }

    private void OnMouseEntered()
    {
        _isHovered = true;
    }

    private void OnMouseExited()
    {
        _isHovered = false;
    }
}

/*
 * Shows one map as a button with a money price. A press on a locked button spends the price and
 * records the item id in the profile's Unlocked. A press on an unlocked button raises ItemClicked.
 * The price label colour and the background brightness follow money changes, the lock state and
 * hovering.
 */
using System;
using System.Collections.Generic;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class WildUnlockItem : Button
{
    private bool IsLocked
    {
        get => _isLocked;
        set
        {
            _isLocked = value;
            _lock.Visible = _isLocked;

            UpdateBackgroundBrightness();
        }
    }
    
    [Export] private TextureRect _background;
    private Control _lock;
    private Label _moneyLabel;
    
    public Action<WildUnlockItem> ItemClicked;
    
    private int _mapItemId;
    private bool _isLocked;
    private bool _isHovered;
    private int _moneyCost;

    public override void _Ready()
    {
        _lock = GetNode<Control>("MoneyLock");
        _moneyLabel = _lock.GetNode<Label>("Label");
        
        // Paired with the Disconnect in _ExitTree so the global signal stops calling this button
        // after it leaves the tree.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.MoneyChanged,
            Callable.From<long, long>(OnMoneyChanged));
    }

    public override void _ExitTree()
    {
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.MoneyChanged,
            Callable.From<long, long>(OnMoneyChanged));
    }

    /// <summary>
    /// _Ready must run first, because it fetches _moneyLabel and _lock.
    /// </summary>
    public void SetInfo(int mapItemId, Texture2D background, bool isLocked, int moneyCost)
    {
        _mapItemId = mapItemId;
        IsLocked = isLocked;
        _moneyCost = moneyCost;
        _moneyLabel.Text = _moneyCost.ToString();
        _background.Texture = background;
        
        SetMoneyLabelColor((SaveSystem.Instance.Money));
    }

    private void OnPressed()
    {
        // A locked press with too little money is ignored; the press that unlocks does not raise
        // ItemClicked, so entering the map takes a second press.
        if (IsLocked && SaveSystem.Instance.Money < _moneyCost)
        {
            return;
        }
        if (IsLocked)
        {
            IsLocked = false;
            SaveSystem.Instance.Money -= _moneyCost;
            if (SaveSystem.Instance.CurProfile.Unlocked == null)
                SaveSystem.Instance.CurProfile.Unlocked = new Dictionary<int, bool>();
            
            SaveSystem.Instance.CurProfile.Unlocked.TryAdd(_mapItemId, true);
        }
        else
            ItemClicked?.Invoke(this);
    }
    
    private void OnMoneyChanged(long oldMoney, long newMoney)
    {
        SetMoneyLabelColor(newMoney);
    }
    
    private void SetMoneyLabelColor(long money)
    {
        // White when money covers the cost, including an exactly equal amount, otherwise red.
        _moneyLabel.AddThemeColorOverride("font_color", money >= _moneyCost ? new Color(1, 1, 1) : new Color(1, 0, 0));
    }
    
    private void OnMouseEntered()
    {
        _isHovered = true;
        UpdateBackgroundBrightness();
    }

    private void OnMouseExited()
    {
        _isHovered = false;
        UpdateBackgroundBrightness();
    }
    
    private void UpdateBackgroundBrightness()
    {
        // Locked and not hovered gives 0.5 × 0.8 = 0.4; unlocked and hovered gives the full 1.0.
        var baseLevel = IsLocked ? 0.5f : 1.0f; // Locked items are dimmed
        var hoverMultiplier = _isHovered ? 1.0f : 0.8f; // Hovered items are brighter
        var brightness = baseLevel * hoverMultiplier;

        _background.SetSelfModulate(new Color(brightness, brightness, brightness, 1));
    }
}

/*
 * Fills a grid with one entry per unlocked decoration, with prices hidden, and reports clicks as
 * item ids. On ready, each unlocked id that falls in the decoration range and resolves through
 * GameData becomes a ShopItem instance. Hovering an entry moves the selection frame and shows its
 * tips, and clicking an entry raises ItemCreated with that item's id.
 */
using System;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class DecorationBagWindow : WindowBase
{
    #region Export Fields - 导出的节点引用

    [Export] private PackedScene _itemPrefab;
    [Export] private Selection _selection;
    [Export] private ItemTips _itemTips;
    [Export] private Control _tabContainers;
    [Export] public Polygon2D ClickArea;

    #endregion

    #region Events

    public Action<int> ItemCreated;

    #endregion

    #region Fields

    private long _totalPrice = 0;

    #endregion

    #region Control Methods

    public override void _Ready()
    {
        base._Ready();
        InitTabs();
    }

    #endregion

    private void InitTabs()
    {
        InitClosetTab();
    }

    private void InitClosetTab()
    {
        foreach (var (id, _) in SaveSystem.Instance.CurProfile.Unlocked)
        {
            // Integer division keeps only ids 6000 to 6999; for example, 6012 gives 6 and is kept,
            // while 5012 gives 5 and is skipped.
            if (id / 1000 != 6) continue;
            if (!GameData.Instance.TryGetGameItem(id, out var item)) continue;

            // FindChild searches descendants by node name, so the grid must be named exactly
            // GridContainer somewhere under the tab container.
            var container = _tabContainers.FindChild("GridContainer");
            var shopItem = _itemPrefab.Instantiate<ShopItem>();
            shopItem.SetData(item);
            shopItem.SetPriceShow(false);
            shopItem.ItemHoverEntered += OnItemHoverEntered;
            shopItem.ItemHoverExited += OnItemHoverExited;
            shopItem.OnClicked += OnDecorationClicked;
            container.AddChild(shopItem);
        }
    }

    private bool OnDecorationClicked(ShopItem item)
    {
        // With no subscriber attached, the click does nothing.
        ItemCreated?.Invoke(item.item.id);
        return true;
    }

    #region Signal Handlers - 信号处理

    private void OnItemHoverEntered(ShopItem item)
    {
        // Uses the width for both axes so the frame is square; the centre is the top-left corner
        // plus half of that, so a 64-wide item at (100,200) gives (132,232).
        var size = new Vector2(item.Size.X, item.Size.X);
        _selection.MoveTo(item.GlobalPosition + size * 0.5f, size);
        _itemTips.ItemHoverEnter(item, false);
    }
    
    
    private void OnItemHoverExited(ShopItem item)
    {
        _itemTips.ItemHoverExit(item);
    }
    
    private void CloseClicked()
    {
        HUD.Instance.Close("decoration_bag_window");
    }
    
    #endregion
}

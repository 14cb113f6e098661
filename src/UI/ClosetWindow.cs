/*
 * Shows a transparent, borderless window that lists a fixed set of decoration items as shop item
 * views. Hovering an item moves the Selection highlight to that item's centre.
 */
using System.Collections.Generic;
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class ClosetWindow : WindowBase
{
    [Export]
    public Selection Selection { get; set; }

    private PackedScene _shopItem;

    /// <summary>
    /// The scene is loaded on first access and then cached in _shopItem.
    /// </summary>
    private PackedScene shopItem
    {
        get
        {
            if (_shopItem == null)
            {
                _shopItem = ResourceLoader.Load<PackedScene>("res://ui/shop_item.tscn", cacheMode: ResourceLoader.CacheMode.Reuse);
            }
            return _shopItem;
        }
    }

    [Export]
    public Control ListRoot { get; set; }

    public override void _Ready()
    {
        base._Ready();
        GD.Print("Closet.Ready");
        Transparent = true;
        SetTransparentBackground(true);
        Borderless = true;
        
        InitCloset();
    }


    private IEnumerable<int> GetAllDecorations()
    {
        return new List<int>()
        {
            101, 102
        };
    }


    private void InitCloset()
    {
        ListRoot.RemoveAllChildren();

        var ids = GetAllDecorations();
        foreach (var id in ids)
        {
            SELVILOR.Core.GameData.Instance.TryGetGameItem(id, out var item);
            var itemUI = shopItem.Instantiate() as ShopItem;
            ListRoot.AddChild(itemUI);
            // Only instances that are a ShopItem get their data and hover handler.
            if (itemUI != null)
            {
                itemUI.SetData(item);
                itemUI.ItemHoverEntered += OnItemHoverEntered;
            }
        }
    }

    private void OnItemHoverEntered(ShopItem item)
    {
        // Centre is position plus half the size, e.g. position (100,40) and size (60,20) give
        // (130,50).
        var pos = item.GlobalPosition + item.Size * 0.5f;
        Selection.MoveTo(pos, item.Size);
    }
}

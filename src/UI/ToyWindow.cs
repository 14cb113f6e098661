/*
 * Shows the toys the player holds in inventory as ShopItem views sorted by rarity, and rebuilds
 * that list whenever the global ConsumableChanged signal fires. Clicking an inventory view runs
 * UseToy, which checks where the player is and their growth phase, then pushes the toy onto the
 * player's queue. On success it charges the price, takes one from inventory, raises ToyPlayedCnt
 * and redraws the heart progress and remaining-plays label. Hover shows item tips and moves the
 * shared selection frame, but only while _curItemView is null. InitToy, OnItemClicked and
 * OnBuyButtonPressed form a shop-style path over every toy item that also enforces a cap of 10
 * plays and a money check before the same push.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class ToyWindow : WindowBase
{
    /// <summary>
    /// Instanced once per listed toy; its root must be a ShopItem, because
    /// Instantiate&lt;ShopItem&gt; casts to that type.
    /// </summary>
    [Export] public PackedScene toyPrefab;
    [Export] public Control toyContainer;

    /// <summary>
    /// One heart per two plays: SetProgress shows entries 0 to progress/2-1, so a count of 10 needs
    /// at least five entries.
    /// </summary>
    [Export] private TextureRect[] _progressTextures;
    [Export] private Label _progressNumber;
    [Export] private RichTextLabel _buyToyLabel;

    /// <summary>
    /// The view being acted on. While it is non-null, hover events leave the selection frame alone.
    /// It is reset to null only after a successful push, so a rejected push keeps it set.
    /// </summary>
    private ShopItem _curItemView;
    [Export]
    public Selection selection;
    [Export]
    public ItemTips itemTips;
    [Export]
    public Polygon2D ClickArea;
    
    public override void _Ready()
    {
        base._Ready();
        _curItemView = null;
        // Must be matched by the Disconnect in _ExitTree, or the global signal would keep calling
        // into a freed window.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ConsumableChanged, Callable.From(OnConsumablesChanged));
        UpdateView();
    }

    public override void _ExitTree()
    {
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.ConsumableChanged, Callable.From(OnConsumablesChanged));
    }

    public void OnCloseClicked()
    {
        CloseSelf();
    }

    private void UpdateView()
    {
        // Clearing first stops views from stacking up on each rebuild; the old views' signal
        // connections go with them.
        toyContainer.RemoveAllChildren();
        var consumableList = GetToyList();
        // OrderBy is stable, so toys with equal rare keep the key order of the Consumables
        // dictionary.
        var consumableListSorted = consumableList.OrderBy(item => item.rare);
        foreach (var item in consumableListSorted)
        {
            var view = toyPrefab.Instantiate<ShopItem>();
            view.SetData(item);
            view.SetPriceShow(false);
            // The indexer cannot miss here, because GetToyList only returns ids taken from these
            // same dictionary keys.
            view.SetCount(SaveSystem.Instance.CurProfile.Consumables[item.id]);
            view.Connect(ShopItem.SignalName.ItemHoverEntered, Callable.From<ShopItem>(OnItemHoverEntered));
            view.Connect(ShopItem.SignalName.ItemHoverExited, Callable.From<ShopItem>(OnItemHoverExited));
            view.Connect(ShopItem.SignalName.ItemClicked, Callable.From<ShopItem>(UseToy));
            toyContainer.AddChild(view);
        }
    }
    
    private void InitToy()
    {
        toyContainer.RemoveAllChildren();
        var lst = GameData.Instance.FilterGameItems(item => item.category == "toy").OrderBy(item => item.rare);
        foreach (var item in lst)
        {
            var view = toyPrefab.Instantiate<ShopItem>();
            view.SetData(item);
            view.SetAffordable(SaveSystem.Instance.Money >= item.PriceWithOff());
            // Items with this unlockDescription that are missing from Unlocked are shown disabled,
            // shaded and without a price.
            if (item.unlockDescription == "赠礼" && !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id)) {
                view.SetDisabled(true);
                view.ShowUnlockShadow(true);
                view.SetPriceShow(false);
            }
            view.Connect(ShopItem.SignalName.ItemHoverEntered, Callable.From<ShopItem>(OnItemHoverEntered));
            view.Connect(ShopItem.SignalName.ItemHoverExited, Callable.From<ShopItem>(OnItemHoverExited));
            view.Connect(ShopItem.SignalName.ItemClicked, Callable.From<ShopItem>(OnItemClicked));
            toyContainer.AddChild(view);
        }
    }

    private void OnItemHoverEntered(ShopItem view)
    { 
        itemTips.ItemHoverEnter(view, false);
        if (_curItemView != null) return;
        // The frame is a square with the view's width as its side. For example, an 80-wide view at
        // (100,200) gives a center of (140,240), which the next line lowers to (140,250).
        var len = new Vector2(view.Size.X, view.Size.X);
        var view_center = view.GlobalPosition + len * 0.5f;
        var center = new Vector2(view_center.X, view_center.Y + 10); 
        selection.MoveTo(center, len);
    }
    private void OnItemHoverExited(ShopItem view)
    {
        itemTips.ItemHoverExit(view);
        if (_curItemView != null) return;
        selection.Close();
    }
    
    
    /// <summary>
    /// The checks run in order: selection, play cap, wild, phase, money. The first two return
    /// silently, and the later ones show a localized tip.
    /// </summary>
    private void OnBuyButtonPressed()
    {
        if (_curItemView == null) return;

        if (Player.Instance.ToyPlayedCnt >= 10) return;

        if (Player.Instance.IsInWild)
        {
            GD.Print("Cannot play toy in wild");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, 
                Tr("CannotPlayToyInWild"));
            return;
        }
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg
            || Player.Instance.CurPhase == Player.PlayerPhase.Adult)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips,
                Tr("CannotPlayToyAdult"));
            return;
        }
        
        var item = _curItemView.item;
        if (SaveSystem.Instance.Money < item.PriceWithOff())
        {
            GD.Print("Not enough money");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, 
                Tr("NotEnoughMoneyTips"));
            return;
        }
        
        // Money and inventory change only when the queue accepts the toy, so a rejected push costs
        // nothing.
        var pushResult = Player.Instance.PushToyQueue(item, true);
        if (pushResult)
        {
            SaveSystem.Instance.Money -= item.PriceWithOff();
            // The inventory count drops only when the id is held, so a toy played without owning
            // it changes only Money.
            if (SaveSystem.Instance.CurProfile.Consumables.ContainsKey(item.id))
            {
                SaveSystem.Instance.AddConsumable(item.id, -1);
            }

            Player.Instance.ToyPlayedCnt++;
            SetProgress(Player.Instance.ToyPlayedCnt);
            SetBuyToyButtonLabel(Player.Instance.ToyPlayedCnt);
            
            // Clearing the selection lets hover move the selection frame again.
            _curItemView = null;
            
            SaveSystem.Instance.SetUsedItems(item.id);
            AchievementSystem.Instance.CheckToyCollect();
        }
        else
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("ActionReachedLimit"));
        }
    }
    
    private void OnItemClicked(ShopItem view)
    {
        _curItemView = view;
        OnBuyButtonPressed();
    }

    private void OnMoneyChanged(long old, long cur)
    {
        foreach (var view in toyContainer.GetChildren())
        {
            var v = view as ShopItem;
            // Expects every child of toyContainer to be a ShopItem. For example, with cur 50, a
            // toy priced 60 after discount is marked unaffordable.
            v.SetAffordable(v.item.PriceWithOff() <= cur);
        }
    }

    private void SetBuyToyButtonLabel(int progress)
    {
        // The remaining plays are 10 - progress. For example, progress 7 gives a green 3, and
        // progress 10 gives a red 0.
        var progressHint = "[color=" + (10 - progress == 0 ? "red" : "green") + "]" + (10 - progress) + "[/color]";
        var defaultText = Tr("LeftTimeToBuyToy");
        // The localized text must contain the {TimeLeft} placeholder for the count to appear.
        _buyToyLabel.Text = defaultText.Replace("{TimeLeft}", progressHint);
    }
    
    private void SetProgress(int progress)
    {
        // A progress of 3 shows "30%" in white; only exactly 10 turns it green.
        _progressNumber.Text = (progress * 10) + "%";
        _progressNumber.AddThemeColorOverride("font_color", progress == 10 ? new Color(0f, 1f, 0f) : new Color(1f, 1f, 1f));
        foreach (var texture in _progressTextures) texture.Visible = false;
        // 模拟心按2次显示一个
        for (int i = 0; (i + 1) * 2 <= progress; i++)
        {
            // For progress 5 the loop runs for i = 0 and 1, so two hearts show and the odd fifth
            // play adds none.
            _progressTextures[i].Visible = true;
        }
    }
    private void OnConsumablesChanged()
    {
        UpdateView();
    }
    
    private List<GameItem> GetToyList()
    {
        // 从玩家的库存中获取玩具列表
        var consumableList = new List<GameItem>();
        // The keys are copied into a list before the loop, which then reads them by index.
        var keys = new List<int>(SaveSystem.Instance.CurProfile.Consumables.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            var item = keys[i];
            var success = GameData.Instance.TryGetGameItem(item, out GameItem gameItem);
            // Ids unknown to GameData, or with a category other than toy, are skipped.
            if (success && gameItem.category == "toy") consumableList.Add(gameItem);
        }
        return consumableList;
    }

    private void UseToy(ShopItem view)
    {
        // This follows the same checks as OnBuyButtonPressed but has no play-cap or money check,
        // while still deducting PriceWithOff on success.
        _curItemView = view;
        // view is assigned on the line above, so this guard only stops a null argument.
        if (_curItemView == null) return;
        if (Player.Instance.IsInWild)
        {
            GD.Print("Cannot play toy in wild");
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, 
                Tr("CannotPlayToyInWild"));
            return;
        }
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg
        || Player.Instance.CurPhase == Player.PlayerPhase.Adult)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips,
                Tr("CannotPlayToyAdult"));
            return;
        }
        var item = _curItemView.item;
        var pushResult = Player.Instance.PushToyQueue(item, true);
        if (pushResult)
        {
            SaveSystem.Instance.Money -= item.PriceWithOff();
            if (SaveSystem.Instance.CurProfile.Consumables.ContainsKey(item.id))
            {
                SaveSystem.Instance.AddConsumable(item.id, -1);
            }
            Player.Instance.ToyPlayedCnt++;
            SetProgress(Player.Instance.ToyPlayedCnt);
            SetBuyToyButtonLabel(Player.Instance.ToyPlayedCnt);
            
            _curItemView = null;
            
            SaveSystem.Instance.SetUsedItems(item.id);
            AchievementSystem.Instance.CheckToyCollect();
        }
    }

}

/*
 * Buys the player's chosen quick food or quick heal item in one action, charging its discounted
 * price from saved money and pushing it onto the player's food or pill queue. The chosen ids are
 * stored on the current save profile, and the getters substitute a fixed default id when none is
 * stored. Changing an id and reloading a save both emit QuickFoodUpdate so listeners can refresh.
 * SaveSystem.Instance must already exist when this node becomes ready, because _Ready subscribes
 * to it.
 */
using System.Diagnostics;
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class QuickFoodSystem : Node
{
    /// <summary>
    /// Assigned in _Ready, so it is null until this node has entered the tree.
    /// </summary>
    public static QuickFoodSystem Instance { get; private set; }

    public override void _Ready()
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        SaveSystem.Instance.Reload += OnReload;
        Instance = this;
        stopwatch.Stop();
        Log.Debug($"[QuickFoodSystem] ready time: {stopwatch.ElapsedMilliseconds} ms");
    }

    public override void _ExitTree()
    {
        // Unsubscribing here also assumes SaveSystem.Instance still exists when this node leaves
        // the tree.
        SaveSystem.Instance.Reload -= OnReload;
        base._ExitTree();
    }

    public override void _Process(double delta)
    {
    }

    public void QuickFood()
    {
        var id = GetQuickFoodId();
        if (id <= 0)
        {
            return;
        }
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg)
        {
            return;
        }
        // The fullness check compares text: the current value is rounded to no decimals, so 99.6
        // becomes "100" and matches a maximum of 100, which blocks the purchase.
        if (Player.Instance.StomachPoint.ToString("0") == Player.Instance.StomachPointMax.ToString())
        {
            return;
        }
        if (GameData.Instance.TryGetGameItem(id, out var data))
        {
            if (SaveSystem.Instance.Money < data.PriceWithOff())
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("NotEnoughMoneyTips"));
                return;
            }
            // Money is only deducted after the queue accepts the item, so a rejected push costs
            // nothing and shows the limit tip.
            var isSuccess = Player.Instance.PushFoodQueue(data);
            if (isSuccess)
            {
                SaveSystem.Instance.Money -= data.PriceWithOff();
                SoundSystem.Instance.PlayRadomSound("ui/UI_Shop_Buy_{0}.wav", 1, 3);
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerBuyFood, data.id);
            }
            else
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("ActionReachedLimit"));
            }
        }
    }

    public void QuickHeal()
    {
        var id = GetQuickHealId();
        if (id <= 0)
        {
            return;
        }
        if (Player.Instance.CurPhase == Player.PlayerPhase.Egg)
        {
            return;
        }
        // Unlike the stomach check, health is compared numerically.
        if (Player.Instance.HealthPoint >= Player.Instance.HealthPointMax)
        {
            return;
        }
        if (GameData.Instance.TryGetGameItem(id, out var data))
        {
            if (SaveSystem.Instance.Money < data.PriceWithOff())
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("NotEnoughMoneyTips"));
                return;
            }
            var isSuccess = Player.Instance.PushPillQueue(data);
            if (isSuccess)
            {
                SaveSystem.Instance.Money -= data.PriceWithOff();
                SoundSystem.Instance.PlayRadomSound("ui/UI_Shop_Buy_{0}.wav", 1, 3);
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerBuyHeal, data.id);
            }
            else
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("ActionReachedLimit"));
            }
        }
    }

    public int GetQuickFoodId()
    {
        var id = SaveSystem.Instance.CurProfile.QuickFoodId;
        // A stored 0 means no choice was made. Negative ids pass through unchanged, and QuickFood
        // then returns early.
        if (id == 0)
        {
            return 108;
        }
        return id;
    }

    public int GetQuickHealId()
    {
        var id = SaveSystem.Instance.CurProfile.QuickHealId;
        if (id == 0)
        {
            return 201;
        }
        return id;
    }

    public void SetQuickFoodId(int id)
    {
        SaveSystem.Instance.CurProfile.QuickFoodId = id;
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.QuickFoodUpdate);
    }

    public void SetQuickHealId(int id)
    {
        SaveSystem.Instance.CurProfile.QuickHealId = id;
        // This emits the same update signal as the food setter.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.QuickFoodUpdate);
    }

    /// <summary>
    /// Both parameters are unused. A reload may replace CurProfile, so listeners re-read the ids.
    /// </summary>
    private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
    {
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.QuickFoodUpdate);
    }
}

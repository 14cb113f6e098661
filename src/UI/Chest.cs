/*
 * Implements a clickable chest that opens only when its CanOpen delegate returns true and the left
 * mouse button is held while the pointer is over it. Open starts the "open" Spine animation and
 * sound, records the time and fires PreOpen. About 0.28 seconds later, _Process picks an item,
 * either ForcedItemId or a weighted random category, and passes it to ItemSpawned. When the
 * animation completes, PostOpen fires, the node queues itself for deletion and the global
 * ChestOpened signal is emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class Chest : NormalBaseButton
{
    [Export] private Texture2D[] _chestTextures;

    private SpineSprite _chestSprite;
    private Sprite2D _hoverSprite;
    private AudioStreamPlayer _openSound;
    private AudioStreamPlayer _hoverSound;

    public System.Action<Chest> PreOpen;
    public System.Action<Chest> PostOpen;
    public System.Action<GameItem, Vector2> ItemSpawned;
    public System.Func<bool> CanOpen;

    public int ForcedItemId;

    private int _rarity;

    /// <summary>
    /// Rarity is 1-based and the setter touches both sprites, so set it only after _Ready; for
    /// example, 3 selects skin "baoxiang_3" and _chestTextures[2].
    /// </summary>
    public int Rarity
    {
        get => _rarity;
        set
        {
            _rarity = value;
            _chestSprite.SetSkinByName($"baoxiang_{_rarity}");
            _hoverSprite.Texture = _chestTextures[_rarity - 1];
        }
    }

    private readonly float[] _decorationRarityProb = { 0.02f, 0.03f, 0.04f, 0.05f, 0.06f };
    private readonly float[] _bigsCoinBagRarityProb = { 0.28f, 0.27f, 0.26f, 0.25f, 0.24f };

    private double _openTime;
    private bool _isItemSpawned;
    private bool _isMouseHovering;
    private bool _isOpened;

    public override void _Ready()
    {
        base._Ready();

        _chestSprite = GetNode<SpineSprite>("ChestSprite");
        _hoverSprite = GetNode<Sprite2D>("HoverSprite");
        _openSound = GetNode<AudioStreamPlayer>("OpenSfx");
        _hoverSound = GetNode<AudioStreamPlayer>("HoverSfx");

        _chestSprite.AnimationCompleted += OnPostOpened;
        MouseEntered += OnMouseEnter;
        MouseExited += OnMouseExit;
        _isOpened = false;
    }

    /// <summary>
    /// The three ignored arguments only match the Spine AnimationCompleted signature; PostOpen runs
    /// before QueueFree, while the node still exists.
    /// </summary>
    private void OnPostOpened(GodotObject _, GodotObject __, GodotObject ___)
    {
        PostOpen?.Invoke(this);

        QueueFree();
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ChestOpened);
    }

    public override void _Process(double delta)
    {
        // Wall-clock delay since Open; the flag is set first so the item is chosen only once, even
        // if ItemSpawned is null.
        if (_isOpened && !_isItemSpawned && Time.GetUnixTimeFromSystem() - _openTime >= 0.28f)
        {
            _isItemSpawned = true;
            if (ItemSpawned != null)
            {
                // -1 means random selection; any other value spawns that exact item.
                if (ForcedItemId == -1)
                {
                    // 今日幸运 每级增加 0.01%
                    var drawingProb = _decorationRarityProb[this.Rarity - 1] + Player.Instance.Fortune * 0.0001f;
                    
                    var noteProb = 0.1f;
                    var toyProb = 0.04f;
                    // Coin bags take the remaining weight; at rarity 1 with zero Fortune this
                    // gives drawing 0.02, coin bag 0.84, toy 0.04, note 0.1.
                    var coinBagProb = 1 - drawingProb - noteProb - toyProb;
                    // The weight order fixes the index mapping used by the switch below.
                    var index = MathUtils.RandomIndexViaWeight(new[] { drawingProb, coinBagProb, toyProb, noteProb });
                    string category = index switch
                    {
                        0 => "drawing",
                        1 => "coin_bag",
                        2 => "toy",
                        3 => "note",
                    };
                    Log.Debug($"[Chest] Open chest item is category: {category}, rarity: {this.Rarity}, drawingProb is: {drawingProb} coinBagProb: {coinBagProb}");
                    // Drawings allow any rarity up to the chest's and, like notes, exclude items
                    // already unlocked in the current profile; coin bags must match the rarity
                    // exactly.
                    var items = category switch
                    {
                        "drawing" => GameData.Instance.FilterGameItems((item) =>
                            item.category == "drawing" && item.rare <= this.Rarity &&
                            !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id)),
                        "coin_bag" => GameData.Instance.FilterGameItems((item) => item.category == "coin_bag" && item.rare == this.Rarity),
                        "toy" => GameData.Instance.FilterGameItems((item) => item.category == "toy"),
                        "note" => GameData.Instance.FilterGameItems((item) =>
                            item.category == "note" && !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id)),
                    };
                    var count = items.Count();
                    Log.Debug($"[Chest] Random List length is {count}");
                    GameItem randItem;
                    // Once a category has nothing left to give, the chest falls back to the first
                    // coin bag of its own rarity.
                    if (count == 0)
                    {
                        Log.Debug("[Chest] no more item in category: " + category + ", convert to coin bag");
                        randItem = GameData.Instance.FilterGameItems((item) => { return item.category == "coin_bag" && item.rare == this.Rarity; }).First();
                    }
                    else
                    {
                        var randomIndex = Random.Shared.Next(0, count);
                        randItem = items.ElementAt(randomIndex);
                        Log.Debug($"[Chest] Result randomIndex:{randomIndex} randItem: {randItem.id}");
                    }

                    ItemSpawned(randItem, GetNode<Control>("ItemPivot").GlobalPosition);
                }
                else
                {
                    GameItem curItem;
                    if (!GameData.Instance.TryGetGameItem(ForcedItemId, out curItem))
                    {
                        GD.PushError($"forced item id {ForcedItemId} is not found");
                        // Returning here also skips the open check below for this frame, but the
                        // chest is already opened.
                        return;
                    }

                    ItemSpawned(curItem, GetNode<Control>("ItemPivot").GlobalPosition);
                }
            }
        }

        // A missing CanOpen delegate counts as false, so the chest never opens without one; the
        // button state is polled, so holding the button also triggers it.
        if (CheckCanOpen() && !_isOpened && _isMouseHovering && Input.IsMouseButtonPressed(MouseButton.Left))
        {
            Open();
        }
    }

    private void Open()
    {
        GD.Print("Chest.Open");
        _isOpened = true;

        SaveSystem.Instance.AddClothesUnlockNum(7, 1);
        GD.Print("Chest.Open before PreOpen");
        this.PreOpen?.Invoke(this);

        _chestSprite.SetAnimation("open", false);
        _hoverSprite.Visible = false;
        _openSound.Play();
        // Resetting the time and flag arms the delayed item spawn in _Process.
        _openTime = Time.GetUnixTimeFromSystem();
        _isItemSpawned = false;
        AchievementSystem.Instance.StatOpenChest();
    }

    private bool CheckCanOpen()
    {
        return CanOpen?.Invoke() ?? false;
    }

    private void OnMouseEnter()
    {
        // Once opened, hovering no longer shows the highlight or plays the sound.
        if (this._isOpened)
            return;
        _isMouseHovering = true;
        _hoverSprite.Visible = true;
        _hoverSound.Play();
    }

    private void OnMouseExit()
    {
        _isMouseHovering = false;
        _hoverSprite.Visible = false;
    }
}

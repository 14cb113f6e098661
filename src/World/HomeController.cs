/*
 * Runs the home scene. On ready it collects the background roots and uses the first as the active
 * one. It records that root's position as the living-room position, then shows default and saved
 * furniture by toggling the visibility of named child nodes. Each HomeDecorationChanged global
 * signal edits the current profile's DecorationDataList and calls SetNewFurniture, which shows the
 * matching node, hides its siblings, spawns a dust effect and emits PlayerFaceToFurniture.
 * ShiftRoom tweens the active background toward a room pivot and starts a timer that _Process
 * polls to fire PostRoomShifted once. The static helpers convert between grid cells and pixel
 * positions.
 */
using System;
using System.Collections.Generic;
using Godot;
using SELVILOR.World;
using SELVILOR.Misc;
using System.Threading.Tasks;
using static SELVILOR.Core.World;
using static SELVILOR.Core.Player;
using SELVILOR.Core;
using SELVILOR.Effect;

namespace SELVILOR.World;

public partial class HomeController : Node2D
{
    /// <summary>
    /// Called once with the room and player state given to the latest ShiftRoom after that shift's
    /// total time passes, then set to null, so each shift needs a new subscription.
    /// </summary>
    public Action<HomeState, PlayerState> PostRoomShifted;

    /// <summary>
    /// Filled with every descendant Node2D whose name matches BackgroundRoot*; only the first one
    /// is ever made current.
    /// </summary>
    private List<Node2D> _backgroundRoots;
    [Export] private Marker2D _bedroomPivot = null;
    [Export] private Marker2D _bathroomPivot = null;
    [Export] private Marker2D _guestRoomPivot = null;
    [Export] private Marker2D _originMarker = null;
    private Node2D _curBgRoot;
    /// <summary>
    /// Position of the current background root at ready time; every ShiftRoom target is an offset
    /// from it.
    /// </summary>
    private Vector2 _livingRoomPosition;
    private List<Node2D> _layerParents;
    private bool _isShifting;
    private double _shiftDuration;
    /// <summary>
    /// Wall-clock seconds from Time.GetUnixTimeFromSystem, not accumulated frame time.
    /// </summary>
    private double _shiftStartTime;
    private double _postShiftDuration;
    /// <summary>
    /// Room from the latest ShiftRoom; SetNewFurniture also compares against it to decide whether
    /// the dust effect waits.
    /// </summary>
    private HomeState _callbackHomeState;
    private PlayerState _callbackPlayerState;
    /// <summary>
    /// Pixels of horizontal overshoot in ShiftRoom, also reused as the x dust offset for rightfloor
    /// furniture.
    /// </summary>
    const float BackOffset = 50f;
    [Export] private PackedScene _decorationItemPrefab;
    private List<Node2D> _decorationItems;

    public override void _Ready()
    {
        _backgroundRoots = new List<Node2D>();
        foreach (var node in FindChildren("BackgroundRoot*", "", true, true))
        {
            if (node is not Node2D bgRoot)
            {
                continue;
            }

            _backgroundRoots.Add(bgRoot);
        }
        // Reads index 0 unchecked, so the scene must contain at least one BackgroundRoot node.
        _curBgRoot = _backgroundRoots[0];

        // Layer parents and decoration both read _curBgRoot, so it has to be assigned first.
        SetLayerParents();

        _livingRoomPosition = _curBgRoot.Position;

        InitHomeDecoration();

        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.HomeDecorationChanged, Callable.From<int, bool>(OnHomeDecorationChanged));
    }

    private void OnTreeExiting()
    {
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.HomeDecorationChanged, Callable.From<int, bool>(OnHomeDecorationChanged));
    }

    private void OnHomeDecorationChanged(int furnitureIndex, bool isFirstTime)
    {
        Log.Debug($"[HomeController] OnHomeDecorationChanged start furnitureIndex: {furnitureIndex}, isFirstTime: {isFirstTime}");

        // Saved furniture indices are zero-based; the game item id is the index plus 6001, the
        // same offset used by SetNewFurniture and InitHomeDecoration.
        if (!GameData.Instance.TryGetGameItem(furnitureIndex + 6001, out GameItem furnitureGameItem))
        {
            GD.PushError($"furniture index {furnitureIndex} does not exist");
            return;
        }

        var isRemoving = false;
        var sameTypeFurindex = -1;
        Log.Debug("[HomeController] OnHomeDecorationChanged unlockDescription: " + furnitureGameItem.unlockDescription);
        // Stops at the first saved entry with the same index, which toggles it off, or with the
        // same furniture type, which replaces it. Entries whose item lookup fails are skipped.
        foreach (var decorationItemData in SaveSystem.Instance.CurProfile.DecorationDataList)
        {
            Log.Debug($"[HomeController] OnHomeDecorationChanged index: {decorationItemData.Index}");
            if (decorationItemData.Index == furnitureIndex)
            {
                isRemoving = true;
                sameTypeFurindex = SaveSystem.Instance.CurProfile.DecorationDataList.IndexOf(decorationItemData);
                Log.Debug($"[HomeController] OnHomeDecorationChanged index: {decorationItemData.Index} isRemoving idx: {sameTypeFurindex}");
                break;
            }
            if (!GameData.Instance.TryGetGameItem(decorationItemData.Index + 6001, out GameItem existInSaveGameItem))
            {
                Log.Debug($"[HomeController] OnHomeDecorationChanged save has furniture index {decorationItemData.Index} does not exist in excel");
                continue;
            }
            if (existInSaveGameItem.GetFurnitureType() == furnitureGameItem.GetFurnitureType())
            {
                sameTypeFurindex = SaveSystem.Instance.CurProfile.DecorationDataList.IndexOf(decorationItemData);
                Log.Debug($"[HomeController] OnHomeDecorationChanged index: {decorationItemData.Index} found same type furniture idx: {sameTypeFurindex}");
                break;
            }
        }

        // Example: saved list [12, 30] and a request for 30 removes position 1 and hides it. A
        // request for 15 that shares 12's type removes position 0 and appends 15, giving [30, 15].
        if (isRemoving)
        {
            SaveSystem.Instance.CurProfile.DecorationDataList.RemoveAt(sameTypeFurindex);
            // With isShowed false, a bed or background item stays visible inside SetNewFurniture,
            // so only other furniture is actually hidden.
            SetNewFurniture(furnitureIndex, false);
            Log.Debug($"[HomeController] OnHomeDecorationChanged do removing");
        }
        else if (sameTypeFurindex != -1)
        {
            SaveSystem.Instance.CurProfile.DecorationDataList.RemoveAt(sameTypeFurindex);
            SaveSystem.Instance.CurProfile.DecorationDataList.Add(new()
            {
                Index = furnitureIndex
            });
            if (isFirstTime)
            {
                // Only fired when the change is marked first-time, always with a zero vector.
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.NewDecorationSettled, furnitureIndex, new Vector2(0, 0));
            }
            SetNewFurniture(furnitureIndex, true);
        }
        else if (furnitureGameItem.unlockDescription == "默认")
        {
            Log.Debug("[HomeController] OnHomeDecorationChanged idx is -1 and unlockDescription is 默认");
            SaveSystem.Instance.CurProfile.DecorationDataList.Add(new()
            {
                Index = furnitureIndex
            });
            if (isFirstTime)
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.NewDecorationSettled, furnitureIndex, new Vector2(0, 0));
            }
            SetNewFurniture(furnitureIndex, true);
        }
        else
        {
            Log.Debug("[HomeController] OnHomeDecorationChanged idx is -1");
            SaveSystem.Instance.CurProfile.DecorationDataList.Add(new()
            {
                Index = furnitureIndex
            });
            if (isFirstTime)
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.NewDecorationSettled, furnitureIndex, new Vector2(0, 0));
            }
            SetNewFurniture(furnitureIndex, true);
        }
    }

    public override void _Process(double delta)
    {
        if (!_isShifting)
        {
            return;
        }

        // Waits for the overshoot and settle phases combined, measured against the system clock
        // set in ShiftRoom.
        if (Time.GetUnixTimeFromSystem() - _shiftStartTime < _shiftDuration + _postShiftDuration)
        {
            return;
        }

        _isShifting = false;
        // Cleared right after invoking so a later shift cannot re-fire an old handler.
        PostRoomShifted.Invoke(_callbackHomeState, _callbackPlayerState);
        PostRoomShifted = null;
    }

    // 刚开始设置界面的装饰
    public void InitHomeDecoration()
    {
        // 清空背景装饰等
        foreach (var node in _curBgRoot.FindChildren("*", "Sprite2D", true, true))
        {
            if (node is not Sprite2D sprite)
            {
                continue;
            }

            // Sprites under a GuestRoom or AutoCleanMachine ancestor keep their current
            // visibility.
            if (sprite.FindParent("GuestRoom") != null)
            {
                continue;
            }

            if (sprite.FindParent("AutoCleanMachine") != null)
            {
                continue;
            }

            // Every other sprite is hidden except the four window and split-line sprites, giving a
            // bare room before furniture is applied.
            sprite.Visible = sprite.Name.ToString() switch
            {
                "BlackSplitLine" or "WindowFrame" or "WindowView" or "WindowGlare" => true,
                _ => false
            };
        }

        // 初始化地板装饰
        var defaultSets = GameData.Instance.FilterGameItems(item => item.IsFurniture() && (item.subCategory == "background" || item.furnitureSpriteName.Contains("toilet") || item.furnitureSpriteName.Contains("bed")) && item.unlockDescription == "默认");
        // Defaults are applied first and saved entries afterward, so a saved item hides the
        // default sibling under the same parent node.
        foreach (var item in defaultSets)
        {
            GD.Print("HomeController::InitHomeDecoration, default furniture is " + item.name);
            SetNewFurniture(item.id - 6001, true);
        }

        // 设置已解锁的家装
        foreach (var decorationData in SaveSystem.Instance.CurProfile.DecorationDataList)
        {
            SetNewFurniture(decorationData.Index, true);
        }
    }

    private void SetNewFurniture(int furnitureIndex, bool isShowed)
    {
        Log.Debug($"[HomeController] SetNewFurniture furnitureIndex: {furnitureIndex}, isShowed: {isShowed}");
        int downIndex = furnitureIndex + 6001;
        if (!GameData.Instance.TryGetGameItem(downIndex, out GameItem furnitureItem))
        {
            GD.PushError($"furniture index {furnitureIndex} does not exist");
            return;
        }
        string furnitureType = furnitureItem.GetFurnitureType();

        Log.Debug($"[HomeController] SetNewFurniture furnitureType: {furnitureType}");

        // A leftceiling item also toggles its sibling set under Roof, then still goes through the
        // general path below.
        if (furnitureType == "leftceiling")
        {
            var ceilingRoot = _curBgRoot.GetNode<Node2D>("Roof/" + furnitureType.CapitalizeFirstLetter());
            if (ceilingRoot is null)
            {
                GD.PushError("path Roof/" + furnitureType.CapitalizeFirstLetter() + " is not found");
                return;
            }

            foreach (var furnitureRoot in ceilingRoot.IterateChildren<Node2D>())
            {
                if (furnitureRoot.Name.ToString() == furnitureItem.furnitureSpriteName.CapitalizeWithNoSpaces())
                {
                    furnitureRoot.Visible = true;
                }
                else
                    furnitureRoot.Visible = false;
            }
        }

        // Built from the item's subCategory and furniture type, each passed through
        // CapitalizeFirstLetter, relative to the current background root.
        var rootPath = furnitureItem.subCategory.CapitalizeFirstLetter() + "/" + furnitureType.CapitalizeFirstLetter();

        Log.Debug($"[HomeController] SetNewFurniture rootPath: {rootPath}");
        var furnitureRootParent = _curBgRoot.GetNode<Node2D>(rootPath);
        if (furnitureRootParent is null)
        {
            GD.PushError("path " + rootPath + " is not found");
            return;
        }

        // Background pieces map by side: left types belong to the bedroom and right types to the
        // bathroom.
        var targetRoom = furnitureItem.subCategory switch
        {
            "livingroom" => HomeState.LivingRoom,
            "bedroom" => HomeState.Bedroom,
            "bathroom" => HomeState.Bathroom,
            "background" => furnitureType switch
            {
                "leftceiling" => HomeState.Bedroom,
                "rightceiling" => HomeState.Bathroom,
                "leftwall" => HomeState.Bedroom,
                "rightwall" => HomeState.Bathroom,
                "leftfloor" => HomeState.Bedroom,
                "rightfloor" => HomeState.Bathroom,
            },
            _ => HomeState.LivingRoom,
        };
        var sameRoom = _callbackHomeState == targetRoom;
        // When the item belongs to a room other than the latest shift target, the dust waits 0.35
        // s.
        var delay = sameRoom ? 0 : 0.35f;
        // Only background pieces get an offset; left pieces move 320 px left, and floors also rise
        // 100 px.
        var playAppearanceDustOffset = furnitureItem.subCategory switch
        {
            "background" => furnitureType switch
            {
                "leftceiling" => new Vector2(-320, 0),
                "leftwall" => new Vector2(-320, 0),
                "leftfloor" => new Vector2(-320, -100),
                "rightfloor" => new Vector2(BackOffset, -100),
                _ => Vector2.Zero,
            },
            _ => Vector2.Zero,
        };
        Node2D newAppearance = null;
        Log.Debug($"[HomeController] SetNewFurniture targetRoom: {targetRoom} sameRoom: {sameRoom}");
        var newFurnitureName = furnitureItem.furnitureSpriteName.CapitalizeWithNoSpaces();
        // Each child is either the match, which is shown, or hidden; Toilet nodes are handled
        // separately and never hidden here.
        foreach (var furnitureRoot in furnitureRootParent.IterateChildren<Node2D>())
        {
            Log.Debug($"[HomeController] SetNewFurniture iterate furnitureRoot name:{furnitureRoot.Name} furnitureSpriteName:{newFurnitureName}");
            // A Toilet node is not matched by name: it always receives the new sprite name, and
            // gets the effect whenever isShowed is true.
            if (furnitureRoot is Toilet toilet)
            {
                if (isShowed)
                {
                    PlayNewFurnitureEffect(furnitureRoot, Vector2.Zero, delay);
                    newAppearance = toilet;
                }
                toilet.SetNewToilet(furnitureItem.furnitureSpriteName);
            }
            else if (furnitureRoot.Name.ToString() == furnitureItem.furnitureSpriteName.CapitalizeWithNoSpaces() && (isShowed || furnitureItem.furnitureSpriteName.Contains("bed") || furnitureItem.subCategory == "background"))
            {
                Log.Debug($"[HomeController] SetNewFurniture iterate furnitureRoot found");
                if (isShowed)
                {
                    PlayNewFurnitureEffect(furnitureRoot, playAppearanceDustOffset, delay);
                    newAppearance = furnitureRoot;
                }

                // Reached with isShowed false only for bed or background items, so these stay
                // visible when removed.
                furnitureRoot.Visible = true;
            }
            else
            {
                Log.Debug($"[HomeController] SetNewFurniture iterate furnitureRoot name:{furnitureRoot.Name} setVisible false");
                furnitureRoot.Visible = false;
            }
        }

        // Set only when isShowed is true and a node matched; with several matches, the last
        // visited one is sent.
        if (newAppearance != null)
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerFaceToFurniture, newAppearance);
    }

    /// <summary>
    /// async void, so callers return immediately and the delay does not hold up SetNewFurniture.
    /// </summary>
    private async void PlayNewFurnitureEffect(Node2D node, Vector2 offset, float delay = 0)
    {
        if (delay > 0)
        {
            await Task.Delay((int)(delay * 1000));
        }
        // The dust is added as a child of this controller rather than the furniture, then placed
        // at the furniture's global position plus the offset.
        var dust = GD.Load<PackedScene>("res://effects/dust_cloud/dust_cloud.tscn").Instantiate<DustCloud>();
        AddChild(dust);
        dust.GlobalPosition = node.GlobalPosition + offset;
        dust.Play();
    }

    public void ShiftRoom(HomeState homeState, PlayerState playerState, double shiftDuration, double postShiftDuration, bool isLeft)
    {
        _shiftDuration = shiftDuration;
        _postShiftDuration = postShiftDuration;

        var tween = CreateTween();
        var backOffset = Vector2.Zero;
        // Living room has no pivot, so its offset stays zero and the target is the recorded
        // living-room position.
        if (homeState == HomeState.Bathroom)
            backOffset = -_bathroomPivot.Position;
        else if (homeState == HomeState.Bedroom)
        {
            backOffset = -_bedroomPivot.Position;
        }
        else if (homeState == HomeState.GuestRoom)
        {
            backOffset = -_guestRoomPivot.Position;
        }

        // Example: bedroom pivot at (400, 0), living room at (0, 0), isLeft true: the first phase
        // moves to (-450, 0) with quadratic ease-in, and the second settles at (-400, 0).
        tween.TweenProperty(_curBgRoot, "position", _livingRoomPosition + backOffset + new Vector2(BackOffset * (isLeft ? -1 : 1), 0), _shiftDuration).SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
        tween.TweenProperty(_curBgRoot, "position", _livingRoomPosition + backOffset, _postShiftDuration);
        tween.TweenCallback(Callable.From(() =>
        {
            Log.Debug("[HomeController] ShiftRoom finished");
        }));

        // Timer state is set after the tween is queued; _Process compares against these values
        // each frame.
        _isShifting = true;
        _shiftStartTime = Time.GetUnixTimeFromSystem();
        _callbackHomeState = homeState;
        _callbackPlayerState = playerState;
    }


    /// <summary>
    /// One grid cell is 64 × 0.47 = 30.08 px, with grid Y pointing up. Example: origin (0, 0), cell
    /// (2, 1), size 2×2 gives x = (2 + 1) × 30.08 = 90.24 and y = (−1 + 1) × 30.08 = 0.
    /// </summary>
    public static Vector2 GetDecorationPosition(Vector2 originPsn, Vector2I gridPosition, int width, int height)
    {
        var diamondWidth = 64 * 0.47f;
        var diamondHeight = 64 * 0.47f;
        var x = originPsn.X + (gridPosition.X + (float)width / 2) * diamondWidth;
        var y = originPsn.Y + (-gridPosition.Y + (float)height / 2) * diamondHeight;
        return new Vector2(x, y);
    }

    /// <summary>
    /// Rounds to the nearest cell without removing the half-size offset that GetDecorationPosition
    /// adds, so (90.24, 0) maps back to (3, 0), not (2, 1).
    /// </summary>
    public static Vector2I GetDecorationGridPosition(Vector2 originPsn, Vector2 position)
    {
        var diamondWidth = 64 * 0.47f;
        var deltaXY = (position - originPsn) / diamondWidth;
        return new Vector2I(Mathf.RoundToInt(deltaXY.X), -Mathf.RoundToInt(deltaXY.Y));
    }

    /// <summary>
    /// Collects direct children of the current root whose names contain Layer; the list is reused
    /// and cleared on later calls, and non-Node2D matches are reported and skipped.
    /// </summary>
    private void SetLayerParents()
    {
        if (_layerParents != null)
            _layerParents.Clear();
        else
            _layerParents = new List<Node2D>();
        foreach (var child in _curBgRoot.GetChildren())
        {
            if (child.Name.ToString().Contains("Layer"))
            {
                if (child is not Node2D node)
                {
                    GD.PushError($"child named {child.Name} is not node2d");
                    continue;
                }

                _layerParents.Add(node);
            }
        }
    }
}

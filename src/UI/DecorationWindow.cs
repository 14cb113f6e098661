/*
 * Lets the player rearrange home decorations in an edit window while the world is paused. On ready
 * it builds one item for each saved decoration record and places it under a layer parent chosen
 * from its index. When the window leaves the tree, the world resumes and the home is rebuilt.
 * Clicking an item selects it and shows the delete button; clicking it again picks it up, and
 * _Process then moves it with the mouse, snaps its shape to the grid and tints anything it
 * overlaps. A further click drops it only if it overlaps nothing and lies in bounds, then writes
 * its grid cell back to the save.
 */
using System;
using System.Collections.Generic;
using Godot;
using SELVILOR.Core;
using SELVILOR.World;

namespace SELVILOR.UI
{
    public partial class DecorationWindow : WindowBase
    {
        [Export]
        private TextureButton _closeButton;
        [Export]
        private TextureButton _createButton;
        [Export]
        private TextureButton _deleteButton;
        [Export]
        private PackedScene _decorationItemPrefab;
        [Export]
        private PackedScene _dustCloudScene;
        /// <summary>
        /// Created on the first successful drop and reused for every later drop.
        /// </summary>
        private Effect.DustCloud _dustCloud;
        [Export]
        private Node2D _bgRoot;
        /// <summary>
        /// Indexed by layer order minus one, so layer order 1 maps to element 0.
        /// </summary>
        [Export]
        private Node2D[] _layerParents;
        [Export]
        private Marker2D _originMarker;
        [Export]
        private Sprite2D _gridBgd;
        /// <summary>
        /// _fixedDecorations, _fixedShapes and _fixedGridBorders are read as parallel arrays: the
        /// same index j names one background decoration's sprite, collision shape and outline.
        /// </summary>
        [Export]
        private Sprite2D[] _fixedDecorations;
        [Export]
        private CollisionShape2D[] _fixedShapes;
        [Export]
        private NinePatchRect[] _fixedGridBorders;
        [Export]
        private Control _guideArrow;

        /// <summary>
        /// Kept in the same order as the profile's DecorationDataList, because save updates and
        /// deletes find a record by an item's position in this list.
        /// </summary>
        private List<DecorationItem> _decorationItems;
        /// <summary>
        /// The selected item, which is also the one being moved while _isDragging is true.
        /// </summary>
        private DecorationItem _hoveredItem;
        private bool _isDragging;
        /// <summary>
        /// Result of the latest overlap scan in _Process, read by the drop click to decide whether
        /// the drop is allowed.
        /// </summary>
        private bool _isIntersecting;
        /// <summary>
        /// True from the moment a new item is created until its first successful drop, which then
        /// appends a save record instead of updating an existing one.
        /// </summary>
        private bool _isCreating;

        /// <summary>
        /// Tint applied to the dragged item and to whatever it overlaps.
        /// </summary>
        private readonly static Color AlertColor = new Color(1, 0.54901963f, 0.48235294f, 1);

        public override void _Ready()
        {
            base._Ready();
            _closeButton.Pressed += OnCloseClicked;
            _createButton.Pressed += OnCreateClicked;
            _deleteButton.Pressed += OnDeleteClicked;

            // Always, so the window keeps getting frames and input while the world below it is
            // paused.
            ProcessMode = ProcessModeEnum.Always;
            Main main = GetTree().Root.GetNode<Main>(nameof(Main));
            Core.World world = main.World;
            world.Pause(true);
            // Resumes the world and redraws the home from the saved layout whenever the window
            // leaves the tree, however it gets closed.
            TreeExiting += () =>
            {
                world.Pause(false);
                world.GetNode<HomeController>("FrameMask/HomeRoot").InitHomeDecoration();
            };

            //Instantiate decoration items from save file
            _decorationItems = new List<DecorationItem>();
            foreach (var dec in SaveSystem.Instance.CurProfile.DecorationDataList)
            {
                var decItem = _decorationItemPrefab.Instantiate() as DecorationItem;
                if (decItem == null)
                {
                    GD.PushError("decoration prefab can not be instantiated as Decoration Item");
                    return;
                }
                // The decoration index modulo 10 looks up a layer order. For example, index 23
                // reads DecorationOrderInLayer[3], and an order of 2 puts the item under
                // _layerParents[1].
                _layerParents[SaveSystem.Instance.DecorationOrderInLayer[dec.Index % 10] - 1].AddChild(decItem);

                decItem.Init(dec.Index, true);
                // Turns the saved grid cell into a position relative to the origin marker, using
                // the width and height that Init has just set.
                decItem.Position = HomeController.GetDecorationPosition(_originMarker.Position, dec.Position, decItem.Width, decItem.Height);
                decItem.ItemClicked += OnItemClicked;
                _decorationItems.Add(decItem);
            }

            // When the profile's step is 9, the guide arrow is centred horizontally on the first
            // item and raised by half of that item's scaled sprite height.
            if (SaveSystem.Instance.CurProfile.step == 9)
            {
                _guideArrow.GlobalPosition = _decorationItems[0].GlobalPosition + new Vector2(-_guideArrow.Size.X/2, -_decorationItems[0].Sprite.GetRect().Size.Y * 0.47f/2);
                _guideArrow.Visible = true;

            }
            else _guideArrow.Visible = false;
            // The window opens with nothing selected or dragged and with the grid and delete
            // button hidden.
            _isDragging = false;
            _gridBgd.Visible = false;
            _deleteButton.Visible = false;

            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.EnterHomeEditMode);

            SoundSystem.Instance.PlaySound("ui/UI_Shop_Show.wav");
        }

        public override void _ExitTree()
        {
        }

        public override void _Process(double delta)
        {
            // The item follows the mouse freely, while its collision shape shows the snapped grid
            // cell; a successful drop later moves the item onto that shape.
            if (_isDragging)
            {
                //Update hovered item and shape position
                _hoveredItem.GlobalPosition = GetMousePosition();
                // Half the grid background size is taken off the mouse's local position before
                // converting to a cell. The save code uses the same offset, so the shown cell and
                // the stored cell agree.
                var grid = HomeController.GetDecorationGridPosition(_originMarker.Position, _bgRoot.ToLocal(GetMousePosition()) - _hoveredItem.GridBg.Size / 2);
                var snappedPosition = HomeController.GetDecorationPosition(_originMarker.Position, grid, _hoveredItem.Width, _hoveredItem.Height);
                // The shape's position lives in the item's local space, so the snapped point goes
                // from background space to global space and then into item space.
                _hoveredItem.Shape.Position = _hoveredItem.ToLocal(_bgRoot.ToGlobal(snappedPosition));

                // Reset every frame; any overlap found below sets it again.
                _isIntersecting = false;
                //Check collsion between decoration items
                foreach (var decItem in _decorationItems)
                {
                    if (decItem == _hoveredItem) continue; //skip the hovered item

                    // Items on another layer never count as overlapping, so for them this branch
                    // only clears old highlights.
                    if (IsIntersecting(decItem, _hoveredItem))
                    {
                        _isIntersecting = true;
                        _hoveredItem.Sprite.SetSelfModulate(AlertColor);
                        decItem.GridBg.Visible = true;
                        decItem.Sprite.SetSelfModulate(AlertColor);
                    }
                    else
                    {
                        // Items that are clear are untinted every frame, so a highlight lasts only
                        // while the overlap does.
                        decItem.GridBg.Visible = false;
                        decItem.Sprite.SetSelfModulate(new Color(1, 1, 1, 1));
                    }
                }
                //Check collsion between decoration item and background decorations
                for (int j = 0; j < _fixedShapes.Length; j++)
                {
                    var fin = _fixedShapes[j];
                    // Only items whose layer order is 5 can hit background shapes; any other item
                    // falls through to the else branch.
                    if (IsIntersecting(_hoveredItem, fin))
                    {
                        _isIntersecting = true;
                        _hoveredItem.Sprite.SetSelfModulate(AlertColor);
                        _fixedGridBorders[j].Visible = true;
                        _fixedDecorations[j].SetSelfModulate(AlertColor);
                    }
                    else
                    {
                        _fixedGridBorders[j].Visible = false;
                        _fixedDecorations[j].SetSelfModulate(new Color(1, 1, 1, 1));
                    }
                }
                //Set default color if not intersecting
                if (!_isIntersecting)
                {
                    _hoveredItem.Sprite.SetSelfModulate(new Color(1, 1, 1, 1));
                }
            }

        }

        /// <summary>
        /// Handles three cases: a click on a different item selects it, a click on the selected
        /// item picks it up, and any click while dragging tries a drop. A drop that fails the
        /// overlap or bounds test does nothing, so the item stays in hand.
        /// </summary>
        private void OnItemClicked(DecorationItem decorationItem)
        {
            if (!_isDragging)
            {
                if (decorationItem != _hoveredItem)
                {
                    if (_hoveredItem != null)
                    {
                        _hoveredItem.GridBg.Visible = false;
                        // The previously selected item gets monitoring turned back on as it loses
                        // the selection.
                        _hoveredItem.Monitoring = true;
                    }
                    if (_guideArrow.Visible) _guideArrow.Visible = false;

                    _hoveredItem = decorationItem as DecorationItem;
                    _hoveredItem.GridBg.Visible = true;
                    _hoveredItem.Sprite.SetSelfModulate(new Color(1, 1, 1, 1));
                    //delete button
                    _deleteButton.Position = _bgRoot.ToGlobal(_hoveredItem.Position + new Vector2(_hoveredItem.GridBg.Size.X / 2, -_hoveredItem.GridBg.Size.Y / 2));
                    _deleteButton.Visible = true;
                }
                else
                {
                    _isDragging = true;
                    _deleteButton.Visible = false;
                    SoundSystem.Instance.PlaySound("ui/UI_Decoration_Pickup.wav", 6f);
                }
            }
            else
            {
                if (!_isIntersecting && IsInBound(_hoveredItem))
                {
                    // Moves the item onto its snapped shape, then zeroes the shape's offset so the
                    // item and its shape share one position again.
                    _hoveredItem.GlobalPosition = _hoveredItem.Shape.GlobalPosition;
                    _hoveredItem.Shape.Position = Vector2.Zero;
                    _isDragging = false;
                    _deleteButton.Position = _bgRoot.ToGlobal(_hoveredItem.Position + new Vector2(_hoveredItem.GridBg.Size.X / 2, -_hoveredItem.GridBg.Size.Y / 2));
                    _deleteButton.Visible = true;
                    //Update Save
                    if (!_isCreating)
                    {
                        // Save entries share their order with _decorationItems, so the list index
                        // finds the matching record.
                        SaveSystem.Instance.CurProfile.DecorationDataList[_decorationItems.IndexOf(_hoveredItem)].Position
                            = HomeController.GetDecorationGridPosition(_originMarker.Position, _hoveredItem.Position - _hoveredItem.GridBg.Size / 2);
                        // The save is written on every drop, not when the window closes.
                        SaveSystem.Instance.SaveCurSave();

                    }
                    else
                    {
                        // The new record is appended at the end, which matches the new item's
                        // place at the end of _decorationItems.
                        var dec = new SaveSystem.DecorationData
                        {
                            Index = _hoveredItem.Index,
                            Position = HomeController.GetDecorationGridPosition(_originMarker.Position, _hoveredItem.Position - _hoveredItem.GridBg.Size / 2),
                        };
                        SaveSystem.Instance.CurProfile.DecorationDataList.Add(dec);
                        SaveSystem.Instance.SaveCurSave();
                        _isCreating = false;
                    }

                    PlayDustCloud(_hoveredItem.GlobalPosition);

                    SoundSystem.Instance.PlayRadomSound("ui/UI_Decoration_Drop_{0}.wav", 1, 2, 6f);
                }
            }
        }

        /// <summary>
        /// Called through the bag window's ItemCreated event, which OnCreateClicked subscribes to.
        /// </summary>
        private void OnItemCreated(int itemId)
        {
            HUD.Instance.Close("decoration_bag_window");
            var decItem = _decorationItemPrefab.Instantiate() as DecorationItem;
            if (decItem == null)
            {
                GD.PushError("decoration prefab can not be instantiated as Decoration Item");
                return;
            }
            // For example, itemId 6012 gives index 12, which reads its layer order from
            // DecorationOrderInLayer[2].
            int dIndex = itemId - 6001;
            _layerParents[SaveSystem.Instance.DecorationOrderInLayer[dIndex % 10] - 1].AddChild(decItem);

            // No position is set here, because dragging is on and the next _Process places the
            // item under the mouse.
            decItem.Init(dIndex, true);
            decItem.ItemClicked += OnItemClicked;
            _decorationItems.Add(decItem);

            // A created item starts out already being dragged and is saved only when it is first
            // dropped. The item selected before it loses its outline and delete button.
            if (_hoveredItem != null)
                _hoveredItem.GridBg.Visible = false;
            _deleteButton.Visible = false;
            _hoveredItem = decItem as DecorationItem;
            _hoveredItem.GridBg.Visible = true;
            _isDragging = true;
            _isCreating = true;
            SoundSystem.Instance.PlaySound("ui/UI_Decoration_Pickup.wav", 6f);
        }

        private void PlayDustCloud(Vector2 globalPsn)
        {
            if (_dustCloud == null)
            {
                var cloud = _dustCloudScene.Instantiate() as Effect.DustCloud;
                if (cloud == null)
                {
                    GD.PushError("dust cloud scene is null");
                    return;
                }
                cloud.Visible = false;
                // Added once as a child of this window, so it is freed together with the window.
                AddChild(cloud);
                _dustCloud = cloud;
            }
            _dustCloud.GlobalPosition = globalPsn;
            _dustCloud.Play();
        }

        /// <summary>
        /// The save record is removed before the item leaves _decorationItems, because its index is
        /// looked up in that list. The save is written at once.
        /// </summary>
        private void OnDeleteClicked()
        {
            //Update Data
            SaveSystem.Instance.CurProfile.DecorationDataList.RemoveAt(_decorationItems.IndexOf(_hoveredItem));
            SaveSystem.Instance.SaveCurSave();
            _decorationItems.Remove(_hoveredItem);

            // QueueFree frees the node at the end of the frame. Clearing _hoveredItem makes the
            // next click start a fresh selection.
            _hoveredItem.QueueFree();
            _hoveredItem = null;
            _deleteButton.Visible = false;
        }

        private void OnCreateClicked()
        {
            var win = HUD.Instance.Open("decoration_bag_window") as DecorationBagWindow;

            if (win == null)
            {
                GD.PushError("cannot create decoration bag window");
                return;
            }
            // The bag window must keep processing too, because the world stays paused while this
            // window is open.
            win.ProcessMode = ProcessModeEnum.Always;
            win.ItemCreated += OnItemCreated;
        }

        private void OnCloseClicked()
        {
            HUD.Instance.Close("decoration_window");
            // Ends edit mode, matching the EnterHomeEditMode signal sent from _Ready.
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ExitHomeEditMode);
        }

        private bool IsInBound(DecorationItem decorationItem)
        {
            // Uses the snapped shape position and the same half-size offset as the save code, so
            // the test checks the cell that would be stored.
            Vector2I decGrid = HomeController.GetDecorationGridPosition(_originMarker.Position, _bgRoot.ToLocal(decorationItem.Shape.GlobalPosition) - decorationItem.GridBg.Size/2f);
            // The Y component is negated before the rectangle test.
            decGrid = new Vector2I(decGrid.X, -decGrid.Y);

            // The allowed area shrinks as the item gets wider. For Width 3 it starts at (-31, -8)
            // and spans 65 by 14 cells.
            Rect2I validBound = new Rect2I(new Vector2I(-33, -8) + new Vector2I(decorationItem.Width - 1, 0), new Vector2I(70 - 2 * decorationItem.Width + 1, 14));

            // The check passes when the item's Width by Height cell rectangle overlaps the area at
            // all, not only when it lies fully inside.
            return validBound.Intersects(new Rect2I(decGrid, new Vector2I(decorationItem.Width, decorationItem.Height)));
        }
        /// <summary>
        /// Determines whether the specified decoration item is intersecting with the background decoration.
        /// </summary>
        /// <param name="lhs">The decoration item.</param>
        /// <param name="rhs">The background decoration shape.</param>
        /// <returns><c>true</c> if intersecting; otherwise, <c>false</c>.</returns>
        private bool IsIntersecting(DecorationItem lhs, CollisionShape2D rhs)
        {
            if (SaveSystem.Instance.DecorationOrderInLayer[lhs.Index % 10] != 5) return false;
            var rec = (rhs.Shape as RectangleShape2D).GetRect();
            var p1 = lhs.Shape.GlobalPosition;
            // Both rectangles are centred on their positions and scaled to 0.47 of full size. With
            // includeBorders false, edges that only touch do not count as a hit.
            var r = new Rect2(p1 - lhs.Sprite.GetRect().Size * 0.47f / 2, lhs.Sprite.GetRect().Size * 0.47f);
            if (r.Intersects(new Rect2(rhs.GlobalPosition - rec.Size * 0.47f / 2, rec.Size * 0.47f), false))
                return true;
            return false;
        }
        /// <summary>
        /// Determines whether two decoration items on the same layer are intersecting.
        /// </summary>
        /// <param name="lhs">The first decoration item.</param>
        /// <param name="rhs">The second decoration item.</param>
        /// <returns><c>true</c> if intersecting; otherwise, <c>false</c>.</returns>
        private bool IsIntersecting(DecorationItem lhs, DecorationItem rhs)
        {
            // Items on different layers never collide, so decorations on separate layers can
            // overlap freely.
            if (SaveSystem.Instance.DecorationOrderInLayer[lhs.Index % 10] != SaveSystem.Instance.DecorationOrderInLayer[rhs.Index % 10]) return false;

            var p1 = lhs.Shape.GlobalPosition;
            // Each rectangle is centred on the item's shape position. For a resting item this
            // equals its own position, because the shape offset is zeroed on drop.
            var r = new Rect2(p1 - lhs.Sprite.GetRect().Size * 0.47f / 2, lhs.Sprite.GetRect().Size * 0.47f);
            if (r.Intersects(new Rect2(rhs.Shape.GlobalPosition - rhs.Sprite.GetRect().Size * 0.47f / 2, rhs.Sprite.GetRect().Size * 0.47f), false))
                return true;
            return false;
        }
    }
}

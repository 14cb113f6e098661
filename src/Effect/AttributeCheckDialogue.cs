/*
 * Shows an attribute check panel in one of two modes. ShowAttributeTask shows a task panel that
 * stays up; while it is completed and hovered, a left click raises CompletionConfirmed. Play shows
 * a panel that _Process hides two seconds later. Both modes hide every background, let
 * AttributeCheckInfo lay out the values, and reveal one background chosen from the count it
 * returns. _Ready must run first, because it fills the background list and fetches the child nodes
 * the other members use.
 */
using Godot;
using System;
using System.Collections.Generic;
using SELVILOR.UI;

namespace SELVILOR.Effect
{
    public partial class AttributeCheckDialogue : Node2D
    {
        /// <summary>
        /// Holds the owned children whose names match Background*, in the order FindChildren
        /// returns them, and skips any that are not sprites. The index built from the returned
        /// count picks one of them.
        /// </summary>
        List<Sprite2D> _backgrounds;
        private AttributeCheckInfo _attributeCheckInfo;
        private Sprite2D _checkMark;
        public Action CompletionConfirmed;
        private bool _isCompleted = false;
        private bool _isHovered;
        /// <summary>
        /// Start time in seconds from the system clock. _Process measures the two-second display
        /// against it.
        /// </summary>
        private double _playStartTime;
        private bool _isAnimPlaying;
        /// <summary>
        /// Setting this also shows or hides the check mark, so it only works after _Ready has
        /// fetched _checkMark.
        /// </summary>
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                _isCompleted = value;
                _checkMark.Visible = _isCompleted;
            }
        }

        // Called when the node enters the scene tree for the first time.
        public override void _Ready()
        {
            Visible = false;
            _backgrounds = new List<Sprite2D>();
            foreach (var node in this.FindChildren("Background*", owned: true))
            {
                if (node is not Sprite2D sprite2D) continue;
                _backgrounds.Add(sprite2D);
            }

            _attributeCheckInfo = GetNode<AttributeCheckInfo>("AttributeCheckInfo");
            _checkMark = GetNode<Sprite2D>("CheckMark");
            _checkMark.Visible = false;
        }

        // Called every frame. 'delta' is the elapsed time since the previous frame.
        public override void _Process(double delta)
        {
            if (_isAnimPlaying)
            {
                // Elapsed time comes from the wall clock rather than from summed delta values.
                var elapsed = Time.GetUnixTimeFromSystem() - _playStartTime;
                if (elapsed >= 2)
                {
                    Visible = false;
                    _isAnimPlaying = false;
                }
            }
        }

        public override void _Input(InputEvent @event)
        {
            // A click confirms only when both flags hold. The event is not marked handled, so
            // other nodes still receive it.
            if (IsCompleted && _isHovered)
            {
                if (@event is InputEventMouseButton mouseEvent)
                {
                    if (mouseEvent.ButtonIndex == MouseButton.Left && mouseEvent.IsPressed())
                    {
                        CompletionConfirmed?.Invoke();
                    }
                }
            }
        }

        public void ShowAttributeTask(int[] attributeValues)
        {
            // Resets completion and hides the check mark for the new task.
            IsCompleted = false;
            foreach (var t in _backgrounds)
            {
                t.Visible = false;
            }

            var n = _attributeCheckInfo.ShowAttributes(attributeValues, false, null);
            // For example, a count of 3 shows background 1 and a count of 4 shows background 0.
            // The count must not exceed 4, so the index stays non-negative.
            var index = 4 - n;
            _backgrounds[index].Visible = true;

            var area2d = GetNode<CollisionShape2D>("Area2D/CollisionShape2D");
            (area2d.GetShape() as RectangleShape2D).Size = _backgrounds[index].GetRect().Size * 0.5f;

            area2d.Position = new Vector2(0, -_backgrounds[index].GetRect().Size.Y * 0.25f);

            Visible = true;
        }

        public void Play(int[] attributeValues, bool isPlayer = false, int[] requiredAttributeValues = null)
        {
            foreach (var bg in _backgrounds)
            {
                bg.Visible = false;
            }

            var n = _attributeCheckInfo.ShowAttributes(attributeValues, isPlayer, requiredAttributeValues);
            // Player checks use a second set of backgrounds. With a count of 3, a player check
            // picks index 5 and any other check picks index 1.
            var index = isPlayer ? 8 - n : 4 - n;
            _backgrounds[index].Visible = true;
            Visible = true;
            // Starts the timer that _Process uses to hide the panel. Calling Play again restarts
            // the timer.
            _isAnimPlaying = true;
            _playStartTime = Time.GetUnixTimeFromSystem();
        }

        private void OnMouseEntered()
        {
            _isHovered = true;
            GD.Print($"AttributeCheckDialogue.OnMouseEntered");
        }

        private void OnMouseExited()
        {
            _isHovered = false;
            GD.Print($"AttributeCheckDialogue.OnMouseExited");
        }
    }
}

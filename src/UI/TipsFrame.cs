/*
 * Sizes a tooltip frame to fit its content and returns the resulting Size. Small content uses a
 * fixed narrow texture. Anything larger uses a wide or ultra-wide frame made of a top piece, a
 * bottom piece and rows of left and right side pieces in between. Side pieces come from a packed
 * scene and stay in a pool that is reused across calls. Each call hides the whole pool, then shows
 * and re-parents as many pieces as the height needs under the chosen frame. _Ready has to run
 * before CalculateSize, because it creates the pool.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.UI;

namespace SELVILOR.UI
{
    public partial class TipsFrame : Control
    {
        [Export] private TextureRect _narrowFrame;
        [Export] private Control _wideFrame;
        [Export] private Control _ultraWideFrame;
        [Export] private PackedScene _verticalPartScene;

        private TextureRect _topPart;
        private TextureRect _bottomPart;
        private List<TextureRect> _verticalPartPool;

        private const float WideWidth = 410.5f;
        private const float UltraWideWidth = 485;

        public override void _Ready()
        {
            _verticalPartPool = new List<TextureRect>();
        }

        public Vector2 CalculateSize(Vector2 size, bool isShowingProp = false)
        {
            // A shown prop adds 40 to the height that has to fit.
            if (isShowingProp) size = new Vector2(size.X, size.Y + 40);
            // The narrow frame is used only when both the width is under 304.5 and the height is
            // under 27; its size is the texture size times its scale.
            if (size.X < 304.5 && size.Y < 27)
            {
                _narrowFrame.Visible = true;
                _wideFrame.Visible = false;
                _ultraWideFrame.Visible = false;

                Size = _narrowFrame.Size * _narrowFrame.Scale;
            }
            else
            {
                _narrowFrame.Visible = false;

                float width;
                Control control;
                // The content width only chooses which frame to use; the frame's own width is
                // always one of the two constants.
                if (size.X > 373.1f)
                {
                    _ultraWideFrame.Visible = true;
                    _wideFrame.Visible = false;
                    control = _ultraWideFrame;
                    width = UltraWideWidth;
                    _topPart = GetNode<TextureRect>("UltraWideFrame/Top");
                    _bottomPart = GetNode<TextureRect>("UltraWideFrame/Bottom");
                }
                else
                {
                    _wideFrame.Visible = true;
                    _ultraWideFrame.Visible = false;
                    control = _wideFrame;
                    width = WideWidth;
                    _topPart = GetNode<TextureRect>("WideFrame/Top");
                    _bottomPart = GetNode<TextureRect>("WideFrame/Bottom");
                }
                int verticalRepeatTimes = 0;
                // Finds the smallest row count n where 76 + 28n >= size.Y + 50. For example,
                // size.Y = 60 needs at least 110: n = 1 gives 104, so n = 2 gives 132.
                while (38 + 38 + verticalRepeatTimes * 28 < size.Y + 50)
                {
                    verticalRepeatTimes += 1; 
                }
                
                foreach (TextureRect part in _verticalPartPool)
                {
                    part.Visible = false;
                }
                
                // Each row has two pieces, one on the left and one on the right.
                for (int i = 0; i < verticalRepeatTimes * 2; i++)
                {
                    TextureRect verticalPart;
                    if (i < _verticalPartPool.Count)
                    {
                        verticalPart = _verticalPartPool[i];
                        verticalPart.Visible = true;
                        // A pooled piece may still belong to the other frame from an earlier call,
                        // so it is moved under the current one.
                        verticalPart.GetParent().RemoveChild(verticalPart);
                        control.AddChild(verticalPart);
                    }
                    else
                    {
                        verticalPart = _verticalPartScene.Instantiate() as TextureRect;
                        control.AddChild(verticalPart);
                        _verticalPartPool.Add(verticalPart);
                    }

                    if (verticalPart == null)
                    {
                        GD.PushError("TipsFrame, vertical part is null");
                        continue;
                    }

                    // Even indices go on the left edge at x = -0.5 and odd indices on the right
                    // edge at width - 10. Row i / 2 sits at y = 38 + 28 * row, so i = 3 is placed
                    // on the right at y = 66.
                    verticalPart.Position = new Vector2(i % 2 == 0 ? -0.5f :  width - 10, 38 + i / 2 * 28);
                }
                
                GD.Print($"width = {width}");
                // The bottom piece sits directly under the last row; with n = 2 that is y = 94.
                _bottomPart.Position = new Vector2(0, 38 + verticalRepeatTimes * 28);
                // The height is 38 for the top, 38 for the bottom and 28 per row, for example 132
                // when n = 2.
                Size = new Vector2(width, 38 + 38 + verticalRepeatTimes * 28);
            }

            return Size;
        }
    }
}

/*
 * Moves all TextureRect children to the right as a looping strip. _Ready saves each child's
 * starting position. StartRolling lays the bars out and turns on movement. While rolling, _Process
 * shifts every bar right each frame. When the leading bar reaches the last saved slot, it jumps to
 * one gap left of the first slot, so the strip never runs out.
 */
using Godot;
using System.Collections.Generic;

namespace SELVILOR.UI;

public partial class HighlightBarRoller : Control
{
    private List<TextureRect> _highlightBars;
    private List<Vector2> _barPositions;
    private bool _isRolling;
    /// <summary>
    /// Index of the bar that will reach the rightmost slot next. Bars move right, so after the
    /// leading bar wraps, the bar to its left leads, and the index counts down and wraps to the
    /// end.
    /// </summary>
    private int _refBarIndex;
    private const float GapX = 174f;
    private const float Speed = 300f;
	public override void _Ready()
	{
        _highlightBars = [];
        _barPositions = [];
        foreach (var child in GetChildren())
        {
            if (child is not TextureRect barNode)
            {
                GD.PushError("HighlightBarRoller has a child who is not a texture rect.");
                continue;
            }
            _highlightBars.Add(barNode);
            _barPositions.Add(barNode.Position);
        }
        _isRolling = false;
	}

    public override void _Process(double delta)
    {
        if (!_isRolling)
            return;

        foreach (var bar in _highlightBars)
        {
            bar.Position += new Vector2(Speed * (float)delta, 0);
        }
        
        // Example with 4 bars: after StartRolling, bar 2 leads. When its X reaches the last saved
        // slot, it moves to the first slot's X minus 174, and the index becomes 1.
        if (_highlightBars[_refBarIndex].Position.X >= _barPositions[^1].X)
        {
            _highlightBars[_refBarIndex].Position = _barPositions[0] + new Vector2(-GapX, 0);
            _refBarIndex--;
            if (_refBarIndex < 0)
            {
                _refBarIndex = _highlightBars.Count - 1;
            }
        }
    }

    public void StartRolling()
    {
        // Every bar but the last goes back to its saved slot. The last bar waits one gap left of
        // the first slot and is the first to enter.
        for (int i = 0; i < _highlightBars.Count; i++)
        {
            if (i < _highlightBars.Count - 1)
                _highlightBars[i].Position = _barPositions[i];
            else
                _highlightBars[i].Position = _barPositions[0] + new Vector2(-GapX, 0);
        }
        _refBarIndex = _highlightBars.Count - 2;
        _isRolling = true;
    }

    public void StopRolling()
    {
        _isRolling = false;
    }
}

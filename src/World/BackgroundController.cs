/*
 * Runs a looping side-scrolling background built from pairs of child nodes, where a child whose
 * name contains '2' is the alternate partner of the regular child at the same index. _Ready splits
 * the children into the two lists, lines each pair up and records their starting positions.
 * _Process moves both nodes of each pair by Speed[i] and moves whichever node falls behind to the
 * far side of its partner. StopRolling restores the recorded layout, while PauseRolling only
 * freezes it. The fade and alpha methods act on this node's modulate alpha.
 */
using System;
using System.Collections.Generic;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.World;

public partial class BackgroundController : Node2D
{
    /// <summary>
    /// Paired by index with _altBackgrounds, so both lists are read with the same i and need
    /// matching counts.
    /// </summary>
    private List<Node2D> _backgrounds;
    private List<Node2D> _altBackgrounds;

    private List<Vector2> _backgroundPositions;
    private List<Vector2> _altBackgroundPositions;
    
    /// <summary>
    /// Per pair, true while the alternate node sits behind the regular one; _Process uses it to
    /// decide which node of the pair is the leader.
    /// </summary>
    private List<bool> _areAltsOnLeft;
    
    /// <summary>
    /// One speed per pair, in units per second, set from outside before rolling starts.
    /// </summary>
    public float[] Speed = null!;
    private bool _isRolling;
    private bool _startTime;
    
    private const float FadeDuration = 1.5f;
    
    public override void _Ready()
    {
        _backgrounds = [];
        _altBackgrounds = [];
        foreach (var node in GetChildren())
        {
            if (node is not Node2D node2D) continue;
            if (node.Name.ToString().Contains('2'))
                _altBackgrounds.Add(node2D);
            else
                _backgrounds.Add(node2D);
        }

        _backgroundPositions = [];
        _altBackgroundPositions = [];
        _areAltsOnLeft = [];
        
        for (var i = 0; i < _backgrounds.Count; i++)
        {
            _areAltsOnLeft.Add(true);
            // For junk piles, the alternate is placed one pile width behind the regular one so the
            // two edges meet.
            if (_backgrounds[i] is JunkPile {} bg1 && _altBackgrounds[i] is JunkPile {} bg2)
            {
                bg2.Position = new Vector2(bg1.Position.X - bg1.GetWidth(), bg2.Position.Y);
            }
            // These starting positions are the reference for wrapping in _Process and for the
            // reset in StopRolling.
            _backgroundPositions.Add(_backgrounds[i].Position);
            _altBackgroundPositions.Add(_altBackgrounds[i].Position);
        }

        _isRolling = false;
    }

    public override void _Process(double delta)
    {
        if (_isRolling)
        {
            for (var i = 0; i < _backgrounds.Count; i++)
            {
                var bg = _backgrounds[i];
                var bg2 = _altBackgrounds[i];

                // After a swap the alternate leads, so the roles are exchanged and bg is always
                // the leader.
                if (!_areAltsOnLeft[i])
                {
                    bg = _altBackgrounds[i];
                    bg2 = _backgrounds[i];
                }
                
                // Once the trailing node passes the leader's starting X, the leader is moved
                // behind it at the original spacing. For example, with starts at 0 and -100, the
                // old leader ends up 100 units behind.
                if (bg2.Position.X > _backgroundPositions[i].X)
                {
                    bg.Position = bg2.Position - (_backgroundPositions[i] - _altBackgroundPositions[i]);
                    _areAltsOnLeft[i] = !_areAltsOnLeft[i];
                    // A pile that wraps around is reshuffled so the repeat does not look the same.
                    if (bg is JunkPile junkPile)
                        junkPile.ShufflePiles();
                }

                bg.Position += new Vector2(Speed[i] * (float)delta, 0);
                bg2.Position += new Vector2(Speed[i] * (float)delta, 0);
            }
        }
    }

    public void SetJunkPiles(Func<int, List<int>> queriedFunc)
    {
        for (var i = 0; i < _backgrounds.Count; i++)
        {
            if (_backgrounds[i] is JunkPile {} bg1 && _altBackgrounds[i] is JunkPile {} bg2)
            {
                // Each call adds another subscription. Only the regular pile is shuffled here, and
                // the alternate is shuffled when it first wraps.
                bg1.JunkPileShuffleQueried += queriedFunc;
                bg2.JunkPileShuffleQueried += queriedFunc;
                bg1.ShufflePiles();
            }
        }
    }

    public void FadeIn()
    {
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(this, "modulate:a", 1.0f, FadeDuration).From(0.0f);
    }
    
    public void FadeOut()
    {
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(this, "modulate:a", 0.0f, FadeDuration);
    }

    /// <summary>
    /// Modulate is a Color struct, so it is copied, edited and assigned back.
    /// </summary>
    public void SetAlpha(float alpha)
    {
        var modClip = Modulate;
        modClip.A = alpha;
        Modulate = modClip;
    }
    
    public void StartRolling()
    {
        _isRolling = true;
    }

    public void StopRolling()
    {
        _isRolling = false;
        
        for (var i = 0; i < _backgrounds.Count; i++)
        {
            _backgrounds[i].Position = _backgroundPositions[i];
            _altBackgrounds[i].Position = _altBackgroundPositions[i];
            _areAltsOnLeft[i] = true;
        }
    }

    public void PauseRolling()
    {
        _isRolling = false;
    }
}

/*
 * Gathers the Sprite2D children whose names match JunkPile* and records their scaled widths.
 * ShufflePiles reorders them using the order returned by JunkPileShuffleQueried, then lays them
 * out leftward from a fixed right border so that neighbours overlap by OverlapW.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVILOR.World;

public partial class JunkPile : Node2D
{
    private List<Sprite2D> _junks;

    private List<float>? _widths;

    private float _totalWidth;

    public Func<int, List<int>> JunkPileShuffleQueried;

    private const float OverlapW = 30;

    private float _rightBorder;

    public override void _Ready()
    {
        _widths = new();
        _junks = new();
        foreach (var node in FindChildren("JunkPile*"))
        {
            if(node is not Sprite2D sprite) continue;
            _junks.Add(sprite);
        }
        
        foreach (var sprite in _junks)
        {
            _widths.Add(sprite.GetRect().Size.X * sprite.Scale.X);
            _totalWidth += _widths[^1];
        }

        // The right border is the first sprite's X plus half its scaled width, so at least one
        // matching child must exist.
        _rightBorder = _junks[0].Position.X + _junks[0].GetRect().Size.X * _junks[0].Scale.X / 2;

    }

    public void ShufflePiles()
    {
        var orderList = JunkPileShuffleQueried?.Invoke(_junks.Count);
        if (orderList == null)
        {
            GD.PushError("junkPileShuffleQueried == null");
            return;
        }

        // Each sprite's sort key is orderList at its old index; orderList [2,0,1] puts old sprite
        // 1 first, then 2, then 0.
        _junks = _junks.OrderBy(junk => orderList[_junks.IndexOf(junk)]).ToList();

        //更改序号
        for (int i = 0; i < _junks.Count; i++)
        {
            MoveChild(_junks[i], i);
            float posiX = _rightBorder;
            // Each later sprite's right edge sits OverlapW inside the previous sprite's left edge.
            if (i > 0) posiX = _junks[i - 1].Position.X - 
                               _junks[i-1].GetRect().Size.X * _junks[i-1].Scale.X / 2 + OverlapW;
            
            //调整pos
            //positon是底部中心点的坐标
            _junks[i].Position =new Vector2( posiX - _junks[i].GetRect().Size.X * _junks[i].Scale.X / 2, _junks[i].Position.Y);
        }
    }

    public float GetWidth()
    {
        // Three sprites totalling 300 give 300 - 90 = 210.
        return _totalWidth - OverlapW * _junks.Count;
    }
}

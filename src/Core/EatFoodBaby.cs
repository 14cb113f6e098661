/*
 * Shows a food item as a timed four-frame sprite animation, then frees its own node. SetFoodItem
 * must fill the texture list before _Process first runs.
 */
using Godot;
using System.Collections.Generic;

namespace SELVILOR.Core;

public partial class EatFoodBaby : Node2D
{
    [Export]
    private Sprite2D _foodSprite;
    [Export]
    private float _frameTime = 0.25f;
    private List<Texture2D> _textures = new List<Texture2D>();

    private double _readyTime = 0;

    public override void _Ready()
    {
        base._Ready();
        _readyTime = Time.GetUnixTimeFromSystem();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);

        double timeAfterReady = Time.GetUnixTimeFromSystem() - _readyTime;

        // Time comes from the system clock since _Ready, not from summed delta. At 0.25 s per
        // frame, 0.6 s gives frame 2.
        int frameIdx = (int)(timeAfterReady / _frameTime);
        frameIdx = Mathf.Clamp(frameIdx, 0, _textures.Count - 1);

        _foodSprite.SetTexture(_textures[frameIdx]);

        if (timeAfterReady >= _frameTime * _textures.Count)
        {
            QueueFree();
        }
    }

    public void SetFoodItem(GameItem foodItem)
    {
        // Frames are the icon name with the suffixes none, 1, 2 and 3, in play order.
        _textures.Add(GD.Load<Texture2D>("res://textures/items/" + foodItem.icon + ".png"));
        _textures.Add(GD.Load<Texture2D>("res://textures/items/" + foodItem.icon + "1.png"));
        _textures.Add(GD.Load<Texture2D>("res://textures/items/" + foodItem.icon + "2.png"));
        _textures.Add(GD.Load<Texture2D>("res://textures/items/" + foodItem.icon + "3.png"));
    }
}

/*
 * Moves a pointer from right to left along a bar of icons and fills a coloured mask behind it.
 * _Ready collects the Icon* and Finished* rects and loads the pointer textures. StartBar either
 * starts a timed glide toward the centre of icon barIdx or snaps the pointer onto that icon and
 * recolours it. _Process advances the glide each frame and stops it at the icon centre.
 * UpdateMaskSize runs after every move so the fill tracks the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Multiplayer;

namespace SELVILOR.World;

public partial class WildProgressBar : Control
{
    private List<TextureRect> _icons;
    private List<TextureRect> _finished;

    private TextureRect _completedProgressMask;
    [Export] private TextureRect _ptr;
    private Texture2D _ptrGreen;
    private Texture2D _ptrBlue;
    private Texture2D _ptrGold;
    private Texture2D _ptrPurple;
    private Texture2D _ptrRed;

    private Marker2D _initPivot;
    private int _iconIndex;
    private float _speed;
    private bool _isInProgress;

    private double ptrDistX;
    private double ptrThetaY;
    private const double VibrateSpeed = 3.361504316329956;
    private const float Amplitude = 3f;

    public override void _Ready()
    {
        _icons = new List<TextureRect>();
        foreach (var child in FindChildren("Icon*"))
        {
            if (child is TextureRect icon)
                _icons.Add(icon);
        }
        // Sorting by X in descending order makes index 0 the rightmost icon, which matches the
        // pointer travelling toward smaller X. The _finished list is sorted the same way so that
        // indexes pair up.
        _icons = _icons
            .OrderByDescending(icon => icon.GlobalPosition.X)
            .ToList();

        _finished = new List<TextureRect>();
        foreach (var child in FindChildren("Finished*"))
        {
            if (child is TextureRect icon)
            {
                icon.Visible = false;
                _finished.Add(icon);
            }
        }
        _finished = _finished
            .OrderByDescending(icon => icon.GlobalPosition.X)
            .ToList();

        _completedProgressMask = GetNode<TextureRect>("BarBackground/ColoredBarMask");
        _initPivot = GetNode<Marker2D>("PointerInitPivot");
        _isInProgress = false;

        _ptrGreen = GD.Load<Texture2D>("res://textures/ui/wild_progress/ptr_green.png");
        _ptrBlue = GD.Load<Texture2D>("res://textures/ui/wild_progress/ptr_blue.png");
        _ptrGold = GD.Load<Texture2D>("res://textures/ui/wild_progress/ptr_gold.png");
        _ptrPurple = GD.Load<Texture2D>("res://textures/ui/wild_progress/ptr_purple.png");
        _ptrRed = GD.Load<Texture2D>("res://textures/ui/wild_progress/ptr_red.png");
    }

    public override void _ExitTree()
    {
        // Puts the pointer back at the start pivot on leaving the tree.
        _ptr.GlobalPosition = _initPivot.GlobalPosition;
    }

    public override void _Process(double delta)
    {
        if (_isInProgress)
        {
            // The phase grows at VibrateSpeed radians per second, and the sine keeps the pointer
            // bobbing within ±3 pixels of the pivot's Y.
            ptrThetaY += delta * VibrateSpeed;
            ptrDistX -= delta * _speed;
            var newPtrPosition = new Vector2((float)ptrDistX,
                _initPivot.GlobalPosition.Y + (float)(Mathf.Sin(ptrThetaY) * Amplitude));

            // Clamps at the target icon's horizontal centre, and clearing _isInProgress freezes
            // the pointer there until the next StartBar.
            if (newPtrPosition.X <= _icons[_iconIndex].GetGlobalRect().Position.X + _icons[_iconIndex].GetGlobalRect().Size.X * 0.5f)
            {
                newPtrPosition.X = _icons[_iconIndex].GetGlobalRect().Position.X + _icons[_iconIndex].GetGlobalRect().Size.X * 0.5f;
                _isInProgress = false;
            }

            _ptr.GlobalPosition = newPtrPosition;
            UpdateMaskSize();
        }
    }

    public void SetBar()

    {
        foreach (var icon in _icons)
        {
            icon.Visible = true;
        }

        foreach (var icon in _finished)
        {
            icon.Visible = false;
        }
    }

    public void StartBar(int barIdx, bool isInProgress = false, float stageDuration = 0)
    {
        _iconIndex = barIdx;
        _isInProgress = isInProgress;

        // start motion mode
        if (_isInProgress)
        {
            // The first stage starts at the pivot. Later stages start one pointer-width left of
            // the previous icon's centre, where the previous glide ended.
            _ptr.GlobalPosition = _iconIndex == 0 ? 
                _initPivot.GlobalPosition : 
                new Vector2(_icons[_iconIndex - 1].GetGlobalRect().Position.X + _icons[_iconIndex - 1].GetGlobalRect().Size.X * 0.5f - _ptr.GetGlobalRect().Size.X, _initPivot.GlobalPosition.Y);
            // Speed is in pixels per second. For example, a start at X 900 with a target centre at
            // 600 and a duration of 10 gives 30, so the glide ends after about 10 seconds of
            // _Process.
            _speed = (_ptr.GetGlobalRect().Position.X - (_icons[_iconIndex].GetGlobalRect().Position.X + _icons[_iconIndex].GetGlobalRect().Size.X * 0.5f)) / stageDuration;
            ptrDistX = _ptr.GlobalPosition.X;
            ptrThetaY = 0;

            if (_iconIndex > 0)
            {
                // Marks the stage just passed as finished.
                _finished[_iconIndex - 1].Visible = true;
            }

            _ptr.Texture = _ptrGreen;
        }
        // new level, move to next bar with same speed
        else
        {
            _ptr.GlobalPosition = new Vector2(_icons[_iconIndex].GlobalPosition.X, _initPivot.GlobalPosition.Y);
            // Hides the icon the pointer now sits on.
            _icons[_iconIndex].Visible = false;
            // The colour depends only on the index, so indexes above 8 throw.
            _ptr.Texture = _iconIndex switch
            {
                0 => _ptrBlue,
                1 => _ptrPurple,
                2 => _ptrGold,
                3 => _ptrBlue,
                4 => _ptrPurple,
                5 => _ptrGold,
                6 => _ptrBlue,
                7 => _ptrPurple,
                8 => _ptrRed,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        UpdateMaskSize();
    }

    private void UpdateMaskSize()
    {
        // Width is the pivot X minus the pointer X in local coordinates. For example, 1000 − 700
        // gives 300, placed at 1080 − 300 = 780 so the fill's right edge stays at 1080, with a
        // fixed height of 59.
        var size = _initPivot.Position.X - _ptr.Position.X;
        _completedProgressMask.Size = new Vector2(size, 59f);
        _completedProgressMask.Position = new Vector2(1080f - size, 0);
    }
}

/*
 * A clickable pile that shows a white outline and a hover cursor while the mouse is over it, and
 * plays a hit animation on each left click. Once hp runs out it drops a coin, plays a sound, frees
 * itself and reports the cleanup. SetPooData sets the click count and skin; hp starts at 0, so
 * without that call the first click collects it.
 */
using System.Threading.Tasks;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.World;

public partial class Poo : Area2D
{
    [Export] public PackedScene DropCoinPrefab;
    
    [Export] private SpineSprite _pooSpine;
    [Export] private SubViewportContainer _subViewportContainer;

    private int hp;
    private bool _collected;
    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        base._Ready();

        var material = _subViewportContainer.Material as ShaderMaterial;
        //设置透明
        material.SetShaderParameter("outline_color", new Color(Colors.White,0));
        //播放idle后的invisble动画
        _pooSpine.GetAnimationState().SetAnimation("enen",loop: true).SetTrackTime(1);
        _pooSpine.GetAnimationState().AddAnimation("enen_idle",0,loop:true,0);
    }

    public void OnAreaInput(Node viewport, InputEvent inputEvent, int shapeIndex)
    {
        if (inputEvent is InputEventMouseButton mouseEvent && mouseEvent.ButtonIndex == MouseButton.Left &&
            mouseEvent.Pressed)
        {
            CollectPoo();
        }
    }

    public void OnMouseEnter()
    {
        var material = _subViewportContainer.Material as ShaderMaterial;
        //设置border白色边
        material.SetShaderParameter("outline_color", new Color(Colors.White, 1));
        //设置光标
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,(int)ECursorType.FondleHover);
    }

    public void OnMouseExit()
    {
        var material = _subViewportContainer.Material as ShaderMaterial;
        //设置透明
        material.SetShaderParameter("outline_color", new Color(Colors.White,0));
        //设置光标
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,(int)ECursorType.Arrow);
    }

    async void CollectPoo()
    {
        // The flag blocks further clicks during the delay before freeing.
        if (_collected) return;
        hp--;
        _pooSpine.GetAnimationState().SetAnimation("baba_dianji", false);
        if (hp <= 0)
        {
            _collected = true;
            await Task.Delay(500);
            //设置光标
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,(int)ECursorType.Arrow);
            GenerateDropCoin(10);
            SoundSystem.Instance.PlaySound("player/Act_Shovel_Shit.wav");
            // QueueFree frees the node at the end of the frame, so the signal and stat calls after
            // it still run.
            QueueFree();
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.CleanPoo);
            AchievementSystem.Instance.StatClearPooNum();
        }
        else
        {
            await Task.Delay(800);
            // The node may have been collected or freed during the delay, so the idle animation is
            // restored only if neither happened.
            if (_collected || !IsInstanceValid(this)) return;
            _pooSpine.GetAnimationState().SetAnimation("enen_idle",true);
        }
        
    }

    //生成金币
    void GenerateDropCoin(int money)
    {
        GameData.Instance.TryGetGameItem(GameItem.CoinId, out GameItem item);
        
        //这个有lifetime,自己会销毁
        var coin = DropCoinPrefab.Instantiate<DropCoin>();
        // The coin is added to the scene root rather than to this node, so it remains after
        // QueueFree removes the pile.
        coin.GlobalPosition = GlobalPosition + Vector2.Up * 45;
        coin.SetData(item, money);
        GetTree().Root.AddChild(coin);
    }

    public void SetPooData(int quality)
    {
        hp = quality;
        // Quality 1 gives bianbian_0000; quality 3 gives bianbian_0002.
        var skinName = $"bianbian_000{quality - 1}";
        _pooSpine.SetSkinByName(skinName);
    }


}

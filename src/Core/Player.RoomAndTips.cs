/*
 * Helpers on Player for moving around the room, the home skin and status tips. They pick a random
 * walk target inside the rectangle returned by the PlayerPivotQueried callback, and swap the
 * backpack and machine-arm skin parts depending on whether the player is at home. The hunger and
 * ill tips pop in with a scale tween. Tip placement reads CurPhase to choose the baby or adult
 * pivot.
 */
using System.Diagnostics.CodeAnalysis;
using Godot;
using SELVILOR.Misc;
using static SELVILOR.Core.World;


namespace SELVILOR.Core;

public partial class Player : Node2D
{
    public Vector2 RandomMoveTargetInRoom()
    {
        // With no PlayerPivotQueried subscriber both corners are null, and the target falls back
        // to the current position, so the player stays put.
        var leftTop = PlayerPivotQueried?.Invoke(PlayerPivotEnum.WalkLeftTop);
        var rightBottom = PlayerPivotQueried?.Invoke(PlayerPivotEnum.WalkRightBottom);
        
        float x, y;
        if (leftTop.HasValue && rightBottom.HasValue)
        {
            // For example, left-top (100,50) and right-bottom (300,200) gives x between 100 and
            // 300 and y between 50 and 200.
            x = MathUtils.RandomRange(leftTop.Value.X, rightBottom.Value.X);
            y = MathUtils.RandomRange(leftTop.Value.Y, rightBottom.Value.Y);
        }
        else
        {
            x = GlobalPosition.X;
            y = GlobalPosition.Y;
        }
        return new Vector2(x, y);
    }

    public void SetSkinPartHome(bool atHome)
    {
        // The spine scale is reset to its stored original before the skin is reapplied.
        _adultSpine.Scale = _adultSpineOriginalScale;
        
        if (atHome)
        {
            _myAdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            _myAdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
        }
        else
        {
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Backpack, 504);
            _myAdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm, 506);
        }

        // Applied once after both parts change, so the spine shows both updates together.
        _myAdultSkin.ApplyToSpine(_adultSpine);
    }

    public void ShowHungerTips(bool visible)
    {
        var tipsRoot = GetNode<Node2D>("HungerTips");
        var isVisibleBefore = tipsRoot.Visible;
        // The tip is repositioned on every call, even when hiding, so a phase change moves a tip
        // that is already visible.
        tipsRoot.Position = CurPhase == PlayerPhase.Baby ? 
            GetNode<Node2D>("BabyTipsPivot").Position :
            GetNode<Node2D>("AdultTipsPivot").Position;

        if (visible)
        {
            // restart
            if (!isVisibleBefore)
            {
                // The tween runs only on a hidden-to-visible change, so repeated calls while the
                // tip is visible do not restart the pop-in.
                tipsRoot.Visible = true;
                var tween = tipsRoot.CreateTween();
                tween.TweenProperty(tipsRoot, "scale", Vector2.One, 0.2f).From(Vector2.Zero);
            }
        }
        else
        {
            tipsRoot.Visible = false;
        }
    }


    public void ShowIllTips(bool visible)
    {
        var tipsRoot = GetNode<Node2D>("IllTips");
        var isVisibleBefore = tipsRoot.Visible;
        tipsRoot.Position = CurPhase == PlayerPhase.Baby ? 
            GetNode<Node2D>("BabyTipsPivot").Position :
            GetNode<Node2D>("AdultTipsPivot").Position;

        if (visible)
        {
            // restart
            if (!isVisibleBefore)
            {
                tipsRoot.Visible = true;
                var tween = tipsRoot.CreateTween();
                tween.TweenProperty(tipsRoot, "scale", Vector2.One, 0.2f).From(Vector2.Zero);

                // Like the tween, the ill sound plays only when the tip first appears.
                SoundSystem.Instance.PlaySound("player/Act_Eggo_Ill.wav", 6f);
            }
        }
        else
        {
            tipsRoot.Visible = false;
        }
    }

    private void OnClothChanged()
    {
        if (CurPhase == PlayerPhase.Adult)
            _curSpine.SetAnimation("bianzhuang", false, 1);
        
        SoundSystem.Instance.PlaySound("player/Act_Eggo_ChangeCloth.wav");
    }
    
    public void YunDaoQiLi()
    {
        if(CurState != PlayerState.YunDao)
            return;
        _curSpine.SetAnimation(GetAnimationName(2), false);
    }

    private void PlayPropertyUpSound()
    {
        SoundSystem.Instance.PlaySound("player/Act_Eggo_PropertyUp.wav", 6f);
    }

    public bool CheckEggoIsIncubate(bool showTips = false)
    {
        // Any phase other than Egg counts as hatched and passes.
        if (Instance.CurPhase != PlayerPhase.Egg)
        {
            return true;
        }

        // The phase is read from Instance rather than this object; in Egg phase this returns false
        // whether or not a tip is shown.
        if (showTips)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("PrioritizeIncubateTips"));
        }
        return false;
    }
}

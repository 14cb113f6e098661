/*
 * Runs a slot machine. A left click while the pointer is over the lever draws a weighted reward
 * pattern and works out the texture each slot must stop on. It then animates every slot with its
 * own chain of tweens. Each slot is a pair of sprites that leapfrog each other vertically, with
 * the texture advancing one step per half cycle, so the final texture can be steered by rewriting
 * the counter a fixed number of steps before the end. When the last slot's tween finishes, EndRoll
 * turns the pattern into an item or a coin amount, credits it through the save system and starts a
 * pop-up that scales in and then flies to the main menu. _isRolling blocks new pulls from the
 * start of a roll until EndRoll clears it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

// 注意核心概念，槽位(slot)、槽位中的物品(slot icon、next slot icon)，目标中奖模式下的物品(target icon)
public partial class SlotMachine : Node2D
{
    [Export] AnimatedSprite2D _leverSprite;
    /// <summary>
    /// Slots cycle through these in index order and wrap with a modulo; the texture indexes chosen
    /// from _targetTextureProbs index into this same array.
    /// </summary>
    [Export] Texture2D[] _iconTextures; //要参与循环的icon纹理

    /// <summary>
    /// _slotIcons[i] and _nextSlotIcons[i] form one slot; they are paired only by the order
    /// FindChildren returns them in.
    /// </summary>
    List<Sprite2D> _slotIcons;
    List<Sprite2D> _nextSlotIcons;
    /// <summary>
    /// The texture index each slot shows last, advanced by ResetIconInRolling; it starts at 1 for
    /// every slot to match the texture set in _Ready.
    /// </summary>
    List<int> _curSlotTextureIndexes;
    /// <summary>
    /// The texture index each slot must stop on, rebuilt by UpdateReward before every roll.
    /// </summary>
    List<int> _rewardSlotTextureIndexes;

    // 参与放回抽样的物品，中奖概率之和应该等于1。以下两个数组用于两步概率采样
    readonly float[] _targetIndexProbs = { 0.01f, 0.02f, 0.003f, 0.04f, 0.04f, 0.04f, 0.05f, 0.05f, 0.05f, 0.06f, 0.24f, 0.35f };
    /// <summary>
    /// A weight per texture, used to pick the slot textures for the pair and no-match patterns; the
    /// position in this array is the texture index.
    /// </summary>
    readonly float[] _targetTextureProbs = { 0.05f, 0.06f, 0.07f, 0.08f, 0.09f, 0.1f, 0.13f, 0.13f, 0.14f, 0.15f };

    /// <summary>
    /// Below _iconTextures.Length every slot shows that texture; equal to it, two slots match and
    /// the third differs; above it, all slots differ. EndRoll maps the same value to the prize.
    /// </summary>
    public int RewardPatternIndex; //命中的索引
    bool _isRolling;
    bool _isHoveredOnLever;

    /// <summary>
    /// Rest Y of the main and next sprites; the last child found sets each value, so all slots
    /// share one row.
    /// </summary>
    float _iconInitialPsnY;
    float _nextIconInitialPsnY;

    const int MinRollCycleCount = 4; //至少滚动几圈纹理
    /// <summary>
    /// Slot n rolls MinRollCycleCount + DeltaRollCycleCount * n cycles, which gives 4, 8 and 12 for
    /// slots 0, 1 and 2, so the slots stop in index order.
    /// </summary>
    const int DeltaRollCycleCount = 4; //每个槽位依次+rollCycleCount
    /// <summary>
    /// The final cycles of a roll get negative slowdown indexes; ResetIconInRolling counts back 2 *
    /// this value steps from the reward texture.
    /// </summary>
    const int SlowdownCycleCount = 3; //停止前减速滚动圈数
    const float MinIconHalfRollDuration = 0.05f; //单圈时间的最小持续时间，就是纹理滚动的最高速度
    const float DeltaIconHalfRollDuration = 0.02f; //最后一个槽位减速滚动时，半圈持续时间的增量

    [Export] Node2D _reward;
    private Label _moneyCntLabel;
    Vector2 originalRewardPos;
	Node2D effectGlow1, effectGlow2, effectGlow3;
	Sprite2D rewardIcon, rewardBG;

    /// <summary>
    /// _reward is read here, so it must already be assigned in the inspector.
    /// </summary>
    public override void _Ready()
    {
        _slotIcons = new();
        _nextSlotIcons = new();
        _curSlotTextureIndexes = new();
        _rewardSlotTextureIndexes = new();

        foreach (var node in this.FindChildren("SlotIcon*", recursive: true, owned: true))
        {
            if (node is not Sprite2D icon) continue;
            _iconInitialPsnY = icon.Position.Y;
            // Kept in step with the texture set on the next line, so the first roll counts on from
            // 1.
            _curSlotTextureIndexes.Add(1);
            icon.Texture = _iconTextures[1];
            _slotIcons.Add(icon);
        }

        foreach (var node in this.FindChildren("NextSlotIcon*", recursive: true, owned: true))
        {
            if (node is not Sprite2D nextIcon) continue;
            _nextIconInitialPsnY = nextIcon.Position.Y;
            _nextSlotIcons.Add(nextIcon);
        }

        // Home position of the pop-up; PopupReward moves it back here before every show.
        originalRewardPos = _reward.Position;
        effectGlow1 = GetNode<Node2D>("Reward/GachaGlow1");
        effectGlow2 = GetNode<Node2D>("Reward/GachaGlow2");
        effectGlow3 = GetNode<Node2D>("Reward/GachaGlow3");
        rewardIcon = GetNode<Sprite2D>("Reward/itemIcon");
        rewardBG = GetNode<Sprite2D>("Reward/BG");
        _moneyCntLabel = GetNode<Label>("Reward/Label");
    }

    public override void _Input(InputEvent @event)
    {
        // Only a left press counts, and only while the hover flag from the lever's enter and exit
        // handlers is set.
        if (@event is InputEventMouseButton mouseEvt)
        {
            if (mouseEvt.ButtonIndex == MouseButton.Left && mouseEvt.Pressed)
            {
                if (_isHoveredOnLever)
                {
                    PullLever();
                }
            }
        }
    }

    void PullLever()
    {
        // Further pulls are ignored until EndRoll of the current roll clears the flag.
        if (_isRolling) return;
        _leverSprite.Play();

        // The reward must be chosen before the tweens are built, because their callbacks read
        // _rewardSlotTextureIndexes to steer each slot.
        UpdateReward();

        StartRoll();
    }

    //根据被拉动的摇杆位置和随机结果，确定本次的奖励效果
    void UpdateReward()
    {
        RewardPatternIndex = MathUtils.RandomIndexViaWeight(_targetIndexProbs);

        _rewardSlotTextureIndexes.Clear();
        // For the pair pattern this value picks the matching slots: 0 pairs slots 1 and 2, 1 pairs
        // slots 0 and 2, and 2 pairs slots 0 and 1.
        var sameCombinationRand = Random.Shared.Next(3);
        for (int i = 0; i < _slotIcons.Count; i++)
        {
            if (RewardPatternIndex < _iconTextures.Length)
            {
				_rewardSlotTextureIndexes.Add(RewardPatternIndex);
            }
            else if (RewardPatternIndex == _iconTextures.Length)
            {
                if (i == 0)
                {
                    _rewardSlotTextureIndexes.Add(MathUtils.RandomIndexViaWeight(_targetTextureProbs));
                }
                else if (i == 1)
                {
                    if (sameCombinationRand == 2)
                    {
                        _rewardSlotTextureIndexes.Add(_rewardSlotTextureIndexes[0]);
                    }
                    else
                    {
                        // Removes slot 0's texture weight so slot 1 differs. A pick at or after
                        // the removed position shifts up by one to get back the full index: with
                        // slot 0 on 3, a pick of 3 becomes 4.
                        float[] remainingProbs = _targetTextureProbs.Where((_, index) => index != _rewardSlotTextureIndexes[0]).ToArray();
                        var randIndex = MathUtils.RandomIndexViaWeight(remainingProbs);
                        _rewardSlotTextureIndexes.Add(randIndex < _rewardSlotTextureIndexes[0] ? randIndex : randIndex + 1);
                    }
                }
                else if (i == 2)
                {
                    if (sameCombinationRand == 0)
                    {
                        _rewardSlotTextureIndexes.Add(_rewardSlotTextureIndexes[1]);
                    }
                    else if (sameCombinationRand == 1)
                    {
                        _rewardSlotTextureIndexes.Add(_rewardSlotTextureIndexes[0]);
                    }
                    else
                    {
                        // Slot 1 already equals slot 0 here, so excluding slot 0's texture is
                        // enough to make slot 2 the odd one out.
                        float[] remainingProbs = _targetTextureProbs.Where((_, index) => index != _rewardSlotTextureIndexes[0]).ToArray();
                        var randIndex = MathUtils.RandomIndexViaWeight(remainingProbs);
                        _rewardSlotTextureIndexes.Add(randIndex < _rewardSlotTextureIndexes[0] ? randIndex : randIndex + 1);
                    }
                }
            }
            else
            {
                if (i == 0)
                {
                    _rewardSlotTextureIndexes.Add(MathUtils.RandomIndexViaWeight(_targetTextureProbs));
                }
                else if (i == 1)
                {
                    float[] remainingProbs = _targetTextureProbs.Where((_, index) => index != _rewardSlotTextureIndexes[0]).ToArray();
                    var randIndex = MathUtils.RandomIndexViaWeight(remainingProbs);
                    _rewardSlotTextureIndexes.Add(randIndex < _rewardSlotTextureIndexes[0] ? randIndex : randIndex + 1);
                }
                else
                {
                    // Removes both earlier textures so the third slot differs from both, then maps
                    // the pick back past each gap. With 2 and 5 removed, a pick of 1 stays 1, 2
                    // becomes 3 and 4 becomes 6.
                    var lowerIndex = Mathf.Min(_rewardSlotTextureIndexes[0], _rewardSlotTextureIndexes[1]);
                    var upperIndex = Mathf.Max(_rewardSlotTextureIndexes[0], _rewardSlotTextureIndexes[1]);
                    float[] remainingProbs = _targetTextureProbs.Where((_, index) => index != lowerIndex && index != upperIndex).ToArray();
                    var randIndex = MathUtils.RandomIndexViaWeight(remainingProbs);
                    _rewardSlotTextureIndexes.Add(randIndex < lowerIndex ? randIndex : randIndex + 1 < upperIndex ? randIndex + 1 : randIndex + 2);
                }
            }
        }

        GD.Print($"SlotMachine, reward pattern is {RewardPatternIndex}, sameCombinationRand is {sameCombinationRand}");
        for (int i = 0; i < _slotIcons.Count; i++)
        {
            GD.Print($"SlotMachine, reward index i is {_rewardSlotTextureIndexes[i]}");
        }
    }

    void StartRoll()
    {
        _isRolling = true;

        // The tweens run side by side; only the last slot's tween ends the roll.
        for (int i = 0; i < _slotIcons.Count; i++)
        {
            RollIcon(_slotIcons[i], _nextSlotIcons[i], i);
        }
    }

    void RollIcon(Sprite2D icon, Sprite2D nextIcon, int slotIndex)
    {
        // Only the last slot slows down and triggers EndRoll. It also has the most cycles, each at
        // least as long as anyone else's, so it finishes after the others.
        var isLastIcon = slotIndex == _slotIcons.Count - 1;
        var tween = CreateTween();
        tween.SetParallel(false);

        var rollCycleCount = MinRollCycleCount + DeltaRollCycleCount * slotIndex;

        for (int i = 0; i < rollCycleCount; i++)
        {
            // In the last SlowdownCycleCount cycles the index runs -1, -2, -3 (for 12 cycles, at i
            // = 9, 10 and 11); earlier cycles use i, which is never negative.
            var slowdownIndex = rollCycleCount - i <= SlowdownCycleCount ? rollCycleCount - i - 1 - SlowdownCycleCount : i;
			// Only the last slot uses the negative index, giving halves of 0.07, 0.09 and 0.11 s
			// over its final three cycles; every other half takes 0.05 s.
			var halfDuration = MinIconHalfRollDuration + (isLastIcon ? DeltaIconHalfRollDuration * (slowdownIndex < 0 ? -slowdownIndex : 0) : 0);
            // First half: the next sprite jumps above the slot with its new texture, then slides
            // into the rest position while the shown sprite slides down by the gap between the two
            // rows.
            tween.TweenCallback(Callable.From(() => ResetIconInRolling(nextIcon, slotIndex, slowdownIndex, true)));
            // icon.Position is read while the tween is built, so every target is the rest
            // position; each slide starts from wherever the preceding callback left the sprite.
            tween.TweenProperty(icon, "position", icon.Position + new Vector2(0, _nextIconInitialPsnY - _iconInitialPsnY), halfDuration);
            tween.Parallel().TweenProperty(nextIcon, "position", icon.Position, halfDuration);

            // Second half swaps the roles: the main sprite jumps above, takes the next texture and
            // slides back into place while the next sprite leaves downward, so each cycle advances
            // the texture twice.
            tween.TweenCallback(Callable.From(() => ResetIconInRolling(icon, slotIndex, slowdownIndex, false)));
            tween.TweenProperty(nextIcon, "position", icon.Position + new Vector2(0, _nextIconInitialPsnY - _iconInitialPsnY), halfDuration);
            tween.Parallel().TweenProperty(icon, "position", icon.Position, halfDuration);
        }

        // 归位的小弹跳
        tween.TweenProperty(icon, "position", icon.Position + new Vector2(0, 10), 0.1f);
        tween.TweenProperty(icon, "position", icon.Position, 0.1f);

        if (isLastIcon)
        {
            // EndRoll is queued only here, after the last slot's bounce.
            tween.TweenCallback(Callable.From(EndRoll));
        }
    }

    /// <summary>
    /// At the first half of the cycle with index -1, the counter is set 2 * SlowdownCycleCount - 1
    /// steps before the reward. The five resets that follow land on the reward at the final reset,
    /// which is on the main sprite.
    /// </summary>
    void ResetIconInRolling(Sprite2D icon, int slotIndex, int cycleCount, bool isFirstHalf)
    {
        icon.Position = new Vector2(icon.Position.X, -_nextIconInitialPsnY);
        var nextTextureIndex = _curSlotTextureIndexes[slotIndex] + 1;

        if (cycleCount == -1 & isFirstHalf)
        {
            // Adding _iconTextures.Length keeps the value non-negative before the modulo. For
            // example, reward 2 with 10 textures gives 7, then 8, 9, 0, 1 and 2.
            nextTextureIndex = _rewardSlotTextureIndexes[slotIndex] - SlowdownCycleCount * 2 + 1 + _iconTextures.Length;
        }

        nextTextureIndex %= _iconTextures.Length;

        // Stored so that the next reset on either sprite of this slot continues from here.
        _curSlotTextureIndexes[slotIndex] = nextTextureIndex;
        icon.Texture = _iconTextures[nextTextureIndex];
    }

    void EndRoll()
    {
        // 根据奖励等级、物品数量，添加具体的奖励物品
        var rewardPoolIndexesByPattern = new List<int>();
        int rewardItemId = GameItem.CoinId; // 999代表金币
        int rewardCount = 1;
        // Quality selects which of the three glows PopupReward shows.
        int popupQuality = 0;

		switch (RewardPatternIndex)
		{
			case 0:
                rewardPoolIndexesByPattern.Add(6106);
                rewardPoolIndexesByPattern.Add(6101);
                rewardPoolIndexesByPattern.Add(6103);
                rewardPoolIndexesByPattern.Add(6102);
                rewardPoolIndexesByPattern.Add(6105);
                // Only ids not yet in the profile's Unlocked map can be won; once all of them are
                // unlocked, the prize falls back to 5000 coins.
                var toffeePool = rewardPoolIndexesByPattern.Where(idx => !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(idx)).ToArray();
                if (toffeePool.Length == 0)
                {
                    rewardItemId = GameItem.CoinId;
                    rewardCount = 5000;
                }
                else
                {
                    rewardItemId = toffeePool[Random.Shared.Next(toffeePool.Length)];
                    rewardCount = 1;
                }
                popupQuality = 3;
                break;
            case 1:
                rewardPoolIndexesByPattern.Add(5290);
                rewardPoolIndexesByPattern.Add(5291);
                // Same rule as the pool above, with a 3000 coin fallback.
                var petPool = rewardPoolIndexesByPattern.Where(idx => !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(idx)).ToArray();
                if (petPool.Length == 0)
                {
                    rewardItemId = GameItem.CoinId;
                    rewardCount = 3000;
                }
                else
                {
                    rewardItemId = petPool[Random.Shared.Next(petPool.Length)];
                    rewardCount = 1;
                }
                popupQuality = 3;
                break;
            case 2:
                // Money
                rewardItemId = GameItem.CoinId;
                rewardCount = 2000;
                popupQuality = 2;
                break;
            case 3:
                rewardItemId = 8030;
                rewardCount = 1;
                popupQuality = 2;
                break;
            case 4:
                rewardItemId = 8011;
                rewardCount = 1;
                popupQuality = 2;
                break;
            case 5:
                rewardItemId = 8027;
                rewardCount = 1;
                popupQuality = 2;
                break;
            case 6:
                rewardItemId = 8010;
                rewardCount = 1;
                popupQuality = 2;
                break;
            case 7:
                rewardItemId = 8029;
                rewardCount = 1;
                popupQuality = 2;
                break;
            case 8:
                rewardItemId = 8012;
                rewardCount = 1;
                popupQuality = 2;
                break;
            case 9:
                rewardPoolIndexesByPattern.Add(90013);
                rewardPoolIndexesByPattern.Add(190014);
                rewardPoolIndexesByPattern.Add(190015);
                rewardPoolIndexesByPattern.Add(190016);
                // Same rule again, with a 200 coin fallback.
                var campingPool = rewardPoolIndexesByPattern.Where(idx => !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(idx)).ToArray();
                if (campingPool.Length == 0)
                {
                    rewardItemId = GameItem.CoinId;
                    rewardCount = 200;
                }
                else
                {
                    rewardItemId = campingPool[Random.Shared.Next(campingPool.Length)];
                    rewardCount = 1;
                }
                popupQuality = 2;
                break;
            case 10:
                rewardItemId = GameItem.CoinId;
                rewardCount = 20;
                popupQuality = 1;
                break;
            case 11:
                rewardItemId = GameItem.CoinId;
                rewardCount = 10;
                popupQuality = 1;
                break;
        }

        // The pop-up runs on its own timers; the crediting below happens at once.
        PopupReward(rewardItemId, rewardCount, popupQuality);

		if (rewardItemId == GameItem.CoinId) // 金币
		{
			SaveSystem.Instance.Money += rewardCount;
		}
		else
		{
			if (!GameData.Instance.TryGetGameItem(rewardItemId, out var rewardItem))
			{
				GD.PushError($"game item {rewardItemId} not found");
			}

			SaveSystem.Instance.CollectItem(rewardItem);
		}

        // Clearing the flag here lets a new pull start while the pop-up is still on screen.
        _leverSprite.Stop();
        _isRolling = false;
    }

    /// <summary>
    /// Sets the hover flag that _Input reads; a click counts only between enter and exit.
    /// </summary>
    private void OnLeverMouseEntered()
    {
        _isHoveredOnLever = true;
    }

    private void OnLeverMouseExited()
    {
        _isHoveredOnLever = false;
    }

    /// <summary>
    /// The pop-up starts at zero scale, waits 0.3 s, then grows over 0.4 s with a back transition
    /// that overshoots before settling. At 1.5 s it drops the decorations and flies over 0.2 s to
    /// the main menu's drone horn point, or to its home position if that view is not found.
    /// </summary>
    private async void PopupReward(int itemId, int count, int quality)
	{	
		_reward.Position = originalRewardPos;
        _reward.Scale = Vector2.Zero;
		rewardBG.Visible = true;
		_reward.Visible = true;
        // An unknown id leaves the textures from the previous pop-up in place.
        if (GameData.Instance.TryGetGameItem(itemId, out var csvItem))
        {
            rewardIcon.Texture = GD.Load<Texture2D>("res://textures/items/" + csvItem.icon + ".png");
            rewardBG.Texture = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{csvItem.rare}.png", null, ResourceLoader.CacheMode.Reuse);
        }
        effectGlow1.Visible = quality == 1;
        effectGlow2.Visible = quality == 2;
        effectGlow3.Visible = quality == 3;
        // The count label only appears for amounts above 1, so a single item shows no number.
        if (count > 1)
        {
			_moneyCntLabel.Text = count.ToString();
			_moneyCntLabel.Visible = true;
		}
        else
        {
            _moneyCntLabel.Visible = false;
		}
        
		float duration = 0.4f;
		Tween.EaseType ease = Tween.EaseType.Out;
		Tween.TransitionType trans = Tween.TransitionType.Back;

		Tween tween = this.CreateTween();
		tween.TweenInterval(0.3f);
		tween.TweenProperty(_reward, "scale", Vector2.One, duration)
			 .SetEase(ease)
			 .SetTrans(trans);

		// This delay runs alongside the scale tween, leaving about 0.8 s on screen after the
		// pop-up finishes growing.
		await Task.Delay(1500);

        rewardBG.Visible = effectGlow1.Visible = effectGlow2.Visible = effectGlow3.Visible = _moneyCntLabel.Visible = false;
		Vector2 endPoint = originalRewardPos;
		if (HUD.Instance.TryFindView("main_menu", out var view))
		{
            if (view is MainMenu mainMenu)
            {
				// Converts the target's global position into this node's local space for the
				// position tween.
				endPoint = ToLocal(mainMenu.DroneHornPoint.GlobalPosition);
			}
        }
        Tween flyTween = this.CreateTween();
		flyTween.TweenProperty(_reward, "position", endPoint, 0.2f);
        flyTween.TweenCallback(Callable.From(FlyFinished));
    }

    void FlyFinished()
    {
        // PopupReward makes the pop-up visible again on the next show.
        _reward.Visible = false;
    }

    public void OnCloseClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        Visible = false;
    }
}

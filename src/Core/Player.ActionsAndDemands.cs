/*
 * Runs the pet character's moment-to-moment behaviour: it queues timed actions, advances growth,
 * hunger, poo and health, raises and expires random demands, and lets the mouse drag the character
 * around. _Process is the hub. When not paused it refreshes the status bubble and info panel.
 * During an active drag it only moves the character and returns early; otherwise it runs state,
 * the action queue, demand expiry, the automatic intentions and UpdateProps in that order.
 * ProcessActionQueue starts CurrentAction when its startTime is unset, and once its endTime passes
 * it ends it, pops the queue and starts the next one. Deadlines use Unix wall-clock seconds, while
 * stat changes use frame delta.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.World;
using static SELVILOR.Core.World;

namespace SELVILOR.Core
{
	public partial class Player : Node2D
	{
		/// <summary>
		/// The bubble is created on the first call and reused afterwards. Each call picks the event
		/// pivot or the pill pivot, and PlayBubble receives the inverse of isEventPsn.
		/// </summary>
		public void PlayBubbleAnim(string iconPath, bool isEventPsn = false)
		{
			if (_bubbleAnimCtrl == null)
			{
				_bubbleAnimCtrl = _pillBubbleScene.Instantiate<Bubble>();
				AddChild(_bubbleAnimCtrl);
				_bubbleAnimCtrl.Position = isEventPsn ? AdultEventBubblePivot.Position : _adultPillBubblePivot.Position;
			}
			else
			{
				_bubbleAnimCtrl.Position = isEventPsn ? AdultEventBubblePivot.Position : _adultPillBubblePivot.Position;
				_bubbleAnimCtrl.Visible = true;
			}
			_bubbleAnimCtrl.PlayBubble(iconPath, !isEventPsn);
		}
		public bool PushPillQueue(GameItem healItem)
		{
			// Heal actions always set NeedLimit. IsPricedWithOff is true only when the discounted
			// price is below the list price. The result is whatever PushAction reports.
			return PushAction(new EggoAction { type = EggoActionType.Heal, duration = 2.0f, item = healItem, NeedLimit = true, IsPricedWithOff = healItem.PriceWithOff() < healItem.price }) ;
		}
		public bool PushToyQueue(GameItem item, bool isLimit = false)
		{
			EggoAction action = new EggoAction
			{
				type = EggoActionType.Play,
				duration = item.subCategory switch
				{
					"hand" => 7.5f,
					"ball" => 7.5f,
					"curtain" => 9.5f,
					"bubble" => 7.5f,
					_ => 5f,
				},
				item = item,
				NeedLimit = isLimit
			}
			;
			return PushAction(action);
		}
		public void PushExploreQueue(GameItem mapItem)
		{
			// The duration of 1200 is far longer than any other action. exploreAttribute is always
			// Strength, but the stat actually raised is chosen by item id in EndCurAction.
			PushAction(new EggoAction { type = EggoActionType.Explore, exploreAttribute = AttributeType.Strength, duration = 1200.0f, item = mapItem });
		}
		public void PushGoOutQueue(GameItem mapItem)
		{
			// The map id is remembered so that ProcessAutoGoOutIntention can later repeat the trip
			// to the same map.
			lastGoOutMapId = mapItem.id;
			PushAction(new EggoAction { type = EggoActionType.GoOut, duration = 1.5f, item = mapItem });
		}
		public void PushGoHomeQueue()
		{
			// The queue is cleared first, so going home replaces every pending action.
			ClearActionQueue();
			PushAction(new EggoAction { type = EggoActionType.GoHome, duration = 1.5f });
		}
		public void PushEnjoyFurnitureQueue(int furnitureIndex, Vector2 position)
		{
			PushAction(new EggoAction { type = EggoActionType.EnjoyFurniture, duration = 2.0f, furnitureIndex = furnitureIndex, furniturePosition = position });
		}
		private void OnHealFinished()
		{
			_healEfx.Stop();
			_healEfx.Visible = false;
			// Keeps the info panel visible for 2 more seconds through the _playerInfoHideTime
			// check in _Process.
			_playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
		}
		public bool PushFoodQueue(GameItem foodItem, bool isLimit = false)
		{
			EggoAction action = new EggoAction
			{
				type = EggoActionType.Eat,
				duration = 2,
				item = foodItem,
				NeedLimit = isLimit,
				IsPricedWithOff = foodItem.PriceWithOff() < foodItem.price
			};
			return PushAction(action);
		}
		public void Pause(bool pause)
		{
			// _paused stops _Process, BabyIllCheckTimer and DemandCheckTimer; UpdateProps has no
			// check of its own.
			_paused = pause;
		}
		public void UpdateProps(float dt)
		{
			// Adult and any other phase not listed use the normal growth speed.
			float growthIncreaseSpeed = NormalGrowthIncreaseSpeed;
			if (CurPhase == PlayerPhase.Egg)
			{
				growthIncreaseSpeed = EggGrowthIncreaseSpeed;
			}
			else if (CurPhase == PlayerPhase.Baby)
			{
				growthIncreaseSpeed = BabyGrowthIncreaseSpeed;
			}
			else if (CurPhase == PlayerPhase.Youth)
			{
				growthIncreaseSpeed = YouthGrowthIncreaseSpeed;
			}
			// Growth scales with the health fraction, so at half health and dt 0.1 the gain is
			// speed × 0.5 × 0.1.
			float finalGrowthSpeed = growthIncreaseSpeed * (HealthPoint / HealthPointMax);
			finalGrowthSpeed *= dt;
			// Before the marriage guide starts, growth ignores health and runs at the full phase
			// rate.
			if (GuideSystem.Instance.IsBeforeMarriageStart())
			{
				finalGrowthSpeed = growthIncreaseSpeed * dt;
			}
			GrowthPoint += finalGrowthSpeed;
			if (CurPhase != PlayerPhase.Egg)
			{
				float stomachDecreaseSpeed = GameData.Instance.GetStomachDecreaseSpeedByMinute(StomachPointMax) / 60f;
				if (GuideSystem.Instance.IsInTravelGuide() && _isInWild)
				{
					// During the travel guide, hunger is frozen while the character is in the
					// wild.
					stomachDecreaseSpeed = 0f;
				}
				StomachPoint -= stomachDecreaseSpeed * StomachPointMax * 0.01f * dt;
				// Low health takes priority over phase, so even a Baby or Youth poos at five times
				// the adult rate.
				float pooIncreaseSpeed = AdultPooPointIncreaseSpeed;
				if (IsHealthLow)
				{
					pooIncreaseSpeed = AdultPooPointIncreaseSpeed * 5;
				}
				else if (CurPhase == PlayerPhase.Baby)
				{
					pooIncreaseSpeed = BabyPooPointIncreaseSpeed;
				}
				else if (CurPhase == PlayerPhase.Youth)
				{
					pooIncreaseSpeed = YouthPooPointIncreaseSpeed;
				}
				// Poo builds in proportion to how full the stomach is; an empty stomach adds
				// nothing.
				_pooPoint += pooIncreaseSpeed * (StomachPoint / StomachPointMax) * dt;
				// At or below half stomach, health drains each second: 3% of max in the wild, or
				// StarveHealthDecreaseSpeed percent of max at home.
				if (StomachPoint <= 50 * StomachPointMax * 0.01f)
				{
					if (_isInWild)
					{
						HealthPoint -= 0.03f * HealthPointMax * dt;
					}
					else
					{
						HealthPoint -= StarveHealthDecreaseSpeed * HealthPointMax * 0.01f * dt;
					}
				}
			}
			// All stats are clamped after every change this frame; growth is capped at 100
			// whatever its maximum elsewhere.
			GrowthPoint = float.Clamp(GrowthPoint, 0, 100);
			StomachPoint = float.Clamp(StomachPoint, 0, StomachPointMax);
			_pooPoint = float.Clamp(_pooPoint, 0, PooPointMax);
			HealthPoint = float.Clamp(HealthPoint, 0, HealthPointMax);
			// Adults gain one Age per DemandExistDuration of accumulated frame time. The counter
			// resets to 0, so any overshoot past the threshold is dropped.
			if (CurPhase == PlayerPhase.Adult)
			{
				_agePoint += dt;
				if (_agePoint >= DemandExistDuration)
				{
					Age++;
					_agePoint = 0;
					GlobalSignals.Instance.EmitSignal(nameof(GlobalSignals.PlayerAgeChanged), Age);
				}
			}
		}
		/// <summary>
		/// Adds a fixed saveMoneySpeed per call, not per second, capped at saveMoneyMax, and adds
		/// nothing while health or stomach is low.
		/// </summary>
		public void SaveMoneyTimer()
		{
			if (IsHealthLow || IsStomachLow)
			{
				return;
			}
			float cm = CurrentSaveMoney;
			cm += saveMoneySpeed;
			if (cm >= saveMoneyMax)
			{
				cm = saveMoneyMax;
			}
			CurrentSaveMoney = cm;
		}
		/// <summary>
		/// An idle Baby drops a 20-value coin at most once every 10 wall-clock seconds.
		/// </summary>
		private void UpdateDropCoin()
		{
			if (CurPhase != PlayerPhase.Baby)
			{
				return;
			}
			if (CurState != PlayerState.Idle)
			{
				return;
			}
			var now = Time.GetUnixTimeFromSystem();
			if (now - _lastTimeDropCoin < 10)
			{
				return;
			}
			_lastTimeDropCoin = now;
			GenerateDropCoin(20);
		}
		/// <summary>
		/// The coin is added to the scene root, so once spawned at the pivot it no longer follows
		/// the player's transform.
		/// </summary>
		private void GenerateDropCoin(int money)
		{
			GameData.Instance.TryGetGameItem(GameItem.CoinId, out var itemData);
			var drop = DropCoinPrefab.Instantiate<DropCoin>();
			drop.GlobalPosition = _coinDropPivot.GlobalPosition;
			drop.SetData(itemData, money);
			GetTree().Root.AddChild(drop);
		}
		/// <summary>
		/// Releasing a mouse button during a drag ends it: the cursor is reset, the drag animation
		/// returns to Idle, and the ground is reset. _Process repeats the same steps when toilet
		/// brushing cancels a drag.
		/// </summary>
		public override void _Input(InputEvent @event)
		{
			base._Input(@event);
			if (@event is InputEventMouseButton mouseEvent)
			{
				if (!mouseEvent.Pressed && _isDragging)
				{
					_isDragging = false;
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
					if (_curSpine.IsState("yaohuang"))
						SetState(PlayerState.Idle);
					DragReleaseResetGround();
				}
			}
		}
		/// <summary>
		/// Makes the first drag sound play once each time the animation passes through the 0.08 to
		/// 0.15 window.
		/// </summary>
		private bool _isEggoDragingPlayed = false;
		public override void _Process(double delta)
		{
			if (_paused)
			{
				return;
			}
			if(!_isInWild)
				_itemInClaw.Visible = false;	//非打野时强行置false，便于在其他所有离开打野的情况下统一管理，增强健壮性。
			ProcessPlayerStatus();
			var now = Time.GetUnixTimeFromSystem();
			//鼠标进入蛋体或玩家信息面板的时候要显示玩家信息，但不希望只有鼠标进入面板才显示。
			//如：一个垂直玩家消息面板的UI在视口的右上角，视口下方有其他UI面板。垂直玩家消息面板的下方刚好就是其他UI面板，我们希望当玩家点击其他UI面板的时候，它能显示一定时间然后自动消失。
			//所以这里用两个条件判断。如果鼠标没在UI或Player上，玩家信息面板会在(_playerInfoHideTime - 该UI设定的显示时间)后消失，确保玩家信息不会长时间显示。

			bool showInfoByHideTime = now <= _playerInfoHideTime;
			bool showInfo = _mouseEnterShowInfo || showInfoByHideTime;
			// The click-area signal fires only on a visibility change, with 1 for shown and 0 for
			// hidden, so listeners get one event per toggle.
			if (!_playerInfo.Visible && showInfo)
			{
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.PlayerInfoToggle, 1);
			}
			else if (_playerInfo.Visible && !showInfo)
			{
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.PlayerInfoToggle, 0);
			}
			_playerInfo.Visible = showInfo;
			// A press counts as a drag only after 0.15 s. A shorter press falls through to normal
			// processing below.
			if (_isDragging && now - _startDraggingTime >= 0.15000000596046448 /* When it exceeds the duration(0.15)， drag really happened.*/ )
			{
				// A null delegate counts as false. A true result cancels the drag exactly as a
				// button release would.
				if (IsToiletBrushingQueried?.Invoke() == true)
				{
					_isDragging = false;
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
					if (_curSpine.IsState("yaohuang"))
						SetState(PlayerState.Idle);
					DragReleaseResetGround();
					return;
				}
				_playerInfo.Visible = false;
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Drag);
				// The new position is the drag-start position plus the mouse offset: start
				// (100,100) with the mouse moved (+50,-30) gives (150,70). It is clamped to the
				// two pivots only when both queries return a value.
				var newMousePos = GetViewport().GetMousePosition();
				var mouseGap = newMousePos - _dragStartMousePosition;
				var newPlayerPos = _dragStartPosition + mouseGap;
				var leftTop = PlayerPivotQueried?.Invoke(PlayerPivotEnum.DragLeftTop);
				var rightBottom = PlayerPivotQueried?.Invoke(PlayerPivotEnum.DragRightBottom);
				float final_x;
				float final_y;
				if (leftTop.HasValue && rightBottom.HasValue)
				{
					final_x = Math.Clamp(newPlayerPos.X, leftTop.Value.X, rightBottom.Value.X);
					final_y = Math.Clamp(newPlayerPos.Y, leftTop.Value.Y, rightBottom.Value.Y);
				}
				else
				{
					final_x = newPlayerPos.X;
					final_y = newPlayerPos.Y;
				}
				// Outside the Egg phase, shaking the character more than 200 px from the drag
				// start drops a 1-value coin at most every 0.3 s.
				if (CurPhase != PlayerPhase.Egg && now - _lastDragDropCoinTime > 0.30000001192092896f/* make it nagtive number or smaller number to disable temporary. */ && mouseGap.Length() > 200)
				{
					_lastDragDropCoinTime = now;
					GenerateDropCoin(1);
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TouchEggoDropCoin);
				}
				if (!_curSpine.IsState("yaohuang"))
				{
					_curSpine.SetAnimation("yaohuang");
				}
				if (CurPhase == PlayerPhase.Adult)
				{
					var curTime = _curSpine.GetEventTime();
					if (curTime > 0.08f && curTime <= 0.15f && _isEggoDragingPlayed == false)
					{
						_isEggoDragingPlayed = true;
						var GD_ACT_DRG_1 = "player/Act_Eggo_Drag_01.wav";
						SoundSystem.Instance.PlaySound(GD_ACT_DRG_1);
					}

					// Leaving the window re-arms the first sound for the next pass.
					if (curTime > 0.15f || curTime <= 0.08f)
					{
						_isEggoDragingPlayed = false;
					}
					SoundSystem.Instance.PlaySound("player/Act_Eggo_Drag_02.wav", 14, true);
				}
				GlobalPosition = new Vector2(final_x, final_y);
				// Returning here skips state, the queue, the intentions and UpdateProps, so stats
				// do not change while the character is dragged.
				return;
			}
			var dt = (float)delta;
			// Order matters: state updates before the queue, intentions push after the queue has
			// run, and stats update last.
			ProcessState(dt);
			ProcessActionQueue(dt);
			ProcessDemandIntention(dt);
			ProcessEnjoyFurnitureIntention();
			ProcessSleepIntention();
			ProcessPooIntention();
			ProcessAutoGoOutIntention();
			UpdateProps(dt);
		}
		/// <summary>
		/// Only one status bubble is shown, chosen by priority: money full, then low stomach (not
		/// wild, not Egg), then low health (not wild). A Baby uses its own anchor node.
		/// </summary>
		private void ProcessPlayerStatus()
		{
			string anchorPath;
			if (_currentSaveMoney >= saveMoneyMax)
			{
				statusBubble.Show(PlayerStatusBubble.BubbleInfo.MoneyFull);
				anchorPath = CurPhase switch
				{
					PlayerPhase.Baby => "PlayerStatusBubbleAnchorBaby",
					_ => "PlayerStatusBubbleAnchor",
				};
				statusBubble.GlobalPosition = GetNode<Node2D>(anchorPath).GlobalPosition;
			}
			else if (IsStomachLow && !IsInWild && CurPhase != PlayerPhase.Egg)
			{
				statusBubble.Show(PlayerStatusBubble.BubbleInfo.QuickFood);
				anchorPath = CurPhase switch
				{
					PlayerPhase.Baby => "PlayerStatusBubbleAnchorBaby",
					_ => "PlayerStatusBubbleAnchor",
				};
				statusBubble.GlobalPosition = GetNode<Node2D>(anchorPath).GlobalPosition;
			}
			else if (IsHealthLow && !IsInWild)
			{
				statusBubble.Show(PlayerStatusBubble.BubbleInfo.QuickHeal);
				anchorPath = CurPhase switch
				{
					PlayerPhase.Baby => "PlayerStatusBubbleAnchorBaby",
					_ => "PlayerStatusBubbleAnchor",
				};
				statusBubble.GlobalPosition = GetNode<Node2D>(anchorPath).GlobalPosition;
			}
			else
				statusBubble.Hide();
		}
		private bool IsSleepInActionQueue()
		{
			return _actionQueue.Any(a => a.type == EggoActionType.Sleep);
		}
		/// <summary>
		/// When called for an unpaused Baby, there is a 50% chance to lose 0.5% of max health.
		/// </summary>
		public void BabyIllCheckTimer()
		{
			if (CurPhase != PlayerPhase.Baby)
			{
				return;
			}
			if (_paused)
			{
				return;
			}
			var ill_random = Random.Shared.NextSingle();
			if (ill_random < 0.5f)
			{
				Log.Debug("[Player] BabyIllCheckTimer random ill");
				HealthPoint -= 0.5f * HealthPointMax * 0.01f;
			}
		}
		/// <summary>
		/// A demand appears only after GetDemandStartTime seconds since the last one vanished, plus
		/// a random extra up to GetDemandRadomMaxTime. The extra is drawn once per wait and kept in
		/// _lastDemandProp. For example, a Youth with a random 0.4 waits 15 + 2 = 17 s.
		/// </summary>
		public void DemandCheckTimer()
		{
			if (_paused)
			{
				return;
			}
			if (CurPhase == PlayerPhase.Egg)
			{
				return;
			}
			if (!IsAbleToRequestDemand())
			{
				return;
			}
			if (CurrentDemand != null)
			{
				return;
			}
			if (_isInWild)
			{
				return;
			}
			var now = Time.GetUnixTimeFromSystem();
			// Zero means no wait has started yet, so the wait is counted from this first check.
			if (_lastDemandDisappearTime == 0)
			{
				_lastDemandDisappearTime = now;
			}
			var delta = now - _lastDemandDisappearTime;
			var startTime = GetDemandStartTime();
			if (delta >= startTime)
			{
				if (_lastDemandProp <= 0)
				{
					var randomRatio = Random.Shared.NextSingle();
					_lastDemandProp = randomRatio * GetDemandRadomMaxTime();
				}
				if (delta >= startTime + _lastDemandProp)
				{
					_lastDemandProp = 0;
					RandomDemandAppear();
				}
			}
		}
		/// <summary>
		/// The Egg value of 0 is never used, because DemandCheckTimer returns early for Egg.
		/// </summary>
		private float GetDemandStartTime()
		{
			return CurPhase switch
			{
				PlayerPhase.Adult => 60f,
				PlayerPhase.Youth => 15f,
				PlayerPhase.Baby => 10f,
				_ => 0
			};
		}
		private float GetDemandRadomMaxTime()
		{
			return CurPhase switch
			{
				PlayerPhase.Adult => 60f,
				PlayerPhase.Youth => 5f,
				PlayerPhase.Baby => 5f,
				_ => 0
			};
		}
		/// <summary>
		/// Only handles expiry: an unmet demand vanishes as unsatisfied once endTime passes.
		/// </summary>
		private void ProcessDemandIntention(float dt)
		{
			var now = Time.GetUnixTimeFromSystem();
			if (CurrentDemand != null)
			{
				if (now >= CurrentDemand.endTime)
				{
					DemandDisappear(false);
				}
			}
		}
		/// <summary>
		/// Clearing CurrentDemand and stamping the time restarts the wait in DemandCheckTimer. On
		/// satisfaction, the heal effect is created and hooked to OnHealFinished the first time,
		/// and replayed on later calls.
		/// </summary>
		private void DemandDisappear(bool satisfied)
		{
			Log.Debug($"[Player] DemandDisappear satisfied: {satisfied}");
			demandBubble.Disappear(satisfied);
			CurrentDemand = null;
			_lastDemandDisappearTime = Time.GetUnixTimeFromSystem();
			if (satisfied)
			{
				if (_healEfx == null)
				{
					_healEfx = _healEfxScene.Instantiate<AnimatedSprite2D>();
					AddChild(_healEfx);
					_healEfx.Position = _healEfxPivot.Position;
					_healEfx.AnimationFinished += OnHealFinished;
				}
				else
				{
					_healEfx.Visible = true;
					_healEfx.Play();
				}
				_playerInfoHideTime = Time.GetUnixTimeFromSystem() + 2;
			}
		}
		/// <summary>
		/// Accepts decoration items not yet unlocked that pass the task and chest checks, carry the
		/// fixed shop unlock description, and are outer, inner, tie or head wear.
		/// </summary>
		private bool DemandClothFilter(GameItem item)
		{
			if (item.category != "decoration")
			{
				return false;
			}
			if (SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id))
			{
				return false;
			}
			if (!GameData.IsItemUnlockedViaTask(item))
			{
				return false;
			}
			if (!GameData.IsItemUnlockedViaChest(item))
			{
				return false;
			}
			if (item.unlockDescription != "商店")
			{
				return false;
			}
			if (item.subCategory != "outer" && item.subCategory != "inner" && item.subCategory != "tie" && item.subCategory != "head")
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Same checks as DemandClothFilter, except the subcategory must be one of the four room or
		/// background kinds.
		/// </summary>
		private bool DemandFurnitureFilter(GameItem item)
		{
			if (item.category != "decoration")
			{
				return false;
			}
			if (SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id))
			{
				return false;
			}
			if (!GameData.IsItemUnlockedViaTask(item))
			{
				return false;
			}
			if (!GameData.IsItemUnlockedViaChest(item))
			{
				return false;
			}
			if (item.unlockDescription != "商店")
			{
				return false;
			}
			if (item.subCategory != "bedroom" && item.subCategory != "livingroom" && item.subCategory != "bathroom" && item.subCategory != "background")
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Accepts any toy, except those with the gift unlock description that the profile has not
		/// yet unlocked.
		/// </summary>
		private bool DemandToyFilter(GameItem item)
		{
			if (item.category != "toy")
			{
				return false;
			}
			if (item.unlockDescription == "赠礼" && !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Any food item except ids 120 to 123.
		/// </summary>
		private bool RandomFoodSelectFilter(GameItem item)
		{
			return item.category == "food" && item.id != 120 && item.id != 121 && item.id != 122 && item.id != 123;
		}

		/// <summary>
		/// Builds an Eat demand directly, bypassing the random type choice in RandomDemandAppear.
		/// </summary>
		private void RandomDemandFoodAppear()
		{
			EggoDemand demand = new EggoDemand();
			demand.type = EggoDemondType.Eat;
			GameData.Instance.TryRandomSelectGameItem(RandomFoodSelectFilter, out demand.demondItem);
			demand.endTime = Time.GetUnixTimeFromSystem() + DemandExistDuration;
			DemandAppear(demand);
		}
		private void RandomDemandHealAppear()
		{
			EggoDemand demand = new EggoDemand();
			demand.type = EggoDemondType.Heal;
			GameData.Instance.TryRandomSelectGameItem(item => item.category == "heal", out demand.demondItem);
			demand.endTime = Time.GetUnixTimeFromSystem() + DemandExistDuration;
			DemandAppear(demand);
		}
		/// <summary>
		/// Each type in the list has an equal chance. Adults cannot get Play, and a Baby only gets
		/// Eat. If a Cloth or Furniture pick finds no matching item, the loop draws again.
		/// </summary>
		private void RandomDemandAppear()
		{
			while (true)
			{
				var weightList = new List<EggoDemondType> { EggoDemondType.Eat, EggoDemondType.Heal, EggoDemondType.Play, EggoDemondType.Cloth, EggoDemondType.Furniture, EggoDemondType.Touch };
				if (CurPhase == PlayerPhase.Adult)
				{
					weightList.Remove(EggoDemondType.Play);
				}
				else if (CurPhase == PlayerPhase.Baby)
				{
					weightList = [EggoDemondType.Eat];
				}
				var randIndex = Random.Shared.Next(0, weightList.Count);
				var randWeight = weightList.ElementAt(randIndex);
				var demand = new EggoDemand();
				demand.type = randWeight;
				switch (randWeight)
				{
					case EggoDemondType.Touch:
						break;
					case EggoDemondType.Eat:
						GameData.Instance.TryRandomSelectGameItem(RandomFoodSelectFilter, out demand.demondItem);
						break;
					case EggoDemondType.Heal:
						GameData.Instance.TryRandomSelectGameItem(item => item.category == "heal", out demand.demondItem);
						break;
					case EggoDemondType.Play:
						// Returning creates no demand. _lastDemandProp is already 0, so the next
						// DemandCheckTimer call draws a new delay and tries again.
						if (CurPhase == PlayerPhase.Baby)
						{
							return;
						}
						if (ToyPlayedCnt >= 10)
						{
							return;
						}
						GameData.Instance.TryRandomSelectGameItem(DemandToyFilter, out demand.demondItem);
						break;
					case EggoDemondType.Cloth:
						if (!GameData.Instance.TryRandomSelectGameItem(DemandClothFilter, out demand.demondItem))
						{
							weightList.Remove(EggoDemondType.Cloth);
							continue;
						}
						break;
					case EggoDemondType.Furniture:
						if (!GameData.Instance.TryRandomSelectGameItem(DemandFurnitureFilter, out demand.demondItem))
						{
							weightList.Remove(EggoDemondType.Furniture);
							continue;
						}

						break;
				}
				demand.endTime = Time.GetUnixTimeFromSystem() + DemandExistDuration;
				DemandAppear(demand);
				break;
			}
		}

		/// <summary>
		/// Setting CurrentDemand blocks DemandCheckTimer from raising another demand until
		/// DemandDisappear clears it.
		/// </summary>
		private void DemandAppear(EggoDemand demand)
		{
			Log.Debug($"[Player] DemandAppear demandType: {demand.type} itemId: {demand.demondItem?.id??0}");
			CurrentDemand = demand;
			demandBubble.SetData(demand);
			demandBubble.Appear();
		}
		/// <summary>
		/// Adults at home, 30 s or more after teleporting home, enjoy only the first newly placed
		/// decoration; any other entries are discarded by Clear.
		/// </summary>
		private void ProcessEnjoyFurnitureIntention()
		{
			if (IsInWild)
			{
				return;
			}
			if (CurPhase != PlayerPhase.Adult)
			{
				return;
			}
			if (newDecorationPlaced.Count <= 0)
			{
				return;
			}
			var now = Time.GetUnixTimeFromSystem();
			if (now - teleportHomeTime < 30)
			{
				return;
			}
			var furniturePair = newDecorationPlaced.First();
			PushEnjoyFurnitureQueue(furniturePair.Key, furniturePair.Value);
			newDecorationPlaced.Clear();
		}
		private void ProcessSleepIntention()
		{
			var now = Time.GetUnixTimeFromSystem();
			// Requires 300 s since _sleepStartTime and since arriving home, with no sleep or
			// go-out already queued. Resetting _lastSleepTimeLeft means a fresh, full-length
			// sleep.
			if (!IsInWild && CurPhase != PlayerPhase.Egg && CheckCanSleepBySleepStartTime() && now - teleportHomeTime >= 300.0 && !IsSleepInActionQueue() && !IsGoOutInActionQueue())
			{
				_lastSleepTimeLeft = 0;
				PushAction(new EggoAction { type = EggoActionType.Sleep, duration = _sleepActionDuration });
			}
		}
		private bool CheckCanSleepBySleepStartTime()
		{
			var now = Time.GetUnixTimeFromSystem();
			// Baby, Youth and Adult share the same 300 s threshold; Egg never sleeps this way.
			if (CurPhase == PlayerPhase.Baby || CurPhase == PlayerPhase.Youth)
			{
				return now - _sleepStartTime >= 300;
			}
			else if (CurPhase == PlayerPhase.Adult)
			{
				return now - _sleepStartTime >= 300;
			}
			return false;
		}
		private bool IsPooInActionQueue()
		{
			return _actionQueue.Any(a => a.type == EggoActionType.Poo);
		}
		/// <summary>
		/// True only while the current action is an unfinished GoOut; queued go-outs do not count.
		/// </summary>
		public bool IsGoingOut()
		{
			if (CurrentAction == null)
				return false;

			// 判断当前动作是否是“出门”且未完成
			if (CurrentAction.type == EggoActionType.GoOut)
			{
				if (!CurrentAction.IsFinished())
					return true;
			}
			return false;
		}

		// 检查队列中是否有出门动作
		public bool IsGoOutInActionQueue()
		{
			return _actionQueue.Any(a => a.type == EggoActionType.GoOut);
		}

		public bool IsGoHomeInActionQueue()
		{
			return _actionQueue.Any(a => a.type == EggoActionType.GoHome);
		}

		private void ProcessPooIntention()
		{
			if (!IsInWild && _pooPoint >= PooPointMax && GuideSystem.Instance.IsAbleToPoo() && !IsPooInActionQueue() && !IsGoOutInActionQueue())
			{
				// Youth and Adult poo actions last 6, and every other phase lasts 1.
				float duration = CurPhase switch { PlayerPhase.Youth=>6,PlayerPhase.Adult=>6,_=>1};
				PushAction(new EggoAction { type = EggoActionType.Poo, duration = duration });
			}
		}
		/// <summary>
		/// A healthy adult (stomach and health both at 80% or more), home for 300 s, repeats the
		/// trip to lastGoOutMapId if that item exists and the guide allows it.
		/// </summary>
		private void ProcessAutoGoOutIntention()
		{
			if (IsInWild)
				return;
			if (!IsAtHomeAfterTeleport)
				return;
			if (CurPhase != PlayerPhase.Adult)
			{
				return;
			}
			if (IsGoOutInActionQueue())
			{
				return;
			}
			if (StomachPoint < 80f * StomachPointMax * 0.01f)
			{
				return;
			}
			if (HealthPoint < 0.8f * HealthPointMax)
			{
				return;
			}
			var now = Time.GetUnixTimeFromSystem();
			if (now - teleportHomeTime < 300)
			{
				return;
			}
			if (GameData.Instance.TryGetGameItem(lastGoOutMapId, out var mapItem) && GuideSystem.Instance.CheckCanAutoGoOut())
			{
				PushGoOutQueue(mapItem);
			}
		}
		private void StartCurrentAction()
		{
			Log.Debug($"[Player] StartCurrentAction type: {CurrentAction.type} itemId: {CurrentAction.item?.id??0}");
			var now = Time.GetUnixTimeFromSystem();
			// A nonzero startTime marks the action as started, which ProcessActionQueue checks.
			CurrentAction.startTime = now;
			switch (CurrentAction.type)
			{
				case EggoActionType.Sleep:
					SetState(PlayerState.Sleep);
					break;
				case EggoActionType.Eat:
					SetState(PlayerState.Eat);
					break;
				case EggoActionType.Play:
					SetState(PlayerState.Play);
					break;
				case EggoActionType.Heal:
					SetState(PlayerState.Heal);
					break;
				case EggoActionType.Poo:
					SetState(PlayerState.Poo);
					break;
				case EggoActionType.GoOut:
					// Before teleporting, the queue is passed a predicate matching GoOut actions.
					ClearActionQueue(a => a.type == EggoActionType.GoOut);
					SetState(PlayerState.Teleport);
					Teleport?.Invoke();
					break;
				case EggoActionType.GoHome:
					SetState(PlayerState.Teleport);
					Teleport?.Invoke();
					break;
				case EggoActionType.Explore:
					break;

			}
		}
		private void EndCurAction()
		{
			if (CurrentAction != null)
			{
				// Only Explore has an end effect; the map item id picks the stat to raise, and any
				// other id raises nothing.
				switch (CurrentAction.type)
				{
					case EggoActionType.Explore:
						if (CurrentAction.item.id == 701)
						{
							++Strength;
						}
						else if (CurrentAction.item.id == 702)
						{
							++Intelligence;
						}
						break;
				}
			}
		}
		private void ProcessActionQueue(float dt)
		{
			// After a broken sleep, this countdown re-queues a sleep for the remaining
			// _lastSleepTimeLeft, unless a sleep is already queued.
			if (_breakSleepWaitDeltaTime > 0)
			{
				_breakSleepWaitDeltaTime -= dt;
				if (_breakSleepWaitDeltaTime <= 0)
				{
					if (!IsSleepInActionQueue())
					{
						PushAction(new EggoAction { type = EggoActionType.Sleep, duration = _lastSleepTimeLeft });
					}
				}
			}
			if (_actionQueue.Count <= 0)
			{
				return;
			}
			// 限制成年时的状态
			if (CurPhase == PlayerPhase.Adult && (CurState == PlayerState.Sleep || CurState==PlayerState.Teleport || CurState == PlayerState.Happy))
			{
				// 当处于新状态时，不继续处理动作
				return;
			}
			var now = Time.GetUnixTimeFromSystem();
			// An unset startTime means the action has not begun yet.
			if (CurrentAction.startTime <= 0)
			{
				StartCurrentAction();
			}
			else if (now >= CurrentAction.endTime)
			{
				EndCurAction();
				Log.Debug("[Player] Last action over, pop action");
				PopAction();
				// The next action starts in the same frame, so there is no idle gap between queued
				// actions.
				if (_actionQueue.Count > 0)
				{
					StartCurrentAction();
				}
			}
		}
	}
}

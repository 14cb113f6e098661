/*
 * Drives a linear in-game tutorial. listGuideDatas is an ordered script of talk and quest steps,
 * and the index of the active step lives in the saved profile, so progress survives reloads.
 * ShowGuideStep presents the step at that index: it shows translated talk text or sets up the
 * step's quest, then applies per-mark side effects such as opening windows or toggling buttons.
 * _Ready subscribes many gameplay signals; most handlers call FinishQuestStep, which advances only
 * when the active quest's id matches, and clicks advance skippable talk steps. Other systems query
 * progress through the Is/Can/Check methods, which compare the step against indices that
 * InitSpecialStep resolves from marks.
 */
using Godot;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SELVILOR.Misc;
using SELVILOR.UI;

namespace SELVILOR.Core
{
	public partial class GuideSystem : Node
	{
		private const int WaitForOpenShop = 6;

		private const int HouseDecorationStep = 7;

		/// <summary>
		/// True from one step before MarriageStartStep through MarriageEndStep inclusive. With this
		/// script InitSpecialStep sets these to 37 and 41, so steps 36 (the OpenLobby talk) to 41
		/// count as the lobby marriage part.
		/// </summary>
		public bool IsGuideInLobbyMarriage()
		{
			bool flag = this.currentStep >= this.MarriageStartStep - 1 && this.currentStep <= this.MarriageEndStep;
			Log.Debug(string.Format("GuideSystem.IsGuideInLobbyMarriage currentStep:{0} MarriageStartStep:{1} MarriageEndStep:{2} ret:{3}", new object[]
			{
				this.currentStep,
				this.MarriageStartStep,
				this.MarriageEndStep,
				flag
			}));
			return flag;
		}

		/// <summary>
		/// IncreaseStepAndSave does not clamp the counter, so after the last step it can reach or
		/// pass listGuideDatas.Count; finished therefore means at or beyond the count, not equal to
		/// it.
		/// </summary>
		public bool IsGuideFinished()
		{
			return this.currentStep >= this.listGuideDatas.Count;
		}

		/// <summary>
		/// Registers this node as the shared Instance, subscribes to gameplay signals (some as C#
		/// events, others through Connect with Callables) and resolves the marked step indices. It
		/// does not show a step; that waits for GameLoaded.
		/// </summary>
		public override void _Ready()
		{
			// Times the setup for the debug log at the end.
			System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
			stopwatch.Start();
			base._Ready();
			GuideSystem.Instance = this;
			GD.Print(string.Format("GuideSystem Ready guide step: {0}", SaveSystem.Instance.CurProfile.step));
			GlobalSignals.Instance.PlayerPhaseChanged += this.OnPlayerPhaseChanged;
			GlobalSignals.Instance.BagChanged += this.OnBagChanged;
			GlobalSignals.Instance.PlayerBuyFood += this.OnPlayerBuyFood;
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyHeal, Callable.From<int>(new Action<int>(this.OnPlayerBuyHeal)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyFurniture, Callable.From<int>(new Action<int>(this.OnPlayerBuyFurniture)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyCloth, Callable.From<int>(new Action<int>(this.OnPlayerBuyCloth)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.DragWindowBegan, Callable.From(new Action(this.OnDragWindowBegan)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ExitHomeEditMode, Callable.From(new Action(this.OnExitHomeEditMode)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.TouchEggoDropCoin, Callable.From(new Action(this.OnTouchEggoDropCoin)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.CleanPoo, Callable.From(new Action(this.OnCleanPoo)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ChestOpened, Callable.From(new Action(this.OnChestOpened)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.TrashSold, Callable.From(new Action(this.OnTrashSold)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ClothChanged, Callable.From(new Action(this.OnClothChanged)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.LobbyEntered, Callable.From(new Action(this.OnLobbyEntered)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.MarriageSelected, Callable.From(new Action(this.OnMarriageSelected)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.FamilyTreeOpened, Callable.From(new Action(this.OnFamilyTreeOpened)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.EggoPoo, Callable.From(new Action(this.OnEggoPoo)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ChestFound, Callable.From(new Action(this.OnChestFound)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PickUpInWild, Callable.From<int>(new Action<int>(this.OnPickUpInWild)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayToy, Callable.From(new Action(this.OnPlayToy)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.BrushToilet, Callable.From(new Action(this.OnBrushToilet)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerGoOut, Callable.From(new Action(this.OnPlayerGoOut)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.CollectionOpened, Callable.From(new Action(this.OnCollectionOpened)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerGoHome, Callable.From(new Action(this.OnPlayerGoHome)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.NPCVisit, Callable.From(new Action(this.OnNPCVisit)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.NPCTaskFinish, Callable.From(new Action(this.OnNPCTaskFinish)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.OpenSaveWindow, Callable.From(new Action(this.OnOpenSaveWindow)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.FindNPCInWild, Callable.From(new Action(this.OnFindNPCInWild)), 0);
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.HomeDecorationChanged, Callable.From<int, bool>(new Action<int, bool>(this.OnHomeDecorationChanged)), 0);
			GlobalSignals.Instance.ViewOpened += this.OnViewOpened;
			GlobalSignals.Instance.LobbyGiftSent += this.OnLobbyGiftSent;
			GlobalSignals.Instance.LobbyLike100 += this.OnLobbyLike100;
			GlobalSignals.Instance.OpenEggGiftBox += this.OnOpenEggGiftGox;
			GlobalSignals.Instance.SpeedUp += this.OnSpeedUp;
			GlobalSignals.Instance.DrawingUsed += this.OnDrawingUsed;
			GlobalSignals.Instance.NPCCollectionOpened += this.NPCCollectionOpened;
			GlobalSignals.Instance.MarriageGachaEggoConfirm += this.OnMarriageGachaEggoConfirm;
			GlobalSignals.Instance.MarriageGachaEggoHatched += this.OnMarriageGachaEggoHatched;
			GlobalSignals.Instance.EggoGeneEdited += this.OnEggoGeneEdited;
			GlobalSignals.Instance.GameLoaded += this.OnGameLoaded;
			// Runs after the field initializers and before any step is shown, because the
			// step-index fields it overwrites drive the handlers and the Is/Can checks.
			this.InitSpecialStep();
			stopwatch.Stop();
			Log.Debug(string.Format("[GuideSystem] time: {0} ms", stopwatch.ElapsedMilliseconds));
		}

		private void OnGameLoaded()
		{
			// Showing is deferred through CoReadyGuideStep rather than done inside the GameLoaded
			// handler.
			this.CoReadyGuideStep();
		}

		public override void _ExitTree()
		{
			base._ExitTree();
		}

		/// <summary>
		/// Counts curCDDeltaTime down by frame time and calls OnCdEnd once when it crosses zero.
		/// The value then stays at or below zero, so the outer check stops further calls until a
		/// positive value is set again. Example: 0.5 s left and a 0.6 s frame gives -0.1 and one
		/// OnCdEnd.
		/// </summary>
		public override void _Process(double delta)
		{
			if (this.curCDDeltaTime > 0f)
			{
				this.curCDDeltaTime -= (float)delta;
				if (this.curCDDeltaTime <= 0f)
				{
					this.OnCdEnd();
				}
			}
		}

		/// <summary>
		/// Acts on whichever step is current when the countdown ends. A LongTimeTravel step
		/// finishes the travel quest. A GoHome step queues a trip home unless the player is already
		/// going out or a go-home action is queued, so repeated countdowns do not stack duplicate
		/// actions.
		/// </summary>
		private void OnCdEnd()
		{
			if (this.currentStep < this.listGuideDatas.Count)
			{
				GuideSystem.GuideData guideData = this.listGuideDatas[this.currentStep];
				if (guideData == null)
				{
					return;
				}
				switch (guideData.Mark)
				{
				case GuideSystem.EGuideMark.LongTimeTravel:
					this.FinishQuestStep("eggo_travel_quest");
					return;
				case GuideSystem.EGuideMark.GoHome:
					if (Player.Instance.IsGoingOut())
					{
						return;
					}
					if (Player.Instance.IsGoHomeInActionQueue())
					{
						return;
					}
					Player.Instance.PushGoHomeQueue();
					return;
				default:
					return;
				}
			}
		}

		/// <summary>
		/// Scans the script once and records, for each mark it handles, the index of the step
		/// carrying it; a later duplicate mark would overwrite an earlier one. Fields whose mark
		/// never appears keep their initial value. Example: the Poo mark sits on the
		/// clean_shit_quest step at index 7, so CleanShitQuestStep becomes 7 in place of 11.
		/// </summary>
		private void InitSpecialStep()
		{
			for (int i = 0; i < this.listGuideDatas.Count; i++)
			{
				GuideSystem.GuideData guideData = this.listGuideDatas[i];
				if (guideData != null)
				{
					switch (guideData.Mark)
					{
					case GuideSystem.EGuideMark.Poo:
						this.CleanShitQuestStep = i;
						break;
					case GuideSystem.EGuideMark.GoOut:
						this.GoOutStep = i;
						break;
					case GuideSystem.EGuideMark.OpenChest:
						this.OpenChestQuestStep = i;
						break;
					case GuideSystem.EGuideMark.WaitForHatch:
						this.WaitForHatchStep = i;
						break;
					case GuideSystem.EGuideMark.PlayToy:
						this.PlayToyStep = i;
						break;
					case GuideSystem.EGuideMark.BrushToilet:
						this.BrushToiletStep = i;
						break;
					case GuideSystem.EGuideMark.FirstQuest:
						this.FirstQuestStartStep = i;
						break;
					case GuideSystem.EGuideMark.WaitGrowUpToYouth:
						this.WaitGrowupToYouthStep = i;
						break;
					case GuideSystem.EGuideMark.GrowUpToAdult:
						this.GrowupToAdultStep = i;
						break;
					case GuideSystem.EGuideMark.GrowUpToYouth:
						this.GrowupToYouthStep = i;
						break;
					case GuideSystem.EGuideMark.WaitGrowUpToAdult:
						this.WaitGrowupToAdultStep = i;
						break;
					case GuideSystem.EGuideMark.Decoration:
						this.DecorationStep = i;
						break;
					case GuideSystem.EGuideMark.MarriageStart:
						this.MarriageStartStep = i;
						break;
					case GuideSystem.EGuideMark.MarriageQuestStart:
						this.MarriageQuestStartStep = i;
						break;
					case GuideSystem.EGuideMark.MarriageQuestEnd:
						this.MarriageEndStep = i;
						break;
					case GuideSystem.EGuideMark.DragEggo:
						this.DragEggoStep = i;
						break;
					case GuideSystem.EGuideMark.LongTimeTravel:
						this.LongTimeTravelStep = i;
						break;
					case GuideSystem.EGuideMark.GoHome:
						this.GoHomeStep = i;
						break;
					case GuideSystem.EGuideMark.NPCVisit:
						this.NpcVisitStep = i;
						break;
					case GuideSystem.EGuideMark.NPCTask:
						this.NpcTaskStep = i;
						break;
					case GuideSystem.EGuideMark.OpenSaveUI:
						this.OpenSaveUIStep = i;
						break;
					case GuideSystem.EGuideMark.FindBear:
						this.FindBearStep = i;
						break;
					case GuideSystem.EGuideMark.OpenBearChest:
						this.OpenBearChestStep = i;
						break;
					case GuideSystem.EGuideMark.TravelGuideEnd:
						this.TravelGuideEndStep = i;
						break;
					case GuideSystem.EGuideMark.OpenBag:
						this.OpenBagStep = i;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Completes the active quest only when its id matches questId, so the signal handlers can
		/// call this unconditionally and events unrelated to the current step do nothing.
		/// currentQuest is cleared before MainMenu.FinishQuest runs, so a repeat of the same event
		/// while completion is pending no longer matches. The step advances and the next one shows
		/// only inside the callback passed to FinishQuest.
		/// </summary>
		private void FinishQuestStep(string questId)
		{
			GD.Print("FinishQuestStep questId: " + questId);
			if (this.currentQuest == null)
			{
				return;
			}
			if (this.currentQuest.id != questId)
			{
				return;
			}
			this.currentQuest = null;
			this.mainMenu.FinishQuest(delegate
			{
				this.IncreaseStepAndSave();
				this.ShowGuideStep();
			});
		}

		/// <summary>
		/// Awaits Task.Yield twice so ShowGuideStep runs in later continuations instead of inside
		/// the GameLoaded emission. As async void, callers cannot await it.
		/// </summary>
		private async void CoReadyGuideStep()
		{
			await Task.Yield();
			await Task.Yield();
			this.ShowGuideStep();
		}

		/// <summary>
		/// Presents the step at currentStep in two passes: Type decides whether to show talk text
		/// or set up a quest, then Mark applies extra side effects. Past the end of the script
		/// nothing is shown, but the lobby checks at the bottom still run against any quest left
		/// active.
		/// </summary>
		private void ShowGuideStep()
		{
			if (this.currentStep < this.listGuideDatas.Count)
			{
				var guideData = this.listGuideDatas[this.currentStep];
				Log.Debug($"[GuideSystem] Show guide step: {this.currentStep} curGuide: {guideData.ToString()}");
				if (guideData != null)
				{
					GuideSystem.EGuideMark mark = guideData.Mark;
					// A PlayToy step makes the toy button visible before its quest is set up.
					if (mark == GuideSystem.EGuideMark.PlayToy)
					{
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetToyButtonVisible, new Variant[] { true });
					}

					switch (guideData.Type)
					{
					case GuideSystem.EGuideType.Talk:
					{
						// TalkStr is a translation key; the translated text may carry an
						// {EggoName} placeholder, which is filled from the current save's name.
						string value = base.Tr(guideData.TalkStr, null);
						string text = value.Replace("{EggoName}", SaveSystem.Instance.CurSave.Name);
						this.mainMenu.ShowTalk(text);
						break;
					}
					case GuideSystem.EGuideType.Quest:
						// A passive quest step shows no quest and clears any previous one. A
						// gameplay event activates it later, as OnPickUpInWild does for
						// eggo_openbag_quest and OnChestFound does for open_chest_quest.
						if (guideData.IsPassive)
						{
							this.currentQuest = null;
							this.mainMenu.SetQuestData(null);
						}
						else
						{
							this.ActivateQuest(guideData.QuestId);
						}
						break;
					}
					switch (guideData.Mark)
					{
					// The opening step plays the world entrance tween. Only when it ends does it
					// show the first talk line and set canOpenEggGiftBox, which gates
					// OnOpenEggGiftGox. This step has no Type and cannot be skipped by click, so
					// opening the gift box is what advances it.
					case GuideSystem.EGuideMark.PlayGuideEnter:
					{
						World world = base.GetNode<World>("/root/Main/World");
						Godot.Tween tween = world.GuideWorldEntrance();
						tween.TweenCallback(Callable.From(() =>
						{
							GD.Print("GuideWorldEntrance completed");
							this.mainMenu.ShowTalk(base.Tr("GuideTalkLine1", null));
							this.canOpenEggGiftBox = true;
						}));
						break;
					}
					case GuideSystem.EGuideMark.OpenGuideWindow1:
						HUD.Instance.Open("guide_window", 1);
						break;
					case GuideSystem.EGuideMark.OpenGuideWindow2:
						HUD.Instance.Open("guide_window", 2);
						// The second guide window also closes the save window if it is open.
						if (HUD.Instance.IsOpen("save_window"))
						{
							HUD.Instance.Close("save_window");
						}
						break;
					case GuideSystem.EGuideMark.OpenSetName:
						this.OpenSetName();
						break;
					// Poo and BrushToilet steps fill PooPoint to PooPointMax, and the grow-up
					// steps set GrowthPoint to 100, at the moment the step is shown.
					case GuideSystem.EGuideMark.Poo:
						Player.Instance.PooPoint = Player.Instance.PooPointMax;
						break;
					case GuideSystem.EGuideMark.FirstQuest:
						break;
					case GuideSystem.EGuideMark.GrowUpToYouth:
						Player.Instance.GrowthPoint = 100f;
						break;
					case GuideSystem.EGuideMark.GrowUpToAdult:
						Player.Instance.GrowthPoint = 100f;
						break;
					case GuideSystem.EGuideMark.BrushToilet:
						Player.Instance.PooPoint = Player.Instance.PooPointMax;
						break;
					case GuideSystem.EGuideMark.OpenGuideWindow4:
						break;
					// The travel part begins by showing the go-out button and hiding the go-home
					// button; TravelGuideEnd shows the go-home button again.
					case GuideSystem.EGuideMark.TravelGuideStart:
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetGoOutBtnVisible, new Variant[] { true });
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetGoHomeBtnVisible, new Variant[] { false });
						break;
					case GuideSystem.EGuideMark.TravelGuideEnd:
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetGoHomeBtnVisible, new Variant[] { true });
						break;
					case GuideSystem.EGuideMark.NPCVisit:
						break;
					case GuideSystem.EGuideMark.FindFriend:
						break;
					// These marks emit requests to other systems when their step is shown; the
					// guide itself waits for the resulting gameplay signals.
					case GuideSystem.EGuideMark.OpenBag:
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TryToPickTrash);
						break;
					case GuideSystem.EGuideMark.OpenChest:
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TryToPickChest);
						break;
					case GuideSystem.EGuideMark.FindBear:
						GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TryToFindNpc);
						break;
					case GuideSystem.EGuideMark.WaitGrowUpToYouth:
					case GuideSystem.EGuideMark.WaitGrowUpToAdult:
					case GuideSystem.EGuideMark.GoOut:
					case GuideSystem.EGuideMark.SellTrash:
					case GuideSystem.EGuideMark.NPCTask:
					case GuideSystem.EGuideMark.OpenSaveUI:
					case GuideSystem.EGuideMark.OpenBearChest:
						break;
					case GuideSystem.EGuideMark.OpenLobby:
						break;
					}
				}
			}
			// The lobby marriage and like-100 events may fire before their quest becomes current.
			// alreadyMarriaged and alreadyLike100 remember them, so the quest completes as soon as
			// it is shown.
			if (this.currentQuest != null)
			{
				if (this.currentQuest.id == "lobby_choose_quest" && this.alreadyMarriaged)
				{
					GD.Print("You are already married");
					this.FinishQuestStep("lobby_choose_quest");
				}
				if (this.currentQuest.id == "lobby_like_quest" && this.alreadyLike100)
				{
					GD.Print("You are already like 100");
					this.FinishQuestStep("lobby_like_quest");
				}
			}
		}

		/// <summary>
		/// Does nothing when GameData has no quest with this id, which leaves currentQuest
		/// unchanged. Otherwise the quest becomes current, is pushed to MainMenu when that view is
		/// found, and GuideEnter is emitted with the id.
		/// </summary>
		public void ActivateQuest(string questId)
		{
			Quest quest;
			if (GameData.Instance.TryFindQuest(questId, out quest))
			{
				this.currentQuest = quest;
				MainMenu mainMenu = this.mainMenu;
				if (mainMenu != null)
				{
					mainMenu.SetQuestData(quest);
				}
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.GuideEnter, new Variant[] { questId });
			}
		}

		/// <summary>
		/// Step 0 is the PlayGuideEnter opening in the script.
		/// </summary>
		public bool IsInOpeningStep()
		{
			return this.currentStep == 0;
		}

		public bool IsMarriageConfirmEggo()
		{
			// The bounds check comes first because currentGuide indexes the list without one.
			return this.currentStep < this.listGuideDatas.Count && this.currentGuide.Mark == GuideSystem.EGuideMark.MarriageConfirmEggo;
		}

		/// <summary>
		/// Growth is allowed once the script is finished or the step reaches the GrowUpToYouth
		/// step, index 12 in this script. IsAbleToGrowUpToAdult does the same with the
		/// GrowUpToAdult step, index 19.
		/// </summary>
		public bool IsAbleToGrowUpToYouth()
		{
			return this.currentStep >= this.listGuideDatas.Count || this.currentStep >= this.GrowupToYouthStep;
		}

		public bool IsAbleToGrowUpToAdult()
		{
			return this.currentStep >= this.listGuideDatas.Count || this.currentStep >= this.GrowupToAdultStep;
		}

		/// <summary>
		/// Hatching is allowed from the WaitForHatch step, index 2. The gates below compare the
		/// counter against their resolved step the same way, and stay true after the script ends
		/// because IncreaseStepAndSave only increments the counter.
		/// </summary>
		public bool IsAbleToClickHatch()
		{
			return this.currentStep >= this.WaitForHatchStep;
		}

		public bool IsAbleToOpenMainMenu()
		{
			return this.currentStep >= this.FirstQuestStartStep;
		}

		public bool IsAbleToPoo()
		{
			return this.currentStep >= this.CleanShitQuestStep;
		}

		public bool IsAfterDecorationStep()
		{
			return this.currentStep >= this.DecorationStep;
		}

		/// <summary>
		/// Inclusive the other way: true through the MarriageStart step itself (37 in this script)
		/// and false after it.
		/// </summary>
		public bool IsBeforeMarriageStart()
		{
			return this.currentStep <= this.MarriageStartStep;
		}

		/// <summary>
		/// Advances the script on a click only when MainMenu is found, reports neither IsTalking
		/// nor IsGuiding, and the step allows it: either a CanBeSkip step of any type or a Talk
		/// step left at Default. Example: step 4 (Talk, Default) advances; step 2 (Talk,
		/// CanNotSkip) and step 5 (Quest, Default) do not, so quest steps wait for their event.
		/// </summary>
		private void OnLeftButtonClicked()
		{
			if (this.mainMenu == null)
			{
				return;
			}
			if (this.mainMenu.IsTalking)
			{
				return;
			}
			if (this.mainMenu.IsGuiding)
			{
				return;
			}
			if (this.currentStep >= this.listGuideDatas.Count)
			{
				return;
			}
			GuideSystem.GuideData guideData = this.listGuideDatas[this.currentStep];
			if (guideData.SkipType == GuideSystem.GuideSkipType.CanBeSkip || (guideData.Type == GuideSystem.EGuideType.Talk && guideData.SkipType == GuideSystem.GuideSkipType.Default))
			{
				Log.Debug("[GuideSystem] OnLeftButtonClicked go next step");
				this.IncreaseStepAndSave();
				this.ShowGuideStep();
			}
		}

		/// <summary>
		/// _Input receives every left-button press before GUI controls handle it, so a press on any
		/// button also counts as a click here. Releases are filtered out by Pressed.
		/// </summary>
		public override void _Input(InputEvent @event)
		{
			base._Input(@event);
			InputEventMouseButton inputEventMouseButton = @event as InputEventMouseButton;
			if (inputEventMouseButton != null && inputEventMouseButton.ButtonIndex == MouseButton.Left && inputEventMouseButton.Pressed)
			{
				this.OnLeftButtonClicked();
			}
		}

		/// <summary>
		/// The step lives in the current profile, so currentStep changes with it, and the whole
		/// save is written on every advance. No upper clamp is applied, so the counter can pass the
		/// last index, which IsGuideFinished treats as done.
		/// </summary>
		private void IncreaseStepAndSave()
		{
			SaveSystem.Instance.CurProfile.step++;
			GD.Print(string.Format("GuideSystem IncreaseStepAndSave step: {0}", SaveSystem.Instance.CurProfile.step));
			SaveSystem.Instance.SaveCurSave();
		}

		public bool CheckNeedShowCD()
		{
			return this.currentStep == this.LongTimeTravelStep;
		}

		/// <summary>
		/// Returns the remaining countdown formatted by GetTimeString while it is positive, and an
		/// empty string otherwise.
		/// </summary>
		public string GetGuideCDText()
		{
			if (this.curCDDeltaTime > 0f)
			{
				return this.curCDDeltaTime.GetTimeString();
			}
			return "";
		}

		/// <summary>
		/// Progress is read from the saved profile, so the toy plays counted by OnPlayToy survive
		/// reloads; the total is toyPlayTotal.
		/// </summary>
		public int GetQuestProgress()
		{
			return SaveSystem.Instance.CurProfile.toyPlayProgress;
		}

		public int GetQuestTotal()
		{
			return this.toyPlayTotal;
		}

		public bool CheckIsGuideFindBearStep()
		{
			return this.currentStep == this.FindBearStep;
		}

		public bool CheckIsNpcVisitStep()
		{
			return this.currentStep == this.NpcVisitStep;
		}

		public bool CheckCanAutoGoOut()
		{
			return this.IsGuideFinished();
		}

		public bool CanShowToyButton()
		{
			return this.currentStep >= this.PlayToyStep;
		}

		/// <summary>
		/// The travel guide spans every step before TravelGuideEnd, which is index 35 here.
		/// </summary>
		public bool IsInTravelGuide()
		{
			return this.currentStep < this.TravelGuideEndStep;
		}

		public bool CanShowGoOutButton()
		{
			return this.currentStep >= this.GoOutStep;
		}

		public bool CheckSaveWindowQuestIsFinished()
		{
			return this.currentStep >= this.OpenSaveUIStep;
		}

		private void OnBagChanged()
		{
		}

		/// <summary>
		/// newPhase arrives as an int and is cast to Player.PlayerPhase; oldPhase is not consulted.
		/// The unskippable WaitForHatch step (index 2) advances only when the new phase is Baby
		/// while that step is current.
		/// </summary>
		private void OnPlayerPhaseChanged(int oldPhase, int newPhase)
		{
			Player.PlayerPhase phase = (Player.PlayerPhase)newPhase;
			if (phase == Player.PlayerPhase.Baby)
			{
				if (this.currentStep == this.WaitForHatchStep)
				{
					this.IncreaseStepAndSave();
					this.ShowGuideStep();
				}
			}
		}

		/// <summary>
		/// Each of these handlers finishes one fixed quest id. FinishQuestStep ignores the call
		/// unless that quest is the active one, so buying food outside the hunger_quest step has no
		/// effect.
		/// </summary>
		private void OnPlayerBuyFood(int foodItemId)
		{
			this.FinishQuestStep("hunger_quest");
		}

		private void OnPlayerBuyHeal(int healItemId)
		{
			this.FinishQuestStep("ill_quest");
		}

		private void OnPlayerBuyFurniture(int itemId)
		{
			this.FinishQuestStep("buy_furniture_quest");
		}

		private void OnPlayerBuyCloth(int itemId)
		{
			this.FinishQuestStep("buy_cloth_quest");
		}

		private void OnDragWindowBegan()
		{
			this.FinishQuestStep("drag_quest");
		}

		private void OnExitHomeEditMode()
		{
			this.FinishQuestStep("edit_home_quest");
		}

		private void OnTouchEggoDropCoin()
		{
			this.FinishQuestStep("drag_eggo_equest");
		}

		private void OnCleanPoo()
		{
			this.FinishQuestStep("clean_shit_quest");
		}

		/// <summary>
		/// Opening a chest finishes open_chest_quest if it is active. At the OpenBearChest step
		/// (index 31) it also tries event_openchest_quest.
		/// </summary>
		private void OnChestOpened()
		{
			this.FinishQuestStep("open_chest_quest");
			if (this.currentStep == this.OpenBearChestStep)
			{
				this.FinishQuestStep("event_openchest_quest");
			}
		}

		private void OnTrashSold()
		{
			GD.Print("OnTrashSold");
			this.FinishQuestStep("sell_trash_quest");
		}

		private void OnClothChanged()
		{
			this.FinishQuestStep("change_cloth_quest");
		}

		/// <summary>
		/// The OpenLobby talk step (index 36) cannot be skipped by click, so entering the lobby is
		/// what advances it. The stepMax check keeps currentGuide from indexing past the list.
		/// </summary>
		private void OnLobbyEntered()
		{
			if (this.currentStep <= this.stepMax && this.currentGuide.Mark == GuideSystem.EGuideMark.OpenLobby)
			{
				this.IncreaseStepAndSave();
				this.ShowGuideStep();
			}
		}

		private void OnMarriageSelected()
		{
			// The flag is set before the attempt so that, if lobby_choose_quest is not yet
			// current, ShowGuideStep can finish it once it is.
			this.alreadyMarriaged = true;
			this.FinishQuestStep("lobby_choose_quest");
		}

		private void OnFamilyTreeOpened()
		{
			this.FinishQuestStep("open_family_tree_quest");
		}

		private void OnCollectionOpened()
		{
			this.FinishQuestStep("eggo_collect_quest");
		}

		private void OnLobbyGiftSent()
		{
			this.FinishQuestStep("lobby_gift_quest");
		}

		private void OnLobbyLike100()
		{
			// Remembered for the same reason as alreadyMarriaged.
			this.alreadyLike100 = true;
			this.FinishQuestStep("lobby_like_quest");
		}

		/// <summary>
		/// Opening the settings, marriage gacha or bag window completes its matching quest; other
		/// view names are ignored.
		/// </summary>
		private void OnViewOpened(string viewName)
		{
			if (viewName == "settings_window")
			{
				this.FinishQuestStep("change_size_quest");
				return;
			}
			if (viewName == "marriage_gacha_window")
			{
				this.FinishQuestStep("lobby_choose_eggo_quest");
				return;
			}
			if (viewName == "bag_window")
			{
				this.FinishQuestStep("eggo_openbag_quest");
			}
		}

		/// <summary>
		/// Ignored until the opening tween has finished and set canOpenEggGiftBox. After that it
		/// shows the egg in the world and moves past the unskippable opening step.
		/// </summary>
		private void OnOpenEggGiftGox()
		{
			if (!this.canOpenEggGiftBox)
			{
				return;
			}
			World world = base.GetNode<World>("/root/Main/World");
			world.GuideShowEgg();
			this.IncreaseStepAndSave();
			this.ShowGuideStep();
		}

		private void OnSpeedUp()
		{
			this.FinishQuestStep("speedup_quest");
		}

		private void OnDrawingUsed()
		{
			this.FinishQuestStep("use_cloth_drawing_quest");
		}

		private void NPCCollectionOpened()
		{
			this.FinishQuestStep("eggo_npc_collect_quest");
		}

		private void OnMarriageGachaEggoConfirm()
		{
		}

		private void OnMarriageGachaEggoHatched()
		{
			this.FinishQuestStep("lobby_confirm_eggo_quest");
		}

		private void OnEggoGeneEdited()
		{
			this.FinishQuestStep("marriage_edit_eggo_quest");
		}

		/// <summary>
		/// A second route to the poo quest, taken only when no quest is active and the step is the
		/// Poo step (index 7).
		/// </summary>
		private void OnEggoPoo()
		{
			if (this.currentQuest == null && this.currentStep == this.CleanShitQuestStep)
			{
				this.ActivateQuest("clean_shit_quest");
			}
		}

		/// <summary>
		/// open_chest_quest is passive (index 26), so ShowGuideStep leaves no quest active. Finding
		/// a chest while that step is current is what activates it.
		/// </summary>
		private void OnChestFound()
		{
			if (this.currentQuest == null && this.currentStep == this.OpenChestQuestStep)
			{
				this.ActivateQuest("open_chest_quest");
			}
		}

		/// <summary>
		/// Activates the passive bag quest when an item whose GameItem category is junk is picked
		/// up, the travel guide is running, and the step is OpenBagStep (index 23). Opening the bag
		/// window then finishes the quest through OnViewOpened.
		/// </summary>
		private void OnPickUpInWild(int itemId)
		{
			Log.Debug(string.Format("[GuideSystem.OnPickUpInWild] itemId: {0} currentStep: {1} OpenBagStep: {2}", new object[] { itemId, this.currentStep, this.OpenBagStep }));
			GameItem gameItem;
			if (GameData.Instance.TryGetGameItem(itemId, out gameItem) && gameItem.category == "junk" && this.IsInTravelGuide())
			{
				if (this.currentStep == this.OpenBagStep)
				{
					this.ActivateQuest("eggo_openbag_quest");
				}
			}
		}

		/// <summary>
		/// Advances from the step just before the first quest (index 4) when a name is set.
		/// </summary>
		private void OnEggoNameSet(string name)
		{
			if (this.currentStep == this.FirstQuestStartStep - 1)
			{
				this.IncreaseStepAndSave();
				this.ShowGuideStep();
			}
		}

		/// <summary>
		/// Counts toy plays only at the PlayToy step (index 17) and persists the count in the
		/// profile. Example with toyPlayTotal 5: progress 4 becomes 5, and since 5 &gt;= 5 the
		/// progress is clamped to 5 and the quest finishes. The profile is saved after each counted
		/// play.
		/// </summary>
		private void OnPlayToy()
		{
			Log.Debug(string.Format("[GuideSystem] OnPlayToy currentStep: {0} PlayToyStep: {1}", this.currentStep, this.PlayToyStep));
			if (this.currentStep == this.PlayToyStep)
			{
				int toyPlayProgress = SaveSystem.Instance.CurProfile.toyPlayProgress;
				SaveSystem.Instance.CurProfile.toyPlayProgress = toyPlayProgress + 1;
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.QuestProgressUpdated);
				if (toyPlayProgress + 1 >= this.toyPlayTotal)
				{
					SaveSystem.Instance.CurProfile.toyPlayProgress = this.toyPlayTotal;
					this.FinishQuestStep("eggo_playtoy_quest");
				}
				SaveSystem.Instance.SaveCurSave();
			}
		}

		private void OnBrushToilet()
		{
			if (this.currentStep == this.BrushToiletStep)
			{
				this.FinishQuestStep("eggo_brushtoilet_quest");
			}
		}

		private void OnPlayerGoOut()
		{
			if (this.currentStep == this.GoOutStep)
			{
				this.FinishQuestStep("eggo_goout_quest");
			}
		}

		private void OnPlayerGoHome()
		{
			if (this.currentStep == this.GoHomeStep)
			{
				this.FinishQuestStep("eggo_gohome_quest");
			}
		}

		private void OnNPCVisit()
		{
			if (this.currentStep == this.NpcVisitStep)
			{
				this.FinishQuestStep("eggo_npcvisit_quest");
			}
		}

		private void OnNPCTaskFinish()
		{
			if (this.currentStep == this.NpcTaskStep)
			{
				this.FinishQuestStep("eggo_npctask_quest");
			}
		}

		private void OnOpenSaveWindow()
		{
			if (this.currentStep == this.OpenSaveUIStep)
			{
				this.FinishQuestStep("eggo_opensave_quest");
			}
		}

		private void OnFindNPCInWild()
		{
			Log.Debug(string.Format("[GuideSystem] OnFindNPCInWild currentStep: {0} FindBearStep: {1}", this.currentStep, this.FindBearStep));
			// Returns early once the script is finished, because currentGuide would index past the
			// list.
			if (this.IsGuideFinished())
			{
				return;
			}
			// At the FindBear step (29) or the SendChest5 step after it, the find-bear quest is
			// activated and finished in one go. This only advances if GameData knows
			// event_findbear_quest. If the main_menu view is found, PileChest is then emitted five
			// times: three with 1 and two with 2 as first argument, each with -1 as second.
			if (this.currentStep == this.FindBearStep || this.currentGuide.Mark == GuideSystem.EGuideMark.SendChest5)
			{
				this.ActivateQuest("event_findbear_quest");
				this.FinishQuestStep("event_findbear_quest");
				Node node;
				if (HUD.Instance.TryFindView("main_menu", out node))
				{
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, new Variant[] { 1, -1 });
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, new Variant[] { 1, -1 });
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, new Variant[] { 1, -1 });
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, new Variant[] { 2, -1 });
					GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PileChest, new Variant[] { 2, -1 });
				}
			}
		}

		/// <summary>
		/// Only logs the step; decoration changes do not advance the guide.
		/// </summary>
		private void OnHomeDecorationChanged(int furnitureIndex, bool isFirstTime)
		{
			GD.Print(string.Format("OnHomeDecorationChanged step: {0}", this.currentStep));
		}

		/// <summary>
		/// Guards against a second set_name window, which would also connect a second NameSet
		/// handler and advance twice. When a name arrives it is stored and saved, then the
		/// unskippable OpenSetName step (index 3) advances.
		/// </summary>
		private void OpenSetName()
		{
			if (HUD.Instance.IsOpen("set_name"))
			{
				return;
			}
			Node node = HUD.Instance.Open("set_name", null);
			SetName setName = node as SetName;
			setName.Connect(UI.SetName.SignalName.NameSet, Callable.From<string>(delegate (string name)
			{
				GD.Print("NameSet name: " + name);
				SaveSystem.Instance.SetNewName(name);
				SaveSystem.Instance.SaveCurSave();
				this.IncreaseStepAndSave();
				this.ShowGuideStep();
			}), 0);
		}

		/// <summary>
		/// Backed by the saved profile, so it follows whichever profile SaveSystem currently holds.
		/// </summary>
		public int currentStep
		{
			get
			{
				return SaveSystem.Instance.CurProfile.step;
			}
		}

		/// <summary>
		/// Index of the last step, Count minus 1, used as an inclusive upper bound.
		/// </summary>
		public int stepMax
		{
			get
			{
				return this.listGuideDatas.Count - 1;
			}
		}

		/// <summary>
		/// Indexes the list directly, so reading it when currentStep is at or past the count
		/// throws; callers check the bound first.
		/// </summary>
		public GuideSystem.GuideData currentGuide
		{
			get
			{
				return this.listGuideDatas[this.currentStep];
			}
		}

		/// <summary>
		/// Looked up through HUD on every access; null when no view named MainMenu is found.
		/// </summary>
		private MainMenu mainMenu
		{
			get
			{
				Node node;
				if (HUD.Instance.TryFindView("MainMenu", out node))
				{
					return node as MainMenu;
				}
				return null;
			}
		}

		/// <summary>
		/// Step indices set by InitSpecialStep from marks; any whose mark is absent from the script
		/// stays at 0.
		/// </summary>
		public int LongTimeTravelStep;

		public int GoHomeStep;

		public int NpcVisitStep;

		public int NpcTaskStep;

		public int OpenSaveUIStep;

		public int FindBearStep;

		public int OpenBearChestStep;

		public int TravelGuideEndStep;

		public int OpenBagStep;

		/// <summary>
		/// Set in _Ready; other systems reach the guide through it.
		/// </summary>
		public static GuideSystem Instance { get; private set; }

		/// <summary>
		/// Initial step indices. Each is overwritten by InitSpecialStep when its mark occurs in
		/// listGuideDatas, so these values remain only for marks absent from the script.
		/// </summary>
		private int WaitForHatchStep = 3;

		private int DragEggoStep = 11;

		private int FirstQuestStartStep = 5;

		public int WaitGrowupToYouthStep = 13;

		private int PlayToyStep = 14;

		private int BrushToiletStep = 15;

		private int WaitGrowupToAdultStep = 17;

		private int GrowupToAdultStep = 17;

		private int GrowupToYouthStep = 17;

		private int GoOutStep = 18;

		private int CleanShitQuestStep = 11;

		private int OpenChestQuestStep = 13;

		public int DecorationStep = 9;

		public int MarriageQuestStartStep = 19;

		public int MarriageStartStep = 18;

		public int MarriageEndStep = 21;

		/// <summary>
		/// Seconds left on the guide countdown; _Process acts on it only while it is positive.
		/// </summary>
		private float curCDDeltaTime= 0f;

		/// <summary>
		/// Set by the opening tween callback; gates OnOpenEggGiftGox.
		/// </summary>
		private bool canOpenEggGiftBox;

		/// <summary>
		/// Together with alreadyLike100, remembers lobby events that may arrive before their quest
		/// is current.
		/// </summary>
		private bool alreadyMarriaged;

		private bool alreadyLike100;

		/// <summary>
		/// The guide script in play order, where a step's position is its step number. Inserting or
		/// removing entries shifts every later index, the step numbers already saved in existing
		/// profiles, and the indices InitSpecialStep resolves. Unset fields default to Type None,
		/// Mark None and SkipType Default.
		/// </summary>
		private System.Collections.Generic.List<GuideSystem.GuideData> listGuideDatas = new System.Collections.Generic.List<GuideSystem.GuideData>
		{
			new GuideSystem.GuideData
			{
				// Step 0 has no Type, so ShowGuideStep only runs its mark effect.
				Mark = GuideSystem.EGuideMark.PlayGuideEnter,
				SkipType = GuideSystem.GuideSkipType.CanNotSkip
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine2",
				Mark = GuideSystem.EGuideMark.OpenGuideWindow1
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine3",
				Mark = GuideSystem.EGuideMark.WaitForHatch,
				SkipType = GuideSystem.GuideSkipType.CanNotSkip
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine4",
				Mark = GuideSystem.EGuideMark.OpenSetName,
				SkipType = GuideSystem.GuideSkipType.CanNotSkip
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine5"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "hunger_quest",
				Mark = GuideSystem.EGuideMark.FirstQuest
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "ill_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "clean_shit_quest",
				Mark = GuideSystem.EGuideMark.Poo
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "drag_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine6"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "buy_furniture_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "change_size_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_EnterYouth",
				Mark = GuideSystem.EGuideMark.GrowUpToYouth
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_npcvisit_quest",
				Mark = GuideSystem.EGuideMark.NPCVisit
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_Visit1"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_Visit2"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_ToyBox"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_playtoy_quest",
				Mark = GuideSystem.EGuideMark.PlayToy
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_brushtoilet_quest",
				Mark = GuideSystem.EGuideMark.BrushToilet
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalk_waitgrowupadult",
				Mark = GuideSystem.EGuideMark.GrowUpToAdult
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_GoOut",
				Mark = GuideSystem.EGuideMark.TravelGuideStart
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_goout_quest",
				Mark = GuideSystem.EGuideMark.GoOut
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalk_goout1",
				Mark = GuideSystem.EGuideMark.OpenGuideWindow4
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_openbag_quest",
				IsPassive = true,
				Mark = GuideSystem.EGuideMark.OpenBag
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_CanSellTrash",
				Mark = GuideSystem.EGuideMark.SellTrash
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "speedup_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "open_chest_quest",
				IsPassive = true,
				Mark = GuideSystem.EGuideMark.OpenChest
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_CanUseDrawing"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "buy_cloth_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_MeetNPC1",
				IsPassive = true,
				Mark = GuideSystem.EGuideMark.FindBear
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_MeetNPC2",
				Mark = GuideSystem.EGuideMark.SendChest5
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "event_openchest_quest",
				Mark = GuideSystem.EGuideMark.OpenBearChest
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_collect_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_npc_collect_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_MeetNPC3"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_MeetNPC4",
				Mark = GuideSystem.EGuideMark.TravelGuideEnd
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_MeetNPC5",
				SkipType = GuideSystem.GuideSkipType.CanNotSkip,
				Mark = GuideSystem.EGuideMark.OpenLobby
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_LobbyStart",
				Mark = GuideSystem.EGuideMark.MarriageStart
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "lobby_choose_eggo_quest",
				Mark = GuideSystem.EGuideMark.MarriageChooseEggo
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_Marriage_Gene"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "lobby_confirm_eggo_quest",
				Mark = GuideSystem.EGuideMark.MarriageConfirmEggo
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_Marriage1",
				Mark = GuideSystem.EGuideMark.MarriageQuestEnd
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "marriage_edit_eggo_quest"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Quest,
				QuestId = "eggo_opensave_quest",
				Mark = GuideSystem.EGuideMark.OpenSaveUI
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalk_choosesave1"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalk_choosesave2",
				Mark = GuideSystem.EGuideMark.OpenGuideWindow2
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_Finish1"
			},
			new GuideSystem.GuideData
			{
				Type = GuideSystem.EGuideType.Talk,
				TalkStr = "GuideTalkLine_Finish2"
			}
		};

		/// <summary>
		/// The quest the guide is waiting on, or null; FinishQuestStep matches event ids against
		/// it.
		/// </summary>
		public Quest currentQuest;

		/// <summary>
		/// Number of toy plays needed to finish eggo_playtoy_quest.
		/// </summary>
		private int toyPlayTotal = 5;

		/// <summary>
		/// Markers that give a step extra behaviour. InitSpecialStep maps some of them to
		/// step-index fields, and ShowGuideStep applies side effects for others. Several appear in
		/// no step of the script.
		/// </summary>
		public enum EGuideMark
		{
			None,
			PlayGuideEnter,
			OpenGuideWindow1,
			OpenGuideWindow2,
			OpenSetName,
			Poo,
			FirstQuest,
			WaitGrowUpToYouth,
			GrowUpToYouth,
			WaitGrowUpToAdult,
			GrowUpToAdult,
			BrushToilet,
			OpenGuideWindow4,
			GoOut,
			SellTrash,
			OpenChest,
			WaitForHatch,
			PlayToy,
			Decoration,
			MarriageStart,
			MarriageChooseEggo,
			MarriageConfirmEggo,
			MarriageQuestStart,
			MarriageQuestEnd,
			DragEggo,
			LongTimeTravel,
			GoHome,
			NPCVisit,
			NPCTask,
			FindFriend,
			OpenSaveUI,
			FindBear,
			OpenBearChest,
			OpenLobby,
			TravelGuideStart,
			TravelGuideEnd,
			OpenBag,
			SendChest5
		}

		/// <summary>
		/// None leaves a step to its mark alone, Talk shows TalkStr, and Quest activates QuestId.
		/// </summary>
		public enum EGuideType
		{
			None,
			Talk,
			Quest
		}

		/// <summary>
		/// How a left click treats a step in OnLeftButtonClicked: Default skips Talk steps only,
		/// CanBeSkip skips any step, and CanNotSkip never skips.
		/// </summary>
		public enum GuideSkipType
		{
			Default,
			CanBeSkip,
			CanNotSkip
		}

		/// <summary>
		/// One step of the script; ToString serializes it to JSON with Newtonsoft for the debug log
		/// in ShowGuideStep.
		/// </summary>
		public class GuideData
		{
			public override string ToString()
			{
				return JsonConvert.SerializeObject(this);
			}

			public GuideSystem.EGuideType Type = GuideSystem.EGuideType.None;

			public string TalkStr;

			public GuideSystem.EGuideMark Mark = GuideSystem.EGuideMark.None;

			public string QuestId;

			/// <summary>
			/// Read only for Quest steps: such a step shows no quest until a gameplay event
			/// activates it.
			/// </summary>
			public bool IsPassive;

			public GuideSystem.GuideSkipType SkipType;
		}
	}
}

/*
 * Acts as one shared event hub. Other code reaches it through the static Instance and connects to
 * or emits the signals declared below, without holding references to each other. Godot's C# source
 * generator turns each delegate whose name ends in EventHandler into a signal named without that
 * suffix, such as MoneyChanged, along with a matching C# event and a SignalName entry. Instance is
 * set only in _Ready, so any code that connects or emits through it must run after this node has
 * been readied.
 */
using Godot;

namespace SELVILOR.Core;

public partial class GlobalSignals : Node
{
	/// <summary>
	/// Null until _Ready has run. If more than one GlobalSignals node is readied, the last one
	/// overwrites this reference, and listeners connected to an earlier node no longer receive
	/// emits made through Instance.
	/// </summary>
	public static GlobalSignals Instance;

	public override void _Ready()
	{
		base._Ready();
		// Assigning the reference here means it becomes non-null only once the node is inside the
		// scene tree and readied.
		Instance = this;
	}
	/// <summary>
	/// The enum argument travels through Godot's Variant as an integer, so emit and connect sites
	/// must agree on this delegate's exact parameter types and order.
	/// </summary>
	[Signal]
	public delegate void ClickAreaChangedEventHandler(Main.ClickAreaChangeType type, int data);
	[Signal]
	public delegate void LobbyEnteredEventHandler();
	[Signal]
	public delegate void LobbyExitedEventHandler();
	[Signal]
	public delegate void ShowOrHideWorldEventHandler(bool visible);
	/// <summary>
	/// Both the old and new totals are passed as long, so a listener can derive the change itself:
	/// 100 to 150 is a gain of 50, and 150 to 100 is a loss of 50.
	/// </summary>
	[Signal]
	public delegate void MoneyChangedEventHandler(long oldMoney, long newMoney);
	[Signal]
	public delegate void PlayerPhaseChangedEventHandler(int oldPhase, int newPhase);
	[Signal]
	public delegate void PlayerAgeChangedEventHandler(int newAge);
	/// <summary>
	/// The blank line after the attribute does not detach it; the attribute still applies to the
	/// delegate that follows.
	/// </summary>
	[Signal]

	public delegate void PlayerStomachChangedEventHandler(int oldStomach,int newStomach);
	[Signal]
	public delegate void PlayerStomachMaxChangedEventHandler();
	[Signal]

	public delegate void PlayerHealthChangedEventHandler(int oldHealth,int newHealth);
	[Signal]
	public delegate void PlayerHealthMaxChangedEventHandler();
	[Signal]

	public delegate void PlayerStrengthChangedEventHandler(float oldStrength,float newStrength);
	[Signal]
	public delegate void PlayerIntelligenceChangedEventHandler(float oldIntelligence, float newIntelligence);
	[Signal]
	public delegate void PlayerCharmChangedEventHandler(float oldCharm, float newCharm);
	[Signal]
	public delegate void PlayerFortuneChangedEventHandler(float oldFortune, float newFortune);
	[Signal]
	public delegate void PlayerHappyChangedEventHandler(float oldHappy,float newHappy);
	[Signal]
	public delegate void PlayerSavedMoneyChangedEventHandler(int oldSavedMoney,int newSavedMoney);
	/// <summary>
	/// The argument is a reference to a live node, so listeners see its current state, and the node
	/// may be freed after the emit.
	/// </summary>
	[Signal]
	public delegate void PlayerFaceToFurnitureEventHandler(Node2D furnitureNode);
	[Signal]
	public delegate void BagChangedEventHandler();
	[Signal]
	public delegate void ConsumableChangedEventHandler();
	[Signal]
	public delegate void PlayerBuyFoodEventHandler(int foodItemId);
	[Signal]
	public delegate void PlayerBuyHealEventHandler(int healItemId);
	[Signal]
	public delegate void PlayerBuyFurnitureEventHandler(int itemId);
	[Signal]
	public delegate void PlayerBuyClothEventHandler(int itemId);
	[Signal]
	public delegate void PlayerActionQueueUpdatedEventHandler();
	[Signal]
	public delegate void EnterHomeEditModeEventHandler();
	[Signal]
	public delegate void ExitHomeEditModeEventHandler();
	[Signal]
	public delegate void DragWindowBeganEventHandler();
	[Signal]
	public delegate void TouchEggoDropCoinEventHandler();
	[Signal]
	public delegate void CleanPooEventHandler();
	[Signal]
	public delegate void EggoPooEventHandler();
	[Signal]
	public delegate void HomeDecorationChangedEventHandler(int furnitureIndex,bool isFirstTime);
	[Signal]
	public delegate void NewDecorationSettledEventHandler(int index,Vector2 position);
	[Signal]
	public delegate void ChestOpenedEventHandler();
	[Signal]
	public delegate void ChestFoundEventHandler();
	[Signal]
	public delegate void PickUpInWildEventHandler(int itemId);
	[Signal]
	public delegate void TrashSoldEventHandler();
	[Signal]
	public delegate void ClothChangedEventHandler();

	[Signal]
	public delegate void MarriageSelectedEventHandler();
	[Signal]
	public delegate void FamilyTreeOpenedEventHandler();
	[Signal]
	public delegate void ShowTextTipsEventHandler(string text);
	[Signal]
	public delegate void UnlockItemEventHandler(int itemId);
	[Signal]
	public delegate void TranslationChangedEventHandler();
	[Signal]
	public delegate void EggoNameSetEventHandler(string name);

	[Signal]
	public delegate void LobbyGiftSentEventHandler();

	[Signal]
	public delegate void LobbyLike100EventHandler();

	[Signal]
	public delegate void LobbyMarriageHistoryNewEventHandler(long marriageId);

	[Signal]
	public delegate void LobbyJoinErrorEventHandler(int errorCode);
	[Signal]
	public delegate void WorldPauseEventHandler(bool isPause);
	/// <summary>
	/// InputEventKey is a Godot object reference, so every connected listener receives the same
	/// event instance.
	/// </summary>
	[Signal]
	public delegate void WindowInputEventHandler(InputEventKey keyEvent);
	[Signal]
	public delegate void GameShowOrHideEventHandler(bool isShow);
	[Signal]
	public delegate void QuickFoodUpdateEventHandler(bool isShow);
	[Signal]
	public delegate void OnSaveLimitUnlockedEventHandler();
	[Signal]
	public delegate void PlayerBuyAutomationEventHandler(int itemId);

	[Signal]
	public delegate void DoAutoCleanToiletEventHandler();

	[Signal]
	public delegate void GrowUpToYouthEventHandler();
	[Signal]

	public delegate void PlayToyEventHandler();

	[Signal]
	public delegate void BrushToiletEventHandler();
	[Signal]
	public delegate void GrowUpToAdultEventHandler();
	[Signal]
	public delegate void PlayerGoOutEventHandler();
	[Signal]
	public delegate void CollectionOpenedEventHandler();

	[Signal]
	public delegate void SetGoOutBtnVisibleEventHandler(bool isShow);
	[Signal]
	public delegate void SetGoHomeBtnVisibleEventHandler(bool isShow);
	[Signal]
	public delegate void SetToyButtonVisibleEventHandler(bool isShow);

	[Signal]
	public delegate void PlayerGoHomeEventHandler();

	[Signal]
	public delegate void NPCVisitEventHandler();

	[Signal]
	public delegate void NPCTaskFinishEventHandler();

	[Signal]
	public delegate void OpenSaveWindowEventHandler();

	[Signal]
	public delegate void FindNPCInWildEventHandler();
	/// <summary>
	/// The quest identifier is passed as a string; GuideEnter and the three TryTo signals below all
	/// share this one-string shape.
	/// </summary>
	[Signal]
	public delegate void GuideEnterEventHandler(string questId);

	[Signal]
	public delegate void TryToPickTrashEventHandler(string questId);

	[Signal]
	public delegate void TryToPickChestEventHandler(string questId);

	[Signal]
	public delegate void TryToFindNpcEventHandler(string questId);
	[Signal]
	public delegate void OpenEggGiftBoxEventHandler();

	[Signal]

	public delegate void VisitLobbyEnteredEventHandler();

	[Signal]

	public delegate void VisitLobbyExitedEventHandler();

	[Signal]

	public delegate void PeakWeddingCandyEventHandler();
	

	[Signal]
	public delegate void SetCursorTypeEventHandler(int type);

	/// <summary>
	/// The two ints arrive in the order rarity, then itemId. A handler with the parameters swapped
	/// would still match the types but read the values crossed.
	/// </summary>
	[Signal]
	public delegate void PileChestEventHandler(int rarity, int itemId);
	[Signal]
	public delegate void ViewOpenedEventHandler(string viewName);
	
	[Signal]
	public delegate void SpeedUpEventHandler();

	[Signal]
	public delegate void DrawingUsedEventHandler();

	[Signal]
	public delegate void NPCCollectionOpenedEventHandler();

	[Signal]
	public delegate void MarriageGachaEggoConfirmEventHandler();

	[Signal]
	public delegate void MarriageGachaEggoHatchedEventHandler();

	[Signal]
	public delegate void EggoGeneEditedEventHandler();

	[Signal]
	public delegate void QuestProgressUpdatedEventHandler();

	[Signal]
	public delegate void GameLoadedEventHandler();

	/// <summary>
	/// Like ClickAreaChanged, both enum values are marshalled as integers, so the handler signature
	/// must list them in this same order.
	/// </summary>
	[Signal]
	public delegate void ShiftRoomEventHandler(World.HomeState homeState, Player.PlayerState playerState);
	[Signal]
	public delegate void AchievementGetRewardEventHandler(int num);
	/// <summary>
	/// To add another signal, declare one more [Signal] delegate here; the generator exposes it on
	/// the next build.
	/// </summary>
	[Signal]
	public delegate void ShiftRoomByFurnitureChangedEventHandler(int num);
}

/*
 * Holds the per-pet state shared across the Player partial class. This covers the current phase
 * and state, one display node per life stage with its starting scale, editor-assigned scenes and
 * markers, timers, and attribute values, some of them behind clamping setters.
 * SerializeStateMachineData copies the state-machine fields into a StateMachineState. IsResLoaded
 * reports whether the required stage nodes, food nodes and pill-bubble markers are set.
 */
using Godot;
using System;
using SELVILOR;
using SELVILOR.Config;
using SELVILOR.Game;
using SELVILOR.Save;
using SELVILOR.UI;
using SELVILOR.UI.Utilities;
using SELVILOR.Utilities;

namespace SELVILOR.Core;

public partial class Player : Node2D
{
	#region 属性

	/// <summary>
	/// Phase and state are written out by SerializeStateMachineData, except that a Teleport state
	/// is replaced there.
	/// </summary>
	public GameManager.Phase CurPhase;
	public GameManager.State CurState;
	/// <summary>
	/// Saved with the state machine data as isWaitingToTeleport.
	/// </summary>
	public bool IsWaitingToTeleport { get; set; }

	#region 资源节点相关

	#region 统一资源节点
	/// <summary>
	/// One node per life stage; SerializeStateMachineData saves these four and _curSpine as
	/// references, and IsResLoaded requires all four to be non-null.
	/// </summary>
	public Node2D? _adultSpine = null;
	public Node2D? _youthSpine = null;
	public Node2D? _babySpine = null;
	public Node2D? _eggSpine = null;
	public Node2D? _curSpine = null;
	/// <summary>
	/// Starts at Vector2.One and is saved alongside _curSpine by SerializeStateMachineData.
	/// </summary>
	Vector2 _curSpineOriginalScale = Vector2.One;

	public Node2D? _adultBagShadow = null;
	public Node2D? _adultShadow = null;
	public Node2D? _babyShadow = null;

	#endregion

	#region 场景节点

	/// <summary>
	/// Exported scenes are assigned in the Godot editor and stay null until set there.
	/// </summary>
	[Export] public PackedScene? _growUpEffect = null;
	[Export] public PackedScene? _youthGrowUpEffect = null;
	[Export] public PackedScene? _playerSfxScene = null;
	[Export] public PackedScene? DropCoinPrefab = null;
	[Export] public PackedScene? _healEfxScene = null;
	[Export] public PackedScene? _pillBubbleScene = null;
	[Export] public PackedScene? _attributeCheckDialogueScene = null;
	[Export] public PackedScene? _toySprite = null;
	[Export] public PackedScene? _curtainScene = null;
	[Export] public PackedScene? _toyBubbleScene = null;
	[Export] public PackedScene? _attributeIncEfxScene = null;
	[Export] public PackedScene? _attributeIncLabelScene = null;

	#endregion

	#region 场景中已经存在的节点

	/// <summary>
	/// Editor-placed markers for the youth stage; IsResLoaded does not check any of these.
	/// </summary>
	[Export] public Marker2D? _youthToyChestPivot = null;
	[Export] public Marker2D? _youthToyHandPivot = null;
	[Export] public Marker2D? _youthBallToyGroundPivot = null;
	[Export] public Marker2D? _youthBallToySkyPivot = null;
	[Export] public Marker2D? _youthToyBubblePivot = null;
	[Export] public Marker2D? _youthStrengthIncLabelPivot = null;
	[Export] public Marker2D? _youthIntelligenceIncLabelPivot = null;
	[Export] public Marker2D? _youthCharmIncLabelPivot = null;
	[Export] public Marker2D? _youthFortuneIncLabelPivot = null;

	#endregion

	#region 临时资源节点

	/// <summary>
	/// Nodes created while an action runs, null while none exists.
	/// </summary>
	public Node2D? _curToySprite = null;
	public Node2D? _curCurtainToy = null;
	public Bubble? _toyBubble = null;
	public bool _isToyAnimTriggered = false;
	public bool _isBallAnimCompleted = false;
	AttributeCheckDialogueCtrl? _attributeCheckDialogueCtrl = null;

	/// <summary>
	/// Of these markers, only the two pill-bubble pivots are required by IsResLoaded.
	/// </summary>
	[Export] public Marker2D? _healEfxPivot = null;
	public Node2D? _healEfx = null;
	[Export] public Marker2D? _adultPillBubblePivot = null;
	[Export] public Marker2D? _babyPillBubblePivot = null;
	[Export] public Marker2D? AdultEventBubblePivot = null;
	[Export] public AnimatedSprite2D? _bubbleAnimCtrl = null;

	#endregion

	#endregion

	#region 状态相关变量

	#region 孵化器位置记录

	/// <summary>
	/// 记录上次外出时的mapId
	/// </summary>
	public long lastGoOutMapId;

	#endregion


	#region 玩家星宠需求外显参数

	/// <summary>
	/// 孵化器
	/// </summary>
	[Export] public Node2D? _incubator = null;
	/// <summary>
	/// Starts one interval below zero, so at time 0 a full interval has already passed; with an
	/// interval of 2, it starts at -2 and 0 - (-2) = 2.
	/// </summary>
	public double _lastClickDropTime = GameManager.ClickDropInter * -1;
	public Bubble? demandBubble;
	public double _lastDemandDisappearTime;
	public double _lastDemandProp;

	//睡眠持续时间（秒）
	public double _sleepActionDuration;
	//记录上一次睡眠剩余时间
	public double _lastSleepTimeLeft;
	//记录进入等待模式时的时间
	public double _breakSleepWaitTime;
	//记录进入等待模式后持续的时间
	public double _breakSleepWaitDeltaTime;

	//治疗开始时间
	public double _healStartTime;
	// 上一次掉落金币的时间(成长+)
	public double _lastTimeDropCoin;
	/// <summary>
	/// 金币统一位置
	/// </summary>
	[Export] public Node2D? _coinDropPivot = null;
	//上一次点击掉落金币的时间
	public double _lastClickDropCoinTime = GameManager.ClickCoinInter * -1;

	// 记录当前闲置停留时间
	public float _idleStayTime = 0f;
	// 记录随机移动的目标点
	public Vector2 _randomMoveTarget;
	// 幼年宠移动速度
	[Export]
	public float _moveSpeed { get; set; } = 0f;
	/// <summary>
	/// Separate from the exported _moveSpeed, which defaults to 0.
	/// </summary>
	public float _babyMoveSpeed = 25f;

	#endregion

	#region 统一管理宠物资源缩放相关

	/// <summary>
	/// Every stage scale defaults to Vector2.One, and all four are copied by value into the saved
	/// state.
	/// </summary>
	Vector2 _eggSpineOriginalScale = Vector2.One;
	Vector2 _babySpineOriginalScale = Vector2.One;
	Vector2 _youthSpineOriginalScale = Vector2.One;
	Vector2 _adultSpineOriginalScale = Vector2.One;

	#endregion

	#region 坐标变量

	/// <summary>
	/// 儿童宠物在幼年识别物品时的原始位置
	/// </summary>
	Vector2 _originalPosition = Vector2.Zero;

	#endregion

	#region 物品交互

	/// <summary>
	/// The item node currently held, null when nothing is held.
	/// </summary>
	public Node2D? _itemInClaw = null;
	public bool _isItemPicked;
	bool _isClawClenched;

	/// <summary>
	/// 表示头顶上的盒子是否在向左移动
	/// </summary>
	public bool IsShiftingLeft
	{
		get;
		set;
	}

	/// <summary>
	/// 表示头顶上的盒子移动持续多长时间
	/// </summary>
	public float ShiftDuration
	{
		get;
		set;
	}

	#endregion

	#region 金蛋相关

	/// <summary>
	/// Begins as the default egg skin name from Utils.
	/// </summary>
	public string _eggSkinName = Utils.DefaultEggSkinName;

	#endregion

	#region 工具相关

	/// <summary>
	/// 幼年在箱子收集物品时是否已经收到盒子里面的物品
	/// </summary>
	public bool _isItemCollected;

	/// <summary>
	/// 幼年宠撒尿后开的箱子里出的九尾猫物品id
	/// </summary>
	public long ChestItemId;

	#endregion

	#region 宝宝相关

	public bool _isPooed;

	#endregion

	#region 物品掉落状态相关变量

	public bool _isItemDropChecked = false;

	#endregion

	#region 状态机相关

	/// <summary>
	/// The sub-state to enter next while in the wild.
	/// </summary>
	public GameManager.SubState NextStateInWild;

	#endregion

	#endregion

	#region 属性点相关

	/// <summary>
	/// The setter caps only the upper end: with saveMoneyMax 1000, writing 1200 stores 1000 and
	/// writing -5 stores -5.
	/// </summary>
	public double CurrentSaveMoney
	{
		get => _currentSaveMoney;
		// Lowering saveMoneyMax later does not re-cap a stored value, and writing
		// _currentSaveMoney directly skips the cap.
		set { _currentSaveMoney = Math.Min(value, saveMoneyMax); }
	}
	public double _currentSaveMoney;
	public double saveMoneySpeed = 10;
	public double saveMoneyMax = 1000;

	public Status? statusBubble;

	public double GrowthPoint { get; set; } = 0;

	// 解放肚子相关
	public double StomachPoint { get; set; } = 0;  // 当前饥饿值
	/// <summary>
	/// This is the lower bound that the _stomachPoint setter clamps to.
	/// </summary>
	public double RealLowStomachPoint { get; set; } = 0;  // 实际最低饥饿值（可能低于0）
	/// <summary>
	/// Reads RealLowStomachPoint, not StomachPoint, so with both defaults at 0 this is already
	/// true.
	/// </summary>
	public bool IsStomachLow { get => RealLowStomachPoint <= 0; }
	public int StomachPointMax { get; set; } = 200;  // 饥饿值上限

	// 生命值相关
	public double HealthPoint { get; set; } = 0;  // 当前生命值
	/// <summary>
	/// Backing value for HealthPointMax; the wrapper below does no validation.
	/// </summary>
	int _HealthPointMax = 200;  // 基础上限
	public int HealthPointMax { get => _HealthPointMax; set => _HealthPointMax = value; }  // 生命值上限
	public bool IsHealthLow { get => HealthPoint <= 0; }

	// 新增属性相关变量
	public double Strength { get => _strength; set => _strength = value; }        // 气力属性(取代睡眠)
	public double _strength = 0;  // 内部存储变量
	public double Intelligence { get => _intelligence; set => _intelligence = value; }    // 智力属性(取代饱食度)
	public double _intelligence = 0;  // 内部存储变量
	public double Charm { get => _charm; set => _charm = value; }          // 魅力属性(取代健康)
	public double _charm = 0;     // 内部存储变量
	public double Fortune { get => _fortune; set => _fortune = value; }        // 福缘属性(取代快乐)
	public double _fortune = 0;   // 内部存储变量
	/// <summary>
	/// The getter truncates toward zero: _agePoint 2.9 reads as 2, and -0.5 reads as 0.
	/// </summary>
	public int Age { get => (int)_agePoint; set => _agePoint = value; }           // 年龄属性(取代成长值)
	public double _agePoint = 0;  // 内部存储变量
	/// <summary>
	/// Only a counter; nothing here resets it.
	/// </summary>
	public int ToyPlayedCnt { get; set; } = 0;  // 今天玩玩具的次数
	// 如果需要允许外部修改内部变量
	public double _stomachPoint
	{
		get => StomachPoint;
		set => StomachPoint = Mathf.Clamp(value, RealLowStomachPoint, StomachPointMax);
	}
	/// <summary>
	/// Plain alias of StomachPointMax; PooPointMax reads through it.
	/// </summary>
	public int _StomachPointMax
	{
		get => StomachPointMax;
		set => StomachPointMax = value;
	}

	/// <summary>
	/// Clamped to 0..HealthPointMax: with a max of 200, writing 230 stores 200 and writing -10
	/// stores 0, while writing HealthPoint directly bypasses the clamp.
	/// </summary>
	public double _healthPoint
	{
		get => HealthPoint;
		set => HealthPoint = Mathf.Clamp(value, 0, HealthPointMax); // 确保生命值在0至上限之间
	}

	[Export] public Node2D? _babyFoodPivot = null;
	/// <summary>
	/// 食物预制件
	/// </summary>
	[Export] public PackedScene? BabyFoodPrefab = null;

	/// <summary>
	/// 吃食物减饥饿值
	/// </summary>
	public double _eatStartTime;
	/// <summary>
	/// Bone attachment nodes, null until assigned in the editor.
	/// </summary>
	[Export] public Node2D? _handBone = null;
	[Export] public Node2D? _youthChestBone = null;    // 幼年宠箱子绑定点

	/// <summary>
	/// Assigned from a float literal; 1.5 is exactly representable, so the double is 1.5.
	/// </summary>
	public double _hatchTime = 1.5f;
	/// <summary>
	/// These read-only rates fetch GlobalConstants on every get, so they always reflect the
	/// constants' current values.
	/// </summary>
	public double EggGrowthIncreaseSpeed { get => GlobalConstants.GROWTH_INCREASE_SPEED_EGG; } // 金蛋成长速度
	public double BabyGrowthIncreaseSpeed { get => GlobalConstants.GROWTH_INCREASE_SPEED_BABY; } // 幼年宠成长速度
	public double YouthGrowthIncreaseSpeed { get => GlobalConstants.GROWTH_INCREASE_SPEED_YOUTH; } // 童年宠成长速度
	public double NormalGrowthIncreaseSpeed { get => GlobalConstants.GROWTH_INCREASE_SPEED_NORMAL; } // 成年宠成长速度
	public double StomachDecreaseSpeed { get => GlobalConstants.STOMACH_SHRINK_SPEED_NORMAL; } // 饱食度降低速度
	public double StomachDecreaseSpeedInWild { get => GlobalConstants.STOMACH_SHRINK_SPEED_WILD; } // 饱食度降低速度在野外时
	public double StomachDecreaseSpeedBaby { get => GlobalConstants.STOMACH_SHRINK_SPEED_BABY; } // 幼年减饥饿速度
	public double StomachDecreaseSpeedYouth { get => GlobalConstants.STOMACH_SHRINK_SPEED_YOUTH; } // 童年减饱食度速度
	public double StarveHealthDecreaseSpeed { get => GlobalConstants.STARVE_HEALTH_DECREASE_SPEED; } // 饥饿健康值降低速度

	public double SleepHealthRecoverSpeed { get => GlobalConstants.SLEEP_HEALTH_RECOVER_SPEED; } // 睡眠健康值恢复速度

	#region (废弃) 粪便随时间增长

	/// <summary>
	/// Rates kept in the region the source marks 废弃.
	/// </summary>
	public double BabyPooPointIncreaseSpeed { get => GlobalConstants.BABY_POO_POINT_INCREASE_SPEED; } // 幼年粪便点增长速度
	public double YouthPooPointIncreaseSpeed { get => GlobalConstants.YOUTH_POO_POINT_INCREASE_SPEED; } // 童年粪便点增长速度
	public double AdultPooPointIncreaseSpeed { get => GlobalConstants.ADULT_POO_POINT_INCREASE_SPEED; } // 成年粪便点增长速度

	#endregion

	#region (废弃) 星宠粪便相关

	public double PooPoint { get => _pooPoint; set => _pooPoint = value; }
	public double _pooPoint = 0;
	/// <summary>
	/// Tracks the stomach maximum through _StomachPointMax, so it is 200 by default and changes
	/// with it.
	/// </summary>
	public int PooPointMax { get => _StomachPointMax; } // 粪便点上限，与饱食度上限一样(野外同理)

	#endregion

	#region 快乐度

	public double Happy { get => _happy; set => _happy = value; }
	/// <summary>
	/// Happiness starts at 20, unlike the other attributes, which start at 0.
	/// </summary>
	public double _happy = 20;
	/// <summary>
	/// 记录进入玩耍权重前的时间
	/// </summary>
	public double _playSubstateStartTime;

	#endregion

	#region 睡眠持续时间

	/// <summary>
	/// 记录进入休息状态到退出状态所经历的时间持续，当退出休息状态时清0
	/// 为了给体温值计算提供统一时间判断和显示玩家需经历的时间，主要用于判断幼年宠或金蛋年龄增长速度，额外开销
	/// </summary>
	public double SleepDuration = 0;
	/// <summary>
	/// Sleep start timestamp, with the sound object used during sleep stored next to it.
	/// </summary>
	public double _sleepStartTime;
	public Player.Sfx? _sleepSfx = null;

	#endregion

	#endregion

	#region 传送状态

	/// <summary>
	/// 点击传送返回家按钮瞬间的时间戳,该时间应该在0.5秒内淡出完
	/// </summary>
	public double _teleportOutAnimEndTime;

	/// <summary>
	/// 在状态机角度看是外显Node的平滑切换（资源 图片等节点）
	/// </summary>
	public bool _isFadedDuringTeleport = false;

	#endregion

	//隔断处理
	public double _lastFrameTime = Time.GetUnixTimeFromSystem();
	/// <summary>
	/// Pause flag kept only inside this class.
	/// </summary>
	bool _paused = false; // 记录暂停状态

	#region 飞出去相关属性

	/// <summary>
	/// Drag bookkeeping; -1.0 marks that no drag start time has been recorded yet.
	/// </summary>
	private Vector2 _dragStartPosition;
	private bool _isDragging = false;
	private double _startDraggingTime = -1.0;

	private Vector2 _dragStartMousePosition;

	// 掉落增加金币
	private double _lastDragDropCoinTime = 0.0;

	#endregion

	// 自定义信息展示面板，用于显示当前宠物的饥饿值体力值洁净度等基础信息 鼠标触碰对应宠物就能展示  id 气力值 智力值 魅力  福缘 健康
	/// <summary>
	/// 宠物信息的界面
	/// </summary>
	[Export] public Control? _playerInfo = null;

	/// <summary>
	/// 是否鼠标悬浮触发事件
	/// </summary>
	public bool _mouseEnterShowInfo = false;
	/// <summary>
	/// 上一次隐藏宠物信息的时间，隐藏的时候产生
	/// </summary>
	public double _playerInfoHideTime = 0.0f;

	/// <summary>
	/// 是否播放过跳跃的音效(防止重复播放)
	/// </summary>
	public bool _isEggJumpSfxPlayed = false;
	/// <summary>
	/// One-shot flags that mark whether a given sound has already played.
	/// </summary>
	public bool _isEggoJumpSfxPlayed = false;
	public bool _isEggoHungrySfxPlayed = false;
	public bool _isEggoWalkPlayed = false;
	public bool _isEggoWalkBagPlayed = false;
	public bool _isEggoDragingPlayed = false;
	public bool _isYunDaoZhuanChang = false;
	/// <summary>
	/// Defaults to true, so a new pet counts as at home.
	/// </summary>
	public bool IsAtHomeAfterTeleport { get; set; } = true;
	//优化代码实现，将重复判定状态的方法整合到一起
	public bool IsInWild { get => _isInWild; set => _isInWild = value; }

	/// <summary>
	/// Public backing field; writing it bypasses IsInWild, which is a plain wrapper.
	/// </summary>
	public bool _isInWild = false;

	/// <summary>
	/// 传送回家时间(模拟宠物从传送带传送回家，减少回家步骤的硬编码)
	/// </summary>
	public double teleportHomeTime;
	#endregion

	#region 障碍物

	/// <summary>
	/// Holds null when there is no furniture to face.
	/// </summary>
	public Node2D? needFacingFurniture = null;
	/// <summary>
	/// 处理player与物体之间谁显示在谁上面的关系
	/// </summary>
	public int _playerChildIndex;
	#endregion

    /// <summary>
    /// 序列化状态机相关属性和参数
    /// </summary>
    public void SerializeStateMachineData(StateMachineData stateMachineData) 
    {
		// 保存状态机数据
		StateMachineState? stateMachineState = stateMachineData.stateMachineState;
		// A null stateMachineState makes the method return without writing anything.
		if (stateMachineState != null)
		{
			// A Teleport state is not saved as is; the GameManager's _lastInitState is stored
			// instead, so loading never resumes mid-teleport.
			if (CurState == GameManager.State.Teleport) 
			{
				stateMachineState.curState = GameManager.Instance._lastInitState; //纠正场外事件熬夜的存档
			}
			else 
			{
				stateMachineState.curState = CurState; // 保存当前状态    
			}
			stateMachineState.curPhase = CurPhase; // 保存当前阶段
			//-----------camelCase---------------------
			stateMachineState.isWaitingToTeleport = IsWaitingToTeleport; // 保存是否等待传送
			//-----------PascalCase---------------------
			stateMachineState.AdultEventBubblePivot = AdultEventBubblePivot;
			//-----------_pascalCase---------------------
			stateMachineState._incubator = _incubator; // 保存孵化器
			//-----------远程节点---------------------
			stateMachineState._adultSpine = _adultSpine; // 保存成年宠
			// These are Node2D references, so the saved state points at the same live nodes rather
			// than at copies.
			stateMachineState._youthSpine = _youthSpine; // 保存童年宠
			stateMachineState._babySpine = _babySpine; // 保存幼年宠
			stateMachineState._eggSpine = _eggSpine; // 保存金蛋

			// Vector2 is a struct, so each scale is copied by value at save time.
			stateMachineState._babySpineOriginalScale = _babySpineOriginalScale; // 保存幼年宠原始缩放
			stateMachineState._youthSpineOriginalScale = _youthSpineOriginalScale; // 保存童年宠原始缩放
			stateMachineState._adultSpineOriginalScale = _adultSpineOriginalScale; // 保存成年宠原始缩放
			stateMachineState._eggSpineOriginalScale = _eggSpineOriginalScale; // 保存金蛋原始缩放


			stateMachineState._curSpine = _curSpine; // 保存当前宠物
			stateMachineState._curSpineOriginalScale = _curSpineOriginalScale; // 保存当前宠物缩放
			stateMachineState._adultBagShadow = _adultBagShadow; // 保存成年宠头顶盒子阴影
			stateMachineState._adultShadow = _adultShadow; // 保存成年宠阴影
			stateMachineState._babyShadow = _babyShadow; // 保存幼年宠阴影

			// Saved as a reference, null when no demand bubble exists.
			stateMachineState.demandBubble = demandBubble;

		}
	}

	/// <summary>
	/// 容错用，避免场景文件代码还没有预加载的时候就调用时报错
	/// </summary>
	/// <returns></returns>
	private bool IsResLoaded() 
	{
		// Fetched once for the three food-node checks below.
		GameManager gameManager = GameManager.Instance;
		// Checks run in a fixed order, and the first null found logs only that name and returns
		// false, so later missing nodes are not reported until it is set.
		if (_eggSpine == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : _eggSpine == null", Utils.ColorType.Red);
			return false;
		}
		else if (_youthSpine == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : _youthSpine == null", Utils.ColorType.Red);
			return false;
		}
		else if (_babySpine == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : _babySpine == null", Utils.ColorType.Red);
			return false;
		}
		else if (_adultSpine == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : _adultSpine == null", Utils.ColorType.Red);
			return false;
		}
		else if (gameManager._adultEatFood == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : gameManager._adultEatFood == null", Utils.ColorType.Red);
			return false;
		}
		else if (gameManager._youthEatFood == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : gameManager._youthEatFood == null", Utils.ColorType.Red);
			return false;
		}
		else if (gameManager._babyEatFood == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : gameManager._babyEatFood == null", Utils.ColorType.Red);
			return false;
		}
		else if (_adultPillBubblePivot == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : _adultPillBubblePivot == null", Utils.ColorType.Red);
			return false;
		}
		else if (_babyPillBubblePivot == null) 
		{
			Utils.PrintColor("Player[IsResLoaded] : _babyPillBubblePivot == null", Utils.ColorType.Red);
			return false;
		}
		else 
		{
			// Reached only when all nine checked references are non-null.
			return true;
		}
	}
}

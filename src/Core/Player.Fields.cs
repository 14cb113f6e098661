/*
 * Holds the Player node's tuning values and runtime state: growth, hunger, health and poo rates
 * for each life phase, wild-area values, a queue of timed actions, and two nested data holders for
 * actions and demands. EggoAction works out its own end time from a start time and a duration, and
 * checks it against the system clock.
 */
using Godot;
using System.Collections.Generic;

namespace SELVILOR.Core;

public partial class Player : Node2D
{
    [Export] private float _moveSpeed = 20;

    /// <summary>
    /// Being static readonly only fixes the array reference; its four elements can still be
    /// overwritten at runtime.
    /// </summary>
    public static readonly int[] PhaseGrowthTimeList = { 60, 600, -1, -1 };

    private float _babyMoveSpeed = 100;//宝宝阶段移动速度

    private List<EggoAction> _actionQueue = new List<EggoAction>();

    private string _eggSkinName = "hong";//彩蛋换皮功能 
    public int ChestItemId = -1;

    private Vector2 _curSpineOriginalScale = Vector2.One;

    public PlayerState NextStateInWild = PlayerState.Walk;//在野外时，滞留指令完成后进入的下一个状态
    int lastGoOutMapId = 701;//上次外出所在的地图id
    /// <summary>
    /// 成长点
    /// </summary>
    public float GrowthPoint = 0;

    private float _lastDemandProp = 0;

    private float _sleepActionDuration = 15;

    private float _breakSleepWaitTime = 3;//3 秒未触发点击，就要醒来

    /// <summary>
    /// 每秒对应成长值增加倍数
    /// </summary>
    public float EggGrowthIncreaseSpeed = 50;

    /// <summary>
    /// Per-phase growth multipliers: egg 50, baby 2/3 (about 0.667), youth and normal both 5/9
    /// (about 0.556).
    /// </summary>
    public float BabyGrowthIncreaseSpeed = 2f / 3;

    public float YouthGrowthIncreaseSpeed = 5f / 9;


    public float NormalGrowthIncreaseSpeed = 5f / 9;

    private float _healthPoint = 10;//健康度

    #region 饥饿度属性
    private float _stomachPoint = 10;//饥饿度
    /// <summary>
    /// The cap of 10 equals the starting _stomachPoint, so a new player begins full.
    /// </summary>
    private int _StomachPointMax = 10;
    /// <summary>
    /// 每秒饥饿度减少倍数
    /// </summary>
    public float StomachDecreaseSpeed = 1f / 6;

    /// <summary>
    /// 0.05 / 1.5 is about 0.0333 per second, one fifth of the default rate of 1/6 (about 0.1667).
    /// </summary>
    public float StomachDecreaseSpeedInWild = 0.05f / 1.5f;//在野外时

    public float StomachDecreaseSpeedBaby = 1f / 3; //宝宝阶段

    public float StomachDecreaseSpeedYouth = 0.20000002f;

    /// <summary>
    /// 饥饿度耗尽后，每秒健康度减少倍数
    /// </summary>
    public float StarveHealthDecreaseSpeed = 0.5f;

    #endregion

    /// <summary>
    /// 休眠时HealthPoint的自动恢复增速倍数
    /// </summary>
    public float SleepHealthRecoverSpeed = 1;

    /// <summary>
    /// 每秒便便概率增加量
    /// </summary>
    public float BabyPooPointIncreaseSpeed = 5f / 8;

    public float YouthPooPointIncreaseSpeed = 5f / 8;

    public float AdultPooPointIncreaseSpeed = 5f / 12;

    private bool _mouseEnterShowInfo = false;
    private double _playerInfoHideTime = 0;

    #region 玩偶物品栏相关
    private Dictionary<int, Vector2> newDecorationPlaced = new Dictionary<int, Vector2>();

    #endregion

    public class EggoAction
    {
        public EggoActionType type;
        public GameItem item;
        public double duration;
        public AttributeType exploreAttribute;
        public int furnitureIndex;
        public Vector2 furniturePosition;
        public bool NeedLimit;
        public bool IsPricedWithOff;

        /// <summary>
        /// Recomputed on every read, so changing startTime or duration later moves the end. If
        /// startTime stays 0, endTime is just duration, far below current Unix time, so IsFinished
        /// returns true.
        /// </summary>
        public double endTime => duration + startTime;

        public bool IsFinished()
        {
            // Compares against system Unix time in seconds, so duration and startTime must use
            // seconds on that clock.
            return Time.GetUnixTimeFromSystem() >= endTime;
        }

        public double startTime = 0;
    }

    public class EggoDemand
    {
        public EggoDemondType type;
        public GameItem demondItem;
        public double endTime;
    }
}

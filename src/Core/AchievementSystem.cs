/*
 * Tracks two kinds of achievement progress: one-time flags and integer counters, each keyed by a
 * steamKey and mirrored from SteamManager. _Ready sets the singleton and connects purchase
 * signals. InitData must then run once game config is loaded: it builds the category and steamKey
 * lookups and loads current values, and UpdateRedPoint depends on the steamKey lookup. Gameplay
 * code calls the public Stat and Check methods, which change the local cache only when
 * SaveSystem.CheckIsRelease() is true and SteamManager reports success, then refresh badges in
 * RedPointSystem. Claiming a reward records the id in the current profile and emits the configured
 * money amount.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using SELVILOR.Misc;
using SELVILOR.UI;

namespace SELVILOR.Core;

[ScriptPath("res://scripts/Core/AchievementSystem.cs")]
public partial class AchievementSystem : Node
{
    #region 字段
    /// <summary>
    /// Config ids grouped by category, filled only by InitData; until then
    /// GetAchievementIdListByType finds nothing and returns null.
    /// </summary>
    private Dictionary<EAchievementType, List<string>> dictAchievementIdByType = new ();
    /// <summary>
    /// Several config ids can share one steamKey, for example tiers of one counter with different
    /// dataCount values, so a change to that key must refresh the badges of every id listed here.
    /// </summary>
    private Dictionary<string, List<string>> dictAchievementIdBySteamKey = new ();

    // 成就字典（只包含有上限的数据成就，这些成就只能解锁一次）
    private Dictionary<string, bool> dictAchievements = new()
    {
        { "BUY_AUTO_MACHINE", false },
        { "AUTO_MACHINE_LEVEL_MAX", false },
        { "FOREST_TRAVEL_START", false },
        { "FOREST_TRAVEL_END", false },
        { "RUINS_TRAVEL_START", false },
        { "RUINS_TRAVEL_END", false },
        { "CLOUD_TRAVEL_START", false },
        { "CLOUD_TRAVEL_END", false },
        { "WATER_CITY_TRAVEL_START", false },
        { "WATER_CITY_TRAVEL_END", false },
        { "GENE_COLLECT_ALL", false },
        { "CLOTHES_COLLECT_ALL", false },
        { "NPC_COLLECT_ALL", false },
        { "SCRIP_COLLECT_ALL", false },
        { "TOY_COLLECT_ALL", false },
        { "FOOD_COLLECT_ALL", false },
        { "REPRODUCE_SAME_GENE_3", false },
        { "GET_RAINBOW_GENE", false },
    };

    // 成就统计值（只包含有上限的数据成就，这些成就可升级多次）
    //（数据可以保证和Steam上一致，如果有任何调整则两边都要调整）
    private Dictionary<string, int> dictStats = new()
    {
        { "BRING_UP", 0 },
        { "CLEAR_POO", 0 },
        { "FEED", 0 },
        { "HEAL", 0 },
        { "BRUSH_TOILET", 0 },
        { "STRENGTH", 0 },
        { "INTELLIGENCE", 0 },
        { "CHARM", 0 },
        { "FORTUNE", 0 },
        { "ATTRIBUTE_MIN", 0 },
        { "TRAVEL_END", 0 },
        { "BUY_FURNITURE", 0 },
        { "PICKUP_TRASH", 0 },
        { "OPEN_CHEST", 0 },
        { "MONEY_BY_EGGO", 0 },
        { "FINISH_NPC_DEMAND", 0 },
        { "MONEY", 0 },
        { "LAY_EGG", 0 },
        { "GACHA_GENE", 0 },
        { "ATTEND_WEDDING", 0 },
    };
    #endregion

    /// <summary>
    /// Assigned in _Ready, so it is null until this node enters the tree.
    /// </summary>
    public static AchievementSystem Instance { get; private set; }
    public override void _Ready()
    {
        // Times _Ready only for the debug log below.
        var time = new System.Diagnostics.Stopwatch();
        time.Start();

        // Set before the signal connections so handlers and other systems can reach the singleton
        // as soon as signals fire.
        Instance = this;
        // 不需要初始化，游戏开始后会切换场景
        // 不需要反初始化
        #region 事件监听
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyAutomation, Callable.From<int>(OnPlayerBuyAutomation));
        // Every furniture purchase adds one to the BUY_FURNITURE counter; food purchases mark the
        // item used and may finish the food collection.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyFurniture, Callable.From<int>(OnPlayerBuyFurniture));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyFood, Callable.From<int>(OnPlayerBuyFood));
        #endregion

        time.Stop();
        Log.Debug($"[AchievementSystem] ready time: {time.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Must run after GameData has its achievement configs and SteamManager can answer queries,
    /// because the lookups built here are what UpdateRedPoint walks.
    /// </summary>
    public void InitData()
    {
        // 构建成就配置数据
        var achievements = GameData.Instance.FilterAchievementConfigs(item => true);
        var achievementConfigs = achievements.ToList();
        for (int i = 0; i < achievementConfigs.Count; i++)
        {
            var item = achievementConfigs[i];
            // An unrecognised category string asserts in debug builds and falls back to Yangcheng,
            // so such an id is still listed rather than dropped.
            EAchievementType type = GetAchievementType(item.category);
            // The first id of a category creates its list; later ids append to it.
            if (dictAchievementIdByType.TryGetValue(type, out var list))
            {
                list.Add(item.id);
            }
            else
            {
                list = new List<string>();
                list.Add(item.id);
                dictAchievementIdByType.Add(type, list);
            }
            // Same grouping, keyed by steamKey, so one Steam value can reach all its tiered ids.
            if (dictAchievementIdBySteamKey.TryGetValue(item.steamKey, out var list2))
            {
                list2.Add(item.id);
            }
            else
            {
                list2 = new List<string>();
                list2.Add(item.id);
                dictAchievementIdBySteamKey.Add(item.steamKey, list2);
            }
        }

        // 更新统计值本身的数值
        var dictKeys = new List<string>(dictAchievements.Keys);
        // Overwrites each flag with the value SteamManager reports and adds badges only for flags
        // already set.
        for (int i = 0; i < dictKeys.Count; i++)
        {
            var key = dictKeys[i];
            bool isFinish = SteamManager.Instance.GetAchievenment(key);
            dictAchievements[key] = isFinish;
            if (isFinish)
            {
                UpdateRedPoint(key);
            }
        }
        var dictKeys2 = new List<string>(dictStats.Keys);
        for (int i = 0; i < dictKeys2.Count; i++)
        {
            var key = dictKeys2[i];
            int value = SteamManager.Instance.GetStatInt(key);
            dictStats[key] = value;
            // Any positive counter is checked; UpdateRedPoint then compares it with each tier's
            // dataCount, so a value of 5 badges nothing if every tier needs 10.
            if (value > 0)
            {
                UpdateRedPoint(key);
            }
        }
    }

    /// <summary>
    /// Maps the category text in the config to the enum; only these four strings are recognised.
    /// </summary>
    private EAchievementType GetAchievementType(string type)
    {
        switch (type)
        {
            case "养成系统":
                return EAchievementType.Yangcheng;
            case "外出系统":
                return EAchievementType.Waichu;
            case "收集系统":
                return EAchievementType.Shouji;
            case "结婚系统":
                return EAchievementType.Jiehun;
        }
        Debug.Assert(false);
        return EAchievementType.Yangcheng;
    }

    /// <summary>
    /// Returns null, not an empty list, for a category with no ids.
    /// </summary>
    public List<string> GetAchievementIdListByType(EAchievementType type)
    {
        return dictAchievementIdByType.GetValueOrDefault(type);
    }

    /// <summary>
    /// 是否完成该成就解锁
    /// </summary>
    /// <returns></returns>
    public bool CheckAchievementIsFinish(string id)
    {
        // An id with no config counts as unfinished. One-time ids read the cached flag; counter
        // ids compare the cached counter with the tier's target, e.g. counter 7 against dataCount
        // 10 gives false, and 10 gives true.
        if (GameData.Instance.TryGetAchievementConfig(id, out AchievementConfig config))
        {
            if (config.isOneTimeCompleted)
            {
                if (dictAchievements.TryGetValue(config.steamKey, out var value))
                {
                    return value;
                }
                // 如果玩家没有达成成就，则没有保存记录
                return false;
            }
            else
            {
                if (dictStats.TryGetValue(config.steamKey, out var value2))
                {
                    return value2 >= config.dataCount;
                }
                // 如果玩家没有达成成就，则没有保存记录
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Progress text is clamped to the target, so a counter of 1500 on a 1000 tier shows
    /// "1000/1000"; an unknown id yields an empty string.
    /// </summary>
    public string GetAchievementProgressDesc(string id)
    {
        if (GameData.Instance.TryGetAchievementConfig(id, out AchievementConfig config))
        {
            if (config.isOneTimeCompleted)
            {
                if (dictAchievements.TryGetValue(config.steamKey, out var value) && value)
                {
                    return "1/1";
                }
                else
                {
                    return "0/1";
                }
            }
            else
            {
                if (dictStats.TryGetValue(config.steamKey, out var value2))
                {
                    return $"{System.Math.Min(value2, config.dataCount)}/{config.dataCount}";
                }
                else
                {
                    return $"0/{config.dataCount}";
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Only checks that the reward has not been claimed, not that the achievement is finished;
    /// UpdateRedPoint combines both checks.
    /// </summary>
    public bool CheckCanGetReward(string id)
    {
        // 已领取的成就奖励
        return !SaveSystem.Instance.CurProfile.SetAchievementGetedRewardIds.Contains(id);
    }

    /// <summary>
    /// Does not itself check completion or an earlier claim, so callers must check
    /// CheckAchievementIsFinish and CheckCanGetReward first.
    /// </summary>
    public void GetReward(string id)
    {
        if (GameData.Instance.TryGetAchievementConfig(id, out AchievementConfig config))
        {
            // 已领取的成就奖励
            SaveSystem.Instance.CurProfile.SetAchievementGetedRewardIds.Add(id);
            // Listeners receive the configured money amount for this id.
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.AchievementGetReward, config.moneyCount);
            // The path format must match UpdateRedPoint's so the same badge is cleared.
            string path = $"root/collection/achievement/{id}";
            RedPointSystem.Instance.ClearRedPointNumber(path);
        }
    }

    /// <summary>
    /// Adds a badge for every finished, unclaimed id that has none yet.
    /// </summary>
    public void UpdateAllRedPoint()
    {
        // One-time flags are re-read from SteamManager here rather than from the cache, and only
        // set ones are passed on.
        var dictKeys = new List<string>(dictAchievements.Keys);
        for (int i = 0; i < dictKeys.Count; i++)
        {
            var key = dictKeys[i];
            bool isFinish = SteamManager.Instance.GetAchievenment(key);
            if (isFinish)
            {
                UpdateRedPoint(key);
            }
        }
        // Every counter key is passed on; UpdateRedPoint decides per tier whether a badge is due.
        var dictKeys2 = new List<string>(dictStats.Keys);
        for (int i = 0; i < dictKeys2.Count; i++)
        {
            var key = dictKeys2[i];
            UpdateRedPoint(key);
        }
    }

    /// <summary>
    /// Steam有多个相同的steamKey的成就 可能需要一起变化
    /// </summary>
    /// <param name="steamKey"></param>
    private void UpdateRedPoint(string steamKey)
    {
        // A steamKey with no configured ids does nothing, which is also the case for every key
        // before InitData runs.
        if (dictAchievementIdBySteamKey.TryGetValue(steamKey, out var list))
        {
            for (int i = 0; i < list.Count; i++)
            {
                var str = list[i];
                string path = $"root/collection/achievement/{str}";
                // A badge is shown only for ids that are both completed and not yet claimed, once
                // per id.
                if (CheckAchievementIsFinish(str) && CheckCanGetReward(str) && RedPointSystem.Instance.GetRedPoint(path).number == 0)
                {
                    // The zero check above keeps repeated updates for the same finished, unclaimed
                    // id from raising the count past one.
                    RedPointSystem.Instance.AddRedPointNumber(path);
                    GD.Print($"ShowRedPoint Achievement{str}");
                    RedPointSystem.RedPointNode redPoint = RedPointSystem.Instance.GetRedPoint(path);
                    GD.Print($"Achievement {redPoint.number}");
                }
            }
        }
    }

    /// <summary>
    /// 标记一次性成就完成
    /// </summary>
    /// <param name="key"></param>
    private void FinishAchievement(string key)
    {
        // Nothing happens unless SaveSystem.CheckIsRelease() returns true, so the cache and badges
        // stay unchanged otherwise.
        if (SaveSystem.CheckIsRelease())
        {
            if (dictAchievements.TryGetValue(key, out var value))
            {
                // A cached true skips the SteamManager call, so repeated triggers of the same
                // achievement cost nothing.
                if (!value)
                {
                    var success = SteamManager.Instance.SetAchievenment(key);
                    if (success)
                    {
                        // The cache flips only after SteamManager reports success, so a failed set
                        // leaves the flag false and is tried again on the next trigger.
                        dictAchievements[key] = true;
                        UpdateRedPoint(key);
                    }
                }
            }
            else
            {
                GD.Print($"CannotFindAchievement {key}");
            }
        }
    }

    /// <summary>
    /// 设置统计值
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    private void SetStatInt(string key, int value)
    {
        // Takes the absolute new value, not a delta; callers read with GetStatInt, add, then pass
        // the sum here.
        if (SaveSystem.CheckIsRelease())
        {
            if (dictStats.ContainsKey(key))
            {
                // Keys not in dictStats are only logged and never sent to SteamManager.
                var success = SteamManager.Instance.SetStatInt(key, value);
                if (success)
                {
                    // As with flags, the cache and badges change only after a successful
                    // SteamManager call.
                    dictStats[key] = value;
                    UpdateRedPoint(key);
                }
            }
            else
            {
                GD.Print($"CannotFindStat {key}");
            }
        }
    }

    /// <summary>
    /// An unknown key reads as 0, so the first increment of it yields 1.
    /// </summary>
    private int GetStatInt(string key)
    {
        return dictStats.GetValueOrDefault(key, 0);
    }
    /// <summary>
    /// FinishAchievement and SetStatInt never call this; only the counter methods call it, at their
    /// thresholds.
    /// </summary>
    private void StoreStats()
    {
        if (SaveSystem.CheckIsRelease())
        {
            SteamManager.Instance.StoreStats();
        }
    }

    /// <summary>
    /// Counts one per call and stores at 1, 10 and 100; going from 9 to 10 triggers a store.
    /// </summary>
    public void StatEggoBringUpNum()
    {
        // 孵化蛋仔
        string KEY = "BRING_UP";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Exact equality works because the counter moves in steps of one, so each threshold is
        // reached exactly once.
        if (tempValue == 1 || tempValue == 10 || tempValue == 100)
        {
            StoreStats();
        }
    }

    public void StatClearPooNum()
    {
        // 清理粑粑
        string KEY = "CLEAR_POO";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        if (tempValue == 1 || tempValue == 1000)
        {
            StoreStats();
        }
    }

    public void StatFeedNum()
    {
        // 让蛋仔吃东西
        string KEY = "FEED";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        if (tempValue == 1 || tempValue == 1000)
        {
            StoreStats();
        }
    }

    public void StatHealNum()
    {
        // 让蛋仔吃药
        string KEY = "HEAL";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Stores only when the counter reaches 1000, not on the first heal.
        if (tempValue == 1000)
        {
            StoreStats();
        }
    }

    public void StatBrushToiletNum()
    {
        // 清理马桶
        string KEY = "BRUSH_TOILET";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Stores only when the counter reaches 1000.
        if (tempValue == 1000)
        {
            StoreStats();
        }
    }

    /// <summary>
    /// Every automation purchase triggers BUY_AUTO_MACHINE; once its flag is cached, later triggers
    /// stop at the cache check.
    /// </summary>
    private void OnPlayerBuyAutomation(int itemId)
    {
        FinishAchievement("BUY_AUTO_MACHINE");
        // 如果是生产机
        if (AutoSystem.Instance.CheckIsMaxLevel(itemId))
        {
            // 最高级生产机
            FinishAchievement("AUTO_MACHINE_LEVEL_MAX");
        }
    }

    public void StatAttributeNum()
    {
        {
            // 力量值
            string KEY = "STRENGTH";
            int tempValue = GetStatInt(KEY);
            // Keeps the highest rounded attribute seen: the counter is only set when the new value
            // is larger, so losing points never lowers it.
            int newValue = Mathf.RoundToInt(Player.Instance.Strength);
            if (newValue > tempValue)
            {
                SetStatInt(KEY, newValue);
                // The store fires only when the new rounded value equals exactly 100.
                if (newValue == 100)
                {
                    StoreStats();
                }
            }
        }
        {
            // 智力值
            string KEY = "INTELLIGENCE";
            int tempValue = GetStatInt(KEY);
            int newValue = Mathf.RoundToInt(Player.Instance.Intelligence);
            if (newValue > tempValue)
            {
                SetStatInt(KEY, newValue);
                if (newValue == 100)
                {
                    StoreStats();
                }
            }
        }
        {
            // 魅力值
            string KEY = "CHARM";
            int tempValue = GetStatInt(KEY);
            int newValue = Mathf.RoundToInt(Player.Instance.Charm);
            if (newValue > tempValue)
            {
                SetStatInt(KEY, newValue);
                if (newValue == 100)
                {
                    StoreStats();
                }
            }
        }
        {
            // 运气值
            string KEY = "FORTUNE";
            int tempValue = GetStatInt(KEY);
            int newValue = Mathf.RoundToInt(Player.Instance.Fortune);
            if (newValue > tempValue)
            {
                SetStatInt(KEY, newValue);
                if (newValue == 100)
                {
                    StoreStats();
                }
            }
        }
        {
            // 最小属性值
            string KEY = "ATTRIBUTE_MIN";
            int tempValue = GetStatInt(KEY);
            // Starts at int.MaxValue so the first comparison always takes the strength value. With
            // values 700, 666, 900 and 680 the minimum is 666; if the recorded value was 600 it is
            // raised and stored.
            int minValue = int.MaxValue;
            int strength = Mathf.RoundToInt(Player.Instance.Strength);
            if (strength < minValue)
                minValue = strength;
            int intelligence = Mathf.RoundToInt(Player.Instance.Intelligence);
            if (intelligence < minValue)
                minValue = intelligence;
            int charm = Mathf.RoundToInt(Player.Instance.Charm);
            if (charm < minValue)
                minValue = charm;
            int fortune = Mathf.RoundToInt(Player.Instance.Fortune);
            if (fortune < minValue)
                minValue = fortune;
            if (minValue > tempValue)
            {
                SetStatInt(KEY, minValue);
                if (minValue == 666)
                {
                    StoreStats();
                }
            }
        }
    }

    /// <summary>
    /// 开始外出
    /// </summary>
    /// <param name="mapId"></param>
    public void StatTravelStart(int mapId)
    {
        // Map ids 1 to 4 select a one-time start achievement; any other id is ignored.
        switch (mapId)
        {
            case 1:
                FinishAchievement("FOREST_TRAVEL_START");
                break;
            case 2:
                FinishAchievement("RUINS_TRAVEL_START");
                break;
            case 3:
                FinishAchievement("CLOUD_TRAVEL_START");
                break;
            case 4:
                FinishAchievement("WATER_CITY_TRAVEL_START");
                break;
            default:
                break;
        }
    }

    public void StatTravelEnd(int mapId)
    {
        // Map ids 1 to 4 select a one-time end achievement; any other id is ignored.
        switch (mapId)
        {
            case 1:
                FinishAchievement("FOREST_TRAVEL_END");
                break;
            case 2:
                FinishAchievement("RUINS_TRAVEL_END");
                break;
            case 3:
                FinishAchievement("CLOUD_TRAVEL_END");
                break;
            case 4:
                FinishAchievement("WATER_CITY_TRAVEL_END");
                break;
            default:
                break;
        }
        {
            // 完成外出次数
            string KEY = "TRAVEL_END";
            // The trip counter is raised for every call, including map ids outside 1 to 4.
            int tempValue = GetStatInt(KEY);
            tempValue++;
            SetStatInt(KEY, tempValue);
            if (tempValue == 100)
            {
                StoreStats();
            }
        }
    }

    private void OnPlayerBuyFurniture(int itemId)
    {
        string KEY = "BUY_FURNITURE";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Stores at ten purchases.
        if (tempValue == 10)
        {
            StoreStats();
        }
    }

    public void StatPickUpTrash()
    {
        // 捡垃圾
        string KEY = "PICKUP_TRASH";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Stores at 1000 and 10000.
        if (tempValue == 1000 || tempValue == 10000)
        {
            StoreStats();
        }
    }

    public void StatOpenChest()
    {
        // 开宝箱次数
        string KEY = "OPEN_CHEST";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // 首次和100次
        if (tempValue == 1 || tempValue == 100)
        {
            StoreStats();
        }
    }

    /// <summary>
    /// Money arrives in arbitrary amounts, so the store is triggered by crossing 100 rather than
    /// equalling it: 90 plus 25 gives 115 and stores, and a further 25 does not.
    /// </summary>
    public void StatMoneyByEggo(int money)
    {
        // 让蛋仔赚钱（最后显示时已经乘以倍数）
        string KEY = "MONEY_BY_EGGO";
        int tempValue = GetStatInt(KEY);
        int newValue = tempValue + money;
        SetStatInt(KEY, newValue);
        // 如果跨过判定节点
        if (tempValue < 100 && newValue >= 100)
        {
            StoreStats();
        }
    }

    public void StatMoney(int money)
    {
        // 获得金币
        string KEY = "MONEY";
        int tempValue = GetStatInt(KEY);
        int newValue = tempValue + money;
        // Three thresholds are checked by crossing; 95000 plus 7000 gives 102000, which crosses
        // 100000 and stores.
        SetStatInt(KEY, newValue);
        // 如果跨过判定节点
        if (tempValue < 10000 && newValue >= 10000
            || tempValue < 100000 && newValue >= 100000
            || tempValue < 1000000 && newValue >= 1000000)
        {
            StoreStats();
        }
    }

    public void StatFinishNpcDemand()
    {
        // 完成npc的需求
        string KEY = "FINISH_NPC_DEMAND";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Stores only on the first fulfilled demand.
        if (tempValue == 1)
        {
            StoreStats();
        }
    }
    /// <summary>
    /// Returns early if the flag is already cached. Otherwise each skin-colour id that maps to a
    /// gene must be unlocked in the profile; ids with no gene are skipped, and one locked gene ends
    /// the check.
    /// </summary>
    public void CheckGeneCollect()
    {
        if (dictAchievements.TryGetValue("GENE_COLLECT_ALL", out var value))
        {
            if (value)
            {
                return;
            }
        }
        var skinColors = new List<int>(PlayerAdultSkin.SkinColorsToId.Values);
        for (int i = 0; i < skinColors.Count; i++)
        {
            var item = skinColors[i];
            if (GameData.Instance.TryFindGene(item, out var gene))
            {
                if (!SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(gene.id) || !SaveSystem.Instance.CurProfile.GeneUnlocked[gene.id])
                {
                    return;
                }
            }
        }
        FinishAchievement("GENE_COLLECT_ALL");
    }
    public void CheckClothesCollect()
    {
        if (dictAchievements.TryGetValue("CLOTHES_COLLECT_ALL", out var value))
        {
            if (value)
            {
                return;
            }
        }
        // Only enabled decoration items in the five clothing subcategories count; each must be
        // marked unlocked and true in the profile. If the filter finds no items, the achievement
        // is granted.
        var items = GameData.Instance.FilterGameItems(item => item.category == "decoration" && item.enable
        && (item.subCategory == "outer" || item.subCategory == "head" || item.subCategory == "tie" || item.subCategory == "inner" || item.subCategory == "suit"));
        var itemList = items.ToList();
        for (int i = 0; i < itemList.Count; i++)
        {
            var item = itemList[i];
            if (!SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id) || !SaveSystem.Instance.CurProfile.Unlocked[item.id])
            {
                return;
            }
        }
        FinishAchievement("CLOTHES_COLLECT_ALL");
    }
    public void CheckNpcCollect()
    {
        // Grants the achievement with no check of its own, so callers decide when NPC collection
        // is complete.
        FinishAchievement("NPC_COLLECT_ALL");
    }
    public void CheckSCRIPCollect()
    {
        // Grants the achievement with no check of its own, so callers decide when the collection
        // is complete.
        FinishAchievement("SCRIP_COLLECT_ALL");
    }
    public void CheckToyCollect()
    {
        if (dictAchievements.TryGetValue("TOY_COLLECT_ALL", out var value))
        {
            if (value)
            {
                return;
            }
        }
        // Every toy item must appear in the profile's used-item set; one unused toy ends the
        // check.
        var items = GameData.Instance.FilterGameItems(item => item.category == "toy");
        var itemList = items.ToList();
        for (int i = 0; i < itemList.Count; i++)
        {
            var item = itemList[i];
            if (!SaveSystem.Instance.CurProfile.SetUsedItems.Contains(item.id))
            {
                return;
            }
        }
        FinishAchievement("TOY_COLLECT_ALL");
    }
    private void OnPlayerBuyFood(int itemId)
    {
        // Records the food as used before the early return, so it is still recorded after the
        // achievement is finished.
        SaveSystem.Instance.SetUsedItems(itemId);
        if (dictAchievements.TryGetValue("FOOD_COLLECT_ALL", out var value))
        {
            if (value)
            {
                return;
            }
        }
        // Every food item must have been used for the achievement to be granted.
        var items = GameData.Instance.FilterGameItems(item => item.category == "food");
        var itemList = items.ToList();
        for (int i = 0; i < itemList.Count; i++)
        {
            var item = itemList[i];
            if (!SaveSystem.Instance.CurProfile.SetUsedItems.Contains(item.id))
            {
                return;
            }
        }
        FinishAchievement("FOOD_COLLECT_ALL");
    }

    /// <summary>
    /// 产下恶性基因蛋
    /// </summary>
    public void StatLayEgg()
    {
        // Stores at 1, 10 and 50.
        string KEY = "LAY_EGG";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        if (tempValue == 1 || tempValue == 10 || tempValue == 50)
        {
            StoreStats();
        }
    }

    /// <summary>
    /// Defaults to one pull. Thresholds are checked by crossing because several can be added at
    /// once: 8 plus 10 gives 18, which crosses 10 and stores.
    /// </summary>
    public void StatGachaGene(int num = 1)
    {
        string KEY = "GACHA_GENE";
        int tempValue = GetStatInt(KEY);
        int newValue = tempValue + num;
        SetStatInt(KEY, newValue);
        if (tempValue < 10 && newValue >= 10
            || tempValue < 100 && newValue >= 100)
        {
            StoreStats();
        }
    }

    /// <summary>
    /// 连续三代繁殖同基因
    /// </summary>
    public void CheckGene()
    {
        // Needs at least two recorded marriages. The current gene must equal the MyEggoGene of
        // both latest marriages, which makes three generations with the same gene.
        var save = SaveSystem.Instance.CurSave;
        var marriages = save.Marriages;
        if (marriages.Count >= 2)
        {
            string gene = save.Gene;
            if (gene == marriages[marriages.Count - 1].MyEggoGene
                && gene == marriages[marriages.Count - 2].MyEggoGene)
            {
                FinishAchievement("REPRODUCE_SAME_GENE_3");
            }
        }
    }

    /// <summary>
    /// 获得彩虹基因
    /// </summary>
    public void CheckGetRainbowGene()
    {
        // Grants the achievement with no check of its own, so the caller decides when a rainbow
        // gene was obtained.
        FinishAchievement("GET_RAINBOW_GENE");
    }

    /// <summary>
    /// 参加婚礼
    /// </summary>
    public void StatAttendWedding()
    {
        string KEY = "ATTEND_WEDDING";
        int tempValue = GetStatInt(KEY);
        tempValue++;
        SetStatInt(KEY, tempValue);
        // Stores only at twenty weddings.
        if (tempValue == 20)
        {
            StoreStats();
        }
    }
}

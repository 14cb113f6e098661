using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Newtonsoft.Json;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class GameData : Node
{
    /// <summary>
    /// Set only in _Ready. The static helpers below, such as IsItemWithCoupon, read it, so they
    /// need this node to be in the scene tree and ready.
    /// </summary>
    public static GameData Instance { get; private set; }

    public override void _Ready()
    {
        // The stopwatch wraps the whole load, so the logged ready time covers every JSON read plus
        // the building of the Event objects.
        Stopwatch sw = new Stopwatch();
        base._Ready();
        sw.Start();
        Instance = this;
        LoadGameData();
        sw.Stop();
        Log.Debug($"[GameData] ready time: {sw.ElapsedMilliseconds} ms");
    }

    private GameItem[] _gameItems;
    private Upgrade[] _upgrades;
    private Gene[] _genes;
    private Quest[] _quests;
    private Map[] _maps;
    private Event[] _events;
    private EventConfig[] _eventConfigs;

    private AutomationConfig[] _automationConfigs;

    private AchievementConfig[] _achievementConfigs;

    private StomachDecreaseSpeedConfig[] _stomachDecreaseSpeedConfigs;

    private void LoadGameData()
    {
        // config
        _gameItems = LoadJsonData<GameItem[]>("res://data/game_item.json");
        _genes = LoadJsonData<Gene[]>("res://data/gene.json");
        _quests = LoadJsonData<Quest[]>("res://data/quest.json");
        _maps = LoadJsonData<Map[]>("res://data/map.json");
        _eventConfigs = LoadJsonData<EventConfig[]>("res://data/event.json");
        _automationConfigs = LoadJsonData<AutomationConfig[]>("res://data/automation.json");
        _achievementConfigs = LoadJsonData<AchievementConfig[]>("res://data/achievement.json");
        _stomachDecreaseSpeedConfigs = LoadJsonData<StomachDecreaseSpeedConfig[]>("res://data/stomach_decrease_speed.json");
        // Sorted by range in ascending order, because GetStomachDecreaseSpeedByMinute returns the
        // first entry whose range is at least the given value.
        Array.Sort(_stomachDecreaseSpeedConfigs, (a, b) => a.range.CompareTo(b.range));

        // runtime data
        LoadEventData();
    }

    /// <summary>
    /// Reads the whole file as text and deserializes it with Newtonsoft.Json into T. Each call logs
    /// how long that file took.
    /// </summary>
    private T LoadJsonData<T>(string path)
    {
        Stopwatch sw = new Stopwatch();
        sw.Start();
        var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        var data = file.GetAsText();
        var result = JsonConvert.DeserializeObject<T>(data);
        sw.Stop();
        Log.Debug($"[GameData] LoadJsonData load {path} use {sw.ElapsedMilliseconds} ms");
        return result;
    }

    public IEnumerable<AutomationConfig> FilterAutomationConfigs(Func<AutomationConfig, bool> filter)
    {
        // Where is lazy, so filter runs only when the caller enumerates the result, and it runs
        // again on each enumeration. Unlike the game item queries, no enable flag is checked here.
        return _automationConfigs.Where(filter);
    }

    /// <summary>
    /// Linear scan: with duplicate ids the earlier entry wins. On a miss, config is null and an
    /// error is logged.
    /// </summary>
    public bool TryGetAutomationConfig(int id, out AutomationConfig config)
    {
        config = null;
        foreach (var value in _automationConfigs)
        {
            if (value.id == id)
            {
                config = value;
                return true;
            }
        }

        Log.Error($"Failed to find automation config of id: {id}");
        return false;
    }

    public IEnumerable<AchievementConfig> FilterAchievementConfigs(Func<AchievementConfig, bool> filter)
    {
        return _achievementConfigs.Where(filter);
    }

    /// <summary>
    /// Ids here are strings and are compared with ==, which is an ordinal, case-sensitive match.
    /// </summary>
    public bool TryGetAchievementConfig(string id, out AchievementConfig config)
    {
        config = null;
        foreach (var value in _achievementConfigs)
        {
            if (value.id == id)
            {
                config = value;
                return true;
            }
        }

        Log.Error("Failed to find achievement config of id: " + id);
        return false;
    }

    /// <summary>
    /// Finds disabled items too, whereas ContainsGameItem and the filtering methods below see only
    /// items with enable set.
    /// </summary>
    public bool TryGetGameItem(int id, out GameItem outItem)
    {
        outItem = null;
        foreach (GameItem item in _gameItems)
        {
            if (item.id == id)
            {
                outItem = item;
                return true;
            }
        }

        Log.Error($"Failed to find game item of id: {id}");
        return false;
    }

    /// <summary>
    /// A disabled item counts as absent even though TryGetGameItem would still return it. The
    /// coupon and drawing checks rely on this.
    /// </summary>
    public bool ContainsGameItem(int id)
    {
        // 只认enable的
        return _gameItems.Any(item => item.enable && item.id == id);
    }
    
    // 拿所有的enable物品
    public IEnumerable<GameItem> GetAllGameItems()
    {
        return _gameItems.Where(item => item.enable);
    }

    public IEnumerable<GameItem> FilterGameItems(Func<GameItem, bool> predicate)
    {
        // The enable filter runs first, so predicate never sees disabled items.
        return _gameItems.Where(item => item.enable).Where(predicate);
    }

    /// <summary>
    /// Picks uniformly among enabled items that match predicate. Returns false, with a null item,
    /// when none match.
    /// </summary>
    public bool TryRandomSelectGameItem(Func<GameItem, bool> predicate, out GameItem outItem)
    {
        // candidates is a deferred query. Any, Count and ElementAt each re-run it, so predicate
        // must give the same answers on every pass or the chosen index can fall on a different
        // item.
        IEnumerable<GameItem> candidates = _gameItems.Where(item => item.enable).Where(predicate);
        if (!candidates.Any())
        {
            outItem = null;
            return false;
        }

        // Next(0, n) returns a value from 0 to n-1. For example, with 3 candidates it returns 0, 1
        // or 2, which is always a valid ElementAt index.
        int randomIndex = Random.Shared.Next(0, candidates.Count());
        outItem = candidates.ElementAt(randomIndex);
        return true;
    }

    /// <summary>
    /// Reports a miss through GD.PrintErr rather than Log.Error. The first matching id wins.
    /// </summary>
    public bool TryFindGene(int id, out Gene outGene)
    {
        foreach (Gene gene in _genes)
        {
            if (gene.id == id)
            {
                outGene = gene;
                return true;
            }
        }

        outGene = null;
        GD.PrintErr($"Failed to find gene of id: {id}");
        return false;
    }

    /// <summary>
    /// Both part and geneIndex must match, and the first gene with that pair is returned.
    /// </summary>
    public bool TryFindGene(string part, int geneIndex, out Gene outGene)
    {
        foreach (Gene gene in _genes)
        {
            if (gene.part == part && gene.geneIndex == geneIndex)
            {
                outGene = gene;
                return true;
            }
        }

        outGene = null;
        GD.PrintErr($"Failed to find gene of part: {part} geneIndex: {geneIndex}");
        return false;
    }

    public IEnumerable<Gene> FilterGene(Func<Gene, bool> predicate)
    {
        return _genes.Where(predicate);
    }

    public IEnumerable<Quest> FilterQuest(Func<Quest, bool> predicate)
    {
        return _quests.Where(predicate);
    }

    public bool TryFindQuest(string id, out Quest outQuest)
    {
        // FirstOrDefault gives null when no quest matches, and that null drives both the error
        // message and the return value.
        outQuest = FilterQuest((Quest q) => q.id == id).FirstOrDefault();
        if (outQuest == null)
        {
            GD.PrintErr("Failed to find quest of id: " + id);
        }

        return outQuest != null;
    }

    public bool TryFindQuestByStep(int step, out Quest outQuest)
    {
        // If several quests share a step, only the first one in file order is returned.
        outQuest = FilterQuest((Quest q) => q.step == step).FirstOrDefault();
        if (outQuest == null)
        {
            GD.PrintErr($"Failed to find quest of step: {step}");
        }

        return outQuest != null;
    }

    /// <summary>
    /// 获取一个通用事件（人物/时间机器）在哪些地图出现
    /// </summary>
    public IEnumerable<int> GetWildEventMaps(int eventId)
    {
        // Lazy iterator: the maps are scanned only as the caller enumerates. Because && binds
        // tighter than ||, the probability test applies only to the time machine match. A map is
        // yielded once even when several conditions hold.
        foreach (Map map in _maps)
        {
            // 人物/物品（人物id存在npcChaIdList或npcObjId）
            // 时间机器（timeMachineId存在且timeMachineProb)
            if (Array.IndexOf(map.npcChaIdList, eventId) >= 0 || map.npcObjId == eventId ||
                map.timeMachineId == eventId && map.timeMachineProb > 0)
            {
                yield return map.id;
            }
        }
    }

    /// <summary>
    /// 根据地图id, 找地图数据
    /// </summary>
    public bool TryGetMap(int id, out Map map)
    {
        // Returns the first map with the id, or null with a logged error.
        foreach (Map m in _maps)
        {
            if (m.id == id)
            {
                map = m;
                return true;
            }
        }

        Log.Error($"Failed to find map of id: {id}");
        map = null;
        return false;
    }

    /// <summary>
    /// 根据过滤器拿满足条件的地图数据
    /// </summary>
    public IEnumerable<Map> FilterMap(Func<Map, bool> predicate)
    {
        return _maps.Where(predicate);
    }

    //传属性要求的字符串，return int[4]
    public static int[] GetRequiredAttributeValues(string attributeStr = "0")
    {
        // Slots are 0 strength, 1 wisdom, 2 charm and 3 luck. The input "0", the default, gives
        // all zeros.
        int[] results = new int[4];

        // 初始化数组为 0
        for (int i = 0; i < 4; i++)
        {
            results[i] = 0;
        }

        // 如果输入为 "0"，直接返回
        if (attributeStr == "0")
            return results;

        // Parser state. currentValue accumulates digits. attributeIndex is the slot chosen by the
        // most recent name. isCurrentValueADigit says whether the previous character was a digit.
        // It starts true, so a string that begins with a name first writes 0 into slot 0.
        string currentAttribute = "";
        int attributeIndex = 0;
        int currentValue = 0;
        bool isCurrentValueADigit = true;

        // 遍历 attributeStr 中的每个字符
        foreach (char c in attributeStr)
        {
            // Trace for "力量10智慧5". At 力, 0 is written to slot 0 and the name starts. Then 量 is
            // appended. At 1 the name maps to slot 0 and the value becomes 1, then 0 makes it 10.
            // At 智 results[0] becomes 10. At 5 the slot is 1. At the end results[1] is 5, giving
            // [10,5,0,0].
            var isThisCharADigit = c >= '0' && c <= '9';
            if (isThisCharADigit)
            {
                // 如果当前字符是数字
                if (isCurrentValueADigit)
                {
                    currentValue = currentValue * 10 + (c - '0');
                }
                else
                {
                    switch (currentAttribute)
                    {
                        case "力量":
                            attributeIndex = 0;
                            break;
                        case "智慧":
                            attributeIndex = 1;
                            break;
                        case "魅力":
                            attributeIndex = 2;
                            break;
                        case "运气":
                            attributeIndex = 3;
                            break;
                        default:
                            attributeIndex = -1;
                            break;
                    }

                    // The first digit after a name starts a new number. Later digits extend it in
                    // base 10 in the branch above.
                    currentValue = (c - '0');
                }
            }
            else
            {
                // 如果当前字符不是数字
                // 先把之前存储的数字写入对应的属性（如果有）
                if (isCurrentValueADigit)
                {
                    // An unknown name sets attributeIndex to -1. The error is raised only when its
                    // number ends, and the slots already filled are returned as they are.
                    if (attributeIndex < 0 || attributeIndex > 3)
                    {
                        GD.PushError("GameData, attribute string " + attributeStr + " is not valid.");
                        return results;
                    }

                    // A later use of the same name overwrites the earlier value instead of adding
                    // to it.
                    results[attributeIndex] = currentValue;
                    currentAttribute = c.ToString();
                }
                else
                {
                    currentAttribute += c; // 拼接字母部分
                }
            }

            // Updated after each character, so the branches above compare the current character
            // with the previous one.
            isCurrentValueADigit = isThisCharADigit;
        }

        // 处理最后的属性和数字
        if (attributeIndex < 0 || attributeIndex > 3)
        {
            GD.PushError("GameData, attribute string " + attributeStr + " is not valid.");
            return results;
        }

        results[attributeIndex] = currentValue;
        return results;
    }

    private void LoadEventData()
    {
        // One Event per config, kept in the same order as the configs. This runs after
        // _eventConfigs is loaded in LoadGameData.
        _events = new Event[_eventConfigs.Length];

        for (int i = 0; i < _eventConfigs.Length; ++i)
        {
            _events[i] = new Event();
            _events[i].id = _eventConfigs[i].id;
            _events[i].type = _eventConfigs[i].type;
            _events[i].pic = _eventConfigs[i].pic;
            _events[i].skinName = _eventConfigs[i].skinName;
            _events[i].animName = _eventConfigs[i].animName;
            _events[i].npcEmojiIcon = _eventConfigs[i].npcEmojiIcon;
            _events[i].eggoEmojiIcon = _eventConfigs[i].eggoEmojiIcon;

            //拿到所有可能的emojiItem
            _events[i].ObjectRewardTierItemIdList = new List<int>();

            _events[i].rewardTierDataList = new List<EventTierData>();
            _events[i].JunkTaskItemIdPool = new List<int>();

            // Index of the next special entry in the encounter arrays. It is reset before the junk
            // tiers are built.
            int special_tier_index = 0;
            int events_num = 0;
            // Events whose type is not "人物" get no reward tier list. They only receive the pool of
            // special item ids and the common item count.
            if (_events[i].type != "人物")
            {
                foreach (var item_id in _eventConfigs[i].rewardTierSpecialItemIds)
                {
                    _events[i].ObjectRewardTierItemIdList.Add(item_id);
                }

                _events[i].ObjectRewardTierItemCount = _eventConfigs[i].rewardTierCommonItemCounts;
            }
            else
            {
                {
                    // 人物的话，classify tiers是直接读取的data，可以知道该tier种类是什么
                    // 初始化回报类型boss小游戏，掉落资源
                    while (_events[i].rewardTierDataList.Count <=
                           _eventConfigs[i].rewardTierEncounterNums[^1])
                    {
                        // 如果是特殊奖励，那么添加一个特殊奖励的tierData，下一个special_tier_index++
                        if (
                            special_tier_index < _eventConfigs[i].rewardTierEncounterNums.Length
                            && _events[i].rewardTierDataList.Count + 1 ==
                            _eventConfigs[i]
                                .rewardTierEncounterNums[special_tier_index]
                        )
                        {
                            // The loop runs until the list has last encounter number + 1 entries,
                            // and a special tier sits at 1-based position encounterNums[k]. For
                            // [2,4] that gives common, special 0, common, special 1, common. The
                            // numbers must be ascending, and [^1] needs a non-empty array.
                            var tier = new EventTierData();
                            tier.RequiredAttributeValues =
                                GetRequiredAttributeValues("0"); //奖励类的event，默认属性为 0

                            tier.ItemId =
                                _eventConfigs[i].rewardTierSpecialItemIds[
                                    special_tier_index];
                            tier.ItemCount =
                                _eventConfigs[i].rewardTierSpecialItemCounts[
                                    special_tier_index];
                            tier.IsSpecial = true;

                            _events[i].rewardTierDataList.Add(tier);

                            special_tier_index++;
                            if (_events[i].rewardTierDataList.Count > 1) events_num++;
                        }
                        else //如果是普通奖励，那么创建一个普通奖励
                        {
                            // Common reward tiers all share the single common item id and count
                            // from the config, and have zero attribute requirements.
                            var tier = new EventTierData();
                            tier.RequiredAttributeValues =
                                GetRequiredAttributeValues("0");
                            tier.ItemId = _eventConfigs[i].rewardTierCommonItemIds;
                            tier.ItemCount = _eventConfigs[i].rewardTierCommonItemCounts;
                            tier.IsSpecial = false;

                            _events[i].rewardTierDataList.Add(tier);
                        }
                    }
                }
            }

            _events[i].junkTierDataList = new List<EventTierData>();
            special_tier_index = 0;
            events_num = 0;

            //通过task拿到所有可能的emojiItem
            foreach (var item_id in _eventConfigs[i].junkTaskIds)
            {
                _events[i].JunkTaskItemIdPool.Add(item_id);
            }

            // The task count and the common item id and count are copied as single values, not per
            // tier.
            _events[i].JunkTaskItemCount = _eventConfigs[i].junkTaskCounts;

            _events[i].JunkTierCommonItemId = _eventConfigs[i].junkTierCommonItemIds;
            _events[i].JunkTierCommonItemCount = _eventConfigs[i].junkTierCommonItemCounts;

            // Junk tiers are built the same way as reward tiers, for every event type, so
            // junkTierEncounterNums must be non-empty and ascending.
            while (_events[i].junkTierDataList.Count <=
                   _eventConfigs[i].junkTierEncounterNums[^1])
            {
                if (special_tier_index < _eventConfigs[i].junkTierEncounterNums.Length
                    && _events[i].junkTierDataList.Count + 1 ==
                    _eventConfigs[i].junkTierEncounterNums[special_tier_index])
                {
                    // Only special junk tiers carry attribute requirements, parsed by
                    // GetRequiredAttributeValues from the string at the same index k.
                    var tier = new EventTierData();
                    tier.RequiredAttributeValues =
                        GetRequiredAttributeValues(_eventConfigs[i]
                            .junkTierRequiredAttributes[special_tier_index]);
                    tier.ItemId =
                        _eventConfigs[i].junkTierSpecialItemIds[special_tier_index];
                    tier.ItemCount =
                        _eventConfigs[i].junkTierSpecialItemCounts[special_tier_index];
                    tier.IsSpecial = true;

                    _events[i].junkTierDataList.Add(tier);

                    special_tier_index++;
                    if (_events[i].junkTierDataList.Count > 1) events_num++;
                }
                else
                {
                    // Common junk tiers set neither ItemId nor ItemCount, so those fields keep
                    // their default values.
                    var tier = new EventTierData();
                    tier.RequiredAttributeValues =
                        GetRequiredAttributeValues("0");
                    tier.IsSpecial = false;

                    _events[i].junkTierDataList.Add(tier);
                }
            }
        }
    }

    public IEnumerable<Event> FilterEvent(Func<Event, bool> predicate)
    {
        return _events.Where(predicate);
    }

    public bool TryFindEvent(int id, out Event outEvent)
    {
        // Searches the runtime Event objects built by LoadEventData, not the raw configs.
        outEvent = FilterEvent((Event q) => q.id == id).FirstOrDefault();
        if (outEvent == null)
        {
            GD.PrintErr($"Failed to find event of id: {id}");
        }

        return outEvent != null;
    }
    
    /// <summary>
    /// Maps a sub-tab button to its category string. A bad buttonIndex throws
    /// ArgumentOutOfRangeException, while an unknown tabIndex logs an error and returns null, so
    /// callers must handle null.
    /// </summary>
    public static string GetSubCategoryNameByIndex(int tabIndex, int buttonIndex)
    {
        if (tabIndex == 0) // MysteryCurios
        {
            return buttonIndex switch
            {
                0 => "suit",
                1 => "outer",
                2 => "inner",
                3 => "tie",
                4 => "head",
                _ => throw new ArgumentOutOfRangeException(nameof(buttonIndex), buttonIndex, null)
            };
        }

        if (tabIndex == 1) // EggHome
        {
            return buttonIndex switch
            {
                0 => "bedroom",
                1 => "livingroom",
                2 => "bathroom",
                3 => "background",
                _ => throw new ArgumentOutOfRangeException(nameof(buttonIndex), buttonIndex, null)
            };
        }

        GD.PushError("SubTabButton clicked is not from the current visible sub tab buttons");
        return null;
    }
    
    /// <summary>
    /// A food or toy item has a coupon when an enabled item exists at ten times its id. For
    /// example, item 123 has coupon item 1230.
    /// </summary>
    public static bool IsItemWithCoupon(GameItem gameItem)
    {
        if (gameItem.category == "food" || gameItem.category == "toy")
        {
            return Instance.ContainsGameItem(gameItem.id * 10);
        }

        return false;
    }

    public static bool IsItemUnlockedViaCoupon(GameItem gameItem)
    {
        // Otherwise the item counts as unlocked once the profile's Unlocked map holds the item's
        // own id, not the coupon id.
        if (!IsItemWithCoupon(gameItem)) return true; // 没有优惠券就直接表示已经解锁
        return SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(gameItem.id);
    }

    /// <summary>
    /// 是不是可以通过宝箱解锁的衣服
    /// </summary>
    public static bool IsClothesWithDrawing(GameItem gameItem)
    {
        // The chest item shares the ×10 id rule with coupons, but applies only to decoration
        // clothes.
        return gameItem.category == "decoration" && gameItem.IsCloth() && Instance.ContainsGameItem(gameItem.id * 10);
    }

    /// <summary>
    /// 是不是可以通过宝箱解锁的家具
    /// </summary>
    public static bool IsFurnitureWithDrawing(GameItem gameItem)
    {
        return gameItem.category == "decoration" && gameItem.IsFurniture() && Instance.ContainsGameItem(gameItem.id * 10);
    }

    /// <summary>
    /// Items that cannot be drawn count as unlocked. Otherwise the ×10 item must be in Unlocked and
    /// no longer in the Bag.
    /// </summary>
    public static bool IsItemUnlockedViaChest(GameItem gameItem)
    {
        if (!IsClothesWithDrawing(gameItem) && !IsFurnitureWithDrawing(gameItem)) return true;
        return SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(gameItem.id * 10) && !SaveSystem.Instance.CurProfile.Bag.ContainsKey(gameItem.id*10);
    }

    public static bool IsItemUnlockedViaTask(GameItem gameItem)
    {
        // Items without a task entry need no task.
        var progress = GetItemUnlockInfo(gameItem).Value;
        // FirstOrDefault in GetItemUnlockInfo yields a default pair when no entry matches, so
        // Value is null in that case.
        return progress == null || progress.IsUnlocked;
    }

    /// <summary>
    /// 静态全城物品是否可以通过收集解锁，收集解锁的需要收集消耗并且是页面第一个物品
    /// 逆向搜索当前道具对应的解锁条件
    /// </summary>
    public static KeyValuePair<int, SaveSystem.ShopDecorationUnlockInfo> GetItemUnlockInfo(GameItem gameItem)
    {
        // Linear search over the profile's shop task entries. The first entry whose UnlockedItemId
        // equals the item id wins, and its key is not used by IsItemUnlockedViaTask.
        return SaveSystem.Instance.CurProfile.ShopTaskUnlocked.FirstOrDefault(pair =>
            pair.Value.UnlockedItemId == gameItem.id);
    }
    
    /// <summary>
    /// Relies on the ascending sort done at load time. With ranges 50 and 100, a stomachMax of 70
    /// returns the decrease of the 100 entry. A value above every range logs an error and returns
    /// 0.
    /// </summary>
    public float GetStomachDecreaseSpeedByMinute(int stomachMax)
    {
        for (int i = 0; i < _stomachDecreaseSpeedConfigs.Length; i++)
        {
            var curConfig = _stomachDecreaseSpeedConfigs[i];
            if (stomachMax <= curConfig.range)
            {
                return curConfig.decrease;
            }
        }

        Log.Error($"[GameData] Failed to get stomach decrease speed of {stomachMax}");
        return 0;
    }
}

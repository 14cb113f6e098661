/*
 * Plain data classes for configuration and game records: items, genes, upgrades, quests, maps,
 * events, automation, achievements and stomach decay. Most hold only public fields. GameItem adds
 * helpers that classify an item by category and subCategory, price it against the current save
 * profile, and split its furniture sprite name into parts.
 */
using System.Collections.Generic;

namespace SELVILOR.Core;

/// <summary>
/// Skin options carried by both GameItem and Gene through their skinCustom field.
/// </summary>
public class SkinCustom
{
    public bool noMask;
    public int ear;

    public int skin_color;

    public bool noCheek;
    public string representColor;
    public string colorIcon;
}

public class GameItem
{
    /// <summary>
    /// Item id reserved for coins; both IsCoin overloads compare against it.
    /// </summary>
    public const int CoinId = 999;

    public int id;
    public string name;
    public string description;
    public string descriptionOverride;
    public string unlockDescription;
    public string icon;
    public string category;
    public string subCategory;
    public int price;
    public int rare;
    public int meal;
    public int mealCapAdd;
    public int heal;
    public int healthCapAdd;
    public string furnitureSpriteName;
    public string part;
    public string[] skins;
    public SkinCustom skinCustom;
    public int geneIndex;
    public bool enable;
    public string collectionCategory;
    public float strengthAdd;
    public float intelligenceAdd;
    public float charmAdd;
    public float fortuneAdd;
    public float happyAdd;

    public int PriceWithOff()
    {
        // An item whose id appears in the current profile's Consumables costs 0, and any other
        // item costs its listed price. SaveSystem.Instance and its CurProfile must be set.
        return SaveSystem.Instance.CurProfile.Consumables.ContainsKey(id) ? 0 : price;
    }

    public static bool IsCoin(int itemId)
    {
        return itemId == CoinId;
    }

    public bool IsCoin()
    {
        return IsCoin(id);
    }

    public bool IsCloth()
    {
        // Clothing and furniture are both subsets of the decoration category, so an item in any
        // other category is neither, whatever its subCategory.
        if (category != "decoration")
            return false;
        // Only these five subCategory values count as cloth, and the comparisons are exact and
        // case-sensitive.
        return subCategory == "outer" || subCategory == "inner" || subCategory == "tie" || subCategory == "head" || subCategory == "suit";
    }

    public bool IsFurniture()
    {
        if (category != "decoration")
            return false;
        return subCategory == "bedroom" || subCategory == "livingroom" || subCategory == "bathroom" || subCategory == "background";
    }

    public string GetFurnitureType()
    {
        // A non-furniture item or a missing sprite name logs an error and returns an empty string
        // instead of throwing.
        if (!IsFurniture() || string.IsNullOrEmpty(furnitureSpriteName))
        {
            Godot.GD.PushError($"item {name} is {category}, {subCategory} and doesn't have a furniture type");
            return "";
        }

        // The sprite name is read as underscore-separated parts: for a_b_c, the type is a, the
        // theme b and the colour index c. A name with no underscore returns the whole name here.
        return furnitureSpriteName.Split('_')[0];
    }

    public string GetFurnitureTheme()
    {
        if (!IsFurniture() || string.IsNullOrEmpty(furnitureSpriteName))
        {
            Godot.GD.PushError($"item {name} is {category}, {subCategory} and doesn't have a furniture type");
            return "";
        }

        // Needs at least two parts; with fewer, the indexing throws IndexOutOfRangeException.
        return furnitureSpriteName.Split('_')[1];
    }

    public string GetFurnitureColorIdx()
    {
        if (!IsFurniture() || string.IsNullOrEmpty(furnitureSpriteName))
        {
            Godot.GD.PushError($"item {name} is {category}, {subCategory} and doesn't have a furniture type");
            return "";
        }

        // Returned as a string, not parsed to a number.
        return furnitureSpriteName.Split('_')[2];
    }
}

/// <summary>
/// Shares part, skins, skinCustom and geneIndex with GameItem, and adds colorIndex and
/// styleRepresent.
/// </summary>
public class Gene
{
    public int id;
    public string part;
    public string[] skins;
    public SkinCustom skinCustom;
    public int geneIndex;
    public int colorIndex;
    public string icon;
    public int rare;
    public bool styleRepresent;
}

public class Upgrade
{
    public string name;
    public string icon;
    public int[] price;
}

public class Quest
{
    public string id;
    public string description;
    public int step;
    public string type;
    public string arrowGuide;
    public int rewardId;
    public int rewardCount;
    public string questClass;
    public string parameters;
}

public class Map
{
    public int id;
    public int[] npcChaIdList;
    public int npcObjId;
    public int timeMachineId;
    public float timeMachineProb;
    public string[] phaseRequiredAttributes;
    public int[] tierItemIds;
    public int[] tierItemCounts;
    public int price;
}

public class EventTierData
{
    public int[] RequiredAttributeValues;
    public int JunkTaskId;
    public int JunkTaskCount;
    public int ItemId;
    public int ItemCount;
    public bool IsSpecial;
}

/// <summary>
/// The tier and pool lists are marked nullable, so readers must allow for a missing list.
/// </summary>
public class Event
{
    public int id;
    public string type;
    public string pic;
    public string skinName;
    public string animName;
    public string npcEmojiIcon;
    public string eggoEmojiIcon;
    public List<EventTierData>? rewardTierDataList;
    public List<EventTierData>? junkTierDataList;
    public List<int>? ObjectRewardTierItemIdList;
    public int ObjectRewardTierItemCount;
    public List<int>? JunkTaskItemIdPool;
    public int JunkTaskItemCount;
    public int JunkTierCommonItemId;
    public int JunkTierCommonItemCount;
}

/// <summary>
/// Holds event settings as flat fields and arrays, while Event holds the same identifying fields
/// with its tiers grouped into EventTierData lists.
/// </summary>
public class EventConfig
{
    public int id;
    public string type;
    public string pic;
    public string skinName;
    public string animName;
    public string npcEmojiIcon;
    public string eggoEmojiIcon;
    public int[] rewardTierEncounterNums;
    public int rewardTierCommonItemIds;
    public int rewardTierCommonItemCounts;
    public int[] rewardTierSpecialItemIds;
    public int[] rewardTierSpecialItemCounts;
    public int[] junkTierEncounterNums;
    public string[] junkTierRequiredAttributes;
    public int[] junkTaskIds;
    public int junkTaskCounts;
    public int junkTierCommonItemIds;
    public int junkTierCommonItemCounts;
    public int[] junkTierSpecialItemIds;
    public int[] junkTierSpecialItemCounts;
}

public class AutomationConfig
{
    public int id;
    public string autoType;
    public int unlockId;
    public int intervalTime;
    public int foodId;
    public int foodNum;
    public int[] listToyIds;
}

public class AchievementConfig
{
    public string id;
    public string title;
    public string content;
    public string icon;
    public string category;
    public int rarity;
    public string steamKey;
    public bool isOneTimeCompleted;
    public int dataCount;
    public int moneyCount;
    public string localizedKey;
}

public class StomachDecreaseSpeedConfig
{
    public int id;
    public int range;
    public float decrease;
}

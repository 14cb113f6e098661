/*
 * Builds the NPC collection list under two tabs, wild events and visits, from a fixed set of event
 * ids. Each tab click highlights its tab, clears the list container, adds one CollectionNPC item
 * per event found in GameData, and clears that tab's red-point count. Both tabs build items the
 * same way. They differ in progress-bar maximum, style, and whether rewards come from the event's
 * reward tiers or junk tiers, grouped into runs by item id. Init opens the wild tab.
 */
using Godot;
using System.Collections.Generic;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class NPCPage : Control
{
    /// <summary>
    /// This sets the display order of the list; ids with no event in GameData are dropped by
    /// IterateNPCs rather than failing.
    /// </summary>
    private List<int> npcIds = new List<int>
        { 1, 2, 3, 5, 6, 7, 9, 10, 11, 13, 14, 15 };

    /// <summary>
    /// Lazily yields each listed event that TryFindEvent finds, in list order.
    /// </summary>
    IEnumerable<Event> IterateNPCs()
    {
        foreach (int id in npcIds)
        {
            if (GameData.Instance.TryFindEvent(id, out Event evt))
            {
                yield return evt;
            }
        }
    }

    public override void _Ready()
    {
        base._Ready();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
    }

    public void Init()
    {
        WildEventTabClicked();
    }

    [Export] public PackedScene npcItemPrefab;
    [Export] public Control npcListContainer;
    [Export] public TextureButton wildEventTab;
    [Export] public TextureButton visitTab;

    void FillWildEvents()
    {
        npcListContainer.RemoveAllChildren();
        foreach (Event evt in IterateNPCs())
        {
            CollectionNPC npcItem = npcItemPrefab.Instantiate<CollectionNPC>();
            // Wild-event bars run to 30; visit bars use 10.
            npcItem.progressBar.MaxValue = 30;
            CollectionNPC.NPCData data = new CollectionNPC.NPCData();
            data.eventId = evt.id;
            data.avatarPic = evt.pic;
            // The name comes from a translation key per event id, e.g. id 5 looks up NPC_Name_5.
            data.npcName = Tr($"NPC_Name_{evt.id}");
            FillRewards(evt, data);
            npcItem.SetData(data, CollectionNPC.NPCStyle.WildEvent);
            npcItem.SetStyle(CollectionNPC.NPCStyle.WildEvent);
            npcListContainer.AddChild(npcItem);
        }
    }

    /// <summary>
    /// Groups consecutive tiers that share an ItemId into one reward spanning startIndex..endIndex.
    /// Example: item ids [4,4,7,9] give rewards 4 at 0..1, 7 at 2..2 and 9 at 3..3.
    /// </summary>
    void FillRewards(Event evt, CollectionNPC.NPCData data)
    {
        // A fresh list is made on each call, so an event with no tiers ends with an empty reward
        // list.
        data.rewards = new List<CollectionNPC.NPCReward>();
        int minIndex = 0;
        int endIndex = 0;
        // The last tier always closes its group, so i + 1 is only read while it is in range.
        for (int i = 0; i < evt.rewardTierDataList.Count; i++)
        {
            int curId = evt.rewardTierDataList[i].ItemId;
            bool isLastTier = i == evt.rewardTierDataList.Count - 1;
            if (isLastTier || curId != evt.rewardTierDataList[i + 1].ItemId)
            {
                CollectionNPC.NPCReward reward = new CollectionNPC.NPCReward();
                reward.itemId = curId;
                reward.startIndex = minIndex;
                reward.endIndex = endIndex;
                // isSpecial is taken from the group's last tier only.
                reward.isSpecial = evt.rewardTierDataList[i].IsSpecial;
                data.rewards.Add(reward);
                // Both bounds move past the closed group, so the next group starts at tier i + 1.
                minIndex = i + 1;
                endIndex = i + 1;
            }
            else
            {
                // The next tier has the same id, so the group grows to include it.
                endIndex = i + 1;
            }
        }
    }

    /// <summary>
    /// Uses the same run grouping as FillRewards, applied to junkTierDataList instead of
    /// rewardTierDataList.
    /// </summary>
    void FillVisitRewards(Event evt, CollectionNPC.NPCData data)
    {
        data.rewards = new List<CollectionNPC.NPCReward>();
        int minIndex = 0;
        int endIndex = 0;
        for (int i = 0; i < evt.junkTierDataList.Count; i++)
        {
            int curId = evt.junkTierDataList[i].ItemId;
            bool isLastTier = i == evt.junkTierDataList.Count - 1;
            if (isLastTier || curId != evt.junkTierDataList[i + 1].ItemId)
            {
                CollectionNPC.NPCReward reward = new CollectionNPC.NPCReward();
                reward.itemId = curId;
                reward.startIndex = minIndex;
                reward.endIndex = endIndex;
                reward.isSpecial = evt.junkTierDataList[i].IsSpecial;
                data.rewards.Add(reward);
                minIndex = i + 1;
                endIndex = i + 1;
            }
            else
            {
                endIndex = i + 1;
            }
        }
    }

    /// <summary>
    /// Visit counterpart of FillWildEvents: rebuilds the list with visit style and junk-tier
    /// rewards.
    /// </summary>
    void FillVisits()
    {
        npcListContainer.RemoveAllChildren();
        foreach (Event evt in IterateNPCs())
        {
            CollectionNPC npcItem = npcItemPrefab.Instantiate<CollectionNPC>();
            npcItem.progressBar.MaxValue = 10;
            CollectionNPC.NPCData data = new CollectionNPC.NPCData();
            data.eventId = evt.id;
            data.avatarPic = evt.pic;
            data.npcName = Tr($"NPC_Name_{evt.id}");
            FillVisitRewards(evt, data);
            npcItem.SetData(data, CollectionNPC.NPCStyle.Visit);
            npcItem.SetStyle(CollectionNPC.NPCStyle.Visit);
            npcListContainer.AddChild(npcItem);
        }
    }

    public void WildEventTabClicked()
    {
        // The selected tab is tilted 5 degrees and scaled to 1.2; the other tab is reset.
        wildEventTab.Rotation = Mathf.DegToRad(5f);
        wildEventTab.Scale = new Vector2(1.2f, 1.2f);
        visitTab.Rotation = 0;
        visitTab.Scale = Vector2.One;
        FillWildEvents();
        // Clears the red-point count stored under the wild path once that list is shown.
        RedPointSystem.Instance.ClearRedPointNumber(
            "root/collection/npc/wild");
    }

    public void VisitTabClicked()
    {
        wildEventTab.Rotation = 0;
        wildEventTab.Scale = Vector2.One;
        visitTab.Rotation = Mathf.DegToRad(5f);
        visitTab.Scale = new Vector2(1.2f, 1.2f);
        FillVisits();
        // Does the same clearing for the visit path.
        RedPointSystem.Instance.ClearRedPointNumber(
            "root/collection/npc/visit");
    }
}

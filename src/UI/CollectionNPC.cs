/*
 * Fills a collection card for one event NPC: SetData sets the avatar, localized name, reward
 * markers, encounter progress and map thumbnails from an NPCData record and the current save
 * profile. Each reward goes through SetReward, which creates a ShopItem from the prefab. For
 * special rewards it also places the item, a number label and an indicator line at an x offset
 * that GetMeetProgressX computes from the bar maximum. SetData must run before the mouse handlers,
 * since it stores the tooltip keys and looks up the ItemTips node.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class CollectionNPC : Control
{
    /// <summary>
    /// One reward slot; startIndex and endIndex are zero-based, and SetReward adds one to each,
    /// placing by the start and only logging the end.
    /// </summary>
    public class NPCReward
    {
        public int itemId;

        public int startIndex;
        public int endIndex;

        public bool isSpecial;
    }

    public class NPCData
    {
        public int eventId;
        public string avatarPic;
        public string npcName;
        public List<NPCReward> rewards;
    }

    public enum NPCStyle
    {
        WildEvent,
        Visit
    }

    /// <summary>
    /// Bar maximum truncated to int, used as the segment count when turning a one-based reward
    /// index into an x offset.
    /// </summary>
    public int ProgressSegmentMax => (int)progressBar.MaxValue;
    private Label numberLabelTemplate => GetNode<Label>("ProgressContainer/LikeBar/ProgressNumberTemplate");
    private ColorRect indicatorLineTemplate => GetNode<ColorRect>("ProgressContainer/LikeBar/Lower/LineTemplate");

    private ColorRect upperIndicatorLineTemplate =>
        GetNode<ColorRect>("ProgressContainer/LikeBar/Upper/LineTemplate2");

    [Export] public TextureRect avatar;
    [Export] public TextureRect questionMark;
    [Export] public TextureRect grayMask;
    [Export] public Label npcName;
    [Export] public TextureRect likeIcon;
    [Export] public PackedScene rewardPrefab;
    [Export] public Control upperRewardContainer;
    [Export] public Control lowerRewardContainer;
    [Export] public TextureProgressBar progressBar;
    [Export] public Control map1;
    [Export] public TextureRect map1Tex;
    [Export] public Control map2;

    [Export] public TextureRect[] map2Tex;

    [Export] public ShopItem lastItem;

    [Export] public Control tips;

    public int eventId => npcData.eventId;

    private NPCData npcData;
    private ItemTips _itemTips;
    /// <summary>
    /// Counts special rewards placed so far on this card; drives the rarity and question-mark
    /// choices in SetReward.
    /// </summary>
    int specialRewardCount = 0;
    private string _nameKey;
    private string _descKey;

    public void OnAvatarMouseEnter()
    {
        // The keys and _itemTips are assigned only at the end of SetData, so this handler relies
        // on SetData having run.
        _itemTips.ShowNameAndDesc(Tr(_nameKey), Tr(_descKey));
    }

    public void OnAvatarMouseExit()
    {
        _itemTips.Visible = false;
    }

    public void SetStyle(NPCStyle style)
    {
        switch (style)
        {
            case NPCStyle.WildEvent:
                progressBar.TextureProgress = GD.Load<Texture2D>("res://textures/ui/family/npc/like_bar.png");
                break;
            case NPCStyle.Visit:
                progressBar.TextureProgress =
                    GD.Load<Texture2D>("res://textures/ui/family/npc/visit_like_bar.png");
                break;
        }
    }

    public void SetData(NPCData data, NPCStyle style)
    {
        // The eggo avatar picks a variant by event: event 7 gives eggo_2, and any event other than
        // 3, 7 or 11 gives eggo_4; other avatars use the name unchanged.
        string avatarPic = data.avatarPic == "eggo"
            ? ("eggo_" + data.eventId switch
            {
                3 => "1",
                7 => "2",
                11 => "3",
                _ => "4",
            })
            : data.avatarPic;

        ImageUtils.SetNPCAvatar(avatarPic, avatar);

        // FlipH is set in both branches so a reused card does not keep an earlier flip.
        if (data.avatarPic == "eggo")
        {
            avatar.FlipH = true;
        }
        else
        {
            avatar.FlipH = false;
        }

        string nameKey = $"Event_name_{data.eventId}";
        string name = Tr(nameKey);
        npcName.Text = name;

        foreach (var r in data.rewards)
        {
            SetReward(r);
        }

        lastItem.ShowQuestionMarkOnly(true);
        lastItem.SetPriceShow(false);

        // A missing entry counts as zero encounters, which turns on the sketch shader, question
        // mark and gray mask below.
        var encounterCount = style == NPCStyle.WildEvent ? SaveSystem.Instance.CurProfile.WildEventEncounterNums.GetValueOrDefault(data.eventId, 0) 
            : SaveSystem.Instance.CurProfile.GuestRoomEncounterNums.GetValueOrDefault(data.eventId, 0);

        progressBar.Value = encounterCount;

        (avatar.Material as ShaderMaterial)?.SetShaderParameter("sketch", encounterCount == 0 ? 1 : 0);
        questionMark.Visible = encounterCount == 0;
        grayMask.Visible = encounterCount == 0;

        var mapIds = GameData.Instance.GetWildEventMaps(data.eventId);
        SetMaps(mapIds);

        _nameKey = nameKey;
        _descKey = $"Event_desc_{data.eventId}";
        
        _itemTips = GetNode<ItemTips>("ItemTips");
    }

    private void SetMaps(IEnumerable<int> mapIds)
    {
        var mapList = mapIds.ToList();

        // Lists of any other length leave both map panels as they were.
        if (mapList.Count == 1)
        {
            map1.Visible = true;
            map2.Visible = false;

            ImageUtils.SetNPCMapTexture(mapList[0], map1Tex);
        }
        else if (mapList.Count == 2)
        {
            map1.Visible = false;
            map2.Visible = true;

            // Indexes map2Tex by position, so it needs at least two entries.
            for (int i = 0; i < mapList.Count; i++)
            {
                ImageUtils.SetNPCMapTexture(mapList[i], map2Tex[i]);
            }
        }
    }

    private void SetReward(NPCReward reward)
    {
        int start = reward.startIndex + 1;
        int end = reward.endIndex + 1;

        Log.Debug($"CollectionNPC reward startIndex: {start}, endIndex: {end}");

        var shopItem = rewardPrefab.Instantiate<ShopItem>();
        shopItem.Scale = new Vector2(0.5f, 0.5f);
        if (GameData.Instance.TryGetGameItem(reward.itemId, out var gameItem))
        {
            shopItem.SetData(gameItem);
        }

        shopItem.SetPriceShow(false);

        if (reward.isSpecial)
        {
            lowerRewardContainer.AddChild(shopItem);

            // With ProgressSegmentMax 30 and container width 600, start 10 gives 200; an item of
            // width 100 at scale 0.5 is then shifted by 25 to x 175, centring it on the mark.
            float meetProgress = GetMeetProgressX(start);
            float x = meetProgress - shopItem.Size.X * 0.5f * shopItem.Scale.X;

            Log.Debug($"CollectionNPC reward size: {shopItem.Size.X} scale: {shopItem.Scale.X}");

            shopItem.Position = new Vector2(x, 0);

            var label = numberLabelTemplate.Duplicate() as Label;
            label.Visible = true;
            label.Text = start.ToString();
            // The label is centred on the mark and raised 17 pixels above the bar.
            label.Position = new Vector2(meetProgress - label.Size.X * 0.5f, -17);

            var line = indicatorLineTemplate.Duplicate() as ColorRect;
            line.Position = new Vector2(meetProgress - line.Size.X * 0.5f, 0);
            line.Visible = true;
            GetNode<Control>("ProgressContainer/LikeBar/Lower").AddChild(line);

            // A reward starting at 30 has its item and label moved to the 29 mark, while its
            // indicator line stays at 30.
            if (start == 30)
            {
                meetProgress = GetMeetProgressX(start - 1);
                x = meetProgress - shopItem.Size.X * 0.5f * shopItem.Scale.X;

                label.Position = new Vector2(meetProgress - label.Size.X * 0.5f, -17);
                shopItem.Position = new Vector2(x, 0);
            }

            progressBar.AddChild(label);

            // The second, third and fourth special rewards get rarity 3, 4 and 5; the first and
            // any later ones keep the rarity SetData gave them.
            specialRewardCount++;

            if (specialRewardCount == 2)
            {
                shopItem.SetRarity(3);
            }
            else if (specialRewardCount == 3)
            {
                shopItem.SetRarity(4);
            }
            else if (specialRewardCount == 4)
            {
                shopItem.SetRarity(5);
            }
        }

        // Once two special rewards have been placed, this reward and every later one show only a
        // question mark.
        if (specialRewardCount >= 2)
        {
            shopItem.ShowQuestionMarkOnly(true);
        }
    }

    private float GetMeetProgressX(int n)
    {
        float totalLengthX = upperRewardContainer.Size.X;
        // The cast to float comes before the division so that n below the maximum does not
        // truncate to zero; the width comes from the upper container even for items placed in the
        // lower one.
        float progress = (float)n / ProgressSegmentMax * totalLengthX;
        return progress;
    }
}

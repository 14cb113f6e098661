/*
 * Shows one achievement tile in a collection view. SetData loads the icon and a background chosen
 * by rarity, SetLocked switches a sketch shader parameter, and the mouse handlers re-emit as
 * signals that carry the tile. If a red point base path is set, _Ready subscribes to that
 * achievement's red point and shows the effect while its count is positive, and _ExitTree
 * unsubscribes using the same path. SetData and SetRedPointBasePath should therefore be called
 * before the node enters the tree.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class CollectionAchievement : Control
{
    [Export]
    public TextureRect icon;
    [Export]
    public Control question;
    [Export]
    public TextureButton button;

    public AchievementConfig csvData;
    private string redPointBasePath;//关联红点路径

    private Node2D effect;
    private Node2D effectGlow1;
    private Node2D effectGlow2;

    [Signal]
    public delegate void HoverEnteredEventHandler(CollectionAchievement view);
    [Signal]
    public delegate void HoverExitedEventHandler(CollectionAchievement view);
    [Signal]
    public delegate void ItemClickedEventHandler(CollectionAchievement view);

    public override void _Ready()
    {
        base._Ready();

        effect = GetNode<Node2D>("BG/Effect");
        effectGlow1 = GetNode<Node2D>("BG/Effect/GachaGlow1");
        effectGlow2 = GetNode<Node2D>("BG/Effect/GachaGlow2");

        // 如果设置了关联红点，则注册红点改变通知
        if (!string.IsNullOrWhiteSpace(redPointBasePath))
        {
            // The base path is joined with the config id, so a base of "Collection" and an id of
            // "A1" give "Collection/A1". _ExitTree rebuilds the same string so the handler is
            // removed from the same red point.
            string path = GetRedPointPath();
            var redPoint = RedPointSystem.Instance.GetRedPoint(path);
            redPoint.NumberChanged += OnRedPointChanged;
            Log.Debug($"[CollectionAchievement] Path: {path} {redPoint.number}");
            // Calling the handler once applies the current count straight away instead of waiting
            // for a change.
            OnRedPointChanged(redPoint.number);
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();

        // 如果设置了关联红点，则注销红点改变通知
        if (!string.IsNullOrWhiteSpace(redPointBasePath))
        {
            string path = GetRedPointPath();
            var redPoint = RedPointSystem.Instance.GetRedPoint(path);
            // Without this, the red point would keep a handler that points at a node that has left
            // the tree.
            redPoint.NumberChanged -= OnRedPointChanged;
        }
    }
    /// <summary>
    /// 获取成就红点名：红点路径 + 成就名称（成就名称就是成就配置里的id）
    /// </summary>
    private string GetRedPointPath()
    {
        if (csvData != null)
        {
            string achievementName = csvData.id;//成就名称
            return redPointBasePath + "/" + achievementName;//红点路径 + 成就名称
        }
        return "";
    }
    private void OnRedPointChanged(int number)
    {
        // Rarity 1 and rarity 2 each show their own glow, and any other rarity shows neither. The
        // whole effect is hidden while the count is zero or below.
        effectGlow1.Visible = csvData.rarity == 1;
        effectGlow2.Visible = csvData.rarity == 2;
        effect.Visible = number > 0;
    }
    public void SetData(AchievementConfig data)
    {
        csvData = data;

        // For rarity 2, the button uses bg2.png for both its normal and pressed states.
        icon.Texture = GD.Load<Texture2D>($"res://textures/ui/AchievementIcon/{data.icon}.png");
        button.TextureNormal = GD.Load<Texture2D>($"res://textures/ui/AchievementIcon/bg{data.rarity}.png");
        button.TexturePressed = GD.Load<Texture2D>($"res://textures/ui/AchievementIcon/bg{data.rarity}.png");
    }

    public void SetRedPointBasePath(string basePath)
    {
        this.redPointBasePath = basePath;
    }

    public void SetLocked(bool locked)
    {
        (icon.Material as ShaderMaterial).SetShaderParameter("sketch", locked ? 1 : 0);
    }

    public void OnMouseEnter()
    {
        EmitSignal(SignalName.HoverEntered, this);
    }

    public void OnMouseExit()
    {
        EmitSignal(SignalName.HoverExited, this);
    }

    public void OnMousePressed()
    {
        string id = csvData.id;
        // The reward is claimed only when the achievement is both finished and claimable.
        if (AchievementSystem.Instance.CheckAchievementIsFinish(id)
            && AchievementSystem.Instance.CheckCanGetReward(id))
        {
            AchievementSystem.Instance.GetReward(id);
        }
		//不管成就是否完成，都触发ItemClicked信号
        EmitSignal(SignalName.ItemClicked, this);
    }
}

/*
 * Displays one collection slot for either a GameItem or a Gene: the SetData overloads fill in the
 * icon, background and sub-panel arrow, and SetLocked switches between a locked look and an
 * unlocked look. The slot also shows a "New" badge, linked to a red-point counter whose path is
 * built from the base path plus the item or gene key. The base path and the data must be set
 * before the node enters the tree, because _Ready subscribes to the counter under that path and
 * _ExitTree rebuilds the same path to unsubscribe. Hovering over the slot uses up one count of
 * that badge, and mouse input is forwarded as signals that carry this slot.
 */
using Godot;
using System;
using System.Linq;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.UI;

namespace SELVILOR.UI;

public partial class CollectionItem : Control
{
    #region Signal由Godot自动识别
    /// <summary>
    /// Each signal passes the slot itself, so listeners can read its item or gene field.
    /// </summary>
    [Signal]
    public delegate void HoverEnteredEventHandler(CollectionItem view);
    [Signal]
    public delegate void HoverExitedEventHandler(CollectionItem view);
    [Signal]
    public delegate void ItemClickedEventHandler(CollectionItem view);
    [Signal]
    public delegate void SubPanelArrowClickedEventHandler(CollectionItem view);
    #endregion
    [Export]
    // 按钮上显示的纹理
    public TextureRect icon;
    [Export]
    // 按钮上显示的问号
    public Control question;
    [Export]
    public TextureButton button;
    [Export]
    public TextureButton subPanelButton;
    public GameItem item;
    public Gene gene;
    private string redPointBasePath;
    public override void _Ready()
    {
        base._Ready();
        // With no base path, no badge is tracked and "BG/New" keeps its scene default.
        if (!string.IsNullOrWhiteSpace(redPointBasePath))
        {
            var redPointPath = GetRedPointPath();
            var node = RedPointSystem.Instance.GetRedPoint(redPointPath);
            node.NumberChanged += OnRedPointChanged;
            // Applies the current count at once rather than waiting for the first change.
            OnRedPointChanged(node.number);
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (!string.IsNullOrWhiteSpace(redPointBasePath))
        {
            // Unsubscribing only reaches the right counter if item, gene and the base path are
            // unchanged since _Ready.
            var redPointPath = GetRedPointPath();
            var node = RedPointSystem.Instance.GetRedPoint(redPointPath);
            node.NumberChanged -= OnRedPointChanged;
        }
    }
    /// <summary>
    /// An item takes precedence over a gene. For example, base "fam" with an ear gene of geneIndex
    /// 3 gives "fam/3", while other parts use the gene id.
    /// </summary>
    string GetRedPointPath()
    {
        if (item != null)
        {
            return $"{redPointBasePath}/{item.id}";
        }
        else if (gene != null)
        {
            if(gene.part == "ear")
            {
                return $"{redPointBasePath}/{gene.geneIndex}";
            }
            else
            {
                return $"{redPointBasePath}/{gene.id}";
            }
        }
        return "";
    }

    void OnRedPointChanged(int number)
    {

        var newTag = this.GetNode<Control>("BG/New");
        newTag.Visible = number > 0;
    }
    /// <summary>
    /// 设置收集条目的数据
    /// </summary>
    /// <param name="item">道具数据对象</param>
    public void SetData(GameItem item)
    {
        this.item = item;
        //显示道具的贴图
        icon.Texture = GD.Load<Texture2D>("res://textures/items/" + item.icon + ".png");
        // button背景贴图需要统一，按照道具等级来展示
        button.TextureNormal = ResourceLoader.Load<Texture2D>($"res://textures/ui/family/item_bg{item.rare}.png");
        button.TexturePressed = ResourceLoader.Load<Texture2D>($"res://textures/ui/family/item_bg{item.rare}.png");

        this.GetNode<Control>("BG/Gene").Visible = false;
        this.GetNode<Control>("BG/Icon").Visible = true;
    }

    public void SetData(Gene gene, bool unlocked)
    {
        // Assigned before SetLocked, because SetLocked branches on which data field is set.
        this.gene = gene;
        if (gene.part == "skin_color")
        {
            SetLocked(!unlocked);
            this.GetNode<Control>("BG/Icon").Visible = true;
        }
        else if (gene.part == "ear")
        {
            // The ear icon comes from the gene that GameData returns for this id, using that
            // gene's part and icon.
            if (GameData.Instance.TryFindGene(gene.id, out var earGene))
            {
                // 耳朵的纹理需要通过id找到自己对应的纹理
                var path = $"res://textures/ui/family/gene/{earGene.part}/{earGene.icon}.png";
                icon.Texture = GD.Load<Texture2D>(path);
                this.GetNode<Control>("BG/Gene").Visible = false;
                this.GetNode<Control>("BG/Icon").Visible = true;
            }
            // The arrow appears only when other colour variants of this ear exist.
            ShowSubPanelArrow(CountGeneColors(gene) > 1);


        }
        else
        {
            var path = $"res://textures/ui/family/gene/{gene.part}/{gene.icon}.png";
            icon.Texture = GD.Load<Texture2D>(path);
            this.GetNode<Control>("BG/Gene").Visible = false;
            this.GetNode<Control>("BG/Icon").Visible = true;
            var count = CountGeneColors(gene);
            Log.Debug($"[CollectionItem] SetData gene: {gene.id} color count: {count}");
            ShowSubPanelArrow(count > 1);

        }

    }
    int CountGeneColors(Gene gene)
    {
        // Counts all genes sharing both geneIndex and part. For example, three "hair" genes with
        // geneIndex 5 give 3, which shows the arrow.
        return GameData.Instance.FilterGene(g => g.geneIndex == gene.geneIndex && g.part == gene.part).Count();
    }

    public void SetRedPointBasePath(string basePath)
    {
        redPointBasePath = basePath;
    }
    public void SetLocked(bool locked)
    {
        // The icon's material must be a ShaderMaterial that exposes a "sketch" parameter.
        if (item != null)
        {
            // 使用shader来显示为白模状态
            var shaderMat = this.icon.Material as ShaderMaterial;
            shaderMat.SetShaderParameter("sketch", locked ? 1 : 0);
        }
        else if (gene != null)
        {
            var shaderMat = this.icon.Material as ShaderMaterial;
            // Genes never use the sketch look, so it is cleared in case the slot last showed an
            // item.
            shaderMat.SetShaderParameter("sketch", 0);
            if (gene.part == "skin_color")
            {
                // 未解锁为黑色轮廓，已解锁为肤色
                if (!locked)
                {
                    icon.Texture = GD.Load<Texture2D>("res://textures/ui/family/gene/color/pfjiesuo_" + gene.icon + ".png");
                }
                else
                {
                    icon.Texture = GD.Load<Texture2D>("res://textures/ui/family/gene/locked_color/pfweijiesuo_" + gene.icon + ".png");
                }
            }
            else
            {
                Log.Debug($"[CollectionItem] SetLocked locked: {locked} gene: {gene.id}");
                // Non-colour genes show the question mark instead of the icon while locked.
                ShowQuestion(locked);
            }
        }

    }

    public void SetCheckMarkVisible(bool visible)
    {
        if (visible)
        {
            button.TextureNormal = GD.Load<Texture2D>("res://textures/ui/family/gene/collect_item_select_bg.png");
        }
        else
        {
            // Deselecting restores item_bg1 whatever the item's rarity is.
            button.TextureNormal = GD.Load<Texture2D>("res://textures/ui/family/item_bg1.png");
        }
    }

    public void ShowQuestion(bool visible)
    {
        icon.Visible = !visible;
        question.Visible = visible;
    }

    public void ShowSubPanelArrow(bool visible)
    {
        subPanelButton.Visible = visible;
    }

    public bool IsSubPanelArrowVisible()
    {
        return subPanelButton.Visible;
    }


    public void OnSubPanelArrowClicked()
    {
        EmitSignalSubPanelArrowClicked(this);
    }

    public void OnMouseEnter()
    {
        {
            var newTag = this.GetNode<Control>("BG/New");
            // Decrements only while the badge is shown, so repeated hovers do not drive the count
            // further down. NumberChanged then hides the badge once the count reaches zero.
            if (newTag.Visible)
            {
                RedPointSystem.Instance.AddRedPointNumber(GetRedPointPath(), -1);

            }
        }
        EmitSignalHoverEntered(this);

    }

    public void OnMouseExit()
    {
        EmitSignalHoverExited(this);
    }

    public void OnMousePressed()
    {
        EmitSignalItemClicked(this);
    }
}

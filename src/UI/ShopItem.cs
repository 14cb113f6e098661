/*
 * A shop slot control shows either a game item or a gene. SetData picks the live icon rect and
 * loads the icon and rarity frame, and the smaller setters toggle price, count, checkmark,
 * disabled and question-mark states. Presses and hovers go out through the OnClicked delegate and
 * Godot signals. When a red-point base path and item are set before the node enters the tree, it
 * follows the red point at "{base}/{item.id}", shows a "new" badge or a red dot, and clears that
 * count on hover. An optional quick-food toggle marks whether this food or heal item is the chosen
 * quick item.
 */
using Godot;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SELVILOR.Core;
namespace SELVILOR.UI
{
    public partial class ShopItem:Control
    {
        [Export] private TextureRect _icon;
        [Export] private TextureRect _drawingIcon;
        /// <summary>
        /// Holds whichever of _icon or _drawingIcon is in use; it stays null until a SetData call,
        /// so ShowUnlockShadow needs SetData first.
        /// </summary>
        private TextureRect _curIcon;
        [Export] private TextureRect _unlockQuestionIcon;        [Export] private TextureButton _button;
        [Export] private TextureRect _drawingBackground;
        [Export] private Label _price;
        [Export] private Control _priceContainer;
        [Export] private TextureRect _checkmark;
        [Export] private Label _countLabel;
        [Export] private TextureButton _quickFoodButton;
        [Export] private TextureRect _quickFoodSelect;
        [Export] private TextureRect _imgNew;
        [Export] private TextureRect _imgRedPoint;
        /// <summary>
        /// An empty or whitespace path turns off red-point tracking in _Ready, _ExitTree and hover
        /// clearing.
        /// </summary>
        private string redPointBasePath = "";
        [Signal] public delegate void ItemHoverEnteredEventHandler(ShopItem item);
        [Signal] public delegate void ItemHoverExitedEventHandler(ShopItem item);
        [Signal] public delegate void ItemClickedEventHandler(ShopItem item);

        /// <summary>
        /// Invoked before the ItemClicked signal on each press; its bool result is ignored here.
        /// </summary>
        public Func<ShopItem, bool> OnClicked;
        private SELVILOR.Core.GameItem _item;
        public SELVILOR.Core.GameItem item => _item;
        public SELVILOR.Core.Gene gene { get; private set; }
        public override void _Ready()
		{
			base._Ready();
			if (!string.IsNullOrWhiteSpace(redPointBasePath))
			{
				// The subscription happens only here, so SetRedPointBasePath and SetData(item)
				// must both run before the node enters the tree.
				var redPoint = RedPointSystem.Instance.GetRedPoint($"{redPointBasePath}/{item.id}");
				redPoint.NumberChanged += OnItemNumberChanged;
				// Calls the handler once with the current count so the badges match it before any
				// change event fires.
				OnItemNumberChanged(redPoint.number);
			}

		}

		public override void _ExitTree()
		{
			base._ExitTree();
			if (!string.IsNullOrWhiteSpace(redPointBasePath))
			{
				// Rebuilds the same key as _Ready, so the handler is removed from the same red
				// point only if the path and item are unchanged.
				var redPoint = RedPointSystem.Instance.GetRedPoint($"{redPointBasePath}/{item.id}");
				redPoint.NumberChanged -= OnItemNumberChanged;
			}
		}

		private void OnItemNumberChanged(int number)
		{
			// With a positive count exactly one badge shows, chosen by CheckIsNewPast; zero or a
			// negative count hides both.
			if (number > 0)
			{
				var isNew = SELVILOR.Core.SaveSystem.Instance.CheckIsNewPast(item.id);
				_imgRedPoint.Visible = isNew;
				_imgNew.Visible = !isNew;
			}
			else
			{
				_imgNew.Visible = false;
				_imgRedPoint.Visible = false;
			}
		}

		public void SetClickable(bool clickable)
        {
            _button.Disabled = !clickable;
            _button.MouseDefaultCursorShape = (clickable ? CursorShape.PointingHand : CursorShape.Arrow);
        }
        public void SetData(SELVILOR.Core.GameItem item)
        {
            _item = item;
            if(item.category == "drawing")
            {
                _curIcon = _drawingIcon;
                _drawingIcon.Visible = true;
                _icon.Visible = false;
            }
            else
            {
                _curIcon = _icon;
                _drawingIcon.Visible = false;
                _icon.Visible = true;
            }
            _curIcon.Texture = GD.Load<Texture2D>($"res://textures/items/{item.icon}.png");
            _drawingBackground.Visible = item.category == "drawing";
            // The frame is picked by rarity number, so rare 3 loads item_frame_rare_3.png. Normal
            // and pressed use the same texture, so pressing does not change the frame, and Reuse
            // takes the cached resource when one exists.
            _button.TextureNormal = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{item.rare}.png", null, ResourceLoader.CacheMode.Reuse);
            _button.TexturePressed = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{item.rare}.png", null, ResourceLoader.CacheMode.Reuse);
            // Shows the discounted price from PriceWithOff, not the base price.
            _price.Text = item.PriceWithOff().ToString();
        }
        public void SetRarity(int rare)
        {
            _button.TextureNormal = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{rare}.png", null, ResourceLoader.CacheMode.Reuse);
            _button.TexturePressed = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{rare}.png", null, ResourceLoader.CacheMode.Reuse);
        }

        public void SetData(SELVILOR.Core.Gene gene)
        {
            // Leaves _item as it was, so the red-point and quick-food members still use any item
            // set earlier. The price text is not touched.
            this.gene = gene;
            _curIcon = _icon;
            _drawingIcon.Visible = false;
            _icon.Visible = true;
            _drawingBackground.Visible = false;
            ImageUtils.SetGeneIcon(gene, _curIcon);
            _button.TextureNormal = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{gene.rare}.png", null, ResourceLoader.CacheMode.Reuse);
            _button.TexturePressed = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{gene.rare}.png", null, ResourceLoader.CacheMode.Reuse);
        }
        public void SetGachaResult(SELVILOR.Core.GachaResult result)
        {
            // Coin ids are looked up as game items first. If that lookup fails, the gene lookup
            // runs, and if neither finds the id, the slot stays unchanged.
            if (SELVILOR.Core.GameItem.IsCoin(result.itemId))
            {
                if (SELVILOR.Core.GameData.Instance.TryGetGameItem(result.itemId, out var item))
                {
                    SetData(item);
                    return;
                }
            }
            if (SELVILOR.Core.GameData.Instance.TryFindGene(result.itemId, out var gene))
            {
				SetData(gene);
			}
        }

		public void SetRedPointBasePath(string basePath)
		{
			this.redPointBasePath = basePath;
		}

		public void SetAffordable(bool affordable)
        {
            // Unaffordable prices turn orange-red, and affordable ones go back to white.
            _price.Modulate = affordable ? Colors.White : Color.FromHtml("#db4d07");
        }
        public void SetDisabled(bool disabled)
        {
            _button.Disabled = disabled;
            // Modulate on the control also greys all of its children.
            this.Modulate = disabled ? Color.FromHtml("#7b7b7b") : Colors.White;
            
        }
        public void SetCheckmark(bool showCheckmark)
        {
            _checkmark.Visible = showCheckmark;
        }
        public void SetCount(int count)
        {
            _countLabel.Text = count.ToString();
            // The count label becomes visible once this is called, and nothing in this class hides
            // it again.
            _countLabel.Visible = true;
        }
        public void SetSellPrice(int price)
        {
            _price.Text = price.ToString();
            // The sell price replaces the buy price and turns green until SetAffordable recolors
            // it.
            _price.Modulate = Colors.Green;
        }
        public void SetPriceShow(bool visible)
        {
            _priceContainer.Visible = visible;
        }
        public void ShowUnlockShadow(bool shadow)
        {
            // A black modulate draws the current icon as a silhouette.
            _curIcon.Modulate = shadow ? Colors.Black : Colors.White;
        }
        public void ShowQuestionMarkOnly(bool visible)
        {
            // False shows both icon rects and the drawing background whatever the category, so
            // SetData may be needed to restore the right one.
            _icon.Visible = !visible;
            _drawingIcon.Visible = !visible;
            _drawingBackground.Visible = !visible;
            _unlockQuestionIcon.Visible = visible;
        }
        public void OnButtonPressed()
        {
            OnClicked?.Invoke(this);
            EmitSignal(SignalName.ItemClicked, this);
        }

        public void OnMouseEnter()
        {
            // Hovering a badged slot zeroes its red point and records the item as past-new for the
            // save system.
            if(_imgNew.Visible || _imgRedPoint.Visible)
            {
                RedPointSystem.Instance.ClearRedPointNumber($"{redPointBasePath}/{item.id}");
				SELVILOR.Core.SaveSystem.Instance.SetNewPast(item.id);
			}
            EmitSignal(SignalName.ItemHoverEntered, this);
        }

        public void OnMouseExit()
        {
            EmitSignal(SignalName.ItemHoverExited, this);
        }
        
        public void InitQuickFood(bool isShow)
        {
            if (isShow)
            {
                _quickFoodButton.Visible = true;
                // The select mark starts hidden, and the UpdateQuickFoodState call below sets it
                // from the current quick ids.
                _quickFoodSelect.Visible = false;
                
                // 连接快餐状态更新信号
                GlobalSignals.Instance.Connect(GlobalSignals.SignalName.QuickFoodUpdate, Callable.From(() => UpdateQuickFoodState()));
                UpdateQuickFoodState();
            }
            else
            {
                _quickFoodButton.Visible = false;
            }
        }
        
        private void UpdateQuickFoodState()
        {
            // Only the food and heal categories are compared. Any other category leaves the select
            // mark as it is, and _item must already be set.
            if (_item.category == "food")
            {
                int quickFoodId = QuickFoodSystem.Instance.GetQuickFoodId();
                _quickFoodSelect.Visible = (_item.id == quickFoodId);
            }
            else if (_item.category == "heal")
            {
                int quickHealId = QuickFoodSystem.Instance.GetQuickHealId();
                _quickFoodSelect.Visible = (_item.id == quickHealId);
            }
        }
        
        public void OnBtnQuickFoodClick()
        {
            // The category decides whether this item becomes the quick food or the quick heal;
            // other categories do nothing.
            if (_item.category == "food")
            {
                QuickFoodSystem.Instance.SetQuickFoodId(_item.id);
            }
            else if (_item.category == "heal")
            {
                QuickFoodSystem.Instance.SetQuickHealId(_item.id);
            }
        }
    }
}

/*
 * Builds and runs a borderless shop window in Godot with four top tabs whose grids are filled with
 * ShopItem scenes, and it handles buying food or heal items, automations and decorations. _Ready
 * wires the tab and sub tab buttons, fills the food and auto grids, then presses the first tab.
 * That press goes through OnTabButtonToggled and SetTabVisible; for tabs 1 and 2, SetSubTabVisible
 * presses the first sub tab button, and OnSubTabButtonToggled fills that tab's decoration grid.
 * _curSubTab links these steps. Money and consumable signals refresh the price state of every
 * built item.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI {
	public partial class ShopWindow : WindowBase {
		/// <summary>
		/// Highlight box that hover handlers move with MoveTo, which takes a centre and a size, and
		/// hide with Close.
		/// </summary>
		[Export]
		Selection _selection;
		/// <summary>
		/// One container per top tab, in the same order as the tab buttons: 0 holds food and heal,
		/// 3 holds automations, and 1 and 2 hold the decoration grids that go with sub tab rows 0
		/// and 1.
		/// </summary>
		[Export]
		Godot.Control[] _tabContainers;
		/// <summary>
		/// Sub tab rows; row i belongs to top tab i + 1, so SetTabVisible passes index - 1.
		/// </summary>
		[Export]
		HBoxContainer[] _subTabButtons;
		[Export]
		TextureRect _divider;
		/// <summary>
		/// Row of sub tab buttons now shown, or null when the current top tab has none; it is
		/// written only by SetSubTabVisible and read by OnSubTabButtonToggled.
		/// </summary>
		HBoxContainer _curSubTab;
		[Export]
		ItemTips _itemTips;
		[Export]
		Godot.Control _tipsContainer;
		[Export]
		TipsFrame _tipsFrame;
		[Export]
		Godot.Label _tipsLabel;

		[Export]
		public Polygon2D ClickArea;


		/// <summary>
		/// The item scene is loaded on first use and kept here; CacheMode.Reuse lets the loader
		/// return an already cached resource.
		/// </summary>
		PackedScene _shopItem = null;
		PackedScene shopItem {
			get {
				if (_shopItem == null) {
					_shopItem = ResourceLoader.Load<PackedScene>("res://ui/shop_item.tscn", null, ResourceLoader.CacheMode.Reuse);
				}
				return _shopItem;
			}
		}

		/// <summary>
		/// Hover places the highlight at the button's centre (GlobalPosition plus half its Size)
		/// with the button's size, and toggling goes to OnTabButtonToggled.
		/// </summary>
		public void AddTabButtonHover(TextureButton button, int index) {
			button.MouseEntered += () => {
				_selection.MoveTo(button.GlobalPosition + button.Size * 0.5f, button.Size);
			};
			button.MouseExited += () => {
				_selection.Close();
			};
			button.Toggled += (toggledOn) => {
				OnTabButtonToggled(button, toggledOn);
			};
		}

		public override void _Ready() {
			base._Ready();
			GD.Print("Shop.Ready");
			_tipsContainer.Visible = false;
			this.Transparent = true;
			this.SetTransparentBackground(true);
			this.Borderless = true;

			// Signals are connected once here, so later money or consumable changes reach every
			// grid built by InitTab.
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.MoneyChanged, Callable.From<long, long>(OnMoneyChanged));
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.ConsumableChanged, Callable.From(OnConsumablesChanged));

			AddTabButtonHover(GetNode<TextureButton>("Shop/Head/HBoxContainer/Tab"), 0);
			AddTabButtonHover(GetNode<TextureButton>("Shop/Head/HBoxContainer/Tab2"), 1);
			AddTabButtonHover(GetNode<TextureButton>("Shop/Head/HBoxContainer/Tab3"), 2);
			AddTabButtonHover(GetNode<TextureButton>("Shop/Head/HBoxContainer/Tab4"), 3);

			// Sub tab handlers must exist before the first tab is pressed below, because
			// SetPressed raises Toggled, and the chain ends in SetSubTabVisible pressing a sub tab
			// button whose Toggled handler fills the decoration grid.
			InitSubTabs();
			InitTabs();

			// 暂时发现，如果初始化界面时两个tab都是没选中变只要跳转到装饰界面时都没选中
			// 果实，后面决定初始化时显示第一个Tab
			GetNode<TextureButton>("Shop/Head/HBoxContainer/Tab").SetPressed(true);

			SELVILOR.Core.SoundSystem.Instance.PlaySound("ui/UI_Shop_Show.wav");
		}

		/// <summary>
		/// Shows only the container at index and hides the rest; for example, index 2 shows
		/// _tabContainers[2] and sub tab row 1, while index 0 or 3 hides all rows and the divider.
		/// </summary>
		public void SetTabVisible(int index) {
			var foreachIndex = 0;
			foreach(var tab in _tabContainers) {
				tab.Visible = index == foreachIndex;
				foreachIndex += 1;
			}
			if (index is 1 or 2) // 家具Tab和衣服Tab有子Tab
				SetSubTabVisible(index - 1);
			else // 其他没有
				SetSubTabVisible(-1);
		}

		/// <summary>
		/// The old value is ignored; each child of every GridContainer* node in all tabs is treated
		/// as a ShopItem and marked affordable when its discounted price is at most the new amount.
		/// </summary>
		void OnMoneyChanged(long old, long cur) {
			foreach(var container in _tabContainers) {
				foreach(var gridContainer in container.FindChildren("GridContainer*", recursive:true, owned:true)) {
					foreach(var child in gridContainer.GetChildren()) {
						var shopItem = child as ShopItem;
						shopItem.SetAffordable(shopItem.item.PriceWithOff() <= cur);
					}
				}
			}
		}

		/// <summary>
		/// Re-applies each item's discounted price as its sell price whenever consumables change.
		/// </summary>
		void OnConsumablesChanged() {
			foreach(var container in _tabContainers) {
				foreach(var gridContainer in container.FindChildren("GridContainer*", recursive:true, owned:true)) {
					foreach(var child in gridContainer.GetChildren()) {
						var shopItem = child as ShopItem;
						shopItem.SetSellPrice(shopItem.item.PriceWithOff());
					}
				}
			}
		}

		/// <summary>
		/// With -1, every row and the divider are hidden and _curSubTab becomes null; otherwise one
		/// row is shown and its first button is pressed with SetPressed, which raises Toggled so
		/// the grid is filled at once.
		/// </summary>
		void SetSubTabVisible(int index) {
			for (int i = 0; i < _subTabButtons.Length; i += 1) {
				_subTabButtons[i].Visible = i == index;
			}
			_curSubTab = index == -1 ? null : _subTabButtons[index];

			_divider.Visible = index != -1;

			if (index == -1) return;

			// Each sub tab row's first child must be a TextureButton; otherwise nothing is pressed
			// and the grid stays as it was.
			if (_subTabButtons[index].GetChild(0) is not TextureButton selectButton) {
				GD.PushError("Sub tab nodes have children that are not TextureButton");
				return;
			}
			selectButton.SetPressed(true);
		}

		void InitTabs() {
			InitFoodTab();
			InitAutoTab();
		}

		/// <summary>
		/// Every sub tab button must have HoverIcon and NormalIcon children; GetNode fails when
		/// either one is absent.
		/// </summary>
		void InitSubTabs() {
			foreach (var subTab in _subTabButtons)
				foreach (var subTabButton in subTab.GetChildren()) {
						if (subTabButton is not TextureButton button) {
							GD.PushError("Sub tab nodes have children that are not TextureButton");
							continue;
						}
						var hoverTexture = button.GetNode<TextureRect>("HoverIcon");
						var normalTexture = button.GetNode<TextureRect>("NormalIcon");
						button.Toggled += (toggledOn) => {
							OnSubTabButtonToggled(button, toggledOn);
						};
						button.MouseEntered += () => {
							// The highlight is scaled to 0.7 of the button; a 100 by 100 button
							// gives a 70 by 70 box centred at GlobalPosition + (35, 35).
							_selection.MoveTo(button.GlobalPosition + button.Size * 0.7f * 0.5f, button.Size * 0.7f);
							hoverTexture.Visible = true;
							normalTexture.Visible = false;
						};
						button.MouseExited += () => {
							_selection.Close();
							// A pressed button keeps its hover icon after the mouse leaves, so the
							// selected sub tab stays marked.
							if (!button.IsPressed()) { 
								hoverTexture.Visible = false;
								normalTexture.Visible = true;
							}
						};
				}
		}

		/// <summary>
		/// Keeps exactly one top tab pressed: siblings are released with SetPressedNoSignal so they
		/// do not re-enter this handler. The index counts only TextureButton siblings, because
		/// non-buttons are skipped before foreachIndex grows.
		/// </summary>
		void OnTabButtonToggled(TextureButton clickedButton, bool toggledOn) {
			// 检测是否Tab按钮的父亲都是HBoxContainer
			SELVILOR.Core.SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			if (clickedButton.GetParent() is not HBoxContainer clickedButtonParent) {
				GD.PushError("tab buttons have parent that are not HBoxContainer");
				return;
			}
			var clickButtonIndex = -1;
			var foreachIndex = 0;
			foreach(var button in clickedButtonParent.GetChildren()) {
				if (button is not TextureButton textureButton) {
					GD.PushError("tab button nodes have children that are not TextureButton");
					continue;
				}
				if (textureButton != clickedButton) {
					if (textureButton.IsPressed()) {
						textureButton.SetPressedNoSignal(false);
					}
				}
				else {
					clickButtonIndex = foreachIndex;
				}
				foreachIndex += 1;
			}

			// 再次点击已选中的按钮时，保持选中状态
			if (clickButtonIndex == -1) {
				GD.PushError("TabButton clicked is not from the current visible tab buttons");
			} else if (toggledOn) {
				// The counted index is used as the container index, so tab buttons must be in the
				// same order as _tabContainers.
				SetTabVisible(clickButtonIndex);
			} else {
				clickedButton.SetPressedNoSignal(true);
			}
		}

		/// <summary>
		/// Needs _curSubTab to be set, which SetSubTabVisible does before it presses a button, so
		/// this only works for buttons in the visible row.
		/// </summary>
		void OnSubTabButtonToggled(TextureButton clickedButton, bool toggledOn) {
			SELVILOR.Core.SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			var buttonIndex = -1;

			var foreachIndex = 0;
			foreach(var button in _curSubTab.GetChildren()) {
				if (button is not TextureButton textureButton) {
					GD.PushError("Sub tab nodes have children that are not TextureButton");
					continue;
				}
				if (textureButton != clickedButton) {
					if (textureButton.IsPressed()) {
						textureButton.SetPressedNoSignal(false);
						// A released sibling's icons are reset here, because its MouseExited
						// handler leaves a pressed button showing the hover icon.
						var textureHover = textureButton.GetNode<TextureRect>("HoverIcon");
						var textureNormal = textureButton.GetNode<TextureRect>("NormalIcon");
						textureHover.Visible = false;
						textureNormal.Visible = true;
					}
				}
				else {
					buttonIndex = foreachIndex;
				}
				foreachIndex += 1;
			}

			if (buttonIndex == -1) {
				GD.PushError("SubTabButton clicked is not from the current visible sub tab buttons");
			} else {
				// The row's position gives both the container and the sub category; for example,
				// row 0 and button 2 fill _tabContainers[1] with items of sub category
				// GetSubCategoryNameByIndex(0, 2).
				var tabIndex = Array.IndexOf(_subTabButtons, _curSubTab);
				GD.Print($"ShopWindow.onSubTabButtonClicked: cur tab index is: {tabIndex}");
				if (toggledOn) {
					var textureHover = clickedButton.GetNode<TextureRect>("HoverIcon");
					var textureNormal = clickedButton.GetNode<TextureRect>("NormalIcon");
					textureHover.Visible = true;
					textureNormal.Visible = false;
					var gridContainer = _tabContainers[tabIndex + 1].FindChild("GridContainer", owned: true, recursive: true);
					// The grid is rebuilt on each selection and shows only decoration items of
					// that sub category that carry the shop's unlockDescription value.
					InitTab(gridContainer, "decoration", GameData.Instance.FilterGameItems(item =>
						item.category == "decoration" && item.subCategory == GameData.GetSubCategoryNameByIndex(tabIndex, buttonIndex) && item.unlockDescription == "商店"), OnDecorationClicked);
				}
				else {
						// 再次点击已选中的按钮时，保持选中状态
						clickedButton.SetPressedNoSignal(true);
				}
			}
		}

		void InitFoodTab() {
			// Tab 0 has two grids: the first is filled with the heal category and the second with
			// food, and both use the same click handler.
			var foodGridContainer = _tabContainers[0].GetNode("VBoxContainer/GridContainer");
			InitTab(foodGridContainer, "heal", GameData.Instance.FilterGameItems(item => item.category == "heal"), OnFoodOrHealClicked);

			var drinkGridContainer = _tabContainers[0].GetNode("VBoxContainer/GridContainer2");
			InitTab(drinkGridContainer, "food", GameData.Instance.FilterGameItems(item => item.category == "food"), OnFoodOrHealClicked);
		}

		/// <summary>
		/// Checks run in this order: egg phase, money, wild, then the queue push. Money is taken
		/// only when the push succeeds, and the method returns false in every case.
		/// </summary>
		bool OnFoodOrHealClicked(ShopItem view) {
			var item = view.item;
			// 蛋的时候，不允许吃东西
			if (Player.Instance.CurPhase == Player.PlayerPhase.Egg) {
				// During the egg phase only food shows a tip; heal items are refused without one.
				if (item.category == "food")
					ShowTips("还没孵化无法喂食物");
				return false;
			}
			if (SaveSystem.Instance.Money < item.PriceWithOff()) {
				PlayNotEnoughMoneySound();

				GD.Print($"Not enough money");
				ShowTips(Tr("NotEnoughMoneyTips"));
				return false;
			}
			// 野外没法吃东西
			if (Player.Instance.IsInWild) {
				if (item.category == "food")
					ShowTips(Tr("CannotFeedInWild"));
				else if (item.category == "heal")
					ShowTips(Tr("CannotHealInWild"));
				return false;
			}
			var pushed = false;
			if (item.category == "food") {
				pushed = Player.Instance.PushFoodQueue(item);
				if (pushed) {
					SELVILOR.Core.GlobalSignals.Instance.EmitSignal(SELVILOR.Core.GlobalSignals.SignalName.PlayerBuyFood, item.id);
					AchievementSystem.Instance.StatFeedNum();
				}
			}
			else if (item.category == "heal") {
				pushed = Player.Instance.PushPillQueue(item);
				if (pushed) {
					SELVILOR.Core.GlobalSignals.Instance.EmitSignal(SELVILOR.Core.GlobalSignals.SignalName.PlayerBuyHeal, item.id);
					AchievementSystem.Instance.StatHealNum();
				}
			}
			if (pushed) {
				SaveSystem.Instance.Money -= item.PriceWithOff();
				// A consumable count goes down only when the profile already has an entry for this
				// id.
				if (SaveSystem.Instance.CurProfile.Consumables.ContainsKey(item.id))
					SaveSystem.Instance.AddConsumable(item.id, -1);
				PlayBuySound();
			}
			else {
				ShowTips(Tr("ActionReachedLimit"));
			}
			return false;
		}

		/// <summary>
		/// Clears and rebuilds the automation grid from AutoSystem's show list, so a purchase
		/// changes what is listed and which items are locked.
		/// </summary>
		void InitAutoTab() {
			var parent = _tabContainers[3].FindChild("GridContainer", owned: true, recursive: true);
			InitTab(parent, "auto", AutoSystem.Instance.GetAutoItemShowList(), OnAutoClicked);
		}

		bool OnAutoClicked(ShopItem view) {
			var data = view.item;
			
			// Automations are checked and charged at the plain price, not PriceWithOff.
			if (SaveSystem.Instance.Money < data.price) {
				PlayNotEnoughMoneySound();
				GD.Print($"Not enough money");
				ShowTips(Tr("NotEnoughMoneyTips"));
				return false;
			}

			SaveSystem.Instance.Money = SaveSystem.Instance.Money - data.price;

			PlayBuySound();

			SaveSystem.Instance.CollectItem(data);
			InitAutoTab();

			SELVILOR.Core.GlobalSignals.Instance.EmitSignal(SELVILOR.Core.GlobalSignals.SignalName.PlayerBuyAutomation, data.id);

			return false;
		}

		/// <summary>
		/// Buys furniture or clothing once: egg phase and short money are refused, and ids already
		/// in Unlocked cannot be bought again. A successful buy disables the view and, for
		/// clothing, also changes the worn skin.
		/// </summary>
		bool OnDecorationClicked(ShopItem view) {
			var data = view.item;
			
			// 蛋的时候，不允许商店换衣服
			if (Player.Instance.CurPhase == Player.PlayerPhase.Egg) {
				// 蛋的时候不需要提示，直接返回即可
				return false;
			}
			if (SaveSystem.Instance.Money < data.price) {
				PlayNotEnoughMoneySound();
				GD.Print($"Not enough money");
				ShowTips("钱不够");
				return false;
			}
			if (SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(data.id)) {
				GD.Print("Already unlocked cannot bought");
				ShowTips("这个已经解锁了，不能再次购买");
				return false; // 不能重复购买
			}

			SaveSystem.Instance.Money -= data.price;

			PlayBuySound();

			view.SetDisabled(true); // 第一次购买不能再次买

			SaveSystem.Instance.CollectItem(data);

			var id = data.id;
			// Ids from 6000 to 6999 count as furniture; every other decoration is treated as
			// clothing, and its part must be one of the five names in the switch, because the
			// switch has no default arm and throws on any other value.
			if(id >= 6000 && id <= 6999) {
				SELVILOR.Core.GlobalSignals.Instance.EmitSignal(SELVILOR.Core.GlobalSignals.SignalName.PlayerBuyFurniture, data.id);
			} else {
				SELVILOR.Core.GlobalSignals.Instance.EmitSignal(SELVILOR.Core.GlobalSignals.SignalName.PlayerBuyCloth, data.id);

				// 若果是同衣服已经穿着，那么就讲其脱掉
				var clothType = data.part switch
				{
					"upper" => PlayerAdultSkin.PlayerAdultSkinPart.Upper,
					"under" => PlayerAdultSkin.PlayerAdultSkinPart.Under,
					"headwear" => PlayerAdultSkin.PlayerAdultSkinPart.Headwear,
					"neckwear" => PlayerAdultSkin.PlayerAdultSkinPart.Neckwear,
					"suit" => PlayerAdultSkin.PlayerAdultSkinPart.Suit,
				};
				// If the bought id is already worn in its slot, it is taken off; an upper or under
				// slot then gets id 501 or 502, and a suit puts back both 501 and 502.
				if (SaveSystem.Instance.CurSave.SkinDict.TryGetValue(clothType, out var existingITemId) && existingITemId == data.id) {
					Player.Instance.AdultSkin.ClearAdultSkinPart(clothType);
					SaveSystem.Instance.CurSave.SkinDict.Remove(clothType);
					if (clothType == PlayerAdultSkin.PlayerAdultSkinPart.Upper) {
						Player.Instance.AdultSkin.SetAdultPartId(clothType, 501);
						SaveSystem.Instance.CurSave.SkinDict[clothType] = 501;
					} else if (clothType == PlayerAdultSkin.PlayerAdultSkinPart.Under) {
						Player.Instance.AdultSkin.SetAdultPartId(clothType, 502);
						SaveSystem.Instance.CurSave.SkinDict[clothType] = 502;
					} else if (clothType == PlayerAdultSkin.PlayerAdultSkinPart.Suit) {
						Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
						SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Upper] = 501;
						Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
						SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Under] = 502;
					}
				} else {
					// A suit and the separate pieces exclude each other; for example, buying an
					// upper while a suit is worn removes the suit, sets under to 502 and upper to
					// 501, and the next lines then put the new upper over 501.
					if (clothType == PlayerAdultSkin.PlayerAdultSkinPart.Suit) {
						Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Upper);
						SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkin.PlayerAdultSkinPart.Upper);
						Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Under);
						SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkin.PlayerAdultSkinPart.Under);
						Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Neckwear);
						SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkin.PlayerAdultSkinPart.Neckwear);
					}
					else if (clothType is PlayerAdultSkin.PlayerAdultSkinPart.Upper or PlayerAdultSkin.PlayerAdultSkinPart.Under
							or PlayerAdultSkin.PlayerAdultSkinPart.Neckwear) {
						Player.Instance.AdultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Suit);
						SaveSystem.Instance.CurSave.SkinDict.Remove(PlayerAdultSkin.PlayerAdultSkinPart.Suit);
						Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
						SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Upper] = 501;
						Player.Instance.AdultSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
						SaveSystem.Instance.CurSave.SkinDict[PlayerAdultSkin.PlayerAdultSkinPart.Under] = 502;
					}
					// The skin and the save's SkinDict are always updated together, so the saved
					// state matches what is shown.
					Player.Instance.AdultSkin.SetAdultPartId(clothType, data.id);
					SaveSystem.Instance.CurSave.SkinDict[clothType] = data.id;
				}
				// 对 AdultSkin 设置后，复制一份使得 marker 变化
				Player.Instance.SetNewSkin(Player.Instance.AdultSkin);
			}
			return false;
		}

		/// <summary>
		/// Has no effect and reports false.
		/// </summary>
		bool OnUpgradeClicked(ShopItem item) {
			return false;
		}

		/// <summary>
		/// Replaces all children of parent with one ShopItem per item. Items unlocked by both task
		/// and chest come first. Decoration then goes by rarity low to high and non-decoration by
		/// rarity high to low, both then by price high to low. When the left item is food or heal,
		/// both results are negated, so two food items with rarity 1 and 2 order rarity 1 first.
		/// </summary>
		void InitTab(Node parent, string category, IEnumerable<GameItem> items, Func<ShopItem, bool> clickCallback) {
			parent.RemoveAllChildren();
			var orderedItems = items.ToList();
			
			// 排序
			if (category == "decoration") {
				orderedItems.Sort((lhs, rhs) => {
					// 首先按解锁顺序排序
					var lhsUnlocked = GameData.IsItemUnlockedViaTask(lhs) && 
					                   GameData.IsItemUnlockedViaChest(lhs);
					var rhsUnlocked = GameData.IsItemUnlockedViaTask(rhs) && 
					                   GameData.IsItemUnlockedViaChest(rhs);
					if (lhsUnlocked && !rhsUnlocked) return -1;
					if (!lhsUnlocked && rhsUnlocked) return 1;

					var res = 0;
					// 一些奇怪的约定：
					// 稀有度越低越靠前 (除了食物饮料箱子)
					if (lhs.rare < rhs.rare)
						res = -1;
					if (lhs.rare > rhs.rare)
						res = 1;
					if (lhs.category is "food" or "heal")
						res = -res;
					if (res != 0)
						return res;

					// 价格越大越靠前 (除了食物饮料箱子)
					if (lhs.price < rhs.price)
						res = 1;
					if (lhs.price > rhs.price)
						res = -1;
					if (lhs.category is "food" or "heal")
						res = -res;
					return res;
				});
			} else {
				orderedItems.Sort((lhs, rhs) => {
					// 首先按解锁顺序排序
					var lhsUnlocked = GameData.IsItemUnlockedViaTask(lhs) && 
					                   GameData.IsItemUnlockedViaChest(lhs);
					var rhsUnlocked = GameData.IsItemUnlockedViaTask(rhs) && 
					                   GameData.IsItemUnlockedViaChest(rhs);
					if (lhsUnlocked && !rhsUnlocked) return -1;
					if (!lhsUnlocked && rhsUnlocked) return 1;
					
					var res = 0;

					// 一些奇怪的约定：
					// 稀有度越高越靠前 (除了食物饮料箱子)
					if (lhs.rare < rhs.rare)
						res = 1;
					if (lhs.rare > rhs.rare)
						res = -1;
					if (lhs.category is "food" or "heal")
						res = -res;
					if (res != 0)
						return res;

					// 价格越大越靠前 (除了食物饮料箱子)
					if (lhs.price < rhs.price)
						res = 1;
					if (lhs.price > rhs.price)
						res = -1;
					if (lhs.category is "food" or "heal")
						res = -res;
					return res;
				});
			}

			foreach (var gameItem in orderedItems) {
				var item = shopItem.Instantiate() as ShopItem;
				parent.AddChild(item);

				item.SetData(gameItem);
				// Affordability uses the discounted price, the same test OnMoneyChanged applies
				// later.
				item.SetAffordable(SaveSystem.Instance.Money >= gameItem.PriceWithOff());

				// Food and heal can be bought again; any other item is disabled once its id is in
				// Unlocked.
				if (item.item.category is not ("food" or "heal")) { // 家具和衣服
					item.SetDisabled(SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(gameItem.id));
				}
				// An item is shown as locked (disabled, shadowed, price hidden) if it fails the
				// task, chest or coupon check, or if CheckCurAutomationIdUnlock returns true for
				// it.
				if (!(GameData.IsItemUnlockedViaTask(gameItem) && GameData.IsItemUnlockedViaChest(gameItem) &&
				      !AutoSystem.Instance.CheckCurAutomationIdUnlock(gameItem)
				      && GameData.IsItemUnlockedViaCoupon(gameItem))) {
					item.SetDisabled(true);
					item.ShowUnlockShadow(true);
					item.SetPriceShow(false);
				}

				// The callback's bool result is not used here, and every handler in this class
				// returns false.
				item.OnClicked += clickCallback;

				item.Connect(ShopItem.SignalName.ItemHoverEntered, Callable.From<ShopItem>(OnItemHoverEntered));
				item.Connect(ShopItem.SignalName.ItemHoverExited, Callable.From<ShopItem>(OnItemHoverExited));
				item.InitQuickFood(gameItem.category is "food" or "heal");
			}
		}

		void OnItemHoverEntered(ShopItem item) {
			// The highlight is a square as wide as the item, centred on the item's top square and
			// moved 10 pixels down.
			var size = new Vector2(item.Size.X, item.Size.X);
			var center = item.GlobalPosition + size * 0.5f;
			var tipsCenter = new Vector2(center.X, center.Y + 10);
			_selection.MoveTo(tipsCenter, size);
			_itemTips.ItemHoverEnter(item);
		}

		void OnItemHoverExited(ShopItem item) {
			_selection.Close();
			_itemTips.ItemHoverExit(item);
		}

		// exit button
		public void OnCloseClicked() {
			CloseSelf();
		}

		// tips
		public async void ShowTips(string text) {
			// While a tip is shown, new tips are dropped rather than queued; after two seconds the
			// container is hidden and the label goes back to its earlier size.
			if (_tipsContainer.Visible)
				return;
			_tipsContainer.Visible = true;
			_tipsLabel.Text = text;
			var originalSize = _tipsLabel.Size;
			// The label is resized to the size TipsFrame.CalculateSize returns for its current
			// size.
			_tipsLabel.Size = _tipsFrame.CalculateSize(_tipsLabel.Size);
			await ToSignal(GetTree().CreateTimer(2), "timeout");
			_tipsContainer.Visible = false;
			_tipsLabel.Size = originalSize;
		}

		void PlayBuySound() {
			// Plays one buy sound, filling the {0} in the path from the range given by 1 and 3.
			SELVILOR.Core.SoundSystem.Instance.PlayRadomSound("ui/UI_Shop_Buy_{0}.wav", 1, 3);
		}

		void PlayNotEnoughMoneySound() {
			// Short money uses the same press sound as the tab buttons.
			SELVILOR.Core.SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
		}
	}


}

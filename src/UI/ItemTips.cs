using System.Threading.Tasks;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class ItemTips : Control
{
	/// <summary>
	/// The name, description, frame, property rows and props container are wired in the editor. The
	/// credit label is not exported; ShowCredit looks it up by node name the first time it runs.
	/// </summary>
	[Export] private Label _nameLabel;
	[Export] private Label _descriptionLabel;
	private RichTextLabel _creditLabel;
	[Export] private TipsFrame _tipsFrame;
	/// <summary>
	/// Pool of reusable property rows. The Show*ItemProps methods fill them from the front, keep
	/// the next free slot in a running index, and hide the rows they do not use.
	/// </summary>
	[Export] private ItemTipsProp[] _props;
	[Export] private Control _propsContainer;

	/// <summary>
	/// Last element hovered, one field per kind. ItemHoverEnter compares against it so that
	/// entering the same element again does not rebuild the tip, and ItemHoverExit clears it.
	/// </summary>
	private ShopItem _shopItem;
	private CollectionItem _collectionItem;
	private CollectionAchievement _achievementItem;

	/// <summary>
	/// Set by ShowCredit and cleared by CloseCredit. While it is true, _Input closes the credits on
	/// a mouse press, but only when _isMouseHovered says the pointer is outside this control.
	/// </summary>
	bool _isShowingCredit = false;
	bool _isMouseHovered = false;
	
	public Vector2 FrameSize => _tipsFrame.Size;
	
	/// <summary>
	/// Fills the name, description and property rows for a shop item, then applies the size
	/// UpdateTextSize returns several frames later. Because the method is async void,
	/// ItemHoverEnter carries on at once and Size is set only after those frames pass.
	/// </summary>
	public async void SetGameItem(GameItem item, bool ignoreLock = false)
	{
		// Wrapping is turned off on every call so that UpdateTextSize measures the name on one
		// line and then decides whether to switch to word wrapping.
		_nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
		GD.Print("name label is set to off");
		_descriptionLabel.Size = new Vector2(373f, 166);
		
		string nameKey = $"GameItem_name_{item.id}";
		string descriptionKey = $"GameItem_description_{item.id}";
		if (!string.IsNullOrWhiteSpace(item.descriptionOverride))
		{
			descriptionKey = item.descriptionOverride;
		}
	
		// An item counts as locked unless both the chest check and the task check pass, and
		// ignoreLock overrides both. For example, if the task check passes and the chest check
		// fails, the name shows the UnlockMethod text and the description shows the chest text.
		bool isNotUnlockedViaChest = !GameData.IsItemUnlockedViaChest(item);
		bool isNotUnlockedViaTask = !GameData.IsItemUnlockedViaTask(item);
		bool isNotUnlocked = !ignoreLock && (isNotUnlockedViaTask || isNotUnlockedViaChest);

		_nameLabel.Text = isNotUnlocked ? Tr("UnlockMethod") : Tr(nameKey);
		// A drawing takes its name from the item whose id is this id divided by 10, using integer
		// division (1234 gives 123), plus the Drawing suffix. This replaces the locked name set on
		// the line above.
		if (item.category == "drawing")
		{
			var itemId = item.id / 10;
			_nameLabel.Text = Tr($"GameItem_name_{itemId}") + " " + Tr("Drawing");
		}
		// The task lock is checked first, so an item locked in both ways shows its task progress.
		if (isNotUnlockedViaTask && !ignoreLock)
		{
			var unlockInfo = GameData.GetItemUnlockInfo(item);

			// The key of the unlock info, minus 2, indexes the condition table. The {Progress}
			// placeholder in the translated format becomes current/max, so 3 and 10 give "3/10".
			var format = Tr(SaveSystem.ClothesUnlockCondition[unlockInfo.Key - 2]);
			_descriptionLabel.Text = format.Replace("{Progress}",
				unlockInfo.Value.CurUnlockNum + "/" + unlockInfo.Value.MaxUnlockNum);
		}
		else if (isNotUnlockedViaChest && !ignoreLock)
		{
			_descriptionLabel.Text = Tr("UnlockMethodChest");
		}
		else
		{
			if (item.category == "drawing")
			{
				_descriptionLabel.Text = Tr("DrawingDescription");
			}
			else
			{
				_descriptionLabel.Text = Tr(descriptionKey);
			}
		}
		// Only the food, heal and toy categories fill property rows; every other category hides
		// the container. The container's visibility is then passed on to the frame's size
		// calculation.
		switch (item.category)
		{
			case "food":
				ShowFoodItemProps(item);
				_propsContainer.Visible = true;
				break;
			case "heal":
				ShowHealItemProps(item);
				_propsContainer.Visible = true;
				break;
			case "toy":
				ShowToyItemProps(item);
				_propsContainer.Visible = true;
				break;
			default:
				_propsContainer.Visible = false;
				break;
		}

		var finalSize = await UpdateTextSize(_propsContainer.Visible);

		Size = finalSize;
	}

	/// <summary>
	/// Row 0 always shows the meal value. Each stat above 0.01 takes the next row in this fixed
	/// order: strength, intelligence, charm, fortune, then meal cap. For example, with strengthAdd
	/// 0 and charmAdd 2.6, row 1 shows Charm 3 after RoundToInt.
	/// </summary>
	private void ShowFoodItemProps(GameItem item)
	{
		for (int i = 0; i < _props.Length; i++)
		{
			var element = _props[i];
			element.Visible = i == 0;
		}
		#region MyRegion

		_props[0].SetData(ItemTipsProp.PropType.Food, item.meal);
		int index = 1;
		if (item.strengthAdd > 0.01f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Strength, Mathf.RoundToInt(item.strengthAdd));
			index++;
		}

		if (item.intelligenceAdd > 0.01f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Intelligence, Mathf.RoundToInt(item.intelligenceAdd));
			index++;
		}

		if (item.charmAdd > 0.01f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Charm, Mathf.RoundToInt(item.charmAdd));
			index++;
		}

		if (item.fortuneAdd > 0.01f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Fortune, Mathf.RoundToInt(item.fortuneAdd));
			index++;
		}

		if (item.mealCapAdd > 0)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.FoodMax, Mathf.RoundToInt(item.mealCapAdd));
			index++;
		}

		#endregion
	}

	/// <summary>
	/// Row 0 shows the heal amount. Row 1 is shown only when healthCapAdd is positive; otherwise it
	/// stays hidden from the reset loop.
	/// </summary>
	private void ShowHealItemProps(GameItem item)
	{
		for (int i = 0; i < _props.Length; i++)
		{
			var element = _props[i];
			element.Visible = i == 0;
		}

		_props[0].SetData(ItemTipsProp.PropType.Heal, item.heal);
		if (item.healthCapAdd > 0)
		{
			_props[1].SetData(ItemTipsProp.PropType.HealthMax, Mathf.RoundToInt(item.healthCapAdd));
			_props[1].Visible = true;
		}
	}

	/// <summary>
	/// Toys have no fixed first row, so the first positive stat lands in row 0. The check here is
	/// strictly above zero, not above 0.01.
	/// </summary>
	private void ShowToyItemProps(GameItem item)
	{
		for (int i = 0; i < _props.Length; i++)
		{
			var element = _props[i];
			element.Visible = false; // 初始都隐藏
		}

		int index = 0;
		if (item.strengthAdd > 0f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Strength, Mathf.RoundToInt(item.strengthAdd));
			index++;
		}

		if (item.intelligenceAdd > 0f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Intelligence, Mathf.RoundToInt(item.intelligenceAdd));
			index++;
		}

		if (item.charmAdd > 0f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Charm, Mathf.RoundToInt(item.charmAdd));
			index++;
		}

		if (item.fortuneAdd > 0f)
		{
			_props[index].Visible = true;
			_props[index].SetData(ItemTipsProp.PropType.Fortune, Mathf.RoundToInt(item.fortuneAdd));
			index++;
		}
	}

	// 用于在图鉴中展示带具体物品tip
	public async void SetGameItemInCollection(GameItem item)
	{
		// Here the name comes from the profile's Unlocked map. A missing entry counts as locked.
		// The description tries these in order: task lock, chest lock, unlocked text, and finally
		// an acquisition hint.
		_nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
		bool isNotUnlockedViaChest = !GameData.IsItemUnlockedViaChest(item);
		bool isNotUnlockedViaTask = !GameData.IsItemUnlockedViaTask(item);

		string nameKey = $"GameItem_name_{item.id}";
		string descriptionKey = $"GameItem_description_{item.id}";
		if (!string.IsNullOrWhiteSpace(item.descriptionOverride))
		{
			descriptionKey = item.descriptionOverride;
		}

		var isUnlocked = SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked;
		if (isUnlocked)
		{
			if (item.category == "note" && item.subCategory == "mysterious")
			{
				// Mysterious notes are numbered from 1 counting from id 90014, so id 90014 gives 1
				// and id 90016 gives 3.
				var index = item.id - 90014 + 1;
				_nameLabel.Text = $"{Tr("Collection_note_mysterious")}{index}";
			}
			else
			{
				_nameLabel.Text = Tr(nameKey);
			}
		}
		else
		{
			_nameLabel.Text = Tr("UnlockMethod");
		}

		if (isNotUnlockedViaTask)
		{
			var unlockInfo = GameData.GetItemUnlockInfo(item);

			var format = Tr(SaveSystem.ClothesUnlockCondition[unlockInfo.Key - 2]);
			_descriptionLabel.Text = format.Replace("{Progress}",
				unlockInfo.Value.CurUnlockNum + "/" + unlockInfo.Value.MaxUnlockNum);
		}
		else if (isNotUnlockedViaChest)
		{
			_descriptionLabel.Text = Tr("UnlockMethodChest");
		}
		else if (isUnlocked)
		{
			if (item.category == "note" && item.subCategory == "mysterious")
			{
				// Adds a blank line and then the time text keyed by the same id.
				_descriptionLabel.Text = Tr(descriptionKey) + "\n\n" + Tr($"GameItem_time_{item.id}");
			}
			else
			{
				_descriptionLabel.Text = Tr(descriptionKey);
			}
		}
		else
		{
			// The item passed both lock checks but is not unlocked in the profile. A buy hint or a
			// chest hint is chosen by comparing unlockDescription with a fixed literal.
			_descriptionLabel.Text = item.unlockDescription == "商店"
				? Tr("UnlockMethodBuy")
				: Tr("UnlockMethodDirectlyChest");
		}

		// The props container is hidden only after the awaited sizing, so the size calculation
		// uses the default of false for props.
		Size = await UpdateTextSize();
		_propsContainer.Visible = false;
	}

	//用于在图鉴中展示带成就tip
	public async void SetAchievementInCollection(AchievementConfig csvData)
	{
		_nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
		// The key suffix is 1 for one-time achievements and dataCount otherwise. For example,
		// steamKey X with dataCount 50 gives Achv_Title_X_50. A non-blank localizedKey replaces
		// both keys.
		var count = csvData.isOneTimeCompleted ? 1 : csvData.dataCount;
		var nameKey = $"Achv_Title_{csvData.steamKey}_{count}";
		var descKey = $"Achv_Desc_{csvData.steamKey}_{count}";

		if (!string.IsNullOrWhiteSpace(csvData.localizedKey))
		{
			nameKey = "Achv_Title_" + csvData.localizedKey;
			descKey = "Achv_Desc_" + csvData.localizedKey;
		}
		
		_nameLabel.Text = Tr(nameKey);
		// The progress text from the achievement system goes on its own line under the
		// description.
		_descriptionLabel.Text = Tr(descKey)+ "\n" + AchievementSystem.Instance.GetAchievementProgressDesc(csvData.id);
		Size = await UpdateTextSize();
		_propsContainer.Visible = false;
	}
	
	/// <summary>
	/// Unlike the other setters, this one does not assign the computed size to Size. It makes the
	/// control visible only after the three sizing frames have passed.
	/// </summary>
	public async void ShowNameAndDesc(string nameText, string descText)
	{
		_nameLabel.Text = nameText;
		_descriptionLabel.Text = descText;

		await UpdateTextSize();
		_propsContainer.Visible = false;
		Visible = true;
	}

	public void ShowCredit()
	{
		_nameLabel.Visible = false;
		_descriptionLabel.Visible = false;

		// The credit text is built and the frame sized only on the first call, while _creditLabel
		// is still null. Later calls just show the label as it already is.
		if (null == _creditLabel)
		{
			_creditLabel = GetNode<RichTextLabel>("CreditLabel");
			_creditLabel.Visible = true;
			int fontSize = _creditLabel.GetThemeFontSize("normal_font_size");
			GD.Print($"font size is {fontSize}");
			// Headings are 1.2 times the body size, truncated to an int: 20 gives 24, and 18 gives
			// 21 (from 21.6).
			int boldFontSize = (int)(fontSize * 1.2f);


			string creditText = $"[font_size={boldFontSize}] {Tr("DevelopersKey")}[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Member01 Member02 Member03 Member04[/font_size]\n";
			creditText += $"[font_size={boldFontSize}] {Tr("CoDevelopersKey")}[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Member05 Member06[/font_size]\n";
			creditText += $"[font_size={boldFontSize}] {Tr("PublisherKey")}[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Sample Publisher[/font_size]\n";
			creditText += $"[font_size={boldFontSize}] {Tr("SpecialThanksKey")}[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Friend01[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Friend02[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Friend03[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Friend04[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Friend05[/font_size]\n";
			creditText += $"[font_size={fontSize}]  Friend06 Friend07 Friend08 Friend09[/font_size]\n";
			_creditLabel.Text = creditText;

			// The minimum size is refreshed first so that the frame gets the label's current width
			// and the height of its full text.
			_creditLabel.UpdateMinimumSize();
			var minSize = _creditLabel.GetMinimumSize();
			_tipsFrame.CalculateSize(new Vector2(_creditLabel.Size.X, minSize.Y));
			
			_propsContainer.Visible = false;
		}
		
		_isShowingCredit = true;
		Visible = true;
	}

	void CloseCredit()
	{
		_isShowingCredit = false;
		Visible = false;
	}

	/// <summary>
	/// Measures the labels over three frames. The name starts at width 373 with wrapping off; if it
	/// grows past 448.6 it switches to word wrapping and then gets width 448.5. The description is
	/// 448.5 wide when the name is wider than 373.1, and 373 otherwise. The size is worked out from
	/// the wider label and the sum of the minimum heights.
	/// </summary>
	private async Task<Vector2> UpdateTextSize(bool isShowingProp = false)
	{
		//创建一个宽度正常的nameLabel 算出高度
		_nameLabel.Size = new Vector2(373f, 31);
		_nameLabel.UpdateMinimumSize();
		_descriptionLabel.UpdateMinimumSize();
		var curSizeY = _nameLabel.GetMinimumSize().Y;

		bool isNameTwoLines = false;
		GD.Print($"name label cur size is {_nameLabel.Size}");
		// Waits one frame so that layout applies the new text and size before the name width is
		// read back.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		GD.Print($"name label cur size is {_nameLabel.Size}");
		if (_nameLabel.Size.X > 448.6f)
		{
			isNameTwoLines = true;
			//当名字X大于7行字离开时，说明就是两行，设置desc的大小，desc变矮，然后设置name大小，让name获得两行
			_nameLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		}

		_descriptionLabel.Size = new Vector2(_nameLabel.Size.X > 373.1f ? 448.5f : 373f, 2000);
		_descriptionLabel.UpdateMinimumSize();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (isNameTwoLines)
		{
			_nameLabel.Size = new Vector2(448.5f, 2000);
			_nameLabel.UpdateMinimumSize();
		}

		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (isNameTwoLines)
		{
			var newSizeY = _nameLabel.GetMinimumSize().Y;
			// Moves the description down by however much the name grew. For example, a starting
			// height of 31 and a new height of 62 put it at y 102.
			_descriptionLabel.Position = new Vector2(18f, 71f + newSizeY - curSizeY);
		}
		else
		{
			_descriptionLabel.Position = new Vector2(18f, 71f);
		}

		var nameSize = _nameLabel.GetMinimumSize();
		var descSize = _descriptionLabel.GetMinimumSize();

		GD.Print(
			$"ItemTips, tips frame size is set, desc label size is {_descriptionLabel.Size}, name label size is {_nameLabel.Size}, desc text size is {descSize}, name text size is {nameSize}");

		return _tipsFrame.CalculateSize(
			new Vector2(Mathf.Max(_descriptionLabel.Size.X, _nameLabel.Size.X), nameSize.Y + descSize.Y),isShowingProp);
	}

	void OnMouseEntered()
	{
		_isMouseHovered = true;
	}

	void OnMouseExited()
	{
		_isMouseHovered = false;
	}

	public override void _Input(InputEvent @event)
	{
		// Works only while the credits are shown and the pointer is outside. Any mouse button
		// event that is pressed closes them.
		if (!_isShowingCredit || _isMouseHovered)
			return;

		if (@event is InputEventMouseButton eventMouseButton)
		{
			if (eventMouseButton.Pressed) CloseCredit();
		}
	}



	public async void ShowAt(ShopItem item)
	{
		// Waits three frames, the same number UpdateTextSize awaits, before reading Size to place
		// the tip.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

		float posX = 0f;
		// If the element's x is past 414, the tip lines up with the element's right edge;
		// otherwise it lines up with the element's left edge. In the lower half of the window the
		// tip goes 10 above the element: an element at y 600 with a tip 200 tall gives 600 - 200 -
		// 10 = 390.
		if (item.GlobalPosition.X > 414f)
		{
			posX = (item.GlobalPosition.X + item.Size.X) - Size.X;
		}
		else
		{
			posX = item.GlobalPosition.X;
		}

		float posY = 0f;
		if (item.GlobalPosition.Y > (GetWindow().Size.Y / 2f))
		{
			posY = item.GlobalPosition.Y - Size.Y - 10f;
		}
		else
		{
			posY = item.GlobalPosition.Y + item.Size.Y + 10f;
		}

		GlobalPosition = new Vector2(posX, posY);
	}

	public async void ShowAt(CollectionItem item)
	{
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// A note's tip sits beside it with a 30 gap. If the note's y is past 740, the bottom of
		// the tip lines up with the note's bottom, using the frame height rather than Size.
		if(item.item.category == "note")
		{
			float posX = 0f;
			if (item.GlobalPosition.X > 414f)
			{
				posX = item.GlobalPosition.X - Size.X - 30f;
			}
			else
			{
				posX = item.GlobalPosition.X + item.Size.X + 30f;
			}
			
			var posY = item.GlobalPosition.Y;
			if (item.GlobalPosition.Y > 740f)
			{
				posY = item.GlobalPosition.Y - _tipsFrame.Size.Y + item.Size.Y;
			}
			GlobalPosition = new Vector2(posX, posY);
		}
		else
		{
			float posX = 0f;
			if (item.GlobalPosition.X > 414f)
			{
				posX = (item.GlobalPosition.X + item.Size.X) - Size.X;
			}
			else
			{
				posX = item.GlobalPosition.X;
			}
	
			float posY = 0f;
			if (item.GlobalPosition.Y > (GetWindow().Size.Y / 2f))
			{
				posY = item.GlobalPosition.Y - Size.Y - 10f;
			}
			else
			{
				posY = item.GlobalPosition.Y + item.Size.Y + 10f;
			}
	
			GlobalPosition = new Vector2(posX, posY);
		}
	}
	public async void ShowAt(CollectionAchievement item)
	{
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			var posX = 0f;
			if (item.GlobalPosition.X > 414f)
			{
				posX = (item.GlobalPosition.X + item.Size.X) - Size.X;
			}
			else
			{
				posX = item.GlobalPosition.X;
			}
	
			var posY = 0f;
			if (item.GlobalPosition.Y > (GetWindow().Size.Y / 2f))
			{
				posY = item.GlobalPosition.Y - Size.Y - 10f;
			}
			else
			{
				posY = item.GlobalPosition.Y + item.Size.Y + 10f;
			}
	
			GlobalPosition = new Vector2(posX, posY);
	}

	public void ItemHoverEnter(ShopItem item, bool ignoreLock = false)
	{
		// The rebuild is skipped only for the same element. The control is made visible at once,
		// while its size and position arrive some frames later.
		if (_shopItem != null && _shopItem == item)
			return;

		_shopItem = item;
		SetGameItem(item.item, ignoreLock);
		ShowAt(item);
		Visible = true;
	}
	public void ItemHoverEnter(CollectionItem item)
	{
		if (_collectionItem != null && _collectionItem == item)
			return;

		_collectionItem = item;
		SetGameItemInCollection(item.item);
		ShowAt(item);
		Visible = true;
	}
	public void ItemHoverEnter(CollectionAchievement view)
	{
		if (_achievementItem != null && _achievementItem == view)
			return;

		_achievementItem = view;
		SetAchievementInCollection(view.csvData);
		ShowAt(view);
		Visible = true;
	}

	public void ItemHoverExit(ShopItem item)
	{
		// Hides the tip whichever element left, and forgets the remembered one so that the next
		// enter rebuilds it.
		Visible = false;
		_shopItem = null;
	}
	public void ItemHoverExit(CollectionItem item)
	{
		Visible = false;
		_collectionItem = null;
	}
	public void ItemHoverExit(CollectionAchievement item)
	{
		Visible = false;
		_achievementItem = null;
	}
}

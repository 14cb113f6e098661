/*
 * Sets up a column of WildUnlockItem buttons, one per map, and reports a click on an unlocked one
 * as that item's index through WildSelected.
 */
using System;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

/// <summary>
/// 类名尽量没用WildMap，因为场景里有同名的
/// </summary>
public partial class WildSelector : NinePatchRect
{
	public Action<int> WildSelected;
	
	private WildUnlockItem[] _wildItems;
	[Export] private Texture2D[] _wildBackgrounds;

	public override void _Ready()
	{
		var items = GetNode<Control>("MarginContainer/VBoxContainer");
		_wildItems = items.IterateChildren<WildUnlockItem>().ToArray();
		for (int i = 0; i < _wildItems.Length; i++)
		{
			if(!GameData.Instance.TryGetMap(i + 1, out var map))
				continue;
			
			// Item i shows map i + 1; the first item is never locked, and later ones stay locked
			// until the profile's Unlocked holds their item id.
			_wildItems[i].SetInfo(GetItemIdViaMapId(i + 1),_wildBackgrounds[i], 
				i >= 1 && !SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(GetItemIdViaMapId(i + 1)),
				map.price);
			_wildItems[i].ItemClicked += OnItemClicked;
		}
	}

	private int GetItemIdViaMapId(int mapId)
	{
		// Map 3 gives item id 703.
		return mapId + 700;
	}

	private void OnItemClicked(WildUnlockItem item)
	{
		SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
		WildSelected?.Invoke(Array.IndexOf(_wildItems,item));

		RedPointSystem.Instance.ClearRedPointNumber("root/go_out_guide");
		RedPointSystem.Instance.ClearRedPointNumber("root/go_out_guide_location");
	}
}

/*
 * Static helpers that build resource paths from game data and load the texture straight into a
 * given TextureRect or Sprite2D. Each call loads synchronously with GD.Load and overwrites the
 * target's texture.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI
{
	public static class ImageUtils
	{
		public static void SetGeneIcon(Gene gene, TextureRect rect)
		{
			string path;
			// Genes of the "skin_color" part use a separate colour folder and file prefix; all
			// other genes are filed under a folder named after their part.
			if (gene.part == "skin_color")
			{
				path = "res://textures/ui/family/gene/color/pfjiesuo_" + gene.icon + ".png";
				rect.Texture = GD.Load<Texture2D>(path);
			}
			else
			{
				path = $"res://textures/ui/family/gene/{gene.part}/{gene.icon}.png";
				rect.Texture = GD.Load<Texture2D>(path);
			}
		}

		public static void SetItemIcon(GameItem item, TextureRect rect)
		{
			rect.Texture = GD.Load<Texture2D>("res://textures/items/" + item.icon + ".png");
		}

		public static void SetItemIcon(GameItem item, Sprite2D sprite)
		{
			sprite.Texture = GD.Load<Texture2D>("res://textures/items/" + item.icon + ".png");
		}

		public static void SetNPCAvatar(string pic, TextureRect rect)
		{
			rect.Texture = GD.Load<Texture2D>("res://textures/events/" + pic + ".png");
		}

		public static void SetNPCMapTexture(int mapId, TextureRect rect)
		{
			rect.Texture = GD.Load<Texture2D>("res://textures/ui/family/npc/map_" + mapId.ToString() + ".png");
		}

		public static void SetGenerationIcon(TextureRect sprite, int gen)
		{
			// Five generations per icon tier: gen 12 gives 12/5+1 = 3; the clamp maps gen 50 and
			// above to tier 11 and negative gens to tier 1.
			int index = gen / 5 + 1;
			index = Mathf.Clamp(index, 1, 11);
			sprite.Texture = GD.Load<Texture2D>($"res://textures/ui/common/levels/icon_age{index}.png");
		}
	}
}

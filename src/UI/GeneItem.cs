/*
 * Shows one gene as a clickable icon over a rarity-based frame and passes its clicks and hovers to
 * listeners as signals that carry the item itself. SetData stores the gene and picks the icon. For
 * cheek and eye genes, it also shows an arrow when more than one gene shares that part and index.
 */
using Godot;
using SELVILOR.Core;
using System.Linq;
using SELVILOR.UI;
using System;
using System.Runtime.CompilerServices;

namespace SELVILOR.UI {
	public partial class GeneItem : TextureButton {
		[Export] public TextureRect icon;
		[Export] public TextureButton arrow;
		public Gene gene { get; private set; }
		//ui相关
		private int CountGeneColors(Gene gene) {
			// Counts every gene in GameData with the same part and geneIndex, so a gene with two
			// color variants gives 2 and shows the arrow.
			return GameData.Instance.FilterGene(g => g.part == gene.part && g.geneIndex == gene.geneIndex).Count();
		}
		public void SetData(Gene gene, bool colorOnly = false) {
			this.gene = gene;
			// With colorOnly, the swatch named by skinCustom.colorIcon replaces the gene's own
			// icon.
			if(colorOnly) {
				icon.Texture = GD.Load<Texture2D>("res://textures/ui/family/gene/color/pfjiesuo_" + gene.skinCustom.colorIcon + ".png");
			} else
				ImageUtils.SetGeneIcon(gene, icon);
			this.TextureNormal = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{gene.rare}.png");
			this.TexturePressed = ResourceLoader.Load<Texture2D>($"res://textures/ui/common/item_frame_rare_{gene.rare}.png");
			// For other parts, the arrow keeps whatever visibility it already had.
			if(gene.part == "cheek" || gene.part == "eye") {
				int count = CountGeneColors(gene);
				ShowArrow(count > 1);
			}
		}
		public void OnArrowDownClicked() {
			EmitSignal(SignalName.ArrowClicked, this);
		}
		public void OnItemClicked() {
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			EmitSignal(SignalName.ItemClicked, this);
		}
		public void OnItemHoverEntered() {
			EmitSignal(SignalName.ItemHoverEntered, this);
		}
		public void OnItemHoverExited() {
			EmitSignal(SignalName.ItemHoverExited, this);
		}
		[Signal]
		public delegate void ArrowClickedEventHandler(GeneItem item);
		[Signal]
		public delegate void ItemClickedEventHandler(GeneItem item);
		[Signal]
		public delegate void ItemHoverEnteredEventHandler(GeneItem item);
		[Signal]
		public delegate void ItemHoverExitedEventHandler(GeneItem item);
		public void ShowArrow(bool visible) {
			arrow.Visible = visible;
		}
		public bool IsArrowVisible() {
			return arrow.Visible;
		}
	}
}

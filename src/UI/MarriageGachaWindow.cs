/*
 * Runs the marriage gene-draw window. OnOpen stores the skin and gene argument, dresses the
 * preview Spine, fills a strip of gene cards from the gene string, resets the buttons and plays
 * the slide-in tweens. _Ready reads that same argument to build the MarriageGacha pools from the
 * profile's unlocked genes and the game data, so OnOpen must have set it first. Confirming swaps
 * exit and confirm for the one-draw and six-draw buttons. Each draw charges money (nothing for the
 * first draw of each kind during the lobby_confirm_eggo_quest), saves, lists the results and
 * reveals the hatch button, which closes the window and emits the hatch signals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI
{
	public partial class MarriageGachaWindow : WindowBase
	{
		/// <summary>
		/// Scene references assigned in the editor; the code uses them without checks, so each must
		/// be set in the scene.
		/// </summary>
		[Export] public Control resultContainer;
		[Export] public PackedScene itemPrefab;
		[Export] public Label moneyLabel;
		[Export] public SpineSprite marriageEggo;
		[Export] public Control marriageEggoGeneContainer;
		[Export] public Control drawResultPanel;
		[Export] public Control eggoGenePanel;
		[Export] public TextureButton exitButton;
		[Export] public TextureButton confirmButton;
		[Export] public TextureButton draw1Button;
		[Export] public TextureButton draw6Button;
		[Export] public Control buttonsGroup;
		[Export] public Control panelGroup;
		[Export] public TextureButton hatchButton;
		[Export] public SpineSprite labSpine;

		/// <summary>
		/// The guide arrow is moved between the guide1 and guide2 marker positions as the guide
		/// advances, while a looping tween started in _Ready slides its x back and forth.
		/// </summary>
		[Export] public Control guideArrow;
		[Export] public Marker2D guide1;
		[Export] public Marker2D guide2;

		[Export] public Control hatchGuideArrow;
		
		/// <summary>
		/// Glow effects chosen by result rarity 3, 4 and 5 in the six-draw; the single draw adds
		/// none.
		/// </summary>
		[Export] public PackedScene effectGlow1Prefab;
		[Export] public PackedScene effectGlow2Prefab;
		[Export] public PackedScene effectGlow3Prefab;
		

		/// <summary>
		/// Argument that OnOpen expects: the skin is shown on the preview and feeds the limited
		/// pools in SetupGachaLimitedGene, and the gene string drives the card strip.
		/// </summary>
		public class MarriageGachaOpenArgument
		{
			public PlayerAdultSkin skin;
			public string gene;
		}
		
		private MarriageGachaOpenArgument openArg;
		/// <summary>
		/// Any args that are not a MarriageGachaOpenArgument leave openArg null, and the reads that
		/// follow then fail here and later in _Ready.
		/// </summary>
		public override void OnOpen(object args)
		{
			openArg = args as MarriageGachaOpenArgument;

			var skin = openArg.skin;
			var gene = openArg.gene;
			
			Log.Debug($"[MarriageGachaWindow] gene: {gene}");
			
			// The machine arm and backpack parts are cleared before the skin is applied to the
			// preview Spine.
			skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
			skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
			skin.ApplyToSpine(marriageEggo);
			
			SetupEggoGenePreview(gene);

			// ResetUI hides the draw and hatch buttons before the buttons slide in, and the guide
			// arrow then starts at its first marker.
			ResetUI();
			OpenAnimation();
			SetupGuideArrow();
		}

		/// <summary>
		/// First guide stage: the main arrow sits at guide1, and both it and the hatch arrow follow
		/// the lobby marriage guide check.
		/// </summary>
		private void SetupGuideArrow()
		{
			var show = GuideSystem.Instance.IsGuideInLobbyMarriage();
			guideArrow.Visible = show;
			guideArrow.Position = guide1.Position;
			
			hatchGuideArrow.Visible = show;
		}
		
		/// <summary>
		/// Second guide stage after confirm: the arrow moves to guide2 over the draw buttons.
		/// </summary>
		private void SetupDrawGuideArrow()
		{
			var show = GuideSystem.Instance.IsGuideInLobbyMarriage();
			guideArrow.Visible = show;
			guideArrow.Position = guide2.Position;
		}
		
		/// <summary>
		/// Third guide stage after a draw: the main arrow is always hidden and only the hatch arrow
		/// may show.
		/// </summary>
		private void SetupHatchGuideArrow()
		{
			var show = GuideSystem.Instance.IsGuideInLobbyMarriage();
			guideArrow.Visible = false;
			hatchGuideArrow.Visible = show;
		}

		/// <summary>
		/// Rebuilds the preview cards in a fixed order: skin color, ear, eye, cheek, mouth, face
		/// trait. Each lookup takes the first matching gene, so no match gives SetData a null gene.
		/// </summary>
		private void SetupEggoGenePreview(string gene)
		{
			marriageEggoGeneContainer.RemoveAllChildren();
			
			var parts = GeneUtils.SplitGeneParts(gene);
			Log.Debug($"[MarriageGachaWindow] gene: {gene} parts: {Newtonsoft.Json.JsonConvert.SerializeObject(parts)}");

			// The skin gene id found here is also the key for the ear lookup below.
			PlayerAdultSkin.TryFindSkinColorGene(parts.skinColor, parts.skinColorDark, out var skinGeneId);
			GameData.Instance.TryFindGene(skinGeneId, out var geneItem);
			
			Log.Debug($"[MarriageGachaWindow] skinGeneId: {skinGeneId} geneItem: {geneItem}");

			
			
			var item = itemPrefab.Instantiate<ShopItem>();
			item.SetData(geneItem);
			item.SetPriceShow(false);
			item.ShowUnlockShadow(false);
			marriageEggoGeneContainer.AddChild(item);

			
			
			// An ear gene must match both the ear index and the skin color through
			// skinCustom.skin_color, so the same ear index can give a different card for another
			// skin color.
			var earGene = GameData.Instance.FilterGene(g => g.part == "ear" && g.geneIndex == parts.ear && g.skinCustom.skin_color == skinGeneId).FirstOrDefault();
			Log.Debug($"[MarriageGachaWindow] earGene: {earGene?.id}");
			item = itemPrefab.Instantiate<ShopItem>();
			item.SetData(earGene);
			item.SetPriceShow(false);
			item.ShowUnlockShadow(false);
			marriageEggoGeneContainer.AddChild(item);
			
			
			Gene eyeGene = null;
			// Eye index 4 is matched on index alone, ignoring eyeColor; every other eye index must
			// also match colorIndex to eyeColor.
			if (parts.eye == 4)
			{
				eyeGene = GameData.Instance.FilterGene(g => g.part == "eye" && g.geneIndex == parts.eye).FirstOrDefault();
			}
			else
			{
				eyeGene = GameData.Instance.FilterGene(g => g.part == "eye" && g.geneIndex == parts.eye && g.colorIndex == parts.eyeColor).FirstOrDefault();
			}
			Log.Debug($"[MarriageGachaWindow] eyeGene: {eyeGene?.id}");
			item = itemPrefab.Instantiate<ShopItem>();
			item.SetData(eyeGene);
			item.SetPriceShow(false);
			item.ShowUnlockShadow(false);
			marriageEggoGeneContainer.AddChild(item);
			
			
			Gene cheekGene = null;
			// Same pattern as the eye: cheek index 3 ignores cheekColor, and any other index must
			// also match colorIndex.
			if (parts.cheek == 3)
			{
				cheekGene = GameData.Instance.FilterGene(g => g.part == "cheek" && g.geneIndex == parts.cheek).FirstOrDefault();
			}
			else
			{
				cheekGene = GameData.Instance.FilterGene(g => g.part == "cheek" && g.geneIndex == parts.cheek && g.colorIndex == parts.cheekColor).FirstOrDefault();
			}
			Log.Debug($"[MarriageGachaWindow] cheekGene: {cheekGene?.id}");
			item = itemPrefab.Instantiate<ShopItem>();
			item.SetData(cheekGene);
			item.SetPriceShow(false);
			item.ShowUnlockShadow(false);
			marriageEggoGeneContainer.AddChild(item);
			
			
			// Mouth and face trait genes are matched on their index only.
			var mouthGene = GameData.Instance.FilterGene(g => g.part == "mouth" && g.geneIndex == parts.mouth).FirstOrDefault();
			Log.Debug($"[MarriageGachaWindow] mouthGene: {mouthGene?.id}");
			item = itemPrefab.Instantiate<ShopItem>();
			item.SetData(mouthGene);
			item.SetPriceShow(false);
			item.ShowUnlockShadow(false);
			marriageEggoGeneContainer.AddChild(item);
			
			
			var faceTraitGene = GameData.Instance.FilterGene(g => g.part == "face_trait" && g.geneIndex == parts.faceTrait).FirstOrDefault();
			Log.Debug($"[MarriageGachaWindow] faceTraitGene: {faceTraitGene?.id}");
			item = itemPrefab.Instantiate<ShopItem>();
			item.SetData(faceTraitGene);
			item.SetPriceShow(false);
			item.ShowUnlockShadow(false);
			marriageEggoGeneContainer.AddChild(item);
		}

		private void OpenAnimation()
		{
			ButtonShowAnimation();
			PanelShowAnimation();
		}

		/// <summary>
		/// Bounces the button group from y -50 to 0 over half a second and refreshes the price
		/// labels. It runs on open and again after confirm, when the draw buttons appear.
		/// </summary>
		private void ButtonShowAnimation()
		{
			var tween = CreateTween();
			tween.TweenProperty(buttonsGroup, "position:y", 0f, 0.5f).From(-50f).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Bounce);
			
			RefreshGachaPrice();
		}

		/// <summary>
		/// Updates both price labels, found by fixed node paths, and colors each red when money is
		/// below it. With 2000 money and no free draw, the single price 500 shows white and the six
		/// price 3000 shows red.
		/// </summary>
		private void RefreshGachaPrice()
		{
			var currentMoney = SaveSystem.Instance.Money;
			Log.Debug($"[MarriageGachaWindow] RefreshGachaPrice currentMoney:{currentMoney} FirstTimeFreeGacha1Used:{SaveSystem.Instance.CurProfile.FirstTimeFreeGacha1Used} FirstTimeFreeGacha6Used:{SaveSystem.Instance.CurProfile.FirstTimeFreeGacha6Used}");

			var currentDrawPrice = drawPrice;
			// The single draw is free only while the current quest is lobby_confirm_eggo_quest and
			// FirstTimeFreeGacha1Used is still false; OnDraw1Clicked repeats the same test.
			if (GuideSystem.Instance.currentQuest != null && GuideSystem.Instance.currentQuest.id == "lobby_confirm_eggo_quest"
			                                              && !SaveSystem.Instance.CurProfile.FirstTimeFreeGacha1Used)
			{
				currentDrawPrice = 0;
			}
			
			var button1PriceLabel = GetNode<Label>("ButtonsMask/Buttons/DrawOnce/HBoxContainer/Label2");
			button1PriceLabel.Modulate = currentMoney < currentDrawPrice ? Colors.Red : Colors.White;
			button1PriceLabel.Text = currentDrawPrice.ToString(CultureInfo.InvariantCulture);
			
			// Six draws cost six single prices, 3000 at the default 500. The free test uses its
			// own FirstTimeFreeGacha6Used flag, so each button has its own free draw.
			var button6Price = drawPrice * 6;
			if (GuideSystem.Instance.currentQuest != null && GuideSystem.Instance.currentQuest.id == "lobby_confirm_eggo_quest" && 
			    !SaveSystem.Instance.CurProfile.FirstTimeFreeGacha6Used)
			{
				button6Price = 0;
			}
			var button6PriceLabel = GetNode<Label>("ButtonsMask/Buttons/DrawSix/HBoxContainer/Label2");
			button6PriceLabel.Modulate = currentMoney < button6Price ? Colors.Red : Colors.White;
			button6PriceLabel.Text = button6Price.ToString(CultureInfo.InvariantCulture);
			
		}

		/// <summary>
		/// Slides the panel group from x 938 to 849 with a bounce; draws call it again to replay
		/// the slide.
		/// </summary>
		private void PanelShowAnimation()
		{
			var tween = CreateTween();
			tween.TweenProperty(panelGroup, "position:x", 849f, 0.5f).From(938f).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Bounce);
		}

		/// <summary>
		/// Returns early when the button is already visible, so only the first draw animates it.
		/// Callers set Visible to true right after this call.
		/// </summary>
		private void HatchButtonShowAnimation()
		{
			if (hatchButton.Visible)
			{
				return;
			}
			
			var tween = CreateTween();
			tween.TweenProperty(hatchButton, "position:y", 761f, 0.5f).From(705f).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Sine);
			
		}

		/// <summary>
		/// Returns the window to the pre-confirm state: gene panel, exit and confirm showing, draw
		/// panel and draw and hatch buttons hidden, close button visible.
		/// </summary>
		private void ResetUI()
		{
			confirmed = false;
			
			drawResultPanel.Visible = false;
			
			eggoGenePanel.Visible = true;
			exitButton.Visible = true;
			confirmButton.Visible = true;
			draw1Button.Visible = false;
			draw6Button.Visible = false;
			hatchButton.Visible = false;
			
			// The animation name idel is passed as it stands and must exist on the Spine.
			SpineExt.SetAnimation(marriageEggo, "idel", true, 0);
			
			ShowCloseButton(true);
		}

		/// <summary>
		/// Collects the gene of each active skin part that the game data knows, and files rarity 3,
		/// 4 and 5 genes into limited lists and not-owned lists by checking gacha.owned. Other
		/// rarities are skipped, and it must run after owned is filled in _Ready.
		/// </summary>
		private void SetupGachaLimitedGene()
		{
			gacha.limitedRare3 = new List<int>();
			gacha.limitedRare4 = new List<int>();
			gacha.limitedRare4NotOwned = new List<int>();
			gacha.limitedRare5 = new List<int>();
			gacha.limitedRare5NotOwned = new List<int>();
			
			var geneList = new List<Gene>();
			var activeParts = openArg.skin.GetPartsActive();
			if (activeParts.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, out var skinColorGeneId) && GameData.Instance.TryFindGene(skinColorGeneId, out var skinColorGene))
			{
				geneList.Add(skinColorGene);
			}
			if (activeParts.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Ear, out var earGeneId) && GameData.Instance.TryFindGene(earGeneId, out var earGene))
			{
				geneList.Add(earGene);
			}
			if (activeParts.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Cheek, out var cheekGeneId) && GameData.Instance.TryFindGene(cheekGeneId, out var cheekGene))
			{
				geneList.Add(cheekGene);
			}
			if (activeParts.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Mouth, out var mouthGeneId) && GameData.Instance.TryFindGene(mouthGeneId, out var mouthGene))
			{
				geneList.Add(mouthGene);
			}
			if (activeParts.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.FaceTrait, out var faceTraitGeneId) && GameData.Instance.TryFindGene(faceTraitGeneId, out var faceTraitGene))
			{
				geneList.Add(faceTraitGene);
			}
			if (activeParts.TryGetValue(PlayerAdultSkin.PlayerAdultSkinPart.Eye, out var eyeGeneId) && GameData.Instance.TryFindGene(eyeGeneId, out var eyeGene))
			{
				geneList.Add(eyeGene);
			}
			
			foreach (var gene in geneList)
			{
				if (gene.rare == 3)
				{
					gacha.limitedRare3.Add(gene.id);
					if (!gacha.owned.Contains(gene.id))
					{
						gacha.limitedRare3NotOwned.Add(gene.id);
					}
				}
				else if (gene.rare == 4)
				{
					gacha.limitedRare4.Add(gene.id);
					if (!gacha.owned.Contains(gene.id))
					{
						gacha.limitedRare4NotOwned.Add(gene.id);
					}
				}
				else if (gene.rare == 5)
				{
					gacha.limitedRare5.Add(gene.id);
					if (!gacha.owned.Contains(gene.id))
					{
						gacha.limitedRare5NotOwned.Add(gene.id);
					}
				}
			}
		}

		[Signal]
		public delegate void MarriageHatchEventHandler();

		/// <summary>
		/// Order matters: the owned set and rarity pools are built before SetupGachaLimitedGene
		/// reads owned, and the prices are refreshed before the money label and signal hookup.
		/// </summary>
		public override void _Ready()
		{
			base._Ready();

			Log.Debug($"[MarriageGachaWindow] ready gene: {openArg.gene}");
			Log.Debug($"[MarriageGachaWindow] ready skin: {openArg.skin}");
			
			// The owned set is rebuilt from the profile's unlocked genes every time the window
			// becomes ready, so draws compare against the current save rather than a previous
			// session.
			gacha.owned.Clear();
			foreach (var id in SaveSystem.Instance.CurProfile.GeneUnlocked.Keys)
			{
				gacha.owned.Add(id);
			}
			// Each rarity pool holds only the ids of genes flagged styleRepresent.
			gacha.rare3GenePool = GameData.Instance.FilterGene(g => g.rare == 3 && g.styleRepresent).Select(g => g.id).ToList();
			gacha.rare4GenePool = GameData.Instance.FilterGene(g => g.rare == 4 && g.styleRepresent).Select(g => g.id).ToList();
			gacha.rare5GenePool = GameData.Instance.FilterGene(g => g.rare == 5 && g.styleRepresent).Select(g => g.id).ToList();

			SetupGachaLimitedGene();
			RefreshGachaPrice();
			
			moneyLabel.Text = SaveSystem.Instance.Money.ToString();
			// This subscription is removed in _ExitTree so the global signal no longer calls a
			// freed window.
			GlobalSignals.Instance.MoneyChanged += OnMoneyChanged;
			
			SpineExt.SetAnimation(labSpine, "animation", true, 0);
			
			// Endless back-and-forth arrow tweens, one second per leg: the main arrow between x
			// -27 and -5, and the hatch arrow between -30 and 5.
			var tween = CreateTween();
			tween.TweenProperty(guideArrow, "position:x", -27f, 1f);
			tween.TweenProperty(guideArrow, "position:x", -5f, 1f);
			tween.SetLoops();
			
			var tween2 = CreateTween();
			tween2.TweenProperty(hatchGuideArrow, "position:x", -30f, 1f);
			tween2.TweenProperty(hatchGuideArrow, "position:x", 5f, 1f);
			tween2.SetLoops();
		}

		public override void _ExitTree()
		{
			base._ExitTree();
			
			GlobalSignals.Instance.MoneyChanged -= OnMoneyChanged;
		}

		/// <summary>
		/// Counts the label from the old to the new amount over half a second, then recolors the
		/// prices for the new balance.
		/// </summary>
		private void OnMoneyChanged(long oldMoney, long newMoney)
		{
			var tween = CreateTween();
			tween.TweenMethod(Callable.From<int>(v => {
				moneyLabel.Text = v.ToString();
			}), oldMoney, newMoney, 0.5f);
			
			RefreshGachaPrice();
		}
		
		/// <summary>
		/// Base single-draw price; the six-draw price is derived from it.
		/// </summary>
		private int drawPrice = 500;
		private MarriageGacha gacha = new MarriageGacha();
		private bool confirmed = false;

		/// <summary>
		/// Moves from confirming the eggo to drawing: hides confirm and exit, shows both draw
		/// buttons, replays the button bounce, advances the guide arrow, then emits the global
		/// confirm signal.
		/// </summary>
		public void OnConfirmClicked()
		{
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
				
			confirmed = true;
			confirmButton.Visible = false;
			exitButton.Visible = false;
			draw1Button.Visible = true;
			draw6Button.Visible = true;
			
			ButtonShowAnimation();
			
			SetupDrawGuideArrow();
			
			
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.MarriageGachaEggoConfirm);
		}

		private void ShowCloseButton(bool visible)
		{
			var closeBtn = GetNode<TextureButton>("Lab/CloseButton");
			closeBtn.Visible = visible;
		}

		/// <summary>
		/// Charges, saves and then draws one gene. With too little money it returns silently,
		/// before any state or save change.
		/// </summary>
		public void OnDraw1Clicked()
		{
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			
			var currentDrawPrice = drawPrice;
			if (GuideSystem.Instance.currentQuest != null && GuideSystem.Instance.currentQuest.id == "lobby_confirm_eggo_quest"
			                                              && !SaveSystem.Instance.CurProfile.FirstTimeFreeGacha1Used)
			{
				currentDrawPrice = 0;
			}
			
			Log.Debug($"[MarriageGachaWindow] OnDraw1Clicked currentDrawPrice:{currentDrawPrice} money:{SaveSystem.Instance.Money} FirstTimeFreeGacha1Used:{SaveSystem.Instance.CurProfile.FirstTimeFreeGacha1Used}");
			
			
			if (SaveSystem.Instance.Money < currentDrawPrice)
			{
				return;
			}
			
			// The flag is set even when the draw was paid, so any later single draw is charged in
			// full.
			SaveSystem.Instance.CurProfile.FirstTimeFreeGacha1Used = true;
			
			ShowCloseButton(false);
			
			// Money is deducted and saved before the draw runs, and the result list is cleared so
			// only this draw's cards show.
			SaveSystem.Instance.Money -= currentDrawPrice;
			SaveSystem.Instance.SaveCurSave();

			resultContainer.RemoveAllChildren();
			
			for (int i = 0; i < 1; i++)
			{
				var result = gacha.SingleDraw();
				var item = itemPrefab.Instantiate<ShopItem>();
				item.SetGachaResult(result);
				item.SetPriceShow(false);
				item.ShowUnlockShadow(false);
				item.SetCount(result.itemCount);
				resultContainer.AddChild(item);
			}
			AchievementSystem.Instance.StatGachaGene(1);

			PanelShowAnimation();

			drawResultPanel.Visible = true;
			eggoGenePanel.Visible = false;
			
			HatchButtonShowAnimation();
			hatchButton.Visible = true;
			
			SetupHatchGuideArrow();
			
			RefreshGachaPrice();
		}
		
		/// <summary>
		/// Same flow as the single draw with six results. Each card also gets a glow effect for its
		/// rarity, placed at the origin of the card's Effect node.
		/// </summary>
		public void OnDraw6Clicked()
		{
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			
			var currentDrawPrice = drawPrice * 6;
			if (GuideSystem.Instance.currentQuest != null && GuideSystem.Instance.currentQuest.id == "lobby_confirm_eggo_quest" && 
			    !SaveSystem.Instance.CurProfile.FirstTimeFreeGacha6Used)
			{
				currentDrawPrice = 0;
			}

			if (SaveSystem.Instance.Money < currentDrawPrice)
			{
				return;
			}
			
			SaveSystem.Instance.CurProfile.FirstTimeFreeGacha6Used = true;
			
			ShowCloseButton(false);

			SaveSystem.Instance.Money -= currentDrawPrice;
			SaveSystem.Instance.SaveCurSave();

			resultContainer.RemoveAllChildren();
			
			for (int i = 0; i < 6; i++)
			{
				var result = gacha.SingleDraw();
				var item = itemPrefab.Instantiate<ShopItem>();
				item.SetGachaResult(result);
				item.SetPriceShow(false);
				item.ShowUnlockShadow(false);
				item.SetCount(result.itemCount);

				// The switch covers only rarities 3, 4 and 5; any other rarity makes the switch
				// expression throw.
				AnimatedEffect effect = result.rare switch
				{
					3 => effectGlow1Prefab.Instantiate<AnimatedEffect>(),
					4 => effectGlow2Prefab.Instantiate<AnimatedEffect>(),
					5 => effectGlow3Prefab.Instantiate<AnimatedEffect>(),
				};
				var effectParent = item.GetNode<Node2D>("Effect");
				effectParent.AddChild(effect);
				
				effect.Position = Vector2.Zero;
				
				resultContainer.AddChild(item);
			}
			AchievementSystem.Instance.StatGachaGene(6);
			
			PanelShowAnimation();

			drawResultPanel.Visible = true;
			eggoGenePanel.Visible = false;
			
			HatchButtonShowAnimation();
			hatchButton.Visible = true;
			
			SetupHatchGuideArrow();
			
			RefreshGachaPrice();
		}

		/// <summary>
		/// Closes the window by its HUD name, then emits the local MarriageHatch signal and the
		/// global hatched signal, in that order.
		/// </summary>
		public void OnHatchClicked()
		{
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			
			HUD.Instance.Close("marriage_gacha_window");
			
			EmitSignalMarriageHatch();
			
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.MarriageGachaEggoHatched);
		}

		/// <summary>
		/// Closes the window without drawing; any money already spent on draws stays spent.
		/// </summary>
		public void OnQuitClicked()
		{
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
			
			HUD.Instance.Close("marriage_gacha_window");
		}

		/// <summary>
		/// Opens the family window and calls its gene view right away; the cast result is used
		/// without a check.
		/// </summary>
		public void OnGeneCollectionOpen()
		{
			var window = HUD.Instance.Open("family_window") as FamilyWindow;
			window.OnGeneClicked();
		}
	}
}

/*
 * Shows up to four attribute conditions: _Ready collects the condition icons once, then
 * ShowAttributes hides each slot whose checked value is zero and fills in the rest.
 */
using System.Collections.Generic;
using Godot;

namespace SELVILOR.UI
{
	public partial class AttributeCheckInfo : VBoxContainer
	{
		private List<TextureRect> _attributeTextures;

		public override void _Ready()
		{
			_attributeTextures = new List<TextureRect>();
			foreach (var node in FindChildren("AttributeCondition*"))
			{
				if (node is TextureRect texture)
				{
					_attributeTextures.Add(texture);
				}
			}
		}

		public int ShowAttributes(int[] attributeValues, bool isPlayer = false, int[] requiredAttributeValues = null)
		{
			int shownCount = 0;
			// Needs at least four collected icons and four values per array, and
			// requiredAttributeValues must be non-null when isPlayer is true.
			for (int i = 0; i < 4; i++)
			{
				var texture = _attributeTextures[i];
				int checkedValue = isPlayer ? requiredAttributeValues[i] : attributeValues[i];
				if (checkedValue == 0)
				{
					texture.Visible = false;
					continue;
				}

				shownCount++;
				texture.Visible = true;
				texture.GetNode<Label>("Label").Text = isPlayer ? "=" : "≥";
				var valueLabel = texture.GetNode<Label>("Label2");
				valueLabel.Text = attributeValues[i].ToString();
				if (isPlayer)
				{
					// Green when the value meets the requirement, e.g. required 3 and value 5; red
					// for required 6 and value 5.
					var color = requiredAttributeValues[i] <= attributeValues[i] ? new Color(0f, 1f, 0f, 1f) : new Color(1f, 0f, 0f, 1f);
					valueLabel.AddThemeColorOverride("font_color", color);
				}
			}
			return shownCount;
		}
	}
}

/*
 * Moves the player's gene between one string and a parts form that can be edited as text, then
 * applies the result. _Ready shows the saved gene; Split fills partsInput from geneInput; Assemble
 * parses partsInput as JSON and rebuilds the gene string from it.
 */
using Godot;
using Newtonsoft.Json;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class GeneEditor : WindowBase
{
    [Export] public TextEdit geneInput;
    [Export] public TextEdit partsInput;

    public override void _Ready()
    {
        base._Ready();
        geneInput.Text = SaveSystem.Instance.CurSave.Gene;
    }

    public void Split()
    {
        PlayerAdultSkin.GeneParts parts = GeneUtils.SplitGeneParts(geneInput.Text);
        partsInput.Text = parts.ToString();
    }

    public void Assemble()
    {
        PlayerAdultSkin.GeneParts parts = JsonConvert.DeserializeObject<PlayerAdultSkin.GeneParts>(partsInput.Text);
        geneInput.Text = SELVILOR.Misc.GeneUtils.PartsToGeneString(parts);

        PlayerAdultSkin adultSkin = new PlayerAdultSkin();
        adultSkin.SetGene(geneInput.Text);
        // The new skin is stored on the player first, then that same skin is applied.
        Player.Instance.AdultSkin = adultSkin;
        Player.Instance.SetNewSkin(Player.Instance.AdultSkin);
    }
}

/*
 * A texture button for one colour choice. Pressing it emits ColorClicked with its picPostfix, and
 * SetData loads a locked or unlocked swatch texture whose file name ends in that postfix.
 * SetUnlocked reuses the stored gene and postfix, so SetData must run before it.
 */
using Godot;
using System;

namespace SELVILOR.UI;

public partial class SubPanelColorItem : TextureButton
{
    [Export] public TextureRect icon;
    
    [Signal]
    public delegate void ColorClickedEventHandler(String color);
    
    public String picPostfix;
    Core.Gene gene;
    
    public override void _Ready()
    {
        base._Ready();
        Pressed += OnPressed;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Removes the handler added in _Ready.
        Pressed -= OnPressed;
    }

    void OnPressed()
    {
        EmitSignalColorClicked(picPostfix);
    }

    public void SetData(Core.Gene gene, String picPostfix, bool unlocked)
    {
        this.gene = gene;
        this.picPostfix = picPostfix;
        if (unlocked)
        {
            icon.Texture =
                GD.Load<Texture2D>(
                    $"res://textures/ui/family/gene/color/pfjiesuo_{picPostfix}.png");
        }
        else
        {
            icon.Texture =
                GD.Load<Texture2D>(
                    $"res://textures/ui/family/gene/locked_color/pfweijiesuo_{picPostfix}.png");
        }
    }

    public void SetUnlocked(bool unlocked)
    {
        SetData(gene, picPostfix, unlocked);
    }
}

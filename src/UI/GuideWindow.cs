/*
 * Shows one numbered guide page: OnOpen picks the index, and _Ready loads that page's image and
 * translated title and plays a paper sound.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI
{
    public partial class GuideWindow : WindowBase
    {
        [Export]
        public TextureRect guideImage;
        
        [Export]
        public Label guideTitle;

        private int guideIndex = 0;
        
        public override void OnOpen(object args)
        {
            // Arguments that are not an int leave the index unchanged, so it stays 0 unless one is
            // set.
            if(args is int newGuideIndex)
            {
                guideIndex = newGuideIndex;
            }
        }

        public override void _Ready()
        {
            base._Ready();

            // Index 2 loads guide2.png and title key GuideWindow_Title_2. The index must be set
            // before this runs.
            guideImage.Texture = GD.Load<Texture2D>($"res://textures/ui/guide/guide{guideIndex}.png");
            guideTitle.Text = Tr($"GuideWindow_Title_{guideIndex}");
            SoundSystem.Instance.PlaySound("ui/UI_Guide_PaperShow.wav", 6f, false, 0f);
        }

        public override void _Process(double delta)
        {
        }

        private void OnCloseClick()
        {
            QueueFree();
        }
    }
}

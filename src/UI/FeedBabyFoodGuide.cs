/*
 * Control with an exported label; _Ready only calls the base implementation.
 */
using Godot;

namespace SELVILOR.UI
{
    public partial class FeedBabyFoodGuide : Control
    {
        [Export]
        private Label _textLabel;
        
        public override void _Ready()
        {
            base._Ready();
        }
    }
}

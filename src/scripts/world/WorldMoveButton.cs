/*
 * The button drops to 75% opacity while it is held and returns to full opacity on release.
 */
using Godot;

namespace IslandOfCalrator.World
{
    public partial class WorldMoveButton : TouchScreenButton
    {
        public override void _Ready()
        {
            base._Ready();

            Pressed += OnButtonPressed;
            Released += OnButtonReleased;
        }
        public void OnButtonPressed()
        {
            Modulate = new(1f, 1f, 1f, .75f);
        }

        public void OnButtonReleased()
        {
            Modulate = new(1f, 1f, 1f, 1f);
        }
    }
}

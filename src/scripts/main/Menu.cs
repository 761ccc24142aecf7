#nullable disable
using Godot;
using IslandOfCalrator.World;

namespace IslandOfCalrator.Main;

	public partial class Menu : Control
	{
		//-- Export ------------------------------------------------------------------

		[Export] public AnimationPlayer MenuAnimation;
		[Export] public Resource MenuAnimationResource;

		//-- Public methods ----------------------------------------------------------

		// Cierra el menú y da vida al mundo

		public void EnterWorld()
		{
			// The same animation is played backwards in PauseWorld, so both methods must use this
			// resource name.
			MenuAnimation.Play(MenuAnimationResource.ResourceName);

			GetTree().Paused = false;
			// Does nothing when no world instance exists.
			World.World.Instance?.EnterWorld();
		}

		// Pone el juego en pausa y abre el menú

		public void PauseWorld()
		{
			GetTree().Paused = true;
			MenuAnimation.PlayBackwards(MenuAnimationResource.ResourceName);
		}
	}

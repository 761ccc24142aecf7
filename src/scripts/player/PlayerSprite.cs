using Godot;

namespace IslandOfCalrator.Player;

public partial class PlayerSprite : AnimatedSprite2D
{
	/// <summary>
	/// The sprite of the player in the current map.
	/// </summary>
	public static PlayerSprite Instance { get; private set; }

	public override void _EnterTree()
	{
		base._EnterTree();
		Instance = this;
		EnsureAnimation();
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		// The next map's sprite may already have entered the tree
		if (Instance == this)
		{
			Instance = null;
		}
	}

	/// <summary>
	/// Plays the animation of the player's skin, walking or standing.
	/// </summary>
	public void EnsureAnimation()
	{
		bool walking = GetParent<CharacterBody2D>().Velocity != Vector2.Zero;
		Play(Save.Instance.PlayerSkin + (walking ? "_walk" : "_idle"));
	}
}

using Godot;

namespace IslandOfCalrator.Player;

public partial class Player : CharacterBody2D
{
	[Export] public CanvasItem Shadow;
	[Export] public PlayerCamera Camera;
	[Export] public PlayerSprite Sprite;
	/// <summary>
	/// Walking speed in pixels/second.
	/// </summary>
	[Export] public float Speed = 200;
	/// <summary>
	/// The position last written to the save (none yet in a new map).
	/// </summary>
	private Vector2? SavedPosition;

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		Velocity = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down") * Speed;
		MoveAndSlide();
		Sprite.EnsureAnimation();

		// Save the position only when the player has moved, or has come into a new map
		if (Position != SavedPosition)
		{
			Save.Instance.PlayerPosX = Position.X;
			Save.Instance.PlayerPosY = Position.Y;
			SavedPosition = Position;
		}
	}
}

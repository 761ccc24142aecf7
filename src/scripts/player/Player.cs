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

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		Vector2 previousPosition = Position;
		Velocity = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down") * Speed;
		MoveAndSlide();
		Sprite.EnsureAnimation();

		// Save the position only when the player has moved
		if (Position != previousPosition)
		{
			Save.Instance.PlayerPosX = Position.X;
			Save.Instance.PlayerPosY = Position.Y;
		}
	}
}

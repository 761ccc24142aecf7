using Godot;

namespace IslandOfCalrator.Player;

public partial class PlayerCamera : Camera2D
{
	/// <summary>
	/// Zoom while walking in the world.
	/// </summary>
	[Export] public Vector2 ZoomInLevel = new(2, 2);
	/// <summary>
	/// Zoom behind the main menu.
	/// </summary>
	[Export] public Vector2 ZoomOutLevel = new(1, 1);
	[Export] public float ZoomDuration = 0.5f;

	public void ZoomInForce() => Zoom = ZoomInLevel;

	public void ZoomOutForce() => Zoom = ZoomOutLevel;

	public void ZoomInAnimation() => ZoomAnimation(ZoomInLevel);

	public void ZoomOutAnimation() => ZoomAnimation(ZoomOutLevel);

	/// <summary>
	/// The camera processes always, so the zoom out goes on while the menu pauses the tree.
	/// </summary>
	private void ZoomAnimation(Vector2 zoom)
	{
		Tween tween = CreateTween();
		tween.TweenProperty(this, "zoom", zoom, ZoomDuration).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
	}
}

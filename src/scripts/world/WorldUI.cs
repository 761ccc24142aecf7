/*
 * Fades a black overlay in or out and rescales the pause and move buttons whenever the viewport
 * size changes. The buttons' editor scales are captured in _Ready, so each resize multiplies those
 * originals rather than compounding earlier results.
 */
using Godot;
using Godot.Collections;

namespace IslandOfCalrator.World
{
	[GlobalClass]
	public partial class WorldUI : Control
	{
		[Export] public Control PauseButton;
		private Vector2 PauseButtonScale;

		[Export] public Control MoveButton;
		private Vector2 MoveButtonScale;

		[Export] public ColorRect BlackScreen;

		public override void _Ready()
		{
			base._Ready();
			PauseButtonScale = PauseButton.Scale;
			MoveButtonScale = MoveButton.Scale;
			GetViewport().SizeChanged += ScaleNodes;
		}

		public Tween ShowBlackScreenSmooth()
		{
			// Reset to transparent so the fade always starts from invisible, even if the rect was
			// left opaque.
			BlackScreen.Modulate = new Color(0,0,0,0);
			BlackScreen.Show();

			var tween = CreateTween();

			tween.TweenProperty(BlackScreen, "modulate", new Color(0,0,0,1), .125f)
			.SetTrans(Tween.TransitionType.Sine)
			.SetEase(Tween.EaseType.In);
			return tween;
		}

		public Tween HideBlackScreenSmooth()
		{
			var tween = CreateTween();
			tween.TweenProperty(BlackScreen, "modulate", new Color(0,0,0,0), .125f)
			.SetTrans(Tween.TransitionType.Sine)
			.SetEase(Tween.EaseType.In);
			// Hide only after the fade has reached zero alpha, so the fade-out stays visible.
			tween.Finished += () => BlackScreen.Hide();

			return tween;
		}

		public void ScaleNodes()
		{
			var screenSize = GetViewport().GetVisibleRect().Size;
			var screenAspectRatio = screenSize.X / screenSize.Y;
			// Wider than the default ratio shrinks buttons: default 1.778 and window 2.0 give
			// 1/(2.0/1.778) ≈ 0.889.
			var scale = 1/(screenAspectRatio/Globals.Instance.ProjectDefaultAspectRatio);
			var newScale = new Vector2(scale, scale);

			PauseButton.Scale = PauseButtonScale*newScale;
			MoveButton.Scale = MoveButtonScale*newScale;
		}
	}
}

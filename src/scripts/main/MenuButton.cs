/*
 * Animates a menu button on press and release. It steps the atlas region through frames 300 pixels
 * apart, shrinks the label and grows the margin, then restores the label scale and margin saved in
 * _Ready.
 */
#nullable disable
using Godot;

namespace IslandOfCalrator.Main;

	public partial class MenuButton : TextureButton
	{
		//-- Variables---------------------------------------------------------------

		public Label ButtonLabel;
		public Vector2 ButtonLabelScale;

		public Rect2 DefaultMargin;

		//-- Ready -------------------------------------------------------------------

		public override void _Ready()
		{
			base._Ready();

			ButtonLabel = GetNode<Label>("Label");
			ButtonLabelScale = ButtonLabel.Scale;

			// The texture is duplicated so the tweens change this button's own copy rather than a
			// resource other buttons may share; the cast below requires an AtlasTexture.
			TextureNormal = (Texture2D) TextureNormal.Duplicate();
			DefaultMargin = ((AtlasTexture) TextureNormal).Margin;

			ButtonDown += OnButtonDown;
			ButtonUp += OnButtonUp;
		}

		//-- Public methods ----------------------------------------------------------

		// Evento de pulsación del botón

		public void OnButtonDown()
		{
			var texture = (AtlasTexture) TextureNormal;
			var tween = CreateTween();

			// The interpolator snaps progress to thirds, so region x jumps 0, 300, 600, 900
			// instead of sliding.
			tween.TweenProperty(texture, "region:position", new Vector2(3, 0) * 300, 0.02f)
				.From(new Vector2(0, 0))
				.SetCustomInterpolator(Callable.From<float, float>(val => ButtonInterpolation(3, val)))
				.SetEase(Tween.EaseType.Out);

			// As a relative tween, this subtracts 0.1 from the current label scale.
			tween.Parallel().TweenProperty(ButtonLabel, "scale", new Vector2(-0.1f, -0.1f), 0.02f).AsRelative()
				.SetTrans(Tween.TransitionType.Quad)
				.SetEase(Tween.EaseType.Out);

			tween.Parallel().TweenProperty(texture, "margin", new Rect2(2, 2, 5, 5), 0.02f).AsRelative()
				.SetTrans(Tween.TransitionType.Quad)
				.SetEase(Tween.EaseType.Out);
		}

		// Evento de soltar el botón

		public void OnButtonUp()
		{
			var texture = (AtlasTexture) TextureNormal;
			var tween = CreateTween();

			tween.TweenProperty(texture, "region:position", new Vector2(7, 0) * 300, 0.04f)
				.From(new Vector2(4, 0) * 300)
				.SetCustomInterpolator(Callable.From<float, float>(val => ButtonInterpolation(3, val)))
				.SetEase(Tween.EaseType.In);

			tween.Parallel().TweenProperty(ButtonLabel, "scale", ButtonLabelScale, 0.04f)
				.SetTrans(Tween.TransitionType.Quad)
				.SetEase(Tween.EaseType.In);

			tween.Parallel().TweenProperty(texture, "margin", DefaultMargin, 0.04f)
				.SetTrans(Tween.TransitionType.Quad)
				.SetEase(Tween.EaseType.In);

			// This step is sequential, not parallel, so it snaps the region back to 0 only after
			// the release animation ends.
			tween.TweenProperty(texture, "region:position", new Vector2(0, 0), 0);
		}

		// Función de interpolación para el botón
		
		public float ButtonInterpolation(int total, float value)
		{
			// Example: total 3, value 0.4 gives Round(1.2) = 1, so the result is 1/3.
			return Mathf.Round(value * total) / total;
		}
	}

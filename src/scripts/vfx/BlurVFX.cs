/*
 * Drives a blur shader on a ColorRect: pixel_size tracks the viewport size and Strength feeds the
 * shader's strength. Each instance registers itself in the world or UI static slot depending on
 * isUI, and clears that slot when it leaves the tree. When the UI blur becomes visible it hides
 * the world blur, and shows it again once hidden.
 */
using Godot;
using Godot.Collections;
using System;

namespace IslandOfCalrator.VFX
{
	[GlobalClass]
	public partial class BlurVFX : Control
	{
		[Export] bool isUI = false;

		public ColorRect Blur => GetNode<ColorRect>("%BlurRect");
		public ShaderMaterial BlurShaderMaterial => (ShaderMaterial)Blur.GetMaterial();

		public static BlurVFX WorldInstance {get; set;}
		public static BlurVFX UIInstance {get; set;}

		public override void _Ready()
		{
			base._Ready();
			if(isUI)
				UIInstance = this;
			else
				WorldInstance = this;

			// Run once now so the shader is correct before any resize happens.
			OnViewportSizeChanged();
			GetViewport().SizeChanged += OnViewportSizeChanged;
			VisibilityChanged += OnVisibilityChanged;
		}

		public void OnViewportSizeChanged()
		{
			// One texel in UV units, e.g. a 1920x1080 viewport gives about (0.00052, 0.00093).
			var size = new Vector2(1,1) / GetViewportRect().Size;
			BlurShaderMaterial.SetShaderParameter("pixel_size", size);
		}

		public void OnVisibilityChanged()
		{
			if(!isUI)
				return;
			
			if(!IsVisibleInTree())
			{
				WorldInstance.Show();
			}
			else
			{
				WorldInstance.Hide();
			}
		}

		private float _Strength = 0;
		[Export(PropertyHint.Range, "0, 10")]
		public float Strength
		{
			get => _Strength;
			set
			{
				_Strength = value;
				// The setter writes straight to the shader, so editor or tween changes show at
				// once.
				BlurShaderMaterial.SetShaderParameter("strength", value);
			}
		}

		public override void _ExitTree()
		{
			base._ExitTree();
			if(isUI)
				UIInstance = null;
			else
				WorldInstance = null;
		}
	}
}

/*
 * Keeps a skin carousel in sync with the saved player skin. On ready it jumps to the index of the
 * saved skin, and each frame it fades every visible skin by its distance from x = -80. After
 * carousel animations it writes the skin at the current index back to the save.
 */
using Godot;

namespace IslandOfCalrator.Stage;

public partial class StageCustomize : Control
{
	[Export]
	public Node Carousel;
	private bool InitCarousel;

	// ==============
	// * Godot - BEs
	// ==============
	public override void _Ready()
	{
		int startingCarouselIndex = Save.Instance.PlayerSkin switch
		{
			"udin_gagrak" => 1,
			_ => 0
		};
		Carousel.Get("go_to_index").AsCallable().Call(startingCarouselIndex);
	}

	public override void _Process(double _delta)
    {
        foreach (Control skin in Carousel.GetChildren(false))
        {
            if (!skin.Visible)
				continue;
            float diff = Mathf.Abs(-80 - skin.Position.X);
            // Alpha falls linearly from 1 at x = -80 to 0 at 300 px away, so a skin at x = 70 has
            // diff 150 and alpha 0.5.
            skin.SelfModulate = new Color(1f, 1f, 1f, Mathf.Max(0, (300f - diff) / 300f));
        }
    }

	public void CarouselAnimationEndCallback()
	{
		if (!InitCarousel)
		{
			InitCarousel = true;
			return;
		}

		int index = Carousel.Get("get_current_carousel_index").AsCallable().Call().AsInt32();
		Save.Instance.PlayerSkin = index switch
		{
			1 => "udin_gagrak",
			_ => "udin"
		};
	}
}

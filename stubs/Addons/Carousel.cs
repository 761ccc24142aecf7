// Stand-in for the carousel addon: a Control whose children are the items, the current one placed at x = -80
// and the others beside it; a drag moves one item on, and "animation_ended" is sent when a move ends.
using Godot;
using System;

namespace Addons;

public partial class Carousel : Control
{
	[Export] public float Spacing = 300;
	[Export] public float Duration = 0.3f;
	int _index;
	Vector2 _pressedAt;

	public int GetCurrentCarouselIndex() => _index;

	public void GoToIndex(int index)
	{
		_index = Math.Clamp(index, 0, GetChildCount() - 1);
		var tween = CreateTween();
		for (int i = 0; i < GetChildCount(); i++)
			tween.Parallel().TweenProperty(GetChild(i), "position", new Vector2(-80 + (i - _index) * Spacing, 0), Duration);
		tween.Finished += () => EmitSignal("animation_ended");
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (@event is not InputEventScreenTouch touch) return;
		if (touch.Pressed) _pressedAt = touch.Position;
		else if (Math.Abs(touch.Position.X - _pressedAt.X) > 50) GoToIndex(_index + (touch.Position.X < _pressedAt.X ? 1 : -1));
	}
}

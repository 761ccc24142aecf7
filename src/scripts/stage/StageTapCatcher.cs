using Godot;

namespace IslandOfCalrator.Stage;

public partial class StageTapCatcher : Control {
	public override void _GuiInput(InputEvent @event) => EmitSignal("RawGuiInput", @event);

	[Signal]
	public delegate void RawGuiInputEventHandler(InputEvent @event);
}

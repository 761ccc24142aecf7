/*
 * Re-emits each GUI input event it receives as a RawGuiInput signal and stores the mouse position
 * every frame.
 */
using Godot;

namespace IslandOfCalrator.Stage;

[Tool]

[GlobalClass]
public partial class StageTapCatcher : Control
{
	[Signal] public delegate void RawGuiInputEventHandler(InputEvent @event);
	public Vector2 RelativeMousePos;
	
	/// <summary>
	/// Because the class is marked Tool, this also runs inside the editor.
	/// </summary>
	public override void _Process(double delta)
	{
		base._Process(delta);
		// Holds global canvas coordinates, refreshed once per processed frame.
		RelativeMousePos = GetGlobalMousePosition();
	}
	
	public override void _GuiInput(InputEvent @event)
	{
		base._GuiInput(@event);
		EmitSignalRawGuiInput(@event);
	}
}

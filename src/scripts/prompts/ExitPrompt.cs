/*
 * Holds the yes and no buttons of the exit confirmation prompt.
 */
using Godot;

namespace IslandOfCalrator.Prompts;

public partial class ExitPrompt : Control
{
	[Export] public BaseButton YesButton;
	[Export] public BaseButton NoButton;
}

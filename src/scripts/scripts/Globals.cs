/*
 * Keeps the project's configured viewport width, height and aspect ratio in a singleton node.
 */
using Godot;

namespace IslandOfCalrator;

public partial class Globals : Node
{
	public static Globals Instance { get; private set; }
	public float ProjectDefaultWidth;
	public float ProjectDefaultHeight;
	public float ProjectDefaultAspectRatio;

	public override void _Ready()
	{
		base._Ready();
		Instance = this;
		ProjectDefaultWidth = (float)ProjectSettings.GetSetting("display/window/size/viewport_width");
		ProjectDefaultHeight = (float)ProjectSettings.GetSetting("display/window/size/viewport_height");
		// For example, 1920 by 1080 gives about 1.778.
		ProjectDefaultAspectRatio = ProjectDefaultWidth / ProjectDefaultHeight;
	}
}

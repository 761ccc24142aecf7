// Stand-in for the debug menu addon's autoload (DebugMenu): it keeps the display style that Config sets; nothing is drawn.
using Godot;

namespace Addons;

public partial class DebugMenu : Node
{
	/// <summary>0 hidden, then more detailed styles.</summary>
	public int Style { get; set; }
}

/*
 * Tracks whether the player is standing in one of a quest scene's interaction areas and swaps the
 * on-screen buttons to match.
 */
using Godot;

namespace IslandOfCalrator.Quest;

public partial class BaseQuestScene : Node
{
	/// <summary>
	/// Local shape index of the area the player is in, or -1 when the player is outside all of
	/// them.
	/// </summary>
	public int InteractionBodyIndex = -1;

	public void InteractionEnterHandle(Rid _body_rid, Node2D body, long _body_shape_index, long local_shape_index)
	{
		if (!body.IsInGroup("Player")) return;

		// Quests compare this against a shape index to choose what to trigger, for example 0 in
		// C0_A2.
		InteractionBodyIndex = (int)local_shape_index;
		World.World.Instance.HideInteractionButtons();
		World.World.Instance.QuestInteractionButton.Show();
	}

	public void InteractionExitHandle(Node2D body)
	{
		if (!body.IsInGroup("Player")) return;

		InteractionBodyIndex = -1;
		World.World.Instance.HideInteractionButtons();
		// Leaving a quest area restores the environment button if the player is still inside a map
		// interaction area.
		if (World.World.Instance.Map.InteractionBodyIndex != -1)
		{
			World.World.Instance.EnvInteractionButton.Show();
		}
	}

	// Clean when scene finish
    public override void _ExitTree()
    {
		if (InteractionBodyIndex != -1)
		{
			InteractionBodyIndex = -1;
			World.World.Instance.HideInteractionButtons();
			if (World.World.Instance.Map.InteractionBodyIndex != -1)
			{
				World.World.Instance.EnvInteractionButton.Show();
			}
		}
    }
}

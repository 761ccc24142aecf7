/*
 * Quest that spawns its quest scene only on the Kelas map and keeps no reference to it.
 */
using Godot;
using IslandOfCalrator.Quest;

namespace IslandOfCalrator.Quest.Chapter_0;

public partial class C0_A3 : BaseQuest
{
	public override string Timeline => "C0_A3";
	public string QuestScenePath = "res://scenes/quests/chapter_0/C0_A3.tscn";

	// Init quest
	public override void Init()
	{
		if (World.World.Instance.Map.Name == "Kelas")
		{
			var packedScene = ResourceLoader.Load<PackedScene>(QuestScenePath, null, ResourceLoader.CacheMode.Reuse);
			var scene = packedScene.Instantiate<BaseQuestScene>();
			World.World.Instance.Map.CallDeferred(Node.MethodName.AddChild, scene);
			World.World.Instance.QuestSceneNode = scene;
		}
	}

	// Override quest interaction
    public override void InteractionHandle()
    {
		// Any quest interaction starts the timeline, whichever shape the player is in.
		StartTimeline();
    }
}

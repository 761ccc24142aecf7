/*
 * Quest that spawns its quest scene only on the LorongSekolah map. It starts its timeline when the
 * quest button is pressed in interaction shape 0, and fades a character out on the "alip_fadeout"
 * dialogue signal.
 */
using Godot;
using IslandOfCalrator.Quest;

namespace IslandOfCalrator.Quest.Chapter_0;

public partial class C0_A2 : BaseQuest
{
	public override string Timeline => "C0_A2";
	public string QuestScenePath = "res://scenes/quests/chapter_0/C0_A2.tscn";
	public Node QuestScene;

	// Init quest
	public override void Init()
	{
		if (World.World.Instance.Map.Name == "LorongSekolah")
		{
			var packedScene = ResourceLoader.Load<PackedScene>(QuestScenePath, null, ResourceLoader.CacheMode.Reuse);
			var scene = packedScene.Instantiate<BaseQuestScene>();
			// The child is added deferred, but QuestSceneNode is assigned at once so interaction
			// checks can reach it.
			World.World.Instance.Map.CallDeferred(Node.MethodName.AddChild, scene);
			World.World.Instance.QuestSceneNode = scene;
			QuestScene = scene;
		}
	}

	// Override quest interaction
    public override void InteractionHandle()
    {
		// Only the area with shape index 0 starts the dialogue; other shapes are ignored.
		if (World.World.Instance.QuestSceneNode.InteractionBodyIndex == 0)
		{
			StartTimeline();
		}
    }

	// Override dialog interaction
	public override void DialogicSignalHandle(string argument)
	{
		if (argument == "alip_fadeout")
		{
			// QuestScene is null when Init ran on another map.
			if (QuestScene is null) return;

			var node = QuestScene.GetNode("CharacterBody2D");
			if (node is null) return;
			var tween = node.CreateTween();
			// Fades alpha from its current value to 0 over one second.
			tween.TweenProperty(node, "modulate", new Color(1, 1, 1, 0), 1).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		}
	}
}

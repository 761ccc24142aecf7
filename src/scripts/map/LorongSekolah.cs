/*
 * Handles one map's gates, spawn points and a single interaction popup. Touching gate shape 0, 1
 * or 2 asks the World singleton to load another scene and passes this map's gate id. When this map
 * is entered, the incoming gate id picks the player's start position. Accepting interaction 0
 * opens an instanced scene under LayerNode with a scale-up tween and hides the main UI. Closing it
 * shrinks and frees every LayerNode child and shows the UI again.
 */
using Godot;
using IslandOfCalrator.World;

namespace IslandOfCalrator.Map;

public partial class LorongSekolah : BaseMap
{
	[Export(PropertyHint.File)]
	public string HalamanSekolahScenePath;
	[Export(PropertyHint.File)]
	public string KelasScenePath;
	[Export]
	public Control LayerNode;
	[Export]
	public PackedScene[] InteractionScenes;

	public new struct MapGate
	{
		public const string GateA = "lorong_sekolah_gate_a";
		public const string GateB = "lorong_sekolah_gate_b";
		public const string GateC = "lorong_sekolah_gate_c";
	}

	public override void GateHandle(Rid _body_rid, Node2D body, long _body_shape_index, long shape_index)
	{
		if (!body.IsInGroup("Player"))
			return;
		// Shapes 0 and 1 both lead to HalamanSekolahScenePath and differ only in the gate id sent,
		// GateA or GateB.
		if (shape_index == 0)
			World.World.Instance.RequestMapChange(HalamanSekolahScenePath, MapGate.GateA);
		else if (shape_index == 1)
			World.World.Instance.RequestMapChange(HalamanSekolahScenePath, MapGate.GateB);
		else if (shape_index == 2)
			World.World.Instance.RequestMapChange(KelasScenePath, MapGate.GateC);
	}

	public override void MapChange(string gate)
	{
		base.MapChange(gate);
		if (gate == "halaman_sekolah_gate_a")
			Player.Position = new Vector2(40f, 328f);
		else if (gate == "halaman_sekolah_gate_b")
			Player.Position = new Vector2(2008f, 328f);
		else if (gate == "kelas_gate_a")
			Player.Position = new Vector2(128f, 192f);
		else if (gate == "default")
			Player.Position = new Vector2(40f, 328f);
	}
	public override void InteractionAcceptHandle()
	{
		if (InteractionBodyIndex == 0)
		{
			Node scene = InteractionScenes[0].Instantiate();
			// The child is added at idle time through CallDeferred, while the tween below targets
			// the instance at once, growing it from scale zero.
			LayerNode.CallDeferred(Node.MethodName.AddChild, scene);
			World.World.Instance.InteractionClosable = true;
			World.World.Instance.UI.Hide();
			Tween tween = CreateTween();
			tween.TweenProperty(scene, "scale", new Vector2(1, 1), 0.25f)
			.From(new Vector2(0, 0))
			.SetTrans(Tween.TransitionType.Sine)
			.SetEase(Tween.EaseType.Out);
		}
	}

	public override void InteractionCloseHandle()
	{
		if (InteractionBodyIndex == 0)
		{
			foreach (Node child in LayerNode.GetChildren())
			{
				Tween tween = CreateTween();
				tween.TweenProperty(child, "scale", new Vector2(0, 0), 0.25f)
				.SetTrans(Tween.TransitionType.Sine)
				.SetEase(Tween.EaseType.Out);
				// Each child frees itself only after its own 0.25 s shrink has finished.
				tween.Finished += child.QueueFree;
			}
			World.World.Instance.InteractionClosable = false;
			World.World.Instance.UI.Show();
		}
	}
}

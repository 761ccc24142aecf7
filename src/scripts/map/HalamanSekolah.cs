/*
 * School-yard map whose two gate shapes both request the LorongSekolah scene, each with its own
 * gate id, and which places the player by the gate id it arrives through.
 */
using Godot;
using IslandOfCalrator.World;

namespace IslandOfCalrator.Map;

public partial class HalamanSekolah : BaseMap
{
    [Export(PropertyHint.File)] public string LorongSekolahScenePath;

    public override void GateHandle(Rid _body_rid, Node2D body, long _body_shape_index, long shape_index)
    {
        if (!body.IsInGroup("Player")) return;

        // Shape 0 and shape 1 of the gate area stand for the two gates; any other shape index does
        // nothing.
        if (shape_index == 0)
        {
            World.World.Instance.RequestMapChange(LorongSekolahScenePath, MapGate.GateA);
        }
        else if (shape_index == 1)
        {
            World.World.Instance.RequestMapChange(LorongSekolahScenePath, MapGate.GateB);
        }
    }

    public override void MapChange(string gate)
    {
        base.MapChange(gate);
        if (gate == "lorong_sekolah_gate_a")
        {
            Player.Position = new Vector2(476, 968);
        }
        else if (gate == "lorong_sekolah_gate_b")
        {
            Player.Position = new Vector2(1496, 968);
        }
        else if (gate == BaseMap.MapGate.Default)
        {
            Player.Position = new Vector2(288, 304);
        }
    }

    /// <summary>
    /// Hides the base MapGate inside this class, which is why the default gate is written as
    /// BaseMap.MapGate.Default.
    /// </summary>
    public new struct MapGate
    {
        public const string GateA = "halaman_sekolah_gate_a";
        public const string GateB = "halaman_sekolah_gate_b";
    }
}

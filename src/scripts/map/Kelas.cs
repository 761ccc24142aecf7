/*
 * Classroom map with a single gate: touching any gate shape requests the LorongSekolah scene with
 * this map's gate id.
 */
using Godot;
using IslandOfCalrator.World;

namespace IslandOfCalrator.Map;

public partial class Kelas : BaseMap
{
    [Export(PropertyHint.File)] public string LorongSekolahScenePath;

    public override void GateHandle(Rid _body_rid, Node2D body, long _body_shape_index, long shape_index)
    {
        if (!body.IsInGroup("Player")) return;

        World.World.Instance.RequestMapChange(LorongSekolahScenePath, MapGate.GateA);
    }

    public override void MapChange(string gate)
    {
        base.MapChange(gate);
        // Arriving through gate c puts the player beside the door, otherwise the default spawn is
        // used.
        if (gate == "lorong_sekolah_gate_c")
        {
            Player.Position = new Vector2(42, 424);
        }
        else if (gate == BaseMap.MapGate.Default)
        {
            Player.Position = new Vector2(116, 416);
        }
    }

    public new struct MapGate
    {
        public const string GateA = "kelas_gate_a";
    }
}

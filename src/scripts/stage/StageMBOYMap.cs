/*
 * Loads a beat map stored as JSON and exposes it as typed read-only views: tempo, tracks, each
 * track's bars and each bar's notes. Each view is a struct wrapping a Godot dictionary and reads
 * its fields on demand, so every property access looks the key up again and array properties
 * rebuild their wrapper arrays.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace IslandOfCalrator.Stage;

[GlobalClass]
public partial class StageMBOYMap : Json
{

    public static StageMBOYMap Read(string id)
    {
        var content = FileAccess.GetFileAsString("res://assets/stage/maps/" + id + ".mboy");
        var mboy = new StageMBOYMap();
        mboy.Parse(content, keepText: false);
        return mboy;
    }

    /// <summary>
    /// Treats the parsed root as a JSON object; every property below reads through it on each
    /// access.
    /// </summary>
    public Godot.Collections.Dictionary MBOY => Data.AsGodotDictionary();
    public int Tempo => MBOY["tempo"].As<int>();
    /// <summary>
    /// Builds a new array of wrappers on every access, as Bars and Notes do too, so callers looping
    /// over it should store the result once.
    /// </summary>
    public StageMBOYMapTrack[] Tracks => MBOY["tracks"].AsGodotArray<Godot.Collections.Dictionary>().Select(obj => new StageMBOYMapTrack(obj)).ToArray();

    public struct StageMBOYMapTrack
    {

        private readonly Godot.Collections.Dictionary obj;
        public string Name => obj["name"].As<string>();
        public string Color => obj["color"].As<string>();
        public StageMBOYMapTrackBar[] Bars => obj["bars"].AsGodotArray<Godot.Collections.Dictionary>().Select(obj => new StageMBOYMapTrackBar(obj)).ToArray();

        public StageMBOYMapTrack(Godot.Collections.Dictionary obj)
        {
            this.obj = obj;
        }

    }

    public struct StageMBOYMapTrackBar
    {

        private readonly Godot.Collections.Dictionary obj;
        public int Index => obj["index"].As<int>();
        public int QuartersCount => obj["quarters_count"].As<int>();
        public StageMBOYMapTrackNote[] Notes => obj["notes"].AsGodotArray<Godot.Collections.Dictionary>().Select(obj => new StageMBOYMapTrackNote(obj)).ToArray();

        public StageMBOYMapTrackBar(Godot.Collections.Dictionary obj)
        {
            this.obj = obj;
        }

    }

    public struct StageMBOYMapTrackNote
    {

        private readonly Godot.Collections.Dictionary obj;
        public int Pos => obj["pos"].As<int>();
        public int Len => obj["len"].As<int>();
        /// <summary>
        /// Converts the stored markers array to a string array on each read.
        /// </summary>
        public string[] Markers => obj["markers"].As<string[]>();

        public StageMBOYMapTrackNote(Godot.Collections.Dictionary obj)
        {
            this.obj = obj;
        }
    }

}

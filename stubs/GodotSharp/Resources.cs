// Stand-in for the Godot engine (GodotSharp): resources, res:// and user:// files, settings, JSON and audio.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Godot;

public class Texture2D : Resource { public virtual Vector2 GetSize() => Vector2.Zero; }
/// <summary>A blank texture of a given size.</summary>
public class PlaceholderTexture2D : Texture2D { public Vector2 Size { get; set; } public override Vector2 GetSize() => Size; }
public class AtlasTexture : Texture2D
{
	public Rect2 Region { get; set; }
	public Rect2 Margin { get; set; }
	public override Vector2 GetSize() => Region.Size;
}

public class Material : Resource { }
public class ShaderMaterial : Material
{
	/// <summary>Stand-in: nothing is drawn, so a parameter has no effect.</summary>
	public void SetShaderParameter(StringName param, Variant value) { }
}

public class PackedScene : Resource
{
	public enum GenEditState { Disabled, Instance, Main, MainInherited }
	readonly Func<Node> _build;
	/// <summary>Stand-in: a scene is the code that builds its nodes.</summary>
	public PackedScene(Func<Node> build) => _build = build;
	public Node Instantiate(GenEditState editState = GenEditState.Disabled) => _build();
	public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
}

public static class ResourceLoader
{
	public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }
	static readonly Dictionary<string, Resource> _cache = new();

	/// <summary>Stand-in: a resource the host made, under its res:// path.</summary>
	public static void Register(string path, Resource resource)
	{
		lock (_cache) _cache[path] = resource;
		resource.ResourcePath = path;
	}

	public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
	{
		lock (_cache)
		{
			// Only resources registered above and .ogg files that exist load here, and typeHint
			// and cacheMode are ignored; Godot loads any imported resource type and honours the
			// cache mode.
			if (!_cache.TryGetValue(path, out var r) && path.EndsWith(".ogg") && File.Exists(ProjectSettings.GlobalizePath(path)))
				Register(path, r = AudioStreamOggVorbis.LoadFromFile(ProjectSettings.GlobalizePath(path)));
			if (r == null) GD.PrintErr($"Resource not found: {path}");
			return r as T;
		}
	}
}

public static class ProjectSettings
{
	static string _dir;
	static ConfigFile _settings;

	/// <summary>Stand-in: the folder of project.godot, which res:// names.</summary>
	public static string ProjectDir { get => _dir; set { _dir = Path.GetFullPath(value); _settings = new(); _settings.Load("res://project.godot"); } }

	public static Variant GetSetting(string name, Variant defaultValue = default)
	{
		int i = name.IndexOf('/');
		return _settings.GetValue(name[..i], name[(i + 1)..], defaultValue);
	}

	public static string GlobalizePath(string path)
	{
		if (path.StartsWith("res://")) return Path.Combine(_dir, path[6..]);
		if (!path.StartsWith("user://")) return path;
		var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
		return Path.Combine(data, "godot", "app_userdata", (string)GetSetting("application/config/name"), path[7..]);
	}
}

public class FileAccess : RefCounted
{
	public static string GetFileAsString(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		return File.Exists(file) ? File.ReadAllText(file) : "";
	}
}

/// <summary>Sections of key=value lines, in Godot's text form.</summary>
public class ConfigFile : RefCounted
{
	readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

	public void Clear() => _sections.Clear();
	public void SetValue(string section, string key, Variant value)
	{
		if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new();
		keys[key] = value;
	}
	public string[] GetSectionKeys(string section) => _sections.TryGetValue(section, out var keys) ? keys.Keys.ToArray() : [];
	public Variant GetValue(string section, string key, Variant @default = default) =>
		_sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var v) ? v : @default;

	public Error Load(string path)
	{
		Clear();
		var file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return Error.FileNotFound;
		string section = "";
		foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != ';'))
		{
			if (line[0] == '[') { section = line.Trim('[', ']'); continue; }
			int eq = line.IndexOf('=');
			if (eq > 0) SetValue(section, line[..eq], Parse(line[(eq + 1)..]));
		}
		return Error.Ok;
	}

	public Error Save(string path)
	{
		var file = ProjectSettings.GlobalizePath(path);
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		var sb = new StringBuilder();
		foreach (var (section, keys) in _sections)
		{
			sb.Append(sb.Length > 0 ? "\n" : "").Append('[').Append(section).Append("]\n\n");
			foreach (var (key, v) in keys) sb.Append(key).Append('=').Append(Write(v)).Append('\n');
		}
		File.WriteAllText(file, sb.ToString());
		return Error.Ok;
	}

	/// <summary>
	/// Only quoted strings, true and false, integers and floats are read, and any other value, such
	/// as Vector2(1, 2), stays a raw string, whereas Godot parses full Variant text.
	/// </summary>
	static Variant Parse(string s)
	{
		if (s.StartsWith('"')) return JsonSerializer.Deserialize<string>(s);
		if (s is "true" or "false") return s == "true";
		if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
		if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
		return s;
	}

	static string Write(Variant v) => v.Obj switch
	{
		string s => JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
		double d => d.ToString("R", CultureInfo.InvariantCulture) is var t && t.Any(c => c is '.' or 'E' or 'N' or 'I') ? t : t + ".0",
		_ => v.ToString(),
	};
}

public class Json : Resource
{
	public Variant Data { get; private set; }

	public Error Parse(string jsonText, bool keepText = false)
	{
		try
		{
			using var doc = JsonDocument.Parse(jsonText);
			Data = From(doc.RootElement);
			return Error.Ok;
		}
		catch (JsonException) { return Error.ParseError; }
	}

	static Variant From(JsonElement e) => e.ValueKind switch
	{
		JsonValueKind.Object => e.EnumerateObject().Aggregate(new Collections.Dictionary(), (d, p) => { d[p.Name] = From(p.Value); return d; }),
		JsonValueKind.Array => new Collections.Array(e.EnumerateArray().Select(From)),
		JsonValueKind.String => e.GetString(),
		JsonValueKind.Number => e.GetDouble(),
		JsonValueKind.True => true,
		JsonValueKind.False => false,
		_ => default,
	};
}

// -- Audio ---------------------------------------------------------------------------

public class AudioStream : Resource { public virtual double GetLength() => 0; }

public class AudioStreamOggVorbis : AudioStream
{
	double _length;
	public override double GetLength() => _length;

	/// <summary>Reads the length of an Ogg Vorbis file: its last granule position over its sample rate.</summary>
	public static AudioStreamOggVorbis LoadFromFile(string path)
	{
		// Only the length is taken from the file, while Godot's loader keeps the whole stream so
		// that it can be played.
		var bytes = File.ReadAllBytes(path).AsSpan();
		int header = bytes.IndexOf("\u0001vorbis"u8), last = bytes.LastIndexOf("OggS"u8);
		int rate = BitConverter.ToInt32(bytes[(header + 12)..]);
		return new AudioStreamOggVorbis { _length = (double)BitConverter.ToInt64(bytes[(last + 6)..]) / rate };
	}
}

public class AudioStreamInteractive : AudioStream
{
	readonly List<StringName> _clips = new();
	public int InitialClip { get; set; }
	public int ClipCount => _clips.Count;
	public StringName GetClipName(int clipIndex) => _clips[clipIndex];
	public void SetClipName(int clipIndex, StringName name)
	{
		while (_clips.Count <= clipIndex) _clips.Add("");
		_clips[clipIndex] = name;
	}
}

public class AudioStreamPlayback : RefCounted { }

public class AudioStreamPlaybackInteractive : AudioStreamPlayback
{
	/// <summary>Stand-in: the clip that plays now.</summary>
	public StringName CurrentClip { get; private set; }
	internal AudioStreamPlaybackInteractive(AudioStreamInteractive stream) => CurrentClip = stream.GetClipName(stream.InitialClip);
	/// <summary>
	/// The switch is immediate and any name is taken as given, while Godot follows the stream's
	/// transitions and fails on a name the stream lacks.
	/// </summary>
	public void SwitchToClipByName(StringName clipName) => CurrentClip = clipName;
}

public class AudioStreamPlayer : Node
{
	AudioStream _stream;
	AudioStreamPlayback _playback;
	double _position;
	public AudioStream Stream { get => _stream; set { Stop(); _stream = value; } }
	public bool Autoplay { get; set; }
	public StringName Bus { get; set; } = "Master";
	public bool StreamPaused { get; set; }
	public bool Playing { get; private set; }
	public event Action Finished { add => Connect("finished", new Callable(value)); remove => Disconnect("finished", new Callable(value)); }

	public void Play(float fromPosition = 0)
	{
		Playing = true;
		_position = fromPosition;
		_playback = _stream is AudioStreamInteractive i ? new AudioStreamPlaybackInteractive(i) : new AudioStreamPlayback();
	}
	public void Seek(float toPosition) => _position = toPosition;
	public void Stop() { Playing = false; _position = 0; }
	public float GetPlaybackPosition() => Playing ? (float)_position : 0;
	public AudioStreamPlayback GetStreamPlayback() => _playback;

	internal override void EngineEnterTree() { if (Autoplay && !Playing) Play(); }

	internal override void EngineProcess(double delta)
	{
		if (!Playing || StreamPaused) return;
		_position += delta;
		if (_stream.GetLength() <= 0 || _position < _stream.GetLength()) return;
		Stop();
		EmitSignal("finished");
	}
}

public static class AudioServer
{
	static readonly string[] _buses = ["Master", "Music", "SFX"];
	static readonly float[] _volumes = new float[3];
	internal static void Reset() => Array.Clear(_volumes);
	public static int GetBusIndex(StringName busName) => Array.IndexOf(_buses, (string)busName);
	public static void SetBusVolumeDb(int busIdx, float volumeDb) => _volumes[busIdx] = volumeDb;
	public static float GetBusVolumeDb(int busIdx) => _volumes[busIdx];
	/// <summary>
	/// Fixed at zero here, while Godot reports the real time since the last mix and the real output
	/// latency.
	/// </summary>
	public static double GetTimeSinceLastMix() => 0;
	public static double GetOutputLatency() => 0;
}

// The host: what pressing Play in Godot does. Reads project.godot, adds the autoloads, starts the main scene
// (the scenes are built in code, Scenes.cs), runs frames at 60 a second and takes the commands of the README.
using Godot;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Host;

public class Game
{
	public SceneTree Tree { get; }
	public bool HasQuit => Tree.HasQuit;

	public Game(string projectDir = null)
	{
		ProjectSettings.ProjectDir = projectDir ?? FindProject();
		Tree = new SceneTree();
		var types = typeof(Game).Assembly.GetTypes();
		// A new start is a new process: the game's static instances begin empty
		foreach (var p in types.SelectMany(t => t.GetProperties(BindingFlags.Static | BindingFlags.Public)))
			if (p.Name.EndsWith("Instance") && p.CanWrite) p.SetValue(null, null);
		Scenes.Register();
		var project = new ConfigFile();
		project.Load("res://project.godot");
		foreach (var name in project.GetSectionKeys("autoload"))
		{
			var file = Path.GetFileNameWithoutExtension(((string)project.GetValue("autoload", name)).TrimStart('*'));
			// The node's type is found by name from the autoload's file name, so "game_state"
			// gives GameState, unlike Godot, which loads the script or scene at that path.
			var typeName = string.Concat(file.Split('_').Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
			var type = types.First(t => t.Name == typeName && t.IsSubclassOf(typeof(Node)));
			var node = (Node)Activator.CreateInstance(type);
			node.Name = name;
			Tree.Root.AddChild(node);
		}
		var main = ResourceLoader.Load<PackedScene>((string)ProjectSettings.GetSetting("application/run/main_scene")).Instantiate();
		Tree.Root.AddChild(main);
		Tree.CurrentScene = main;
	}

	static string FindProject()
	{
		for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "src", "project.godot"))) return Path.Combine(dir.FullName, "src");
		throw new FileNotFoundException("src/project.godot not found above " + AppContext.BaseDirectory);
	}

	public T Get<T>(string path) where T : class => Tree.Root.GetNodeOrNull(Full(path)) as T;
	static string Full(string path) => path.StartsWith('/') ? path : "/root/" + path;

	public void Wait(double seconds)
	{
		// Frames run back to back with no sleep, unlike Godot's real-time loop: wait 0.5 runs
		// Math.Round(30) = 30 frames, and a quit ends the loop early.
		for (int i = 0; i < Math.Round(seconds * 60) && !HasQuit; i++) Tree.Frame();
	}

	/// <summary>Runs one command of the README; returns what it prints.</summary>
	public string Do(string line)
	{
		var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (a.Length == 0) return "";
		double Num(int i) => double.Parse(a[i], CultureInfo.InvariantCulture);
		switch (a[0])
		{
			case "wait": Wait(Num(1)); return "";
			case "screen": return Screen();
			case "quit": Tree.Quit(); return "";
			case "back": Tree.PropagateNotification(Node.NotificationWMGoBackRequest); break;
			case "resize": Tree.Root.Size = new Vector2((float)Num(1), (float)Num(2)); break;
			case "key":
				var key = Enum.Parse<Key>(a[1], true);
				Tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });
				Tree.Frame();
				Tree.PushInput(new InputEventKey { Keycode = key });
				break;
			default:
				if (a.Length < 2) return "usage: see README";
				var node = Tree.Root.GetNodeOrNull(Full(a[1]));
				if (node == null) return $"no node at {a[1]}";
				if (node is CanvasItem c && !c.IsVisibleInTree()) return $"{a[1]} is not visible";
				if (!node.CanProcess()) return $"{a[1]} is paused";
				switch (a[0], node)
				{
					case ("press", BaseButton b): b.Click(); break;
					case ("press", TouchScreenButton t): t.Touch(true); Tree.Frame(); t.Touch(false); break;
					case ("hold", TouchScreenButton t): t.Touch(true); Wait(Num(2)); t.Touch(false); break;
					case ("tap", Control t): Touch(t, new Vector2((float)Num(2), (float)Num(3)), new Vector2((float)Num(2), (float)Num(3))); break;
					case ("drag", Control t): Touch(t, Vector2.Zero, new Vector2((float)Num(2), 0)); break;
					case ("click", Control t):
						t.PushGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
						Tree.Frame();
						t.PushGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left });
						break;
					case ("value", Slider s): s.Drag(Num(2)); break;
					case ("text", LineEdit e): e.Submit(string.Join(' ', a.Skip(2))); break;
					case ("tab", TabBar t): t.CurrentTab = (int)Num(2); break;
					case ("tab", OptionButton o): o.Choose((int)Num(2)); break;
					default: return $"can't {a[0]} {node.GetType().Name}";
				}
				break;
		}
		Tree.Frame();
		return "";
	}

	void Touch(Control c, Vector2 from, Vector2 to)
	{
		c.PushGuiInput(new InputEventScreenTouch { Position = from, Pressed = true });
		Tree.Frame();
		c.PushGuiInput(new InputEventScreenTouch { Position = to });
	}

	/// <summary>Every visible node with its state.</summary>
	public string Screen()
	{
		var sb = new StringBuilder(string.Create(CultureInfo.InvariantCulture,
			$"paused={Tree.Paused} music_db={AudioServer.GetBusVolumeDb(1):0.#} sfx_db={AudioServer.GetBusVolumeDb(2):0.#} vsync={DisplayServer.WindowGetVsyncMode()} max_fps={Engine.MaxFps}\n"));
		void Print(Node n, int depth)
		{
			if (n is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) return;
			sb.Append(' ', depth * 2).Append(n.Name).Append(State(n)).Append('\n');
			foreach (var c in n.GetChildren()) Print(c, depth + 1);
		}
		Print(Tree.Root, 0);
		return sb.ToString();
	}

	static string State(Node n) => FormattableString.Invariant($"{n switch
	{
		Label l => $" \"{l.Text}\"",
		LineEdit e => $" [{e.Text}]",
		Godot.Range r => $" value={r.Value}",
		TabBar t => $" tab={t.CurrentTab}",
		OptionButton o => $" selected={o.Selected}",
		BaseButton { ToggleMode: true } b => $" pressed={b.ButtonPressed}",
		Camera2D c => $" zoom={c.Zoom}",
		AnimatedSprite2D sprite => $"{(sprite.Position != Vector2.Zero ? " pos=" + sprite.Position : "")} anim={sprite.Animation}",
		Node2D d when d.Position != Vector2.Zero => $" pos={d.Position}",
		AnimationPlayer p => $" anim={p.CurrentAnimation}{(p.Backwards ? " backwards" : "")}",
		AudioStreamPlayer { Playing: false } => " stopped",
		AudioStreamPlayer p => $" playing {p.GetPlaybackPosition():0.00}s{(p.StreamPaused ? " paused" : "")}{(p.GetStreamPlayback() is AudioStreamPlaybackInteractive i ? " clip=" + i.CurrentClip : "")}",
		_ => "",
	}}") + (n is Control { Scale: var s } && s != new Vector2(1, 1) ? $" scale={s}" : "")
	  + (n is CanvasItem { Modulate.A: < 1 and var a } ? $" alpha={a:0.##}" : "");
}

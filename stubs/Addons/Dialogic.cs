// Stand-in for the Dialogic addon's autoload (DialogicGameHandler): plays the timelines in src/dialogic line by line.
// Lines: "join Name (portrait)", "Name: text", [signal arg="x"], do Autoload.Method("arg"); {Variable} is replaced by its value.
using Godot;
using System.Linq;
using System.Text.RegularExpressions;

namespace Addons;

public partial class DialogicGameHandler : Node
{
	public DialogicStyles Styles { get; } = new() { Name = "Styles" };
	public DialogicVariables VAR { get; } = new() { Name = "VAR" };
	public DialogicPortraits Portraits { get; } = new() { Name = "Portraits" };

	string[] _lines;
	int _index;
	string _timeline;
	public Variant CurrentTimeline => _timeline;

	public override void _Ready()
	{
		AddChild(Styles);
		AddChild(VAR);
		AddChild(Portraits);
	}

	public void StartTimeline(string timeline)
	{
		Clear();
		_timeline = timeline;
		_lines = FileAccess.GetFileAsString($"res://dialogic/{timeline}.dtl").Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
		_index = -1;
		Next();
	}

	/// <summary>Runs the lines up to the next text, which then waits for a click, a touch or Enter.</summary>
	public void Next()
	{
		while (_lines != null && ++_index < _lines.Length)
		{
			// Only the four line forms matched below are understood, and any other line is skipped
			// without a message, while Dialogic parses its full timeline syntax of events.
			string line = _lines[_index];
			Match m;
			if ((m = Regex.Match(line, @"^join (\w+)(?: \((.*)\))?$")).Success)
				Portraits.Joined.Add(new DialogicCharacter { DisplayName = m.Groups[1].Value, Portrait = VAR.Expand(m.Groups[2].Value) });
			else if ((m = Regex.Match(line, "^\\[signal arg=\"(.*)\"\\]$")).Success)
				EmitSignal("signal_event", m.Groups[1].Value);
			else if ((m = Regex.Match(line, @"^do (\w+)\.(\w+)\((.*)\)$")).Success)
				GetNode("/root/" + m.Groups[1].Value).Call(m.Groups[2].Value, Regex.Matches(m.Groups[3].Value, "\"([^\"]*)\"").Select(a => (Variant)a.Groups[1].Value).ToArray());
			else if ((m = Regex.Match(line, @"^(\w+): (.*)$")).Success)
			{
				string name = m.Groups[1].Value;
				var speaker = Portraits.Joined.FirstOrDefault(c => c.DisplayName == name);
				Styles.SetText($"{(speaker?.Portrait is { Length: > 0 } p ? $"{name} ({p})" : name)}: {VAR.Expand(m.Groups[2].Value)}");
				return;
			}
		}
		if (_lines != null) EndTimeline();
	}

	public void EndTimeline(bool skipEnding = false)
	{
		Clear();
		EmitSignal("timeline_ended");
	}

	public void Clear(int clearFlags = 0)
	{
		_lines = null;
		_timeline = null;
		Portraits.Joined.Clear();
		Styles.SetText("");
	}

	public void OnLayoutInput(InputEvent e)
	{
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } or InputEventScreenTouch { Pressed: false }) Next();
	}

	public override void _UnhandledKeyInput(InputEvent e)
	{
		if (e is InputEventKey { Keycode: Key.Enter, Pressed: false } && _lines != null && Styles.Shown) Next();
	}
}

public partial class DialogicStyles : Node
{
	Label _text;
	internal bool Shown => IsInstanceValid(_text) && _text.IsVisibleInTree();
	internal void SetText(string text) { if (IsInstanceValid(_text)) _text.Text = text; }

	/// <summary>Adds the layout, a hidden CanvasLayer with the text, as the parent's first child.</summary>
	public void LoadStyle(string style, Node parent)
	{
		// The style name is ignored here: each call builds a hidden CanvasLayer holding one Label,
		// while Dialogic loads the layout scene of the named style.
		var layout = new CanvasLayer { Name = "DialogicLayout", Visible = false };
		_text = new Label { Name = "Text", Size = new Vector2(1280, 240) };
		_text.GuiInput += GetParent<DialogicGameHandler>().OnLayoutInput;
		layout.AddChild(_text);
		parent.AddChild(layout);
		parent.MoveChild(layout, 0);
	}
}

public partial class DialogicVariables : Node
{
	readonly Godot.Collections.Dictionary _variables = new();
	public override bool _Set(StringName property, Variant value) { _variables[(string)property] = value; return true; }
	public override Variant _Get(StringName property) => _variables.ContainsKey((string)property) ? _variables[(string)property] : default;
	internal string Expand(string text) => Regex.Replace(text, @"\{(\w+)\}", m => _variables.ContainsKey(m.Groups[1].Value) ? _variables[m.Groups[1].Value].ToString() : "");
}

public partial class DialogicPortraits : Node
{
	internal readonly System.Collections.Generic.List<DialogicCharacter> Joined = new();
	public Godot.Collections.Array GetJoinedCharacters() => new(Joined.Select(c => (Variant)c));
	public void ChangeCharacterPortrait(DialogicCharacter character, string portrait) => character.Portrait = portrait;
}

public partial class DialogicCharacter : Resource
{
	public string DisplayName { get; set; }
	public string Portrait { get; set; }
}

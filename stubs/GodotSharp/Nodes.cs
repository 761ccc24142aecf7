// Stand-in for the Godot engine (GodotSharp): 2D nodes, controls, plain physics and input. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class CanvasItem : Node
{
	bool _visible = true;
	public Color Modulate { get; set; } = new(1, 1, 1);
	public Color SelfModulate { get; set; } = new(1, 1, 1);
	public Material Material { get; set; }
	public Material GetMaterial() => Material;
	public event Action VisibilityChanged { add => Connect("visibility_changed", new Callable(value)); remove => Disconnect("visibility_changed", new Callable(value)); }

	public bool Visible
	{
		get => _visible;
		set
		{
			if (_visible == value) return;
			_visible = value;
			if (GetParent() == null || VisibleInTree(GetParent())) PropagateVisibility(this);
		}
	}
	public void Show() => Visible = true;
	public void Hide() => Visible = false;
	public bool IsVisibleInTree() => VisibleInTree(this);
	public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();
	public Vector2 GetGlobalMousePosition() => GetViewport()?.MousePosition ?? Vector2.Zero;

	internal static bool VisibleInTree(Node n) => n.IsInsideTree() && Ancestors(n).Prepend(n)
		.All(a => a is CanvasItem c ? c._visible : a is not CanvasLayer l || l.Visible);
	static IEnumerable<Node> Ancestors(Node n) { for (var p = n.GetParent(); p != null; p = p.GetParent()) yield return p; }

	/// <summary>Sends visibility_changed to a node whose visibility in the tree changed, and to its visible children.</summary>
	internal static void PropagateVisibility(Node n)
	{
		if (!n.IsInsideTree()) return;
		if (n is CanvasItem) n.EmitSignal("visibility_changed");
		foreach (var c in n.GetChildren())
			if (c is CanvasItem { _visible: true } || c is CanvasLayer { Visible: true } || c is not (CanvasItem or CanvasLayer))
				PropagateVisibility(c);
	}
}

public class CanvasLayer : Node
{
	bool _visible = true;
	public bool Visible { get => _visible; set { if (_visible != value) { _visible = value; foreach (var c in GetChildren()) CanvasItem.PropagateVisibility(c); } } }
	public void Show() => Visible = true;
	public void Hide() => Visible = false;
}

public class Node2D : CanvasItem
{
	public Vector2 Position { get; set; }
	public Vector2 Scale { get; set; } = new(1, 1);
	public Vector2 GlobalScale => GetParent() is Node2D p ? p.GlobalScale * Scale : Scale;
	public Vector2 GlobalPosition => GetParent() is Node2D p ? p.GlobalPosition + p.GlobalScale * Position : Position;
}

public class Sprite2D : Node2D
{
	public Texture2D Texture { get; set; }
}

public class AnimatedSprite2D : Node2D
{
	public StringName Animation { get; set; } = "default";
	public int Frame { get; set; }
	/// <summary>
	/// Only the name and frame change here: the frame never advances and customSpeed and fromEnd
	/// are ignored, while Godot plays the animation at that speed, from the last frame when fromEnd
	/// is set.
	/// </summary>
	public void Play(StringName name = null, float customSpeed = 1, bool fromEnd = false)
	{
		if (name != null && name != Animation) { Animation = name; Frame = 0; }
	}
}

public class Camera2D : Node2D
{
	public new class MethodName : Node2D.MethodName
	{
		public static readonly StringName ResetSmoothing = "ResetSmoothing";
	}
	public Vector2 Zoom { get; set; } = new(1, 1);
	public int LimitLeft { get; set; }
	public int LimitTop { get; set; }
	public int LimitRight { get; set; }
	public int LimitBottom { get; set; }
	/// <summary>
	/// Empty here, while Godot moves the camera straight to its target and skips smoothing.
	/// </summary>
	public void ResetSmoothing() { }
}

public class Shape2D : Resource { }
public class RectangleShape2D : Shape2D { public Vector2 Size { get; set; } = new(20, 20); }

public class CollisionShape2D : Node2D
{
	public Shape2D Shape { get; set; }
	internal Rect2 GlobalRect()
	{
		// Every shape is taken as an axis-aligned rectangle, so another shape type throws
		// InvalidCastException; Godot collides any shape, rotated too.
		var size = ((RectangleShape2D)Shape).Size * GlobalScale;
		return new Rect2(GlobalPosition - size / 2, size);
	}
}

public class CollisionObject2D : Node2D
{
	readonly Rid _rid = Rid.Next();
	public Rid GetRid() => _rid;
	internal IEnumerable<CollisionShape2D> Shapes => GetChildren().OfType<CollisionShape2D>();
}

public class CharacterBody2D : CollisionObject2D
{
	public Vector2 Velocity { get; set; }
	/// <summary>
	/// There is no collision here: the body moves by velocity times the frame time, passes through
	/// everything and always reports no collision, while Godot slides along what it hits and
	/// returns true after a collision.
	/// </summary>
	public bool MoveAndSlide()
	{
		Position += Velocity * (float)SceneTree.FrameTime;
		return false;
	}
}

public class Area2D : CollisionObject2D
{
	public delegate void BodyShapeEnteredEventHandler(Rid bodyRid, Node2D body, long bodyShapeIndex, long localShapeIndex);
	public delegate void BodyExitedEventHandler(Node2D body);
	public event BodyShapeEnteredEventHandler BodyShapeEntered { add => Connect("body_shape_entered", new Callable(value)); remove => Disconnect("body_shape_entered", new Callable(value)); }
	public event BodyExitedEventHandler BodyExited { add => Connect("body_exited", new Callable(value)); remove => Disconnect("body_exited", new Callable(value)); }

	readonly Dictionary<CharacterBody2D, HashSet<int>> _inside = new();

	/// <summary>Each physics frame: a body's rectangle that starts to overlap shape i sends body_shape_entered, one that overlaps none any more body_exited.</summary>
	internal override void EngineProcess(double delta)
	{
		// Overlap is checked only against the first shape of each body, so bodyShapeIndex is
		// always 0, while Godot reports every shape pair through its physics engine.
		var shapes = Shapes.Select(s => s.GlobalRect()).ToList();
		foreach (var body in GetTree().Root.Subtree().OfType<CharacterBody2D>().ToList())
		{
			var shape = body.Shapes.FirstOrDefault();
			if (shape == null) continue;
			var rect = shape.GlobalRect();
			var now = Enumerable.Range(0, shapes.Count).Where(i => shapes[i].Intersects(rect)).ToHashSet();
			var before = _inside.GetValueOrDefault(body) ?? new();
			_inside[body] = now;
			foreach (var i in now.Except(before)) EmitSignal("body_shape_entered", body.GetRid(), body, 0, i);
			if (before.Count > 0 && now.Count == 0) EmitSignal("body_exited", body);
		}
	}
}

public class TouchScreenButton : Node2D
{
	public string Action { get; set; } = "";
	public event Action Pressed { add => Connect("pressed", new Callable(value)); remove => Disconnect("pressed", new Callable(value)); }
	public event Action Released { add => Connect("released", new Callable(value)); remove => Disconnect("released", new Callable(value)); }
	bool _pressed;

	/// <summary>A finger on the button (true) or lifted (false): the signal, and the action pressed or released.</summary>
	public void Touch(bool pressed)
	{
		if (_pressed == pressed) return;
		_pressed = pressed;
		if (pressed && Action != "") Input.ActionPress(Action);
		if (!pressed && Action != "") Input.ActionRelease(Action);
		EmitSignal(pressed ? "pressed" : "released");
	}
}

public class AnimationPlayer : Node
{
	public string CurrentAnimation { get; private set; } = "";
	public bool Backwards { get; private set; }
	/// <summary>
	/// Only the name and direction are kept; nothing advances and animation_finished never comes,
	/// unlike Godot.
	/// </summary>
	public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false) { CurrentAnimation = name ?? CurrentAnimation; Backwards = false; }
	public void PlayBackwards(StringName name = null, double customBlend = -1) { CurrentAnimation = name ?? CurrentAnimation; Backwards = true; }
}

// -- Controls --------------------------------------------------------------------

public class Control : CanvasItem
{
	public delegate void GuiInputEventHandler(InputEvent @event);
	public event GuiInputEventHandler GuiInput { add => Connect("gui_input", new Callable(value)); remove => Disconnect("gui_input", new Callable(value)); }
	public Vector2 Position { get; set; }
	public Vector2 Size { get; set; }
	public Vector2 Scale { get; set; } = new(1, 1);
	public virtual void _GuiInput(InputEvent @event) { }
	/// <summary>
	/// Empty here, while Godot takes the focus away from this control.
	/// </summary>
	public void ReleaseFocus() { }

	/// <summary>An event on this control, as the GUI hands it on.</summary>
	public void PushGuiInput(InputEvent e)
	{
		GetViewport().MousePosition = e is InputEventScreenTouch t ? t.Position : e is InputEventMouseButton m ? m.Position : GetViewport().MousePosition;
		_GuiInput(e);
		EmitSignal("gui_input", e);
	}
}

public class Container : Control { }
public class VBoxContainer : Container { }
public class Panel : Control { }
public class ColorRect : Control { }
public class TextureRect : Control { public Texture2D Texture { get; set; } }
public class Label : Control { public string Text { get; set; } = ""; }

public class LineEdit : Control
{
	public string Text { get; set; } = "";
	/// <summary>Typed and submitted with Enter.</summary>
	public void Submit(string text) { Text = text; EmitSignal("text_submitted", text); }
}

public class BaseButton : Control
{
	public delegate void ToggledEventHandler(bool toggledOn);
	public event Action Pressed { add => Connect("pressed", new Callable(value)); remove => Disconnect("pressed", new Callable(value)); }
	public event Action ButtonDown { add => Connect("button_down", new Callable(value)); remove => Disconnect("button_down", new Callable(value)); }
	public event Action ButtonUp { add => Connect("button_up", new Callable(value)); remove => Disconnect("button_up", new Callable(value)); }
	public event ToggledEventHandler Toggled { add => Connect("toggled", new Callable(value)); remove => Disconnect("toggled", new Callable(value)); }
	bool _pressed;
	public bool ToggleMode { get; set; }
	public bool ButtonPressed { get => _pressed; set { if (_pressed == value) return; _pressed = value; if (ToggleMode) EmitSignal("toggled", value); } }
	public void SetPressedNoSignal(bool pressed) => _pressed = pressed;

	/// <summary>Pressed and released by a finger.</summary>
	public void Click()
	{
		EmitSignal("button_down");
		EmitSignal("button_up");
		if (ToggleMode) ButtonPressed = !ButtonPressed;
		EmitSignal("pressed");
	}
}

public class Button : BaseButton { }
public class CheckBox : Button { public CheckBox() => ToggleMode = true; }
public class TextureButton : BaseButton { public Texture2D TextureNormal { get; set; } }

public class OptionButton : Button
{
	public int Selected { get; set; } = -1;
	/// <summary>An item chosen from the list.</summary>
	public void Choose(int index) { Selected = index; EmitSignal("item_selected", index); }
}

public class Range : Control
{
	public delegate void ValueChangedEventHandler(double value);
	public event ValueChangedEventHandler ValueChanged { add => Connect("value_changed", new Callable(value)); remove => Disconnect("value_changed", new Callable(value)); }
	double _value;
	public double MinValue { get; set; }
	public double MaxValue { get; set; } = 100;
	public double Step { get; set; } = 1;
	public double Value { get => _value; set { var v = Fit(value); if (v != _value) { _value = v; EmitSignal("value_changed", v); } } }
	public void SetValueNoSignal(double value) => _value = Fit(value);
	double Fit(double v) => Math.Clamp(Step > 0 ? Math.Round((v - MinValue) / Step) * Step + MinValue : v, MinValue, MaxValue);
}

public class Slider : Range
{
	public delegate void DragEndedEventHandler(bool valueChanged);
	public event Action DragStarted { add => Connect("drag_started", new Callable(value)); remove => Disconnect("drag_started", new Callable(value)); }
	public event DragEndedEventHandler DragEnded { add => Connect("drag_ended", new Callable(value)); remove => Disconnect("drag_ended", new Callable(value)); }

	/// <summary>The grabber dragged to a value and let go.</summary>
	public void Drag(double value)
	{
		var before = Value;
		EmitSignal("drag_started");
		Value = value;
		EmitSignal("drag_ended", before != Value);
	}
}

public class HSlider : Slider { }

public class TabBar : Control
{
	public delegate void TabChangedEventHandler(long tab);
	public event TabChangedEventHandler TabChanged { add => Connect("tab_changed", new Callable(value)); remove => Disconnect("tab_changed", new Callable(value)); }
	int _tab;
	public int CurrentTab { get => _tab; set { if (_tab != value) { _tab = value; EmitSignal("tab_changed", value); } } }
}

// -- Input -------------------------------------------------------------------------

public enum Key : long { None = 0, Escape = 4194305, Enter = 4194309 }
public enum MouseButton : long { None, Left, Right, Middle }

public class InputEvent : Resource
{
	public bool Pressed { get; set; }
	public bool IsPressed() => Pressed;
	public bool IsReleased() => !Pressed;
}
public class InputEventKey : InputEvent { public Key Keycode { get; set; } }
public class InputEventMouseButton : InputEvent { public MouseButton ButtonIndex { get; set; } public Vector2 Position { get; set; } }
public class InputEventScreenTouch : InputEvent { public Vector2 Position { get; set; } }

public static class Input
{
	static readonly Dictionary<string, float> _actions = new();
	internal static void Reset() => _actions.Clear();
	public static void ActionPress(StringName action, float strength = 1) => _actions[action] = strength;
	public static void ActionRelease(StringName action) => _actions.Remove(action);
	public static float GetActionStrength(StringName action, bool exactMatch = false) => _actions.GetValueOrDefault(action);

	/// <summary>
	/// The deadzone is ignored and the vector is only cut to length 1, so holding right and down
	/// gives (1, 1) and then about (0.707, 0.707); Godot also zeroes a vector inside the deadzone
	/// and rescales the rest.
	/// </summary>
	public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
	{
		var v = new Vector2(GetActionStrength(positiveX) - GetActionStrength(negativeX), GetActionStrength(positiveY) - GetActionStrength(negativeY));
		return v.Length() > 1 ? v.Normalized() : v;
	}
}

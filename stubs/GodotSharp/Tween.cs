// Stand-in for the Godot engine (GodotSharp): tweens of properties over frame time (easing is left out: nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Tween : RefCounted
{
	public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
	public enum EaseType { In, Out, InOut, OutIn }
	public new class SignalName : RefCounted.SignalName
	{
		public static readonly StringName Finished = "finished";
	}
	public event Action Finished { add => Connect(SignalName.Finished, new Callable(value)); remove => Disconnect(SignalName.Finished, new Callable(value)); }

	readonly Node _bound;
	readonly List<List<PropertyTweener>> _steps = new();
	bool _parallel, _running = true;
	double _time;

	internal Tween(Node bound) => _bound = bound;

	public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
	{
		var t = new PropertyTweener(@object, property, finalVal, duration);
		if (_parallel && _steps.Count > 0) _steps[^1].Add(t);
		else _steps.Add([t]);
		_parallel = false;
		return t;
	}

	public Tween Parallel() { _parallel = true; return this; }
	public void Kill() => _running = false;

	/// <summary>Moves the tween on by one frame, if its node processes; false once it has ended.</summary>
	internal bool Step(double delta)
	{
		if (!_running || !IsInstanceValid(_bound)) return _running = false;
		if (!_bound.CanProcess()) return true;
		_time += delta;
		while (_steps.Count > 0)
		{
			var step = _steps[0];
			foreach (var t in step) t.Apply(_time);
			var length = step.Max(t => t.Duration);
			if (_time < length) return true;
			_time -= length;
			_steps.RemoveAt(0);
		}
		_running = false;
		EmitSignal(SignalName.Finished);
		return false;
	}
}

public class PropertyTweener : RefCounted
{
	readonly GodotObject _object;
	readonly StringName _property;
	Variant _final, _from;
	bool _hasFrom, _relative, _started;
	Callable? _interpolator;
	internal double Duration { get; }

	internal PropertyTweener(GodotObject o, NodePath property, Variant final, double duration) { _object = o; _property = (string)property; _final = final; Duration = duration; }

	public PropertyTweener From(Variant value) { _from = value; _hasFrom = true; return this; }
	public PropertyTweener AsRelative() { _relative = true; return this; }
	public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
	public PropertyTweener SetEase(Tween.EaseType ease) => this;
	public PropertyTweener SetCustomInterpolator(Callable interpolatorMethod) { _interpolator = interpolatorMethod; return this; }

	internal void Apply(double time)
	{
		if (!IsInstanceValid(_object)) return;
		if (!_started)
		{
			_started = true;
			if (!_hasFrom) _from = _object.Get(_property);
			if (_relative) _final = Mix(_from, _final, 1, 1);
		}
		double w = Duration <= 0 ? 1 : Math.Min(time / Duration, 1);
		if (_interpolator is Callable c) w = c.Call(w).As<double>();
		_object.Set(_property, w >= 1 ? _final : Mix(_from, _final, 1 - w, w));
	}

	/// <summary>a * wa + b * wb for the value types a tween moves.</summary>
	static Variant Mix(Variant a, Variant b, double wa, double wb)
	{
		float fa = (float)wa, fb = (float)wb;
		// Other pairs of types are not interpolated: the start value stays until the weight
		// reaches 1 and then the final value is set, unlike Godot, which also interpolates types
		// such as Vector3.
		return (a.Obj, b.Obj) switch
		{
			(Vector2 x, Vector2 y) => x * fa + y * fb,
			(Color x, Color y) => new Color(x.R * fa + y.R * fb, x.G * fa + y.G * fb, x.B * fa + y.B * fb, x.A * fa + y.A * fb),
			(Rect2 x, Rect2 y) => new Rect2(x.Position * fa + y.Position * fb, x.Size * fa + y.Size * fb),
			(long x, long y) => (long)Math.Round(x * wa + y * wb),
			(double or long, double or long) => Convert.ToDouble(a.Obj) * wa + Convert.ToDouble(b.Obj) * wb,
			_ => wb >= 1 ? b : a,
		};
	}
}

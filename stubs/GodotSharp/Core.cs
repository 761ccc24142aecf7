// Stand-in for the Godot engine (GodotSharp): objects, Variant, Callable, signals and calls by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Godot;

public enum Error { Ok, Failed, FileNotFound = 7, InvalidParameter = 31, ParseError = 43 }
public enum PropertyHint { None, Range, File = 13 }

/// <summary>
/// The hint and hint string are dropped here, while in Godot they shape how the inspector edits the
/// exported member.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") : Attribute { }
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public class ExportGroupAttribute(string name, string prefix = "") : Attribute { }
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public class ExportSubgroupAttribute(string name, string prefix = "") : Attribute { }
public class GlobalClassAttribute : Attribute { }
public class ToolAttribute : Attribute { }
public class SignalAttribute : Attribute { }

public sealed class StringName(string name)
{
	readonly string _name = name ?? "";
	public static implicit operator StringName(string s) => new(s);
	public static implicit operator string(StringName s) => s?._name;
	public static bool operator ==(StringName a, StringName b) => a?._name == b?._name;
	public static bool operator !=(StringName a, StringName b) => !(a == b);
	public override bool Equals(object o) => o is StringName s && s._name == _name;
	public override int GetHashCode() => _name.GetHashCode();
	public override string ToString() => _name;
}

public sealed class NodePath(string path)
{
	readonly string _path = path ?? "";
	public static implicit operator NodePath(string s) => new(s);
	public static implicit operator string(NodePath p) => p?._path;
	public override string ToString() => _path;
}

public readonly struct Rid(ulong id)
{
	static long _next;
	public ulong Id => id;
	internal static Rid Next() => new((ulong)Interlocked.Increment(ref _next));
}

/// <summary>A value of any type the engine passes around.</summary>
public readonly struct Variant
{
	public enum Type { Nil, Bool, Int, Float, String, Vector2, Rect2, Color, StringName, NodePath, Rid, Object, Callable, Dictionary, Array }

	internal readonly object Obj;
	Variant(object o) => Obj = o switch
	{
		int i => (long)i, float f => (double)f, Enum e => Convert.ToInt64(e), string[] a => new Collections.Array(a.Select(s => (Variant)s)),
		Variant v => v.Obj, _ => o,
	};
	internal static Variant Of(object o) => new(o);

	public Type VariantType => Obj switch
	{
		null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String, Vector2 => Type.Vector2,
		Rect2 => Type.Rect2, Color => Type.Color, StringName => Type.StringName, NodePath => Type.NodePath, Rid => Type.Rid,
		Callable => Type.Callable, Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array, _ => Type.Object,
	};

	public static Variant From<T>(in T from) => new(from);
	public T As<T>() => (T)To(typeof(T));
	public int AsInt32() => As<int>();
	public string AsString() => As<string>();
	public GodotObject AsGodotObject() => As<GodotObject>();
	public Callable AsCallable() => As<Callable>();
	public Collections.Array AsGodotArray() => As<Collections.Array>();
	public Collections.Array<T> AsGodotArray<T>() => new(AsGodotArray().Select(v => v.As<T>()));
	public Collections.Dictionary AsGodotDictionary() => As<Collections.Dictionary>();

	/// <summary>The value converted to a C# type, as a call by name or a signal hands it to a method.</summary>
	internal object To(System.Type t)
	{
		if (t == typeof(Variant)) return this;
		if (Obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
		if (t.IsInstanceOfType(Obj)) return Obj;
		if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(Obj));
		if (t == typeof(string)) return ToString();
		if (t == typeof(StringName)) return new StringName(Obj.ToString());
		if (t == typeof(NodePath)) return new NodePath(Obj.ToString());
		if (t == typeof(string[]) && Obj is Collections.Array a) return a.Select(v => v.AsString()).ToArray();
		if (Obj is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
			return Convert.ChangeType(Obj is double d && t != typeof(float) && t != typeof(double) ? Math.Truncate(d) : Obj, t, CultureInfo.InvariantCulture);
		throw new InvalidCastException($"Variant of {Obj.GetType().Name} is no {t.Name}");
	}

	public override string ToString() => Obj switch { null => "<null>", bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => Obj.ToString() };
	public override bool Equals(object o) => o is Variant v && Equals(Obj, v.Obj);
	public override int GetHashCode() => Obj?.GetHashCode() ?? 0;

	public static implicit operator Variant(bool v) => new(v);
	public static implicit operator Variant(int v) => new(v);
	public static implicit operator Variant(long v) => new(v);
	public static implicit operator Variant(float v) => new(v);
	public static implicit operator Variant(double v) => new(v);
	public static implicit operator Variant(string v) => new(v);
	public static implicit operator Variant(StringName v) => new(v);
	public static implicit operator Variant(NodePath v) => new(v);
	public static implicit operator Variant(Vector2 v) => new(v);
	public static implicit operator Variant(Rect2 v) => new(v);
	public static implicit operator Variant(Color v) => new(v);
	public static implicit operator Variant(Rid v) => new(v);
	public static implicit operator Variant(Callable v) => new(v);
	public static implicit operator Variant(GodotObject v) => new(v);
	public static implicit operator Variant(Collections.Array v) => new(v);
	public static implicit operator Variant(Collections.Dictionary v) => new(v);
	public static explicit operator bool(Variant v) => v.As<bool>();
	public static explicit operator int(Variant v) => v.As<int>();
	public static explicit operator long(Variant v) => v.As<long>();
	public static explicit operator float(Variant v) => v.As<float>();
	public static explicit operator double(Variant v) => v.As<double>();
	public static explicit operator string(Variant v) => v.As<string>();
	public static explicit operator Vector2(Variant v) => v.As<Vector2>();
}

/// <summary>A method of an object, or a C# delegate, to call later or on a signal.</summary>
public readonly struct Callable
{
	readonly GodotObject _target;
	readonly StringName _method;
	readonly Delegate _delegate;

	public Callable(GodotObject target, StringName method) { _target = target; _method = method; _delegate = null; }
	internal Callable(Delegate d) { _target = null; _method = null; _delegate = d; }

	public GodotObject Target => _target ?? _delegate?.Target as GodotObject;

	public static Callable From(Action action) => new(action);
	public static Callable From<TResult>(Func<TResult> func) => new(func);
	public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);

	public Variant Call(params Variant[] args)
	{
		if (_delegate is Action<Variant[]> raw) { raw(args); return default; }
		if (_delegate != null) return Variant.Of(GodotObject.Invoke(_delegate.Method, _delegate.Target, args));
		return _target.Call(_method, args);
	}

	public void CallDeferred(params Variant[] args)
	{
		var self = this;
		SceneTree.Defer(() => { if (self.Target == null || GodotObject.IsInstanceValid(self.Target)) self.Call(args); });
	}

	public override bool Equals(object o) => o is Callable c && (_delegate != null ? _delegate.Equals(c._delegate) : c._delegate == null && _target == c._target && _method == c._method);
	public override int GetHashCode() => _delegate?.GetHashCode() ?? HashCode.Combine(_target, _method);
}

public class GodotObject : IDisposable
{
	public class MethodName { }
	public class SignalName { }

	bool _freed;
	Dictionary<string, List<Callable>> _signals = new();

	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

	public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
	protected virtual void Dispose(bool disposing) => _freed = true;
	internal void Free() { if (_freed) return; _freed = true; Dispose(true); }
	internal GodotObject CloneObject() { var c = (GodotObject)MemberwiseClone(); c._signals = new(); return c; }

	public virtual void _Notification(int what) { }
	public virtual Variant _Get(StringName property) => default;
	public virtual bool _Set(StringName property, Variant value) => false;

	// -- Signals --------------------------------------------------------------

	public Error Connect(StringName signal, Callable callable, uint flags = 0)
	{
		// The flags argument is ignored, so one-shot and deferred connections act as plain ones,
		// though Godot honours them. A signal name the object does not declare is accepted here,
		// whereas Godot refuses it. A repeated connection returns InvalidParameter without a
		// message, whereas Godot also prints an error.
		lock (_signals)
		{
			if (!_signals.TryGetValue(signal, out var list)) _signals[signal] = list = new();
			if (list.Contains(callable)) return Error.InvalidParameter;
			list.Add(callable);
		}
		return Error.Ok;
	}

	public void Disconnect(StringName signal, Callable callable)
	{
		// Disconnecting a callable that is not connected does nothing here, whereas Godot prints
		// an error for it.
		lock (_signals) if (_signals.TryGetValue(signal, out var list)) list.Remove(callable);
	}

	public Error EmitSignal(StringName signal, params Variant[] args)
	{
		Callable[] list;
		lock (_signals) list = _signals.TryGetValue(signal, out var l) ? l.ToArray() : [];
		foreach (var c in list)
		{
			var target = c.Target;
			if (target != null && !IsInstanceValid(target)) { Disconnect(signal, c); continue; }
			GD.Try(() => c.Call(args));
		}
		// Ok comes back even for a signal name with no connections or no declaration, whereas
		// Godot's debug builds report an error for a signal that does not exist.
		return Error.Ok;
	}

	public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

	// -- Calls and properties by name ------------------------------------------

	const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

	/// <summary>The C# name for a Godot name: the name itself, else snake_case turned to PascalCase.</summary>
	static IEnumerable<string> Names(string name)
	{
		yield return name;
		// Because of this fallback, a snake_case name also reaches a C# member written in
		// PascalCase. In Godot, script members are found only under the names they were declared
		// with.
		if (name.Contains('_') || char.IsLower(name[0]))
			yield return string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
	}

	static MemberInfo FindMember(System.Type t, string name)
	{
		foreach (var n in Names(name))
		{
			var m = (MemberInfo)t.GetProperty(n, All);
			for (var b = t; m == null && b != null; b = b.BaseType) m = b.GetField(n, All);
			if (m != null) return m;
		}
		return null;
	}

	internal static MethodInfo FindMethod(System.Type t, string name, int argc) => Names(name)
		.SelectMany(n => t.GetMethods(All).Where(m => m.Name == n && !m.IsGenericMethodDefinition))
		.FirstOrDefault(m => { var ps = m.GetParameters(); return argc <= ps.Length && argc >= ps.Count(p => !p.IsOptional); });

	internal static object Invoke(MethodInfo m, object target, Variant[] args)
	{
		var ps = m.GetParameters();
		var values = new object[ps.Length];
		for (int i = 0; i < ps.Length; i++)
			values[i] = i < args.Length ? args[i].To(ps[i].ParameterType)
				: ps[i].HasDefaultValue && ps[i].DefaultValue != null ? ps[i].DefaultValue : new Variant().To(ps[i].ParameterType);
		try { return m.Invoke(target, values); }
		catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); throw; }
	}

	public Variant Call(StringName method, params Variant[] args)
	{
		var m = FindMethod(GetType(), method, args.Length);
		if (m == null) { GD.PrintErr($"Method '{method}' not found in {GetType().Name}"); return default; }
		return Variant.Of(Invoke(m, m.IsStatic ? null : this, args));
	}

	public void CallDeferred(StringName method, params Variant[] args) => new Callable(this, method).CallDeferred(args);
	public void CallDeferred(StringName method, ReadOnlySpan<Variant> args) => CallDeferred(method, args.ToArray());

	public Variant Get(StringName property)
	{
		string name = property;
		// A "name:sub" path is followed here into the member's own member, whereas Godot's Get
		// takes only a plain property name and leaves such paths to GetIndexed.
		if (name.Contains(':'))
		{
			var parts = name.Split(':', 2);
			var outer = Get(parts[0]).Obj;
			return Variant.Of(GetMember(FindMember(outer.GetType(), parts[1]), outer));
		}
		var member = FindMember(GetType(), name);
		if (member != null) return Variant.Of(GetMember(member, this));
		if (Names(name).Any(n => GetType().GetMethods(All).Any(m => m.Name == n)))
			return new Callable(this, name);
		return _Get(property);
	}

	public void Set(StringName property, Variant value)
	{
		string name = property;
		if (name.Contains(':'))
		{
			var parts = name.Split(':', 2);
			var outer = Get(parts[0]).Obj;
			var member = FindMember(outer.GetType(), parts[1]);
			SetMember(member, outer, value);
			Set(parts[0], Variant.Of(outer));
			return;
		}
		var m = FindMember(GetType(), name);
		if (m != null) SetMember(m, this, value);
		else if (!_Set(property, value)) GD.PrintErr($"Property '{name}' not found in {GetType().Name}");
	}

	static object GetMember(MemberInfo m, object target) => m switch
	{
		PropertyInfo p => p.GetValue(target), FieldInfo f => f.GetValue(target), _ => null,
	};

	static void SetMember(MemberInfo m, object target, Variant value)
	{
		if (m is PropertyInfo p) p.SetValue(target, value.To(p.PropertyType));
		else if (m is FieldInfo f) f.SetValue(target, value.To(f.FieldType));
	}
}

/// <summary>What <c>await ToSignal(...)</c> waits on: the continuation runs when the signal is emitted.</summary>
public class SignalAwaiter : INotifyCompletion
{
	Action _continuation;
	Variant[] _result;
	public bool IsCompleted { get; private set; }

	public SignalAwaiter(GodotObject source, StringName signal)
	{
		Callable callable = default;
		callable = new Callable((Action<Variant[]>)(args =>
		{
			source.Disconnect(signal, callable);
			_result = args;
			IsCompleted = true;
			_continuation?.Invoke();
		}));
		source.Connect(signal, callable);
	}

	public SignalAwaiter GetAwaiter() => this;
	public void OnCompleted(Action continuation) => _continuation = continuation;
	public Variant[] GetResult() => _result;
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
	public string ResourceName { get; set; } = "";
	public string ResourcePath { get; set; } = "";
	public string GetPath() => ResourcePath;
	/// <summary>
	/// The subresources flag is ignored, and every field is copied shallowly. Godot copies the
	/// stored properties and, when the flag is true, duplicates the sub-resources as well.
	/// </summary>
	public Resource Duplicate(bool subresources = false) => (Resource)CloneObject();
}

public static class StringExtensions
{
	public static string ToSnakeCase(this string s)
	{
		var sb = new System.Text.StringBuilder();
		for (int i = 0; i < s.Length; i++)
		{
			bool upper = char.IsUpper(s[i]);
			if (upper && i > 0 && (!char.IsUpper(s[i - 1]) || i + 1 < s.Length && char.IsLower(s[i + 1]))) sb.Append('_');
			sb.Append(char.ToLowerInvariant(s[i]));
		}
		return sb.ToString();
	}
}

public static class GD
{
	public static void Print(string what) => Console.WriteLine(what);
	public static void PrintErr(string what) { Errors.Add(what); Console.Error.WriteLine("ERROR: " + what); }
	/// <summary>Stand-in: the errors printed since the start, as the engine's log holds them.</summary>
	public static List<string> Errors { get; } = new();

	/// <summary>Runs game code the way the engine does: an exception is printed, and the engine goes on.</summary>
	internal static void Try(Action a)
	{
		try { a(); }
		catch (Exception e) { PrintErr(e.ToString()); }
	}
}

public static class Mathf
{
	public static float Abs(float s) => Math.Abs(s);
	public static int Abs(int s) => Math.Abs(s);
	public static int CeilToInt(double s) => (int)Math.Ceiling(s);
	public static int FloorToInt(float s) => (int)MathF.Floor(s);
	public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
	public static double Max(double a, double b) => Math.Max(a, b);
	public static float Max(float a, float b) => Math.Max(a, b);
	public static float Min(float a, float b) => Math.Min(a, b);
	public static int Min(int a, int b) => Math.Min(a, b);
	public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
}

public static class OS
{
	/// <summary>
	/// This always returns true, whereas Godot returns false in release exports.
	/// </summary>
	public static bool IsDebugBuild() => true;
}

public static class Engine
{
	/// <summary>
	/// The number is only stored and no frame cap follows from it, whereas Godot limits frames per
	/// second with it (0 meaning no limit).
	/// </summary>
	public static int MaxFps { get; set; }
}

public static class Time
{
	/// <summary>
	/// This reads the scene tree's own tick counter and gives 0 while no tree exists, whereas Godot
	/// counts real milliseconds since the engine started.
	/// </summary>
	public static ulong GetTicksMsec() => SceneTree.Instance?.TicksMsec ?? 0;
}

public static class DisplayServer
{
	public enum VSyncMode { Disabled, Enabled, Adaptive, Mailbox }
	/// <summary>
	/// The mode is only stored, starting as Enabled, and the window id is ignored. Godot applies
	/// the mode to that window's presentation.
	/// </summary>
	static VSyncMode _vsync = VSyncMode.Enabled;
	public static VSyncMode WindowGetVsyncMode(int windowId = 0) => _vsync;
	public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsync = vsyncMode;
}

// Stand-in for the Godot engine (GodotSharp): nodes, the scene tree and its frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public class Node : GodotObject
{
	public new class MethodName : GodotObject.MethodName
	{
		public static readonly StringName AddChild = "AddChild";
		public static readonly StringName MoveChild = "MoveChild";
	}
	public new class SignalName : GodotObject.SignalName
	{
		public static readonly StringName Ready = "ready";
	}
	public enum InternalMode { Disabled, Front, Back }
	public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
	public const int NotificationWMGoBackRequest = 1007;

	static long _ids;
	readonly List<Node> _children = new();
	readonly HashSet<string> _groups = new();
	Node _parent;
	SceneTree _tree;
	bool _readied;

	public StringName Name { get; set; }
	public ProcessModeEnum ProcessMode { get; set; }

	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }
	public virtual void _Input(InputEvent @event) { }
	public virtual void _UnhandledInput(InputEvent @event) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }
	/// <summary>The engine's own work for a node that can process (audio, physics), each frame.</summary>
	internal virtual void EngineProcess(double delta) { }
	internal virtual void EngineEnterTree() { }

	public SceneTree GetTree() => _tree;
	public bool IsInsideTree() => _tree != null;
	public Node GetParent() => _parent;
	public T GetParent<T>() where T : class => _parent as T;
	public Viewport GetViewport() => this as Viewport ?? _parent?.GetViewport();
	public Tween CreateTween() => SceneTree.Instance.AddTween(new Tween(this));
	public void ResetPhysicsInterpolation() { }

	// -- Children ---------------------------------------------------------------

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
	{
		if (node._parent != null) { GD.PrintErr($"Can't add child '{node.Name}' to '{Name}', already has a parent"); return; }
		node.Name ??= forceReadableName ? node.GetType().Name : $"@{node.GetType().Name}@{Interlocked.Increment(ref _ids)}";
		// Sibling names are not made unique here, unlike Godot, which renames a child whose name
		// another child already has.
		_children.Add(node);
		node._parent = this;
		if (_tree != null) node.AddToTree(_tree);
	}

	public void RemoveChild(Node node)
	{
		if (node._parent != this) return;
		if (_tree != null) node.Exit();
		_children.Remove(node);
		node._parent = null;
	}

	public void MoveChild(Node childNode, int toIndex)
	{
		_children.Remove(childNode);
		_children.Insert(toIndex < 0 ? _children.Count + 1 + toIndex : Math.Min(toIndex, _children.Count), childNode);
	}

	/// <summary>
	/// includeInternal is ignored, and AddChild drops its internal mode, so every child is counted
	/// and listed, unlike Godot, which leaves internal children out by default.
	/// </summary>
	public int GetChildCount(bool includeInternal = false) => _children.Count;
	public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx);
	public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

	internal void AddToTree(SceneTree tree) { Enter(tree); PropagateReady(); }

	void Enter(SceneTree tree)
	{
		_tree = tree;
		GD.Try(EngineEnterTree);
		GD.Try(_EnterTree);
		foreach (var c in _children.ToArray()) c.Enter(tree);
	}

	void PropagateReady()
	{
		foreach (var c in _children.ToArray()) c.PropagateReady();
		if (_readied || _tree == null) return;
		_readied = true;
		GD.Try(_Ready);
		EmitSignal(SignalName.Ready);
	}

	void Exit()
	{
		foreach (var c in _children.ToArray()) c.Exit();
		GD.Try(_ExitTree);
		_tree = null;
	}

	/// <summary>This node and all below it, in tree order.</summary>
	public IEnumerable<Node> Subtree()
	{
		yield return this;
		foreach (var c in _children.ToArray())
			foreach (var n in c.Subtree()) yield return n;
	}

	// -- Paths, groups, freeing ----------------------------------------------------

	public NodePath GetPath() => _parent == null ? "/" + Name : _parent.GetPath() + "/" + Name;

	public Node GetNodeOrNull(NodePath path)
	{
		string p = path;
		Node n = this;
		if (p.StartsWith('/')) { n = _tree?.Root; p = p.Substring(1); if (p.StartsWith("root")) p = p.Substring(4).TrimStart('/'); }
		foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			if (n == null) return null;
			n = part switch
			{
				"." => n,
				".." => n._parent,
				_ when part.StartsWith('%') => n.Subtree().Skip(1).FirstOrDefault(c => c.Name == part.Substring(1)),
				_ => n._children.FirstOrDefault(c => c.Name == part),
			};
		}
		return n;
	}

	public Node GetNode(NodePath path)
	{
		var n = GetNodeOrNull(path);
		if (n == null) GD.PrintErr($"Node not found: '{path}' (relative to '{GetPath()}')");
		return n;
	}

	public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

	public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
	public bool IsInGroup(StringName group) => _groups.Contains(group);

	public void QueueFree() => SceneTree.Instance.QueueDelete(this);

	/// <summary>Whether the node processes now, from its process mode, its parents' and the pause.</summary>
	public bool CanProcess()
	{
		if (_tree == null) return false;
		var n = this;
		while (n.ProcessMode == ProcessModeEnum.Inherit && n._parent != null) n = n._parent;
		return n.ProcessMode switch
		{
			ProcessModeEnum.Always => true,
			ProcessModeEnum.Disabled => false,
			ProcessModeEnum.WhenPaused => _tree.Paused,
			_ => !_tree.Paused,
		};
	}

	internal void FreeTree()
	{
		_parent?.RemoveChild(this);
		foreach (var n in Subtree().Reverse()) n.Free();
	}
}

public class Viewport : Node
{
	Vector2 _size = new(1280, 720);
	public event Action SizeChanged { add => Connect("size_changed", new Callable(value)); remove => Disconnect("size_changed", new Callable(value)); }
	public Vector2 Size { get => _size; set { _size = value; EmitSignal("size_changed"); } }
	public Rect2 GetVisibleRect() => new(Vector2.Zero, _size);
	/// <summary>Where the last touch or click was.</summary>
	public Vector2 MousePosition { get; set; }
}

public class Window : Viewport { }

public class SceneTreeTimer : RefCounted
{
	internal bool ProcessAlways;
	public double TimeLeft { get; set; }
	public event Action Timeout { add => Connect("timeout", new Callable(value)); remove => Disconnect("timeout", new Callable(value)); }
}

public class SceneTree : GodotObject
{
	public new class SignalName : GodotObject.SignalName
	{
		public static readonly StringName ProcessFrame = "process_frame";
	}
	/// <summary>
	/// Each frame advances physics, process, timers and tweens by this fixed step, unlike Godot,
	/// whose delta is the measured time since the last frame.
	/// </summary>
	public const double FrameTime = 1.0 / 60;

	/// <summary>The running tree (one at a time).</summary>
	public static SceneTree Instance { get; private set; }

	static readonly ConcurrentQueue<Action> _deferred = new();
	readonly List<Node> _deleteQueue = new();
	readonly List<SceneTreeTimer> _timers = new();
	readonly List<Tween> _tweens = new();
	readonly MainThreadContext _context = new();
	long _frames;

	public Window Root { get; }
	public Node CurrentScene { get; set; }
	public bool Paused { get; set; }
	/// <summary>Set once the game has called <see cref="Quit"/>.</summary>
	public bool HasQuit { get; private set; }
	/// <summary>
	/// This comes from the frame count, not the clock: after 90 frames it gives 90 * 1000 / 60 =
	/// 1500.
	/// </summary>
	public ulong TicksMsec => (ulong)(_frames * 1000 / 60);

	public SceneTree()
	{
		Instance = this;
		_deferred.Clear();
		GD.Errors.Clear();
		Input.Reset();
		AudioServer.Reset();
		Engine.MaxFps = 0;
		DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Enabled);
		SynchronizationContext.SetSynchronizationContext(_context);
		Root = new Window { Name = "root" };
		Root.AddToTree(this);
	}

	/// <summary>
	/// processInPhysics and ignoreTimeScale are ignored here, and Frame counts every timer down
	/// once per frame, after _Process.
	/// </summary>
	public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
	{
		var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
		_timers.Add(t);
		return t;
	}

	/// <summary>
	/// exitCode is ignored and nothing stops here: only HasQuit is set, which the host checks,
	/// unlike Godot, which ends the main loop.
	/// </summary>
	public void Quit(int exitCode = -1) => HasQuit = true;

	internal Tween AddTween(Tween t) { _tweens.Add(t); return t; }
	internal static void Defer(Action a) => _deferred.Enqueue(a);
	internal void QueueDelete(Node n) { if (!_deleteQueue.Contains(n)) _deleteQueue.Add(n); }

	/// <summary>Runs one frame: physics, process, timers, tweens, awaited continuations, deferred calls, then frees.</summary>
	public void Frame()
	{
		_context.WaitForWorkers();
		_frames++;
		var nodes = Root.Subtree().ToList();
		foreach (var n in nodes.Where(n => n.CanProcess())) GD.Try(() => n._PhysicsProcess(FrameTime));
		foreach (var n in nodes.Where(n => n.CanProcess())) GD.Try(() => n.EngineProcess(FrameTime));
		EmitSignal(SignalName.ProcessFrame);
		Flush();
		foreach (var n in nodes.Where(n => n.CanProcess())) GD.Try(() => n._Process(FrameTime));
		Flush();
		foreach (var t in _timers.ToArray())
		{
			if (!t.ProcessAlways && Paused) continue;
			t.TimeLeft = Math.Max(0, t.TimeLeft - FrameTime);
			if (t.TimeLeft > 0) continue;
			_timers.Remove(t);
			t.EmitSignal("timeout");
		}
		foreach (var t in _tweens.ToArray())
			if (!t.Step(FrameTime)) _tweens.Remove(t);
		Flush();
		foreach (var n in _deleteQueue.ToArray()) if (IsInstanceValid(n)) n.FreeTree();
		_deleteQueue.Clear();
	}

	/// <summary>Runs the awaited continuations and the deferred calls, also those they queue.</summary>
	public void Flush()
	{
		for (int i = 0; i < 100000 && (_context.RunPending() | _deferred.TryDequeue(out var a)); i++)
			if (a != null) GD.Try(a);
	}

	/// <summary>Sends a notification to every node, as the window does for the phone's back button.</summary>
	public void PropagateNotification(int what)
	{
		foreach (var n in Root.Subtree()) GD.Try(() => n._Notification(what));
	}

	/// <summary>Sends an input event to the nodes that can process, last in tree order first.</summary>
	public void PushInput(InputEvent e)
	{
		// Nothing stops an event once it is handled: every node that can process gets every pass,
		// unlike Godot, where marking input handled ends its propagation.
		var nodes = Root.Subtree().Reverse().ToList();
		foreach (var n in nodes.Where(n => n.CanProcess())) GD.Try(() => n._Input(e));
		foreach (var n in nodes.Where(n => n.CanProcess())) GD.Try(() => n._UnhandledInput(e));
		if (e is InputEventKey)
			foreach (var n in nodes.Where(n => n.CanProcess())) GD.Try(() => n._UnhandledKeyInput(e));
	}

	/// <summary>The main thread's context: what <c>await</c> hands back runs here, each frame.</summary>
	sealed class MainThreadContext : SynchronizationContext
	{
		readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
		int _awaiting, _idle = Busy();
		public override void OperationStarted() => Interlocked.Increment(ref _awaiting);
		public override void OperationCompleted() => Interlocked.Decrement(ref _awaiting);

		/// <summary>Work on other threads takes no frame time: while the game awaits, the frame waits for them (a few seconds at most).</summary>
		public void WaitForWorkers()
		{
			if (_awaiting == 0) _idle = Math.Min(_idle, Busy());
			for (int i = 0; i < 2000 && _awaiting > 0 && Busy() > _idle && _queue.IsEmpty; i++) Thread.Sleep(1);
		}

		public static int Busy()
		{
			ThreadPool.GetMaxThreads(out int max, out _);
			ThreadPool.GetAvailableThreads(out int available, out _);
			return max - available + (int)ThreadPool.PendingWorkItemCount;
		}

		public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
		public override void Send(SendOrPostCallback d, object state) => d(state);
		public bool RunPending()
		{
			if (!_queue.TryDequeue(out var item)) return false;
			GD.Try(() => item.Item1(item.Item2));
			return true;
		}
	}
}

// Part of the engine stand-in: the scene tree and its frame loop. One frame: the clock and the
// frame counter advance, process_frame is emitted, physics and process run over the tree, timers
// and tweens advance, deferred calls run and queued nodes are freed. Exceptions thrown by game
// code inside the loop are printed as the engine would and kept in Errors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
	public new class SignalName : GodotObject.SignalName
	{
		public static readonly StringName ProcessFrame = "process_frame";
		public static readonly StringName PhysicsFrame = "physics_frame";
	}

	[ThreadStatic]
	private static SceneTree _current;

	private readonly List<SceneTreeTimer> _timers = new();
	private readonly List<Tween> _tweens = new();
	private readonly Queue<Action> _deferred = new();
	private readonly List<Node> _deleteQueue = new();
	private readonly MainLoopContext _context;

	/// <summary>Exceptions the game's code threw inside the loop, in order.</summary>
	public List<Exception> Errors { get; } = new();

	public static SceneTree Current => _current;

	public Window Root { get; }

	/// <summary>The node above root, so "/root/..." paths resolve.</summary>
	internal Node RootHolder { get; } = new();

	public bool Paused { get; set; }
	public double ProcessDelta { get; private set; }
	public bool QuitRequested { get; private set; }
	public int ExitCode { get; private set; }
	public Node CurrentScene { get; set; }
	public long FramesDrawn { get; private set; }

	public SceneTree()
	{
		_current = this;
		Root = new Window { Name = "root" };
		RootHolder.AddChild(Root);
		Root.PropagateEnterTree(this);
		Root.PropagateReady();
		_context = new MainLoopContext();
		SynchronizationContext.SetSynchronizationContext(_context);
	}

	public Node GetCurrentScene() => CurrentScene;

	public void Quit(int exitCode = 0)
	{
		QuitRequested = true;
		ExitCode = exitCode;
	}

	public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
	{
		var timer = new SceneTreeTimer(timeSec, processAlways, ignoreTimeScale);
		_timers.Add(timer);
		return timer;
	}

	internal void AddTween(Tween tween) => _tweens.Add(tween);

	/// <summary>Runs one frame of the loop.</summary>
	public void Step(double delta)
	{
		_current = this;
		SynchronizationContext.SetSynchronizationContext(_context);
		double scaled = delta * Engine.TimeScale;
		ProcessDelta = scaled;
		Time.Advance(delta);
		FramesDrawn++;
		EmitSignal(SignalName.ProcessFrame);
		RunDeferred();
		foreach (var node in Walk(Root).ToList())
			if (node.IsInsideTree())
				node.PhysicsFrame(scaled);
		EmitSignal(SignalName.PhysicsFrame);
		foreach (var node in Walk(Root).ToList())
			if (node.IsInsideTree())
				node.ProcessFrame(scaled);
		foreach (var timer in _timers.ToList())
		{
			if (timer.ProcessAlways || !Paused)
				timer.Advance(timer.IgnoreTimeScale ? delta : scaled);
			if (timer.Fired)
				_timers.Remove(timer);
		}
		foreach (var tween in _tweens.ToList())
		{
			if (!tween.IsValid())
			{
				_tweens.Remove(tween);
				continue;
			}
			if (tween.CanRun(Paused))
				Guard(() => tween.Advance(scaled));
		}
		RunDeferred();
		_context.RunPosted();
		FlushDeletes();
	}

	/// <summary>Delivers an input event to the nodes, the last in the tree first.</summary>
	public void PushInput(InputEvent @event)
	{
		Input.Record(@event);
		foreach (var node in Walk(Root).Reverse().ToList())
		{
			if (node.IsInsideTree())
				node.DeliverInput(@event);
		}
		foreach (var node in Walk(Root).Reverse().ToList())
		{
			if (node.IsInsideTree())
				node.DeliverUnhandledInput(@event);
		}
		RunDeferred();
	}

	private static IEnumerable<Node> Walk(Node node)
	{
		yield return node;
		foreach (var child in node.AllChildren.ToList())
			foreach (var n in Walk(child))
				yield return n;
	}

	internal static void Deferred(Action action)
	{
		if (_current == null)
			action();
		else
			_current._deferred.Enqueue(action);
	}

	private void RunDeferred()
	{
		while (_deferred.Count > 0)
			Guard(_deferred.Dequeue());
	}

	internal static void QueueDelete(Node node)
	{
		if (_current == null)
			node.FreeNow();
		else
			_current._deleteQueue.Add(node);
	}

	private void FlushDeletes()
	{
		while (_deleteQueue.Count > 0)
		{
			var batch = _deleteQueue.ToList();
			_deleteQueue.Clear();
			foreach (var node in batch)
				if (IsInstanceValid(node))
					Guard(node.FreeNow);
		}
	}

	/// <summary>Frees the whole tree, as the engine does when it shuts down.</summary>
	public void Finish()
	{
		foreach (var child in Root.AllChildren.ToList())
			Guard(child.FreeNow);
		RunDeferred();
		if (_current == this)
			_current = null;
	}

	/// <summary>Runs game code the way the engine calls it: an exception is printed, kept and the loop goes on.</summary>
	internal static void Guard(Action action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			var tree = _current;
			if (tree == null)
				throw;
			tree.Errors.Add(e);
			GD.PrintErr($"ERROR: {e}");
		}
	}

	/// <summary>Runs posted continuations (awaited tasks) on the main loop.</summary>
	private sealed class MainLoopContext : SynchronizationContext
	{
		private readonly Queue<(SendOrPostCallback, object)> _posted = new();
		private readonly Thread _mainThread = Thread.CurrentThread;

		public override void Post(SendOrPostCallback d, object state)
		{
			lock (_posted)
				_posted.Enqueue((d, state));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (Thread.CurrentThread == _mainThread)
				d(state);
			else
				Post(d, state);
		}

		public void RunPosted()
		{
			while (true)
			{
				(SendOrPostCallback d, object state) item;
				lock (_posted)
				{
					if (_posted.Count == 0)
						return;
					item = _posted.Dequeue();
				}
				Guard(() => item.d(item.state));
			}
		}
	}
}

public partial class SceneTreeTimer : RefCounted
{
	public new class SignalName : RefCounted.SignalName
	{
		public static readonly StringName Timeout = "timeout";
	}

	internal bool ProcessAlways { get; }
	internal bool IgnoreTimeScale { get; }
	public double TimeLeft { get; set; }

	internal SceneTreeTimer(double timeSec, bool processAlways, bool ignoreTimeScale)
	{
		TimeLeft = timeSec;
		ProcessAlways = processAlways;
		IgnoreTimeScale = ignoreTimeScale;
	}

	internal bool Fired { get; private set; }

	internal void Advance(double delta)
	{
		if (Fired)
			return;
		TimeLeft -= delta;
		if (TimeLeft <= 0)
		{
			TimeLeft = 0;
			Fired = true;
			EmitSignal(SignalName.Timeout);
		}
	}
}

// Part of the engine stand-in: tweens, advanced by the frame loop. Steps run one after another;
// the tweeners of one step run side by side.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Tweener : RefCounted
{
	internal double Delay;
	internal double Elapsed;

	/// <summary>Advances the tweener; true once it's done.</summary>
	internal virtual bool Step(double delta)
	{
		Elapsed += delta;
		return Elapsed >= Delay;
	}
}

public partial class PropertyTweener : Tweener
{
	private readonly GodotObject _object;
	private readonly NodePath _property;
	private readonly Variant _final;
	private readonly double _duration;
	private Variant? _from;
	private Variant _start;
	private bool _started;
	private Tween.TransitionType _trans = Tween.TransitionType.Linear;
	private Tween.EaseType _ease = Tween.EaseType.InOut;

	internal PropertyTweener(GodotObject obj, NodePath property, Variant final, double duration)
	{
		_object = obj;
		_property = property;
		_final = final;
		_duration = duration;
	}

	public PropertyTweener From(Variant value)
	{
		_from = value;
		return this;
	}

	public PropertyTweener SetEase(Tween.EaseType ease)
	{
		_ease = ease;
		return this;
	}

	public PropertyTweener SetTrans(Tween.TransitionType trans)
	{
		_trans = trans;
		return this;
	}

	internal override bool Step(double delta)
	{
		Elapsed += delta;
		if (Elapsed < Delay)
			return false;
		if (!GodotObject.IsInstanceValid(_object))
			return true;
		if (!_started)
		{
			_started = true;
			_start = _from ?? PropertyAccess.GetPath(_object, _property);
			if (_from.HasValue)
				PropertyAccess.SetPath(_object, _property, _start);
		}
		var end = _final;
		double t = _duration <= 0 ? 1 : Math.Min(1, (Elapsed - Delay) / _duration);
		PropertyAccess.SetPath(_object, _property, t >= 1 ? end : Interpolation.Lerp(_start, end, Interpolation.Ease(t, _trans, _ease)));
		return t >= 1;
	}
}

public partial class CallbackTweener : Tweener
{
	private readonly Callable _callback;

	internal CallbackTweener(Callable callback)
	{
		_callback = callback;
	}

	public CallbackTweener SetDelay(double delay)
	{
		Delay = delay;
		return this;
	}

	internal override bool Step(double delta)
	{
		if (!base.Step(delta))
			return false;
		if (!_callback.IsDead)
			_callback.Call();
		return true;
	}
}

public partial class IntervalTweener : Tweener
{
	internal IntervalTweener(double time)
	{
		Delay = time;
	}
}

public partial class MethodTweener : Tweener
{
	private readonly Callable _method;
	private readonly Variant _from;
	private readonly Variant _to;
	private readonly double _duration;

	internal MethodTweener(Callable method, Variant from, Variant to, double duration)
	{
		_method = method;
		_from = from;
		_to = to;
		_duration = duration;
	}

	internal override bool Step(double delta)
	{
		Elapsed += delta;
		if (Elapsed < Delay)
			return false;
		if (_method.IsDead)
			return true;
		double t = _duration <= 0 ? 1 : Math.Min(1, (Elapsed - Delay) / _duration);
		_method.Call(t >= 1 ? _to : Interpolation.Lerp(_from, _to, t));
		return t >= 1;
	}
}

public partial class SubtweenTweener : Tweener
{
	private readonly Tween _subtween;

	internal SubtweenTweener(Tween subtween)
	{
		_subtween = subtween;
		subtween.Detach();
	}

	internal override bool Step(double delta)
	{
		Elapsed += delta;
		if (Elapsed < Delay)
			return false;
		_subtween.Advance(delta);
		return !_subtween.IsRunning();
	}
}

public partial class Tween : RefCounted
{
	public new class SignalName : RefCounted.SignalName
	{
		public static readonly StringName Finished = "finished";
		public static readonly StringName StepFinished = "step_finished";
		public static readonly StringName LoopFinished = "loop_finished";
	}

	public enum TransitionType : long
	{
		Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring,
	}

	public enum EaseType : long
	{
		In, Out, InOut, OutIn,
	}

	private readonly Node _bound;
	private readonly List<List<Tweener>> _steps = new();
	private int _current;
	private bool _parallel;
	private bool _nextParallel;
	private int _loops = 1;
	private int _loopsDone;
	private bool _killed;
	private bool _finished;
	private bool _detached;

	/// <summary>
	/// A tween made with new has no bound node, so IsValid is true for it here; the engine treats a
	/// tween created with new as invalid.
	/// </summary>
	public Tween()
	{
	}

	internal Tween(Node bound)
	{
		_bound = bound;
	}

	private T Append<T>(T tweener) where T : Tweener
	{
		if (_steps.Count == 0 || !(_parallel || _nextParallel))
			_steps.Add(new List<Tweener>());
		_steps[^1].Add(tweener);
		_nextParallel = false;
		return tweener;
	}

	public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
		Append(new PropertyTweener(@object, property, finalVal, duration));

	public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

	public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

	public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
		Append(new MethodTweener(method, from, to, duration));

	public SubtweenTweener TweenSubtween(Tween subtween) => Append(new SubtweenTweener(subtween));

	public Tween Parallel()
	{
		_nextParallel = true;
		return this;
	}

	public Tween Chain()
	{
		_nextParallel = false;
		if (_parallel)
			_steps.Add(new List<Tweener>());
		return this;
	}

	public Tween SetParallel(bool parallel = true)
	{
		_parallel = parallel;
		return this;
	}

	public Tween SetLoops(int loops = 0)
	{
		_loops = loops;
		return this;
	}

	public void Kill() => _killed = true;
	public bool IsRunning() => !_killed && !_finished;
	public bool IsValid() => !_killed && !_finished && (_bound == null || IsInstanceValid(_bound));

	internal void Detach() => _detached = true;

	internal bool CanRun(bool treePaused)
	{
		if (_detached)
			return false;
		if (_bound == null)
			return !treePaused;
		return _bound.IsInsideTree() && _bound.CanProcess();
	}

	internal void Advance(double delta)
	{
		if (_killed || _finished)
			return;
		if (_steps.Count == 0)
		{
			_finished = true;
			EmitSignal(SignalName.Finished);
			return;
		}
		// Only the current step advances per call, so time left when a step ends is lost and the
		// next step waits for the next call; the engine spends leftover time on the following
		// steps within the same frame.
		var step = _steps[_current];
		bool done = true;
		foreach (var tweener in step.ToList())
			done &= tweener.Step(delta);
		if (!done || _killed)
			return;
		EmitSignal(SignalName.StepFinished, _current);
		_current++;
		if (_current < _steps.Count)
			return;
		_loopsDone++;
		if (_loops == 0 || _loopsDone < _loops)
		{
			_current = 0;
			foreach (var t in _steps.SelectMany(s => s))
				t.Elapsed = 0;
			EmitSignal(SignalName.LoopFinished, _loopsDone);
			return;
		}
		_finished = true;
		EmitSignal(SignalName.Finished);
	}
}

/// <summary>Plain interpolation and easing for tweens.</summary>
internal static class Interpolation
{
	/// <summary>
	/// Only the pairs listed below are interpolated; other types, such as Vector3 or Vector2I, hold
	/// the start value and jump to the end when t reaches 1, where the engine blends them as well.
	/// </summary>
	public static Variant Lerp(Variant a, Variant b, double t) => (a.Obj, b.Obj) switch
	{
		(double x, double y) => x + (y - x) * t,
		(long x, long y) => (long)Math.Round(x + (y - x) * t),
		(long x, double y) => x + (y - x) * t,
		(double x, long y) => x + (y - x) * t,
		(Vector2 x, Vector2 y) => x + (y - x) * (float)t,
		(Color x, Color y) => new Color(x.R + (y.R - x.R) * (float)t, x.G + (y.G - x.G) * (float)t, x.B + (y.B - x.B) * (float)t, x.A + (y.A - x.A) * (float)t),
		_ => t >= 1 ? b : a,
	};

	public static double Ease(double t, Tween.TransitionType trans, Tween.EaseType ease)
	{
		// Elastic and Spring have no curve here and fall back to linear, unlike the engine, which
		// gives each its own.
		Func<double, double> easeIn = trans switch
		{
			Tween.TransitionType.Linear => x => x,
			Tween.TransitionType.Sine => x => 1 - Math.Cos(x * Math.PI / 2),
			Tween.TransitionType.Quad => x => x * x,
			Tween.TransitionType.Cubic => x => x * x * x,
			Tween.TransitionType.Quart => x => x * x * x * x,
			Tween.TransitionType.Quint => x => x * x * x * x * x,
			Tween.TransitionType.Expo => x => x <= 0 ? 0 : Math.Pow(2, 10 * (x - 1)),
			Tween.TransitionType.Circ => x => 1 - Math.Sqrt(1 - x * x),
			Tween.TransitionType.Back => x => x * x * (2.70158 * x - 1.70158),
			Tween.TransitionType.Bounce => x => 1 - BounceOut(1 - x),
			_ => x => x,
		};
		return ease switch
		{
			Tween.EaseType.In => easeIn(t),
			Tween.EaseType.Out => 1 - easeIn(1 - t),
			Tween.EaseType.InOut => t < 0.5 ? easeIn(t * 2) / 2 : 1 - easeIn((1 - t) * 2) / 2,
			_ => t < 0.5 ? (1 - easeIn(1 - t * 2)) / 2 : 0.5 + easeIn(t * 2 - 1) / 2,
		};
	}

	private static double BounceOut(double x)
	{
		if (x < 1 / 2.75)
			return 7.5625 * x * x;
		if (x < 2 / 2.75)
			return 7.5625 * (x -= 1.5 / 2.75) * x + 0.75;
		if (x < 2.5 / 2.75)
			return 7.5625 * (x -= 2.25 / 2.75) * x + 0.9375;
		return 7.5625 * (x -= 2.625 / 2.75) * x + 0.984375;
	}
}

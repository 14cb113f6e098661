// Stand-in for the spine-godot module classes, which stock GodotSharp lacks. There is no
// skeleton art here: skins are names, every animation lasts one second except those whose length
// the game's timing relies on (SpineAnimation.Lengths, what the art would hold), tracks hold the
// animation set on them and advance with the frame, and completing one raises AnimationCompleted.
using System.Collections.Generic;

namespace Godot;

public partial class SpineSprite : Node2D
{
	/// <summary>
	/// Only AnimationCompleted is ever emitted by this stub, from RaiseCompleted while processing.
	/// AnimationStarted and AnimationEvent are declared but never raised. Spine-godot raises them
	/// when an entry starts and when the art fires an event.
	/// </summary>
	[Signal]
	public delegate void AnimationStartedEventHandler(GodotObject spineSprite, GodotObject animationState, GodotObject trackEntry);
	[Signal]
	public delegate void AnimationCompletedEventHandler(GodotObject spineSprite, GodotObject animationState, GodotObject trackEntry);
	[Signal]
	public delegate void AnimationEventEventHandler(GodotObject spineSprite, GodotObject animationState, GodotObject trackEntry, GodotObject spineEvent);

	private SpineAnimationState _state;
	private readonly SpineSkeleton _skeleton = new();
	private readonly SpineSkeletonDataResource _data = new();

	public SpineAnimationState GetAnimationState() => _state ??= new SpineAnimationState(this);

	public SpineSkeleton GetSkeleton() => _skeleton;

	public SpineSkeletonDataResource GetSkeletonDataRes() => _data;

	public SpineSkin NewSkin(string name) => new(name);

	public override void _Notification(int what)
	{
		if (what == NotificationProcess)
			GetAnimationState().Update((float)GetProcessDeltaTime());
	}

	internal void RaiseCompleted(SpineAnimationState state, SpineTrackEntry entry)
	{
		EmitSignal(SignalName.AnimationCompleted, this, state, entry);
	}
}

public partial class SpineAnimationState : RefCounted
{
	private readonly SpineSprite _sprite;
	private readonly Dictionary<int, SpineTrackEntry> _tracks = new();
	private readonly Dictionary<int, Queue<(SpineTrackEntry entry, float delay)>> _queued = new();
	private float _timeScale = 1;

	public SpineAnimationState() { }

	internal SpineAnimationState(SpineSprite sprite)
	{
		_sprite = sprite;
	}

	public SpineTrackEntry SetAnimation(string animationName, bool loop = true, int trackId = 0)
	{
		_queued.Remove(trackId);
		var entry = new SpineTrackEntry(animationName, loop);
		_tracks[trackId] = entry;
		return entry;
	}

	/// <summary>
	/// The delay is kept with the queued entry but never read. The next entry takes over the track
	/// as soon as the current one completes. Spine-godot instead starts it after the given delay.
	/// </summary>
	public SpineTrackEntry AddAnimation(string animationName, float delay = 0, bool loop = true, int trackId = 0)
	{
		var entry = new SpineTrackEntry(animationName, loop);
		if (!_tracks.ContainsKey(trackId))
		{
			_tracks[trackId] = entry;
			return entry;
		}
		if (!_queued.TryGetValue(trackId, out var queue))
			_queued[trackId] = queue = new();
		queue.Enqueue((entry, delay));
		return entry;
	}

	/// <summary>
	/// This stub clears the track at once, ignores mixDuration and returns null. Spine-godot
	/// instead returns a track entry for the empty animation and mixes the old one out over
	/// mixDuration.
	/// </summary>
	public SpineTrackEntry SetEmptyAnimation(int trackId, float mixDuration)
	{
		_queued.Remove(trackId);
		_tracks.Remove(trackId);
		return null;
	}

	public SpineTrackEntry GetCurrent(int trackId) => _tracks.GetValueOrDefault(trackId);

	public void SetTimeScale(float timeScale)
	{
		_timeScale = timeScale;
	}

	internal void Update(float delta)
	{
		foreach (var (trackId, entry) in new List<KeyValuePair<int, SpineTrackEntry>>(_tracks))
		{
			if (!entry.Advance(delta * _timeScale))
				continue;
			_sprite?.RaiseCompleted(this, entry);
			if (_queued.TryGetValue(trackId, out var queue) && queue.Count > 0 && _tracks.GetValueOrDefault(trackId) == entry)
				_tracks[trackId] = queue.Dequeue().entry;
		}
	}
}

public partial class SpineTrackEntry : RefCounted
{
	private readonly SpineAnimation _animation;
	private bool _loop;
	private float _trackTime;
	private float _timeScale = 1;
	private bool _complete;

	public SpineTrackEntry() { }

	internal SpineTrackEntry(string animationName, bool loop)
	{
		_animation = new SpineAnimation(animationName);
		_loop = loop;
	}

	private float Duration => _animation.GetDuration();

	internal bool Advance(float delta)
	{
		float before = _trackTime;
		_trackTime += delta * _timeScale;
		bool completed = (int)(_trackTime / Duration) > (int)(before / Duration);
		if (completed && _loop)
			return true;
		if (completed && !_complete)
			return _complete = true;
		return false;
	}

	public SpineAnimation GetAnimation() => _animation;
	public bool GetLoop() => _loop;
	public bool IsComplete() => _trackTime >= Duration;
	public float GetTrackTime() => _trackTime;
	public void SetTrackTime(float trackTime) => _trackTime = trackTime;
	public void SetTimeScale(float timeScale) => _timeScale = timeScale;
	public float GetAnimationTime() => _loop ? _trackTime % Duration : Mathf.Min(_trackTime, Duration);
	public float GetAnimationStart() => 0;
}

public partial class SpineAnimation : RefCounted
{
	/// <summary>Lengths in seconds, as the skeleton art gives them, of the animations the game times against.</summary>
	private static readonly Dictionary<string, float> Lengths = new()
	{
		["zhuanchang"] = 2f,    // grow-up effect: Player waits 1.36 s before awaiting its end
		["laba_lababa"] = 3f,   // poo: the drop comes at 2.5 s (youth) or 2.61 s (adult)
		["yun_qi"] = 2f,        // getting up after fainting: done at 1.5 s
		["open"] = 0.5f,        // chest: its item at 0.28 s, gone before the pile restacks at 0.68 s
	};

	private readonly string _name;

	public SpineAnimation() { }

	internal SpineAnimation(string name)
	{
		_name = name;
	}

	public string GetName() => _name;
	public float GetDuration() => Lengths.GetValueOrDefault(_name, 1f);
}

public partial class SpineSkeleton : RefCounted
{
	public SpineSkin Skin { get; private set; }
	public Color Color { get; private set; } = Colors.White;

	public void SetSkin(SpineSkin skin) => Skin = skin;
	public void SetSkinByName(string skinName) => Skin = new SpineSkin(skinName);
	public void SetToSetupPose() { }
	public void SetColor(Color color) => Color = color;
}

public partial class SpineSkeletonDataResource : Resource
{
	public SpineSkin FindSkin(string skinName) => new(skinName);
}

public partial class SpineSkin : RefCounted
{
	public string Name { get; }
	public List<SpineSkin> Parts { get; } = new();

	public SpineSkin() { }

	internal SpineSkin(string name)
	{
		Name = name;
	}

	public void AddSkin(SpineSkin other) => Parts.Add(other);
}

public partial class SpineSlotNode : Node2D
{
}

public partial class SpineEvent : RefCounted
{
}

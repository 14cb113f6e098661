/*
 * Plays one player sound with an extension, volume and start offset picked by name, then uses
 * _Process to time it by wall clock against the stream length. When that time has passed, a
 * looping player restarts from the saved offset and a one-shot player is queued for freeing.
 */
using System;
using Godot;

namespace SELVILOR.Core;

public partial class PlayerSfx : AudioStreamPlayer
{
	private const string SfxPath = "sounds/player/";
	
	private double _playStartTime;
	private double _duration;
	private float _fromPosition;
	private bool _isLoop;

	public override void _Process(double delta)
	{
		// Elapsed time is measured in system Unix seconds rather than summed frame deltas.
		if (Time.GetUnixTimeFromSystem() - _playStartTime < _duration) return;
		
		if (!_isLoop)
		{
			QueueFree();
		}
		Play(_fromPosition);
		_playStartTime = Time.GetUnixTimeFromSystem();
	}

	public void PlaySfx(string soundName, bool isLoop, bool isRandomPitch)
	{
		var extension = ".wav";
		if (soundName == "clicked_baby_or_adult") extension = ".mp3";
	float volume = -6;
		if(soundName == "shell_blown_away") volume = 12;
		else if(soundName == "clicked_baby_or_adult") volume = 10;
		else if(soundName == "clicked_egg") volume = -8;
		else if(soundName == "claw_clenched") volume = 18;
		float fromPosition = 0;
		if (soundName == "chew") fromPosition = 0.57f;
		else if(soundName == "poo") fromPosition = 0.52f;
		else if(soundName == "shell_blown_away") fromPosition = 0.46f;
		else if(soundName == "clicked_baby_or_adult") fromPosition = 0.06f;
		else if(soundName == "clicked_egg") fromPosition = 0.02f;
		else if (soundName == "claw_clenched") fromPosition = 0.05f;
		Stream = GD.Load<AudioStream>($"{SfxPath}{soundName}{extension}");
			
		_isLoop = isLoop;
		_playStartTime = Time.GetUnixTimeFromSystem();
		_duration = Stream.GetLength();
		VolumeDb = volume;
		// NextSingle returns a value in [0, 1), so the pitch falls in [0.9, 1.1); for example, 0.5
		// gives 1.0.
		PitchScale = isRandomPitch ? System.Random.Shared.NextSingle() * 0.2f + 0.9f : 1;
		Play(fromPosition);
		_fromPosition = fromPosition;
	}
}

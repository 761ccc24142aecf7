/*
 * Tracks in ClipName which clip the interactive stream plays: the initial clip once ready, then
 * each clip PlayClip switches to by name.
 */
using Godot;

namespace IslandOfCalrator.Main;

public partial class AudioStreamPlayerInteractive : AudioStreamPlayer
{
	public string ClipName {get; set; }

	public override void _Ready()
	{
		base._Ready();
		AudioStreamInteractive stream = (AudioStreamInteractive)Stream;
		ClipName = stream.GetClipName(stream.InitialClip);
	}

	public void PlayClip(string clip)
	{
		AudioStreamPlaybackInteractive playback = (AudioStreamPlaybackInteractive)GetStreamPlayback();
		playback.SwitchToClipByName(clip);
		ClipName = clip;
	}
}

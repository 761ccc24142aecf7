/*
 * Pauses and resumes a stage. Pausing freezes the scene tree while tweens fade the pause button
 * out, scale the menu in and raise the blur. Resuming reverses those tweens, restarts the stage
 * audio to match PausedOriginalTime and regenerates notes. The tree is unfrozen only once the
 * resume tween ends.
 */
using IslandOfCalrator.Main;
using IslandOfCalrator.VFX;
using Godot;

namespace IslandOfCalrator.Stage;

public partial class StagePauseUI : CanvasLayer
{
	[Export]
	public BlurVFX Blur;
	[Export]
	public Control PauseButton;
	[Export]
	public Container PauseMenu;
	public bool Paused = false;
	public int PausedOriginalTime = 0;

	public void ExitStage()
		=> Main.Main.Instance.RequestWorld(true);
	public void RestartStage()
		=> Main.Main.Instance.RequestStageWorld(StageWorld.Instance.Id);

	public void PauseStage()
	{
		Paused = true;
		GetTree().Paused = true;
		Show();
		Tween PauseTween = CreateTween();
		PauseTween.TweenProperty(PauseButton, "modulate", new Color(1, 1, 1, 0), .2).From(new Color(1, 1, 1, 1)).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		PauseTween.Parallel().TweenProperty(PauseMenu, "scale", new Vector2(1, 1), .2).From(new Vector2(0, 0)).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		PauseTween.Parallel().TweenProperty(Blur, "Strength", 7, .2).From(0).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		// The button is hidden only after its fade-out completes, so it stays visible while
		// fading.
		PauseTween.Finished += PauseButton.Hide;
	}
	public void ResumeStage()
	{
		PauseButton.Show();
		Tween ResumeTween = CreateTween();
		ResumeTween.TweenProperty(PauseButton, "modulate", new Color(1, 1, 1, 1), .2).From(new Color(1, 1, 1, 0)).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		ResumeTween.Parallel().TweenProperty(PauseMenu, "scale", new Vector2(0, 0), .2).From(new Vector2(1, 1)).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		ResumeTween.Parallel().TweenProperty(Blur, "Strength", 0, .2).From(7).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		// Set for the timer.
		if (StageWorld.Instance.StageGeneratorInstance.Generator.CurrentTimeFrame() > PausedOriginalTime)
		{
			PausedOriginalTime = StageWorld.Instance.StageGeneratorInstance.Generator.CurrentTimeFrame(); // Compensate for auto pause on stage missed/stage start. 
		}
		// Audio runs 1000 frames behind generator time, so a time of 3500 resumes playback at 2.5
		// seconds.
		if (PausedOriginalTime >= 1000)
		{
			AudioStreamPlayer StreamPlayer = StageWorld.Instance.StageStreamPlayer;
			StreamPlayer.Play((PausedOriginalTime - 1000) / 1000.0f);
		}
		else if (PausedOriginalTime < 0)
		{
			// For a negative time, wait one full second, then play from the start.
			AudioStreamPlayer StreamPlayer = StageWorld.Instance.StageStreamPlayer;
			AudioStream Stream = StreamPlayer.Stream;
			StreamPlayer.Stop(); StreamPlayer.Stream = Stream;
			StageWorld.PlayGenerator Generator = (StageWorld.PlayGenerator)StageWorld.Instance.StageGeneratorInstance.Generator;
			// Passing false means the timer does not count while the tree is paused, so it starts
			// only after the resume tween unpauses it.
			SceneTreeTimer Timer = GetTree().CreateTimer(1, false);
			// Only the timer last stored on the generator starts playback, so a timer left from an
			// earlier resume does nothing.
			Timer.Timeout += () => { if (Generator.Timer == Timer) StreamPlayer.Play(0); };
			Generator.Timer = Timer;
		}
		else
		{
			AudioStreamPlayer StreamPlayer = StageWorld.Instance.StageStreamPlayer;
			AudioStream Stream = StreamPlayer.Stream;
			StreamPlayer.Stop(); StreamPlayer.Stream = Stream;
			StageWorld.PlayGenerator Generator = (StageWorld.PlayGenerator)StageWorld.Instance.StageGeneratorInstance.Generator;
			// Between 0 and 999 the wait is the remaining gap, so a time of 400 waits 0.6 seconds
			// before playing from 0.
			SceneTreeTimer Timer = GetTree().CreateTimer((1000 - PausedOriginalTime) / 1000.0f, false);
			Timer.Timeout += () => { if (Generator.Timer == Timer) StreamPlayer.Play(0); };
			Generator.Timer = Timer;
		}
		StageWorld.Instance.StageGeneratorInstance.RegenerateNotes();
		// Reset the pause state.
		ResumeTween.Finished += () => {
			Hide();
			Paused = false;
			// Unpausing waits for the tween, so the stage stays frozen until the menu has closed.
			GetTree().Paused = false;
		};
	}
}

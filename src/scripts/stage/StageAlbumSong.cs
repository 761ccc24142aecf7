/*
 * Drives one song entry in the stage selector list. Clicking the entry toggles its background
 * panel and selects or deselects it through StageSelector. The play button, slider and per-frame
 * update all work on the preview player that the selector owns, and PausedPosition carries the
 * resume point between them.
 */
using Godot;

namespace IslandOfCalrator.Stage;

public partial class StageAlbumSong : Control
{
	// ==========
	// * Exports
	// ==========
	[Export]
	public string Title;

	[Export]
	public string Id;

	[Export]
	public AudioStreamOggVorbis Stream;
	
	[Export]
	public Label TitleInstance;
	
	[Export]
	public TextureButton PreviewPlayButton;
	
	[Export]
	public Slider PreviewSlider;
	
	[Export]
	public Panel BgPanel;
	
	[Export]
	public StageSelector StageSelectorInstance;

	// ========
	// * Vars
	// ========

	public float PausedPosition = 0f;
	public bool SliderDragged = false;
	public const float MaxPreviewPlayback = 10f; // seconds

	// ==============
	// * Godot - BEs
	// ==============
	public override void _Ready()
	{
		TitleInstance.Text = Title;
		PreviewPlayButton.Toggled += PlayButtonToggled;
		PreviewSlider.ValueChanged += SliderChanged;
		// These flags stop _Process from overwriting the slider value while the user is dragging
		// it.
		PreviewSlider.DragStarted += () => SliderDragged = true;
		PreviewSlider.DragEnded += _ => SliderDragged = false;
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		AudioStreamPlayer player = StageSelectorInstance.PreviewPlayer;

		if (StageSelectorInstance.PreviewPlaying == this)
		{
			if (!SliderDragged && !player.StreamPaused)
			{
				float pos = player.GetPlaybackPosition();
				PausedPosition = pos;
				// SetValueNoSignal keeps SliderChanged from firing, which would otherwise seek the
				// player to the position it already has on every frame.
				PreviewSlider.SetValueNoSignal(pos);
			}
		}
	}
	
	public override void _GuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left && mouseButton.IsReleased())
		{
			OnClick();
		}
	}

	// ===========
	// * Methods
	// ===========
	public void OnClick()
	{
		BgPanel.Visible = !BgPanel.Visible;
		// Selection follows panel visibility: showing the panel selects this song, and hiding it
		// passes null.
		StageSelectorInstance.SelectSong(BgPanel.Visible ? this : null);
	}

	public void SliderChanged(double value)
	{
		PausedPosition = (float)value;

		AudioStreamPlayer player = StageSelectorInstance.PreviewPlayer;
		
		// The player is only moved when it holds this song's stream, so dragging another entry's
		// slider just stores that entry's resume position.
		if (player.Stream == Stream)
		{
			player.Seek(PausedPosition);
		}
	}

	public void PlayButtonToggled(bool toggled)
	{
		if (toggled) // Play
		{
			if (StageSelectorInstance.PreviewPlaying != this) // User tried switching song and haven't play the audio yet
			{
				StageSelectorInstance.PlayPreview(this);
			}
			else
			{
				ResumePreview();
			}
		}
		else // Pause
		{
			if (StageSelectorInstance.PreviewPlaying == this)
			{
				PausePreview();
			}
		}
	}

	public void PausePreview()
	{
		// The position is captured before pausing so ResumePreview can seek back to it.
		PausedPosition = StageSelectorInstance.PreviewPlayer.GetPlaybackPosition();
		StageSelectorInstance.PreviewPlayer.StreamPaused = true;
		StageSelectorInstance.EnsureMusic(false);
	}

	public void ResumePreview()
	{
		StageSelectorInstance.PreviewPlayer.StreamPaused = false;
		// Seeking after unpausing applies PausedPosition, which slider drags may have changed
		// while the preview was paused.
		StageSelectorInstance.PreviewPlayer.Seek(PausedPosition);
		StageSelectorInstance.EnsureMusic(true);
	}
}

using Godot;
using System.Collections.Generic;
using IslandOfCalrator.Main;

namespace IslandOfCalrator.Stage;

public partial class StageSync : Control {
	/// The stage generator.
	[Export] public StageGenerator StageGeneratorInstance;
	/// The small tap pop effect at the bottom.
	[Export] public StageTapPop StageTapPopInstance;
	
	/// This node's music player.
	public AudioStreamPlayerInteractive MusicPlayer;
	/// Metronome clip name in AudioStreamPlayerInteractive.
	public const string MetronomeClipName = "Metronome";
	/// The clip name of the clip previously playing, if any. Also test if this view is drawn.
	public string PreviousClipName;

	/// Speed setting slider node.
	[Export] public Slider SpeedSettingSlider;
	/// Speed setting number text node.
	[Export] public LineEdit SpeedSettingText;
	/// Offset setting slider node.
	[Export] public Slider OffsetSettingSlider;
	/// Offset setting number text node.
	[Export] public LineEdit OffsetSettingText;

    public override void _Ready() {
		base._Ready();
		// Adds the music if this is run via F6.
		if (OS.IsDebugBuild() && GetTree().CurrentScene.Name == Name) { // current scene can only be this
			MusicPlayer = new AudioStreamPlayerInteractive();
			MusicPlayer.Bus = "Music";
			MusicPlayer.Stream = ResourceLoader.Load<AudioStream>("res://assets/music/music.tres", cacheMode: ResourceLoader.CacheMode.Reuse);
			// ? I don't know why but the visibility callback cannot adequately autoplay, and produces garbled audio.
			AddChild(MusicPlayer);
			MusicPlayer.Play();
			MusicPlayer.PlayClip(MetronomeClipName);
			StageGeneratorInstance.Generator = new SyncGenerator {
				Instance = StageGeneratorInstance
			};
		}
		StageGeneratorInstance.Tapped += StageTapPopInstance.Tapped;
		VisibilityChanged += OnVisibilityChanged;
		// Sets the generator and the notes to match the initial visibility.
		EnsureGenerator();

		InitSettings();
	}

	/// Forwards input event from the tap catcher to the generator.
	public void StageGenPanelGuiInput(InputEvent @event) => StageGeneratorInstance._GuiInput(@event);

	/// <summary>
	/// Swaps to the metronome while shown and restores the earlier clip once hidden.
	/// PreviousClipName is cleared so a second hide restores nothing.
	/// </summary>
	public void OnVisibilityChanged() {
		if (IsVisibleInTree()) {
			PreviousClipName = MusicPlayer.ClipName;
			MusicPlayer.PlayClip(MetronomeClipName);
			StageTapPopInstance.Ensure();
		} else {
			if (PreviousClipName is not null) {
				MusicPlayer.PlayClip(PreviousClipName);
				PreviousClipName = null;
			}
		}
		EnsureGenerator();
	}

	/// <summary>
	/// A new SyncGenerator is made each time the view is shown, so chart time restarts at zero.
	/// When hidden, the notes are freed and the list is emptied so no freed nodes stay listed.
	/// </summary>
	public void EnsureGenerator() {
		if (IsVisibleInTree()) {
			StageGeneratorInstance.Generator = new SyncGenerator {
				Instance = StageGeneratorInstance
			};
		} else {
			StageGeneratorInstance.Generator = null;
			foreach (StageNote c in StageGeneratorInstance.Notes) {
				c.QueueFree();
			}
			StageGeneratorInstance.Notes.Clear();
		}
	}
	
	public void InitSettings() {
		SpeedSettingSlider.Value = Config.Instance.NoteSpeedScale;
		OffsetSettingSlider.Value = Config.Instance.NoteOffset;
	}

	public void SpeedSettingSliderCallback(float value) {
		Config.Instance.NoteSpeedScale = value;
		SpeedSettingText.Text = value.ToString();
	}
	
	public void SpeedSettingLabelCallback(string value) {
		// On success the text is reread from the slider, so it shows the value the slider
		// accepted. Unparsable input puts the current value back in the text.
		try {
			SpeedSettingSlider.Value = float.Parse(value);
			SpeedSettingText.Text = SpeedSettingSlider.Value.ToString();
		} catch {
			SpeedSettingText.Text = SpeedSettingSlider.Value.ToString();
		}
	}

	public void OffsetSettingSliderCallback(float value) {
		Config.Instance.NoteOffset = value;
		OffsetSettingText.Text = value.ToString();
	}
	
	public void OffsetSettingLabelCallback(string value) {
		try {
			OffsetSettingSlider.Value = float.Parse(value);
			OffsetSettingText.Text = OffsetSettingSlider.Value.ToString();
		} catch {
			OffsetSettingText.Text = OffsetSettingSlider.Value.ToString();
		}
	}

	/// Synchronous generator for the metronome synchronisation view.
	public class SyncGenerator : StageGenerator.IGenerator {
		/// The SubViewport this generator is in.
		public StageGenerator Instance {get;set;}

		/// When the generator is first instantiated. Reference point of chart.
		public int _Instantiated = (int)Time.GetTicksMsec();
		/// Speed of generation.
		public int GenSpeed = 2000; // ms

		/// Calculates current time frame of the chart, relative from when the SubViewport is instantiated.
		public int CurrentTimeFrame() => (int)Time.GetTicksMsec() - _Instantiated;

		/// Generates the notes between the two time frames.
		public List<StageNote> FetchNotes(int from, int to) {
			// generates a note every GenSpeed ms
			int n = to / GenSpeed - from / GenSpeed;
			// n counts the multiples of GenSpeed in (from, to]. With from 1500 and to 4500, n = 2
			// - 0 = 2, giving notes at 2000 and 4000.
			var notes = new List<StageNote>();
			for (int i = 0; i < n; ++i) {
				int noteFrame = (i+1)*GenSpeed + GenSpeed*(from/GenSpeed);
				// The note at k*GenSpeed is left when k is odd, so 2000 is left and 4000 is right.
				bool left = (i + from / GenSpeed) % 2 == 0;
				var note = Instance.NewNote(noteFrame, left, left);
				notes.Add(note);
			}
			
			return notes;
		}
	}
}

/*
 * Runs one stage. It wires the generator's tap events to the popup and score, sends raw input from
 * the tap catcher to the generator, and starts the song after a one-second timer. Each frame it
 * rescales the map to cover the window, updates progress, and saves a new high score.
 * PlayGenerator returns notes from the map's first track for a millisecond window, skipping times
 * already tapped.
 */
using Godot;
using System;
using System.Threading;
using System.Linq;

namespace IslandOfCalrator.Stage;

public partial class StageWorld : Node2D
{	
	[Export] public StageGenerator StageGeneratorInstance;
	[Export] public Label StageProgressLabel;
	[Export] public Control StageNewHighScoreLabel;
	[Export] public StageScore StageScoreInstance;
	[Export] public StageTapPop StageTapPopInstance;
	[Export] public StageTapCatcher StageTapCatcherInstance;
	[Export] public AudioStreamPlayer StageStreamPlayer;
	[Export] public StagePauseUI Pause;
	[Export] public Node2D StageWorldMapControl;
	public static StageWorld Instance {get; set;}
	public string Id;
	public int PrevHighscore;
	public double PrevProgress;
	
	public override void _Ready()
	{
		base._Ready();
		Instance = this;
		// When this scene is run directly in a debug build, a built-in map and song are loaded so
		// the stage can start without Init being called from outside.
		if (OS.IsDebugBuild() && GetTree().CurrentScene.Name == Name) {
			StageMBOYMap Map = StageMBOYMap.Read("1_main_menu_ost");
			Init(Map, ResourceLoader.Load<AudioStreamOggVorbis>("res://assets/music/stage/1_main_menu_ost.ogg",cacheMode: ResourceLoader.CacheMode.Reuse));
		}
		StageGeneratorInstance.Tapped += StageTapPopInstance.Tapped;
		StageGeneratorInstance.Tapped += StageScoreInstance.Tapped;
		StageTapCatcherInstance.RawGuiInput += StageGeneratorInstance._GuiInput;
		EnsureStageWorldMapSize();
	}
	
	public override void _Process(double delta)
	{
		EnsureStageWorldMapSize();
		double CurrentProgress = 0;
		if (StageStreamPlayer.Stream != null) {
			float CurrentPlaybackPosition = StageStreamPlayer.GetPlaybackPosition();
			double StreamLength = StageStreamPlayer.Stream.GetLength();
			CurrentProgress = CurrentPlaybackPosition / StreamLength;
		}
		// Progress only rises: when the stream is cleared and reads zero, the label keeps the
		// highest value seen.
		PrevProgress = Mathf.Max(CurrentProgress,PrevProgress);
		StageProgressLabel.Text = $"{Mathf.Max(CurrentProgress,PrevProgress) * 100:0.0}%";
		// The comparison is against the score read in Init, so the save call repeats every frame
		// while the score stays above it.
		if (StageScoreInstance.Score > PrevHighscore) {
			StageNewHighScoreLabel.Show();
			Save.Instance.SetStageHighScore(Id,StageScoreInstance.Score);
		} else {
			StageNewHighScoreLabel.Hide();
		}
	}
	
	public void Init(StageMBOYMap Map, AudioStreamOggVorbis Stream)
	{
		StageStreamPlayer.Stream = Stream;
		// Id must be assigned before Init, because the previous high score is looked up by it.
		PrevHighscore = Save.Instance.GetStageHighScore(Id);
		SceneTreeTimer Timer = GetTree().CreateTimer(1);
		PlayGenerator Generator = new(StageGeneratorInstance,StageScoreInstance,Map,StageStreamPlayer,Timer);
		
		Timer.Timeout += ()=>{
			// Playback starts only if this is still the generator's timer and the player still
			// exists.
			if (Generator.Timer == Timer && GodotObject.IsInstanceValid(StageStreamPlayer)) {
				StageStreamPlayer.Play(0);
			}
		};
		StageGeneratorInstance.Generator = Generator;
		StageGeneratorInstance.RegenerateNotes();
		// One second after the song ends, the stage is left through the pause UI.
		StageStreamPlayer.Finished += ()=>{
			SceneTreeTimer GameEndingTimer = GetTree().CreateTimer(1);
			GameEndingTimer.Timeout += ()=>Pause.ExitStage();
		};
	}
	
	public void EnsureStageWorldMapSize()
	{
		Rect2 Window = GetViewportRect();
		// The larger ratio makes the map cover the window and crop the other axis; for example, a
		// 2560x1080 window over a 1280x720 default gives max(2, 1.5) = 2.
		float Scale = Mathf.Max(
			Window.Size.X / Globals.Instance.ProjectDefaultWidth,
			Window.Size.Y / Globals.Instance.ProjectDefaultHeight
		);
		if (StageWorldMapControl.Scale.X != Scale) {
			StageWorldMapControl.Scale = new Vector2(Scale,Scale);
			StageWorldMapControl.Position = new Vector2(Window.Size.X,Window.Size.Y) / 2;
		}
	}
	
	public class PlayGenerator : StageGenerator.IGenerator
	{
		public StageGenerator Instance {get;set;}
		public StageScore ScoreInstance;
		public StageMBOYMap Map;
		public AudioStreamPlayer Player;
		public SceneTreeTimer Timer;
		
		public PlayGenerator(StageGenerator Instance,StageScore ScoreInstance, StageMBOYMap Map, AudioStreamPlayer Player, SceneTreeTimer Timer)
		{
			this.Instance = Instance;
			this.ScoreInstance = ScoreInstance;
			this.Map = Map;
			this.Player = Player;
			this.Timer = Timer;
			Instance.TappedTimeFrame += timeFrame=>TappedTimeFrame.Add(timeFrame);
		}
		
		public int CurrentTimeFrame()
		{
			// Gets the timing accurately as possible including system delay.
			double PlaybackPosition = Player.GetPlaybackPosition() + AudioServer.GetTimeSinceLastMix() - AudioServer.GetOutputLatency();
			// Clamping to the last value keeps the clock from stepping back when the mix and
			// latency corrections jitter.
			PlaybackPosition = Math.Max(PlaybackPosition,PreviousPlaybackPosition);
			PreviousPlaybackPosition = PlaybackPosition;
			// Milliseconds frame conversion.
			double TimeFrame = PlaybackPosition * 1000d - 1000 + 1000 - Timer.TimeLeft * 1000d;
			return (int)TimeFrame;
		}
		
		public System.Collections.Generic.HashSet<int> TappedTimeFrame = [];
		
		private double PreviousPlaybackPosition = 0;
		
		public System.Collections.Generic.List<StageNote> FetchNotes(int from,int to)
		{	
			// Sixteenth Notes issues
			float bar4 = 60000f / Map.Tempo / 4;
			// bar4 is one sixteenth note in ms; at 120 BPM it is 60000/120/4 = 125, so from = 2000
			// is sixteenth 16, in bar 1.
			float relativeBarFrom = from / bar4;
			float relativeBarTo = to / bar4;
			// 16 sixteenth notes equal to 1 track bar.
			int barFrom = Mathf.FloorToInt(relativeBarFrom / 16f);
			int barTo = Mathf.FloorToInt(relativeBarTo / 16f);
			// The track.
			StageMBOYMap.StageMBOYMapTrackBar[] Bars = Map.Tracks[0].Bars;
			// Sixteenth Notes to look at.
			System.Collections.Generic.List<StageNote> Notes = [];
			for (int i = barFrom; i <= barTo; i++) {
				if (i < 0 || i >= Bars.Length)
					continue;
				StageMBOYMap.StageMBOYMapTrackBar CurrentBar = Bars[i];
				// Calculating note timing and whatnot.
				int thisBar = i * 16;
				// If relativeBarFrom < thisBar, the range starts before this bar, and thus shouldn't check for min bound.
				float relativeNoteFrom = thisBar <= relativeBarFrom ? relativeBarFrom - thisBar : -1f; 
				// Bars fully inside the range go up to position 16. The first bar gets a real
				// lower bound, and later bars get -1 so notes at position 0 are kept.
				float relativeNoteTo = thisBar + 16 > relativeBarTo ? relativeBarTo - thisBar : 16f;
				System.Collections.Generic.List<StageMBOYMap.StageMBOYMapTrackNote> filteredNotes = CurrentBar.Notes.Where(note =>
					(from < 0 || note.Pos / 100 > relativeNoteFrom) &&
					note.Pos / 100 <= relativeNoteTo
				).ToList(); 
				foreach (StageMBOYMap.StageMBOYMapTrackNote note in filteredNotes) {
					// the "bar4 *" is because it uses bars.
					// Each bar is 4 beats, each beat equals a quarter note.
					// and the notes pos is in 16th notes.
					// so to convert into ms, it'll need to times 4 then by bar
					double time = ((note.Pos / 100d) + thisBar) * bar4;
					int ceilTime = Mathf.CeilToInt(time);
					// A time already tapped is not offered again.
					if (TappedTimeFrame.Contains(ceilTime))
						continue;
					// Getting the markers and checking what markers it has to generate.
					string[] markers = note.Markers;
					// A note marked both left and right gives two notes at the same time.
					if (markers.Contains("left"))
						Notes.Add(Instance.NewNote(ceilTime,false,false));
					if (markers.Contains("right"))
						Notes.Add(Instance.NewNote(ceilTime,true,true));
				}
			}
			return Notes;
		}
		
		public int GetCombo() {
			return ScoreInstance.Combo;
		}
		
	}
	
}

/*
 * Calls the game's rule classes directly instead of going through input commands. Start still runs
 * first, and then a stage scene is instantiated by hand and added under the tree root. Its note
 * generator and score, the chart reader, the map gates and the Config and Save singletons are then
 * called with chosen values. Judged taps are collected by hooking a list onto the generator's
 * Tapped event, so tests can compare the exact order of judgements.
 */
using Godot;
using IslandOfCalrator.Map;
using IslandOfCalrator.Stage;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Tap = IslandOfCalrator.Stage.StageGenerator.TapEnum;

namespace IslandOfCalrator.Tests;

/// <summary>The game's rules: judging, score and combo, map gates, charts, kept settings and saves, through its own classes.</summary>
public class RulesTests : GameTest
{
	StageWorld NewStageWorld()
	{
		// The scene is added to the running tree before its generator or score is read.
		var stage = ResourceLoader.Load<PackedScene>("res://scenes/stage/StageWorld.tscn").Instantiate<StageWorld>();
		Game.Tree.Root.AddChild(stage);
		return stage;
	}

	/// <summary>A new stage's note generator, and the list its judged taps go to.</summary>
	(StageGenerator, List<Tap>) NewGeneratorAndItsTaps()
	{
		var generator = NewStageWorld().StageGeneratorInstance;
		var taps = new List<Tap>();
		// Each judgement the generator raises is appended in order, so a later Assert.Equal checks
		// both the judgements and their sequence.
		generator.Tapped += taps.Add;
		return (generator, taps);
	}

	[Fact]
	public void TapsAreJudgedByTheDistanceToTheLineTimesTheSpeedScale()
	{
		Start();
		var (generator, taps) = NewGeneratorAndItsTaps();
		// Worked windows: at scale 1, distances 5, 20, 40 and 41 give Perfect, Great, Good and
		// Miss. At scale 2, the doubled distances 10, 40, 80 and 81 give the same four, so 40 px
		// times the scale is still Good.
		foreach (var (scale, distance) in new[] { (1f, 5f), (1f, 20f), (1f, 40f), (1f, 41f), (2f, 10f), (2f, 40f), (2f, 80f), (2f, 81f) })
		{
			Config.Instance.NoteSpeedScale = scale;
			var note = generator.NewNote(0, true, true);
			// The note is placed the given distance to the left of the left line.
			note.Position = new Vector2(StageGenerator.LeftLine - distance, 96);
			generator.HandleNoteTap(note);
			// A note counts as tapped even when it is judged a Miss.
			Assert.True(note.Tapped);
		}
		Assert.Equal([Tap.Perfect, Tap.Great, Tap.Good, Tap.Miss, Tap.Perfect, Tap.Great, Tap.Good, Tap.Miss], taps);
	}

	[Fact]
	public void ATapTakesANoteOfItsHalfAndANoteLetPastTheLineIsMissed()
	{
		Start();
		var (generator, taps) = NewGeneratorAndItsTaps();
		// The sync generator's notes come every two seconds, the first one on the left
		var sync = new StageSync.SyncGenerator { Instance = generator, _Instantiated = (int)Time.GetTicksMsec() - 1990 };
		generator.Generator = sync;
		generator._Process(0);
		Assert.Equal(StageNote.TapEnum.Left, Assert.Single(generator.Notes).TapArea);
		// A touch at x = 1000 is on the other half from this left note, so nothing is judged. The
		// touch at x = 100 takes the note as Perfect.
		generator._GuiInput(new InputEventScreenTouch { Pressed = true, Position = new Vector2(1000, 300) });
		Assert.Empty(taps);
		generator._GuiInput(new InputEventScreenTouch { Pressed = true, Position = new Vector2(100, 300) });
		Assert.Equal([Tap.Perfect], taps);

		// The next note, on the right, is let pass: 250 ms after its time it is past the line and missed
		sync._Instantiated = (int)Time.GetTicksMsec() - 3990;
		generator._Process(0);
		var note = generator.Notes.Last();
		Assert.Equal((4000, StageNote.TapEnum.Right), (note.TimeFrame, note.TapArea));
		// With the clock moved to 4250, 250 ms after the right note's time, one process step
		// judges it a Miss with no touch and marks it tapped.
		sync._Instantiated = (int)Time.GetTicksMsec() - 4250;
		generator._Process(0);
		Assert.Equal([Tap.Perfect, Tap.Miss], taps);
		Assert.True(note.Tapped);
	}

	[Fact]
	public void ScoreAndComboFollowTheTaps()
	{
		Start();
		var score = NewStageWorld().StageScoreInstance;
		// Each row is the tap, the expected score text and the expected last combo. Scores rise by
		// 1 for Good, 3 for Great and 7 for Perfect: 1, 2, 5, 6, 13, 16. A Great after a Perfect
		// keeps LastCombo at Perfect, and a Miss adds nothing and drops the "(xN)" part.
		var expected = new (Tap, string, Tap)[]
		{
			(Tap.Good, "1 (x1)", Tap.Good), (Tap.Good, "2 (x2)", Tap.Good), (Tap.Great, "5 (x3)", Tap.Great),
			(Tap.Good, "6 (x1)", Tap.Good), (Tap.Perfect, "13 (x2)", Tap.Perfect), (Tap.Great, "16 (x3)", Tap.Perfect), (Tap.Miss, "16", Tap.Miss),
		};
		foreach (var (tap, text, last) in expected)
		{
			score.Tapped(tap);
			Assert.Equal((text, last), (score.DefaultScore.Text, score.LastCombo));
			// The perfect-combo label carries the same text as the default one.
			Assert.Equal(text, score.PerfectComboScoreContent.Text);
		}
		score._Process(0);
		// After the closing Miss, one process step leaves only the default score label visible.
		Assert.Equal([true, false, false, false], new Control[] { score.DefaultScore, score.GoodComboScore, score.GreatComboScore, score.PerfectComboScore }.Select(c => c.Visible));
	}

	[Fact]
	public void ACustomGateCarriesASpotAndNamedGatesTheirOwnSpots()
	{
		Start();
		// A custom gate keeps a fractional and a negative coordinate, and "custom_7" with one
		// number reads as (7, 0).
		string gate = BaseMap.MapGate.GenerateCustom(new Vector2(12.5f, -40));
		Assert.True(BaseMap.MapGate.IsCustom(gate));
		Assert.False(BaseMap.MapGate.IsCustom(LorongSekolah.MapGate.GateA));
		Assert.Equal(new Vector2(12.5f, -40), BaseMap.MapGate.ParseCustom(gate));
		Assert.Equal(new Vector2(7, 0), BaseMap.MapGate.ParseCustom("custom_7"));

		// The map is never added to the tree; MapChange alone sets the player's spot for each kind
		// of gate.
		var map = ResourceLoader.Load<PackedScene>(Host.Scenes.LorongSekolahPath).Instantiate<LorongSekolah>();
		map.MapChange(gate);
		Assert.Equal(new Vector2(12.5f, -40), map.Player.Position);
		map.MapChange(Kelas.MapGate.GateA);
		Assert.Equal(new Vector2(128, 192), map.Player.Position);
		map.MapChange(BaseMap.MapGate.Default);
		Assert.Equal(new Vector2(40, 328), map.Player.Position);
	}

	[Fact]
	public void ChartNotesComeAtTheirTimesOnBothSidesUpToTheLastBarAndATappedNoteIsNotFetchedAgain()
	{
		Start();
		var stage = NewStageWorld();
		var chart = StageMBOYMap.Read("1_main_menu_ost");
		Assert.Equal(120, chart.Tempo);
		Assert.Equal(["left"], chart.Tracks[0].Bars[1].Notes[0].Markers);
		var generator = new StageWorld.PlayGenerator(stage.StageGeneratorInstance, stage.StageScoreInstance, chart, stage.StageStreamPlayer, Game.Tree.CreateTimer(1));

		// Tempo 120: a sixteenth is 125 ms and a bar 2 s; bar 1 has notes every quarter, "left" then "right"
		var notes = generator.FetchNotes(-1000, 3000);
		// The window includes its end: 3000 comes back here and again as the start of the next
		// window, alongside 3500 and 4000.
		Assert.Equal([2000, 2500, 3000], notes.Select(n => n.TimeFrame));
		Assert.NotEqual(notes[0].TapArea, notes[1].TapArea);
		Assert.Equal(notes[0].TapArea, notes[2].TapArea);
		Assert.Equal([3500, 4000], generator.FetchNotes(3000, 4000).Select(n => n.TimeFrame));

		// Tapping the 2500 note drops it from a later fetch of the same range.
		stage.StageGeneratorInstance.HandleNoteTap(notes[1]);
		Assert.Equal([2000, 3000], generator.FetchNotes(-1000, 3000).Select(n => n.TimeFrame));

		// A chart of one bar with a note at its start: past that bar no notes come
		chart.Parse("{\"tempo\":120,\"tracks\":[{\"bars\":[{\"notes\":[{\"pos\":0,\"markers\":[\"left\"]}]}]}]}");
		// A window reaching 6000 still returns only the note at 0, as the chart ends after its one
		// bar.
		Assert.Equal([0], generator.FetchNotes(-1000, 6000).Select(n => n.TimeFrame));
	}

	[Fact]
	public void ConfigAndSaveValuesAreKeptInUserFilesForTheNextStart()
	{
		Start();
		Config.Instance.MusicVolume = 40;
		Config.Instance.NoteSpeedScale = 1.5f;
		Config.Instance.NoteOffset = -0.25f;
		Save.Instance.PlayerMap = Host.Scenes.KelasPath;
		Save.Instance.PlayerSkin = "udin_gagrak";
		Save.Instance.SetStageHighScore("1_main_menu_ost", 42);
		// The values must already be in the user files when the game starts again, which this 1.1
		// s wait comes before.
		Game.Wait(1.1);

		Start();
		Assert.Equal((40, 1.5f, -0.25f), (Config.Instance.MusicVolume, Config.Instance.NoteSpeedScale, Config.Instance.NoteOffset));
		Assert.Equal((Host.Scenes.KelasPath, "udin_gagrak", 42), (Save.Instance.PlayerMap, Save.Instance.PlayerSkin, Save.Instance.GetStageHighScore("1_main_menu_ost")));
		// A stage that never had a score reads a high score of 0.
		Assert.Equal(0, Save.Instance.GetStageHighScore("2_lorong_sekolah"));
	}
}

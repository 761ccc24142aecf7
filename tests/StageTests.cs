/*
 * Drives the stage prompt end to end: the song selector and its previews, full stages entered from
 * it, the sync tab's metronome and the skin carousel. EnterStage picks an album tab and a song,
 * presses Enter and waits for the stage to load. WaitForTime steps 1/60 s frames until the stage
 * clock is near a target, so taps land at chosen chart times. MusicClip tells whether a map clip,
 * the Silent clip or the Metronome is playing.
 */
using Godot;
using IslandOfCalrator.Stage;
using System.Linq;
using Xunit;
using Tap = IslandOfCalrator.Stage.StageGenerator.TapEnum;

namespace IslandOfCalrator.Tests;

/// <summary>The stage prompt: the song selector, the stages, sync and skins.</summary>
public class StageTests : GameTest
{
	const string Tabs = Prompts + "/StagePrompt/Tabs", Selector = Tabs + "/StageSelector", Song1 = Selector + "/Albums/Album1/1_main_menu_ost";
	const string Sync = Tabs + "/StageSync", CatcherPath = StageWorldPath + "/StageTapCatcher";

	StageWorld Stage => StageWorld.Instance;

	void EnterStage(string album, string song)
	{
		// The album tab index comes from the name's last character: "Album1" gives 0 and "Album2"
		// gives 1. The 2.5 s wait lets the stage load.
		Do("press Main/Menu/StageButton", "wait 0.5", $"tab {Selector}/AlbumsBar {album[^1] - '1'}", $"click {Selector}/Albums/{album}/{song}", $"press {Selector}/Header/EnterButton", "wait 2.5");
		Assert.Equal(song, Stage.Id);
	}

	/// <summary>Runs frames until the stage's time is nearest to the time given.</summary>
	void WaitForTime(int timeFrame)
	{
		// The loop stops at the first frame reaching the target minus 8 ms, about half a frame;
		// for 2000 that is any time of 1992 or later. The 3000-frame cap ends the loop if the
		// clock never gets there.
		for (int i = 0; i < 3000 && Stage.StageGeneratorInstance.Generator.CurrentTimeFrame() < timeFrame - 8; i++) Game.Wait(1 / 60.0);
	}

	[Fact]
	public void TheSelectorShowsAlbumsAndHighScoresAndPlaysSeeksAndStopsPreviewsWhileTheMapMusicIsSilent()
	{
		Start(At("HalamanSekolah", 288, 304));
		Save.Instance.SetStageHighScore("1_main_menu_ost", 21);
		// Tab 1 shows Album2 and hides Album1.
		Do("press Main/Menu/StageButton", "wait 0.5", $"tab {Selector}/AlbumsBar 1");
		Assert.Equal((false, true), (Get<Control>(Selector + "/Albums/Album1").Visible, Get<Control>(Selector + "/Albums/Album2").Visible));
		Do($"tab {Selector}/AlbumsBar 0", $"click {Song1}");
		Assert.Equal("High Score: 21", Get<Label>(Selector + "/Header/HighScoreLabel").Text);

		var preview = Get<AudioStreamPlayer>(Selector + "/PreviewPlayer");
		Do($"press {Song1}/PreviewPlayButton", "wait 1");
		// While a preview plays, the map music switches to the Silent clip.
		Assert.Equal((true, "Silent"), (preview.Playing, MusicClip));
		// The preview seeks to 14 s and plays half a second, and the next press pauses it at about
		// 14.5 s. Pausing brings the map clip back.
		Do($"value {Song1}/PreviewSlider 14", "wait 0.5", $"press {Song1}/PreviewPlayButton", "wait 1");
		Assert.Equal(14.5, preview.GetPlaybackPosition(), 0.05);
		Assert.Equal((true, "HalamanSekolah"), (preview.StreamPaused, MusicClip));
		// Pressing again resumes it, and the map music goes silent again.
		Do($"press {Song1}/PreviewPlayButton", "wait 1");
		Assert.Equal("Silent", MusicClip);
		Do("wait 1");
		// One more second later the preview has stopped, its slider is back to 0, its button is
		// released and the map music plays.
		Assert.Equal((false, 0.0, false), (preview.Playing, Get<Slider>(Song1 + "/PreviewSlider").Value, Get<BaseButton>(Song1 + "/PreviewPlayButton").ButtonPressed));
		Assert.Equal("HalamanSekolah", MusicClip);

		// Switching the album tab stops a playing preview.
		Do($"press {Song1}/PreviewPlayButton", "wait 0.5", $"tab {Selector}/AlbumsBar 1");
		Assert.Equal((false, "HalamanSekolah"), (preview.Playing, MusicClip));

		Do($"tab {Selector}/AlbumsBar 0", $"click {Song1}", $"press {Song1}/PreviewPlayButton", "wait 0.5", $"press {Selector}/Header/EnterButton", "wait 2.5");
		// Entering a stage while a preview plays leaves the music on Silent.
		Assert.Equal(("1_main_menu_ost", "Silent"), (Stage.Id, MusicClip));
	}

	[Fact]
	public void AStageJudgesTapsOnTheChartsNotesCountsScoreAndProgressAndSavesANewHighScore()
	{
		Start();
		Save.Instance.SetStageHighScore("1_main_menu_ost", 10);
		EnterStage("Album1", "1_main_menu_ost");
		Assert.Equal("Silent", MusicClip);
		Assert.False(Game.Tree.Paused);
		WaitForTime(2000);
		// Tapping at x = 1000 near 2000 and at x = 100 near 2500 gives two Perfects: 7 + 7 = 14,
		// with a combo of 2.
		Do($"tap {CatcherPath} 1000 300");
		WaitForTime(2500);
		Do($"tap {CatcherPath} 100 300");
		Assert.Equal((14, 2, Tap.Perfect), (Stage.StageScoreInstance.Score, Stage.StageScoreInstance.Combo, Stage.StageScoreInstance.LastCombo));
		Assert.True(Get<Label>(StageWorldPath + "/StageWorldMapControl/StageTapPop/Perfect").Visible);
		// The score of 14 is above the saved 10, so the new-high-score label shows.
		Assert.True(Stage.StageNewHighScoreLabel.Visible);
		// By 3300 the 3000 note has gone by untapped and is a Miss. The combo drops to 0 and the
		// score stays 14, which is saved as the new high score.
		WaitForTime(3300);
		Assert.Equal((14, 0, Tap.Miss), (Stage.StageScoreInstance.Score, Stage.StageScoreInstance.Combo, Stage.StageScoreInstance.LastCombo));
		Assert.Equal("20.6%", Stage.StageProgressLabel.Text);
		Assert.Equal(14, Save.Instance.GetStageHighScore("1_main_menu_ost"));
	}

	[Fact]
	public void AStageIsPausedResumedRestartedAndExited()
	{
		Start();
		EnterStage("Album1", "1_main_menu_ost");
		WaitForTime(1500);
		Do($"press {StageWorldPath}/PauseButton", "wait 1");
		// While paused, the song's playback position does not move; after back, it advances again.
		var position = Stage.StageStreamPlayer.GetPlaybackPosition();
		Assert.True(Stage.Pause.Paused && Game.Tree.Paused && Stage.Pause.Visible);
		Do("wait 1");
		Assert.Equal(position, Stage.StageStreamPlayer.GetPlaybackPosition());
		Do("back", "wait 1");
		Assert.False(Stage.Pause.Paused || Game.Tree.Paused);
		position = Stage.StageStreamPlayer.GetPlaybackPosition();
		Do("wait 0.5");
		Assert.True(Stage.StageStreamPlayer.GetPlaybackPosition() > position);

		var first = Stage;
		// Escape also opens the pause menu. Restart builds a new StageWorld whose clock starts
		// again below 1000.
		Do("key Escape", "wait 0.5", $"press {StageWorldPath}/Pause/PauseMenu/RestartButton", "wait 2");
		Assert.NotSame(first, Stage);
		Assert.False(Stage.Pause.Paused);
		Assert.True(Stage.StageGeneratorInstance.Generator.CurrentTimeFrame() < 1000);

		// Exiting clears StageWorld.Instance and returns to the paused menu with the map's music.
		Do($"press {StageWorldPath}/PauseButton", "wait 0.5", $"press {StageWorldPath}/Pause/PauseMenu/ExitButton", "wait 2");
		Assert.Null(Stage);
		Assert.True(Game.Tree.Paused && Main.Main.Instance.MenuInstance.Visible);
		Assert.Equal("HalamanSekolah", MusicClip);
	}

	[Fact]
	public void AtTheSongsEndTheWorldComesBack()
	{
		Start();
		EnterStage("Album2", "2_lorong_sekolah");
		// The 14 s wait outlasts this song, after which the world and the menu return.
		Game.Wait(14);
		Assert.Null(Stage);
		Assert.Equal("HalamanSekolah", (string)CurrentWorld.Map.Name);
		Assert.True(Game.Tree.Paused && Main.Main.Instance.MenuInstance.Visible);
	}

	[Fact]
	public void SyncPlaysTheMetronomeAndItsSlidersAndTextsSetTheConfigAndRedrawTheNotes()
	{
		Start();
		// Tab 1 is sync. After 3.5 s the Metronome plays, and its one note so far is at 4000.
		Do("press Main/Menu/StageButton", "wait 0.5", $"tab {Prompts}/StagePrompt/TabsBar 1", "wait 3.5");
		Assert.Equal("Metronome", MusicClip);
		var generator = Get<StageGenerator>(Sync + "/StageGenerator");
		var notes = generator.Notes.ToList();
		Assert.Equal([4000], notes.Select(n => n.TimeFrame));
		// That tap comes early and is judged a Miss, which still marks the note tapped.
		Do($"tap {Sync}/TapPanel 1000 100");
		Assert.True(notes[0].Tapped);
		Assert.True(Get<Label>(Sync + "/StageTapPop/Miss").Visible);

		// The speed slider sets 1.5 and the non-numeric "abc" is put back to "1.5". The offset
		// text sets 0.2.
		Do($"value {Sync}/SpeedSettingSlider 1.5", $"text {Sync}/SpeedSettingText abc", $"text {Sync}/OffsetSettingText 0.2");
		Assert.Equal((1.5f, 0.2f), (Config.Instance.NoteSpeedScale, Config.Instance.NoteOffset));
		Assert.Equal("1.5", Get<LineEdit>(Sync + "/SpeedSettingText").Text);
		// The offset text is parsed with the invariant culture, as it is written with a dot.
		Assert.Equal(0.2, double.Parse(Get<LineEdit>(Sync + "/OffsetSettingText").Text, System.Globalization.CultureInfo.InvariantCulture), 0.001);
		// Changing these settings replaces all of the notes on screen.
		Assert.DoesNotContain(generator.Notes, notes.Contains);

		Do($"press {Prompts}/StagePrompt/CloseButton", "wait 1");
		Assert.Equal("HalamanSekolah", MusicClip);
		Do("press Main/Menu/StageButton", "wait 0.5");
		// Closing restores the map music, and on reopening the offset slider still holds 0.2.
		Assert.Equal(0.2, Get<Slider>(Sync + "/OffsetSettingSlider").Value, 0.001);
	}

	[Fact]
	public void TheSkinChosenInTheCarouselIsSavedAndThePlayerAndThePortraitFollow()
	{
		Start();
		// Tab 2 holds the carousel; a 200 px drag to the left selects udin_gagrak.
		Do("press Main/Menu/StageButton", "wait 0.5", $"tab {Prompts}/StagePrompt/TabsBar 2", $"drag {Tabs}/StageCustomize/Carousel -200", "wait 0.5");
		Assert.Equal("udin_gagrak", Save.Instance.PlayerSkin);
		Assert.Equal("udin_gagrak_idle", (string)CurrentWorld.Map.Player.Sprite.Animation);
		// The Dialogic variable and the portrait of the single joined character both switch to the
		// new skin's portrait.
		var dialogic = Dialogic.Get(Game.Tree.Root).DialogicNode;
		Assert.Equal("Udin Gagrak Portrait", (string)dialogic.Get("VAR").AsGodotObject().Get("UdinPortrait"));
		var udin = dialogic.Get("Portraits").AsGodotObject().Call("get_joined_characters").AsGodotArray().Single().AsGodotObject();
		Assert.Equal("Udin Gagrak Portrait", (string)udin.Get("portrait"));
	}

	[Fact]
	public void TheStageScalesWithTheWindow()
	{
		Start();
		EnterStage("Album1", "1_main_menu_ost");
		Do("resize 2560 1080");
		// At 2560×1080 the stage is scaled by 2, and its position is the window's centre.
		Assert.Equal((new Vector2(2, 2), new Vector2(1280, 540)), (Stage.StageWorldMapControl.Scale, Stage.StageWorldMapControl.Position));
	}
}

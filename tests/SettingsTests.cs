/*
 * Drives the settings prompt with host commands and checks where each value ends up. The targets
 * are the Music and SFX audio bus volumes, the window's vsync mode, Engine.MaxFps and the
 * DebugMenu node's style property. AssertSettings reads all of these at once, so one call checks
 * both the running game and a second Start from the same user folder.
 */
using Godot;
using Xunit;

namespace IslandOfCalrator.Tests;

/// <summary>The settings prompt.</summary>
public class SettingsTests : GameTest
{
	const string Settings = Prompts + "/SettingsPrompt", Debug = Settings + "/DebugSettings";

	void AssertSettings(float musicDb, float sfxDb, DisplayServer.VSyncMode vsync, int maxFps, int debugMenuStyle)
	{
		// Volumes are compared in decibels within 0.01 dB.
		Assert.Equal(musicDb, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")), 0.01);
		Assert.Equal(sfxDb, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("SFX")), 0.01);
		Assert.Equal((vsync, maxFps), (DisplayServer.WindowGetVsyncMode(), Engine.MaxFps));
		Assert.Equal(debugMenuStyle, Get<Node>("DebugMenu").Get("style").AsInt32());
	}

	[Fact]
	public void TheSettingsReachTheAudioTheDisplayTheEngineAndTheDebugMenuAndAreKeptForTheNextStart()
	{
		Start();
		AssertSettings(0, 0, DisplayServer.VSyncMode.Enabled, 0, 0);
		// The vsync box starts checked, so pressing it once turns vsync off; the 1.1 s wait comes
		// before any restart.
		Do("press Main/Menu/SettingsButton", "wait 0.5", $"value {Settings}/MusicVolumeSlider 50", $"value {Settings}/SFXVolumeSlider 25",
			$"press {Debug}/VsyncCheckBox", $"value {Debug}/MaxFPSSlider 120", $"tab {Debug}/DebugMenuOptionButton 2", "wait 1.1");
		// Slider 50 gives 20·log10(0.5) ≈ -6.02 dB and slider 25 gives 20·log10(0.25) ≈ -12.04 dB.
		AssertSettings(-6.02f, -12.04f, DisplayServer.VSyncMode.Disabled, 120, 2);
		// Moving the FPS slider also writes its value into the text box.
		Assert.Equal("120", Get<LineEdit>(Debug + "/MaxFPSText").Text);

		Start();
		AssertSettings(-6.02f, -12.04f, DisplayServer.VSyncMode.Disabled, 120, 2);
		Do("press Main/Menu/SettingsButton", "wait 0.5");
		// After the restart, the prompt's controls show the kept values, not just the engine.
		Assert.Equal((50.0, false, 2), (Get<Slider>(Settings + "/MusicVolumeSlider").Value, Get<BaseButton>(Debug + "/VsyncCheckBox").ButtonPressed, Get<OptionButton>(Debug + "/DebugMenuOptionButton").Selected));
	}

	[Fact]
	public void AMaxFpsTextIsTakenWhenItIsANumberAndPutBackWhenItIsNot()
	{
		Start();
		Do("press Main/Menu/SettingsButton", "wait 0.5", $"text {Debug}/MaxFPSText 90");
		// Text 90 sets both the engine and the slider. Text "fast" is not a number, so the box is
		// put back to "90" and MaxFps stays 90.
		Assert.Equal((90, 90.0), (Engine.MaxFps, Get<Slider>(Debug + "/MaxFPSSlider").Value));
		Do($"text {Debug}/MaxFPSText fast");
		Assert.Equal(("90", 90), (Get<LineEdit>(Debug + "/MaxFPSText").Text, Engine.MaxFps));
	}

	[Fact]
	public void ResetClearsTheSaveAndReloadsTheWorldAtItsStart()
	{
		// The skin and a stage section are inserted before [quest] so that the player section
		// carries the skin.
		Start(At("Kelas", 300, 424, "C0_A3").Replace("[quest]", "skin=\"udin_gagrak\"\n[stage]\n1_main_menu_ost_highscore=30\n[quest]"));
		Do("press Main/Menu/SettingsButton", "wait 0.5", $"press {Settings}/ResetButton", "wait 2");
		// After reset, the quest, skin and high score are back to C0_A1, udin and 0.
		Assert.Equal(("C0_A1", "udin", 0), (Save.Instance.QuestTimeline, Save.Instance.PlayerSkin, Save.Instance.GetStageHighScore("1_main_menu_ost")));
		Assert.Equal("HalamanSekolah", (string)CurrentWorld.Map.Name);
		Assert.Equal(new Vector2(288, 304), PlayerPosition);
		Assert.Equal("udin_idle", (string)CurrentWorld.Map.Player.Sprite.Animation);
		Assert.Equal("Udin (Udin Portrait): Hari pertama di sekolah baru!", Get<Label>(LinePath).Text);
		// The world reloads at HalamanSekolah (288, 304) with the idle animation, the first line
		// waiting and the game paused as at start.
		Assert.True(Game.Tree.Paused);
	}
}

/*
 * Checks the world outside stages: the state after Start, entering and leaving play from the menu,
 * and the exit prompt. It also covers walking with the move buttons, the gates between
 * HalamanSekolah, LorongSekolah and Kelas, and UI scaling on resize. AssertAt compares the current
 * map's node name and the player's position within 0.01. Several tests call Start a second time on
 * the same user folder to see the saved spot restored.
 */
using Godot;
using IslandOfCalrator.Prompts;
using Xunit;

namespace IslandOfCalrator.Tests;

/// <summary>Start, the menu, walking between the maps, the window resized.</summary>
public class WorldTests : GameTest
{
	void AssertAt(string map, float x, float y)
	{
		Assert.Equal(map, (string)CurrentWorld.Map.Name);
		Assert.Equal(x, PlayerPosition.X, 0.01);
		Assert.Equal(y, PlayerPosition.Y, 0.01);
	}

	[Fact]
	public void StartShowsTheWorldAtTheSavedSpotBehindTheMenuWithItsMusicAndTheFirstLineWaiting()
	{
		Start(At("LorongSekolah", 600, 328, "C0_A1"));
		// Before Play the game is paused behind the splash, and the camera zoom is 1; playing
		// raises it to 2.
		Assert.True(Game.Tree.Paused);
		Assert.Equal("splash", Get<AnimationPlayer>("Main/SplashAnimation").CurrentAnimation);
		AssertAt("LorongSekolah", 600, 328);
		Assert.Equal(new Vector2(1, 1), CurrentWorld.Map.Player.Camera.Zoom);
		Assert.Equal("LorongSekolah", MusicClip);
		Assert.Equal("Udin (Udin Portrait): Hari pertama di sekolah baru!", Get<Label>(LinePath).Text);
	}

	[Fact]
	public void PlayEntersTheWorldAndBackOrEscapePausesItAgain()
	{
		Start();
		Do("press Main/Menu/PlayButton", "wait 1");
		Assert.False(Game.Tree.Paused);
		Assert.Equal(new Vector2(2, 2), CurrentWorld.Map.Player.Camera.Zoom);
		Assert.True(Get<Label>(LinePath).IsVisibleInTree());
		// The Escape key and the back command both pause, hide the line and zoom the camera out.
		foreach (var back in new[] { "key Escape", "back" })
		{
			Do(back, "wait 1");
			Assert.True(Game.Tree.Paused);
			Assert.Equal(new Vector2(1, 1), CurrentWorld.Map.Player.Camera.Zoom);
			Assert.False(Get<Label>(LinePath).IsVisibleInTree());
			Do("press Main/Menu/PlayButton", "wait 1");
		}
	}

	[Fact]
	public void BackInTheMenuOpensTheExitPromptThatNoOrATouchOutsideCloseAndYesQuits()
	{
		Start();
		// Both No and a tap on the blur free the exit prompt, so Get returns null, and hide the
		// prompt layer.
		foreach (var close in new[] { "press " + Prompts + "/ExitPrompt/NoButton", "tap " + Prompts + "/UIBlur/BlurRect 10 10" })
		{
			Do("back", "wait 0.5");
			Assert.True(Get<ExitPrompt>(Prompts + "/ExitPrompt").IsVisibleInTree());
			Do(close, "wait 0.5");
			Assert.Null(Get<ExitPrompt>(Prompts + "/ExitPrompt"));
			Assert.False(Get<Control>(Prompts).Visible);
		}
		// Escape in the menu also opens the exit prompt, and Yes ends the game.
		Do("key Escape", "wait 0.5", "press " + Prompts + "/ExitPrompt/YesButton");
		Assert.True(Game.HasQuit);
	}

	[Fact]
	public void TheMoveButtonsWalkThePlayerAndANewStartResumesWhereItStopped()
	{
		Start(At("HalamanSekolah", 288, 304));
		// From (288, 304), 1 s right and 0.5 s up end at (488, 204), i.e. 200 px per second on
		// each axis. The 1.1 s wait comes before the restart.
		Do("press Main/Menu/PlayButton", "wait 0.5", $"hold {MovePath}Right 1", $"hold {MovePath}Up 0.5", "wait 1.1");
		AssertAt("HalamanSekolah", 488, 204);
		Assert.Equal("udin_idle", (string)CurrentWorld.Map.Player.Sprite.Animation);
		Start();
		AssertAt("HalamanSekolah", 488, 204);
	}

	[Fact]
	public void EachGateLeadsToItsMapAndSpotAndANewStartComesBackThere()
	{
		Start(At("HalamanSekolah", 476, 968));
		Do("press Main/Menu/PlayButton", "wait 0.5");
		// Each step holds a direction for 0.25 s to pass a gate, then checks the map, the spot and
		// a music clip named after the map.
		void Through(string direction, string map, float x, float y)
		{
			Do($"hold {MovePath}{direction} 0.25", "wait 0.5");
			AssertAt(map, x, y);
			Assert.Equal(map, MusicClip);
		}
		Through("Down", "LorongSekolah", 40, 328);
		Through("Down", "HalamanSekolah", 476, 968);
		// At 200 px/s, 5.1 s moves the player 1020 px from 476 to 1496, in front of the second
		// gate.
		Do($"hold {MovePath}Right 5.1");
		Through("Down", "LorongSekolah", 2008, 328);
		Through("Down", "HalamanSekolah", 1496, 968);

		Start(At("LorongSekolah", 128, 192));
		Do("press Main/Menu/PlayButton", "wait 0.5");
		// Up from the hallway's (128, 192) leads to Kelas at (42, 424), and down leads back to the
		// same hallway spot.
		Through("Up", "Kelas", 42, 424);
		Through("Down", "LorongSekolah", 128, 192);
		Game.Wait(1.1);
		Start();
		AssertAt("LorongSekolah", 128, 192);
	}

	[Fact]
	public void TheWorldButtonsScaleWithTheWindow()
	{
		Start();
		Do("resize 1280 960");
		// Resizing to 1280×960 scales both the pause and move buttons by 4/3.
		Assert.Equal(4 / 3f, CurrentWorld.UI.PauseButton.Scale.X, 0.001);
		Assert.Equal(4 / 3f, CurrentWorld.UI.MoveButton.Scale.Y, 0.001);
	}
}

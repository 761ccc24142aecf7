/*
 * Drives quests C0_A1 to C0_A3 and the hallway notice board through the host's text commands. Each
 * test starts the game, either fresh or from a save built by At, and presses Play. It then walks,
 * presses buttons and clicks through the dialogue, checking the shown line, the saved quest
 * timeline and which UI nodes are visible. Line reads the dialogue label anew each time, so every
 * assertion sees the text left by the Do commands and waits before it.
 */
using Godot;
using Xunit;

namespace IslandOfCalrator.Tests;

/// <summary>The quests C0_A1 to C0_A3 and the hallway's notice board.</summary>
public class QuestTests : GameTest
{
	/// <summary>
	/// Both interaction buttons stay hidden until the player is near something; the tests assert
	/// that before walking up to it.
	/// </summary>
	const string QuestButton = WorldPath + "/UI/InteractionButtons/QuestInteractionButton";
	const string EnvButton = WorldPath + "/UI/InteractionButtons/EnvInteractionButton";

	string Line => Get<Label>(LinePath).Text;

	[Fact]
	public void C0A1ReadToItsEndByClicksSetsTheQuestToC0A2()
	{
		Start();
		// Half a second after Play, one click on the line moves past the opening line to the one
		// asserted next.
		Do("press Main/Menu/PlayButton", "wait 0.5", $"click {LinePath}");
		Assert.Equal("Udin (Udin Portrait): Aku harus mencari kelasku. Mungkin lewat lorong sekolah.", Line);
		Do($"click {LinePath}", "wait 0.5");
		// Once the last line is clicked away, the timeline has moved to C0_A2, the dialogue is
		// hidden and the move buttons are usable again.
		Assert.Equal("C0_A2", Save.Instance.QuestTimeline);
		Assert.False(Get<Node2D>(WorldPath + "/DialogicParent").Visible);
		Assert.True(Get<CanvasItem>(MovePath + "Left").IsVisibleInTree());
	}

	[Fact]
	public void C0A2PlaysWithTheCharacterInTheHallwayWhoFadesOut()
	{
		// A save with timeline C0_A2 in the hallway is what makes that quest's character appear
		// there.
		Start(At("LorongSekolah", 600, 328, "C0_A2"));
		Do("press Main/Menu/PlayButton", "wait 0.5");
		var alip = Get<CharacterBody2D>(WorldPath + "/MapParent/LorongSekolah/C0_A2/CharacterBody2D");
		Assert.True(alip.IsVisibleInTree());
		Assert.False(Get<Node2D>(QuestButton).Visible);
		// A 0.2 s walk to the right brings the player close enough for the quest button; the 0.1 s
		// wait lets it show before it is pressed.
		Do($"hold {MovePath}Right 0.2", "wait 0.1", $"press {QuestButton}");
		Assert.Equal("Alip: Hai, kamu murid baru ya?", Line);
		// The 1.1 s wait gives the character time to fade to a fully transparent modulate.
		Do($"click {LinePath}", $"click {LinePath}", $"click {LinePath}", "wait 1.1");
		Assert.Equal("Udin (Udin Portrait): Dia sudah pergi...", Line);
		Assert.Equal(0, alip.Modulate.A);
		// Here the last line is closed with the Enter key rather than a click.
		Do("key Enter", "wait 0.5");
		Assert.Equal("C0_A3", Save.Instance.QuestTimeline);
	}

	[Fact]
	public void C0A3PlaysInTheClassroom()
	{
		Start(At("Kelas", 300, 424, "C0_A3"));
		Do("press Main/Menu/PlayButton", "wait 0.5", $"hold {MovePath}Right 0.2", "wait 0.1", $"press {QuestButton}");
		Assert.Equal("Guru: Selamat datang di kelas, Udin.", Line);
		Do($"click {LinePath}");
		Assert.Equal("Udin (Udin Portrait): Terima kasih, Bu Guru!", Line);
		Do($"click {LinePath}", "wait 0.5");
		Assert.False(Get<Node2D>(WorldPath + "/DialogicParent").Visible);
	}

	[Fact]
	public void TheNoticeBoardOpensClosesWithBackAndThenBackPausesAgain()
	{
		// The quest is left at "none", so only the notice board, reached through the env button,
		// is there to interact with.
		Start(At("LorongSekolah", 300, 328));
		Do("press Main/Menu/PlayButton", "wait 0.5");
		Assert.False(Get<Node2D>(EnvButton).Visible);
		Do($"hold {MovePath}Right 0.2", "wait 0.1", $"press {EnvButton}", "wait 0.5");
		var board = Get<Control>(WorldPath + "/MapParent/LorongSekolah/LayerNode/NoticeBoard");
		// A scale of (1, 1) and a hidden world UI show that the board is fully open.
		Assert.Equal(new Vector2(1, 1), board.Scale);
		Assert.False(CurrentWorld.UI.Visible);
		// The first back frees the board, brings the UI back and leaves the tree running; only a
		// second back pauses the game.
		Do("back", "wait 0.5");
		Assert.False(GodotObject.IsInstanceValid(board));
		Assert.True(CurrentWorld.UI.Visible);
		Assert.False(Game.Tree.Paused);
		Do("back", "wait 0.5");
		Assert.True(Game.Tree.Paused);
	}
}

using Godot;
using Host;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IslandOfCalrator.Tests;

/// <summary>A start of the game through the host, with its own user:// folder.</summary>
public abstract class GameTest : IDisposable
{
	protected const string WorldPath = "Main/WorldParent/World", MovePath = WorldPath + "/UI/MoveButton/", LinePath = WorldPath + "/DialogicParent/DialogicLayout/Text";
	protected const string Prompts = "Main/PromptManager", StageWorldPath = "Main/WorldParent/StageWorld";
	/// <summary>
	/// Each test gets its own fresh data folder, so saves and settings never carry over from
	/// another test.
	/// </summary>
	readonly string _data = Directory.CreateTempSubdirectory("calrator").FullName;
	protected Game Game;

	protected GameTest() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);

	/// <summary>Starts the game, with this save file if given, and runs its first two seconds.</summary>
	protected void Start(string save = null)
	{
		if (save != null)
		{
			Directory.CreateDirectory(Path.Combine(_data, "godot", "app_userdata", "Island of Calrator"));
			File.WriteAllText(Path.Combine(_data, "godot", "app_userdata", "Island of Calrator", "save.cfg"), save);
		}
		Game = new Game();
		Game.Wait(2);
	}

	/// <summary>A save at a map and a spot, with no quest running.</summary>
	protected static string At(string map, float x, float y, string quest = "none") =>
		$"[player]\nmap=\"res://scenes/map/{map}.tscn\"\npos_x={x}.0\npos_y={y}.0\n[quest]\ntimeline=\"{quest}\"\n";

	protected void Do(params string[] commands)
	{
		// A command that prints anything fails the test; the commands used here print nothing when
		// they succeed.
		foreach (var command in commands) Assert.Equal("", Game.Do(command));
	}

	protected T Get<T>(string path) where T : class => Game.Get<T>(path);
	protected World.World CurrentWorld => World.World.Instance;
	protected Vector2 PlayerPosition => CurrentWorld.Map.Player.Position;
	protected string MusicClip => ((AudioStreamPlaybackInteractive)Main.Main.Instance.MusicPlayer.GetStreamPlayback()).CurrentClip;

	public void Dispose()
	{
		// Any error the game logged during the test fails it here, even if every assertion passed.
		Assert.Empty(GD.Errors);
		Directory.Delete(_data, true);
	}
}

// The host's scenes: what the game's .tscn files would hold, built in code under their res:// paths,
// with the exports set and the signal connections made. Pictures are blank placeholders.
using Godot;
using IslandOfCalrator;
using IslandOfCalrator.Main;
using IslandOfCalrator.Map;
using IslandOfCalrator.Player;
using IslandOfCalrator.Prompts;
using IslandOfCalrator.Quest;
using IslandOfCalrator.Stage;
using IslandOfCalrator.VFX;
using IslandOfCalrator.World;
using Addons;
using System;

namespace Host;

public static class Scenes
{
	public const string HalamanSekolahPath = "res://scenes/map/HalamanSekolah.tscn";
	public const string LorongSekolahPath = "res://scenes/map/LorongSekolah.tscn";
	public const string KelasPath = "res://scenes/map/Kelas.tscn";
	/// <summary>The stage songs by album: their ids (chart and song file names) and titles.</summary>
	static readonly (string Album, (string Id, string Title)[] Songs)[] Albums =
		[("Album1", [("1_main_menu_ost", "Main Menu")]), ("Album2", [("2_lorong_sekolah", "Lorong Sekolah")])];

	public static void Register()
	{
		Scene("res://scenes/Main.tscn", BuildMain);
		Scene("res://scenes/world/World.tscn", BuildWorld);
		Scene("res://scenes/player/Player.tscn", BuildPlayer);
		Scene(HalamanSekolahPath, BuildHalamanSekolah);
		Scene(LorongSekolahPath, BuildLorongSekolah);
		Scene(KelasPath, BuildKelas);
		Scene("res://scenes/map/NoticeBoard.tscn", () => Add<Control>(null, "NoticeBoard", b => Add<TextureRect>(b, "Picture", p => p.Texture = new PlaceholderTexture2D { Size = new(800, 600) })));
		Scene("res://scenes/quests/chapter_0/C0_A2.tscn", () => BuildQuestScene("C0_A2", new(350, 164), new(64, 48)));
		Scene("res://scenes/quests/chapter_0/C0_A3.tscn", () => BuildQuestScene("C0_A3", new(400, 424), new(128, 96)));
		Scene("res://scenes/prompts/ExitPrompt.tscn", BuildExitPrompt);
		Scene("res://scenes/prompts/SettingsPrompt.tscn", BuildSettingsPrompt);
		Scene("res://scenes/prompts/StagePrompt.tscn", BuildStagePrompt);
		Scene("res://scenes/stage/StageWorld.tscn", BuildStageWorld);
		Scene("res://scenes/stage/StageNote.tscn", () => new StageNote { Name = "StageNote" });
	}

	static void Scene(string path, Func<Node> build) => ResourceLoader.Register(path, new PackedScene(build));
	static PackedScene Load(string path) => ResourceLoader.Load<PackedScene>(path);

	/// <summary>A new node, named, set up, and added to the parent.</summary>
	static T Add<T>(Node parent, string name, Action<T> setUp = null) where T : Node, new()
	{
		var node = new T { Name = name };
		setUp?.Invoke(node);
		parent?.AddChild(node);
		return node;
	}

	/// <summary>A signal connection, as a scene file holds it.</summary>
	static void Link(GodotObject source, string signal, GodotObject target, string method) => source.Connect(signal, new Callable(target, method));

	static T Hidden<T>(Node parent, string name) where T : CanvasItem, new() => Add<T>(parent, name, n => n.Visible = false);

	static void Shape(Node parent, string name, Vector2 center, Vector2 size) =>
		Add<CollisionShape2D>(parent, name, s => { s.Position = center; s.Shape = new RectangleShape2D { Size = size }; });

	static HSlider Slider(Node parent, string name, double min, double max, double step, double value, GodotObject target, string callback)
	{
		var slider = Add<HSlider>(parent, name, s => { s.MinValue = min; s.MaxValue = max; s.Step = step; s.SetValueNoSignal(value); });
		Link(slider, "value_changed", target, callback);
		return slider;
	}

	static LineEdit Text(Node parent, string name, string text, GodotObject target, string callback)
	{
		var edit = Add<LineEdit>(parent, name, e => e.Text = text);
		Link(edit, "text_submitted", target, callback);
		return edit;
	}

	static BlurVFX Blur(Node parent, string name, bool isUI)
	{
		var blur = Add<BlurVFX>(parent, name, b => b.Set("isUI", isUI));
		Add<ColorRect>(blur, "BlurRect", r => r.Material = new ShaderMaterial());
		return blur;
	}

	static Node BuildMain()
	{
		var main = Add<Main>(null, "Main", m => m.ProcessMode = Node.ProcessModeEnum.Always);
		main.WorldParent = Add<Node>(main, "WorldParent", n => n.ProcessMode = Node.ProcessModeEnum.Pausable);
		Blur(main, "WorldBlur", false);
		var menu = main.MenuInstance = Add<Menu>(main, "Menu");
		menu.MenuAnimation = Add<AnimationPlayer>(menu, "MenuAnimation");
		menu.MenuAnimationResource = new Resource { ResourceName = "menu_enter" };
		var prompts = main.PromptManagerInstance = Hidden<PromptManager>(main, "PromptManager");
		foreach (var (name, target, method) in new (string, GodotObject, string)[] { ("Play", menu, "EnterWorld"),
			("Stage", prompts, "ShowStagePrompt"), ("Settings", prompts, "ShowSettingsPrompt"), ("Exit", prompts, "ShowExitPrompt") })
		{
			var button = Add<IslandOfCalrator.Main.MenuButton>(menu, name + "Button", b => b.TextureNormal = new AtlasTexture { Region = new Rect2(0, 0, 300, 100) });
			Add<Label>(button, "Label", l => l.Text = name);
			Link(button, "pressed", target, method);
		}
		prompts.UIBlur = Blur(prompts, "UIBlur", true);
		prompts.ExitPromptScene = Load("res://scenes/prompts/ExitPrompt.tscn");
		prompts.SettingsPrompt = Load("res://scenes/prompts/SettingsPrompt.tscn");
		prompts.StagePrompt = Load("res://scenes/prompts/StagePrompt.tscn");
		var music = new AudioStreamInteractive();
		foreach (var clip in new[] { "Silent", "HalamanSekolah", "LorongSekolah", "Kelas", "Metronome" }) music.SetClipName(music.ClipCount, clip);
		main.MusicPlayer = Add<AudioStreamPlayerInteractive>(main, "MusicPlayer", p => { p.Stream = music; p.Autoplay = true; p.Bus = "Music"; });
		main.SplashAnimation = Add<AnimationPlayer>(main, "SplashAnimation");
		main.SplashAnimationResource = new Resource { ResourceName = "splash" };
		main.BlackScreen = Hidden<Panel>(main, "BlackScreen");
		main.WorldScene = Load("res://scenes/world/World.tscn");
		main.StageWorldScene = Load("res://scenes/stage/StageWorld.tscn");
		return main;
	}

	static Node BuildWorld()
	{
		var world = new World { Name = "World" };
		world.MapParent = Add<Node2D>(world, "MapParent");
		world.MapParent.AddChild(world.Map = Load(HalamanSekolahPath).Instantiate<BaseMap>());
		world.DialogicParent = Hidden<Node2D>(world, "DialogicParent");
		world.QuestParent = Add<Node2D>(world, "QuestParent");
		world.MenuAnimation = Add<AnimationPlayer>(world, "MenuAnimation");
		world.MenuAnimationResource = new Resource { ResourceName = "menu_zoom" };
		var ui = world.UI = Add<WorldUI>(world, "UI");
		Link(ui.PauseButton = Add<TextureButton>(ui, "PauseButton"), "pressed", world, "PauseWorld");
		ui.MoveButton = world.MoveButtonControl = Add<Control>(ui, "MoveButton");
		foreach (var direction in new[] { "Left", "Right", "Up", "Down" })
			Add<WorldMoveButton>(ui.MoveButton, direction, b => b.Action = "ui_" + direction.ToLowerInvariant());
		world.InteractionButtonControl = Add<Control>(ui, "InteractionButtons");
		Link(world.EnvInteractionButton = Hidden<TouchScreenButton>(world.InteractionButtonControl, "EnvInteractionButton"), "pressed", world, "AcceptInteraction");
		world.QuestInteractionButton = Hidden<TouchScreenButton>(world.InteractionButtonControl, "QuestInteractionButton");
		ui.BlackScreen = Hidden<ColorRect>(ui, "BlackScreen");
		return world;
	}

	static Node BuildPlayer()
	{
		var player = new Player { Name = "Player" };
		player.AddToGroup("Player");
		Shape(player, "CollisionShape2D", Vector2.Zero, new(32, 32));
		player.Shadow = Add<Sprite2D>(player, "Shadow", s => s.Material = new ShaderMaterial());
		player.Sprite = Add<PlayerSprite>(player, "Sprite");
		player.Camera = Add<PlayerCamera>(player, "Camera", c => c.ProcessMode = Node.ProcessModeEnum.Always);
		return player;
	}

	/// <summary>A map: its blank picture of the given size, one gate rectangle per gate in GateHandle's order, and the player.</summary>
	static T BuildMap<T>(Vector2 size, params (Vector2 Center, Vector2 Size)[] gates) where T : BaseMap, new()
	{
		var map = new T { Name = typeof(T).Name, MusicClipName = typeof(T).Name, ShadowMask = new PlaceholderTexture2D(), PolygonMaskMaterial = new ShaderMaterial() };
		map.MapSprite = Add<Sprite2D>(map, "MapSprite", s => { s.Texture = new PlaceholderTexture2D { Size = size }; });
		map.MapGateNode = Add<Area2D>(map, "MapGateNode");
		for (int i = 0; i < gates.Length; i++) Shape(map.MapGateNode, "Gate" + (char)('A' + i), gates[i].Center, gates[i].Size);
		map.AddChild(map.Player = Load("res://scenes/player/Player.tscn").Instantiate<Player>());
		return map;
	}

	static Node BuildHalamanSekolah()
	{
		var map = BuildMap<HalamanSekolah>(new(2560, 1280), (new(476, 1060), new(160, 64)), (new(1496, 1060), new(160, 64)));
		map.LorongSekolahScenePath = LorongSekolahPath;
		return map;
	}

	static Node BuildLorongSekolah()
	{
		var map = BuildMap<LorongSekolah>(new(2560, 720), (new(40, 420), new(64, 64)), (new(2008, 420), new(64, 64)), (new(128, 110), new(64, 64)));
		map.HalamanSekolahScenePath = HalamanSekolahPath;
		map.KelasScenePath = KelasPath;
		var board = Add<Area2D>(map, "NoticeBoard");
		Shape(board, "CollisionShape2D", new(400, 328), new(96, 96));
		Link(board, "body_shape_entered", map, "InteractionEnterHandle");
		Link(board, "body_exited", map, "InteractionExitHandle");
		map.LayerNode = Add<Control>(map, "LayerNode");
		map.InteractionScenes = [Load("res://scenes/map/NoticeBoard.tscn")];
		return map;
	}

	static Node BuildKelas()
	{
		var map = BuildMap<Kelas>(new(1280, 720), (new(42, 500), new(64, 64)));
		map.LorongSekolahScenePath = LorongSekolahPath;
		return map;
	}

	/// <summary>A quest's scene: the other character, and the area around it (in the canvas, as the scene's root is a plain Node).</summary>
	static Node BuildQuestScene(string name, Vector2 at, Vector2 areaSize)
	{
		var scene = new BaseQuestScene { Name = name };
		Add<CharacterBody2D>(scene, "CharacterBody2D", c => c.Position = at);
		var area = Add<Area2D>(scene, "Area2D");
		Shape(area, "CollisionShape2D", at, areaSize);
		Link(area, "body_shape_entered", scene, "InteractionEnterHandle");
		Link(area, "body_exited", scene, "InteractionExitHandle");
		return scene;
	}

	static Node BuildExitPrompt()
	{
		var prompt = new ExitPrompt { Name = "ExitPrompt" };
		Add<Label>(prompt, "Label", l => l.Text = "Keluar dari permainan?");
		prompt.YesButton = Add<TextureButton>(prompt, "YesButton");
		prompt.NoButton = Add<TextureButton>(prompt, "NoButton");
		return prompt;
	}

	static Node BuildSettingsPrompt()
	{
		var prompt = new SettingsPrompt { Name = "SettingsPrompt" };
		prompt.MusicVolumeSlider = Slider(prompt, "MusicVolumeSlider", 0, 100, 1, 100, prompt, "MusicVolumeSliderCallback");
		prompt.SFXVolumeSlider = Slider(prompt, "SFXVolumeSlider", 0, 100, 1, 100, prompt, "SFXVolumeSliderCallback");
		Link(Add<TextureButton>(prompt, "ResetButton"), "pressed", prompt, "ResetButtonCallback");
		var debug = prompt.DebugSettings = Add<Control>(prompt, "DebugSettings");
		Link(prompt.VsyncCheckBox = Add<CheckBox>(debug, "VsyncCheckBox"), "toggled", prompt, "VsyncCheckBoxCallback");
		prompt.MaxFPSSlider = Slider(debug, "MaxFPSSlider", 0, 240, 1, 0, prompt, "MaxFPSSliderCallback");
		prompt.MaxFPSText = Text(debug, "MaxFPSText", "0", prompt, "MaxFPSLabelCallback");
		Link(prompt.DebugMenuOptionButton = Add<OptionButton>(debug, "DebugMenuOptionButton"), "item_selected", prompt, "DebugMenuOptionButtonCallback");
		return prompt;
	}

	static Node BuildStagePrompt()
	{
		var prompt = new StagePrompt { Name = "StagePrompt" };
		Link(prompt.TabsBar = Add<TabBar>(prompt, "TabsBar"), "tab_changed", prompt, "OnTabChange");
		prompt.TabBarCloseButton = Add<TextureButton>(prompt, "CloseButton");
		prompt.Tabs = Add<Control>(prompt, "Tabs");

		var selector = prompt.StageSelectorInstance = Add<StageSelector>(prompt.Tabs, "StageSelector");
		selector.AlbumsBar = Add<TabBar>(selector, "AlbumsBar");
		selector.Albums = Add<Control>(selector, "Albums");
		foreach (var (album, songs) in Albums)
		{
			var list = Add<VBoxContainer>(selector.Albums, album);
			foreach (var (id, title) in songs)
			{
				var song = Add<StageAlbumSong>(list, id, s => { s.Id = id; s.Title = title; s.StageSelectorInstance = selector; });
				song.Stream = ResourceLoader.Load<AudioStreamOggVorbis>($"res://assets/music/stage/{id}.ogg");
				song.BgPanel = Hidden<Panel>(song, "BgPanel");
				song.TitleInstance = Add<Label>(song, "Title");
				song.PreviewPlayButton = Add<TextureButton>(song, "PreviewPlayButton", b => b.ToggleMode = true);
				song.PreviewSlider = Add<HSlider>(song, "PreviewSlider", s => { s.MaxValue = song.Stream.GetLength(); s.Step = 0.01; });
			}
		}
		selector.Header = Hidden<VBoxContainer>(selector, "Header");
		selector.HighScoreLabel = Add<Label>(selector.Header, "HighScoreLabel");
		Link(Add<TextureButton>(selector.Header, "EnterButton"), "pressed", selector, "TryEnterStage");
		selector.PreviewPlayer = Add<AudioStreamPlayer>(selector, "PreviewPlayer", p => p.Bus = "Music");

		var sync = prompt.StageSyncInstance = Add<StageSync>(prompt.Tabs, "StageSync");
		sync.StageGeneratorInstance = BuildStageGenerator(sync);
		sync.StageTapPopInstance = BuildStageTapPop(sync);
		Link(Add<Panel>(sync, "TapPanel", p => p.Size = new(1280, 400)), "gui_input", sync, "StageGenPanelGuiInput");
		sync.SpeedSettingSlider = Slider(sync, "SpeedSettingSlider", 0.5, 2, 0.1, 1, sync, "SpeedSettingSliderCallback");
		sync.SpeedSettingText = Text(sync, "SpeedSettingText", "1", sync, "SpeedSettingLabelCallback");
		sync.OffsetSettingSlider = Slider(sync, "OffsetSettingSlider", -0.5, 0.5, 0.01, 0, sync, "OffsetSettingSliderCallback");
		sync.OffsetSettingText = Text(sync, "OffsetSettingText", "0", sync, "OffsetSettingLabelCallback");

		var customize = Add<StageCustomize>(prompt.Tabs, "StageCustomize");
		var carousel = Add<Carousel>(customize, "Carousel");
		customize.Carousel = carousel;
		foreach (var skin in new[] { "udin", "udin_gagrak" }) Add<TextureRect>(carousel, skin, t => t.Texture = new PlaceholderTexture2D { Size = new(200, 300) });
		Link(carousel, "animation_ended", customize, "CarouselAnimationEndCallback");
		return prompt;
	}

	static StageGenerator BuildStageGenerator(Node parent)
	{
		var generator = Add<StageGenerator>(parent, "StageGenerator", g => g.StageNoteScene = Load("res://scenes/stage/StageNote.tscn"));
		generator.NotesParent = Add<Sprite2D>(generator, "Notes");
		return generator;
	}

	static StageTapPop BuildStageTapPop(Node parent)
	{
		var pop = Add<StageTapPop>(parent, "StageTapPop");
		foreach (var tap in new[] { "Miss", "Good", "Great", "Perfect" }) pop.Set(tap, Add<Label>(pop, tap, l => { l.Visible = false; l.Text = tap; }));
		return pop;
	}

	static Node BuildStageWorld()
	{
		var stage = new StageWorld { Name = "StageWorld" };
		var map = stage.StageWorldMapControl = Add<Node2D>(stage, "StageWorldMapControl");
		stage.StageGeneratorInstance = BuildStageGenerator(map);
		stage.StageTapPopInstance = BuildStageTapPop(map);
		var score = stage.StageScoreInstance = Add<StageScore>(map, "StageScore");
		score.DefaultScore = Add<Label>(score, "DefaultScore");
		score.GoodComboScore = Add<Label>(score, "GoodComboScore");
		score.GreatComboScore = Add<Control>(score, "GreatComboScore");
		score.GreatComboScoreOutline = Add<Label>(score.GreatComboScore, "Outline");
		score.GreatComboScoreContent = Add<Label>(score.GreatComboScore, "Content");
		score.PerfectComboScore = Add<Control>(score, "PerfectComboScore");
		score.PerfectComboScoreOutline = Add<Label>(score.PerfectComboScore, "Outline");
		score.PerfectComboScoreContent = Add<Label>(score.PerfectComboScore, "Content");
		stage.StageProgressLabel = Add<Label>(map, "StageProgressLabel");
		stage.StageNewHighScoreLabel = Add<Label>(map, "StageNewHighScoreLabel", l => { l.Visible = false; l.Text = "Skor tertinggi baru!"; });
		stage.StageTapCatcherInstance = Add<StageTapCatcher>(stage, "StageTapCatcher", c => c.Size = new(1280, 720));
		stage.StageStreamPlayer = Add<AudioStreamPlayer>(stage, "StageStreamPlayer", p => p.Bus = "Music");
		var pause = stage.Pause = Add<StagePauseUI>(stage, "Pause", p => { p.Visible = false; p.ProcessMode = Node.ProcessModeEnum.Always; });
		Link(pause.PauseButton = Add<TextureButton>(stage, "PauseButton"), "pressed", pause, "PauseStage");
		pause.Blur = Blur(pause, "Blur", true);
		pause.PauseMenu = Add<VBoxContainer>(pause, "PauseMenu");
		foreach (var action in new[] { "Resume", "Restart", "Exit" })
			Link(Add<TextureButton>(pause.PauseMenu, action + "Button"), "pressed", pause, action + "Stage");
		return stage;
	}
}

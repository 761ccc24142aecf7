/*
 * Keeps game progress (player map, position, skin, quest timeline and per-song high scores) in one
 * ConfigFile, reached through the static Instance that _Ready sets before loading the file from
 * SavePath. Each setter writes its value into SaveSaver and calls SaveSave, which writes to disk
 * at most about once a second and folds quick bursts of changes into one delayed write. A skin
 * change or a reset also pushes the matching portrait into Dialogic.
 */
using Godot;

namespace IslandOfCalrator;

public partial class Save : Node
{
	public static Save Instance { get; set; }

	public const string SavePath = "user://save.cfg";

	public ConfigFile SaveSaver = new ConfigFile();

	// Player
	public string PlayerMap
	{
		get => (string)SaveSaver.GetValue("player", "map", "res://scenes/map/HalamanSekolah.tscn");
		set { SaveSaver.SetValue("player", "map", value); SaveSave(); }
	}
	public float PlayerPosX
	{
		get => (float)SaveSaver.GetValue("player", "pos_x", 288);
		set { SaveSaver.SetValue("player", "pos_x", value); SaveSave(); }
	}
	public float PlayerPosY
	{
		get => (float)SaveSaver.GetValue("player", "pos_y", 304);
		set { SaveSaver.SetValue("player", "pos_y", value); SaveSave(); }
	}
	public string PlayerSkin
	{
		get => (string)SaveSaver.GetValue("player", "skin", "udin");
		set { SaveSaver.SetValue("player", "skin", value); SetPlayerSkinPortrait(); SaveSave(); }
	}

	public void SetPlayerSkinPortrait()
	{
		Player.PlayerSprite.Instance?.EnsureAnimation();

		var dialogic = Dialogic.Get(this);
		// Any skin other than "udin_gagrak" maps to "Udin Portrait".
		string portrait = PlayerSkin == "udin_gagrak" ? "Udin Gagrak Portrait" : "Udin Portrait";
		dialogic.DialogicNode.Get("VAR").AsGodotObject().Get("set").AsCallable().Call("UdinPortrait", portrait);

		// Also update the portrait of the joined character
		var timeline = dialogic.CurrentTimeline;
		// Joined characters are updated only while a timeline is running; otherwise only the
		// variable above is set.
		if (timeline.VariantType != Variant.Type.Nil)
		{
			var portraits = dialogic.DialogicNode.Get("Portraits").AsGodotObject();
			var chars = portraits.Call("get_joined_characters").AsGodotArray();
			GodotObject udinChar = null;
			foreach (var charResource in chars)
			{
				var displayName = charResource.AsGodotObject().Get("display_name");
				if (displayName.AsString() == "Udin") { udinChar = charResource.AsGodotObject(); break; }
			}
			// If no joined character has display_name "Udin", nothing more changes.
			if (udinChar == null) return;
			portraits.Call("change_character_portrait", udinChar, portrait);
		}
	}

	// Quest
	public string QuestTimeline
	{
		get => (string)SaveSaver.GetValue("quest", "timeline", "C0_A1");
		set { SaveSaver.SetValue("quest", "timeline", value); SaveSave(); }
	}

	public void SetQuestTimeline(string timeline)
	{
		QuestTimeline = timeline;
	}

	// Stage High Scores
	public int GetStageHighScore(string song)
	{
		// The key is the song name plus "_highscore" in section "stage"; an unsaved song reads as
		// 0.
		return (int)SaveSaver.GetValue("stage", song + "_highscore", 0);
	}

	public void SetStageHighScore(string song, int score)
	{
		SaveSaver.SetValue("stage", song + "_highscore", score);
		SaveSave();
	}

	public override void _Ready()
	{
		base._Ready();
		Instance = this;
		LoadSave();
	}

	public void LoadSave()
	{
		// The returned error is not checked, so without a file every getter yields its default.
		SaveSaver.Load(SavePath);
	}

	public void ResetSave()
	{
		// After the clear, the portrait falls back to the default skin's.
		SaveSaver.Clear();
		SaveSave();
		SetPlayerSkinPortrait();
		// End any active timeline
		if (Dialogic.Get(this).DialogicNode.Get("current_timeline").VariantType != Variant.Type.Nil)
		{
			Dialogic.Get(this).DialogicNode.Call("end_timeline", true);
		}
	}


	private float _lastSaveTime = 0;
	private bool _timerInProgress = false;
	public void SaveSave()
	{
		float currentTime = Time.GetTicksMsec() / 1000.0f;
		// Example: last write at 10.0s and a call at 10.3s gives wait 0.7, so _lastSaveTime
		// becomes 11.0. Calls before then find the timer pending and add nothing.
		if (currentTime - _lastSaveTime >= 1)
		{
			SaveSaver.Save(SavePath);
			_lastSaveTime = currentTime;
		}
		else if (!_timerInProgress)
		{
			float wait = 1 - Mathf.Max(currentTime - _lastSaveTime, 0);
			_lastSaveTime = currentTime + wait;
			// The timer runs while the tree is paused and ignores time scale.
			SceneTreeTimer timer = GetTree().CreateTimer(wait, true, false, true);
			_timerInProgress = true;
			timer.Timeout += () =>
			{
				// Writes SaveSaver as it stands when the timer fires, so changes made during the
				// wait are included.
				SaveSaver.Save(SavePath);
				_timerInProgress = false;
			};
		}
	}
}

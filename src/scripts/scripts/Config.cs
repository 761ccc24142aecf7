/*
 * Holds the user's settings as one node that other code reaches through Instance. Each property
 * setter applies its value to the engine at once (or emits NoteSettingChange), writes it into
 * ConfigSaver under a section and a snake_case key, and then calls SaveConfig. _Ready loads the
 * file and assigns every property through its setter, so each stored value is applied at startup.
 * SaveConfig spaces disk writes about a second apart by deferring them to a timer.
 */
using Godot;
using static Godot.Mathf;

namespace IslandOfCalrator;

public partial class Config : Node
{
	public static Config Instance { get; set; }
	[Signal]
	public delegate void NoteSettingChangeEventHandler();

	private bool _UseVsync;
	public bool UseVsync{
		get { return _UseVsync; }
		set { _UseVsync = value;
			DisplayServer.WindowSetVsyncMode(value ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
			// The key is the property name in snake_case, so UseVsync is stored as use_vsync in
			// the "debug" section.
			ConfigSaver.SetValue("debug", nameof(UseVsync).ToSnakeCase(), value);
			SaveConfig();
		}
	}
	private int _MaxFPS;
	public int MaxFPS{
		get { return _MaxFPS; }
		set { _MaxFPS = value;
			Engine.MaxFps = value;
			ConfigSaver.SetValue("debug", nameof(MaxFPS).ToSnakeCase(), value); SaveConfig();
		}
	}
	private int _DebugMenu;
	public int DebugMenu{
		get { return _DebugMenu; }
		set { _DebugMenu = value;
			// A node must exist at /root/DebugMenu; its "style" property is set directly.
			GetNode("/root/DebugMenu").Set("style", value);
			ConfigSaver.SetValue("debug", nameof(DebugMenu).ToSnakeCase(), value); SaveConfig();
		}
	}
	private int _MusicVolume;
	public int MusicVolume{
		get { return _MusicVolume; }
		set { _MusicVolume = value;
			// The setting is a percentage, so 100 maps to 1.0 and 0 dB, and 50 maps to 0.5, which
			// is about -6 dB.
			AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Music"), LinearToDb(value / 100f));
			ConfigSaver.SetValue("audio", nameof(MusicVolume).ToSnakeCase(), value); SaveConfig();
		}
	}
	private int _SFXVolume;
	public int SFXVolume{
		get { return _SFXVolume; }
		set { _SFXVolume = value;
			AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("SFX"), LinearToDb(value / 100f));
			ConfigSaver.SetValue("audio", nameof(SFXVolume).ToSnakeCase(), value); SaveConfig();
		}
	}
	private float _NoteSpeedScale;
	public float NoteSpeedScale{
		get { return _NoteSpeedScale; }
		set { _NoteSpeedScale = value;
			// Listeners of NoteSettingChange re-read the speed and offset after this signal.
			EmitSignal(SignalName.NoteSettingChange);
			ConfigSaver.SetValue("stage", nameof(NoteSpeedScale).ToSnakeCase(), value); SaveConfig();
		}
	}
	private float _NoteOffset;
	public float NoteOffset{
		get { return _NoteOffset; }
		set { _NoteOffset = value;
			EmitSignal(SignalName.NoteSettingChange);
			ConfigSaver.SetValue("stage", nameof(NoteOffset).ToSnakeCase(), value); SaveConfig();
		}
	}
	public ConfigFile ConfigSaver = new ConfigFile();
	public const string ConfigPath = "user://config.cfg";
	public override void _Ready()
	{
		base._Ready();
		Instance = this;
		// The return value of Load is not checked; any key missing from the file falls back to the
		// default passed to GetValue.
		ConfigSaver.Load(ConfigPath);

		// audio
		MusicVolume = (int)ConfigSaver.GetValue("audio", nameof(MusicVolume).ToSnakeCase(), 100);
		SFXVolume = (int)ConfigSaver.GetValue("audio", nameof(SFXVolume).ToSnakeCase(), 100);

		// stage
		NoteSpeedScale = (float)ConfigSaver.GetValue("stage", nameof(NoteSpeedScale).ToSnakeCase(), 1);
		NoteOffset = (float)ConfigSaver.GetValue("stage", nameof(NoteOffset).ToSnakeCase(), 0);
	
		// debug
		bool vsync = DisplayServer.WindowGetVsyncMode() == DisplayServer.VSyncMode.Enabled;
		UseVsync = (bool)ConfigSaver.GetValue("debug", nameof(UseVsync).ToSnakeCase(), vsync);
		MaxFPS = (int)ConfigSaver.GetValue("debug", nameof(MaxFPS).ToSnakeCase(), Engine.MaxFps);
		DebugMenu = (int)ConfigSaver.GetValue("debug", nameof(DebugMenu).ToSnakeCase(), 0);
	}
	private float _lastSaveTime = 0;
	private bool _timerInProgress = false;
	public void SaveConfig()
	{
		float currentTime = Time.GetTicksMsec() / 1000f;

		if (currentTime - _lastSaveTime >= 1.0f) {
			ConfigSaver.Save(ConfigPath);
			_lastSaveTime = currentTime;
		} else if (!_timerInProgress) {
			// For example, with the last save at 10.0 s and a call at 10.3 s, the remaining time
			// is 0.7 s and the save is scheduled for 11.0 s. Max keeps the delay at or below one
			// second when _lastSaveTime lies ahead of now.
			float remainingTime = 1.0f - Max(currentTime - _lastSaveTime, 0);
			_lastSaveTime = currentTime + remainingTime;

			// The timer keeps running while the tree is paused and ignores the time scale.
			SceneTreeTimer timer = GetTree().CreateTimer(remainingTime, true, false, true);
			_timerInProgress = true;
			// Calls made while this timer is pending schedule nothing. Their values are already in
			// ConfigSaver, so this save writes them too.
			timer.Timeout += () => {
				ConfigSaver.Save(ConfigPath);
				_timerInProgress = false;
			};
		}
	}
}

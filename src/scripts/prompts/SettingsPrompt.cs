using Godot;

namespace IslandOfCalrator.Prompts {
	/// <summary>
	/// Controls the settings menu and its options.
	/// </summary>
	public partial class SettingsPrompt : Control {
		[ExportGroup("Audio")]

		/// <value>The node controling the volume of the music</value>
		[ExportSubgroup("Music Volume")]
		[Export]
		public Slider MusicVolumeSlider;

		/// <value>The node controling the volume of the sound effect</value>
		[ExportSubgroup("SFX Volume")]
		[Export]
		public Slider SFXVolumeSlider;

		[ExportGroup("Debug")]

		/// <value>The node containing the settings</value>
		[Export]
		public Control DebugSettings;

		/// <value>The node controling the vsync</value>
		[ExportSubgroup("Vsync")]
		[Export]
		public CheckBox VsyncCheckBox;

		/// <value>The node controling the maxFPS</value>
		[ExportSubgroup("MaxFPS")]
		[Export]
		public Slider MaxFPSSlider;

		/// <value>The node show the maxFPS value</value>
		[Export]
		public LineEdit MaxFPSText;

		/// <value>The node controling the debug menu</value>
		[ExportSubgroup("DebugMenu")]
		[Export]
		public OptionButton DebugMenuOptionButton;

		/// <summary>
		/// The callback when the the music value is changed
		/// </summary>
		/// <param name="value">the new value</param>
		public void MusicVolumeSliderCallback(float value) {
			// The cast drops any fractional part, so a slider step below one stores truncated
			// values, e.g. 42.7 becomes 42.
			Config.Instance.MusicVolume = (int)value;
		}

		/// <summary>
		/// The callback when the the sfx value is changed
		/// </summary>
		/// <param name="value">the new value</param>
		public void SFXVolumeSliderCallback(float value) {
			Config.Instance.SFXVolume = (int)value;
		}

		/// <summary>
		/// The callback that reset the save file
		/// </summary>
		public void ResetButtonCallback() {
			Save.Instance.ResetSave();

			// already reset the world in the main menu don't need more
			Main.Main.Instance.RequestWorld(true);
		}

		/// <summary>
		/// The callback when the vsync checkbox is pressed
		/// </summary>
		/// <param name="toggled">the new value</param>
		public void VsyncCheckBoxCallback(bool toggled) {
			Config.Instance.UseVsync = toggled;
		}

		/// <summary>
		/// The callback when the max FPS is changed
		/// </summary>
		/// <param name="value">the new value</param>
		public void MaxFPSSliderCallback(float value) {
			// The same truncation applies here, but the text box shows the raw float, so the two
			// agree only with whole-number steps.
			Config.Instance.MaxFPS = (int)value;
			MaxFPSText.Text = value.ToString();
		}

		/// <summary>
		/// The callback when the max FPS LineEdit is changed
		/// </summary>
		/// <param name="value">the new value</param>
		public void MaxFPSLabelCallback(string value) {
			try {
				// Writing the slider rather than the config lets the slider apply its own range;
				// text that isn't a number throws and is replaced by the slider's current value.
				MaxFPSSlider.Value = int.Parse(value);
			} catch {
				MaxFPSText.Text = MaxFPSSlider.Value.ToString();
			}
		}

		/// <summary>
		/// The callback when the debug menu option button is changed
		/// </summary>
		/// <param name="index">the index of the button selected</param>
		public void DebugMenuOptionButtonCallback(int index) {
			// OptionButton reports -1 when nothing is selected, and that index is never stored.
			if (index != -1) {
				Config.Instance.DebugMenu = index;
			}
		}

		public override void _Ready() {
			// Call ready in parent
			base._Ready();

			MusicVolumeSlider.Value = Config.Instance.MusicVolume;
			SFXVolumeSlider.Value = Config.Instance.SFXVolume;
			VsyncCheckBox.ButtonPressed = Config.Instance.UseVsync;
			MaxFPSSlider.Value = Config.Instance.MaxFPS;
			MaxFPSText.Text = MaxFPSSlider.Value.ToString();
			DebugMenuOptionButton.Selected = Config.Instance.DebugMenu;

			// disable the debug settings if not debug build
			if (!OS.IsDebugBuild()) {
				// Detaching first takes the debug controls out at once; QueueFree alone would
				// leave them in the tree until the frame ends.
				this.RemoveChild(DebugSettings);
				DebugSettings.QueueFree();
			}
		}
	}
}

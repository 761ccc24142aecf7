using Godot;
using IslandOfCalrator.Main;
using IslandOfCalrator.Stage;

namespace IslandOfCalrator.Prompts {
	/// <summary>
	/// The controller of the stage menu
	/// </summary>
	public partial class StagePrompt : Control {
		/// <value>The control containing the tabs</value>
		[Export]
		public Control Tabs;

		/// <value>The control indicating the active tabs</value>
		[Export]
		public TabBar TabsBar;

		/// <value>The button closing the tab</value>
		[Export]
		public TextureButton TabBarCloseButton;

		/// <value>The instance of the stage selector</value>
		[Export]
		public StageSelector StageSelectorInstance;

		/// <value>The instance of the stage sync node</value>
		[Export]
		public StageSync StageSyncInstance;

		/// <value>The linked music player</value>
		public AudioStreamPlayerInteractive MusicPlayer;

		public override void _Ready() {
			// Call ready in parent
			base._Ready();

			// Create a new music player if the scene is run directly
			if (OS.IsDebugBuild() && GetTree().CurrentScene.Name == Name) {
				// Only debug builds running this scene as the current scene build their own
				// player; otherwise Main must already exist to supply one.
				MusicPlayer = new AudioStreamPlayerInteractive();
				MusicPlayer.Bus = "Music";
				MusicPlayer.Stream = ResourceLoader.Load<AudioStream>(
					"res://assets/music/music.tres",
					null,
					ResourceLoader.CacheMode.Reuse
				);

				// The player has to be in the tree before Play can start it.
				AddChild(MusicPlayer);
				MusicPlayer.Play();
			} else {
				MusicPlayer = Main.Main.Instance.MusicPlayer;
			}

			// Both nodes get the same player so they follow one playback.
			StageSelectorInstance.MusicPlayer = MusicPlayer;
			StageSyncInstance.MusicPlayer = MusicPlayer;

			// Update the tabs on start
			OnTabChange(TabsBar.CurrentTab);
		}

		/// <summary>
		/// The callback run when the TabBars current tab is changed.
		/// </summary>
		/// <param name="tabId">The new tab index</param>
		public void OnTabChange(int tabId) {
			// Every child of Tabs must be a Control, ordered like the TabBar tabs, since the tab
			// index picks the child to show.
			foreach (Control child in Tabs.GetChildren()) {
				child.Hide();
			}

			Tabs.GetChild<Control>(tabId).Show();
		}
	}
}

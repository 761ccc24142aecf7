/*
 * Drives the song selection screen: the tab bar picks which child of Albums is visible, selecting
 * a song shows its high score, and entering a stage passes the selected song Id to the main node.
 * Previews share one player, and while one plays the background music is switched to the silent
 * clip, with the earlier clip name kept in MusicClipName. Tab changes, hiding the screen, entering
 * a stage and a finished preview all go through StopPreview, which puts the music back.
 */
using Godot;
using Godot.Collections;
using IslandOfCalrator.Main;

namespace IslandOfCalrator.Stage {
	public partial class StageSelector : Control {
		[Export] public Control Albums;
		[Export] public TabBar AlbumsBar;
		[Export] public VBoxContainer Header;
		[Export] public Label HighScoreLabel;
		[Export] public AudioStreamPlayer PreviewPlayer;

		public AudioStreamPlayerInteractive MusicPlayer;
		public StageAlbumSong SelectedSong;
		public StageAlbumSong PreviewPlaying;

		public const string SilentClipName = "Silent";

		public override void _Ready() {
			base._Ready();
			// Runs once before the handlers are attached, so only the starting tab's album is
			// shown.
			OnTabChange(AlbumsBar.CurrentTab);
			VisibilityChanged += OnVisibilityChanged;
			PreviewPlayer.Finished += PreviewFinished;
			AlbumsBar.TabChanged += (Id) => OnTabChange((int)Id);
		}

		public void OnVisibilityChanged() {
			if(!IsVisibleInTree() && PreviewPlaying != null) {
				StopPreview(PreviewPlaying);
			}
		}

		public void TryEnterStage() {
			if(SelectedSong == null || string.IsNullOrEmpty(SelectedSong.Id))
				return;

			if(PreviewPlaying != null)
				StopPreview(PreviewPlaying);

			Main.Main.Instance.RequestStageWorld(SelectedSong.Id);
		}

		public void SelectSong(StageAlbumSong song) {
			// OnClick on the old song runs only when one song replaces another; passing null
			// clears the selection without it and hides Header.
			if(SelectedSong != null && song != null)
				SelectedSong.OnClick();

			SelectedSong = song;

			Header.Visible = song != null;
			if(song != null) {
				HighScoreLabel.Text = $"High Score: {Save.Instance.GetStageHighScore(song.Id)}";
			}
		}

		/// <summary>
		/// Null means there is no music clip to restore.
		/// </summary>
		public string MusicClipName = null;
		public void PlayPreview(StageAlbumSong song) {
			if(PreviewPlaying != null) {
				StopPreview(PreviewPlaying);
			}

			PreviewPlaying = song;
			PreviewPlayer.Stream = song.Stream;
			// Resumes from the song's stored PausedPosition rather than from the start.
			PreviewPlayer.Play(song.PausedPosition);
			PreviewPlayer.StreamPaused = false;
			EnsureMusic(true);
		}

		public void StopPreview(StageAlbumSong song) {
			song.PreviewSlider.Value = 0;
			song.PreviewPlayButton.SetPressedNoSignal(false);

			PreviewPlayer.Stop();
			PreviewPlaying = null;
			EnsureMusic(false);
		}

		/// <summary>
		/// Switching from one preview to another runs false then true, so the saved clip is
		/// restored and then saved again. If MusicPlayer is null on true, nothing is saved and a
		/// later false does nothing.
		/// </summary>
		public void EnsureMusic(bool stopOrPlay) {
			if(stopOrPlay) {
				if(MusicPlayer != null) {
					MusicClipName = MusicPlayer.ClipName;
					MusicPlayer.PlayClip(SilentClipName);
				}
			}
			else {
				if(MusicClipName != null) {
					MusicPlayer.PlayClip(MusicClipName);
					MusicClipName = null;
				}
			}
		}

		public void PreviewFinished() {
			StopPreview(PreviewPlaying);
		}

		public void OnTabChange(int tabId) {
			if(PreviewPlaying != null)
				StopPreview(PreviewPlaying);

			if(SelectedSong != null)
				SelectedSong.OnClick();

			// Hide the other albums
			foreach(Control child in Albums.GetChildren()) {
				child.Hide();
			}

			// Show the current album
			Albums.GetChild<Control>(tabId).Show();
		}
	}
}

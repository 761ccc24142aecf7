/*
 * Drives the game's top-level screen flow: it starts paused behind a splash animation, creates the
 * overworld and moves the player to the saved map, and later swaps between the overworld and a
 * stage world. Each swap fades the black screen in, loads the next world on a worker task, and
 * only replaces the child of WorldParent once the fade tween finishes. The static Instance fields
 * of World and StageWorld record which world is active, and the back-button handler and the
 * map-change setup branch on them. The Escape key and the system back request both go through
 * BackButtonCallback.
 */
using Godot;
using System;
using System.Threading.Tasks;
using IslandOfCalrator.Map;
using IslandOfCalrator.World;
using IslandOfCalrator.Stage;

namespace IslandOfCalrator.Main;

public partial class Main : Control
{
	/// <summary>
	/// ゲームのインスタンス
	/// </summary>
	public static Main Instance { get; set; }

	/// <summary>
	/// メニューのインスタンス
	/// </summary>
	[Export]
	public Menu MenuInstance;
	/// <summary>
	/// プロンプトマネージャのインスタンス
	/// </summary>
	[Export]
	public PromptManager PromptManagerInstance;
	/// <summary>
	/// 音楽プレイヤー
	/// </summary>
	[Export]
	public AudioStreamPlayerInteractive MusicPlayer;
	/// <summary>
	/// スプラッシュスクリーンのアニメーション
	/// </summary>
	[Export]
	public AnimationPlayer SplashAnimation;
	/// <summary>
	/// スプラッシュスクリーンのアニメーションのリソース
	/// </summary>
	[Export]
	public Resource SplashAnimationResource;
	/// <summary>
	/// ワールドの親ノード
	/// </summary>
	[Export]
	public Node WorldParent;
	/// <summary>
	/// ワールドのシーン
	/// </summary>
	[Export]
	public PackedScene WorldScene;
	/// <summary>
	/// ステージワールドのシーン
	/// </summary>
	[Export]
	public PackedScene StageWorldScene;
	/// <summary>
	/// 黒い画面
	/// </summary>
	[Export]
	public Panel BlackScreen;

	public override void _Ready()
	{
		base._Ready();
		// Set before anything else so other nodes can reach this controller through the static
		// Instance.
		Instance = this;

		// 最初はポーズ
		GetTree().Paused = true;

		// スプラッシュスクリーンを再生
		SplashAnimation.Play(SplashAnimationResource.ResourceName);

		// ワールドをロード
		World.World world = WorldScene.Instantiate<World.World>();
		World.World.Instance = world;
		// AddChild is deferred, so the world joins the tree on the next idle step; the music
		// player and map change are set up before that.
		WorldParent.CallDeferred(Node.MethodName.AddChild, world);

		// 音楽プレイヤーをセット
		World.World.Instance.MusicPlayer = MusicPlayer;

		// ワールドのマップチェンジを初期化
		WorldRequestMapChangeInit();
	}

	/// <summary>
	/// ステージワールドを非同期で読み込み、遷移する
	/// </summary>
	/// <param name="Id"></param>
	public void RequestStageWorld(string Id)
	{
		// 黒い画面を表示
		Tween tween = BlackScreenShow();

		// ステージを非同期で読み込み
		Task<(AudioStreamOggVorbis, StageMBOYMap, StageWorld)> loader = Task.Run(() =>
		{
			AudioStreamOggVorbis song = ResourceLoader.Load<AudioStreamOggVorbis>("res://assets/music/stage/" + Id + ".ogg", null, ResourceLoader.CacheMode.Reuse);
			StageMBOYMap map = StageMBOYMap.Read(Id);
			StageWorld stageWorld = StageWorldScene.Instantiate<StageWorld>();
			return (song, map, stageWorld);
		});

		// ポーズ
		GetTree().Paused = true;

		// 黒い画面を表示し終わったらステージを読み込み
		tween.Finished += async () =>
		{
			(AudioStreamOggVorbis song, StageMBOYMap map, StageWorld stageWorld) = await loader;

			// Dialogicの辞書をクリア
			Dialogic.Get(this).Clear();

			// ワールドを削除
			WorldParent.GetChild(0).QueueFree();
			// Clearing this makes BackButtonCallback and WorldRequestMapChangeInit treat the game
			// as being in a stage.
			World.World.Instance = null;
			StageWorld.Instance = stageWorld;
			StageWorld.Instance.Id = Id;
			WorldParent.CallDeferred(Node.MethodName.AddChild, stageWorld);
			// Deferred after the queued AddChild, so Init runs once the stage world is in the
			// tree.
			stageWorld.CallDeferred(StageWorld.MethodName.Init, map, song);

			// メニューを非表示
			MenuInstance.Hide();

			// Promptを閉じる
			for (int i = 0; i < PromptManagerInstance.Prompts.Count; i++)
			{
				PromptManagerInstance.OnTouchOutsideCallback();
			}

			// 音楽を無音にする
			AudioStreamPlaybackInteractive musicPlayerPlayback = (AudioStreamPlaybackInteractive)MusicPlayer.GetStreamPlayback();
			// The cast assumes MusicPlayer plays an interactive stream that has a clip named
			// "Silent".
			musicPlayerPlayback.SwitchToClipByName("Silent");

			// 黒い画面を非表示
			Tween tween = BlackScreenHide();

			// 黒い画面を非表示にしたら、ポーズを解除
			tween.Finished += () =>
			{
				// If the stage's own pause menu opened during the fade, the tree stays paused.
				if (!stageWorld.Pause.Paused)
				{
					GetTree().Paused = false;
				}
			};
		};
	}

	/// <summary>
	///ワールドを非同期で読み込み、遷移する
	/// </summary>
	/// <param name="pause"></param>
	public void RequestWorld(bool Pause = true)
	{
		// 黒い画面を表示
		Tween tween = BlackScreenShow();

		// ワールドを非同期で読み込み
		Task<World.World> loader = Task.Run(() => WorldScene.Instantiate<World.World>());

		// ポーズ
		GetTree().Paused = true;

		// 黒い画面を表示し終わったらワールドを読み込み
		tween.Finished += async () =>
		{
			// ワールドの読み込みを待つ
			// これから入れ替え前のワールドを削除する
			World.World newWorld = await loader;

			// Dialogicの辞書をクリア
			Dialogic.Get(this).Clear();

			// ワールドを削除
			WorldParent.GetChild(0).QueueFree();
			// A null Instance here means the previous child was a stage world, so no frame is
			// waited.
			if (World.World.Instance != null)
			{
				// 削除された後のクエリ更新を待つ
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}

			World.World.Instance = newWorld;
			World.World.Instance.MusicPlayer = MusicPlayer;
			StageWorld.Instance = null;
			WorldParent.CallDeferred(Node.MethodName.AddChild, newWorld);
			// The new world always starts on the "default" map before the saved position is
			// restored below.
			World.World.Instance.Map.MapChange("default");
			// Deferred so the clip switch happens after the world has been added to the tree.
			World.World.Instance.CallDeferred(World.World.MethodName.ChangeMusicClip, World.World.Instance.Map.MusicClipName);

			// マップ変更を初期化
			WorldRequestMapChangeInit();

			// メニューを表示
			MenuInstance.Show();

			// 黒い画面を非表示
			BlackScreenHide();

			// オプションはポーズしてはならない
			if (!Pause)
			{
				// Called only when Pause is false, so the menu enters the world instead of leaving
				// it paused.
				MenuInstance.EnterWorld();
			}


		};
	}

	/// <summary>
	/// ワールドのマップチェンジを初期化
	/// </summary>
	public async void WorldRequestMapChangeInit()
	{
		// Does nothing while a stage is active or before any world exists.
		if (World.World.Instance == null)
		{
			return;
		}
		// マップ変更を初期化
		bool prevPause = GetTree().Paused;
		// The tree is unpaused only for the map change and is paused again afterwards.
		if (prevPause)
		{
			GetTree().Paused = false;
		}
		TaskCompletionSource task = new();
		Callable.From(() =>
		{
			// Moves the player to the saved map at the saved X/Y position through a custom gate.
			World.World.Instance.RequestMapChange(Save.Instance.PlayerMap, BaseMap.MapGate.GenerateCustom(new Vector2(Save.Instance.PlayerPosX, Save.Instance.PlayerPosY)), true).ContinueWith((_) =>
			{
				// The continuation may run off the main thread, so completion is signalled through
				// a deferred call from the main loop.
				Callable.From(() =>
				{
					task.SetResult();
				}).CallDeferred();
			});
		}).CallDeferred();

		// 完了を待つ
		await task.Task;

		if (prevPause)
		{
			// Forces the camera zoom-out before freezing the scene again.
			World.World.Instance.Map.Player.Camera.ZoomOutForce();
			GetTree().Paused = true;
		}
	}

	/// <summary>
	/// 黒い画面を表示する
	/// </summary>
	/// <returns></returns>
	public Tween BlackScreenShow()
	{
		// 黒い画面を表示
		Tween tween = CreateTween();
		// Fades alpha from 0 to 1 over 0.5 seconds; callers use the tween's Finished signal to
		// know when the screen is fully black.
		tween.Parallel().TweenProperty(BlackScreen, "modulate", new Color(1, 1, 1, 1), 0.5f).From(new Color(1, 1, 1, 0)).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		BlackScreen.Show();
		return tween;
	}

	/// <summary>
	/// 黒い画面を非表示にする
	/// </summary>
	/// <returns></returns>
	public Tween BlackScreenHide()
	{
		// 黒い画面を非表示
		Tween tween = CreateTween();
		tween.TweenProperty(BlackScreen, "modulate", new Color(1, 1, 1, 0), 1f).From(new Color(1, 1, 1, 1)).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		// Queued after the 1 second fade, so the panel hides only at full transparency and
		// Finished fires after both steps.
		tween.TweenProperty(BlackScreen, "visible", false, 0f);
		return tween;
	}

	/// <summary>
	/// 戻るボタン処理
	/// </summary>
	public void BackButtonCallback()
	{
		// プロンプトがあったら閉じる
		if (PromptManagerInstance.Prompts.Count > 0)
		{
			// Each back press closes a single prompt.
			PromptManagerInstance.OnTouchOutsideCallback();
		}
		else if (GetTree().Paused && StageWorld.Instance == null)
		{
			// ポーズ中かつステージワールドでない場合は、終了確認を表示
			PromptManagerInstance.ShowExitPrompt();
		}
		else if (World.World.Instance != null)
		{
			// ワールドだったら、インタラクションが閉じれるならば、閉じる
			if (World.World.Instance.InteractionClosable)
			{
				World.World.Instance.CloseInteraction();
			}
			else
			{
				// When the interaction cannot be closed, the press pauses the world.
				World.World.Instance.PauseWorld();
			}
		}
		else if (StageWorld.Instance != null)
		{
			// ステージワールドだったら、ポーズ中ならば、ポーズ解除
			if (StageWorld.Instance.Pause.Paused)
			{
				StageWorld.Instance.Pause.ResumeStage();
			}
			else
			{
				// The back press toggles the stage pause.
				StageWorld.Instance.Pause.PauseStage();
			}
		}
	}

	// 戻るボタン処理をフックする

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		base._UnhandledKeyInput(@event);

		// Acts only on key release, so holding Escape triggers one call.
		if (@event is InputEventKey eventKey && eventKey.Keycode == Key.Escape && eventKey.IsReleased())
		{
			BackButtonCallback();
		}
	}

	public override void _Notification(int notification)
	{
		base._Notification(notification);

		// Sent by the platform's back action, for example the Android back button.
		if (notification == NotificationWMGoBackRequest)
		{
			BackButtonCallback();
		}
	}
}

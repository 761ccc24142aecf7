/*
 * Holds the active map, the dialogue layout and the current quest node, and swaps them as the
 * player changes maps or finishes a dialogue. _Ready stores the node in the static Instance so
 * other code can reach it. A map change fades to black, frees the old map and builds the new one
 * from a scene path and gate. It then defers attaching the map, switching music, resetting the
 * camera, rebuilding the quest and saving the map path. Each time a dialogue timeline ends, the
 * quest is rebuilt from Save.Instance.QuestTimeline, so the quest node is never carried over
 * between rebuilds.
 */
using Godot;
using System;
using System.Threading.Tasks;
using IslandOfCalrator.Quest;
using IslandOfCalrator.Map;
using IslandOfCalrator.Quest.Chapter_0;
using IslandOfCalrator.Main;
using IslandOfCalrator.Player;

namespace IslandOfCalrator.World
{
    public partial class World : Node2D
    {
        [Export] public Node2D MapParent;
        [Export] public BaseMap Map;
        [Export] public Node2D DialogicParent;
        [Export] public Node2D QuestParent;
        [Export] public WorldUI UI;
        [Export] public AnimationPlayer MenuAnimation;
        [Export] public Resource MenuAnimationResource;
        [Export] public Control MoveButtonControl;
        [Export] public TouchScreenButton EnvInteractionButton;
        [Export] public TouchScreenButton QuestInteractionButton;
        [Export] public Control InteractionButtonControl;

        public AudioStreamPlayerInteractive MusicPlayer;
        public static World Instance { get; set; }
        public bool InteractionClosable = false;

        public BaseQuest QuestNode;
        public BaseQuestScene QuestSceneNode;

        public override void _Ready()
        {
            base._Ready();
            Instance = this;

            // debug mode, the main scene node is world node
            if (OS.IsDebugBuild() && GetTree().CurrentScene.Name == this.Name)
            {
                EnterWorld();

                MusicPlayer = new AudioStreamPlayerInteractive();
                MusicPlayer.Bus = "Music";
                var ResMusicInteractive = ResourceLoader.Load<AudioStreamInteractive>("res://assets/music/music.tres");
                MusicPlayer.Stream = ResMusicInteractive;
                MusicPlayer.Autoplay = true;
                AddChild(MusicPlayer);
                MusicPlayer.ClipName = ResMusicInteractive.GetClipName(ResMusicInteractive.InitialClip);

                SetupQuest();
                GD.Print(Save.Instance.PlayerMap);
                // Called without await, so _Ready carries on while the map change runs.
                RequestMapChange(Save.Instance.PlayerMap, BaseMap.MapGate.GenerateCustom(
                    new Vector2(Save.Instance.PlayerPosX, Save.Instance.PlayerPosY)), false);
            }
            else
            {
                SetupQuest();
            }
        }

        /// <summary>
        /// The only await is the fade-in, so with skipBlackScreen true the whole method runs
        /// synchronously.
        /// </summary>
        public async Task RequestMapChange(string scenePath, string gate, bool skipBlackScreen = false)
        {
            // fade in
            if (!skipBlackScreen)
            {
                await ToSignal(UI.ShowBlackScreenSmooth(), Tween.SignalName.Finished);
            }

            // remove prev map
            Map.QueueFree();

            // instantiate map
            PackedScene mapScene = ResourceLoader.Load<PackedScene>(scenePath);
            Map = mapScene.Instantiate<BaseMap>();

            // MapChange runs on the new map before it is in the tree; attaching it to MapParent
            // happens later through the deferred call.
            Map.MapChange(gate);
            Map.Player.ResetPhysicsInterpolation();

            // Attaching the map, the music clip, the camera calls, the quest rebuild and the save
            // of PlayerMap are all deferred, so they run at idle time in the order queued here.
            MapParent.CallDeferred(Node.MethodName.AddChild, Map);
            CallDeferred(MethodName.ChangeMusicClip, Map.MusicClipName);

            // camera zoom setup
            Map.Player.Camera.CallDeferred(PlayerCamera.MethodName.ZoomInForce);
            Map.Player.Camera.CallDeferred(Camera2D.MethodName.ResetSmoothing);

            CallDeferred(MethodName.InstantiateQuest);

            Callable.From(() => Save.Instance.PlayerMap = scenePath).CallDeferred();

            // fade out
            if (!skipBlackScreen) UI.CallDeferred(WorldUI.MethodName.HideBlackScreenSmooth);
        }

        /// <summary>
        /// MusicPlayer is created in this class only on the debug path of _Ready, so it must be
        /// assigned before a map change reaches this call.
        /// </summary>
        public void ChangeMusicClip(string clipName)
        {
            MusicPlayer.PlayClip(clipName);
        }


        public void EnterWorld()
        {
            Map.Player.Camera.ZoomInAnimation();

            // Plays the menu animation backwards, undoing the forward play in PauseWorld.
            MenuAnimation.PlayBackwards(MenuAnimationResource.ResourceName);

            // The layout is the first child of DialogicParent, and it is shown again only if a
            // dialogue was open when the world paused.
            if (DialogicParent.Visible)
            {
                (DialogicParent.GetChild(0) as CanvasLayer).Show();
            }
        }

        public void PauseWorld()
        {
            Map.Player.Camera.ZoomOutAnimation();

            MenuAnimation.Play(MenuAnimationResource.ResourceName);

            // Vanilla mode does not need to show MainMenu
            // MenuNode is owned by MainNode
            if (Main.Main.Instance != null)
            {
                Main.Main.Instance.MenuInstance.PauseWorld();
            }


            if (DialogicParent.Visible)
            {
                (DialogicParent.GetChild(0) as CanvasLayer).Hide();
            }

            // Has an effect only while InteractionClosable is true.
            CloseInteraction();
        }

        public void HideInteractionButtons()
        {
            foreach (Node child in InteractionButtonControl.GetChildren())
            {
                if (child is CanvasItem item)
                {
                    item.Hide();
                }
            }
        }

        public void AcceptInteraction()
        {
            Map.InteractionAcceptHandle();
        }

        public void CloseInteraction()
        {
            if (!InteractionClosable) return;
            Map.InteractionCloseHandle();
        }

        public void SetupQuest()
        {
            var dialogicInstance = Dialogic.Get(this);
            dialogicInstance.LoadLayoutScene(DialogicParent);
            dialogicInstance.DialogicNode.Connect("timeline_ended", Callable.From(DialogueEnd));
            InstantiateQuest();
            Save.Instance.SetPlayerSkinPortrait();
        }

        public void InstantiateQuest()
        {
            // Old quest nodes are queued for freeing first, and IsInstanceValid skips fields whose
            // node is already freed.
            foreach (Node child in QuestParent.GetChildren())
            {
                child.QueueFree();
            }
            if (GodotObject.IsInstanceValid(QuestNode)) QuestNode.QueueFree();
            if (GodotObject.IsInstanceValid(QuestSceneNode)) QuestSceneNode.QueueFree();
            QuestNode = null;
            QuestSceneNode = null;

            // For example, "C0_A2" creates a C0_A2 quest, while any other value leaves QuestNode
            // null, so no quest is attached.
            switch (Save.Instance.QuestTimeline)
            {
                case "C0_A1":
                    QuestNode = new C0_A1();
                    break;
                case "C0_A2":
                    QuestNode = new C0_A2();
                    break;
                case "C0_A3":
                    QuestNode = new C0_A3();
                    break;
                default:
                    break;
            }

            if (QuestNode != null)
            {
                QuestNode.AttachButtonEventListener(this);
                // Both steps are deferred, so Init runs after the quest has been added to
                // QuestParent.
                QuestParent.CallDeferred(Node.MethodName.AddChild, QuestNode);
                QuestNode.CallDeferred(BaseQuest.MethodName.Init);
            }
        }

        public void DialogueStart()
        {
            MoveButtonControl.Hide();
            InteractionButtonControl.Hide();
            DialogicParent.Show();
            // While the tree is paused the layout stays hidden, and EnterWorld shows it on resume
            // because DialogicParent is visible.
            if (!GetTree().Paused) (DialogicParent.GetChild(0) as CanvasLayer).Show();
        }

        public void DialogueEnd()
        {
            DialogicParent.Hide();
            (DialogicParent.GetChild(0) as CanvasLayer).Hide();
            Dialogic.Get(this).Clear();
            // Rebuilding after every timeline means a timeline that changed QuestTimeline loads
            // its new quest here.
            InstantiateQuest();
            MoveButtonControl.Show();
            InteractionButtonControl.Show();
        }
    }
}

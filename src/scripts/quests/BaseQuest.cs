/*
 * Base for quest nodes, each tied to one Dialogic timeline named by Timeline. Subclasses set up
 * their quest in Init and call StartTimeline, which plays the timeline only while the save's
 * current quest timeline matches. The first successful start also subscribes DialogicSignalHandle
 * to Dialogic's signal events. AttachButtonEventListener routes releases of the world's quest
 * interaction button to InteractionHandle. _ExitTree removes both hooks, so a freed quest no
 * longer receives button or dialogue callbacks.
 */
using Godot;
using IslandOfCalrator;
using IslandOfCalrator.Quest;
using IslandOfCalrator.World;

namespace IslandOfCalrator.Quest;

public abstract partial class BaseQuest : Node
{
    public abstract string Timeline { get; }
    private bool Attached = false;
    private Callable? signalHandler = null;

    // Init Quest
    public abstract void Init();

    // Start quest timeline
    public void StartTimeline()
    {
        // Quests that are not the current one in the save do nothing, so stale quest nodes cannot
        // replay dialogue.
        if (Save.Instance.QuestTimeline != Timeline)
        {
            return;
        }

        var dialogic = Dialogic.Get(this);
        World.World.Instance.DialogueStart();
        dialogic.StartTimeline(Timeline);
        // The signal is connected only once per quest instance, even if the timeline is started
        // repeatedly.
        if (!signalHandler.HasValue)
        {
            signalHandler = new Callable(this, MethodName.DialogicSignalHandle);
            dialogic.ConnectSignal("signal_event", signalHandler.Value);
        }
    }

    // Listen to the quest interaction button
    public void AttachButtonEventListener(IslandOfCalrator.World.World world)
    {
        world.QuestInteractionButton.Released += InteractionHandle;
        Attached = true;
    }

    // Clean when scene finish
    public override void _ExitTree()
    {
        // World may already be gone during teardown, so the unsubscribe is skipped when it or the
        // button is null.
        if (Attached && World.World.Instance?.QuestInteractionButton != null)
        {
            try
            {
                World.World.Instance.QuestInteractionButton.Released -= InteractionHandle;
            }
            catch { }
        }

        if (signalHandler.HasValue)
            Dialogic.Get(this).DisconnectSignal("signal_event", signalHandler.Value);
    }

    // Handle quest interaction
    public virtual void InteractionHandle() { }

    // Override to handle dialogue signals
    public virtual void DialogicSignalHandle(string argument) { }
}

/*
 * Keeps a stack of open prompt dialogs over a blur layer, keyed by each prompt scene's resource
 * path. ShowPrompt instantiates a scene the first time or reuses its open node, places it above
 * the blur and scales it up from zero. HidePrompt takes it off the stack, shrinks it and then
 * frees it. When the last prompt closes, the whole control is hidden; otherwise the new top prompt
 * is raised again. Releasing a touch on this control or on the blur closes the topmost prompt.
 */
using Godot;
using IslandOfCalrator.Prompts;
using IslandOfCalrator.VFX;
using System;
using System.Collections.Generic;

namespace IslandOfCalrator.Main;

public partial class PromptManager : Control
{
    [Export] public BlurVFX UIBlur;

    [ExportGroup("Prompt Scenes")]
    [Export] public PackedScene ExitPromptScene;
    [Export] public PackedScene SettingsPrompt;
    [Export] public PackedScene StagePrompt;

    public struct PromptItem
    {
        public PackedScene Scene;
        public Control Node;

        public PromptItem(PackedScene scene, Control node)
        {
            Scene = scene;
            Node = node;
        }
    }

    /// <summary>
    /// Ordered from oldest to newest; the last entry is the prompt on top, and it is the one an
    /// outside touch closes.
    /// </summary>
    public List<PromptItem> Prompts = new List<PromptItem>();

    public override void _Ready()
    {
        base._Ready();

        // Solution For touch outside the prompt
        UIBlur.Blur.GuiInput += _GuiInput;
    }

    public void ShowPrompt<T>(PackedScene promptScene, Action<T> onInstantiate) where T : Control
    {

        // Matching by resource path means a scene that is already open is reused rather than
        // instantiated a second time.
        var i = Prompts.FindIndex(p => p.Scene.GetPath() == promptScene.GetPath());
        PromptItem p = i == -1 ? new(promptScene, promptScene.Instantiate<Control>()) : Prompts[i];
        Control t = p.Node;

        if (i == -1) Prompts.Add(p);

        // Make blur visible
        Visible = true;
        // The blur is moved last first, then the prompt is added or moved; deferred calls run in
        // queue order, so the prompt ends up drawn just above the blur.
        CallDeferred(Node.MethodName.MoveChild, [UIBlur, -1]);

        t.Visible = true;


        //? Make Prompt Visible and Expand it out
        var promptScale = t.Scale;
        // The scene's own scale is saved first, so the tween grows the prompt from zero back to
        // that size, for example 1,1.
        t.Scale = new(0, 0);

        //? if is opening the scene then instantiate it into the blur
        if (i == -1)
        {
            CallDeferred(Node.MethodName.AddChild, [t]);
            // This runs before the deferred AddChild, so the node is not yet in the tree; it runs
            // only on first instantiation, so button handlers are attached once.
            onInstantiate((T)t);
        }
        else
        {
            CallDeferred(Node.MethodName.MoveChild, [t, -1]);
        }

        var tween = CreateTween();
        tween.TweenProperty(t, "scale", promptScale, 0.2).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }

    public void HidePrompt(PackedScene promptScene)
    {

        var i = Prompts.FindIndex(p => p.Scene.GetPath() == promptScene.GetPath());
        if (i == -1) return;

        PromptItem prompt = Prompts[i];
        Control t = prompt.Node;

        t.ReleaseFocus();
        // The prompt is removed before the tween starts, so the Finished check counts only the
        // prompts still open.
        Prompts.RemoveAt(i);

        var tween = CreateTween();
        tween.TweenProperty(t, "scale", new Vector2(0, 0), 0.2).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tween.Finished += () =>
        {
            t.QueueFree();

            // if is no more prompt hide blur
            if (Prompts.Count == 0)
            {
                Visible = false;
            }
            else
            {
                // set current prompt at the top
                CallDeferred(Node.MethodName.MoveChild, [Prompts[Prompts.Count - 1].Node, -1]);
            }
        };
    }

    // Solution For touch outside the prompt
    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);

        // Only a released touch counts; presses and other events pass through without closing
        // anything.
        if (Visible && @event is InputEventScreenTouch { Pressed: false })
        {
            OnTouchOutsideCallback();
        }
    }

    // Solution For touch outside the prompt
    public void OnTouchOutsideCallback()
    {
        //if prompt count is more than 0 then hide the current prompt
        if (Prompts.Count > 0)
            HidePrompt(Prompts[Prompts.Count - 1].Scene);
    }

    public void ShowExitPrompt()
    {
        ShowPrompt<ExitPrompt>(ExitPromptScene, (prompt) =>
        {
            prompt.YesButton.Pressed += OnExitButtonYesPressed;
            prompt.NoButton.Pressed += HideExitPrompt;
        });
    }

    public void HideExitPrompt()
    {
        HidePrompt(ExitPromptScene);
    }

    public void OnExitButtonYesPressed()
    {
        GetTree().Quit();
    }

    public void ShowSettingsPrompt()
    {
        ShowPrompt<Control>(SettingsPrompt, (prompt) =>
        {

        });
    }

    public void ShowStagePrompt()
    {
        ShowPrompt<StagePrompt>(StagePrompt, (prompt) =>
        {
            prompt.TabBarCloseButton.Pressed += HideStagePrompt;
        });
    }

    public void HideStagePrompt()
    {
        HidePrompt(StagePrompt);
    }

}

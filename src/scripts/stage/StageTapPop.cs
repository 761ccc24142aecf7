/*
 * Shows a short judgement popup for each tap, using one of four exported child controls, and cuts
 * off any popup still running.
 */
using Godot;

namespace IslandOfCalrator.Stage;

public partial class StageTapPop : Control
{
	[Export] public Control Miss, Good, Great, Perfect;
	public Tween CurrentTween;
	
	public void Ensure()
	{
		if (CurrentTween != null){
			CurrentTween.Kill();
			CurrentTween = null;
		}
		foreach (CanvasItem n in GetChildren())
			n.Hide();
	}
	
	public void Tapped(StageGenerator.TapEnum tap)
	{
		Control target;
		switch (tap){
			case StageGenerator.TapEnum.Miss: target = Miss; break;
			case StageGenerator.TapEnum.Good: target = Good; break;
			case StageGenerator.TapEnum.Great: target = Great; break;
			case StageGenerator.TapEnum.Perfect: target = Perfect; break;
			// Values other than the four judgements leave the current popup as it is.
			default: return;
		}
		if (CurrentTween != null)
			CurrentTween.Kill();
		foreach (CanvasItem n in GetChildren())
			n.Hide();
		target.Show();
		target.Scale = new Vector2(0,0);
		target.Modulate = new Color(1,1,1,1);
		// The steps run one after another on a single tween: a 0.05 s scale-up from zero, a 2 s
		// fade to transparent, then a hide, so the faded control ends up hidden.
		CurrentTween = CreateTween();
		CurrentTween.TweenProperty(target,"scale",new Vector2(1,1),0.05)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		CurrentTween.TweenProperty(target,"modulate",new Color(1,1,1,0),2)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		CurrentTween.TweenProperty(target,"visible",false,0);
	}
}

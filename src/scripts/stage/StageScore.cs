/*
 * Tracks a stage's score and combo from tap judgements and shows them in one of four label styles,
 * picked by the last judgement. Tapped adds points (Good 1, Great 3, Perfect 7), updates Combo and
 * LastCombo, then calls UpdateScore. UpdateScore writes the same text to every label and plays a
 * short scale pulse. _Process hides all four displays each frame and shows only the one matching
 * LastCombo.
 */
using Godot;

namespace IslandOfCalrator.Stage;

public partial class StageScore : Control
{
    public int Score = 0;
    public int Combo = 0;
    /// <summary>
    /// Starting at Miss makes the plain DefaultScore label show until the first scoring tap.
    /// </summary>
    public StageGenerator.TapEnum LastCombo = StageGenerator.TapEnum.Miss;

    [Export] public Label DefaultScore;

    [Export] public Label GoodComboScore;
    
    [Export] public Control GreatComboScore;
    [Export] public Label GreatComboScoreOutline;
    [Export] public Label GreatComboScoreContent;
    
    [Export] public Control PerfectComboScore;
    [Export] public Label PerfectComboScoreOutline;
    [Export] public Label PerfectComboScoreContent;

    public override void _Ready()
    {
        UpdateScore();
    }

    public override void _Process(double delta)
    {
        DefaultScore.Hide();
        GoodComboScore.Hide();
        GreatComboScore.Hide();
        PerfectComboScore.Hide();
        switch (LastCombo)
        {
            case StageGenerator.TapEnum.Miss:
                DefaultScore.Show();
                break;
            case StageGenerator.TapEnum.Good:
                GoodComboScore.Show();
                break;
            case StageGenerator.TapEnum.Great:
                GreatComboScore.Show();
                break;
            case StageGenerator.TapEnum.Perfect:
                PerfectComboScore.Show();
                break;
        }
    }

    public void Tapped(StageGenerator.TapEnum tap)
    {
        switch (tap)
        {
            case StageGenerator.TapEnum.Miss:
                // A miss resets the combo but leaves the score untouched.
                Combo = 0;
                LastCombo = tap;
                break;
            case StageGenerator.TapEnum.Good:
                Score += 1;
                // A Good only extends the combo after another Good; after Miss, Great or Perfect
                // it restarts at 1, e.g. Perfect x4 then Good gives x1.
                if (LastCombo == tap)
                {
                    Combo += 1;
                } else {
                    Combo = 1;
                }
                LastCombo = tap;
                break;
            case StageGenerator.TapEnum.Great:
                Score += 3;
                Combo += 1;
                // A Great keeps the Perfect style: Perfect then Great leaves LastCombo as Perfect
                // with Combo 2.
                if (LastCombo != StageGenerator.TapEnum.Perfect)
                {
                    LastCombo = tap;
                }
                break;
            case StageGenerator.TapEnum.Perfect:
                Score += 7;
                Combo += 1;
                LastCombo = tap;
                break;
        }
        UpdateScore();
    }

    public void UpdateScore()
    {
        string newValue;
        // Combo 0 shows only the score, e.g. "10"; Combo 3 shows "10 (x3)".
        if (Combo <= 0)
        {
            newValue = Score + "";
        }
        else
        {
            newValue = Score + " (x" + Combo + ")";
        }

        DefaultScore.Text = newValue;
        
        GoodComboScore.Text = newValue;
        
        GreatComboScoreOutline.Text = newValue;
        GreatComboScoreContent.Text = newValue;
        
        PerfectComboScoreOutline.Text = newValue;
        PerfectComboScoreContent.Text = newValue;
        
        // Each update pulses this control's scale from 0.36 to 0.375 over 0.1 seconds.
        Tween tween = CreateTween();
        tween.TweenProperty(this, "scale", new Vector2(0.375f, 0.375f), 0.1f).From(new Vector2(0.36f, 0.36f)).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Sine);
    }
}

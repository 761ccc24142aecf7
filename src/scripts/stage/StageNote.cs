using Godot;

namespace IslandOfCalrator.Stage;

public partial class StageNote : AnimatedSprite2D
{
	/// <summary>
	/// The time in frame (second * 1_000).
	/// </summary>
	public int TimeFrame;
	/// <summary>
	/// Is tapped already?
	/// </summary>
	public bool Tapped = false;
	/// <summary>
	/// Move left or right?
	/// </summary>
	public MoveEnum Moving = MoveEnum.Left;
	/// <summary>
	/// Independent of Moving: SetLeft/SetRight change only this and the tint.
	/// </summary>
	public TapEnum TapArea = TapEnum.Left;
	public enum MoveEnum
	{
		Left,
		Right,
	}
	public enum TapEnum
	{
		Left,
		Right,
	}

	/// <summary>
	/// Combos 0–4 use the "note" animation; 5 and above use "note2".
	/// </summary>
	public const int COMBO_HIGH = 5;

	/// <summary>
	/// To smooth delete. Note destroyed after that.
	/// </summary>
	/// <param name="combo">The current combo (a different animation is played when it is high).</param>
	public void SmoothDelete(int combo = 0)
	{
		// A bit different if combo high.
		if (combo < COMBO_HIGH)
		{
			Play("note");
			Scale = new(1.15f, 1.15f);
		}
		else
		{
			Play("note2");
			Scale = new(.2f, .2f);
		}
		Tween NoteHitTween = CreateTween();
		// Animates the frame index from 0 to 5 over 0.25 s below the threshold, or from 0 to 8
		// over 0.375 s at or above it.
		NoteHitTween.TweenProperty(this, "frame", combo < COMBO_HIGH ? 5 : 8, combo < COMBO_HIGH ? .25 : .375)
			.From(0)
			.SetTrans(Tween.TransitionType.Sine)
			.SetEase(combo < COMBO_HIGH ? Tween.EaseType.In : Tween.EaseType.Out)
		;
		// The node frees itself when the tween ends, so callers must drop their reference after
		// calling this.
		NoteHitTween.Finished += QueueFree;
	}
	/// <summary>
	/// To set actual position.
	/// </summary>
	/// <param name="Pos"></param>
	/// <param name="Center"></param>
	public void Move(float Pos, float Center)
	{
		// Pos is a distance from Center, and Y is kept. With Center 500 and Pos 120, X becomes 380
		// when moving left and 620 when moving right.
		if (Moving == MoveEnum.Left) Position = new(Center - Pos, Position.Y);
		else                         Position = new(Center + Pos, Position.Y);
	}
	/// <summary>
	/// Used to receive offset.
	/// </summary>
	/// <param name="left">Left boundary.</param>
	/// <param name="right">Right boundary.</param>
	public float OffsetFromSide(int left, int right)
	{
		// Distance left to the boundary the note moves toward. For a left-moving note at X 380
		// with left 100, this gives 280. It goes negative once the note passes that boundary.
		if (Moving == MoveEnum.Left) return Position.X - left;
		else                         return right - Position.X;
	}
	/// <summary>
	/// Toggle Left/Right.
	/// True = left.
	/// </summary>
	/// <param name="leftOrRight">Whether it's left or right.</param>
	public void SetLeftOrRight(bool leftOrRight)
	{
		if (leftOrRight) SetLeft();
		else             SetRight();
	}
	/// <summary>
	/// Toggle Left/Right (where it move towards).
	/// True = left.
	/// </summary>
	/// <param name="leftOrRight">Whether it's left or right.</param>
	public void SetMoveLeftOrRight(bool leftOrRight)
	{
		if (leftOrRight) SetMoveLeft();
		else             SetMoveRight();
	}
	/// <summary>
	/// To set left direction.
	/// </summary>
	public void SetLeft()
	{
		SelfModulate = new Color("cdffff");
		TapArea = TapEnum.Left;
	}
	/// <summary>
	/// To set right direction.
	/// </summary>
	public void SetRight()
	{
		SelfModulate = new Color("ffddff");
		TapArea = TapEnum.Right;
	}
	/// <summary>
	/// To set the current move direction to left.
	/// </summary>
	public void SetMoveLeft() => Moving = MoveEnum.Left;
	/// <summary>
	/// To set the current move direction to right.
	/// </summary>
	public void SetMoveRight() => Moving = MoveEnum.Right;
}

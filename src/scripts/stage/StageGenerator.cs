/*
 * Drives a two-sided rhythm lane where notes spawn at the center line, move outward each frame by
 * how far their time frame is from the current one, and are graded when tapped. Each _Process
 * reads the current time from an IGenerator, drops tapped notes that are behind, advances the
 * rest, auto-taps notes that have run past their side, then fetches new notes up to one look-ahead
 * window. Touch input picks a side and taps the first matching untapped note. A configuration
 * change rebuilds all notes, and grades go out through the Tapped and TappedTimeFrame signals.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IslandOfCalrator.Stage;

public partial class StageGenerator : Control
{

    public const int LeftLine = 100;
    public const int CenterLine = 400;
    public const int RightLine = 700;
    public const int CenterMargin = 50;

    public const float Speed = 300; //In pixels/second.
    public const int EndMargin = 70;
    public const int GoodMargin = 40;
    public const int GreatMargin = 20;
    public const int PerfectMargin = 5;

    public int NoteOffset => (int)(1000 * Config.Instance.NoteOffset);
    /// <summary>
    /// Makes the look-ahead window equal 1000 / NoteSpeedScale: a scale of 2 gives -500 (window
    /// 500), a scale of 0.5 gives +1000 (window 2000).
    /// </summary>
    public int NoteSpeedOffset => (int)(1000 / Config.Instance.NoteSpeedScale - 1000);

    [Export] public Sprite2D NotesParent;
    [Export] public PackedScene StageNoteScene;

    public IGenerator Generator;

    public List<StageNote> Notes = [];

    public override void _Ready()
    {
        base._Ready();
        // Falls back to a generator that emits a note every GenSpeed time units, so the stage runs
        // without a map.
        if (Generator == null)
        {
            Generator = new DummyGenerator()
            {
                Instance = this
            };
        }
        Config.Instance.NoteSettingChange += RegenerateNotes;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Removes the handler added in _Ready so the config singleton keeps no reference to a
        // disposed node.
        Config.Instance.NoteSettingChange -= RegenerateNotes;
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        if (@event is InputEventScreenTouch evt_Screen && evt_Screen.Pressed)
        {
            // Touches on the right half of the viewport tap the right side, everything else the
            // left.
            Tap(evt_Screen.Position.X >= GetViewportRect().Size.X / 2);
        }
    }

    public StageNote NewNote(int TimeFrame, bool leftOrRight, bool moveLeftOrRight)
    {
        var note = StageNoteScene.Instantiate<StageNote>();
        note.Position = new Vector2(CenterLine, 96);
        note.TimeFrame = TimeFrame;
        note.SetLeftOrRight(leftOrRight);
        note.SetMoveLeftOrRight(moveLeftOrRight);
        return note;
    }

    public void Tap(bool leftOrRight)
    {
        // Takes the first untapped note in list order whose tap area matches the side; a tap with
        // no such note does nothing.
        var note = Notes.Find(note => !note.Tapped && leftOrRight == (note.TapArea == StageNote.TapEnum.Right));
        if (note != null)
        {
            HandleNoteTap(note);
        }
    }

    public override void _Process(double delta)
    {
        base._Process(delta);

        if (Generator == null)
        {

            // Without a generator, every note is freed and the list emptied each frame.
            if (Notes.Count > 0)
            {

                foreach (var note in Notes)
                {
                    note.QueueFree();
                }

                Notes.Clear();
            }

            return;
        }

        var currentTimeFrame = Generator.CurrentTimeFrame() + NoteOffset;
        var endTimeFrame = currentTimeFrame + 1000 + NoteSpeedOffset;

        //Delete notes that have been passed.
        Notes.RemoveAll(note => note.Tapped && currentTimeFrame > note.TimeFrame);



        //Advance notes.
        foreach (var note in Notes.Where(note => !note.Tapped))
        {

            HandleNoteMovement(note, currentTimeFrame, endTimeFrame);

            var offset = note.OffsetFromSide(LeftLine, RightLine);

            // The threshold magnitude is max(70 × scale, 56), which for a positive scale always
            // exceeds the Good margin of 40 × scale, so a note auto-tapped here is graded Miss.
            if (offset <= Math.Min(-EndMargin * Config.Instance.NoteSpeedScale, -56d))
            {
                HandleNoteTap(note);
            }

        }

        // Fetching from the last note's time frame avoids duplicates: with DummyGenerator,
        // fetching from 2000 to 3500 yields only the note at 3000.
        var fetchFromTimeFrame = Notes.Count > 0 ? Notes.Last().TimeFrame : currentTimeFrame;
        var notes = Generator.FetchNotes(fetchFromTimeFrame, endTimeFrame);
        GenerateNotes(notes, currentTimeFrame, endTimeFrame);
    }

    public void RegenerateNotes()
    {
        if (Generator == null) return;

        var currentTimeFrame = Generator.CurrentTimeFrame() + NoteOffset;
        var endTimeFrame = currentTimeFrame + 1000 + NoteSpeedOffset;

        var notes = Generator.FetchNotes(currentTimeFrame, endTimeFrame);

        foreach (var note in Notes)
        {
            // Skips notes whose native object is no longer valid, so QueueFree is called only on
            // live instances.
            if (GodotObject.IsInstanceValid(note)) note.QueueFree();
        }
        Notes.Clear();

        GenerateNotes(notes, currentTimeFrame, endTimeFrame);
    }

    public void GenerateNotes(List<StageNote> notes, int currentTimeFrame, int endTimeFrame)
    {
        Notes.AddRange(notes);

        foreach (var note in notes)
        {
            HandleNoteMovement(note, currentTimeFrame, endTimeFrame);
            // Adding is deferred, so the node joins the tree after the current call finishes; its
            // position was already set by HandleNoteMovement.
            NotesParent.CallDeferred(Node.MethodName.AddChild, note, true);
        }
    }

    public void HandleNoteTap(StageNote note)
    {
        note.SmoothDelete(Generator.GetCombo());
        note.Tapped = true;
        var dist = Mathf.Abs(note.OffsetFromSide(LeftLine, RightLine));

        // Distance thresholds scale with NoteSpeedScale; at scale 1 a distance of 3 is Perfect, 15
        // Great, 30 Good and 50 Miss.
        TapEnum tap = dist <= PerfectMargin * Config.Instance.NoteSpeedScale ? TapEnum.Perfect
            : dist <= GreatMargin * Config.Instance.NoteSpeedScale ? TapEnum.Great
            : dist <= GoodMargin * Config.Instance.NoteSpeedScale ? TapEnum.Good : TapEnum.Miss;

        EmitSignal(SignalName.Tapped, Variant.From(tap));
        EmitSignal(SignalName.TappedTimeFrame, note.TimeFrame);
    }

    public void HandleNoteMovement(StageNote note, int currentTimeFrame, int endTimeFrame)
    {
        float front = Mathf.Abs(endTimeFrame - note.TimeFrame);
        float back = Mathf.Abs(endTimeFrame - currentTimeFrame);
        // Passes Speed times the fraction of the window still ahead of the note: with current 0,
        // end 1000 and a note at 500, that is 0.5 × 300 = 150; a zero-length window passes 0.
        note.Move(back > 0 ? (front / back) * Speed : 0, CenterLine);

        var dist = Mathf.Abs(note.Position.X - CenterLine);
        // Fades the note in over its first 50 pixels from the center line, fully opaque beyond
        // that.
        note.Modulate = new Color(1, 1, 1, Mathf.Min(dist / CenterMargin, 1));
    }

    public enum TapEnum
    {
        Miss,
        Good,
        Great,
        Perfect
    }

    [Signal]
    public delegate void TappedEventHandler(TapEnum tap);
    [Signal]
    public delegate void TappedTimeFrameEventHandler(int timeFrame);

    public class DummyGenerator : IGenerator
    {
        public StageGenerator Instance { get; set; }

        protected int _Instantiated = (int)Time.GetTicksMsec();
        public int GenSpeed = 1000;

        public int CurrentTimeFrame() => (int)Time.GetTicksMsec() - _Instantiated;

        public List<StageNote> FetchNotes(int from, int to)
        {
            // Counts multiples of GenSpeed in (from, to] by integer division: from 1200 to 3500
            // gives 3 - 1 = 2 notes, at 2000 and 3000, on alternating sides.
            var count = to / GenSpeed - from / GenSpeed;
            var items = new List<StageNote>();

            for (int i = 0; i < count; i++)
            {
                int timeFrame = (i + 1) * GenSpeed + GenSpeed * (from / GenSpeed);
                bool left = ((i + from / GenSpeed) % 2) == 0;
                var note = Instance.NewNote(timeFrame, left, left);
                items.Add(note);
            }

            return items;
        }
    }


    public interface IGenerator
    {

        public StageGenerator Instance { get; set; }

        public int CurrentTimeFrame();

        public List<StageNote> FetchNotes(int fromTimeFrame, int toTimeFrame);

        /// <summary>
        /// Default combo of 0, passed to each note's SmoothDelete when it is tapped.
        /// </summary>
        public int GetCombo()
        {
            return 0;
        }
    }

}

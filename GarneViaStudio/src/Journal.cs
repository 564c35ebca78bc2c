/*
 * Records saved edits so they can be undone and redone. Save checks every change before writing
 * any, then applies them in order; Move undoes the newest entry in Done or redoes the newest in
 * Future. When one write in a batch fails, the writes already made are reversed, newest first, so
 * an entry is applied either whole or not at all. Only the 20 newest entries are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class Journal
{
    public readonly List<Entry> Done = new List<Entry>(), Future = new List<Entry>();

    /// <summary>
    /// A new save starts a new line of history, so the undone entries in Future are dropped.
    /// </summary>
    public void Save(string title, params SourceEdit.Change[] changes)
    {
        foreach (SourceEdit.Change c in changes) c.Check(false);
        Apply(changes, false);
        Done.Add(new Entry(title, changes, false));
        if (Done.Count > 20) Done.RemoveAt(0);
        Future.Clear();
    }

    /// <summary>
    /// reverse true undoes in reverse order, after checking that every file still holds the saved
    /// result; false redoes in the original order. The entry moves only when every write worked.
    /// </summary>
    public void Move(bool reverse)
    {
        List<Entry> from = reverse ? Done : Future, to = reverse ? Future : Done;
        if (from.Count == 0) return;
        Entry entry = from[from.Count - 1];
        if (reverse) foreach (SourceEdit.Change c in entry.Changes) c.Check(true);
        Apply(reverse ? entry.Changes.Reverse().ToArray() : entry.Changes, reverse);
        from.RemoveAt(from.Count - 1);
        to.Add(entry);
    }

    /// <summary>
    /// If the third of four changes fails, the second and then the first are reversed before the
    /// exception is rethrown.
    /// </summary>
    static void Apply(SourceEdit.Change[] changes, bool undo)
    {
        int done = 0;
        try { for (; done < changes.Length; done++) changes[done].Apply(undo); }
        catch
        {
            while (done-- > 0) changes[done].Apply(!undo);
            throw;
        }
    }

    /// <summary>
    /// Archived entries were loaded by HistoryVault; their time is the load time.
    /// </summary>
    public sealed class Entry
    {
        public readonly string Title;
        public readonly SourceEdit.Change[] Changes;
        readonly DateTime time = DateTime.Now;
        readonly bool archived;

        public Entry(string title, IEnumerable<SourceEdit.Change> changes, bool archived)
        {
            Title = title; Changes = changes.ToArray(); this.archived = archived;
        }

        public string Paths => string.Join("\n", Changes.Select(c => c.FileName));

        public override string ToString() => time.ToString("HH:mm:ss") + "  " + Title + "  ·  파일 " + Changes.Length + "개" + (archived ? "  ·  보관본" : "");
    }
}

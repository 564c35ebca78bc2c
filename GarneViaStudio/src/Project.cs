/*
 * Indexes one project folder. The constructor only fixes the root; Scan walks the folder breadth
 * first, leaving out the same build and tool folders, .env.* files and hidden, system or
 * reparse-point entries as the file tree, and loads each file as a SourceEdit. Files SourceEdit
 * refuses are counted, and the walk stops after 2000 files. Find lists name and line matches,
 * Inspect lists conflict markers and trailing whitespace, and HighlightAsync shows a hit with its
 * neighbouring lines. The project memo is kept encrypted with DPAPI for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class Project
{
    /// <summary>
    /// Full path ending in one separator, so Substring(Root.Length) gives a relative name:
    /// "D:\work\app" and "D:\work\app\" both give "D:\work\app\".
    /// </summary>
    public readonly string Root;
    public List<SourceEdit> Docs = new List<SourceEdit>();
    public List<Hit> Hits = new List<Hit>();
    public string Branch;
    public bool Limited;
    public int Skipped;

    public Project(string root)
    {
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// A trailing newline does not start a line, so "a\nb\n" counts 2 and an empty file 0.
    /// </summary>
    public int TotalLines => Docs.Sum(d => d.Display.Split('\n').Length - (d.Display == "" || d.Display.EndsWith("\n") ? 1 : 0));

    public Project Scan(CancellationToken token)
    {
        // HEAD holds "ref: refs/heads/main" on a branch and a bare commit hash when detached.
        string head = Path.Combine(Root, ".git", "HEAD");
        Branch = "Git 없음";
        if (File.Exists(head))
        {
            string text = File.ReadAllText(head).Trim();
            Branch = text.StartsWith("ref: ") ? text.Substring(text.StartsWith("ref: refs/heads/") ? 16 : 5) : text.Substring(0, Math.Min(7, text.Length));
        }
        var skip = new HashSet<string>(new[] { "node_modules", "bin", "obj", ".git", ".env", ".venv", "__pycache__" }, StringComparer.OrdinalIgnoreCase);
        var folders = new Queue<DirectoryInfo>();
        folders.Enqueue(new DirectoryInfo(Root));
        // Breadth first and sorted by name, so files near the root are read before the cap cuts
        // off deeper ones.
        while (folders.Count > 0)
            foreach (FileSystemInfo item in folders.Dequeue().EnumerateFileSystemInfos().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                if (skip.Contains(item.Name) || item.Name.StartsWith(".env.")
                    || (item.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                if (item is DirectoryInfo) { folders.Enqueue((DirectoryInfo)item); continue; }
                // Refused files count toward the cap too, because each one was still opened.
                if (Docs.Count + Skipped >= 2000) { Limited = true; return this; }
                // SourceEdit throws for files over 512 KB, invalid UTF-8 or NUL characters.
                try { Docs.Add(new SourceEdit(item.FullName)); }
                catch (Exception) { Skipped++; }
            }
        return this;
    }

    public string Name(SourceEdit doc)
    {
        return doc.PathName.StartsWith(Root, StringComparison.OrdinalIgnoreCase) ? doc.PathName.Substring(Root.Length) : doc.PathName;
    }

    public bool Exists(string relative) => Docs.Any(d => string.Equals(Name(d), relative, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps only the named documents, in their scanned order; branch, cap and skip count are
    /// copied, and TotalLines follows the kept documents.
    /// </summary>
    public Project WithLayout(string[] relatives)
    {
        var keep = new HashSet<string>(relatives, StringComparer.OrdinalIgnoreCase);
        return new Project(Root) { Docs = Docs.Where(d => keep.Contains(Name(d))).ToList(), Branch = Branch, Limited = Limited, Skipped = Skipped };
    }

    public string Status()
    {
        return Branch + " · 파일 " + Docs.Count + "개 · " + TotalLines + "줄" + (Limited ? " (일부)" : "") + " · 읽기 제외 " + Skipped + "개";
    }

    /// <summary>
    /// Name matches come first as zero-length hits on line 1, then one hit per matching line.
    /// Searching "api" in src/api.js holding "a\ncallApi()" gives the name hit and line 2 with
    /// Start 2 and Length 9.
    /// </summary>
    public List<Hit> Find(string term, bool caseSensitive)
    {
        var hits = new List<Hit>();
        if (string.IsNullOrWhiteSpace(term)) return hits;
        StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (SourceEdit doc in Docs.Where(d => Name(d).IndexOf(term, comparison) >= 0).Take(300))
            hits.Add(new Hit { Doc = doc, Relative = Name(doc), Line = 1, Text = "파일 이름 일치" });
        return Lines(hits, line => line.IndexOf(term, comparison) >= 0);
    }

    /// <summary>1 ranks related files, 2 inspects, and any other mode is a plain text search.</summary>
    public List<Hit> Find(string term, int mode) => mode == 1 ? RepoMap.RankRelevant(this, term, 30) : mode == 2 ? Inspect() : Find(term, false);

    /// <summary>
    /// The ranked files whose best line carries code, at most the 6 that Proposal.Plan takes; a
    /// file that matches the seed only by its name is left out.
    /// </summary>
    public Hit[] RelatedGroup(string seed) => RepoMap.RankRelevant(this, seed, Docs.Count).Where(h => h.Length > 0).Take(6).ToArray();

    /// <summary>
    /// Conflict markers are listed before trailing spaces or tabs. Display has no '\r', so a CRLF
    /// line is not mistaken for trailing whitespace.
    /// </summary>
    public List<Hit> Inspect()
    {
        var hits = Lines(new List<Hit>(), line => line.StartsWith("<<<<<<< ", StringComparison.Ordinal) || line == "======="
            || line.StartsWith(">>>>>>> ", StringComparison.Ordinal));
        return Lines(hits, line => line.Length > 0 && " \t".IndexOf(line[line.Length - 1]) >= 0);
    }

    /// <summary>
    /// Adds every line that match accepts to hits, stopping at 300 in all. Start counts each
    /// earlier line plus its '\n', as Proposal.Offset does.
    /// </summary>
    List<Hit> Lines(List<Hit> hits, Func<string, bool> match)
    {
        foreach (SourceEdit doc in Docs)
        {
            int start = 0, number = 1;
            foreach (string line in doc.Display.Split('\n'))
            {
                if (hits.Count >= 300) return hits;
                if (match(line))
                    hits.Add(new Hit { Doc = doc, Relative = Name(doc), Line = number, Start = start, Length = line.Length, Text = line.Substring(0, Math.Min(120, line.Length)) });
                start += line.Length + 1; number++;
            }
        }
        return hits;
    }

    public static string Context(IEnumerable<Hit> hits) => string.Join("\n", hits.Select(h => h.Relative + ":" + h.Line + "\n" + h.Text));

    /// <summary>
    /// Hits is replaced before the first callback, so a caller can index it by list position.
    /// </summary>
    public void StartSearch(string term, Action<Hit> found)
    {
        Hits = Find(term, false);
        foreach (Hit hit in Hits) found(hit);
    }

    /// <summary>
    /// Numbers are padded to the widest one shown; for a hit on line 9 of a 12-line file, lines 6
    /// to 12 appear and line 9 reads "▶  9  text".
    /// </summary>
    public Task<string> HighlightAsync(Hit hit, CancellationToken token)
    {
        return Task.Run(() =>
        {
            string[] lines = hit.Doc.Display.Split('\n');
            int first = Math.Max(1, hit.Line - 3), last = Math.Min(lines.Length, hit.Line + 3), width = last.ToString().Length;
            token.ThrowIfCancellationRequested();
            return string.Join("\n", Enumerable.Range(first, Math.Max(0, last - first + 1))
                .Select(n => (n == hit.Line ? "▶ " : "  ") + n.ToString().PadLeft(width) + "  " + lines[n - 1]));
        }, token);
    }

    /// <summary>
    /// The hash of the upper-cased root names the memo file and is the DPAPI entropy, so a memo
    /// opens only for the same folder and Windows account.
    /// </summary>
    byte[] Key()
    {
        using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()));
    }

    string NotePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarneVia Code", "Notes", BitConverter.ToString(Key()).Replace("-", "") + ".dat");

    public string Note()
    {
        string path = NotePath();
        return File.Exists(path) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Key(), DataProtectionScope.CurrentUser)) : "";
    }

    public void SaveNote(string text)
    {
        string path = NotePath(), temp = path + "." + Guid.NewGuid().ToString("N");
        // An empty memo is deleted rather than stored.
        if (string.IsNullOrWhiteSpace(text)) { if (File.Exists(path)) File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // As in WorkPlan.Save, a failed write leaves the previous memo whole.
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Key(), DataProtectionScope.CurrentUser));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Line is 1-based; Start and Length are a range in Doc.Display, and Length 0 marks a file
    /// name match. Score is set only by RepoMap.RankRelevant.
    /// </summary>
    public sealed class Hit
    {
        public SourceEdit Doc;
        public string Relative;
        public int Line, Start, Length, Score;
        /// A hit spans one line, so its first and last line are both Line.
        public int FirstLine => Line;
        public int LastLine => Line;
        public string Text;
        public override string ToString() => Relative + ":" + Line + "   " + Text;
    }
}

/*
 * Tests of SourceEdit, Journal, HistoryVault and Project.Note, each run on files written into a
 * temporary Sandbox. A SourceEdit reads a file into Display, where the BOM is stripped and CRLF
 * becomes LF. Its Prepare, ReplaceLiteral and PrepareDocument build changes that put the file's
 * BOM and CRLF endings back when written. Journal.Save applies a set of changes as one entry, and
 * Move(true) and Move(false) undo and redo it. HistoryVault stores a journal in a per-project
 * archive under LocalApplicationData and loads it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class EditorTests
{
    /// <summary>
    /// Encoding.GetString keeps a leading BOM as the U+FEFF character, so the expected strings can
    /// check that the BOM was preserved.
    /// </summary>
    static string Bytes(string path) => Encoding.UTF8.GetString(File.ReadAllBytes(path));

    [Fact]
    public void OpenedFileShowsTextWithoutBomAndRefusesNulOrOversizedFiles()
    {
        using (var box = new Sandbox())
        {
            // Display drops the BOM and turns each CRLF into LF.
            var doc = new SourceEdit(box.Write("src/Text.cs", "\uFEFFclass A\r\n{\r\n}\r\n"));
            Assert.Equal("class A\n{\n}\n", doc.Display);
            // A NUL character, or a file one character over 512 * 1024, makes the constructor
            // throw IOException.
            Assert.Throws<IOException>(() => new SourceEdit(box.Write("nul.txt", "a\0b")));
            Assert.Throws<IOException>(() => new SourceEdit(box.Write("big.txt", new string('x', 512 * 1024 + 1))));
        }
    }

    [Fact]
    public void ManualEditSavesOnlyTheChangedMiddleAndCanBeUndoneAndRedone()
    {
        using (var box = new Sandbox())
        {
            // The original mixes CRLF and LF. After the save, "one\r\ntwo\n" is untouched and only
            // the changed tail is written, with CRLF endings.
            const string before = "\uFEFFone\r\ntwo\nthree\r\n", after = "\uFEFFone\r\ntwo\nTHREE\r\nfour\r\n";
            string path = box.Write("Calc.cs", before);
            var journal = new Journal();
            // PrepareDocument takes the whole edited text in Display's LF form.
            journal.Save("직접 편집", new SourceEdit(path).PrepareDocument("one\ntwo\nTHREE\nfour\n"));
            Assert.Equal(after, Bytes(path));
            // Move(true) undoes the entry and Move(false) redoes it; each step writes the file
            // back.
            journal.Move(true);
            Assert.Equal(before, Bytes(path));
            journal.Move(false);
            Assert.Equal(after, Bytes(path));
            Assert.Equal("직접 편집", journal.Done.Single().Title);
        }
    }

    [Fact]
    public void PrepareAndReplaceLiteralKeepBomAndCrlfAndRefuseStaleOrEmptyChanges()
    {
        using (var box = new Sandbox())
        {
            string path = box.Write("a.cs", "\uFEFFa\r\nb\r\nc\r\n");
            var doc = new SourceEdit(path);
            Func<SourceEdit.Change, string> written = change => { change.Apply(false); string text = Bytes(path); change.Apply(true); return text; };
            // Offset 2 in Display "a\nb\nc\n" is where "b" starts. The LF inside the replacement
            // is written as CRLF.
            Assert.Equal("\uFEFFa\r\nB1\r\nB2\r\nc\r\n", written(doc.Prepare(2, "b", "B1\nB2")));
            // The expected text may be given with CRLF; here "b" and "c" with the break between
            // them become one line "Z".
            Assert.Equal("\uFEFFa\r\nZ\r\n", written(doc.Prepare(2, "b\r\nc", "Z")));
            // ReplaceLiteral finds its text without an offset.
            Assert.Equal("\uFEFFa\r\nx\r\nc\r\n", written(doc.ReplaceLiteral("b", "x")));
            Assert.Equal("\uFEFFa\r\nb\r\nc\r\n", Bytes(path));
            // Refused cases: text that does not match at the offset, a replacement equal to the
            // text, a literal spanning a line break, a literal that is absent, and PrepareDocument
            // with the file's own text in CRLF form.
            Assert.Throws<IOException>(() => doc.Prepare(2, "c", "y"));
            Assert.Throws<IOException>(() => doc.Prepare(2, "b", "b"));
            Assert.Throws<IOException>(() => doc.ReplaceLiteral("a\nb", "x"));
            Assert.Throws<IOException>(() => doc.ReplaceLiteral("b", "b"));
            Assert.Throws<IOException>(() => doc.ReplaceLiteral("zz", "y"));
            Assert.Throws<IOException>(() => doc.PrepareDocument("a\r\nb\r\nc\r\n"));
        }
    }

    [Fact]
    public void ArchivedHistoryLoadsAfterRestartAndCanBeUndone()
    {
        using (var box = new Sandbox())
        using (var other = new Sandbox())
        {
            string path = box.Write("src/Calc.cs", "int total = 0;\r\nreturn total;\r\n");
            var journal = new Journal();
            journal.Save("직접 편집", new SourceEdit(path).PrepareDocument("int total = 1;\nreturn total;\n"));
            try
            {
                // Save reports 1 for a journal holding one entry.
                Assert.Equal(1, HistoryVault.Save(box.Root, journal));
                var restarted = new Journal();
                // A trailing separator on the root still finds the same archive.
                restarted.Done.AddRange(HistoryVault.Load(box.Root + Path.DirectorySeparatorChar));
                // The loaded change names the file by its full path.
                Assert.Equal(new[] { path }, restarted.Done.Single().Changes.Select(c => c.FileName));
                Assert.EndsWith("보관본", restarted.Done.Single().ToString());
                // Undoing the restored entry brings back the original CRLF bytes.
                restarted.Move(true);
                Assert.Equal("int total = 0;\r\nreturn total;\r\n", Bytes(path));

                var outside = new Journal();
                outside.Save("직접 편집", new SourceEdit(other.Write("x.txt", "a\n")).PrepareDocument("b\n"));
                // A journal that touches a file outside the root cannot be archived.
                Assert.Throws<IOException>(() => HistoryVault.Save(box.Root, outside));

                // An archive naming a file above the project root is refused as a whole.
                byte[] scope;
                // The archive key is the SHA-256 of the upper-cased project root. It serves as the
                // DPAPI entropy and, hex-encoded with dashes, as the archive's file name.
                using (var sha = SHA256.Create()) scope = sha.ComputeHash(Encoding.UTF8.GetBytes(new Project(box.Root).Root.ToUpperInvariant()));
                var payload = new MemoryStream();
                var writer = new BinaryWriter(payload, Encoding.UTF8);
                // Writes one entry with its title, one change naming "../x.txt", and one-byte
                // before and after contents, each preceded by an int.
                writer.Write(1); writer.Write("직접 편집"); writer.Write(1); writer.Write("../x.txt");
                writer.Write(1); writer.Write((byte)'a'); writer.Write(1); writer.Write((byte)'b');
                // This overwrites the project's real archive, so Load reads the crafted payload.
                File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneVia Code", "History", BitConverter.ToString(scope) + ".dat"),
                    ProtectedData.Protect(payload.ToArray(), scope, DataProtectionScope.CurrentUser));
                Assert.Throws<IOException>(() => HistoryVault.Load(box.Root));
            }
            finally { HistoryVault.Delete(box.Root); }
            // After Delete there is no archive, and Load throws.
            Assert.Throws<IOException>(() => HistoryVault.Load(box.Root));
        }
    }

    [Fact]
    public void ProjectMemoReopensForTheSameFolderOnlyAndBlankDeletesIt()
    {
        using (var box = new Sandbox())
        using (var other = new Sandbox())
        {
            // A folder that has no saved memo gives an empty string.
            var project = new Project(box.Root);
            Assert.Equal("", project.Note());
            project.SaveNote("규칙: CRLF 유지\n");
            // A trailing separator names the same folder, while another folder has its own, empty
            // memo.
            Assert.Equal("규칙: CRLF 유지\n", new Project(box.Root + Path.DirectorySeparatorChar).Note());
            Assert.Equal("", new Project(other.Root).Note());
            // A memo that is only whitespace is deleted rather than saved.
            project.SaveNote(" \n ");
            Assert.Equal("", project.Note());
        }
    }
}

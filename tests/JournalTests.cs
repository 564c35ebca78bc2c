/*
 * Tests of Journal.Save and Move on real files. Save writes every change of an entry or none of
 * them. An entry moves between Done and Future as it is undone and redone. Both saving and undoing
 * are refused when a file no longer holds the content the change expects.
 */
using System.IO;
using System.Linq;
using Xunit;

public class JournalTests
{
    [Fact]
    public void SaveUndoAndRedoWriteTheFiles()
    {
        using (var box = new Sandbox())
        {
            string a = box.Write("a.txt", "one\r\ntwo\r\n"), b = box.Write("b.txt", "alpha\n");
            var journal = new Journal();
            // Changes to two files are saved as a single entry titled by the first argument.
            journal.Save("일괄 변경", new SourceEdit(a).ReplaceLiteral("two", "2"), new SourceEdit(b).ReplaceLiteral("alpha", "beta"));
            Assert.Equal("one\r\n2\r\n", File.ReadAllText(a));
            Assert.Equal("beta\n", File.ReadAllText(b));
            journal.Move(true);
            // One undo restores both files and leaves Done empty.
            Assert.Equal(new[] { "one\r\ntwo\r\n", "alpha\n" }, new[] { File.ReadAllText(a), File.ReadAllText(b) });
            Assert.Empty(journal.Done);
            journal.Move(false);
            Assert.Equal("one\r\n2\r\n", File.ReadAllText(a));
            Assert.Single(journal.Done);
            // Redo moves the entry back to Done and leaves Future empty.
            Assert.Empty(journal.Future);
        }
    }

    [Fact]
    public void SaveIsRefusedWholeWhenAFileChangedOnDisk()
    {
        using (var box = new Sandbox())
        {
            string a = box.Write("a.txt", "one\n"), b = box.Write("b.txt", "two\n");
            var journal = new Journal();
            var first = new SourceEdit(a).ReplaceLiteral("one", "1");
            var second = new SourceEdit(b).ReplaceLiteral("two", "2");
            // b changes on disk after its change was prepared, so the change no longer matches the
            // file.
            File.WriteAllText(b, "changed\n");
            Assert.Throws<IOException>(() => journal.Save("일괄 변경", first, second));
            // a keeps its old text as well, which shows the whole save was refused before any
            // write.
            Assert.Equal("one\n", File.ReadAllText(a));
            Assert.Empty(journal.Done);
        }
    }

    [Fact]
    public void UndoIsRefusedWhenTheSavedFileChangedAgain()
    {
        using (var box = new Sandbox())
        {
            string a = box.Write("a.txt", "one\n");
            var journal = new Journal();
            journal.Save("선택 영역 수정", new SourceEdit(a).ReplaceLiteral("one", "1"));
            // Another writer changes the file after the save, so undoing would overwrite that
            // edit.
            File.WriteAllText(a, "edited elsewhere\n");
            Assert.Throws<IOException>(() => journal.Move(true));
            Assert.Equal("edited elsewhere\n", File.ReadAllText(a));
            // The refused undo keeps the entry in Done, and its Paths still lists the file.
            Assert.Single(journal.Done);
            Assert.Contains("a.txt", journal.Done.Single().Paths);
        }
    }
}

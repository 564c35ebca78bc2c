/*
 * Loads a UTF-8 file of at most 512 KB, keeps its exact text, and exposes a view with any leading
 * U+FEFF removed and every line ending turned into \n. Three builders turn a selected span, a
 * one-line literal or a whole edited draft into a Change that holds the exact file bytes before
 * and after the edit. They map view positions back to raw offsets and write inserted newlines with
 * the file's own separator. Suggest asks a local model for a replacement as JSON. A Change
 * confirms the file still holds the expected bytes, then writes through a temporary file and
 * File.Replace, and undo reverses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SourceEdit {
    /// <summary>
    /// Invalid UTF-8 makes GetString throw in the constructor. With no preamble, a leading BOM is
    /// kept as a U+FEFF char in original, so it survives GetBytes.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    internal const int Limit = 512 * 1024;
    readonly string original;
    /// <summary>
    /// Either 0 or 1; Display and all view positions start after this many raw chars.
    /// </summary>
    readonly int bom;
    public readonly string PathName;
    public readonly string Display;

    public SourceEdit(string file) {
        PathName = Path.GetFullPath(file);
        if (new FileInfo(PathName).Length > Limit)
            throw new IOException("512KB 이하 파일을 선택하세요.");
        original = Utf8.GetString(File.ReadAllBytes(PathName));
        if (original.Contains("\0"))
            throw new IOException("UTF-8 텍스트 파일만 지원합니다.");
        bom = original.Length > 0 && original[0] == '\uFEFF' ? 1 : 0;
        Display = Normalize(original.Substring(bom));
    }

    static string Normalize(string s) { return s.Replace("\r\n", "\n").Replace('\r', '\n'); }
    /// <summary>
    /// Maps a Display position to a raw index, stepping over both chars of a CRLF that Normalize
    /// collapsed into one. For "a\r\nb" and pos 2: 'a' gives raw 1, then the CRLF gives raw 3,
    /// which is the index of 'b'. pos equal to Display.Length maps to the end.
    /// </summary>
    int Offset(int pos) {
        if (pos < 0 || pos > Display.Length)
            throw new IOException("선택 범위가 올바르지 않습니다.");
        int raw = bom;
        for (int i = 0; i < pos; i++) {
            if (original[raw] == '\r' && raw + 1 < original.Length && original[raw + 1] == '\n') raw++;
            raw++;
        }
        return raw;
    }

    /// <summary>
    /// Re-checks that selected still sits at start in Display, so a stale selection is refused.
    /// </summary>
    public Change Prepare(int start, string selected, string proposal) {
        selected = Normalize(selected);
        if (selected.Length == 0 || start < 0 || start + selected.Length > Display.Length
            || Display.Substring(start, selected.Length) != selected)
            throw new IOException("선택 위치가 달라졌습니다. 파일을 다시 열어 주세요.");
        int left = Offset(start), right = Offset(start + selected.Length);
        // CRLF is tested first, because a CRLF file also contains "\n". A file with no line break
        // falls back to the platform newline.
        string separator = original.Contains("\r\n")
            ? "\r\n" : original.Contains("\n") ? "\n" : original.Contains("\r") ? "\r" : Environment.NewLine;
        string replacement = Normalize(proposal).Replace("\n", separator);
        if (replacement.Contains("\0")) throw new IOException("잘못된 텍스트입니다.");
        string changed = original.Substring(0, left) + replacement + original.Substring(right);
        if (changed == original) throw new IOException("변경 내용이 없습니다.");
        if (Utf8.GetByteCount(changed) > Limit)
            throw new IOException("결과가 512KB를 초과합니다.");
        return new Change(PathName, Utf8.GetBytes(original), Utf8.GetBytes(changed));
    }

    /// <summary>
    /// Searches only the text after the BOM. Since find has no line break, a match never spans a
    /// CRLF, and existing endings stay untouched.
    /// </summary>
    public Change ReplaceLiteral(string find, string replacement) {
        if (string.IsNullOrEmpty(find) || find.IndexOfAny(new char[] { '\r', '\n' }) >= 0
            || replacement.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0 || find == replacement)
            throw new IOException("서로 다른 한 줄 문자열을 입력하세요.");
        string text = original.Substring(bom);
        if (!text.Contains(find)) throw new IOException("일치하는 원문이 없습니다.");
        int count = 0;
        for (int at = 0; (at = text.IndexOf(find, at, StringComparison.Ordinal)) >= 0; at += find.Length)
            count++;
        // Counts non-overlapping matches left to right, as Replace does, and multiplies by the
        // byte delta in long to avoid overflow. For example, 10 matches with a replacement 3 bytes
        // longer add 30 bytes.
        if (Utf8.GetByteCount(original) + (long)count * (Utf8.GetByteCount(replacement) - Utf8.GetByteCount(find)) > Limit)
            throw new IOException("결과가 512KB를 초과합니다.");
        return new Change(PathName, Utf8.GetBytes(original),
            Utf8.GetBytes(original.Substring(0, bom) + text.Replace(find, replacement)));
    }

    public Change PrepareDocument(string draft) {
        draft = Normalize(draft);
        if (draft == Display || draft.Contains("\0")) throw new IOException("변경이 없거나 잘못된 텍스트입니다.");
        // Trims the common prefix and suffix, so only the differing middle is spliced in and
        // untouched lines keep their raw endings. For "abc" to "aXc": left 1, right 2, after 2,
        // giving middle "X".
        int left = 0, right = Display.Length, after = draft.Length;
        while (left < right && left < after && Display[left] == draft[left]) left++;
        // The guards stop the suffix overlapping the prefix. For "aa" to "aaa": left 2, right
        // stays 2, after 3, and "a" is inserted.
        while (right > left && after > left && Display[right - 1] == draft[after - 1]) { right--; after--; }
        string separator = original.Contains("\r\n")
            ? "\r\n" : original.Contains("\n") ? "\n" : original.Contains("\r") ? "\r" : Environment.NewLine;
        string changed = original.Substring(0, Offset(left))
            + draft.Substring(left, after - left).Replace("\n", separator) + original.Substring(Offset(right));
        if (Utf8.GetByteCount(changed) > Limit) throw new IOException("결과가 512KB를 초과합니다.");
        return new Change(PathName, Utf8.GetBytes(original), Utf8.GetBytes(changed));
    }
    public bool IsCurrent() { return File.Exists(PathName) && new FileInfo(PathName).Length <= Limit
        && File.ReadAllBytes(PathName).SequenceEqual(Utf8.GetBytes(original)); }

    /// <summary>
    /// Collects streamed chunks into one string, then requires a JSON object with exactly one key,
    /// replacement, whose value is a non-blank string.
    /// </summary>
    public static async Task<string> Suggest(string model, string goal, string selection,
            CancellationToken token) {
        var response = new StringBuilder();
        string prompt = "Task: " + goal + "\nSelected code: " + selection
            + "\nOutput only a JSON object with one key named replacement.";
        bool truncated = await LocalAI.Chat(model, new List<LocalAI.Message>(), prompt,
            chunk => response.Append(chunk), token, true);
        token.ThrowIfCancellationRequested();
        if (truncated) throw new IOException("제안이 잘렸습니다. 선택 범위를 줄여 주세요.");
        var body = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.ToString());
        if (body == null || body.Count != 1 || !body.ContainsKey("replacement")
            || !(body["replacement"] is string)) throw new IOException("수정안을 읽지 못했습니다. 다시 요청해 주세요.");
        string replacement = (string)body["replacement"];
        if (string.IsNullOrWhiteSpace(replacement) || replacement.Contains("\0"))
            throw new IOException("빈 수정안은 적용하지 않습니다.");
        return replacement;
    }

    /// <summary>
    /// before and after are whole-file bytes. Apply(false) expects before and writes after;
    /// Apply(true) does the reverse. WriteBytes emits each array as an int length followed by its
    /// bytes, before first.
    /// </summary>
    public sealed class Change {
        public readonly string FileName;
        readonly byte[] before, after;
        public Change(string file, byte[] a, byte[] b) { FileName = file; before = a; after = b; }
        public void WriteBytes(BinaryWriter writer) {
            writer.Write(before.Length); writer.Write(before);
            writer.Write(after.Length); writer.Write(after);
        }
        public long Size { get { return before.Length + after.Length; } }
        public void Check(bool undo) {
            // 심볼릭 링크·부모 링크와 읽기 전용은 명시적으로 거부한다.
            var folder = new DirectoryInfo(Path.GetDirectoryName(FileName));
            // Walks every ancestor up to the root, refusing any reparse point.
            while (folder != null) {
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("링크 폴더는 수정할 수 없습니다. " + folder.FullName);
                folder = folder.Parent;
            }
            var attributes = File.GetAttributes(FileName);
            if ((attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("읽기 전용 파일 또는 링크입니다. " + FileName);
            byte[] expected = undo ? after : before;
            if (new FileInfo(FileName).Length != expected.Length
                || !File.ReadAllBytes(FileName).SequenceEqual(expected))
                throw new IOException("외부 변경이 있어 중단했습니다. " + FileName);
        }
        /// <summary>
        /// Compares again while holding a handle that shares only Read and Delete, so no writer can
        /// open the file between the comparison and the replace.
        /// </summary>
        public void Apply(bool undo) {
            Check(undo);
            var attributes = File.GetAttributes(FileName);
            if ((attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("읽기 전용 파일과 링크는 변경하지 않습니다.");
            // The temporary file sits in the target's own directory, keeping File.Replace on one
            // volume.
            string temporary = Path.Combine(Path.GetDirectoryName(FileName), ".garnevia-"
                + Guid.NewGuid().ToString("N") + ".tmp");
            using (var current = new FileStream(FileName, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete)) {
                byte[] expected = undo ? after : before;
                if (current.Length != expected.Length || !File.ReadAllBytes(FileName).SequenceEqual(expected))
                    throw new IOException("파일이 다른 곳에서 변경되어 중단했습니다. 최신 파일을 다시 열어 주세요.");
                try {
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        byte[] value = undo ? before : after;
                        stream.Write(value, 0, value.Length);
                        // Flushes the bytes to disk before the swap.
                        stream.Flush(true);
                    }
                    // No backup copy is kept. The finally removes the temporary file if writing or
                    // replacing failed.
                    File.Replace(temporary, FileName, null);
                } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
    }
}

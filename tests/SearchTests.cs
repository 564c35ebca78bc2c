/*
 * Builds small projects in a Sandbox, scans them into a Project and checks the search features:
 * ordered hits, previews and copied context, related-file ranking, a multi-file replace saved as
 * one undoable Journal entry, RepoMap ranking and tokens, LineDiff rows, spoken reply text and
 * release picking. Expected strings are spelled out in full, so each assertion also fixes an exact
 * output format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>Project search, bulk replace, answer reading and the update check.</summary>
public class SearchTests
{
    const string Order = "// order service\nfunction calcTotal(items) {\n  let total = 0;\n  for (const item of items) total += item.price;\n  return total;\n}\nmodule.exports = { calcTotal };\n";

    [Fact]
    public async Task SearchListsPreviewsCopiesAndSuggestsRelatedFiles()
    {
        using (var box = new Sandbox())
        {
            box.Write("src/orderService.js", Order);
            box.Write("src/cart.js", "const { calcTotal } = require('./orderService');\nfunction cartTotal(cart) {\n  return calcTotal(cart.items);\n}\n");
            box.Write("notes.txt", "Shopping list: milk, eggs.\n");
            box.Write("src/Billing.cs", "class Billing { }\n");
            Project index = new Project(box.Root).Scan(CancellationToken.None);
            // The dialog lists each hit as it arrives and later looks it up in Hits by row.
            var rows = new List<Project.Hit>();
            // The lower-case query still finds calcTotal, so matching ignores case; hits come
            // ordered by path, then line, and notes.txt and Billing.cs give none.
            index.StartSearch("calctotal", rows.Add);
            Assert.Equal(index.Hits, rows);
            Assert.Equal(new[] { "src/cart.js:1", "src/cart.js:3", "src/orderService.js:2", "src/orderService.js:7" }, rows.Select(h => h.Relative + ":" + h.Line));
            string preview = await index.HighlightAsync(rows[2], CancellationToken.None);
            // The hit line is marked with ▶ in place of two spaces and lines carry their 1-based
            // numbers; splitting gives five pieces, fewer than the file's seven lines.
            Assert.Equal(new[] { "  1  // order service", "▶ 2  function calcTotal(items) {", "  3    let total = 0;" }, preview.Split('\n').Take(3));
            Assert.Equal(5, preview.Split('\n').Length);
            // Each hit becomes its path:line header followed by its untrimmed source line, joined
            // with newlines and no trailing newline.
            Assert.Equal("src/cart.js:3\n  return calcTotal(cart.items);\nsrc/orderService.js:2\nfunction calcTotal(items) {", Project.Context(new[] { rows[1], rows[2] }));
            // "관련 코드 추천" ranks files for the selected row and hands them to the AI edit plan;
            // src/Billing.cs shares only the row's path and is left out.
            Project.Hit[] related = index.RelatedGroup(rows[2].ToString());
            Assert.Equal(new[] { "src/orderService.js", "src/cart.js" }, related.Select(h => h.Relative));
            Assert.Equal(new[] { "src/orderService.js  ·  2행", "src/cart.js  ·  1행" }, Proposal.Plan(related).Select(p => p.ToString()));
        }
    }

    [Fact]
    public void BulkReplaceSavesCheckedFilesAsOneEntryAndUndoesThemTogether()
    {
        using (var box = new Sandbox())
        {
            // a.js holds the term twice, b.js once with CRLF endings, and c.js only in lower case,
            // so the ordinal Contains below skips c.js.
            string a = box.Write("a.js", "calcTotal(1);\ncalcTotal(2);\n");
            string b = box.Write("b.js", "const calcTotal = 0;\r\nx();\r\n");
            string c = box.Write("c.js", "calctotal();\n");
            Project index = new Project(box.Root).Scan(CancellationToken.None);
            // As Bulk does: case-sensitive candidates from the cached text, one change per file.
            SourceEdit[] docs = index.Docs.Where(d => d.Display.Contains("calcTotal")).ToArray();
            Assert.Equal(new[] { "a.js", "b.js" }, docs.Select(index.Name));
            var journal = new Journal();
            // Both edits go into one Save call, which is why Done gets a single entry.
            journal.Save("일괄 변경", docs.Select(d => d.ReplaceLiteral("calcTotal", "sum")).ToArray());
            Assert.Single(journal.Done);
            Assert.Equal("sum(1);\nsum(2);\n", File.ReadAllText(a));
            Assert.Equal("const sum = 0;\r\nx();\r\n", File.ReadAllText(b));
            Assert.Equal(a + "\n" + b, journal.Done[0].Paths);
            journal.Move(true);
            Assert.Equal("calcTotal(1);\ncalcTotal(2);\n", File.ReadAllText(a));
            Assert.Equal("const calcTotal = 0;\r\nx();\r\n", File.ReadAllText(b));
            Assert.Empty(journal.Done);
            Assert.Single(journal.Future);
            // A term found nowhere leaves no candidate, and a single file refuses it too.
            Assert.Empty(index.Docs.Where(d => d.Display.Contains("nowhere")));
            Assert.Throws<IOException>(() => docs[0].ReplaceLiteral("nowhere", "x"));
            // A replacement that holds a line break is also refused with an IOException.
            Assert.Throws<IOException>(() => docs[0].ReplaceLiteral("calcTotal", "a\nb"));
            Assert.Equal("calctotal();\n", File.ReadAllText(c));
        }
    }

    [Fact]
    public void RankingFavoursNamesAndDeclarationsAndTokensSplitIdentifiers()
    {
        using (var box = new Sandbox())
        {
            box.Write("src/invoice.js", "function run() {}\n");
            box.Write("src/mention.js", "// invoice\n");
            box.Write("src/declares.js", "function invoiceTotal() {}\n");
            box.Write("src/plain.js", "nothing here\n");
            Project project = new Project(box.Root).Scan(CancellationToken.None);
            // A declaration naming the term outweighs a file name, which outweighs a body match.
            var ranked = RepoMap.RankRelevant(project, "invoice", 30);
            Assert.Equal(new[] { "src/declares.js", "src/invoice.js", "src/mention.js" }, ranked.Select(h => h.Relative));
            // A hit found through the file name carries a fixed label as its Text instead of a
            // source line.
            Assert.Equal("관련 파일", ranked[1].Text);
            Assert.Equal("// invoice", ranked[2].Text);
            Assert.Single(RepoMap.RankRelevant(project, "invoice", 1));
            // No file contains x in its name or text, so the result is empty.
            Assert.Empty(RepoMap.RankRelevant(project, "x", 30));
            // A statement that returns or awaits a call declares nothing.
            var symbols = RepoMap.ExtractSymbols(new SourceEdit(box.Write("src/Billing.cs", "class Billing {\n    public int Charge(int amount) {\n        return Compute(amount);\n    }\n    async Task Send() {\n        await Deliver(1);\n    }\n}\n")));
            // Compute and Deliver are called, not declared, so only the class and its two methods
            // are listed.
            Assert.Equal(new[] { "Billing", "Charge", "Send" }, symbols.Select(s => s.Name));
        }
        // The identifier is lower-cased and kept whole, along with the part before the underscore,
        // the camel-case words (HTTP staying one word) and v2; OrderBy is used because token order
        // is not relied on.
        Assert.Equal(new[] { "http", "parse", "parsehttpresponse", "parsehttpresponse_v2", "response", "v2" }, RepoMap.Tokenize("parseHTTPResponse_v2").OrderBy(t => t, StringComparer.Ordinal));
        // Comma, space and ! separate identifiers; user appears once although both identifiers
        // contain it, so duplicates are dropped.
        Assert.Equal(new[] { "get", "getusername", "id", "name", "user", "user_id" }, RepoMap.Tokenize("user_id, getUserName!").OrderBy(t => t, StringComparer.Ordinal));
        Assert.Empty(RepoMap.Tokenize("  "));
    }

    [Fact]
    public void LineDiffYieldsOnlyChangedLinesWithTheirNumbers()
    {
        // A changed line shows as a removal followed by an addition, both numbered 2.
        Assert.Equal(new[] { "- 2   y", "+ 2   q" }, LineDiff.Rows("x\ny\nz", "x\nq\nz"));
        Assert.Equal(new[] { "+ 2   c" }, LineDiff.Rows("a\nb", "a\nc\nb"));
        Assert.Equal(new[] { "- 1   a", "- 2   b" }, LineDiff.Rows("a\nb\nend", "end"));
        Assert.Empty(LineDiff.Rows("same\n", "same\n"));
    }

    [Fact]
    public async Task AnswerReadingSpeaksTheReplyWithoutCodeLinksOrMarks()
    {
        // As "답변 읽기" does: the streamed reply of the stand-in, then the text for the voice.
        var reply = new StringBuilder();
        await LocalAI.Chat("GarneVia-Qwen3-4B:latest", new List<LocalAI.Message>(), "**calcTotal** 설명 https://a.example/x", s => reply.Append(s), CancellationToken.None);
        // The bold marks disappear, and the URL is replaced by a single word instead of being read
        // out.
        Assert.StartsWith("질문 \" calcTotal 설명 링크 을 받았습니다.", Workspace.SpokenText(reply.ToString()));
        Assert.Equal("제목 결과 코드 블록은 화면에서 확인하세요. 끝 code 코드 블록은 화면에서 확인하세요.",
            Workspace.SpokenText("## 제목\n결과\n```js\nlet a = 1;\n```\n끝 `code`\n```python\nopen"));
        Assert.Equal(4000, Workspace.SpokenText(new string('가', 5000)).Length);
    }

    [Fact]
    public void LatestVersionPicksTheHighestReleaseAndRefusesAFeedWithoutOne()
    {
        // A leading v is accepted, a numeric version and an entry without one are skipped, and
        // 1.10.0 beats 1.8.0 because parts compare as numbers.
        Assert.Equal(new Version(1, 10, 0), Workspace.LatestVersion("[{\"version\":\"v1.8.0\"},{\"version\":\"1.10.0\"},{\"version\":7},{\"name\":\"x\"}]"));
        Assert.Throws<IOException>(() => Workspace.LatestVersion("[{\"name\":\"1.9.0\"},{\"version\":\"next\"}]"));
        Assert.Throws<IOException>(() => Workspace.LatestVersion("[]"));
    }
}

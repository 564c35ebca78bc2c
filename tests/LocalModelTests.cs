/*
 * Tests of the jobs that query a model: listing models, streamed chat with a byte budget and
 * history trimming, rewriting a selection, and per-file proposals built from search hits. Each
 * reply arrives in pieces through a callback. Chat returns true when the reply was cut off by the
 * length limit. Every rewrite ends up as a change saved through Journal, as in the editor tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>The jobs that ask the local model, run against the Ollama stand-in on 127.0.0.1:11434.</summary>
public class LocalModelTests
{
    const string Model = "GarneVia-Qwen3-4B:latest";

    [Fact]
    public async Task ListModelsPutsTheGarneViaModelFirstAndDropsRemoteEntries()
    {
        // Exactly two names are expected, with this model ahead of the other local one.
        Assert.Equal(new[] { Model, "llama3:8b" }, await LocalAI.ListModels());
    }

    [Fact]
    public async Task ChatStreamsTheReplyWithOnlyTheNewestHistoryThatFits()
    {
        // The newest pair fits; the 6,209-byte pair before it does not, so trimming stops there and
        // the small oldest pair is dropped too.
        var history = new List<LocalAI.Message>
        {
            new LocalAI.Message("user", "old"), new LocalAI.Message("assistant", "old reply"),
            new LocalAI.Message("user", new string('x', 6200)), new LocalAI.Message("assistant", "big reply"),
            new LocalAI.Message("user", "new"), new LocalAI.Message("assistant", "new reply"),
        };
        var pieces = new List<string>();
        // pieces.Add receives each streamed fragment. A false result means the reply ended on its
        // own.
        bool cut = await LocalAI.Chat(Model, history, "What does cartTotal do?\n" + new string('y', 600), pieces.Add, CancellationToken.None);
        Assert.False(cut);
        Assert.True(pieces.Count > 1);
        Assert.Equal("질문 \"What does cartTotal do?\" 을 받았습니다. 이전 대화 2개, 첨부 코드 0줄.", string.Concat(pieces));

        // A question of exactly 6,800 bytes is still sent; its long reply stops at num_predict 768.
        var reply = new StringBuilder();
        // The 6,800 'a' characters are 6,800 UTF-8 bytes, exactly the budget. A true result means
        // the reply was cut.
        Assert.True(await LocalAI.Chat(Model, history, new string('a', 6800), piece => reply.Append(piece), CancellationToken.None));
        Assert.Equal(768, reply.Length);
    }

    [Fact]
    public async Task ChatRefusesAnUnknownModelAndAQuestionOverTheByteBudget()
    {
        var written = new List<string>();
        // The exception type for an unknown model is not fixed, only that its message carries 404.
        var missing = await Assert.ThrowsAnyAsync<Exception>(() => LocalAI.Chat("missing:1b", new List<LocalAI.Message>(), "hello", written.Add, CancellationToken.None));
        Assert.Contains("404", missing.Message);
        // 2,267 Korean syllables are 6,801 UTF-8 bytes.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LocalAI.Chat(Model, new List<LocalAI.Message>(), new string('가', 2267), written.Add, CancellationToken.None));
        Assert.Contains("6,800바이트", error.Message);
        // Neither refused call streamed any piece.
        Assert.Empty(written);
    }

    [Fact]
    public async Task SuggestedRewriteOfASelectionIsSavedThroughTheJournal()
    {
        using (var box = new Sandbox())
        {
            string file = box.Write("src/cart.js", "export function cartTotal(items) {\r\n  let total = 0;\r\n  return total;\r\n}\r\n");
            var doc = new SourceEdit(file);
            // Offsets are taken in Display's LF text. The selection runs from the "  let" line up
            // to just before "}".
            int start = doc.Display.IndexOf("  let");
            string selected = doc.Display.Substring(start, doc.Display.IndexOf("}") - start);
            // Suggest returns the rewritten selection with LF endings.
            string replacement = await SourceEdit.Suggest(Model, "rename total -> sum", selected, CancellationToken.None);
            Assert.Equal("  let sum = 0;\n  return sum;\n", replacement);
            var journal = new Journal();
            // Prepare puts the CRLF endings back when the rewrite is saved.
            journal.Save("선택 영역 수정", doc.Prepare(start, selected, replacement));
            Assert.Equal("export function cartTotal(items) {\r\n  let sum = 0;\r\n  return sum;\r\n}\r\n", File.ReadAllText(file));

            // A replacement cut by the length limit is refused rather than half applied.
            await Assert.ThrowsAsync<IOException>(() => SourceEdit.Suggest(Model, "rename a -> b", new string('a', 800), CancellationToken.None));
        }
    }

    [Fact]
    public async Task ProposalsFromSearchHitsAreGeneratedPerFileAndSavedAsOneEntry()
    {
        using (var box = new Sandbox())
        {
            string cart = box.Write("src/cart.js", "export function cartTotal(items) {\n  let total = 0;\n  for (const item of items) {\n    total += item.price;\n  }\n  return total;\n}\n");
            string report = box.Write("src/report.js", "import { cartTotal } from './cart';\n\nexport function report(items) {\n  const total = cartTotal(items);\n  return 'Total: ' + total;\n}\n");
            var project = new Project(box.Root).Scan(CancellationToken.None);
            var hits = project.Find("total", false).Where(h => h.Line > 1).ToArray();
            Proposal[] plan = Proposal.Plan(hits);
            Assert.Equal(new[] { "src/cart.js  ·  2–6행", "src/report.js  ·  4–5행" }, plan.Select(p => p.ToString()).ToArray());
            foreach (Proposal item in plan)
                await item.Generate(Model, Proposal.Instruction(item, plan, "Rename total -> sum", false), CancellationToken.None);
            // Draft holds the regenerated line range without a final newline.
            Assert.Equal("  const sum = cartTotal(items);\n  return 'Total: ' + sum;", plan[1].Draft);
            var journal = new Journal();
            journal.Save("AI 수정", plan.Select(p => p.Prepare()).ToArray());
            Assert.Equal("export function cartTotal(items) {\n  let sum = 0;\n  for (const item of items) {\n    sum += item.price;\n  }\n  return sum;\n}\n", File.ReadAllText(cart));
            Assert.Equal("import { cartTotal } from './cart';\n\nexport function report(items) {\n  const sum = cartTotal(items);\n  return 'Total: ' + sum;\n}\n", File.ReadAllText(report));
            Assert.Equal(2, journal.Done.Single().Changes.Length);
        }
    }
}

/*
 * Tests of Project.Scan, which collects readable files while leaving out tool folders, and of
 * Project.Find, which matches file names and lines.
 */
using System.Linq;
using System.Threading;
using Xunit;

public class ProjectTests
{
    [Fact]
    public void ScanSkipsToolFoldersAndCountsUnreadableFiles()
    {
        using (var box = new Sandbox())
        {
            box.Write("src/app.js", "import { helper } from './util';\nexport function main() {\n  return helper();\n}\n");
            // node_modules, bin, .git and .env.local are all left out of Docs.
            box.Write("node_modules/lib/index.js", "helper");
            box.Write("bin/out.txt", "helper");
            box.Write(".env.local", "KEY=helper");
            box.Write(".git/HEAD", "ref: refs/heads/feature/x\n");
            // This is the one file that Skipped counts.
            box.WriteBytes("latin1.txt", new byte[] { 0x68, 0xE9, 0x6C, 0x70 });
            Project project = new Project(box.Root).Scan(CancellationToken.None);
            Assert.Equal(new[] { "src/app.js" }, project.Docs.Select(project.Name).ToArray());
            Assert.Equal(1, project.Skipped);
            // Branch is taken from the ref in .git/HEAD.
            Assert.Equal("feature/x", project.Branch);
            // TotalLines counts only the four lines of app.js.
            Assert.Equal(4, project.TotalLines);
        }
    }

    [Fact]
    public void FindListsNameMatchesBeforeLineMatches()
    {
        using (var box = new Sandbox())
        {
            box.Write("src/helper.js", "const a = 1;\nexport const Helper = 2;\n");
            box.Write("src/main.js", "helper();\n");
            Project project = new Project(box.Root).Scan(CancellationToken.None);
            var hits = project.Find("helper", false);
            // The file-name hit comes first, with Length 0. Line hits span the whole line: "export
            // const Helper = 2;" is 24 characters and "helper();" is 9.
            Assert.Equal(new[] { "src/helper.js:1:0", "src/helper.js:2:24", "src/main.js:1:9" }, hits.Select(h => h.Relative + ":" + h.Line + ":" + h.Length).ToArray());
            Assert.Equal("export const Helper = 2;", hits[1].Doc.Display.Substring(hits[1].Start, hits[1].Length));
            // With true, only main.js matches "helper()".
            Assert.Equal(new[] { "src/main.js" }, project.Find("helper()", true).Select(h => h.Relative).ToArray());
            // A query that is only whitespace finds nothing.
            Assert.Empty(project.Find("  ", false));
        }
    }
}

/*
 * Runs ProjectTask, Diagnostics and ScopeFinder against throwaway projects: task discovery from
 * the files in a root, running a task with its exit code, merged output and cancellation of its
 * process tree, a git commit that must match the staged diff shown for review, mapping log
 * references to unique source lines, and finding the function around a line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class TaskTests : IDisposable
{
    // xunit moves the current directory to the test assembly's folder, while ProjectTask looks the
    // tools up relative to it: each test runs from stubs/windows, as the program does.
    readonly string before = Environment.CurrentDirectory;
    public TaskTests() { Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/windows"); }
    public void Dispose() { Environment.CurrentDirectory = before; }

    /// <summary>
    /// Only lint, test and build are string scripts; typecheck holds a number and yields no task.
    /// test prints the token variable, writes to stderr and exits 3, and build records its pid and
    /// then idles for a minute so it can be cancelled.
    /// </summary>
    const string Package = "{\"scripts\":{\"lint\":\"node -e \\\"console.log('lint')\\\"\",\"typecheck\":5,"
        + "\"test\":\"node -e \\\"console.log('out '+(process.env.GARNEVIA_TEST_TOKEN||'none'));console.error('err');process.exit(3)\\\"\","
        + "\"build\":\"node -e \\\"require('fs').writeFileSync('pid',String(process.pid));setTimeout(()=>{},60000)\\\"\"}}";

    static ProjectTask Find(string root, string label) => ProjectTask.Discover(root).Single(t => t.Label == label);

    [Fact]
    public void DiscoverListsGitNodeNpmAndDotnetTasksInOrder()
    {
        using (var box = new Sandbox())
        {
            box.Write("package.json", Package);
            box.Write("scripts/test-chat.mjs", "");
            box.Write("app.csproj", "<Project />");
            box.Write("sub/other.sln", "");
            // npm scripts come in the order test, build, lint, not the package.json order.
            Assert.Equal(new[] { "Git 변경 비교", "Git 스테이징 비교", "Git 공백·충돌 검사", "GarneVia 채팅 테스트", "npm run test", "npm run build", "npm run lint", "dotnet build", "dotnet test" },
                ProjectTask.Discover(box.Root).Select(t => t.Label).ToArray());
            Assert.Contains("node -e", Find(box.Root, "npm run lint").Details);
            File.Delete(Path.Combine(box.Root, "app.csproj"));
            box.Write("APP.CSPROJ", "");
            // With the project file renamed to upper case, no dotnet tasks remain, so the
            // extension check is case-sensitive and sub/other.sln in a subfolder does not count
            // either.
            Assert.DoesNotContain(ProjectTask.Discover(box.Root), t => t.Label.StartsWith("dotnet"));
        }
    }

    [Fact]
    public void RunReturnsExitCodeAndBothStreamsWithoutSecrets()
    {
        using (var box = new Sandbox())
        {
            box.Write("package.json", Package);
            Environment.SetEnvironmentVariable("GARNEVIA_TEST_TOKEN", "secret");
            try
            {
                ProjectTask.Result result = Find(box.Root, "npm run test").Run(CancellationToken.None);
                Assert.Equal(3, result.ExitCode);
                // The variable set in this process does not reach the child, which prints none,
                // while its standard error lands in the same Output.
                Assert.Contains("out none", result.Output);
                Assert.Contains("err", result.Output);
                Assert.False(result.Truncated);
            }
            finally { Environment.SetEnvironmentVariable("GARNEVIA_TEST_TOKEN", null); }
        }
    }

    [Fact]
    public void CancelledRunEndsTheWholeProcessTree()
    {
        using (var box = new Sandbox())
        using (var stop = new CancellationTokenSource())
        {
            box.Write("package.json", Package);
            var running = System.Threading.Tasks.Task.Run(() => Find(box.Root, "npm run build").Run(stop.Token));
            string pidFile = Path.Combine(box.Root, "pid");
            // Polls up to 15 seconds for the pid file, then waits a little longer so its content
            // has been written.
            for (int n = 0; n < 150 && !File.Exists(pidFile); n++) Thread.Sleep(100);
            Thread.Sleep(200);
            string pid = File.ReadAllText(pidFile);
            stop.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => running.GetAwaiter().GetResult());
            // The grandchild node process is gone (or a zombie waiting to be reaped).
            string stat = Path.Combine("/proc", pid, "stat");
            // In /proc/PID/stat the process state follows the closing parenthesis of the command
            // name; Z marks a zombie.
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Split(')')[1].Trim().StartsWith("Z"));
            Assert.ThrowsAny<OperationCanceledException>(() => Find(box.Root, "npm run lint").Run(stop.Token));
        }
    }

    static string Git(string root, string args)
    {
        var start = new ProcessStartInfo("git", args) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        using (var process = Process.Start(start)) { string text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return text; }
    }

    [Fact]
    public void CommitTakesOnlyTheReviewedStagedState()
    {
        using (var box = new Sandbox())
        {
            Git(box.Root, "init -q");
            Git(box.Root, "config user.name test");
            // A fresh repository needs an identity for the commit at the end to succeed.
            Git(box.Root, "config user.email test@example.invalid");
            Assert.Throws<IOException>(() => ProjectTask.Commit(box.Root, "empty", "", CancellationToken.None));
            box.Write("a.txt", "one\n");
            Git(box.Root, "add a.txt");
            string reviewed = ProjectTask.Staged(box.Root, true).Run(CancellationToken.None).Output;
            Assert.Contains("a.txt", ProjectTask.Staged(box.Root, false).Run(CancellationToken.None).Output);
            box.Write("a.txt", "two\n");
            Git(box.Root, "add a.txt");
            // Restaging after the review changes the staged diff, so Commit refuses and, as the
            // count shows, creates no commit.
            Assert.Throws<IOException>(() => ProjectTask.Commit(box.Root, "changed", reviewed, CancellationToken.None));
            Assert.Equal("0", Git(box.Root, "rev-list --all --count").Trim());
            reviewed = ProjectTask.Staged(box.Root, true).Run(CancellationToken.None).Output;
            Assert.Throws<IOException>(() => ProjectTask.Commit(box.Root, " ", reviewed, CancellationToken.None));
            // With a fresh review and a non-blank message the commit records the message and the
            // restaged content.
            Assert.Equal(0, ProjectTask.Commit(box.Root, "첫 커밋", reviewed, CancellationToken.None).ExitCode);
            Assert.Equal("첫 커밋", Git(box.Root, "log -1 --format=%B").Trim());
            Assert.Equal("two\n", Git(box.Root, "show HEAD:a.txt"));
        }
    }

    [Fact]
    public void LocateMapsLogReferencesToUniqueLines()
    {
        using (var box = new Sandbox())
        {
            box.Write("src/calc.js", "// calc\nfunction add(a, b) {\n  return a - b;\n\n}\n");
            box.Write("lib/calc.js", "x\n");
            box.Write("util.js", "one\ntwo\n");
            Project project = new Project(box.Root).Scan(CancellationToken.None);
            string log = "    at src/calc.js:3\nagain src/calc.js:3\ncalc.js:1 ambiguous\n"
                + "C:\\proj\\src\\calc.js(2,5): error\n" + project.Root + "src/calc.js:2\nwebpack:///src/calc.js:5\n"
                + "File \"util.js\", line 2\nsrc/calc.js:4 blank, src/calc.js:99 past end, src/calc.js:0\n";
            var hits = Diagnostics.Locate(project, log);
            Assert.Equal(new[] { "src/calc.js:3", "src/calc.js:2", "src/calc.js:5", "util.js:2" }, hits.Select(h => h.Relative + ":" + h.Line).ToArray());
            Assert.Equal("  return a - b;", hits[0].Doc.Display.Substring(hits[0].Start, hits[0].Length));
        }
    }

    [Fact]
    public void FunctionFindsTheEnclosingMethodOrDef()
    {
        string[] csharp = { "class A", "{", "    int Add(int a, int b)", "    {", "        if (a > 0)", "        {", "            return a + b;", "        }", "        return b;", "    }", "}" };
        Assert.Equal(new[] { 3, 10 }, ScopeFinder.Function("A.cs", csharp, 7));
        string[] js = { "function sum(list) {", "  let total = 0;", "  list.forEach((v) => {", "    total += v;", "  });", "  return total;", "}" };
        // A line inside the arrow callback resolves to the outer function.
        Assert.Equal(new[] { 1, 7 }, ScopeFinder.Function("sum.js", js, 4));
        string[] python = { "import os", "", "async def outer(a):", "    x = a + 1", "", "    return x", "", "print(outer(1))" };
        // The async def ends at its last non-blank body line, leaving out the trailing blank and
        // the dedented print.
        Assert.Equal(new[] { 3, 6 }, ScopeFinder.Function("m.py", python, 6));
        Assert.Throws<IOException>(() => ScopeFinder.Function("m.py", python, 8));
        // Top-level code and the class header itself lie in no function and throw IOException.
        Assert.Throws<IOException>(() => ScopeFinder.Function("A.cs", csharp, 1));
    }
}

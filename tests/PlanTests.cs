/*
 * Tests of WorkPlan and LinkMap. A WorkPlan keeps a goal, steps, the indices of completed steps,
 * references and events. It is saved per project root and rendered as an escaped Markdown report.
 * LinkMap is built from a scanned Project: it records declarations and cross-file references, and
 * it builds model context that is refused above a size limit. WorkPlan.Generate turns a model
 * reply into numbered steps.
 */
using System.IO;
using System.Linq;
using System.Threading;
using GarneViaStudio;
using Xunit;

public class PlanTests
{
    /// <summary>
    /// JavaScript files linked by require, and a Python package whose core module imports helpers
    /// in two forms.
    /// </summary>
    static Project DemoProject(Sandbox box)
    {
        box.Write("src/app.js", "const util = require('./util');\nfunction main() {\n  return util.add(2, 3);\n}\n");
        box.Write("src/util.js", "function add(a, b) {\n  return a + b;\n}\nmodule.exports = { add };\n");
        box.Write("pkg/__init__.py", "VERSION = '1.0'\n");
        box.Write("pkg/core.py", "from pkg import helpers\nimport pkg.helpers\n\ndef run(items):\n    return helpers.sum_all(items)\n");
        box.Write("pkg/helpers.py", "def sum_all(items):\n    return sum(items)\n");
        return new Project(box.Root).Scan(CancellationToken.None);
    }

    [Fact]
    public void SavedPlanLoadsForTheSameRootInAnyLetterCaseOnly()
    {
        using (var box = new Sandbox())
        {
            // A subfolder of the root counts as a different root.
            string other = Path.Combine(box.Root, "other");
            var plan = new WorkPlan { Goal = "rename add" };
            plan.Steps.AddRange(new[] { "edit util", "run tests" });
            // Completed holds step indices, so 1 marks "run tests".
            plan.Completed.Add(1);
            plan.References.Add("src/util.js");
            plan.Record("저장 · util.js");
            try
            {
                plan.Save(box.Root);
                // Loading with the root upper-cased still finds the plan.
                WorkPlan loaded = WorkPlan.Load(box.Root.ToUpperInvariant());
                Assert.Equal("rename add", loaded.Goal);
                Assert.Equal(plan.Steps, loaded.Steps);
                Assert.Equal(new[] { 1 }, loaded.Completed);
                Assert.Equal(new[] { "src/util.js" }, loaded.References);
                Assert.Equal(plan.Events, loaded.Events);
                Assert.Null(WorkPlan.Load(other));
                WorkPlan.Clear(box.Root);
                Assert.Null(WorkPlan.Load(box.Root));
            }
            finally { if (WorkPlan.Load(box.Root) != null) WorkPlan.Clear(box.Root); }
        }
    }

    [Fact]
    public void ReportEscapesMarkdownAndMarksCheckedSteps()
    {
        var plan = new WorkPlan { Goal = "fix *bold* <b>#1</b>" };
        plan.Steps.AddRange(new[] { "edit a_b\nthen [link]", "run `tests`", "ship" });
        plan.Completed.AddRange(new[] { 0, 2 });
        plan.References.Add("src/my_util.js");
        plan.Record("Git 커밋\n· 종료 코드 0");
        string report = plan.Report(Path.Combine(Path.GetTempPath(), "my_app"));
        // The report shows the folder name of the given path, with Markdown characters escaped.
        Assert.Contains("프로젝트  my\\_app", report);
        Assert.Contains("## 목표" + System.Environment.NewLine + "fix \\*bold\\* \\<b\\>\\#1\\</b\\>", report);
        Assert.Contains("진행률  2 / 3 (66%)", report);
        Assert.Contains("- [x] edit a\\_b then \\[link\\]", report);
        Assert.Contains("- [ ] run \\`tests\\`", report);
        Assert.Contains("- [x] ship", report);
        Assert.Contains("- src/my\\_util.js", report);
        Assert.Contains("  Git 커밋 · 종료 코드 0", report);
        // A plan with no events reports that nothing has been recorded.
        Assert.Contains("기록된 작업이 없습니다.", new WorkPlan().Report("/tmp/x"));
    }

    [Fact]
    public void PercentCountsDistinctStepsRoundingDown()
    {
        var plan = new WorkPlan();
        // With no steps, Percent is 0.
        Assert.Equal(0, plan.Percent);
        plan.Steps.AddRange(new[] { "a", "b", "c" });
        // Repeated indices count once: 2 of 3 distinct steps gives 66.67, rounded down to 66.
        plan.Completed.AddRange(new[] { 0, 0, 2 });
        Assert.Equal(66, plan.Percent);
        // After 101 records only the newest 100 remain, so "event 0" is gone. EndsWith is used
        // because each entry has text placed before the event.
        for (int i = 0; i < 101; i++) plan.Record("event " + i);
        Assert.Equal(100, plan.Events.Count);
        Assert.EndsWith("event 1", plan.Events[0]);
    }

    [Fact]
    public void LinkMapLinksRelativeJsAndPythonPackageImportsBothWays()
    {
        using (var box = new Sandbox())
        {
            Project project = DemoProject(box);
            var map = new LinkMap(project, CancellationToken.None);
            SourceEdit Doc(string name) => project.Docs.Single(d => project.Name(d) == name);
            // Describe lists declarations as name@line, then referenced files, then referring
            // files, with a dash when a list is empty.
            Assert.Equal("src/app.js\n  선언   main@2\n  참조   src/util.js\n  이 파일을 참조   —", map.Describe(Doc("src/app.js")));
            Assert.EndsWith("참조   —\n  이 파일을 참조   src/app.js", map.Describe(Doc("src/util.js")));
            // "from pkg import helpers" and "import pkg.helpers" link core.py to both __init__.py
            // and helpers.py.
            Assert.Equal("pkg/core.py\n  선언   run@4\n  참조   pkg/__init__.py, pkg/helpers.py\n  이 파일을 참조   —", map.Describe(Doc("pkg/core.py")));
            Assert.EndsWith("이 파일을 참조   pkg/core.py", map.Describe(Doc("pkg/__init__.py")));
            Assert.EndsWith("이 파일을 참조   pkg/core.py", map.Describe(Doc("pkg/helpers.py")));
            // Twelve function lines of more than 200 characters each, written to two files.
            string names = string.Join("\n", Enumerable.Range(0, 12).Select(i => "function f" + i + new string('x', 200) + "() {}"));
            box.Write("src/big1.js", names);
            box.Write("src/big2.js", names);
            project = new Project(box.Root).Scan(CancellationToken.None);
            map = new LinkMap(project, CancellationToken.None);
            var big = project.Docs.Where(d => project.Name(d).StartsWith("src/big")).ToArray();
            Assert.Contains("src/big1.js", map.Context(big.Take(1)));
            // One such file fits in Context, but both together exceed its limit and throw
            // IOException.
            Assert.Throws<IOException>(() => map.Context(big));
        }
    }

    [Fact]
    public void GenerateParsesTheModelsNumberedStepsForTheCheckedFiles()
    {
        using (var box = new Sandbox())
        {
            Project project = DemoProject(box);
            var map = new LinkMap(project, CancellationToken.None);
            var chosen = project.Docs.Where(d => project.Name(d) == "src/util.js" || project.Name(d) == "pkg/core.py").OrderBy(project.Name);
            // GetAwaiter().GetResult() waits for the async generation inside this synchronous
            // test.
            var steps = WorkPlan.Generate("GarneVia-Qwen3-4B:latest", "rename add", map.Context(chosen), CancellationToken.None).GetAwaiter().GetResult();
            // There is one step per chosen file, in the sorted order given, followed by a
            // verification step.
            Assert.Equal(new[] { "pkg/core.py 수정: rename add에 맞게 변경", "src/util.js 수정: rename add에 맞게 변경", "변경한 파일을 빌드·테스트로 검증" }, steps);
        }
    }
}

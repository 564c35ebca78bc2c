/*
 * Runs local developer checks as child processes and maps their output back to source lines.
 * Discover lists git diff, node script, npm script and dotnet build/test tasks, using only the
 * tools found under Program Files and the files found in the project root. Run executes any task
 * with redirected, size-capped output, a scrubbed environment, and cancellation that kills the
 * whole process tree. Commit re-runs the raw staged diff and commits only when it exactly equals
 * the text the user reviewed. ScopeFinder picks the enclosing function's line range for a focused
 * line. Diagnostics pulls file:line references out of logs and turns them into Project.Hit
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

sealed class ProjectTask
{
    /// <summary>
    /// Script holds an npm script body only so that Details can show it; it is empty for every
    /// other task.
    /// </summary>
    public readonly string Root,Label,Program,Arguments,Script;
    ProjectTask(string root,string title,string exe,string args,string script="")
    {Root=root;Label=title;Program=exe;Arguments=args;Script=script;}
    public override string ToString()=>Label;
    public string Details=>Root+"\r\n\""+Program+"\" "+Arguments+(Script==""?"":"\r\n"+Script);

    public static List<ProjectTask> Discover(string root)
    {
        var tasks=new List<ProjectTask>();
        string programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string git=Path.Combine(programFiles,"Git\\cmd\\git.exe"),node=Path.Combine(programFiles,"nodejs\\node.exe");

        if(!File.Exists(git))git=null;
        if(git!=null)
        {
            // --no-ext-diff and --no-textconv keep git from running configured diff helpers.
            // --no-optional-locks and core.fsmonitor=false stop a read-only diff from taking
            // optional locks or starting the file-system monitor.
            tasks.Add(new ProjectTask(root,"Git 변경 비교",git,"--no-optional-locks -c core.fsmonitor=false diff --no-color --no-ext-diff --no-textconv -- ."));
            tasks.Add(new ProjectTask(root,"Git 스테이징 비교",git,"--no-optional-locks -c core.fsmonitor=false diff --cached --no-color --no-ext-diff --no-textconv -- ."));
            tasks.Add(new ProjectTask(root,"Git 공백·충돌 검사",git,"--no-optional-locks -c core.fsmonitor=false diff --no-ext-diff --no-textconv --check -- ."));
        }

        if(File.Exists(node))
        {
            foreach(string script in new[]{"scripts/test-chat.mjs","scripts/build-worker.mjs"})
                if(File.Exists(Path.Combine(root,script)))
                    tasks.Add(new ProjectTask(root,script.Contains("test-chat")?"GarneVia 채팅 테스트":"GarneVia Worker 빌드",node,script));
            string package=Path.Combine(root,"package.json");
            string npm=Path.Combine(programFiles,"nodejs\\node_modules\\npm\\bin\\npm-cli.js");
            // package.json is parsed only when it is under 512 KiB.
            if(File.Exists(npm)&&File.Exists(package)&&new FileInfo(package).Length<512*1024)
            {
                var json=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(package));
                if(json!=null&&json.TryGetValue("scripts",out object raw)&&raw is Dictionary<string,object> scripts)
                    foreach(string name in new[]{"test","build","lint","typecheck"})
                        if(scripts.ContainsKey(name)&&scripts[name] is string)
                            tasks.Add(new ProjectTask(root,"npm run "+name,node,"\""+npm+"\" --ignore-scripts run "+name,(string)scripts[name]));
            }
        }

        string dotnet=Path.Combine(programFiles,"dotnet\\dotnet.exe");
        // Only files directly in the root are checked. The extension match is case-sensitive, so
        // ".CSPROJ" would not add dotnet tasks.
        if(File.Exists(dotnet)&&Directory.EnumerateFiles(root).Any(f=>f.EndsWith(".csproj")||f.EndsWith(".sln")))
            foreach(string command in new[]{"build","test"}) tasks.Add(new ProjectTask(root,"dotnet "+command,dotnet,command+" --no-restore"));
        return tasks;
    }

    public static ProjectTask Staged(string root,bool raw)
    {
        string git=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Git\\cmd\\git.exe");
        // Raw mode lists the full object ids of the staged changes, and Commit uses that output as
        // the fingerprint it compares. The other mode gives a stat and patch for reading.
        // core.quotePath=false keeps non-ASCII paths unescaped in both.
        return new ProjectTask(root,"저장소 전체 스테이징",git,
            "--no-optional-locks -c core.fsmonitor=false -c core.quotePath=false diff --cached --no-color --no-ext-diff --no-textconv "+(raw?"--raw --no-abbrev":"--stat --patch"));
    }

    // The message is passed through stdin (--file=-) so arbitrary user text cannot
    // become a git option. The index is cross-checked immediately before commit.
    public static Result Commit(string root,string message,string expected,CancellationToken token)
    {
        if(string.IsNullOrWhiteSpace(message)||message.Contains("\0"))throw new IOException("커밋 메시지를 입력하세요.");
        var review=Staged(root,true);
        var staged=review.Run(token);
        // expected must be the Output of an earlier Staged(root,true).Run. A changed index, a
        // failed or truncated check, or an empty expectation all abort before committing.
        if(staged.ExitCode!=0||staged.Truncated||string.IsNullOrWhiteSpace(expected)||staged.Output!=expected)
            throw new IOException("스테이징 내역이 변경됐거나 확인할 수 없습니다. 다시 검토하세요.");
        // Reuses review.Program, so the commit runs the same git executable that produced the
        // checked diff.
        return new ProjectTask(root,"로컬 커밋",review.Program,"commit --file=-").Run(token,message);
    }

    public Result Run(CancellationToken token,string stdin=null)
    {
        token.ThrowIfCancellationRequested();
        var start=new ProcessStartInfo(Program,Arguments){WorkingDirectory=Root,UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true,
            StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        // GIT_TERMINAL_PROMPT=0 makes git fail instead of waiting for credentials on a console no
        // one can see.
        start.EnvironmentVariables["CI"]="true";
        start.EnvironmentVariables["GIT_TERMINAL_PROMPT"]="0";
        // Do not expose GitHub/API credentials to version-control, dependency, or build commands.
        foreach(string name in start.EnvironmentVariables.Keys.Cast<string>().ToArray())
        {
            string key=name.ToUpperInvariant();
            if(key.Contains("TOKEN")||key.Contains("SECRET")||key.Contains("PASSWORD")||key.Contains("API_KEY")||key=="NODE_OPTIONS")
                start.EnvironmentVariables.Remove(name);
        }
        using(var process=new Process{StartInfo=start})
        {
            var text=new StringBuilder();
            bool truncated=false;
            // Each stream raises one final event with null Data at end of stream, so a count of
            // two means both stdout and stderr have been drained.
            var finished=new CountdownEvent(2);
            DataReceivedEventHandler collect=(s,e)=>
            {
                if(e.Data==null){finished.Signal();return;}
                lock(text)
                {
                    text.AppendLine(e.Data);
                    // Only the newest 100,000 characters are kept. At 100,050 the first 50 are
                    // dropped and truncated is set.
                    if(text.Length>100000){truncated=true;text.Remove(0,text.Length-100000);}
                }
            };
            process.OutputDataReceived+=collect;process.ErrorDataReceived+=collect;
            process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();
            if(stdin!=null)
            {
                // UTF-8 is written without a byte-order mark so that no marker bytes reach the
                // commit message. The trailing newline ends the last line.
                var bytes=new UTF8Encoding(false).GetBytes(stdin+"\n");
                process.StandardInput.BaseStream.Write(bytes,0,bytes.Length);
            }
            // stdin is always closed, so a child that reads input sees end of file instead of
            // hanging.
            process.StandardInput.Close();
            // taskkill /T terminates the npm/MSBuild/test worker tree, not just npm.cmd.
            while(!process.WaitForExit(200))
            {
                // The loop polls every 200 ms. After cancellation it kills the process tree, waits
                // up to 3 seconds for exit, then raises OperationCanceledException.
                if(!token.IsCancellationRequested)continue;
                if(!process.HasExited)
                {
                    using(var killer=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"taskkill.exe"),"/PID "+process.Id+" /T /F"){UseShellExecute=false,CreateNoWindow=true}))
                        killer.WaitForExit(5000);
                }
                if(!process.WaitForExit(3000))throw new IOException("작업 종료를 확인하지 못했습니다.");
                token.ThrowIfCancellationRequested();
            }
            // If both streams have not finished within 3 seconds, the output is marked truncated
            // rather than returned as complete.
            bool drained=finished.Wait(3000);
            lock(text)return new Result{Output=text.ToString(),ExitCode=process.ExitCode,Truncated=truncated||!drained};
        }
    }

    public sealed class Result{public string Output;public int ExitCode;public bool Truncated;}
}

static class ScopeFinder
{
    // Walk backward from the focused line until a recognizable named function can own it.
    public static int[] Function(string path,string[] lines,int line)
    {
        bool python=path.EndsWith(".py",StringComparison.OrdinalIgnoreCase);
        // n is a 0-based index starting at the focused line itself, and the search reaches at most
        // 120 lines above it. The result is a 1-based inclusive {start,end} pair.
        for(int n=line-1;n>=Math.Max(0,line-120);n--)
        {
            string current=lines[n].Trim();
            if(python)
            {
                if(Regex.IsMatch(current,@"^(async\s+)?def\s+\w+\s*\("))
                {
                    // The body ends at the last non-blank line indented deeper than the def. With
                    // a def at index 4 and indented lines up to 9, the result is {5,10}, accepted
                    // only if the focused line is at most 10.
                    int indent=lines[n].Length-lines[n].TrimStart().Length,last=n;
                    for(int k=n+1;k<lines.Length;k++)
                    {
                        if(string.IsNullOrWhiteSpace(lines[k]))continue;
                        if(lines[k].Length-lines[k].TrimStart().Length<=indent)break;
                        last=k;
                    }
                    if(last>=line-1) return new[]{n+1,last+1};
                }
                continue;
            }
            // Skips lines over 1200 characters and lines that start with a control keyword. It
            // also skips lines that do not look like a call-shaped signature or "=>" followed by
            // "{" or the end of the line.
            if(current.Length>1200 || Regex.IsMatch(current,@"^(if|else|catch|while|switch|for|foreach|using|lock|return|throw|do|try)\b") ||
               !Regex.IsMatch(current,@"(?:\w+\s*\([^;{}]*\)|=>)\s*(?:=>\s*)?(?:\{|$)"))continue;
            int open=n;
            // Accepts an opening brace on the following line; otherwise this candidate is skipped.
            if(!current.Contains("{")){open++;if(open>=lines.Length||!lines[open].TrimStart().StartsWith("{"))continue;}
            bool block=false,stop=false;char quote='\0';int depth=0;
            for(int k=open;k<Math.Min(lines.Length,n+121)&&!stop;k++)
            {
                string text=lines[k];
                for(int i=0;i<text.Length;i++)
                {
                    char c=text[i],next=i+1<text.Length?text[i+1]:'\0';
                    // This small lexer ignores block comments, line comments and quoted text with
                    // backslash escapes, so braces inside them are not counted. Quote state
                    // carries across lines.
                    if(block){if(c=='*'&&next=='/'){block=false;i++;}continue;}
                    if(quote!=0){if(c=='\\')i++;else if(c==quote)quote='\0';continue;}
                    if(c=='/'&&next=='/')break;
                    if(c=='/'&&next=='*'){block=true;i++;continue;}
                    if(c=='\''||c=='"'||c=='`'){quote=c;continue;}
                    if(c=='{')depth++;else if(c=='}'&&--depth==0)
                    {
                        // The matching brace must close at or after the focused line and be
                        // followed only by an optional ';' and a comment. A closing such as "});"
                        // therefore stops this candidate, and the upward search continues.
                        if(k<line-1||!Regex.IsMatch(text.Substring(i+1),@"^\s*;?\s*(?://.*)?$")){stop=true;break;}
                        return new[]{n+1,k+1};
                    }
                }
            }
        }
        throw new IOException("함수 범위를 찾지 못했습니다. 시작·끝 행을 지정하세요.");
    }
}

static class Diagnostics
{
    // Conservatively turn bundled build/runtime logs back into opened source spans.
    public static List<Project.Hit> Locate(Project project,string log)
    {
        var result=new List<Project.Hit>();
        // Documents are grouped by bare file name, so a log reference first narrows to same-named
        // files.
        var byName=project.Docs.ToLookup(d=>Path.GetFileName(d.PathName),StringComparer.OrdinalIgnoreCase);
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var expression=new Regex(@"(?<file>[\w.@+-]+\.[a-zA-Z0-9]+)(?::|\(|"",\s*line\s+|:line\s+)(?<line>[0-9]{1,7})\b",RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(300));
        foreach(string raw in log.Split('\n'))
        {
            // Backslashes and "%20" are normalized so Windows and URL-style paths compare with
            // project-relative names.
            string text=raw.Replace('\\','/').Replace("%20"," ");
            foreach(Match match in expression.Matches(text))
            {
                string file=match.Groups["file"].Value;int number=int.Parse(match.Groups["line"].Value);
                // prefix runs up to the end of the file name, so it includes any directory part
                // written before it.
                string prefix=text.Substring(0,match.Index+file.Length);
                var candidates=byName[file].Where(d=>
                {
                    string relative=project.Name(d).Replace('\\','/');
                    if(!prefix.EndsWith(relative,StringComparison.OrdinalIgnoreCase))return false;
                    int start=prefix.Length-relative.Length;
                    if(start==0)return true;
                    if(prefix[start-1]=='/')return prefix.EndsWith(d.PathName.Replace('\\','/'),StringComparison.OrdinalIgnoreCase)||
                        prefix.Substring(0,start)=="./"||prefix.Substring(0,start).EndsWith(" ./")||prefix.Substring(0,start).EndsWith("webpack:///");
                    return char.IsWhiteSpace(prefix[start-1])||"(\"'".Contains(prefix[start-1]);
                }).ToArray();
                // Ambiguous names and line zero are skipped instead of guessed.
                if(candidates.Length!=1||number<1)continue;
                var doc=candidates[0];
                if(!seen.Add(doc.PathName+":"+number))continue;
                string[] lines=doc.Display.Split('\n');
                // Line numbers past the end of the file, or pointing at blank lines, are ignored.
                if(number>lines.Length||string.IsNullOrWhiteSpace(lines[number-1]))continue;
                // Start is computed the same way as Proposal.Offset. Text is cut to 120 characters
                // for display.
                result.Add(new Project.Hit{Doc=doc,Relative=project.Name(doc),Line=number,
                    Start=lines.Take(number-1).Sum(s=>s.Length+1),Length=lines[number-1].Length,Text=lines[number-1].Substring(0,Math.Min(120,lines[number-1].Length))});
                // Parsing stops once 100 hits are collected.
                if(result.Count>=100)return result;
            }
        }
        return result;
    }
}

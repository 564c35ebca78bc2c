/*
 * Partial code for the main workspace form. A modal dialog matches a failure log to project
 * positions and lets the user search the project instead. A line scanner produces declaration
 * symbols with absolute character offsets. A release check compares an online version with the
 * running assembly. Async handlers start or cancel requests. A set of small holder classes share
 * one WorkPlan among the plan editor's controls, and PlanEditor uses a loading flag to mute its
 * control events while it rewrites those controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GarneViaStudio;

internal partial class Workspace : Form
{
    /// <summary>
    /// The project and the log hits are loaded on worker threads, and the method checks after each
    /// await whether the owner was disposed; if so it returns false without showing anything. The
    /// dialog lets the user switch between log hits and search results in one list. The method
    /// returns true only when the dialog ends with DialogResult.OK, which the shown code leaves to
    /// SelectTargets.
    /// </summary>
    private async Task<bool> ReviewFailure(Form owner, string log, string selectedLog)
    {
        if (models.SelectedIndex < 0) throw new InvalidOperationException("로컬 모델을 선택한 후 다시 시도하세요.");
        Project project = await Task.Run<Project>(LoadProject);
        if (owner.IsDisposed) return false;
        LocatorScope scope = new LocatorScope { project = project, desk = this, log = log, selectedLog = selectedLog };
        List<Project.Hit> candidates = await Task.Run(() => scope.Locate());
        scope.candidates = candidates;
        if (owner.IsDisposed) return false;
        using (Form win = Window("실패 위치 검토  ·  " + project.Root))
        {
            // The five entries correspond to the five rows filled below: caption, search bar, hit
            // list, preview and button bar.
            TableLayoutPanel rows = PanelRows(new int[] { 47, 48, -40, -60, 52 });
            win.Controls.Add(rows);
            var info = Caption(candidates.Count == 0 ? "로그에서 파일 위치를 찾지 못했습니다. 함수명이나 오류 문구를 검색하세요." : "로그의 파일명과 행 번호를 찾았습니다. 수정할 코드만 체크하세요.");
            rows.Controls.Add(info, 0, 0);
            TextBox search = new TextBox { Width = 310, MaxLength = 150, Margin = new Padding(3, 8, 6, 0) };
            CheckedListBox hits = new CheckedListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            var preview = Box(true);
            preview.Font = source.Font;
            preview.WordWrap = false;
            rows.Controls.Add(hits, 0, 2);
            rows.Controls.Add(preview, 0, 3);
            // Picking a hit loads its code into the read-only preview through ShowHit.
            LocatorView view = new LocatorView { window = new LocatorWindow { scope = scope, win = win }, scope = scope, info = info, search = search, hits = hits, preview = preview };
            hits.SelectedIndexChanged += view.ShowHit;
            // The log hits, the search results and the "back to log positions" button all go
            // through fill, so they share the one checked list.
            Action<List<Project.Hit>> fill = view.fill = view.Fill;
            if (candidates.Count != 0) fill(candidates);
            Button find = view.find = ActionButton("프로젝트 검색", null);
            // The search runs off the UI thread, and the button stays disabled so searches cannot
            // overlap. Each UI update checks win.IsDisposed, because the dialog may close before
            // the search ends. Errors go to the caption label and are not raised from the async
            // handler.
            find.Click += async delegate {
                string query = search.Text;
                if (string.IsNullOrWhiteSpace(query)) return;
                find.Enabled = false;
                try {
                    List<Project.Hit> found = await Task.Run(() => new LocatorView.Search { view = view, window = view.window, scope = scope, query = query }.Find());
                    if (!win.IsDisposed) fill(found);
                }
                catch (Exception ex) {
                    if (!win.IsDisposed) info.Text = ex.Message;
                }
                finally {
                    if (!win.IsDisposed) find.Enabled = true;
                }
            };
            // Pressing Enter in the dialog starts a search rather than confirming the review.
            win.AcceptButton = find;
            rows.Controls.Add(Bar(new Control[] { search, find, ActionButton("로그 위치로 돌아가기", delegate { fill(candidates); }) }), 0, 1);
            Button review = ActionButton("수정 범위와 지시 검토", view.SelectTargets);
            rows.Controls.Add(Bar(new Control[] {
                review,
                ActionButton("취소", delegate { win.Close(); }),
                new Label { Text = "선택 로그 중 최대 650자만 지시란에 복사합니다.", AutoSize = true, Margin = new Padding(12, 10, 0, 0) }
            }), 0, 4);
            // The using block disposes the window once ShowDialog returns, and this is why the
            // search handler checks IsDisposed.
            return win.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    /// A line of 1024 characters or more is never matched, but it still moves the offset forward.
    /// The symbol name is the first successful capture group after group 0, and names that are
    /// control keywords are dropped, so a matched line such as an if statement yields nothing.
    /// </summary>
    private static IEnumerable<Symbol> Outline(string text)
    {
        int offset = 0;
        string[] lines = text.Split('\n');
        for (int n = 0; n < lines.Length; n++) {
            if (lines[n].Length < 1024) {
                Match match = Declaration.Match(lines[n]);
                if (match.Success) {
                    Group name = match.Groups.Cast<Group>().Skip(1).First(x => x.Success);
                    if (!new[] { "if", "while", "switch", "catch", "using", "foreach", "for", "lock", "return", "new", "do" }.Contains(name.Value))
                        yield return new Symbol { Line = n + 1, Offset = offset + name.Index, Name = name.Value };
                }
            }
            // One is added for the '\n' that Split removed. A '\r' stays inside the line, so
            // offsets also stay exact for CRLF text. Example: for "ab\ncd", the second line starts
            // at offset 3, and a name at index 0 there gets Offset 3.
            offset += lines[n].Length + 1;
        }
    }

    /// <summary>
    /// The button stays disabled while the request runs. Redirects and cookies are turned off, the
    /// request times out after 12 seconds, and the response is capped at 64 KiB. Any failure,
    /// including a larger response, ends in the catch block and shows a status message.
    /// </summary>
    private async void CheckForUpdates(Button button)
    {
        button.Enabled = false;
        try {
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            using (HttpClient client = new HttpClient(handler)) {
                client.Timeout = TimeSpan.FromSeconds(12);
                client.MaxResponseContentBufferSize = 65536;
                string releases = await client.GetStringAsync("https://www.product.example/api/releases");
                // The form may have closed while the request was pending.
                if (IsDisposed) return;
                Version latest = LatestVersion(releases);
                Version current = typeof(Workspace).Assembly.GetName().Version;
                // An equal or older release counts as up to date, and only a strictly newer one
                // offers the download page.
                if (latest <= current)
                    MessageBox.Show(this, "현재 버전 " + current.ToString(3) + "이 최신입니다.", "GarneVia Code");
                else if (MessageBox.Show(this, "새 버전 " + latest.ToString(3) + "이 있습니다. 공식 다운로드 페이지를 열까요?", "GarneVia Code", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo("https://www.product.example/#download") { UseShellExecute = true });
            }
        }
        catch (Exception) {
            if (!IsDisposed) status.Text = "업데이트를 확인하지 못했습니다. 인터넷 연결을 확인하세요.";
        }
        finally {
            if (!IsDisposed) button.Enabled = true;
        }
    }

    private async void SuggestClick(object sender, EventArgs e)
    {
        await RewriteSelectionAsync();
    }

    private async void PromptKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Enter sends. SuppressKeyPress keeps the newline out of the prompt, and nothing
        // is sent while a request is pending.
        if (!e.Control || e.KeyCode != Keys.Return) return;
        e.SuppressKeyPress = true;
        if (pending != null) return;
        await AskAsync();
    }

    private async void AskClick(object sender, EventArgs e)
    {
        // While a request is pending, the same button cancels it instead of starting a second one.
        if (pending != null) {
            pending.Cancel();
            return;
        }
        await AskAsync();
    }

    private sealed class PlanContext
    {
        public string root;
        public WorkPlan plan;
        public Workspace owner;
    }

    private sealed class PlanDialog
    {
        public PlanContext context;
        public Form win;

        public void CloseWindow(object sender, EventArgs e)
        {
            win.Close();
        }
    }

    /// <summary>
    /// Because the source is kept in a shared object, every holder sees it when the field is
    /// reassigned.
    /// </summary>
    private sealed class PlanStop
    {
        public CancellationTokenSource stop;
    }

    private sealed partial class PlanEditor
    {
        public PlanStop stopper;
        public PlanDialog dialog;
        public PlanContext context;
        public RichTextBox goal;
        public Button rank;
        public Button ai;
        public Button add;
        public Button remove;
        public Button use;
        public CheckedListBox filesBox;
        public RichTextBox detail;
        public Label tally;
        public CheckedListBox tasks;
        public ProgressBar progress;
        public RichTextBox stage;
        public RichTextBox events;
        public Label count;
        public Label info;
        public Button save;
        public Button report;
        public Button erase;
        public Button open;
        public Button close;
        public Project index;
        public LinkMap map;
        public bool busy;
        public bool dirty;
        public bool loading;
        public List<SourceEdit> listed;
        public Action<bool> working;
        public Action refreshCount;
        public Action refreshSteps;
        public Action<List<SourceEdit>> present;
        public Func<Task> search;

        /// <summary>
        /// The close button stays enabled and is relabelled "stop", so it is the one control that
        /// can end running work.
        /// </summary>
        public void SetWorking(bool on)
        {
            busy = on;
            foreach (Control control in new Control[] { rank, ai, add, remove, use, save, report, erase, open, goal, filesBox, tasks, stage })
                control.Enabled = !on;
            close.Text = on ? "중지" : "닫기";
        }

        public void RefreshCount()
        {
            progress.Value = context.plan.Percent;
            count.Text = "완료 " + context.plan.Completed.Distinct().Count() + " / " + context.plan.Steps.Count + "   ·   " + context.plan.Percent + "%";
        }

        /// <summary>
        /// Setting loading first stops the ItemCheck, selection and text events raised by this
        /// rebuild from marking the plan dirty or writing text back into it. Events are shown
        /// newest first.
        /// </summary>
        public void RefreshSteps()
        {
            loading = true;
            tasks.Items.Clear();
            stage.Clear();
            for (int n = 0; n < context.plan.Steps.Count; n++)
                tasks.Items.Add(context.plan.Steps[n], context.plan.Completed.Contains(n));
            if (tasks.Items.Count > 0) {
                tasks.SelectedIndex = 0;
                stage.Text = context.plan.Steps[0];
            }
            events.Text = string.Join("\n", context.plan.Events.AsEnumerable().Reverse());
            loading = false;
            refreshCount();
        }

        public void StepSelected(object sender, EventArgs e)
        {
            int index = tasks.SelectedIndex;
            if (index < 0 || loading) return;
            // The previous flag is restored after stage.Text is set, so StepEdited ignores the
            // text change caused by selecting a step.
            bool was = loading;
            loading = true;
            stage.Text = context.plan.Steps[index];
            loading = was;
        }

        public void StepChecked(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the check state changes, so e.NewValue is read. Removing the
            // index first keeps it from appearing twice in Completed.
            if (loading) return;
            context.plan.Completed.Remove(e.Index);
            if (e.NewValue == CheckState.Checked) context.plan.Completed.Add(e.Index);
            dirty = true;
            refreshCount();
        }

        public void StepEdited(object sender, EventArgs e)
        {
            int index = tasks.SelectedIndex;
            if (loading || index < 0) return;
            dirty = true;
            loading = true;
            // Steps are kept to one line, so line breaks become spaces.
            context.plan.Steps[index] = stage.Text.Replace('\r', ' ').Replace('\n', ' ');
            tasks.Items[index] = context.plan.Steps[index];
            // After the item text is replaced, its check state is set again from Completed;
            // loading keeps StepChecked from reacting.
            tasks.SetItemChecked(index, context.plan.Completed.Contains(index));
            loading = false;
        }

        public void Edited(object sender, EventArgs e)
        {
            if (!loading) dirty = true;
        }

        public void AddStep(object sender, EventArgs e)
        {
            // A plan can hold at most 30 steps.
            if (context.plan.Steps.Count >= 30) {
                info.Text = "계획은 30단계까지 작성할 수 있습니다.";
                return;
            }
            context.plan.Steps.Add("새 작업");
            dirty = true;
            refreshSteps();
            // Selecting the new last step loads it into the stage box, and its text is selected so
            // typing replaces "새 작업".
            tasks.SelectedIndex = tasks.Items.Count - 1;
            stage.Focus();
            stage.SelectAll();
        }

        public void RemoveStep(object sender, EventArgs e)
        {
            int index = tasks.SelectedIndex;
            if (index < 0) return;
            context.plan.Steps.RemoveAt(index);
            // Completed indexes are moved to match the shorter list: the removed index is dropped
            // and higher ones go down by one. Example: Completed {1,3,4} with step 3 removed
            // becomes {1,3}.
            context.plan.Completed = context.plan.Completed.Where(n => n != index).Select(n => n > index ? n - 1 : n).ToList();
            dirty = true;
            refreshSteps();
        }
    }
}

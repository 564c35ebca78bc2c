/*
 * Builds the studio area of the main window: the project tree and outline, the editor tabs and the
 * conversation column. Read opens a file in a BufferPage tab, ActivateFile points source, document
 * and current at the selected tab, and ReadyOnDisk asks before unsaved drafts are dropped. The
 * remaining members serve the dialogs: the work record of a saved plan, the line comparison, the
 * release check and the build, test and Git task runner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Message = LocalAI.Message;

internal partial class Workspace : Form
{
    /// <summary>
    /// Fills row 2 of root with three columns: tree and outline, editor tabs, and conversation.
    /// </summary>
    void SetupStudio(TableLayoutPanel root)
    {
        TableLayoutPanel studio = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        foreach (float width in new[] { 22f, 45f, 33f }) studio.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        root.Controls.Add(studio, 0, 2);

        TableLayoutPanel tree = PanelRows(44, -62, -38);
        tree.Controls.Add(Bar(ActionButton("폴더 열기", OpenFolder), ActionButton("파일 열기", OpenFile)), 0, 0);
        tree.Controls.Add(files, 0, 1);
        tree.Controls.Add(symbols, 0, 2);
        studio.Controls.Add(tree, 0, 0);

        editFile = ActionButton("직접 편집", delegate { if (ActivePage != null) { source.ReadOnly = false; source.Focus(); } });
        // A dirty tab is reviewed in manual mode against the whole file it was loaded from.
        saveFile = ActionButton("저장", delegate { if (ActivePage != null && ActivePage.Dirty) Review(document, 0, document.Display, source.Text, true); });
        suggest = ActionButton("AI 수정", SuggestClick);
        undo = ActionButton("되돌리기", delegate { Step(true); });
        undo.Enabled = false;
        TableLayoutPanel editor = PanelRows(30, 44, -100, 24);
        editor.Controls.Add(filename, 0, 0);
        editor.Controls.Add(Bar(findBox, editFile, saveFile, suggest, undo), 0, 1);
        editor.Controls.Add(tabs, 0, 2);
        editor.Controls.Add(position, 0, 3);
        studio.Controls.Add(editor, 1, 0);

        TableLayoutPanel chat = PanelRows(44, -62, -38, 44);
        SpeechControls(chat);
        chat.Controls.Add(log, 0, 1);
        chat.Controls.Add(input, 0, 2);
        send = ActionButton("전송", AskClick);
        // Stays disabled until LoadModels finds a model.
        send.Enabled = false;
        chat.Controls.Add(Bar(include, send), 0, 3);
        studio.Controls.Add(chat, 2, 0);
        input.KeyDown += PromptKeyDown;

        // A folder still holding only the "…" placeholder is read when it is first expanded.
        files.BeforeExpand += delegate (object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null) Populate(e.Node);
        };
        files.NodeMouseDoubleClick += delegate (object sender, TreeNodeMouseClickEventArgs e)
        {
            if (File.Exists(e.Node.Tag as string)) Read((string)e.Node.Tag);
        };
        tabs.SelectedIndexChanged += delegate { ActivateFile(); };
        outlineTimer.Tick += delegate
        {
            outlineTimer.Stop();
            symbols.Items.Clear();
            symbols.Items.AddRange(Outline(source.Text).ToArray());
        };
        symbols.SelectedIndexChanged += delegate
        {
            Symbol symbol = symbols.SelectedItem as Symbol;
            if (symbol != null && symbol.Offset + symbol.Name.Length <= source.TextLength) { source.Select(symbol.Offset, symbol.Name.Length); source.ScrollToCaret(); }
        };
        // Enter searches forward from the selection and wraps around to the start once.
        findBox.KeyDown += delegate (object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter || findBox.TextLength == 0) return;
            e.SuppressKeyPress = true;
            int at = source.Text.IndexOf(findBox.Text, Math.Min(source.TextLength, source.SelectionStart + source.SelectionLength), StringComparison.OrdinalIgnoreCase);
            if (at < 0) at = source.Text.IndexOf(findBox.Text, StringComparison.OrdinalIgnoreCase);
            if (at < 0) { status.Text = "«" + findBox.Text + "»을(를) 찾지 못했습니다."; return; }
            source.Select(at, findBox.TextLength);
            source.ScrollToCaret();
        };
    }

    BufferPage ActivePage { get { return tabs.SelectedTab as BufferPage; } }

    bool HasDrafts { get { return tabs.TabPages.Cast<BufferPage>().Any(page => page.Dirty); } }

    /// <summary>
    /// Opens path in a new tab or selects its tab; a tab without a draft is reloaded from disk
    /// first. A file that cannot be read is reported in the status line.
    /// </summary>
    void Read(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            BufferPage page = tabs.TabPages.Cast<BufferPage>().FirstOrDefault(p => string.Equals(p.Snapshot.PathName, full, StringComparison.OrdinalIgnoreCase));
            if (page == null)
            {
                page = new BufferPage(new SourceEdit(full));
                page.Editor.TextChanged += delegate { outlineTimer.Stop(); outlineTimer.Start(); };
                page.Editor.SelectionChanged += delegate { ShowCaret(); };
                tabs.TabPages.Add(page);
            }
            else if (!page.Dirty) page.Reload(new SourceEdit(full));
            tabs.SelectedTab = page;
            ActivateFile();
        }
        catch (Exception e) { status.Text = Path.GetFileName(path) + " · " + e.Message; }
    }

    void ActivateFile()
    {
        BufferPage page = ActivePage;
        source = page == null ? Box(true) : page.Editor;
        document = page == null ? null : page.Snapshot;
        current = page == null ? null : Path.GetFileName(document.PathName);
        filename.Text = page == null ? "파일을 열고 필요한 코드를 선택하세요." : document.PathName;
        outlineTimer.Stop();
        symbols.Items.Clear();
        if (page != null) symbols.Items.AddRange(Outline(source.Text).ToArray());
        ShowCaret();
    }

    /// <summary>Shows the active tab's caret line and column, and nothing when no tab is open.</summary>
    void ShowCaret()
    {
        BufferPage page = ActivePage;
        if (page == null) { position.Text = ""; return; }
        int line = page.Editor.GetLineFromCharIndex(page.Editor.SelectionStart);
        position.Text = "줄 " + (line + 1) + ", 열 " + (page.Editor.SelectionStart - page.Editor.GetFirstCharIndexFromLine(line) + 1);
    }

    /// <summary>
    /// True when no tab holds a draft. Otherwise asks, with No as the default, whether to drop the
    /// drafts; Yes reloads those tabs from disk.
    /// </summary>
    bool ReadyOnDisk()
    {
        BufferPage[] drafts = tabs.TabPages.Cast<BufferPage>().Where(page => page.Dirty).ToArray();
        if (drafts.Length == 0) return true;
        if (MessageBox.Show(this, "저장하지 않은 탭 " + drafts.Length + "개의 초안을 버리고 디스크의 내용으로 계속할까요?", "저장하지 않은 초안", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
        foreach (BufferPage page in drafts) page.Reload(new SourceEdit(page.Snapshot.PathName));
        ActivateFile();
        return true;
    }

    void Progress(bool on)
    {
        activity.Style = on ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        activity.MarqueeAnimationSpeed = on ? 30 : 0;
    }

    void TrackChange(Journal.Entry entry, string action)
    {
        RecordWork(action + " · " + entry);
    }

    /// <summary>
    /// Adds text to the record of the open project's saved plan; without a saved plan nothing is
    /// written.
    /// </summary>
    void RecordWork(string text)
    {
        if (projectRoot == null) return;
        try
        {
            WorkPlan plan = WorkPlan.Load(projectRoot);
            if (plan == null) return;
            plan.Record(text);
            plan.Save(projectRoot);
            RefreshPlanBadge();
        }
        catch (Exception e) { status.Text = "작업 기록 실패 · " + e.Message; }
    }

    void RefreshPlanBadge()
    {
        WorkPlan plan = null;
        try { if (projectRoot != null) plan = WorkPlan.Load(projectRoot); }
        catch (Exception e) { status.Text = e.Message; }
        planButton.Text = plan == null ? "작업 계획" : "작업 계획  " + plan.Percent + "%";
    }

    void Compare(Form owner, string before, string after)
    {
        using (Form dlg = Window("변경 행 비교"))
        {
            TableLayoutPanel layout = PanelRows(-100, 52);
            dlg.Controls.Add(layout);
            RichTextBox rows = Box(true);
            rows.Font = source.Font; rows.WordWrap = false;
            string[] changed = LineDiff.Rows(before, after).ToArray();
            rows.Text = changed.Length == 0 ? "변경된 행이 없습니다." : string.Join("\n", changed);
            layout.Controls.Add(rows, 0, 0);
            layout.Controls.Add(Bar(ActionButton("닫기", delegate { dlg.Close(); })), 0, 1);
            dlg.ShowDialog(owner);
        }
    }

    Button VersionCheck()
    {
        Button check = ActionButton("업데이트 확인", null);
        check.Click += delegate { CheckForUpdates(check); };
        return check;
    }

    /// <summary>
    /// The feed is a JSON array of releases whose "version" reads "1.8.0" or "v1.8.0"; the highest
    /// one wins.
    /// </summary>
    internal static Version LatestVersion(string releases)
    {
        Version latest = null;
        foreach (object item in (object[])new JavaScriptSerializer().DeserializeObject(releases))
        {
            Dictionary<string, object> release = item as Dictionary<string, object>;
            object value; Version version;
            if (release != null && release.TryGetValue("version", out value) && value is string && Version.TryParse(((string)value).TrimStart('v', 'V'), out version) && (latest == null || version > latest))
                latest = version;
        }
        if (latest == null) throw new IOException("릴리스 정보에서 버전을 찾지 못했습니다.");
        return latest;
    }

    /// <summary>
    /// The task runner dialog; its handlers are the TaskRunner and TaskWindow holders.
    /// </summary>
    void VerifyProject()
    {
        if (pending != null) return;
        if (projectRoot == null) { OpenFolder(null, EventArgs.Empty); if (projectRoot == null) return; }
        using (Form dlg = Window("빌드 · 테스트 · Git  ·  " + projectRoot))
        {
            TaskRunner runner = new TaskRunner
            {
                window = new TaskWindow { dlg = dlg }, desk = this, details = Box(true), output = Box(true),
                choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, Margin = new Padding(3, 8, 8, 0) },
                label = Caption("작업을 고르고 실행 검토를 누르세요. 실행 전에 명령을 다시 확인합니다.")
            };
            runner.output.Font = source.Font; runner.output.WordWrap = false;
            runner.run = ActionButton("실행 검토", runner.Run);
            runner.stop = ActionButton("중지", runner.Stop);
            runner.repair = ActionButton("실패 위치 수정", runner.RepairFailure);
            runner.explain = ActionButton("선택 로그 질문에 추가", runner.UseExplanation);
            runner.stop.Enabled = runner.repair.Enabled = false;
            TableLayoutPanel layout = PanelRows(52, 70, -100, 36, 52);
            dlg.Controls.Add(layout);
            layout.Controls.Add(Bar(runner.choices, runner.run, runner.stop), 0, 0);
            layout.Controls.Add(runner.details, 0, 1);
            layout.Controls.Add(runner.output, 0, 2);
            layout.Controls.Add(runner.label, 0, 3);
            layout.Controls.Add(Bar(runner.repair, runner.explain, ActionButton("로컬 Git 커밋", runner.OpenCommit), ActionButton("닫기", runner.window.CloseDialog)), 0, 4);
            runner.choices.SelectedIndexChanged += runner.ShowDetails;
            dlg.FormClosing += runner.StopOnClosing;
            try { runner.choices.Items.AddRange(ProjectTask.Discover(projectRoot).ToArray()); }
            catch (Exception e) { runner.label.Text = e.Message; }
            if (runner.choices.Items.Count > 0) runner.choices.SelectedIndex = 0;
            else { runner.run.Enabled = false; runner.details.Text = "이 프로젝트에서 실행할 Git, npm, dotnet 작업을 찾지 못했습니다."; }
            dlg.ShowDialog(this);
        }
    }

    Button Btn(string text, Point at, Size size)
    {
        Button b = ActionButton(text, null);
        b.AutoSize = false; b.MinimumSize = Size.Empty; b.Location = at; b.Size = size;
        return b;
    }

    Label Lbl(string text, Point at, Size size)
    {
        return new Label { Text = text, Location = at, Size = size, AutoEllipsis = true };
    }

    Project LoadProject()
    {
        return new Project(projectRoot).Scan(CancellationToken.None);
    }

    /// <summary>
    /// The whole reply of the selected model; chat turns send the conversation history along.
    /// </summary>
    async Task<string> RunModel(string prompt, bool chat)
    {
        StringBuilder reply = new StringBuilder();
        await LocalAI.Chat(models.Text, chat ? history : new List<Message>(), prompt, delegate (string piece) { reply.Append(piece); }, CancellationToken.None);
        return reply.ToString();
    }
}

/*
 * Builds the main window of a local coding workspace: a header for choosing a model, a toolbar, a
 * studio area set up by SetupStudio and a status line. Reload finds models off the UI thread.
 * OpenFolder fills a file tree that is expanded lazily. SuggestEdit sends a selected excerpt to
 * the model and hands the reply to Review, a side-by-side dialog whose approval saves through the
 * journal and reloads the page from disk. Step undoes or redoes journal entries, and UpdateCurrent
 * rereads the open tabs an entry touched. A non-null pending blocks folder opening, edits
 * and history steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Message = LocalAI.Message;

internal partial class Workspace : Form
{
    /// <summary>
    /// Background of every enabled ActionButton; disabled buttons switch to a paler green.
    /// </summary>
    readonly Color green = Color.FromArgb(21, 76, 54);
    readonly ComboBox models = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 265, DropDownWidth = 490 };
    readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly Label filename = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "파일을 열고 필요한 코드를 선택하세요.", AutoEllipsis = true };
    readonly TreeView files = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false };
    RichTextBox source = Box(true);
    readonly RichTextBox log = Box(true);
    readonly RichTextBox input = Box(false);
    /// <summary>
    /// Conversation turns; emptied by the new-chat button and when OpenFolder switches to another
    /// project.
    /// </summary>
    readonly List<Message> history = new List<Message>();
    readonly CheckBox include = new CheckBox { Text = "선택 코드 포함", AutoSize = true, Margin = new Padding(4, 9, 12, 0) };
    Button send, refresh, clear;
    /// <summary>
    /// Checked as a guard by OpenFolder, SuggestEdit, Step and HistoryButtons, and cancelled when
    /// the window closes.
    /// </summary>
    CancellationTokenSource pending;
    string current;
    SourceEdit document;
    Button suggest, undo;
    /// <summary>
    /// Stays null until the first folder is opened; compared case-insensitively to tell whether a
    /// new folder is a different project.
    /// </summary>
    string projectRoot;
    readonly Journal journal = new Journal();
    Button redo;
    readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, ShowToolTips = true, Padding = new Point(12, 6) };
    readonly ListBox symbols = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HorizontalScrollbar = true, IntegralHeight = false };
    readonly Label position = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoSize = false };
    readonly TextBox findBox = new TextBox { Width = 155, Margin = new Padding(3, 8, 3, 0) };
    readonly ProgressBar activity = new ProgressBar { Width = 82, Height = 5, Margin = new Padding(8, 18, 5, 3), Style = ProgressBarStyle.Blocks };
    readonly System.Windows.Forms.Timer outlineTimer = new System.Windows.Forms.Timer { Interval = 400 };
    Button editFile, saveFile, planButton;
    /// <summary>
    /// When null and a file is current, Ask first asks for confirmation; reset to null when a reply
    /// fails with a matching error message.
    /// </summary>
    object speaker;
    Button narration;

    /// <summary>
    /// HideSelection is false so the selection stays visible after focus moves to a button, because
    /// SelectionStart and SelectionLength are read after those clicks.
    /// </summary>
    static RichTextBox Box(bool locked)
    {
        return new RichTextBox
        {
            ReadOnly = locked,
            DetectUrls = false,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Dock = DockStyle.Fill,
            ScrollBars = RichTextBoxScrollBars.Both,
            HideSelection = false,
        };
    }

    /// <summary>
    /// Flat green button that auto-sizes to its caption with a minimum height of 34; the
    /// EnabledChanged handler recolors it so disabled buttons look faded.
    /// </summary>
    Button ActionButton(string caption, EventHandler click)
    {
        Button b = new Button
        {
            Text = caption,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 34),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = green,
            Padding = new Padding(6, 1, 6, 1),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        b.EnabledChanged += (sender, args) => b.BackColor = b.Enabled ? green : Color.FromArgb(213, 224, 217);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// A positive height is a fixed pixel row and a negative one is a percent row: PanelRows(54,
    /// 48, -100, 34) gives 54 px, 48 px, a 100% filler row and 34 px.
    /// </summary>
    static TableLayoutPanel PanelRows(params int[] rows)
    {
        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Margin = new Padding(4) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int height in rows)
            panel.RowStyles.Add(height > 0 ? new RowStyle(SizeType.Absolute, height) : new RowStyle(SizeType.Percent, -height));
        return panel;
    }
    /// <summary>
    /// Horizontal strip that never wraps and scrolls when the window is too narrow for its
    /// controls.
    /// </summary>
    static FlowLayoutPanel Bar(params Control[] children)
    {
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Margin = Padding.Empty };
        panel.Controls.AddRange(children);
        return panel;
    }

    Workspace()
    {
        Text = "GarneVia Code  ·  로컬 작업실 1.7";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Malgun Gothic", 10);
        ForeColor = green;
        BackColor = Color.FromArgb(239, 245, 241);
        MinimumSize = new Size(980, 650);
        Size = new Size(1320, 810);
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(10);

        // Rows 0, 1 and 3 are filled here; root is also passed to SetupStudio.
        TableLayoutPanel root = PanelRows(54, 48, -100, 34);
        Controls.Add(root);

        models.Margin = new Padding(8, 8, 6, 0);
        refresh = ActionButton("모델 찾기", async delegate { await LoadModels(models.Text); });
        // Resets only the conversation and the include box; open files and tabs stay as they are.
        clear = ActionButton("새 대화", delegate
        {
            history.Clear();
            log.Clear();
            input.Clear();
            include.Checked = false;
        });
        Button website = ActionButton("웹 앱 열기", delegate
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.webapp.example/app.html") { UseShellExecute = true }); }
            catch (Exception e) { status.Text = e.Message; }
        });
        root.Controls.Add(Bar(new Label { Text = "GarneVia Code", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 3, 16, 0) },
            models, refresh, clear, website, VersionCheck()), 0, 0);

        SetupStudio(root);
        root.Controls.Add(status, 0, 3);

        KeyPreview = true;
        // KeyPreview lets the form see Ctrl+Shift+F before the focused text box, and
        // SuppressKeyPress keeps the key from reaching that box.
        KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.Control && e.Shift && e.KeyCode == Keys.F) { e.SuppressKeyPress = true; SearchProject(); }
        };
        planButton = ActionButton("작업 계획", delegate { Planner(); });
        redo = ActionButton("다시 실행", delegate { Step(false); });
        // Starts disabled; HistoryButtons enables it once the journal has future entries.
        redo.Enabled = false;
        root.Controls.Add(Bar(planButton, ActionButton("프로젝트 검색", delegate { SearchProject(); }), ActionButton("프로젝트 메모", delegate { Notes(); }), ActionButton("작업 이력", delegate { ShowHistory(); }), redo, ActionButton("빌드 · 테스트 · Git", delegate { VerifyProject(); })), 0, 1);
        // Models are searched once, after the window first appears.
        Shown += async delegate { await LoadModels(models.Text); };

        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // The default button is No, so pressing Enter keeps the window open when unsaved tabs
            // exist.
            if (HasDrafts && MessageBox.Show(this, "저장하지 않은 탭을 모두 닫을까요?", "작업실 종료", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { e.Cancel = true; return; }
            if (pending != null) pending.Cancel();
        };
    }

    /// <summary>
    /// Remembers the selected name, clears the list and runs LocalAI.ListModels on a pool thread. It
    /// then reselects that name if it is found again, or else the first item; if nothing is found
    /// the list stays empty. The refresh button is disabled meanwhile and re-enabled in finally,
    /// even on failure.
    /// </summary>
    async Task Reload()
    {
        refresh.Enabled = false;
        try
        {
            string selected = models.SelectedItem == null ? null : models.SelectedItem.ToString();
            status.Text = "PC에서 Gemma 4 모델을 찾는 중입니다.";
            models.Items.Clear();
            string[] found = await LocalAI.ListModels();
            foreach (string name in found) models.Items.Add(name);
            if (models.Items.Count > 0) models.SelectedIndex = selected != null && models.Items.Contains(selected) ? models.Items.IndexOf(selected) : 0;
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "모델 검색 실패"); }
        finally { refresh.Enabled = true; }
    }

    void OpenFolder(object sender, EventArgs args)
    {
        if (pending != null || !ReadyOnDisk()) return;
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "열 프로젝트 폴더", ShowNewFolderButton = false })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Reopening the same folder keeps the conversation. A different folder wipes it,
            // asking first only when a question is being typed.
            if (projectRoot != null && !string.Equals(projectRoot, dialog.SelectedPath, StringComparison.OrdinalIgnoreCase))
            {
                if (input.TextLength > 0 && MessageBox.Show(this, "다른 프로젝트로 전환하면서 작성 중인 질문과 대화를 지울까요?", "프로젝트 전환", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                history.Clear(); log.Clear(); input.Clear();
            }
            projectRoot = dialog.SelectedPath;
            RefreshPlanBadge();
            // ToArray copies the pages first, because removing from TabPages while enumerating it
            // would change the collection being walked.
            foreach (BufferPage page in tabs.TabPages.Cast<BufferPage>().ToArray())
            { tabs.TabPages.Remove(page); page.Dispose(); }
            document = null;
            files.Nodes.Clear();
            include.Checked = false;
            current = null;
            filename.Text = "왼쪽 목록에서 파일을 선택하세요.";
            // The trailing backslash is trimmed so the name is not empty: "D:\work\app\" gives
            // "app". Tag keeps the full path that Populate lists.
            TreeNode root = files.Nodes.Add(Path.GetFileName(dialog.SelectedPath.TrimEnd('\\'))); root.Tag = dialog.SelectedPath;
            Populate(root);
            root.Expand();
        }
    }

    /// <summary>
    /// Lists one folder level under parent, leaving out build and tool folders, .env.* files and
    /// hidden, system or reparse-point entries. Take(501) runs before sorting, so the kept entries
    /// follow enumeration order; folders are then placed first and sorted by name. The 501st entry
    /// only triggers the 500-item notice. Access errors go to the status line.
    /// </summary>
    void Populate(TreeNode parent)
    {
        parent.Nodes.Clear();
        try
        {
            HashSet<string> skip = new HashSet<string>(new[] { "node_modules", "bin", "obj", ".git", ".env", ".venv", "__pycache__" }, StringComparer.OrdinalIgnoreCase);
            Func<FileSystemInfo, bool> visible = f => !skip.Contains(f.Name) && !f.Name.StartsWith(".env.") && (f.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0;
            foreach (FileSystemInfo item in new DirectoryInfo((string)parent.Tag).EnumerateFileSystemInfos().Where(visible).Take(501).OrderByDescending(f => f is DirectoryInfo).ThenBy(f => f.Name))
            {
                if (parent.Nodes.Count == 500) { status.Text = "폴더당 500개까지 표시합니다. 나머지는 파일 열기를 이용하세요."; break; }
                TreeNode node = parent.Nodes.Add(item.Name);
                node.Tag = item.FullName;
                // The placeholder child gives a folder node an expand marker without reading its
                // contents yet.
                if (item is DirectoryInfo) node.Nodes.Add("…");
            }
        }
        catch (Exception e) { status.Text = e.Message; }
    }

    void OpenFile(object sender, EventArgs args)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
            if (dialog.ShowDialog(this) == DialogResult.OK) Read(dialog.FileName);
    }

    async Task SuggestEdit()
    {
        if (pending != null) return;
        if (!ReadyOnDisk()) return;
        SourceEdit snapshot = document;
        int start = source.GetFirstCharIndexFromLine(source.GetLineFromCharIndex(source.SelectionStart));
        int length = source.SelectionStart + source.SelectionLength - start;
        string prompt = input.Text.Trim(); if (prompt.Length == 0) prompt = "선택한 코드의 가장 안전한 작은 버그 하나를 수정해 줘.";

        Progress(true);
        try
        {
            status.Text = "삭제가 거의 불가능한 형식으로 수정안을 준비하는 중입니다.";
            string proposed = await RunModel(prompt + "\n\n파일: " + snapshot.PathName + "\n선택한 " + (include.Checked ? "코드" : "시작 줄") + ":\n```\n" + snapshot.Display.Substring(start, length) + "\n```", false);
            // The same start and excerpt are passed on, so an approved edit replaces exactly the
            // text shown as the original.
            Review(snapshot, start, snapshot.Display.Substring(start, length), proposed);
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "수정안 준비 실패"); }
        finally { if (!IsDisposed) Progress(false); }
    }

    /// <summary>
    /// Modal review of a proposed text next to the original. In manual mode the whole document is
    /// prepared with PrepareDocument; otherwise only the range from start matching selection is
    /// prepared with Prepare. Save records the change in the journal, tracks the newest Done entry
    /// and closes with OK. An exception keeps the dialog open so the text is not lost.
    /// </summary>
    void Review(SourceEdit snapshot, int start, string selection, string proposed, bool manual = false)
    {
        using (Form dialog = new Form { Text = "수정안 검토  ·  " + Path.GetFileName(snapshot.PathName), Font = Font, Size = new Size(1040, 640), MinimumSize = new Size(740, 440), StartPosition = FormStartPosition.CenterParent, Padding = new Padding(14), BackColor = BackColor })
        {
            TableLayoutPanel layout = PanelRows(43, 32, -100, 38, 50);
            dialog.Controls.Add(layout);
            int firstLine = 1 + snapshot.Display.Take(start).Count(c => c == '\n');
            layout.Controls.Add(new Label { Text = snapshot.PathName + "   ·   " + firstLine + "행부터", Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 0);
            TableLayoutPanel labels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            TableLayoutPanel split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            foreach (TableLayoutPanel row in new[] { labels, split }) { row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); }
            layout.Controls.Add(labels, 0, 1); layout.Controls.Add(split, 0, 2);
            labels.Controls.Add(new Label { Text = "원본  ·  선택 영역", Dock = DockStyle.Fill }, 0, 0);
            labels.Controls.Add(new Label { Text = "수정안  ·  직접 편집 가능", Dock = DockStyle.Fill }, 1, 0);
            RichTextBox before = Box(true), after = Box(false);
            before.Font = after.Font = source.Font; before.WordWrap = after.WordWrap = false;
            split.Controls.Add(before, 0, 0); split.Controls.Add(after, 1, 0);
            before.Text = selection; after.Text = proposed;
            before.BackColor = Color.FromArgb(255, 245, 242); after.BackColor = Color.FromArgb(238, 255, 241);
            Label info = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(info, 0, 3);
            Button cancel = ActionButton("취소", delegate { dialog.Close(); });
            dialog.CancelButton = cancel;
            Button save = ActionButton("승인 후 저장", delegate
            {
                try
                {
                    SourceEdit.Change change = manual ? snapshot.PrepareDocument(after.Text)
                        : snapshot.Prepare(start, selection, after.Text);
                    journal.Save(manual ? "직접 편집" : "선택 영역 수정", change);
                    TrackChange(journal.Done.Last(), "저장");
                    dialog.DialogResult = DialogResult.OK;
                }
                catch (Exception e) { MessageBox.Show(dialog, e.Message, "저장 중단"); }
            });
            Action update = delegate
            {
                // Save needs a real change, and outside manual mode the proposal may not be blank;
                // manual mode may empty the file.
                save.Enabled = after.Text != before.Text && (manual || !string.IsNullOrWhiteSpace(after.Text));
                info.Text = before.TextLength + "자 → " + after.TextLength + "자   ·   승인하면 이 영역만 교체합니다. 이번 실행에서 저장한 최근 작업은 이력에서 복원할 수 있습니다.";
            };
            after.TextChanged += delegate { update(); };
            update();
            layout.Controls.Add(Bar(cancel, ActionButton("변경 행 비교", delegate { Compare(dialog, before.Text, after.Text); }), save), 0, 4);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // The file is read back from disk into a fresh SourceEdit so the page shows what
                // was written. In selection mode the new text is reselected and the question
                // cleared. On failure it returns early, so the success message is not shown.
                try { SourceEdit reopened = new SourceEdit(snapshot.PathName); ActivePage.Reload(reopened); ActivateFile(); HistoryButtons(); if (!manual) { source.Select(start, after.TextLength); input.Clear(); } }
                catch (Exception e) { status.Text = "저장 후 다시 열기 실패 · " + e.Message; return; }
                status.Text = "저장했습니다. 작업 이력에서 변경을 확인할 수 있습니다.";
            }
            else
            {
                // A cancelled manual edit is copied into the editor, so the typed text stays there
                // unsaved.
                if (manual && source.Text != after.Text) source.Text = after.Text;
                status.Text = "저장을 취소했습니다. 디스크 파일은 그대로입니다.";
            }
        }
    }

    void Append(string text, Color color)
    {
        // A zero-length selection at the end makes SelectionColor apply only to the appended text.
        log.Select(log.TextLength, 0); log.SelectionColor = color; log.AppendText(text); log.ScrollToCaret();
    }

    async Task Ask()
    {
        string ask = input.Text.Trim();
        if (ask.Length == 0) return;
        input.Clear();
        if (speaker == null && current != null && MessageBox.Show(this, "부팅 폴더에 쓰기 권한이 없어 이번 실행에서만 대화할 수 있습니다.\n영구 대화를 쓰려면 win-x64.exe 스크립트가 필요합니다.\n지금 진행할까요?", "이번 실행만 대화", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Selected code is attached only when the box is checked and something is selected.
        string prompt = ask + (!include.Checked || source.SelectionLength == 0 ? "" : "\n\n선택 코드:\n```\n" + source.SelectedText + "\n```");
        Append("나: " + ask, Color.FromArgb(28, 82, 58));
        Progress(true);
        try { string reply = await RunModel(prompt, true); Append(reply, Color.Black); Append("── 응답 완료 ──", Color.Teal); }
        catch (Exception e) { Append("실패: " + e.Message + "\r\n", Color.DarkRed); if (e.Message.Contains("조각났")) { speaker = null; narration.Text = "대화 복구"; } }
        finally { Progress(false); }
    }
    /// <summary>
    /// Windows Forms and its common dialogs need the single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Workspace());
    }

    /// <summary>
    /// Each button needs an entry to move and no pending run.
    /// </summary>
    void HistoryButtons()
    {
        undo.Enabled = journal.Done.Count > 0 && pending == null;
        redo.Enabled = journal.Future.Count > 0 && pending == null;
    }

    void UpdateCurrent(Journal.Entry entry, string action = "저장")
    {
        TrackChange(entry, action);
        // Reloads every other open tab without a draft whose path a change in the entry names,
        // then rereads the open document when the entry names it, paths compared
        // case-insensitively, so the editors match disk.
        foreach (BufferPage page in tabs.TabPages.Cast<BufferPage>().Where(p => p != ActivePage && !p.Dirty && entry.Changes.Any(c => c.FileName.Equals(p.Snapshot.PathName, StringComparison.OrdinalIgnoreCase))))
            page.Reload(new SourceEdit(page.Snapshot.PathName));
        if (document != null && entry.Changes.Any(c => c.FileName.Equals(document.PathName, StringComparison.OrdinalIgnoreCase)))
            Read(document.PathName);
        HistoryButtons();
    }

    /// <summary>
    /// reverse true undoes the newest Done entry and false redoes the newest Future entry, after a
    /// confirmation whose default is No. The entry is taken before Move, so the same object is
    /// reported and rereads the file afterwards. Any failure is shown and the step ends.
    /// </summary>
    void Step(bool reverse)
    {
        if (pending != null || !ReadyOnDisk()) return;
        List<Journal.Entry> entries = reverse ? journal.Done : journal.Future;
        if (entries.Count == 0) return;
        Journal.Entry entry = entries.Last();
        string action = reverse ? "되돌리기" : "다시 실행";
        if (MessageBox.Show(this, entry + "\n\n" + entry.Paths + "\n\n이 작업을 " + action + " 하시겠습니까?", action, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            journal.Move(reverse);
            UpdateCurrent(entry, action);
            status.Text = action + " 완료   ·   " + entry;
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "작업 중단"); }
    }
}

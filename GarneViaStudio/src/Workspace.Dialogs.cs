/*
 * Builds the workspace's modal tool dialogs: work history with undo, redo and encrypted archives,
 * per-project notes, project search with previews, case-sensitive bulk replacement, AI multi-file
 * edit planning and a local Git commit review. Each dialog is made with Window, laid out with
 * PanelRows, shown modally over its owner and disposed by a using block when it returns. Notes and
 * selected code reach the main question box only through InsertDraft, which enforces one size
 * limit. File writes go through journal.Save so the history dialog can undo them. Several actions
 * refuse to run when a cached file no longer matches its hash on disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Workspace : Form
{
    // ------------------------------------------------------------- tools
    void ShowHistory()
    {
        // The history dialog reads and changes the shared journal directly, so every button that
        // changes it calls fill afterwards to rebuild the list from scratch.
        using (Form dlg = Window("작업 이력  ·  프로젝트 보관 및 복원"))
        {
            TableLayoutPanel layout = PanelRows(45, -50, -50, 50);
            dlg.Controls.Add(layout);
            layout.Controls.Add(Caption("최근 20건까지 표시합니다. 프로젝트를 열고 보관을 누르면 현재 프로젝트의 저장 이력을 암호화해 남깁니다."), 0, 0);
            ListBox items = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            RichTextBox detail = Box(true);
            layout.Controls.Add(items, 0, 1);
            layout.Controls.Add(detail, 0, 2);
            // Entries found in journal.Future are ones that were undone; every other entry shown
            // comes from journal.Done.
            items.SelectedIndexChanged += delegate
            {
                Journal.Entry entry = items.SelectedItem as Journal.Entry;
                if (entry != null) detail.Text = (journal.Future.Contains(entry) ? "되돌린 작업" : "저장된 작업") + "\n\n" + entry.Paths;
            };
            // Lists Done newest first, then Future newest first, so row 0 is the most recent save
            // when one exists; detail is cleared so an empty journal leaves no stale paths.
            Action fill = delegate
            {
                items.Items.Clear(); detail.Clear();
                foreach (Journal.Entry entry in journal.Done.AsEnumerable().Reverse().Concat(journal.Future.AsEnumerable().Reverse()))
                    items.Items.Add(entry);
                // Selecting the first row fires SelectedIndexChanged, which fills the detail pane;
                // with an empty journal nothing is selected and both panes stay empty.
                if (items.Items.Count > 0) items.SelectedIndex = 0;
            };
            fill();
            // Undo and redo call Step with true and false; the three archive buttons pass modes 0,
            // 1 and 2 to Archive together with fill, so a load can refresh this list.
            layout.Controls.Add(Bar(ActionButton("최근 저장 되돌리기", delegate { Step(true); fill(); }),
                ActionButton("다시 실행", delegate { Step(false); fill(); }),
                ActionButton("보관", delegate { Archive(0, dlg, fill); }),
                ActionButton("불러오기", delegate { Archive(1, dlg, fill); }),
                ActionButton("보관본 삭제", delegate { Archive(2, dlg, fill); }),
                ActionButton("닫기", delegate { dlg.Close(); })), 0, 3);
            dlg.ShowDialog(this);
        }
    }

    // -------------------------------------------------------------- window
    Form Window(string title)
    {
        // Child dialogs take the main form's Font and BackColor and use the green field for text,
        // so styling set there carries over.
        return new Form
        {
            Text = title, Font = Font, Size = new Size(1060, 710), MinimumSize = new Size(850, 560),
            StartPosition = FormStartPosition.CenterParent, Padding = new Padding(15),
            BackColor = BackColor, ForeColor = green
        };
    }

    Label Caption(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft };
    }

    void InsertDraft(string value)
    {
        // The limit counts UTF-8 bytes of the whole box after the newline separator is added, not
        // characters. For example, 6,000 existing bytes plus a 799-byte value gives 6,800 and is
        // accepted, while an 800-byte value gives 6,801 and throws. Korean text takes three bytes
        // per character, so far fewer characters fit. Callers catch the IOException and show its
        // message, and the input is left as it was.
        if (Encoding.UTF8.GetByteCount(input.Text + "\n" + value) > 6800)
            throw new IOException("질문과 참고 자료를 합쳐 6,800바이트 이내로 줄여 주세요.");
        input.AppendText("\n" + value);
        status.Text = "입력창에 추가했습니다. 내용을 검토한 뒤 전송하세요.";
    }

    // -------------------------------------------------------- project memory
    void Notes()
    {
        // Nothing opens while pending is set. Without a project the folder picker is offered
        // first, and the method gives up if still no folder is chosen.
        if (pending != null) return;
        if (projectRoot == null) { OpenFolder(null, EventArgs.Empty); if (projectRoot == null) return; }
        Project project = new Project(projectRoot);
        using (Form dlg = Window("프로젝트 메모  ·  " + project.Root))
        {
            TableLayoutPanel layout = PanelRows(56, -100, 56);
            dlg.Controls.Add(layout);
            layout.Controls.Add(Caption("개발 규칙과 결정 사항을 적어 두세요. 이 Windows 계정으로 암호화해 보관하며 자동으로 전송하지 않습니다.\n비우고 저장하면 메모가 삭제됩니다."), 0, 0);
            RichTextBox note = Box(false);
            // If reading the existing note fails, the message is shown and the method returns
            // before the dialog appears; the using block still disposes it.
            try { note.Text = project.Note(); }
            catch (Exception error) { MessageBox.Show(this, error.Message); return; }
            layout.Controls.Add(note, 0, 1);
            layout.Controls.Add(Bar(
                ActionButton("메모 저장", delegate
                {
                    // The dialog closes only after SaveNote succeeds, so a failed save keeps the
                    // typed text for another try.
                    try { project.SaveNote(note.Text); status.Text = "프로젝트 메모를 저장했습니다."; dlg.Close(); }
                    catch (Exception error) { MessageBox.Show(dlg, error.Message); }
                }),
                ActionButton("질문에 복사", delegate
                {
                    // The note is copied under a heading line and is subject to InsertDraft's byte
                    // limit; on failure the dialog stays open.
                    try { InsertDraft("프로젝트 메모\n" + note.Text); dlg.Close(); }
                    catch (Exception error) { MessageBox.Show(dlg, error.Message); }
                }),
                ActionButton("닫기", delegate { dlg.Close(); })), 0, 2);
            dlg.ShowDialog(this);
        }
    }

    // -------------------------------------------------------- source search
    void SearchProject()
    {
        // Requires no pending work and ReadyOnDisk to return true, then falls back to the folder
        // picker the same way Notes does.
        if (pending != null || !ReadyOnDisk()) return;
        if (projectRoot == null) { OpenFolder(null, EventArgs.Empty); if (projectRoot == null) return; }
        using (Form dlg = Window("프로젝트 검색  ·  " + projectRoot))
        using (CancellationTokenSource cancel = new CancellationTokenSource())
        {
            TableLayoutPanel layout = PanelRows(52, 32, -45, -55, 45, 52); dlg.Controls.Add(layout);
            TextBox query = new TextBox { Width = 270, Margin = new Padding(3, 8, 8, 0), MaxLength = 256 };
            TextBox replace = new TextBox { Width = 150, Margin = new Padding(3, 8, 6, 0), MaxLength = 256 };
            Label note = Caption("소스 파일을 찾고 있습니다…"); Label help = Caption("두 번 클릭하면 해당 줄로 이동합니다. 여러 줄을 체크하면 질문에 복사할 수 있습니다.");
            CheckedListBox hits = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = false, HorizontalScrollbar = true };
            RichTextBox preview = Box(true); preview.Font = source.Font; preview.WordWrap = false;
            // index stays null until a scan finishes and is reset by refresh; busy stops a second
            // scan while one runs; stats is reused in every preview header.
            Project index = null; bool busy = false; string stats = "";
            // search and scan are declared before assignment because each calls the other and the
            // buttons capture them early.
            Func<int, Task> search = null;
            Func<Task> scan = null;
            // Closing the dialog cancels the token, which stops a running Scan or
            // HighlightAsync; the token source is disposed only after ShowDialog returns.
            dlg.FormClosing += delegate { cancel.Cancel(); };
            dlg.Shown += delegate { scan(); };
            Button searchButton = ActionButton("검색", delegate { search(hits.SelectedIndex); });
            dlg.AcceptButton = searchButton;
            Button related = ActionButton("관련 코드 추천", delegate
            {
                if (index == null) return;
                // The seed is the selected hit's text if a row is selected, otherwise the main
                // editor's selection. Seeds over 5,000 characters are cut to 5,000 plus an
                // ellipsis in the goal text, while RelatedGroup receives the full seed.
                string seed = hits.SelectedIndex >= 0 ? hits.SelectedItem.ToString() : source.SelectedText;
                if (string.IsNullOrWhiteSpace(seed)) { help.Text = "검색할 기준 심볼이나 코드 줄을 선택하세요."; return; }
                string goal = "선택된 기준 코드와 같은 흐름·패턴·스타일을 사용하는 코드를 찾고, 7개 안팎의 관련 파일을 함께 고칠 계획을 세워 줘.\n기준 코드:\n" + (seed.Length > 5000 ? seed.Substring(0, 5000) + "\n…" : seed);
                try { ReviewMany(dlg, index.RelatedGroup(seed), goal); }
                catch (Exception error) { MessageBox.Show(dlg, error.Message); }
            });
            Button refresh = ActionButton("새로고침", delegate
            {
                // Ignored while a scan runs; otherwise drops the index so searches wait for the
                // fresh scan.
                if (busy) return;
                index = null; scan();
            });
            Button check = ActionButton("변경 점검", delegate { ReviewCommit(dlg); });
            // Loads the project index asynchronously, then reruns the current query so a refresh
            // keeps results in view. Any error is written to the preview and, unless the dialog is
            // closing, to the main status line, and cancels the token.
            // The finally block then closes the dialog, so a failed scan ends the search session,
            // and the search button stays disabled after cancellation.
            scan = async delegate
            {
                busy = true; searchButton.Enabled = false; note.Text = "소스 파일을 찾고 있습니다…"; hits.Items.Clear();
                try
                {
                    index = await Task.Run(() => new Project(projectRoot).Scan(cancel.Token));
                    stats = "  ·  " + index.Docs.Count + "편, " + index.TotalLines + "줄"; note.Text = index.Root + stats;
                    if (query.Text.Trim().Length > 0) await search(hits.SelectedIndex);
                }
                catch (Exception error) { if (!cancel.IsCancellationRequested) status.Text = error.Message; preview.Text = error.Message; cancel.Cancel(); }
                finally { preview.ReadOnly = true; if (cancel.IsCancellationRequested) { dlg.Close(); } searchButton.Enabled = !cancel.IsCancellationRequested; busy = false; }
            };
            search = async delegate
            {
                // With no index yet, a scan is started unless one is already running; the scan
                // reruns the query itself when it finishes, so this call just returns.
                if (index == null) { if (!busy) await scan(); return; }
                searchButton.Enabled = false; preview.Clear(); hits.Items.Clear();
                try
                {
                    // Each hit is appended through the callback; the handlers below look up
                    // index.Hits by list position, which assumes hits arrive in the order they are
                    // stored.
                    index.StartSearch(query.Text, delegate (Project.Hit hit)
                    {
                        hits.Items.Add(hit);
                        help.Text = "검색 중…  " + hits.Items.Count + "줄 / " + index.Hits.Count + "편";
                    });
                }
                catch (Exception error) { help.Text = error.Message; }
                finally { searchButton.Enabled = true; }
            };
            layout.Controls.Add(Bar(query, searchButton, related, refresh, check), 0, 0);
            layout.Controls.Add(note, 0, 1);
            layout.Controls.Add(hits, 0, 2);
            layout.Controls.Add(preview, 0, 3);
            layout.Controls.Add(help, 0, 4);
            hits.SelectedIndexChanged += async delegate
            {
                // The preview header combines the file name with the scan statistics; a
                // highlighting failure is shown in the preview instead.
                if (index == null || hits.SelectedIndex < 0) return; Project.Hit hit = index.Hits[hits.SelectedIndex];
                try { string text = await index.HighlightAsync(hit, cancel.Token); preview.Text = index.Name(hit.Doc) + stats + "\n\n" + text; }
                catch (Exception error) { preview.Text = error.Message; }
            };
            hits.DoubleClick += delegate
            {
                if (index == null || hits.SelectedIndex < 0) return;
                Project.Hit hit = index.Hits[hits.SelectedIndex]; SourceEdit doc = hit.Doc;
                // Before opening, the file must still exist and its current bytes must match the
                // bytes it was read from; any edit since the index was built forces a refresh
                // instead of jumping to a stale line.
                if (!doc.IsCurrent()) { MessageBox.Show(dlg, "검색 캐시가 디스크와 맞지 않습니다. 먼저 새로고침하세요."); return; }
                try
                {
                    Read(doc.PathName); source.Select(hit.Start, hit.Length); source.ScrollToCaret();
                    // The status bar shows the path and the hit's first line number once
                    // Read returns.
                    status.Text = doc.PathName + ":" + hit.FirstLine;
                } catch (Exception error) { MessageBox.Show(dlg, error.Message); }
            };
            Button approve = ActionButton("체크한 코드 질문에 추가", delegate
            {
                if (index == null || hits.CheckedIndices.Count == 0) return;
                // Checked rows are taken in list order and at most the first nine are used;
                // further checked rows are dropped silently.
                Project.Hit[] picked = hits.CheckedIndices.Cast<int>().Select(delegate (int i) { return index.Hits[i]; }).Take(9).ToArray();
                SourceEdit[] all = picked.Select(delegate (Project.Hit j) { return j.Doc; }).ToArray();
                // The span is inclusive: FirstLine 10 to LastLine 359 counts 350 lines and passes,
                // while LastLine 360 counts 351 and rejects the whole selection.
                if (picked.Any(delegate (Project.Hit j) { return j.LastLine - j.FirstLine + 1 > 350; })) { MessageBox.Show(dlg, "한 번에 350줄을 넘는 항목은 선택할 수 없습니다. 더 좁은 결과를 고르세요."); return; }
                // Every source file behind the selection is rehashed from disk, so copied text
                // comes only from files whose bytes still match the cache.
                if (all.Any(delegate (SourceEdit d) { return !d.IsCurrent(); })) { MessageBox.Show(dlg, "검색 캐시가 디스크와 맞지 않습니다. 새로고침하세요."); return; }
                List<string> block = new List<string>();
                // Each block starts with name:first-last followed by lines from Display.
                // FirstLine is one-based, so FirstLine 10 and LastLine 12 copy Display lines [9]
                // through [11].
                for (int n = 0; n < picked.Length; ++n)
                    block.Add(index.Name(all[n]) + ":" + picked[n].FirstLine + "-" + picked[n].LastLine + "\n" +
                        string.Join("\n", all[n].Display.Split('\n'), picked[n].FirstLine - 1, picked[n].LastLine - picked[n].FirstLine + 1));
                // Setting DialogResult closes the search dialog, and only once InsertDraft
                // accepted the text.
                try { InsertDraft(string.Join("\n", block.ToArray())); dlg.DialogResult = DialogResult.OK; }
                catch (Exception error) { MessageBox.Show(dlg, error.Message); }
            });
            Button batch = ActionButton("일괄 변경 검토", delegate
            {
                // Bulk throws for bad input or no matches and those messages are shown here; the
                // search dialog closes only when Bulk reports a save.
                if (!ReadyOnDisk() || index == null) return;
                try
                {
                    if (Bulk(dlg, index, query.Text.Trim(), replace.Text)) dlg.DialogResult = DialogResult.OK;
                }
                catch (Exception error) { MessageBox.Show(dlg, error.Message); }
            });
            Button rewrite = ActionButton("AI 여러 파일 수정", delegate
            {
                if (index == null || hits.CheckedIndices.Count == 0) return;
                // Unlike the copy button, all checked hits are passed here, with no count or line
                // limit.
                try { ReviewMany(dlg, hits.CheckedIndices.OfType<int>().Select(delegate (int i) { return index.Hits[i]; }).ToArray()); }
                catch (Exception error) { MessageBox.Show(dlg, error.Message); }
            });
            layout.Controls.Add(Bar(approve, rewrite, new Label { Text = "바꿀 값", AutoSize = true, Margin = new Padding(14,10,0,0) }, replace, batch), 0, 5);
            dlg.ShowDialog(this);
        }
    }

    /// <summary>
    /// Reviews and saves a literal replacement across project files. Returns true only when the
    /// user approved and the journal saved the changes, because only that path sets
    /// DialogResult.OK.
    /// </summary>
    bool Bulk(Form owner, Project index, string find, string value)
    {
        // A blank search term, or a replacement equal to it, is rejected before any dialog opens;
        // an empty replacement is allowed and means deletion.
        if (string.IsNullOrWhiteSpace(find) || find == value) throw new IOException("검색어와 다른 바꿀 값을 입력하세요.");
        // String.Contains compares ordinally, so matching is case-sensitive: searching Foo skips
        // files that contain only foo. Candidates come from the cached Display text, not a fresh
        // read.
        SourceEdit[] docs = index.Docs.Where(delegate (SourceEdit d) { return d.Display.Contains(find); }).ToArray();
        if (docs.Length == 0) throw new IOException("대소문자까지 일치하는 원문이 없습니다.");
        using (Form dlg = Window("일괄 변경 검토  ·  " + index.Root))
        {
            TableLayoutPanel layout = PanelRows(64, -35, -65, 54); dlg.Controls.Add(layout);
            CheckedListBox items = new CheckedListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, CheckOnClick = true };
            RichTextBox view = Box(true); view.Font = source.Font; view.WordWrap = false;
            layout.Controls.Add(Caption("원문  «" + find + "»    →    " + (value.Length == 0 ? "삭제" : "«" + value + "»") + "\n대소문자를 구분합니다. 체크한 파일 안의 모든 일치 항목이 바뀝니다. 최대 50개 파일입니다."), 0, 0);
            layout.Controls.Add(items, 0, 1); layout.Controls.Add(view, 0, 2);
            foreach (SourceEdit d in docs) items.Items.Add(index.Name(d));
            items.SelectedIndexChanged += delegate
            {
                // Each matching line appears twice: the original marked with minus, then the same
                // ordinal Replace marked with plus, numbered from one after splitting on newline.
                // Output stops with a note once more than 200,000 characters are built or a
                // matching line exceeds 8,000 characters.
                if (items.SelectedIndex < 0) return; string[] lines = docs[items.SelectedIndex].Display.Split('\n');
                StringBuilder text = new StringBuilder();
                for (int line = 0; line < lines.Length; ++line)
                {
                    if (!lines[line].Contains(find)) continue;
                    if (text.Length > 200000 || lines[line].Length > 8000) { text.AppendLine("… 긴 줄 또는 나머지 내용은 미리보기에서 생략했습니다."); break; }
                    text.AppendLine((line + 1) + "  − " + lines[line]);
                    text.AppendLine("    + " + lines[line].Replace(find, value));
                }
                view.Text = text.ToString();
            };
            // docs is non-empty here, so selecting row 0 is valid and fills the preview at once.
            items.SelectedIndex = 0;
            Button save = ActionButton("체크한 파일 저장", delegate
            {
                try
                {
                    // Between 1 and 50 files must be checked; nothing starts checked, so each file
                    // has to be chosen.
                    SourceEdit[] selected = items.CheckedIndices.Cast<int>().Select(delegate (int i) { return docs[i]; }).ToArray();
                    if (selected.Length < 1 || selected.Length > 50) throw new IOException("파일 1~50개를 체크하세요.");
                    // All replacements are computed before the confirmation prompt, so a file
                    // whose ReplaceLiteral throws stops the save before anything is written.
                    SourceEdit.Change[] changes = selected.Select(delegate (SourceEdit d) { return d.ReplaceLiteral(find, value); }).ToArray();
                    // The prompt lists at most twelve names and adds an ellipsis for the rest; No
                    // is the default button.
                    string prompt = selected.Length + "개 파일에서 «" + find + "»을(를) " + (value.Length == 0 ? "삭제" : "«" + value + "»으로 변경") + "할까요?\n\n" +
                        string.Join("\n", selected.Take(12).Select(new Func<SourceEdit, string>(index.Name))) + (selected.Length > 12 ? "\n…" : "");
                    if (MessageBox.Show(dlg, prompt, "일괄 변경 승인", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // The whole batch goes to journal.Save in one call, and UpdateCurrent receives
                    // journal.Done.Last(), the newest entry after that save.
                    journal.Save("일괄 변경", changes); UpdateCurrent(journal.Done.Last(), "저장");
                    status.Text = selected.Length + "개 파일을 저장했습니다. 이력에서 작업 단위로 복원할 수 있습니다.";
                    dlg.DialogResult = DialogResult.OK;
                }
                catch (Exception error) { MessageBox.Show(dlg, error.Message, "저장 중단"); }
            });
            layout.Controls.Add(Bar(ActionButton("취소", delegate { dlg.Close(); }), save), 0, 3);
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Opens the AI edit planning dialog for the given hits, with an optional starting instruction.
    /// It refuses to start without a selected local model and returns true only if the dialog ends
    /// with DialogResult.OK.
    /// </summary>
    bool ReviewMany(Form owner, Project.Hit[] selected, string initialGoal = "")
    {
        if (models.SelectedIndex < 0) throw new IOException("로컬 모델을 먼저 선택하세요.");
        // Proposal.Plan turns the hits into the items listed for review; the caption describes
        // each file's range as running from its first to its last checked row.
        var plan = Proposal.Plan(selected);
        using (Form win = Window("AI 수정 계획  ·  파일별 선택 행 검토"))
        using (CancellationTokenSource stop = new CancellationTokenSource())
        {
            TableLayoutPanel layout = PanelRows(38, 66, -32, 48, 32, -68, 40, 52); win.Controls.Add(layout);
            layout.Controls.Add(Caption("같은 파일의 첫 체크 행부터 마지막 체크 행까지 포함합니다. 각 파일의 범위를 확인한 뒤 제안을 생성하세요."), 0, 0);
            RichTextBox goal = Box(false); goal.MaxLength = 1200; goal.Text = initialGoal;
            layout.Controls.Add(goal, 0, 1);
            CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            foreach (Proposal item in plan) list.Items.Add(item);
            layout.Controls.Add(list, 0, 2);
            TableLayoutPanel captions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            TableLayoutPanel panes = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            foreach (TableLayoutPanel pair in new[] { captions, panes })
            {
                pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            }
            captions.Controls.Add(Caption("원본 범위"), 0, 0);
            captions.Controls.Add(Caption("수정안  ·  직접 편집 가능"), 1, 0);
            RichTextBox left = Box(true), right = Box(true);
            left.Font = right.Font = source.Font;
            left.BackColor = Color.FromArgb(255, 245, 242);
            right.BackColor = Color.FromArgb(238, 255, 241);
            panes.Controls.Add(left, 0, 0);
            panes.Controls.Add(right, 1, 0);
            layout.Controls.Add(captions, 0, 4);
            layout.Controls.Add(panes, 0, 5);
            Label info = Caption("수정 지시를 입력하고 제안 생성을 누르세요. 파일은 저장 승인 전까지 변경되지 않습니다.");
            layout.Controls.Add(info, 0, 6);
            // Row numbers can range from 1 to 600,000.
            NumericUpDown first = new NumericUpDown { Minimum = 1, Maximum = 600000, Width = 80, Margin = new Padding(4, 8, 4, 0) };
            NumericUpDown last = new NumericUpDown { Minimum = 1, Maximum = 600000, Width = 80, Margin = new Padding(4, 8, 4, 0) };
            CheckBox share = new CheckBox { Text = "선택 파일끼리 참고", AutoSize = true, Margin = new Padding(12, 10, 0, 0) };
            Button apply = ActionButton("범위 적용", null);
            Button suggest = ActionButton("함수 범위 추천", null);
            layout.Controls.Add(Bar(new Label { Text = "시작 행", AutoSize = true, Margin = new Padding(0, 10, 0, 0) }, first,
                new Label { Text = "끝 행", AutoSize = true, Margin = new Padding(5, 10, 0, 0) }, last, apply, suggest, share), 0, 3);
            list.SelectedIndex = 0;
            Button generate = ActionButton("제안 생성", null);
            // Saving starts disabled.
            Button save = ActionButton("체크한 수정안 승인 후 저장", null); save.Enabled = false;
            Button close = ActionButton("닫기", delegate { win.Close(); });
            // ProposalDialog (Workspace.SearchAndProposal.cs and Workspace.DialogHandlers.cs) holds
            // the window's state and handlers.
            ProposalDialog dialog = new ProposalDialog { owner = this, plan = plan, win = win, stop = stop, goal = goal, list = list, left = left, right = right, info = info,
                first = first, last = last, share = share, bounds = (FlowLayoutPanel)first.Parent, generate = generate, save = save, cancel = close };
            dialog.show = dialog.ShowSelected; dialog.adjust = dialog.ApplyRange;
            list.SelectedIndexChanged += dialog.SelectionChanged;
            first.ValueChanged += dialog.FirstChanged; last.ValueChanged += dialog.LastChanged;
            apply.Click += dialog.ApplyLines; suggest.Click += dialog.ApplyFunction;
            generate.Click += dialog.GenerateDrafts; save.Click += dialog.Save;
            right.TextChanged += dialog.DraftEdited;
            win.FormClosing += dialog.Closing;
            // Closing the window cancels stop, whose lifetime matches this dialog.
            win.FormClosing += delegate { stop.Cancel(); };
            layout.Controls.Add(Bar(generate, ActionButton("범위 다시 설정", dialog.Rescope), ActionButton("변경 행 비교", dialog.CompareSides), save, close), 0, 7);
            dialog.show();
            return win.ShowDialog(owner) == DialogResult.OK;
        }
    }

    // ---------------------------------------------------- history management
    void Archive(int mode, Form owner, Action refreshList)
    {
        // Works only with an open project. Mode 1 loads, mode 0 archives, and any other value
        // deletes the archive; each asks for confirmation first, with No as the default.
        if (projectRoot == null) { MessageBox.Show(owner, "프로젝트 폴더를 먼저 여세요."); return; }
        string prompt;
        switch (mode) { case 1: prompt = "현재 실행의 이력과 다시 실행 목록을 보관본으로 교체할까요? 파일은 변경되지 않습니다."; break;
            case 0: prompt = "현재 프로젝트의 저장된 작업을 암호화해 보관할까요? 기존 보관본을 덮어쓰며 되돌린 작업은 제외됩니다. 파일 원문이 포함됩니다."; break;
            default: prompt = "이 프로젝트의 디스크 보관본을 삭제할까요?"; break; }
        if (MessageBox.Show(owner, projectRoot + "\n\n" + prompt, "이력 관리", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            // HistoryVault.Save returns the count shown as archived entries.
            if (mode == 0) MessageBox.Show(owner, HistoryVault.Save(projectRoot, journal) + "건 보관 완료");
            else if (mode == 1)
            {
                List<Journal.Entry> loaded = HistoryVault.Load(projectRoot);
                // Loading replaces the in-memory history: Done takes the archived entries and
                // Future is emptied, so nothing can be redone afterwards. The list and
                // HistoryButtons are then refreshed to match; this method writes no project files.
                journal.Done.Clear(); journal.Future.Clear(); journal.Done.AddRange(loaded); refreshList(); HistoryButtons();
            }
            else { HistoryVault.Delete(projectRoot); MessageBox.Show(owner, "보관본을 삭제했습니다."); }
        }
        catch (Exception error) { MessageBox.Show(owner, error.Message, "이력 관리"); }
    }

    /// <summary>
    /// Shows the repository's staged diff and commits it locally after approval. The token source
    /// cancels itself after five minutes and also on close, which covers the diff read.
    /// </summary>
    void ReviewCommit(Form owner)
    {
        using (Form dlg = Window("로컬 Git 커밋  ·  저장소 전체의 스테이징 검토"))
        using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
        {
            TableLayoutPanel layout = PanelRows(52, -100, 70, 55); dlg.Controls.Add(layout);
            Label info = Caption("저장소 전체의 스테이징 변경을 읽는 중…"); RichTextBox diff = Box(true);
            diff.Font = source.Font; diff.WordWrap = false; RichTextBox message = Box(false); message.MaxLength = 1000;
            Button approve = ActionButton("로컬 커밋 승인", null); approve.Enabled = false;
            Button close = ActionButton("닫기", delegate { dlg.Close(); });
            layout.Controls.Add(info, 0, 0); layout.Controls.Add(diff, 0, 1); layout.Controls.Add(message, 0, 2);
            layout.Controls.Add(Bar(approve, close), 0, 3);
            // The holders of Workspace.DialogHandlers.cs read the staged state when the dialog
            // appears, keep its raw fingerprint as expected and commit exactly that state after
            // approval.
            CommitReview review = new CommitReview { cancellation = new CommitCancellation { cancel = cancel }, window = new CommitWindow { win = dlg },
                info = info, diff = diff, message = message, approve = approve, working = true, desk = this };
            dlg.FormClosing += delegate { cancel.Cancel(); };
            dlg.Shown += review.PrepareCommit;
            approve.Click += review.ApproveCommit;
            dlg.FormClosing += review.StopWhileWorking;
            dlg.ShowDialog(owner);
        }
    }
}

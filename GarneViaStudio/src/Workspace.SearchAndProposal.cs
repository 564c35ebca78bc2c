/*
 * Loads a project's source files into a searchable index off the UI thread, runs text,
 * related-file and conflict searches against it, and passes bulk replacement and review of checked
 * hits to the main form, rescanning when either reports a change. A shared busy flag keeps loading
 * and searching from overlapping, and each step that resumes after an await checks host.dlg before
 * touching controls. ProposalDialog holds the edit-proposal window's state: a selected Proposal is
 * shown with its line range, and the range can be reset to typed lines or the enclosing function.
 * Drafts are edited in place, and checked proposals are saved together as one journal entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class Workspace : Form
{
    // 검색 창의 상태와 이벤트 처리.
    sealed class SearchPage
    {
        public Workspace main;
        public TaskWindow host;
        public (string root, CancellationTokenSource cancel) session;
        public Project index;
        public bool busy;
        public string stats;
        public TextBox query, replace;
        public CheckedListBox hits;
        public RichTextBox preview;
        public Label note, help;
        public Func<Task> scan;

    async Task BuildIndex()
    {
        // A load requested while another operation runs is dropped, not queued.
        if (busy) return;
        // Clearing index first makes Search return early until the new project is assigned.
        index = null; busy = true; hits.Items.Clear(); preview.Clear();
        note.Text = "소스 파일을 읽는 중…";
        Project loaded;
        try
        {
            // The token is read here on the UI thread, so the background load observes
            // cancellation through session.cancel.
            CancellationToken token = session.cancel.Token;
            loaded = await Task.Run(() => new Project(session.root).Scan(token));
        }
        catch (Exception ex) { if (!host.dlg.IsDisposed) note.Text = ex.Message; return; }
        finally { busy = false; }
        if (host.dlg.IsDisposed) return;                        // 파일을 읽는 중 창을 닫은 경우
        index = loaded;
        // Cached so Search can append its count, e.g. Docs.Count 120 and Skipped 3 give "… · 120개
        // 파일 · 읽기 제외 3개".
        stats = index.Branch + "   ·   " + index.Docs.Count + "개 파일" +
                    (index.Limited ? " (일부만 검색)" : "") + "   ·   읽기 제외 " + index.Skipped + "개";
        note.Text = stats;
        if (query.TextLength > 0) await Search(0);              // 이미 입력한 내용을 새 인덱스에 적용
    }

    async void BuildIndexer() { query.Focus(); await scan(); }
    async void Search() { await Search(0); }

    /// <summary>
    /// Find runs on a worker with local copies of the text and project, so a rebuild that replaces
    /// index cannot change the project mid-search.
    /// </summary>
    async Task Search(int mode)   // 1 = 관련 파일, 2 = 충돌·변경 점검, 그 외 = 전체 글자 찾기
    {
        if (index == null || busy) return;
        // Disabling query prevents edits during the search, and busy blocks BuildIndex and other
        // searches until the finally block.
        busy = true; query.Enabled = false; hits.Items.Clear(); preview.Clear();
        try
        {
            string term = query.Text; Project p = index;
            List<Project.Hit> found = await Task.Run(() => p.Find(term, mode));
            if (host.dlg.IsDisposed) return;                    // 검색하는 동안 창을 닫음
            hits.BeginUpdate();
            foreach (var h in found) hits.Items.Add(h);
            hits.EndUpdate();
            // Selecting only when there are hits avoids setting index 0 on an empty list, which
            // throws.
            if (found.Count > 0) hits.SelectedIndex = 0;
            help.Text = mode == 2 ? "충돌 표시, Git 변경·신규 파일, 줄 끝 공백 순으로 최대 300개를 표시합니다."
                                  : "두 번 클릭하면 해당 줄로 이동합니다. 체크한 줄은 질문에 추가할 수 있습니다.";
            note.Text = stats + "   ·   " + found.Count + (mode == 1 ? "개 관련 파일 (경로·선언·본문 순위)" : "개 결과 (최대 300행)");
        }
        catch (Exception ex) { if (!host.dlg.IsDisposed) note.Text = ex.Message; }
        finally { busy = false; if (!host.dlg.IsDisposed) query.Enabled = true; }
    }

    // 검색어가 비어 있으면 질문 입력의 앞부분으로 관련 파일을 찾습니다.
    async void Related()
    {
        // Example: a 1,000-character question fills the query with its first 256 characters, and a
        // 100-character one with all 100.
        if (query.TextLength == 0) query.Text = main.input.Text.Substring(0, Math.Min(main.input.TextLength, 256));
        await Search(1);
    }

    async void Rescan() { await scan(); }

    // 인덱스를 새로 읽은 뒤 충돌·변경 점검을 실행합니다.
    async void Check()
    {
        // Returning here means neither the rescan nor the check starts during another operation.
        if (busy) return;
        await scan();
        if (!host.dlg.IsDisposed) await Search(2);
    }

    // 모든 수정안을 차례로 만든 뒤 파일 단위로 동시에 반영합니다.
    async void Bulk()
    {
        if (index == null || busy) return;
        // A rescan happens only when main.Bulk returns true, and on an exception the current index
        // is kept.
        try { if (main.Bulk(host.dlg, index, query.Text, replace.Text)) await scan(); }
        catch (Exception ex) { MessageBox.Show(host.dlg, ex.Message, "변경 중단"); }
    }

    // 체크한 결과 줄을 한 번에 검토합니다.
    async void Review()
    {
        if (index == null || busy) return;
        try { if (main.ReviewMany(host.dlg, hits.CheckedItems.Cast<Project.Hit>().ToArray(), "")) await scan(); }
        catch (Exception ex) { MessageBox.Show(host.dlg, ex.Message, "선택 확인"); }
    }
    }

    // 수정안 창의 상태와 이벤트 처리.
    sealed partial class ProposalDialog
    {
        public Workspace owner;
        public Proposal[] plan;
        public Form win;
        /// <summary>
        /// Cancelled by Closing when the window is closed during generation.
        /// </summary>
        public CancellationTokenSource stop;
        public RichTextBox goal;
        public CheckedListBox list;
        public RichTextBox left;
        public RichTextBox right;
        public Label info;
        public bool generating;
        /// <summary>
        /// True while ShowSelected fills the controls, so the change handlers ignore those
        /// programmatic updates.
        /// </summary>
        public bool changing;
        public NumericUpDown first;
        public NumericUpDown last;
        public CheckBox share;
        public FlowLayoutPanel bounds;
        /// <summary>
        /// Set only by user changes to the range spinners, and cleared whenever a proposal is
        /// shown.
        /// </summary>
        public bool dirty;
        public Action show;
        public Action<bool> adjust;
        public Button generate;
        public Button save;
        public Button cancel;

        public void CloseWindow(object sender, EventArgs e) { win.Close(); }

        public void FirstChanged(object sender, EventArgs e) { if (!changing) dirty = true; }
        public void LastChanged(object sender, EventArgs e) { if (!changing) dirty = true; }

        public void ShowSelected()
        {
            Proposal p = list.SelectedItem as Proposal;
            if (p == null) return;
            changing = true;
            // A NumericUpDown throws if the value falls outside its Minimum and Maximum.
            first.Value = p.First;
            last.Value = p.Last;
            dirty = false;
            left.Text = p.Original;
            right.Text = p.Draft ?? "";
            // A null Draft means no proposal text exists yet, so editing stays blocked then and
            // during generation.
            right.ReadOnly = generating || p.Draft == null;
            changing = false;
        }

        // auto = 함수 전체, 아니면 입력한 줄 범위
        public void ApplyRange(bool auto)
        {
            Proposal p = list.SelectedItem as Proposal;
            if (p == null) return;
            try
            {
                // Both branches yield a pair of first and last lines, and Range may throw, in
                // which case the message goes to info.
                int[] range = auto ? ScopeFinder.Function(p.Hit.Relative, p.Lines, p.Hit.Line)
                                   : new[] { (int)first.Value, (int)last.Value };
                p.Range(range[0], range[1]);
                // The same object is removed and reinserted at the same index so the list shows
                // its text again after Range.
                int at = list.SelectedIndex;
                bool picked = list.GetItemChecked(at);
                list.Items.RemoveAt(at);
                list.Items.Insert(at, p);
                list.SetItemChecked(at, picked);
                list.SelectedIndex = at;
                show();
                info.Text = "선택한 범위 전체를 바꿉니다. 왼쪽에서 원본을 확인하세요.";
            }
            catch (Exception ex) { info.Text = ex.Message; }
        }

        public void ApplyLines(object sender, EventArgs e) { adjust(false); }
        public void ApplyFunction(object sender, EventArgs e) { adjust(true); }
        public void SelectionChanged(object sender, EventArgs e) { show(); }

        public void DraftEdited(object sender, EventArgs e)
        {
            // Typing goes straight into the selected Proposal's Draft, so edits survive switching
            // between items.
            if (!changing && !right.ReadOnly) ((Proposal)list.SelectedItem).Draft = right.Text;
        }

        public void Closing(object sender, FormClosingEventArgs e)
        {
            // Closing during generation becomes a cancel request, and the window stays open until
            // it is closed again.
            if (generating)
            {
                e.Cancel = true;
                stop.Cancel();
                info.Text = "생성을 중지하는 중입니다.";
            }
        }

        public void Save(object sender, EventArgs e)
        {
            try
            {
                Proposal[] picked = list.CheckedItems.Cast<Proposal>().ToArray();
                if (picked.Length == 0) throw new IOException("저장할 파일을 체크하세요.");
                // Every picked proposal is prepared before the confirmation, so one failure aborts
                // in the catch before anything is asked or written.
                SourceEdit.Change[] changes = picked.Select(x => x.Prepare()).ToArray();
                if (MessageBox.Show(win, string.Join("\n", picked.Select(x => x.ToString())) + "\n\n위 수정안을 한 작업으로 저장할까요?",
                        "최종 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // All changes go into a single journal entry, which UpdateCurrent then receives as
                // the last Done item.
                owner.journal.Save("AI 수정", changes);
                owner.UpdateCurrent(owner.journal.Done.Last(), "저장");
                owner.status.Text = changes.Length + "개 파일 저장 완료   ·   빌드 및 테스트에서 확인하세요.";
                win.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show(win, ex.Message, "저장 중단"); }
        }

        public void Rescope(object sender, EventArgs e)
        {
            if (generating) return;
            if (plan.Any(p => p.Draft != null) &&
                MessageBox.Show(win, "현재 제안을 버리고 범위를 다시 설정할까요?", "범위 변경", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Index i addresses both plan and list, so both must hold the same proposals in the
            // same order.
            for (int i = 0; i < plan.Length; i++)
            {
                plan[i].Draft = null;
                list.SetItemChecked(i, false);
            }
            // Saving stays off and the goal and range become editable again until proposals are
            // regenerated.
            save.Enabled = false;
            goal.ReadOnly = false;
            bounds.Enabled = true;
            show();
            info.Text = "범위를 확인하고 제안을 다시 생성하세요.";
        }

        public void CompareSides(object sender, EventArgs e)
        {
            // The texts are compared as they appear in the panes, including unsaved typing on the
            // right.
            owner.Compare(win, left.Text, right.Text);
        }
    }
}

/*
 * Runs a work-planning dialog over one project: the first search scans the project and builds a
 * link map off the UI thread, and later searches rank or list files from that cached index. The
 * file list mirrors `listed` by position, and its check marks edit the plan's reference names.
 * Suggesting steps needs a finished search, because it uses `index` and `map`, and it feeds the
 * checked files' context to `WorkPlan.Generate`. The `dirty` flag blocks export, sending a step
 * and opening a file until the plan is saved. The `busy` flag makes a close request cancel running
 * work, and that work's `finally` block then closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarneViaStudio;

partial class Workspace : Form {
    private sealed partial class PlanEditor {
        public void Present(List<SourceEdit> docs) {
            listed = docs;
            // While `loading` is set, `ToggleReference` ignores check changes, so rebuilding the
            // list never edits references or marks the plan dirty.
            loading = true;
            filesBox.Items.Clear(); detail.Clear();
            foreach (var doc in listed)
                filesBox.Items.Add(index.Name(doc), context.plan.References.Contains(index.Name(doc)));
            if (listed.Count > 0) filesBox.SelectedIndex = 0;
            // Shows the branch, the total file count and the shown count, and adds a suffix when
            // `index.Limited` is set.
            tally.Text = index.Branch + "  ·  " + index.Docs.Count + "개 중 " + docs.Count + "개 표시" + (index.Limited ? " (일부)" : "");
            loading = false;
        }

        public void ShowDetail(object sender, EventArgs e) {
            if (filesBox.SelectedIndex >= 0) detail.Text = map.Describe(listed[filesBox.SelectedIndex]);
        }

        /// <summary>
        /// Removing first and adding back only on Checked means checking adds the name and
        /// unchecking drops it.
        /// </summary>
        public void ToggleReference(object s, ItemCheckEventArgs e) {
            if (loading) return;
            string name = index.Name(listed[e.Index]);
            context.plan.References.Remove(name);
            if (e.NewValue == CheckState.Checked) context.plan.References.Add(name);
            dirty = true;
        }

        public async Task Search() {
            working(true);
            try {
                string term = goal.Text.Trim();
                var token = stopper.stop.Token;
                // The scan and the link map are built only once. `index` is set only after both
                // succeed, so a failed build leaves it null and the next search tries again.
                if (index == null) {
                    var scanned = await Task.Run(() => new Project(context.root).Scan(token));
                    map = await Task.Run(() => new LinkMap(scanned, token));
                    index = scanned;
                }
                // An empty term lists the first 150 files by name. Otherwise the 30 best-ranked
                // matches are shown.
                List<SourceEdit> docs = await Task.Run(() => term.Length == 0
                    ? index.Docs.OrderBy(d => index.Name(d)).Take(150).ToList()
                    : RepoMap.RankRelevant(index, term, 30).Select(h => h.Doc).ToList());
                if (docs.Count == 0) docs = index.Docs.Take(80).ToList();
                // Checked references come first, and `Distinct` drops repeats. With references [A]
                // and results [B, A], the list is [A, B], so checked files stay visible even when
                // the search misses them.
                Present(index.Docs.Where(d => context.plan.References.Contains(index.Name(d))).Concat(docs).Distinct().ToList());
            } catch (Exception e) { info.Text = e.Message; }
            finally {
                working(false);
                // `ConfirmClose` cancels a close made while busy and only requests a stop, so the
                // window is closed here once the work ends.
                if (stopper.stop.IsCancellationRequested) dialog.win.Close();
            }
        }

        public async void FindClicked(object sender, EventArgs e) {
            await Search();
        }

        public async void RefreshClicked(object sender, EventArgs e) {
            await Search();
        }

        public async void SuggestSteps(object sender, EventArgs e) {
            if (context.owner.models.SelectedIndex < 0 || index == null || goal.Text.Trim().Length == 0) {
                info.Text = "목표와 프로젝트, 로컬 모델을 확인하세요.";
                return;
            }
            // The user is asked before replacing steps only when steps already exist.
            if (context.plan.Steps.Count != 0 && MessageBox.Show(dialog.win, "단계와 체크 상태를 새 제안으로 바꿀까요? 저장 전까지 보관본은 유지됩니다.", "계획 생성", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            working(true); info.Text = "로컬 AI가 순서를 제안하고 있습니다…";
            try {
                // Checked positions map into `listed`, which `Present` keeps aligned with the list
                // items.
                SourceEdit[] references = filesBox.CheckedIndices.Cast<int>().Select(i => listed[i]).ToArray();
                if (references.Any(d => !d.IsCurrent())) throw new IOException("참고 파일이 바뀌었습니다. 계획 창을 다시 여세요.");
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(stopper.stop.Token)) {
                    // The linked source stops generation after four minutes or when the dialog's
                    // stop token is cancelled, whichever comes first.
                    limit.CancelAfter(TimeSpan.FromMinutes(4));
                    context.plan.Steps = await WorkPlan.Generate(context.owner.models.Text, goal.Text.Trim(), map.Context(references), limit.Token);
                }
                // The old completion marks are cleared because they belonged to the replaced
                // steps.
                context.plan.Completed.Clear();
                dirty = true;
                refreshSteps();
                info.Text = "단계를 선택하고 아래에서 수정한 뒤 저장하세요. 계획만으로 명령이 실행되지는 않습니다.";
            } catch (Exception ex) { info.Text = "계획 생성 중단 · " + ex.Message; }
            finally {
                working(false);
                if (stopper.stop.IsCancellationRequested) dialog.win.Close();
            }
        }

        public void SavePlan(object sender, EventArgs e) {
            context.plan.Goal = goal.Text.Trim();
            // Saving is refused when the goal is empty or any step is blank.
            if (context.plan.Goal.Length == 0 || context.plan.Steps.Any(string.IsNullOrWhiteSpace)) {
                info.Text = "목표와 각 단계에 내용을 입력하세요.";
                return;
            }
            try {
                context.plan.Save(context.root);
                dirty = false;
                context.owner.RefreshPlanBadge();
                info.Text = "현재 Windows 계정으로 암호화해 저장했습니다.";
            } catch (Exception ex) { MessageBox.Show(dialog.win, ex.Message); }
        }

        public void ExportReport(object sender, EventArgs e) {
            // Export needs a saved, non-empty plan. The report is written as plain UTF-8 text,
            // without encryption.
            if (dirty || context.plan.Goal.Length == 0) {
                info.Text = "먼저 계획을 저장하세요.";
                return;
            }
            using (var dialog = new SaveFileDialog { Filter = "일반 텍스트 보고서 (*.md)|*.md", FileName = "GarneVia-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".md", Title = "목표와 파일명, 작업 기록을 암호화 없이 저장합니다" }) {
                if (dialog.ShowDialog(this.dialog.win) != DialogResult.OK) return;
                try {
                    File.WriteAllText(dialog.FileName, context.plan.Report(context.root), Encoding.UTF8);
                    info.Text = "보고서를 저장했습니다.";
                } catch (Exception ex) { MessageBox.Show(this.dialog.win, ex.Message); }
            }
        }

        public void DeletePlan(object sender, EventArgs e) {
            if (MessageBox.Show(dialog.win, "현재 프로젝트의 계획과 작업 기록을 삭제할까요?", "계획 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try {
                WorkPlan.Clear(context.root);
                context.plan = new WorkPlan();
                goal.Clear();
                refreshSteps();
                // The list is presented again so its check marks follow the new plan, which starts
                // with no references.
                if (index != null) Present(listed);
                dirty = false;
                context.owner.RefreshPlanBadge();
                info.Text = "계획을 삭제했습니다.";
            } catch (Exception ex) { MessageBox.Show(dialog.win, ex.Message); }
        }

        public void SendStep(object sender, EventArgs e) {
            // A step is sent only from a saved plan, so the main window receives text that matches
            // what was stored.
            if (tasks.SelectedIndex < 0 || dirty) {
                info.Text = "계획을 저장하고 단계를 선택하세요.";
                return;
            }
            try {
                context.owner.InsertDraft(context.plan.Goal + "\n현재 단계  " + context.plan.Steps[tasks.SelectedIndex]);
                dialog.win.Close();
            } catch (Exception ex) { MessageBox.Show(dialog.win, ex.Message); }
        }

        public void OpenFile(object sender, EventArgs e) {
            if (filesBox.SelectedIndex < 0 || dirty) {
                info.Text = "계획 변경 사항을 저장하고 파일을 선택하세요.";
                return;
            }
            try {
                context.owner.Read(listed[filesBox.SelectedIndex].PathName);
                dialog.win.Close();
            } catch (Exception ex) { MessageBox.Show(dialog.win, ex.Message); }
        }

        public void ConfirmClose(object s, FormClosingEventArgs e) {
            // While busy, closing is refused and a stop is requested instead.
            if (busy) {
                e.Cancel = true;
                stopper.stop.Cancel();
                return;
            }
            if (dirty && MessageBox.Show(dialog.win, "저장하지 않은 변경 내용을 버리고 닫을까요?", "작업 계획", MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true;
            // A close that a stop request deferred and the user then declined leaves the window
            // open, so later work gets a fresh stop token.
            if (e.Cancel && stopper.stop.IsCancellationRequested) { stopper.stop.Dispose(); stopper.stop = new CancellationTokenSource(); }
        }
    }
}

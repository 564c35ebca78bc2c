using System.Linq;

internal partial class Workspace : System.Windows.Forms.Form
{
    private void Planner()
    {
        // The context is created before the guard checks so that its owner is set from the start.
        // It is filled in only once the project root and the saved plan are known.
        PlanContext context = new PlanContext();
        context.owner = this;
        // The planner opens only when nothing is pending and ReadyOnDisk returns true. Otherwise
        // it returns silently, with no message.
        if (pending != null || !ReadyOnDisk())
        {
            return;
        }
        if (projectRoot == null)
        {
            // With no project open, the folder picker runs first. The root is checked again
            // because the picker can finish without setting projectRoot, and then the planner is
            // abandoned.
            OpenFolder(null, System.EventArgs.Empty);
            if (projectRoot == null)
            {
                return;
            }
        }
        context.root = projectRoot;
        try
        {
            // A null result from WorkPlan.Load becomes an empty WorkPlan, so later code can always
            // read context.plan. A load failure is shown in a message box titled with a "cannot
            // read saved plan" notice, and no dialog is built.
            context.plan = WorkPlan.Load(context.root) ?? new WorkPlan();
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(this, ex.Message, "보관한 계획을 읽을 수 없습니다.");
            return;
        }
        PlanDialog dialog = new PlanDialog();
        dialog.context = context;
        dialog.win = Window("작업 계획  ·  " + context.root);
        try
        {
            // This CancellationTokenSource belongs to this method and reaches the page only
            // through cancel. The inner finally disposes it after ShowDialog returns, so work
            // started from the dialog must not outlive the window.
            PlanStop cancel = new PlanStop();
            cancel.stop = new System.Threading.CancellationTokenSource();
            try
            {
                PlanEditor page = new PlanEditor();
                page.stopper = cancel;
                page.dialog = dialog;
                page.context = context;
                dialog.win.Size = new System.Drawing.Size(1140, 780);

                // Six row entries match the six rows filled below: caption 0, goal 1, top buttons
                // 2, split area 3, info caption 4, bottom buttons 5.
                System.Windows.Forms.TableLayoutPanel layout = PanelRows(new int[] { 38, 60, 49, -100, 36, 52 });
                dialog.win.Controls.Add(layout);
                layout.Controls.Add(Caption("목표를 입력해 관련 파일을 찾으세요. 체크한 파일의 경로·선언 이름·참조 관계와 목표만 로컬 AI에 전달합니다."), 0, 0);

                page.goal = Box(false);
                // The goal box starts with the saved plan's goal. It is limited to 500 characters.
                page.goal.Text = context.plan.Goal;
                page.goal.MaxLength = 500;
                layout.Controls.Add(page.goal, 0, 1);

                // These buttons are created with no handler. Their Click events are wired further
                // down, once every page field exists.
                page.rank = ActionButton("관련 파일 찾기", null);
                page.ai = ActionButton("AI 계획 생성", null);
                page.add = ActionButton("단계 추가", null);
                page.remove = ActionButton("단계 삭제", null);
                page.use = ActionButton("선택 단계를 질문에 추가", null);
                layout.Controls.Add(Bar(new System.Windows.Forms.Control[] { page.rank, page.ai, page.add, page.remove, page.use }), 0, 2);

                // Width is set before SplitterDistance, so the distance fits. 445 is at least
                // Panel1MinSize 280, and 1080 − 445 − 8 leaves 627 for panel 2, above its 350
                // minimum. The combined minimum of 280 + 8 + 350 = 638 stays inside 1080.
                System.Windows.Forms.SplitContainer split = new System.Windows.Forms.SplitContainer
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Width = 1080,
                    SplitterDistance = 445,
                    SplitterWidth = 8,
                    Panel1MinSize = 280,
                    Panel2MinSize = 350
                };
                layout.Controls.Add(split, 0, 3);

                // The left column holds, in row order, the file tally, the checkable file list, a
                // structure caption and the detail box. The right column holds the header, the
                // step list, the stage editor, the log caption and the event log.
                System.Windows.Forms.TableLayoutPanel left = PanelRows(new int[] { 32, -52, 34, -48 });
                System.Windows.Forms.TableLayoutPanel right = PanelRows(new int[] { 36, -48, 72, 32, -52 });
                split.Panel1.Controls.Add(left);
                split.Panel2.Controls.Add(right);

                page.filesBox = new System.Windows.Forms.CheckedListBox { Dock = System.Windows.Forms.DockStyle.Fill, HorizontalScrollbar = true };
                page.detail = Box(true);
                page.tally = Caption("프로젝트를 읽는 중…");
                left.Controls.Add(page.tally, 0, 0);
                left.Controls.Add(page.filesBox, 0, 1);
                left.Controls.Add(Caption("파일 구조  ·  JS, TS, Python 참조 추정"), 0, 2);
                left.Controls.Add(page.detail, 0, 3);

                page.tasks = new System.Windows.Forms.CheckedListBox { Dock = System.Windows.Forms.DockStyle.Fill, HorizontalScrollbar = true };
                page.progress = new System.Windows.Forms.ProgressBar { Dock = System.Windows.Forms.DockStyle.Fill };
                page.stage = Box(false);
                page.stage.MaxLength = 400;
                page.events = Box(true);
                page.count = Caption("");

                // The header gives the step count a fixed 185-pixel column. The progress bar takes
                // the remaining width.
                System.Windows.Forms.TableLayoutPanel header = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
                header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 185f));
                header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                header.Controls.Add(page.count, 0, 0);
                header.Controls.Add(page.progress, 1, 0);

                right.Controls.Add(header, 0, 0);
                right.Controls.Add(page.tasks, 0, 1);
                right.Controls.Add(page.stage, 0, 2);
                right.Controls.Add(Caption("저장·검증 기록  ·  최근 100건"), 0, 3);
                right.Controls.Add(page.events, 0, 4);

                page.info = Caption("계획을 저장하면 이 프로젝트의 파일 저장, 복원, 작업명과 종료 코드가 기록됩니다.");
                layout.Controls.Add(page.info, 0, 4);

                page.save = ActionButton("계획 저장", null);
                page.report = ActionButton("보고서 내보내기", null);
                page.erase = ActionButton("계획 삭제", null);
                page.open = ActionButton("선택 파일 열기", null);
                // Close is the only button that gets its handler at creation, from the dialog
                // itself.
                page.close = ActionButton("닫기", dialog.CloseWindow);
                layout.Controls.Add(Bar(new System.Windows.Forms.Control[] { page.save, page.report, page.open, page.erase, page.close }), 0, 5);

                // Page state is reset before any event handler is attached. Handlers that fire
                // during setup therefore see no index, no map and clear busy, dirty and loading
                // flags.
                page.index = null;
                page.map = null;
                page.busy = false;
                page.dirty = false;
                page.loading = false;
                page.listed = new System.Collections.Generic.List<SourceEdit>();
                // These delegate fields point back at the page's own methods. They are assigned
                // before the first refreshSteps call and before any handler that might use them.
                page.working = page.SetWorking;
                page.refreshCount = page.RefreshCount;
                page.refreshSteps = page.RefreshSteps;
                page.tasks.SelectedIndexChanged += page.StepSelected;
                page.tasks.ItemCheck += page.StepChecked;
                page.stage.TextChanged += page.StepEdited;
                page.goal.TextChanged += page.Edited;
                // This first refresh runs after the step-list and stage handlers are attached, so
                // those handlers are already live while it runs.
                page.refreshSteps();
                page.add.Click += page.AddStep;
                page.remove.Click += page.RemoveStep;
                page.present = page.Present;
                page.filesBox.SelectedIndexChanged += page.ShowDetail;
                page.filesBox.ItemCheck += page.ToggleReference;
                page.search = page.Search;
                // Shown is hooked before ShowDialog, so the page's start-up work runs once the
                // window first appears.
                dialog.win.Shown += page.RefreshClicked;
                page.rank.Click += page.FindClicked;
                page.ai.Click += page.SuggestSteps;
                page.save.Click += page.SavePlan;
                page.report.Click += page.ExportReport;
                page.erase.Click += page.DeletePlan;
                page.use.Click += page.SendStep;
                page.open.Click += page.OpenFile;
                dialog.win.FormClosing += page.ConfirmClose;
                // ShowDialog blocks here until the window closes, with Workspace as its owner.
                // FormClosing is attached just before this, so the page can act when the window
                // closes.
                dialog.win.ShowDialog(this);
            }
            finally
            {
                if (cancel.stop != null)
                {
                    cancel.stop.Dispose();
                }
            }
        }
        finally
        {
            if (dialog.win != null)
            {
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here even if building the layout threw.
                dialog.win.Dispose();
            }
        }
    }

    public static string SpokenText(string value)
    {
        string text = System.Text.RegularExpressions.Regex.Replace(value, "\\x60\\x60\\x60[\\s\\S]*?(?:\\x60\\x60\\x60|$)", " 코드 블록은 화면에서 확인하세요. ");
        text = System.Text.RegularExpressions.Regex.Replace(text, "https?://\\S+", " 링크 ");
        text = System.Text.RegularExpressions.Regex.Replace(text, "[\\x60*#]+", " ");
        text = System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ").Trim();
        return text.Substring(0, System.Math.Min(4000, text.Length));
    }

    private static object Voice()
    {
        // GetTypeFromProgID with throwOnError true throws when SAPI.SpVoice is not registered. The
        // caller catches that and shows a voice/device hint.
        dynamic voice = System.Activator.CreateInstance(System.Type.GetTypeFromProgID("SAPI.SpVoice", true));
        dynamic voices = voice.GetVoices("Language=412", "");
        if (voices.Count > 0)
        {
            // The first voice matching the filter is used. When none match, the voice keeps its
            // default.
            voice.Voice = voices.Item(0);
        }
        return voice;
    }

    private void SpeechControls(System.Windows.Forms.TableLayoutPanel panel)
    {
        narration = ActionButton("답변 읽기", null);
        // The timer doubles as the "speaking" flag. While it runs, the button acts as a stop
        // button, and every 350 ms the tick polls WaitUntilDone(0) to see whether playback has
        // finished.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 350 };
        // stop issues an empty Speak to the same voice and swallows any failure. Because the
        // failure is swallowed, the timer is always stopped and the button label is always reset
        // to "read answer".
        System.Action stop = () =>
        {
            timer.Stop();
            try
            {
                if (speaker != null)
                {
                    ((dynamic)speaker).Speak("", 19);
                }
            }
            catch (System.Exception)
            {
            }
            narration.Text = "답변 읽기";
        };
        narration.Click += (sender, e) =>
        {
            if (timer.Enabled)
            {
                stop();
                return;
            }
            // Text selected in the chat log takes priority. Otherwise the newest assistant message
            // in history is read. After history is cleared, nothing is found and the hint is shown
            // instead.
            string text = log.SelectionLength > 0
                ? log.SelectedText
                : history.Where(m => m.role == "assistant").Select(m => m.content).LastOrDefault();
            if (string.IsNullOrWhiteSpace(text))
            {
                status.Text = "답변을 받은 뒤 누르거나 대화창에서 읽을 문장을 선택하세요.";
                return;
            }
            try
            {
                if (speaker == null)
                {
                    // The voice object is created on first use and kept in speaker, so later
                    // readings reuse it.
                    speaker = Voice();
                }
                ((dynamic)speaker).Speak(SpokenText(text), 19);
                narration.Text = "읽기 중지";
                timer.Start();
            }
            catch (System.Exception)
            {
                stop();
                status.Text = "Windows 음성과 재생 장치를 확인하세요.";
            }
        };
        timer.Tick += (sender, e) =>
        {
            try
            {
                if (((dynamic)speaker).WaitUntilDone(0))
                {
                    stop();
                }
            }
            catch (System.Exception)
            {
                stop();
            }
        };
        // Clearing the chat also ends any reading in progress.
        clear.Click += (sender, e) => stop();
        FormClosed += (sender, e) =>
        {
            stop();
            // When the form closes, playback is stopped and the timer is disposed, so no tick can
            // reach a voice after the form is gone.
            timer.Dispose();
        };
        panel.Controls.Add(Bar(new System.Windows.Forms.Control[]
        {
            narration,
            ActionButton("받아쓰기 안내", (sender, e) =>
            {
                // The dictation guide does nothing while a request is pending. Otherwise it only
                // focuses the input box and shows guidance; it never starts dictation or sends
                // anything.
                if (pending != null)
                {
                    return;
                }
                input.Focus();
                status.Text = "입력창에서 Win + H를 눌러 Windows 받아쓰기를 시작하세요. 입력을 검토한 뒤 직접 전송하세요.";
            }),
            activity
        }), 0, 0);
    }

    private void ClearClick(object sender, System.EventArgs e)
    {
        // Removing history and the log together keeps the displayed chat and the remembered
        // messages in step. The include box is unchecked as well.
        history.Clear();
        log.Clear();
        input.Clear();
        include.Checked = false;
    }

    private void HomePageClick(object sender, System.EventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the shell's default handler. Any launch failure
            // appears in the status bar instead of being thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.product-home.example/app.html") { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            status.Text = ex.Message;
        }
    }

    private void WorkspaceKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (e.Control && e.Shift && e.KeyCode == System.Windows.Forms.Keys.F)
        {
            // SuppressKeyPress keeps the Ctrl+Shift+F keystroke from also reaching the focused
            // control.
            e.SuppressKeyPress = true;
            SearchProject();
        }
    }

    /// <summary>
    /// Each of these handlers forwards to one workspace action with no extra checks. Any guards
    /// live in the called methods, as in Planner.
    /// </summary>
    private void PlannerClick(object sender, System.EventArgs e)
    {
        Planner();
    }

    private void StepClick(object sender, System.EventArgs e)
    {
        Step(false);
    }

    private void SearchClick(object sender, System.EventArgs e)
    {
        SearchProject();
    }

    private void NotesClick(object sender, System.EventArgs e)
    {
        Notes();
    }

    private void HistoryClick(object sender, System.EventArgs e)
    {
        ShowHistory();
    }

    private void VerifyClick(object sender, System.EventArgs e)
    {
        VerifyProject();
    }
}

/*
 * Implements the workspace form's behaviour: it loads a project index, lists the models on the
 * local server, streams chat answers, requests rewrites of selected code, and runs a modal project
 * search. The field pending is the shared single-flight guard. AskAsync and RewriteSelectionAsync
 * refuse to start while it is set, and each clears it in its finally block. Chat turns accumulate
 * in history. Source selections are attached to one prompt only and are never stored there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>Developer desk for a project map, explicit AI context, and guarded source suggestions.</summary>
internal partial class Workspace : Form {
  /// <summary>
  /// Tab that pairs an editor with the SourceEdit snapshot it was loaded from. The dirty state
  /// always comes from comparing the two texts.
  /// </summary>
  sealed class BufferPage : TabPage {
    public SourceEdit Snapshot; public RichTextBox Editor = Box(true); public bool Dirty;
    /// <summary>
    /// The text is assigned before ClearUndo so that loading cannot be undone. The TextChanged hook
    /// is attached after that assignment, and Sync runs once by hand to set the first title.
    /// MaxLength caps the editor at 524288 characters.
    /// </summary>
    public BufferPage(SourceEdit doc) { Snapshot = doc; ToolTipText = doc.PathName; Padding = new Padding(9); BackColor = Color.White; Editor.Font = new Font("Consolas",11f); Editor.ForeColor = Color.FromArgb(27,44,54); Editor.AcceptsTab = true; Editor.WordWrap = false; Editor.MaxLength = 512*1024; Controls.Add(Editor); Editor.Text = doc.Display; Editor.ClearUndo(); Editor.TextChanged += delegate { Sync(); }; Sync(); }
    /// <summary>
    /// Dirty is a full text comparison, so typing a change and then reverting it clears the marker
    /// again. Ampersands are doubled so that the tab shows them literally instead of treating them
    /// as mnemonics.
    /// </summary>
    public void Sync() { Dirty = Editor.Text != Snapshot.Display; Text = (Dirty?"●  ":"") + Path.GetFileName(Snapshot.PathName).Replace("&","&&"); }
    /// <summary>
    /// The old selection is clamped to the new text. For example, a start of 120 and a length of 30
    /// in a 100-character reload give n = 100 and a length of 0. The editor is left read-only after
    /// a reload.
    /// </summary>
    public void Reload(SourceEdit doc) { int start = Editor.SelectionStart, len = Editor.SelectionLength; Snapshot = doc; Editor.ReadOnly = true; Editor.Text = doc.Display; Editor.ClearUndo(); Sync(); int n = Math.Min(start, Editor.TextLength); Editor.Select(n, Math.Min(len, Editor.TextLength-n)); }
  }
  /// <summary>
  /// ToString yields the line number and the name, which a list control displays directly.
  /// </summary>
  sealed class Symbol { public int Offset, Line; public string Name; public override string ToString() { return Line + "   " + Name; } }

  /// <summary>
  /// The prompt appears only when HasDrafts is true, and its default button is No. An in-flight
  /// model request is cancelled once closing goes ahead.
  /// </summary>
  void WorkspaceClosing(object s, FormClosingEventArgs e) { if (HasDrafts && MessageBox.Show(this, "저장하지 않은 탭을 모두 닫을까요?", "작업실 종료", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { e.Cancel = true; return; } if (pending != null) pending.Cancel(); }

  /// <summary>
  /// The previous model name is kept so it can be reselected. IndexOf returns -1 when that name is
  /// gone, and Math.Max then falls back to the first model. Send stays disabled whenever the list
  /// is empty.
  /// </summary>
  async Task LoadModels(string selected) {
    refresh.Enabled = send.Enabled = false; status.Text = "Ollama에서 로컬 모델을 찾는 중…"; string keep = models.Text; models.Items.Clear();
    try { string[] found = await LocalAI.ListModels(); models.Items.AddRange(found); if (found.Length > 0) models.SelectedIndex = Math.Max(0, Array.IndexOf(found, keep)); status.Text = found.Length > 0 ? "로컬 연결됨   ·   질문은 이 PC의 Ollama에서 처리합니다." : "Ollama에 로컬 대화 모델을 설치한 뒤 모델 찾기를 누르세요."; }
    catch { status.Text = "Ollama를 실행한 뒤 모델 찾기를 누르세요. 로컬 모델 없이 웹 앱을 별도로 열 수 있습니다."; }
    finally { refresh.Enabled = true; send.Enabled = models.Items.Count > 0; }
  }

  /// <summary>
  /// Returns at once if a request is running or no model is selected.
  /// </summary>
  async Task AskAsync() {
    if (pending != null || models.SelectedIndex < 0) return; string text = input.Text.Trim(); if (text == "") { input.Focus(); return; }
    bool useSelection = include.Checked; string used = ""; string prompt = text;
    // The selected code goes into this prompt only. The history entry stores the question plus a
    // tag with the file name and character count, so later turns never resend the code.
    if (useSelection) { if (current == null || source.SelectionLength == 0) { status.Text = "포함할 코드를 선택하거나 체크를 해제해 주세요."; return; } used = " [" + current + " · " + source.SelectionLength + "자]"; prompt = text + "\n\n참고 파일 " + current + "\n" + source.SelectedText; }
    string model = models.Text; StringBuilder result = new StringBuilder();
    // The five-minute timeout and the Stop button both cancel the same token, so the catch block
    // cannot tell a timeout from a user stop.
    pending = new CancellationTokenSource(TimeSpan.FromMinutes(5)); Progress(true); input.ReadOnly = true; models.Enabled = clear.Enabled = refresh.Enabled = include.Enabled = false; send.Text = "중지"; status.Text = "답변 생성 중…";
    Append("나" + used + "\n" + text + "\n\n" + model + "\n", green);
    // An empty reply counts as a failure. The user and assistant entries are added as a pair, and
    // once history exceeds 12 entries the oldest pair is dropped. The value stopped means the
    // model hit its output limit.
    try { bool stopped = await LocalAI.Chat(model, history, prompt, delegate(string delta) { result.Append(delta); Append(delta, Color.FromArgb(29,42,37)); }, pending.Token); if (result.Length == 0) throw new IOException("모델이 답변을 보내지 않았습니다."); history.Add(new LocalAI.Message("user", text + used)); history.Add(new LocalAI.Message("assistant", result.ToString())); if (history.Count > 12) history.RemoveRange(0, 2); Append("\n\n", green); input.Clear(); include.Checked = false; status.Text = stopped ? "출력 한도에 도달했습니다. 이어서 설명해 달라고 요청하세요." : "완료   ·   선택한 코드 원문은 다음 질문에 자동 첨부되지 않습니다."; }
    catch (Exception ex) { if (IsDisposed) return; status.Text = pending.IsCancellationRequested ? "중지되었거나 응답 시간이 초과됐습니다." : ex.Message; Append("\n[" + status.Text + "]\n\n", Color.Maroon); }
    finally { pending.Dispose(); pending = null; if (!IsDisposed) { Progress(false); send.Text = "전송"; input.ReadOnly = false; models.Enabled = clear.Enabled = refresh.Enabled = include.Enabled = true; input.Focus(); } }
  }

  /// <summary>
  /// Refuses to start if the tab is dirty or the editor text differs from doc.Display. That
  /// guarantees the captured start offset indexes the file text that Review will patch.
  /// </summary>
  async Task RewriteSelectionAsync() {
    if (pending != null || models.SelectedIndex < 0) return;
    if (ActivePage != null && ActivePage.Dirty) { status.Text = "현재 초안을 저장한 뒤 AI 수정을 요청하세요."; return; }
    var doc = document; string request = input.Text.Trim(), selected = source.SelectedText; int start = source.SelectionStart;
    if (doc == null || selected.Trim() == "" || request == "") { status.Text = "왼쪽에서 수정할 코드를 선택하고 질문 입력란에 수정 요청을 적으세요."; return; }
    if (source.Text != doc.Display) { status.Text = "화면과 파일의 텍스트가 달라 수정할 수 없습니다."; return; }
    pending = new CancellationTokenSource(TimeSpan.FromMinutes(4)); Progress(true); input.ReadOnly = true; models.Enabled = refresh.Enabled = clear.Enabled = include.Enabled = suggest.Enabled = undo.Enabled = false; send.Text = "중지"; status.Text = "로컬 모델이 선택 영역의 수정안을 만드는 중입니다…";
    // The document and offset were captured before the await. If a different file was opened in
    // the meantime, the suggestion is discarded instead of being applied to the wrong text.
    try { string replacement = await SourceEdit.Suggest(models.Text, request, selected, pending.Token); if (IsDisposed || pending.IsCancellationRequested) return; if (!object.ReferenceEquals(doc, document)) throw new IOException("다른 파일을 열어 수정안을 취소했습니다."); Review(doc, start, selected, replacement, false); }
    catch (Exception ex) { if (!IsDisposed) status.Text = pending.IsCancellationRequested ? "수정안 생성을 중단했습니다." : ex.Message; }
    finally { pending.Dispose(); pending = null; if (!IsDisposed) { Progress(false); input.ReadOnly = false; models.Enabled = refresh.Enabled = clear.Enabled = include.Enabled = suggest.Enabled = true; HistoryButtons(); send.Text = "전송"; } }
  }

  /// <summary>
  /// Builds a modal search dialog around its own Project index. A local busy flag keeps scans and
  /// searches from overlapping.
  /// </summary>
  void OpenSearchDialog() {
    Form dlg = new Form(); dlg.Text = "프로젝트 검색"; dlg.StartPosition = FormStartPosition.CenterParent; dlg.Width = 790; dlg.Height = 600; dlg.MinimumSize = new Size(700,520);
    // Closing the dialog cancels any background scan. Cancel is called again after ShowDialog
    // returns.
    CancellationTokenSource cancel = new CancellationTokenSource(); dlg.FormClosing += delegate { cancel.Cancel(); };
    TextBox query = new TextBox(); query.Location = new Point(18,18); query.Width = 420; dlg.Controls.Add(query);
    Button rescan = Btn("변경 스캔", new Point(452,17), new Size(90,27)); dlg.Controls.Add(rescan);
    TextBox replace = new TextBox(); replace.Location = new Point(18,52); replace.Width = 420; dlg.Controls.Add(replace);
    Label note = Lbl("", new Point(452,55), new Size(298,22)); dlg.Controls.Add(note);
    Label help = Lbl("검색어를 입력하면 항목별 체크박스가 표시됩니다.", new Point(18,86), new Size(732,24)); dlg.Controls.Add(help);
    CheckedListBox hits = new CheckedListBox(); hits.CheckOnClick = true; hits.Location = new Point(18,117); hits.Width = 346; hits.Height = 382; dlg.Controls.Add(hits);
    RichTextBox preview = Box(false); preview.Location = new Point(378,117); preview.Size = new Size(372,382); dlg.Controls.Add(preview);
    Button find = Btn("검색", new Point(548,17), new Size(78,27)); dlg.Controls.Add(find);
    Button map = Btn("지도 찾기", new Point(632,17), new Size(92,27)); dlg.Controls.Add(map);
    Button important = Btn("중요 파일", new Point(18,516), new Size(84,30)); dlg.Controls.Add(important);
    Button mapOnly = Btn("보이는 줄만 추가", new Point(110,516), new Size(126,30)); dlg.Controls.Add(mapOnly);
    Button diff = Btn("선택 줄 미리보기", new Point(344,516), new Size(98,30)); dlg.Controls.Add(diff);
    Button copy = Btn("선택 파일 열기", new Point(450,516), new Size(104,30)); dlg.Controls.Add(copy);
    Button add = Btn("체크한 줄 추가", new Point(562,516), new Size(104,30)); dlg.Controls.Add(add);
    Button close = Btn("닫기", new Point(676,516), new Size(52,30)); dlg.Controls.Add(close);
    Project index = null; bool busy = false;
    // Each rescan builds a new Project on the thread pool and replaces index only if it succeeds.
    Func<Task> scan = null; scan = async delegate { if (busy) return; busy = true; rescan.Enabled = important.Enabled = false; note.Text = "변경 스캔 중…"; try { CancellationToken token = cancel.Token; index = await Task.Run(() => new Project(projectRoot).Scan(token)); note.Text = index.Status(); } catch (Exception ex) { note.Text = ex.Message; } finally { busy = false; rescan.Enabled = important.Enabled = true; if (query.Text.Trim() != "") query.Text = query.Text; } };
    Func<int, Task> search = async delegate(int mode) {
      // The mode values are: 0 for a plain text Find, 1 for the top 10 map-ranked files, and 2 for
      // Inspect's important files.
      if (busy) return; busy = true; rescan.Enabled = find.Enabled = map.Enabled = important.Enabled = add.Enabled = mapOnly.Enabled = false; note.Text = mode == 2 ? "중요 파일을 찾는 중…" : "프로젝트를 찾는 중…";
      hits.Items.Clear(); preview.Text = ""; List<Project.Hit> found = new List<Project.Hit>();
      string term = query.Text.Trim();
      // When no index exists, busy is cleared so that scan can run, then set again. If the scan
      // fails, the method returns and finally re-enables the buttons. A map query starting with
      // the path prefix previews the first 5000 characters of the top file.
      try { if (index == null) { busy = false; await scan(); busy = true; if (index == null) return; } found = await Task.Run(() => mode == 2 ? index.Inspect() : mode == 1 ? RepoMap.RankRelevant(index, term, 10) : index.Find(term, false)); hits.Items.AddRange(found.ToArray()); help.Text = found.Count == 0 ? "결과가 없습니다." : found.Count + "개 결과. 체크한 줄만 우측 결과에 추가합니다."; note.Text = found.Count == 0 ? "일치 없음" : "완료 · " + found.Count + "개 결과"; if (found.Count > 0 && mode == 1 && term.StartsWith("경로:")) preview.Text = found[0].Doc.Display.Substring(0, Math.Min(found[0].Doc.Display.Length, 5000)); }
      catch (Exception ex) { if (!cancel.IsCancellationRequested) { note.Text = ex.Message; help.Text = "스캔 상태를 확인한 뒤 다시 시도하세요."; } }
      finally { busy = false; rescan.Enabled = find.Enabled = map.Enabled = important.Enabled = mapOnly.Enabled = add.Enabled = true; } };
    rescan.Click += async delegate { await scan(); };
    // An empty query with an empty replace box falls back to the important-files mode.
    find.Click += async delegate { if (query.Text.Trim() == "" && replace.Text == "") await search(2); else await search(0); };
    query.KeyDown += async delegate(object s2, KeyEventArgs k) { if (k.KeyCode == Keys.Enter) { k.SuppressKeyPress = true; await search(0); } };
    important.Click += async delegate { await search(2); }; map.Click += async delegate { await search(1); };
    // The preview loads the whole file and then selects the hit's range.
    hits.SelectedIndexChanged += delegate { Project.Hit h = hits.SelectedItem as Project.Hit; if (h == null) return; preview.Text = h.Doc.Display; preview.Select(h.Start, h.Length); preview.ScrollToCaret(); };
    // IsCurrent is checked before the file opens, so the hit's offsets still match the text being
    // selected.
    copy.Click += delegate { Project.Hit h = hits.SelectedItem as Project.Hit; if (h == null) return; try { if (!h.Doc.IsCurrent()) throw new IOException("파일이 바뀌었습니다. 새로고침 후 다시 선택하세요."); Read(h.Doc.PathName); source.Select(h.Start, h.Length); source.ScrollToCaret(); dlg.Close(); } catch (Exception ex) { MessageBox.Show(dlg, ex.Message); } };
    // Rescans the project, keeps only the listed hit paths that still exist, and builds an index
    // laid out from those paths. Busy is set here without a check, and the query text is cleared
    // and restored so it registers as changed.
    mapOnly.Click += async delegate { busy = true; mapOnly.Enabled = find.Enabled = map.Enabled = important.Enabled = add.Enabled = false; note.Text = "보이는 파일만 스캔 중…"; try { Project p = await Task.Run(delegate { return new Project(projectRoot).Scan(cancel.Token); }); var visible = hits.Items.OfType<Project.Hit>().Select(h => h.Relative).Where(pathName => p.Exists(pathName)).ToArray(); p = await Task.Run(() => p.WithLayout(visible)); index = p; note.Text = p.Status(); help.Text = "보이는 파일만 스캔했습니다. 전체 코드는 계속 검색할 수 있습니다."; string current = query.Text; if (!string.IsNullOrWhiteSpace(current)) { query.Text = ""; query.Text = current; } } catch (Exception ex) { note.Text = ex.Message; } finally { busy = false; mapOnly.Enabled = find.Enabled = map.Enabled = important.Enabled = add.Enabled = true; } };
    // Only checked hits are formatted into the reference block that is inserted as a draft.
    add.Click += delegate { if (hits.CheckedItems.Count == 0) { help.Text = "추가할 줄의 체크박스를 선택하세요."; return; } try { InsertDraft("참고 코드\n" + Project.Context(hits.CheckedItems.Cast<Project.Hit>())); dlg.Close(); } catch (Exception ex) { MessageBox.Show(dlg, ex.Message); } };
    dlg.CancelButton = close; dlg.ShowDialog(this); cancel.Cancel(); cancel.Dispose(); dlg.Dispose();
  }

  /// <summary>
  /// Group 1 captures keyword declarations such as class or def. Group 2 captures const, let or var
  /// names bound to a function or an arrow. Group 3 captures a call-like name followed by a brace,
  /// an arrow or the end of the line. The 80 ms timeout bounds backtracking on long lines.
  /// </summary>
  static readonly Regex Declaration = new Regex(@"^\s*(?:(?:public|internal|export|default|private|protected|async|abstract|partial|static|sealed|virtual|override|final|pub|readonly|extern|unsafe)\s+)*(?:(?:class|function\*?|def|interface|enum|struct|record|fn|func|trait|type|namespace)\s+([\w$]+)|(?:const|let|var)\s+([\w$]+)\s*=\s*(?:async\s*)?(?:function|\([^)]*\)\s*=>|[\w$]+\s*=>)|(?:[\w.$<>\[\],?]+\s+)?([\w$]+)\s*\([^;{}]*\)\s*(?:\{|=>|$))",RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(80));
}

/*
 * Scans one folder for empty subfolders, lists them with check boxes, and deletes the checked ones
 * to the Recycle Bin or outright. OnShown starts StartScan, which runs a folder check on the first
 * pass only, then a background scan, then ShowResult. ShowResult switches the window to a list
 * state or a nothing-found state. All three states share one layout cell, and SetState resizes the
 * window for whichever is shown. The flags busy and loading, the shared cancellation source, and
 * the recentFails list that feeds the report form tie the scan, delete and option-change paths
 * together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EmptyFolder
{
    internal class RcForm : Form
    {
        private readonly Settings settings;
        private readonly string folder;
        private TableLayoutPanel root;
        private Label head;
        private Label sub;
        private Panel searchPanel;
        private Panel listPanel;
        private Panel nonePanel;
        private ProgressBar bar;
        private FolderListView list;
        private CheckBox chkJunk;
        private CheckBox chkHidden;
        private Button btnAll;
        private Button btnNone;
        private Button btnClose;
        private Button btnClose2;
        private RoundButton btnStop;
        private RoundButton btnReport;
        private RoundButton btnGo;
        /// <summary>
        /// This is replaced on each scan or delete. Esc, the Stop button and form closing all
        /// cancel whichever one is current.
        /// </summary>
        private CancellationTokenSource cts;
        private ScanResult result;
        private State state;
        /// <summary>
        /// This is true while a scan or delete runs. It stops Esc from closing the window, stops
        /// option changes from starting a rescan, and keeps the action buttons disabled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// This is set around bulk check changes so the list's CheckChanged handler does not call
        /// UpdateGo once per item.
        /// </summary>
        private bool loading;
        /// <summary>
        /// OnShown sets this. Before it is set, Fit only sizes the window. After it is set, Fit
        /// also keeps the window's center in place on screen.
        /// </summary>
        private bool shownOnce;

        /// <summary>
        /// This scales a design-time pixel value by the UI scale. For example, at a scale of 1.5,
        /// S(440) is 660.
        /// </summary>
        private static int S(int v) => (int)(v * Ui.Scale);

        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// This collects scan errors, delete errors and per-item delete failures, and is passed
        /// whole to the report form.
        /// </summary>
        private readonly List<string> recentFails = new List<string>();

        public RcForm(Settings s, string folder)
        {
            settings = s;
            try
            {
                this.folder = Scanner.Clean(folder);
            }
            catch
            {
                // If cleaning the path throws, the raw argument is kept so the window still opens.
                this.folder = folder;
            }
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Iz Empty Folder " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Back;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            Build();
            ResumeLayout(false);
            PerformLayout();

            float k = Ui.K(this);
            // Column widths are set in Build at design size, so they are multiplied by the form's
            // scale factor once layout has run.
            if (k != 1f)
            {
                foreach (ColumnHeader column in list.Columns)
                    column.Width = (int)(column.Width * k);
            }
            Shot.Attach(this, new Size(600, 440));
            SetState(State.Search);
            // Esc cancels any running work but closes the window only when idle. During a scan,
            // cancellation itself leads StartScan to close the form.
            KeyDown += (o, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    cts?.Cancel();
                    if (!busy)
                        Close();
                }
            };
        }

        private void Build()
        {
            // The root has four rows: the heading, the subtitle, a stretching content row shared
            // by the three state panels, and row 3, where CheckUpdate may add an update bar.
            root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(14, 10, 14, 12)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(root);

            head = new Label
            {
                AutoSize = true,
                Font = new Font("맑은 고딕", 10.5f * Ui.Scale, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 2),
                AutoEllipsis = true
            };
            sub = new Label
            {
                AutoSize = true,
                ForeColor = AppInfo.Dim,
                Margin = new Padding(0, 0, 0, 8)
            };

            // Searching
            var searchTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = true,
                Margin = new Padding(0)
            };
            searchPanel = searchTable;
            bar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Height = 14,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Margin = new Padding(0, 0, 0, 10)
            };
            btnStop = Ui.OutlineButton("멈춤", 72);
            btnStop.Anchor = AnchorStyles.Right;
            btnStop.Margin = new Padding(0);
            // Stop cancels the scan and closes at once. StartScan's IsDisposed checks keep it from
            // touching controls afterwards.
            btnStop.Click += (s, e) =>
            {
                cts?.Cancel();
                Close();
            };
            searchTable.Controls.Add(bar, 0, 0);
            searchTable.Controls.Add(btnStop, 0, 1);

            // List
            var listTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0)
            };
            listTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            listTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            listTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var listBox = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 6)
            };
            list = Ui.FolderList();
            list.Columns.Add("빈 폴더", 400);
            list.Columns.Add("빈 하위 폴더", 110, HorizontalAlignment.Center);
            list.CheckChanged += (s, e) =>
            {
                if (!loading)
                    UpdateGo();
            };
            // A double-click on a row opens that folder in the shell, unless the click landed on
            // the row's check box.
            list.DoubleClick += (s, e) =>
            {
                EmptyItem item = list.SelectedData;
                if (item != null && !list.LastClickOnBox)
                    Ui.OpenFolder(item.Path);
            };
            list.ShowItemToolTips = true;
            // This keeps the name column filling the space left of the count column, with a floor
            // of 160 scaled pixels. For example, a client width of 560 and a count column of 110
            // give 448.
            list.Resize += (s, e) =>
            {
                list.Columns[0].Width = Math.Max((int)(160f * Ui.K(list)), list.ClientSize.Width - list.Columns[1].Width - 2);
            };
            listBox.Controls.Add(list);

            var options = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            };
            chkJunk = new CheckBox
            {
                Text = "Thumbs.db·desktop.ini만 있는 폴더 포함",
                AutoSize = true,
                Margin = new Padding(0, 0, 18, 0),
                Checked = settings.Junk
            };
            chkHidden = new CheckBox
            {
                Text = "숨김 폴더 포함",
                AutoSize = true,
                Margin = new Padding(0),
                Checked = settings.Hidden
            };
            tip.SetToolTip(chkJunk, "바꾸면 바로 다시 찾습니다(프로그램 창 설정과 같이 기억)");
            tip.SetToolTip(chkHidden, "바꾸면 바로 다시 찾습니다(프로그램 창 설정과 같이 기억)");
            foreach (CheckBox box in new[] { chkJunk, chkHidden })
                box.CheckedChanged += (s, e) => OptionsChanged();
            options.Controls.Add(chkJunk);
            options.Controls.Add(chkHidden);

            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                AutoSize = true,
                Margin = new Padding(0)
            };
            // Column 3 is the only stretching column. It pushes the delete and close buttons in
            // columns 4 and 5 to the right edge, while the three buttons in columns 0 to 2 stay on
            // the left.
            for (int i = 0; i < 6; i++)
                actions.ColumnStyles.Add(i == 3 ? new ColumnStyle(SizeType.Percent, 100f) : new ColumnStyle(SizeType.AutoSize));

            btnAll = Ui.Btn("모두 선택", 80, 28);
            btnAll.Click += (s, e) => CheckAll(true);
            btnNone = Ui.Btn("모두 해제", 80, 28);
            btnNone.Click += (s, e) => CheckAll(false);
            btnReport = Ui.OutlineButton("오류 신고", 84);
            btnReport.Click += (s, e) => OpenReport();
            btnGo = Ui.AccentButton("휴지통으로 삭제", 168, 32);
            btnGo.Font = Ui.Bold;
            btnGo.Margin = new Padding(0, 0, 6, 0);
            btnGo.Click += (s, e) => StartDelete();
            btnClose = Ui.Btn("닫기", 72, 32);
            btnClose.Margin = new Padding(0);
            btnClose.Click += (s, e) => Close();
            btnGo.Anchor = btnClose.Anchor = AnchorStyles.Right;

            actions.Controls.Add(btnAll, 0, 0);
            actions.Controls.Add(btnNone, 1, 0);
            actions.Controls.Add(btnReport, 2, 0);
            actions.Controls.Add(btnGo, 4, 0);
            actions.Controls.Add(btnClose, 5, 0);

            listTable.Controls.Add(listBox, 0, 0);
            listTable.Controls.Add(options, 0, 1);
            listTable.Controls.Add(actions, 0, 2);
            listPanel = listTable;

            // Nothing found
            var noneTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = true,
                Margin = new Padding(0)
            };
            btnClose2 = Ui.Btn("닫기", 72, 30);
            btnClose2.Anchor = AnchorStyles.Right;
            btnClose2.Margin = new Padding(0, 4, 0, 0);
            btnClose2.Click += (s, e) => Close();
            noneTable.Controls.Add(btnClose2, 0, 0);
            nonePanel = noneTable;

            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(head, 0, 0);
            root.Controls.Add(sub, 0, 1);
            root.Controls.Add(searchPanel, 0, 2);
            root.Controls.Add(listPanel, 0, 2);
            // All three state panels are placed in the same cell, row 2. SetState shows one and
            // hides the others.
            root.Controls.Add(nonePanel, 0, 2);
        }

        private void SetState(State s)
        {
            state = s;
            searchPanel.Visible = s == State.Search;
            listPanel.Visible = s == State.List;
            nonePanel.Visible = s == State.None;
            // Mono's table gives the shared cell to the first of root's controls, shown or not.
            root.Controls.SetChildIndex(s == State.Search ? searchPanel : s == State.List ? listPanel : nonePanel, 0);
            // When the update bar has been added, every state gets 40 extra design pixels of
            // height to make room for it.
            int extra = root.Controls.OfType<Panel>().Any(p => p.Tag as string == "update") ? 40 : 0;
            if (s == State.List)
            {
                MinimumSize = new Size(S(460), S(320));
                Fit(new Size(S(600), S(440 + extra)));
                // In the list state, Enter has no default button, so it cannot start a deletion.
                // Esc maps to Close.
                AcceptButton = null;
                CancelButton = btnClose;
                return;
            }
            MinimumSize = Size.Empty;
            // The smaller states use a width of 440 and a height of 128 for searching or 112 for
            // nothing found. At a scale of 1.25, the nothing-found height without an update bar is
            // S(112) = 140.
            Fit(new Size(S(440), S((s == State.Search ? 128 : 112) + extra)));
            // The search state has no cancel button. Esc there is handled by the KeyDown handler.
            CancelButton = s == State.None ? btnClose2 : null;
        }

        private void Fit(Size client)
        {
            // When Shot.On is set, the size is frozen after the first show.
            if (Shot.On && shownOnce)
                return;
            // Before the first show, this uses the screen under the cursor. After that, it uses
            // the screen under the window's current center.
            Rectangle work = Screen.FromPoint(shownOnce
                ? new Point(Left + Width / 2, Top + Height / 2)
                : Cursor.Position).WorkingArea;
            Size frame = Size - ClientSize;
            // The requested client size is clamped so the whole window, borders included, fits in
            // that screen's working area.
            int w = Math.Min(client.Width, work.Width - frame.Width);
            int h = Math.Min(client.Height, work.Height - frame.Height);
            if (!shownOnce)
            {
                // Before showing, only the size is set, and StartPosition centers the window.
                ClientSize = new Size(w, h);
                return;
            }
            var center = new Point(Left + Width / 2, Top + Height / 2);
            ClientSize = new Size(w, h);
            // This keeps the old center and then clamps the window into the working area. For
            // example, with a right edge of 1920, a center of 1800 and a new width of 700, the
            // position 1450 exceeds 1920 − 700 = 1220, so x becomes 1220.
            int x = Math.Max(work.Left, Math.Min(center.X - Width / 2, work.Right - Width));
            int y = Math.Max(work.Top, Math.Min(center.Y - Height / 2, work.Bottom - Height));
            Location = new Point(x, y);
        }

        private async void StartScan()
        {
            busy = true;
            SetState(State.Search);
            head.Text = Short(folder) + " 찾는 중…";
            sub.Text = "";
            cts = new CancellationTokenSource();
            // Progress is created on the UI thread, so its callback updates the label on that
            // thread while the scan runs elsewhere.
            var prog = new Progress<ScanProgress>(p =>
            {
                sub.Text = string.Format("폴더 {0:N0}개 살펴봄 · 빈 폴더 {1:N0}개", p.Folders, p.Found);
            });
            CancellationToken token = cts.Token;
            // The options are read on the UI thread before the scan starts, and that value is what
            // the background task receives.
            ScanOptions opts = settings.Options;
            try
            {
                // The folder check runs only before the first scan. Rescans after an option change
                // skip it.
                if (result == null)
                {
                    sub.Text = "폴더 확인 중…";
                    string problem = await Scanner.CheckAsync(folder, token, 15000);
                    // The form may have closed during the await, so nothing may touch controls
                    // after this point.
                    if (IsDisposed)
                        return;
                    token.ThrowIfCancellationRequested();
                    sub.Text = "";
                    // A non-null problem is shown to the user, and the window closes without
                    // scanning.
                    if (problem != null)
                    {
                        busy = false;
                        MessageBox.Show(this, problem, "Iz Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Close();
                        return;
                    }
                }
                result = await Task.Run(() => Scanner.Scan(folder, opts, prog, token));
                busy = false;
                ShowResult();
            }
            catch (OperationCanceledException)
            {
                busy = false;
                if (!IsDisposed)
                    Close();
            }
            catch (Exception e)
            {
                busy = false;
                // Any other scan error is recorded for the report and shown in the heading area in
                // the nothing-found state.
                recentFails.Add("찾기: " + e.Message);
                if (IsDisposed)
                    return;
                head.Text = "찾지 못했습니다";
                sub.Text = e.Message;
                SetState(State.None);
            }
        }

        private void ShowResult()
        {
            if (IsDisposed)
                return;
            ScanResult r = result;
            // Folders that could not be opened add a suffix to the subtitle. With zero errors, the
            // suffix is empty.
            string errs = r.Errors > 0 ? string.Format(" · 열 수 없는 폴더 {0:N0}개(건너뜀)", r.Errors) : "";
            if (r.Items.Count == 0)
            {
                head.Text = "빈 폴더가 없습니다";
                sub.Text = string.Format("{0} 아래 폴더 {1:N0}개를 살펴봤습니다.", Short(folder), r.Folders) + errs;
                SetState(State.None);
                return;
            }
            // Filling the list raises check events, so loading is held for the duration, and
            // UpdateGo runs once afterwards.
            loading = true;
            Ui.Fill(list, r.Items, false);
            loading = false;
            Counts(r.Folders, errs);
            SetState(State.List);
            UpdateGo();
            btnGo.Focus();
        }

        private void Counts(int folders, string errs = "")
        {
            // The heading counts what is currently in the list, which shrinks after deletions. The
            // subtitle keeps the scanned-folder count.
            head.Text = string.Format("{0} 아래 빈 폴더 {1:N0}개", Short(folder), list.Count);
            sub.Text = string.Format("폴더 {0:N0}개 살펴봄 · 남길 폴더는 체크를 푸세요", folders) + errs;
        }

        private static string Short(string p)
        {
            // A long path keeps only its tail. A 60-character path becomes "…" plus its last 45
            // characters, for 46 in all. A path of exactly 46 characters is shown unchanged.
            if (p.Length > 46)
                return "…" + p.Substring(p.Length - 45);
            return p;
        }

        private void OptionsChanged()
        {
            // The settings are saved at once. A rescan starts only when idle, so a change made
            // during a scan is saved but not applied until the next scan.
            settings.Junk = chkJunk.Checked;
            settings.Hidden = chkHidden.Checked;
            settings.Save();
            if (!busy)
                StartScan();
        }

        private void CheckAll(bool on)
        {
            loading = true;
            list.SetAll(on);
            loading = false;
            // Invalidate repaints the check boxes after the bulk change, which ran with events
            // suppressed.
            list.Invalidate();
            UpdateGo();
        }

        private List<EmptyItem> Checked() => list.CheckedData();

        private void UpdateGo()
        {
            int n = list.CheckedCount;
            btnGo.Text = n > 0 ? string.Format("휴지통으로 삭제 ({0:N0}개)", n) : "휴지통으로 삭제";
            // When the scan result says the Recycle Bin is not used, the label switches to plain
            // delete wording.
            if (result != null && !result.Recycle)
                btnGo.Text = n > 0 ? string.Format("삭제 ({0:N0}개)", n) : "삭제";
            // Delete needs at least one checked row and no running work. Select all and clear all
            // need a non-empty list.
            btnGo.Enabled = n > 0 && !busy;
            btnAll.Enabled = btnNone.Enabled = list.Count > 0 && !busy;
        }

        private async void StartDelete()
        {
            List<EmptyItem> items = Checked();
            if (busy || items.Count == 0)
                return;
            bool recycle = result.Recycle;
            // The total counts each checked folder plus its empty subfolders. Three items with Sub
            // values of 0, 2 and 1 give 6.
            int total = items.Sum(x => 1 + x.Sub);
            if (!Dialogs.Confirm(this, items.Count, total, recycle, result.Place))
                return;

            busy = true;
            UseWaitCursor = true;
            // The option boxes are disabled so no rescan can replace the list while Trash.Run
            // works on it.
            chkJunk.Enabled = chkHidden.Enabled = false;
            btnGo.Enabled = btnAll.Enabled = btnNone.Enabled = false;
            var prog = new Progress<int>(i =>
            {
                sub.Text = string.Format("{0} {1}/{2}", recycle ? "휴지통으로 보내는 중" : "지우는 중", i, items.Count);
            });
            cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            ScanOptions opts = settings.Options;
            DeleteResult done;
            try
            {
                done = await Task.Run(() => Trash.Run(items, opts, recycle, prog, token));
            }
            catch (Exception ex)
            {
                busy = false;
                // The form may have closed during the delete, so nothing after this may touch
                // controls.
                if (IsDisposed)
                    return;
                UseWaitCursor = false;
                chkJunk.Enabled = chkHidden.Enabled = true;
                // On a failure that aborts the whole run, nothing is removed from the list, and
                // the buttons are re-enabled through UpdateGo now that busy is false.
                recentFails.Add("지우기: " + ex.Message);
                MessageBox.Show(this, "지우지 못했습니다.\n" + ex.Message, "Iz Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                UpdateGo();
                return;
            }
            busy = false;
            if (IsDisposed)
                return;
            UseWaitCursor = false;
            chkJunk.Enabled = chkHidden.Enabled = true;
            // Per-item failures do not stop the run. Each one is recorded for the report as its
            // relative path and error.
            foreach (var (item, error) in done.Failed)
                recentFails.Add(item.Rel + ": " + error);

            loading = true;
            Ui.RemoveDone(list, done);
            loading = false;
            // The window closes only when the list is empty and no item failed. Otherwise, the
            // counts are refreshed without the error suffix.
            bool allDone = list.Count == 0 && done.Failed.Count == 0;
            // OpenReport is passed in so the result dialog can open the report form directly.
            Dialogs.Done(this, done, recycle, allDone, OpenReport);
            if (allDone)
            {
                Close();
                return;
            }
            Counts(result.Folders);
            UpdateGo();
        }

        private void OpenReport()
        {
            // The report form is modal and disposed when it closes. It sees every failure recorded
            // so far in this window.
            using (var form = new ReportForm(settings, recentFails, folder))
                form.ShowDialog(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // This is set before the scan starts, so the SetState calls from scanning resize the
            // window around its current center.
            shownOnce = true;
            StartScan();
            CheckUpdate();
        }

        private async void CheckUpdate()
        {
            // When Shot.On is set, the update check runs only if the IZ_UPDATE_URL environment
            // variable is set.
            if (Shot.On && Environment.GetEnvironmentVariable("IZ_UPDATE_URL") == null)
                return;
            string version = await UpdateCheck.DailyAsync();
            if (version == null || IsDisposed)
                return;
            Panel updateBar = Ui.UpdateBar(version);
            // The tag lets SetState detect the bar and add 40 pixels. Re-running SetState with the
            // current state applies that extra height.
            updateBar.Tag = "update";
            root.Controls.Add(updateBar, 0, 3);
            SetState(state);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // This cancels a running scan or delete. The async methods then see IsDisposed after
            // their awaits and stop touching controls.
            cts?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Each value matches one of the three panels that share the root's content cell.
        /// </summary>
        private enum State
        {
            Search,
            List,
            None,
        }
    }
}

/*
 * Shows a window where the user picks a folder by typing, browsing, dropping, or passing it in at
 * startup. The folder is scanned on a worker task for empty folders, the results are listed with
 * checkboxes, and the checked folders are sent to the recycle bin or deleted. Scans and deletes
 * share one cancellation source and a busy flag, and SetBusy switches controls so that a scan, a
 * delete and an Explorer restart cannot overlap. The loading flag mutes change handlers while code
 * fills or checks the list in bulk. The form also registers or removes the right-click and Start
 * menu entries, and it saves window bounds and options to Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EmptyFolder;

internal class MainForm : Form
{
    private readonly Settings settings;

    private TextBox txtFolder;
    private CheckBox chkJunk, chkHidden;
    private FolderListView list;
    private Label dropHint;
    private Label menuState, startState;
    private Label progText;
    private Label selInfo, selHint;
    private ProgressBar progBar;
    private TableLayoutPanel progRow;
    private Button btnBrowse, btnAll, btnNone, btnHelp, btnUnreg, btnStartUn, btnExplorer;
    private RoundButton btnFind, btnReport, btnReg, btnStart, btnGo;
    private ToolStripStatusLabel status;

    /// <summary>
    /// Replaced each time a scan or delete starts, so Cancel from the Find button or from
    /// OnFormClosing reaches whichever operation created it last.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Null until a scan finishes, and StartScan clears it before scanning. StartDelete and
    /// OptionsChanged read null as nothing scanned yet. Its Recycle and Place values feed the
    /// confirmation dialog and the hint text.
    /// </summary>
    private ScanResult result;
    /// <summary>
    /// busy holds from SetBusy(true) until SetBusy(false). While loading is set, the list's
    /// CheckChanged handler and OptionsChanged return without doing anything.
    /// </summary>
    private bool busy, loading;
    private readonly ToolTip tip = new();
    /// <summary>
    /// Collects messages from failed scans, failed deletes and each folder that could not be
    /// removed, and hands them to ReportForm. Nothing here clears it.
    /// </summary>
    private readonly List<string> recentFails = new();

    /// <summary>
    /// Builds the layout while layout is suspended, then restores the saved window placement,
    /// applies the saved options and sets the starting folder.
    /// </summary>
    public MainForm(Settings s, string folder)
    {
        settings = s;
        SuspendLayout();
        Ui.AutoScale(this);
        Text = "Nova Empty Folder " + AppInfo.VersionText;
        Icon = AppInfo.AppIcon;
        Font = Ui.Font;
        BackColor = AppInfo.Back;
        ClientSize = new(820, 640);
        MinimumSize = new(640, 520);
        AllowDrop = true;
        StartPosition = FormStartPosition.CenterScreen;
        Build();
        ResumeLayout(false);
        PerformLayout();
        // A saved width or height of 0 means no placement has been stored yet. The saved placement
        // is also skipped while Shot.On is set.
        if (s.WinW > 0 && s.WinH > 0 && !Shot.On)
        {
            var r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
            // For example, a rectangle saved at X=3000 with only a 1920-wide screen attached
            // intersects no working area, so the window stays centered at its default size.
            if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
            // Maximized is applied even when the saved rectangle was rejected above.
            if (s.WinMax) WindowState = FormWindowState.Maximized;
        }
        // Column widths are given unscaled and multiplied by k. For example, k=1.5 turns the
        // 430-wide first column into 645.
        float k = Ui.K(this);
        if (k != 1f)
            foreach (ColumnHeader c in list.Columns) c.Width = (int)(c.Width * k);
        if (!Shot.On) FitToScreen();
        Shot.Attach(this, new(820, 640));

        // Without loading, these assignments would fire OptionsChanged, which saves settings and
        // could start a rescan.
        loading = true;
        chkJunk.Checked = s.Junk;
        chkHidden.Checked = s.Hidden;
        loading = false;
        // A null folder becomes empty text. Setting Text fires TextChanged, which runs
        // UpdateButtons.
        txtFolder.Text = folder ?? "";

        RefreshMenuState();
        UpdateButtons();

        // 넘겨받은 폴더는 바로 찾습니다. (시작 메뉴·우클릭 메뉴)
        if (!string.IsNullOrEmpty(folder)) Shown += (_, _) => StartScan();
    }

    /// <summary>
    /// The string lParam is marshaled as a pointer to UTF-16 text, which is what the cue banner
    /// message expects.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint h, int msg, nint w, string l);

    /// <summary>
    /// Builds a one-column shell with five rows: the path group, the list (which takes the leftover
    /// height), the selection row, the progress row (hidden until busy) and the bottom bar.
    /// </summary>
    private void Build()
    {
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(12, 10, 12, 6) };
        shell.ColumnStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(shell);

        var bar = new StatusStrip { SizingGrip = true };
        if (Shot.On) bar.Font = Ui.Small;
        status = new("폴더를 고르세요") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        bar.Items.Add(status);
        Controls.Add(bar);

        // ---- 찾을 폴더 ----
        var grpPath = new GroupBox
        {
            Text = "찾을 폴더", Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new(10, 6, 10, 6), Margin = new(0, 0, 0, 8),
        };
        var pathGrid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 2, AutoSize = true };
        pathGrid.ColumnStyles.Add(new(SizeType.Percent, 100));
        pathGrid.ColumnStyles.Add(new(SizeType.AutoSize));
        pathGrid.ColumnStyles.Add(new(SizeType.AutoSize));
        txtFolder = new TextBox { Dock = DockStyle.Fill, Margin = new(0, 3, 8, 3), AllowDrop = true };
        SetCue(txtFolder, "폴더를 고르거나 끌어다 놓으세요");
        // Enter starts a scan. SuppressKeyPress stops a single-line TextBox from beeping on Enter.
        txtFolder.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; StartScan(); } };
        txtFolder.TextChanged += (_, _) => UpdateButtons();
        btnBrowse = Ui.Btn("찾아보기", 88, 28); btnBrowse.Margin = new(0, 0, 8, 0);
        btnBrowse.Click += (_, _) => Browse();
        btnFind = new RoundButton { Text = "찾기", Look = ButtonLook.Accent, Font = Ui.Bold, Size = new(76, 28), Margin = new(0) };
        // The same button stops a running scan or starts a new one. During a delete, SetBusy
        // disables it, so only a scan can be stopped this way.
        btnFind.Click += (_, _) => { if (busy) cts?.Cancel(); else StartScan(); };

        var opts = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 6, 0, 0), WrapContents = true };
        chkJunk = new CheckBox { Text = "Thumbs.db·desktop.ini만 있는 폴더도 빈 폴더로 보기", AutoSize = true, Margin = new(0, 0, 22, 0) };
        chkHidden = new CheckBox { Text = "숨김 폴더도 찾기", AutoSize = true, Margin = new(0) };
        tip.SetToolTip(chkJunk, "사진을 본 폴더에 윈도우가 만드는 작은 파일만 있으면 비어 있는 것으로 봅니다(함께 휴지통으로)");
        tip.SetToolTip(chkHidden, "숨김 폴더 안까지 찾습니다");
        foreach (var c in new[] { chkJunk, chkHidden }) c.CheckedChanged += (_, _) => OptionsChanged();
        opts.Controls.Add(chkJunk); opts.Controls.Add(chkHidden);

        pathGrid.Controls.Add(txtFolder, 0, 0);
        pathGrid.Controls.Add(btnBrowse, 1, 0);
        pathGrid.Controls.Add(btnFind, 2, 0);
        pathGrid.Controls.Add(opts, 0, 1);
        pathGrid.SetColumnSpan(opts, 3);
        grpPath.Controls.Add(pathGrid);

        // ---- 목록 ----
        var listBox = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Margin = new(0, 0, 0, 8) };
        list = Ui.FolderList();
        list.Columns.Add("빈 폴더 (찾을 폴더 아래)", 430);
        list.Columns.Add("빈 하위 폴더", 110, HorizontalAlignment.Center);
        list.Columns.Add("만든 날짜", 110, HorizontalAlignment.Center);
        // Bulk changes made with loading set skip this handler, and the code that made them calls
        // UpdateSelection once afterwards.
        list.CheckChanged += (_, _) => { if (!loading) UpdateSelection(); };
        // LastClickOnBox keeps a double click on the checkbox toggling the item instead of opening
        // the folder.
        list.DoubleClick += (_, _) => { if (list.SelectedData is { } it && !list.LastClickOnBox) Ui.OpenFolder(it.Path); };
        list.Resize += (_, _) => FitColumns();
        list.ShowItemToolTips = true;
        dropHint = new Label
        {
            Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter,
            Text = "폴더를 여기에 끌어다 놓으세요 · 줄을 두 번 누르면 탐색기에서 열림", ForeColor = AppInfo.Dim,
            BackColor = Color.FromArgb(252, 252, 252), AllowDrop = true,
        };
        // Draws a dashed line along the top edge to separate the hint from the list above it.
        dropHint.Paint += (_, e) =>
        {
            using var p = new Pen(Color.FromArgb(205, 205, 205)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            e.Graphics.DrawLine(p, 0, 0, dropHint.Width, 0);
        };
        dropHint.Click += (_, _) => Browse();
        listBox.Controls.Add(list);
        listBox.Controls.Add(dropHint);

        // The form, the list, the hint and the text box all accept drops through the same two
        // handlers.
        foreach (Control c in new Control[] { this, list, dropHint, txtFolder })
        {
            c.DragEnter += OnDragEnter;
            c.DragDrop += OnDragDrop;
        }

        // ---- 선택·우클릭 메뉴 ----
        var selRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2, AutoSize = true, Margin = new(0, 0, 0, 6) };
        // Column 4 takes all spare width, which pushes the menu labels and buttons in columns 5–7
        // to the right edge.
        for (int c = 0; c < 8; c++)
            selRow.ColumnStyles.Add(c == 4 ? new(SizeType.Percent, 100) : new(SizeType.AutoSize));

        btnAll = Ui.Btn("모두 선택", 84, 28);
        btnAll.Click += (_, _) => CheckAll(true);
        btnNone = Ui.Btn("모두 해제", 84, 28);
        btnNone.Click += (_, _) => CheckAll(false);
        btnHelp = Ui.Btn("사용법", 72, 28);
        // Opens the how-to section of the app's web page.
        btnHelp.Click += (_, _) => Ui.OpenUrl("https://novaworks.example/apps/emptyfolder/#howto");
        tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
        btnReport = Ui.OutlineButton("오류 신고", 88);
        btnReport.Click += (_, _) => OpenReport();
        tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");

        menuState = new Label { Text = "우클릭", AutoSize = true, Anchor = AnchorStyles.Right, Margin = new(3, 8, 6, 3) };
        // When AppInfo.Store is set, StoreMenu handles the right-click entry and offers an
        // Explorer restart. Otherwise ShellMenu registers or removes it directly.
        btnReg = RBtn("등록", 64); btnReg.Click += (_, _) => { if (AppInfo.Store) DoStoreMenu(true); else DoRegister(true); };
        btnUnreg = Ui.Btn("해제", 64, 28); btnUnreg.Click += (_, _) => { if (AppInfo.Store) DoStoreMenu(false); else DoRegister(false); };
        startState = new Label { Text = "시작 메뉴", AutoSize = true, Anchor = AnchorStyles.Right, Margin = new(3, 8, 6, 3) };
        btnStart = RBtn("등록", 64); btnStart.Click += (_, _) => DoStartMenu(true);
        btnStartUn = Ui.Btn("해제", 64, 28); btnStartUn.Click += (_, _) => DoStartMenu(false);
        btnExplorer = Ui.Btn("탐색기 다시 시작", 134, 28); btnExplorer.Click += RestartExplorerClick;

        var rm = new Padding(0, 6, 6, 0);
        btnStart.Margin = btnStartUn.Margin = btnExplorer.Margin = rm;
        selRow.Controls.Add(btnAll, 0, 0); selRow.Controls.Add(btnNone, 1, 0);
        selRow.Controls.Add(btnHelp, 2, 0); selRow.Controls.Add(btnReport, 3, 0);
        selRow.Controls.Add(menuState, 5, 0); selRow.Controls.Add(btnReg, 6, 0); selRow.Controls.Add(btnUnreg, 7, 0);
        selRow.Controls.Add(startState, 5, 1); selRow.Controls.Add(btnStart, 6, 1); selRow.Controls.Add(btnStartUn, 7, 1);
        selRow.Controls.Add(btnExplorer, 0, 1); selRow.SetColumnSpan(btnExplorer, 2);

        // ---- 진행 ----
        progRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Visible = false, Margin = new(0, 0, 0, 6) };
        progText = new Label { AutoSize = true, Margin = new(0, 0, 0, 4) };
        progBar = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        progRow.Controls.Add(progText, 0, 0);
        progRow.Controls.Add(progBar, 0, 1);

        // ---- 바닥 ----
        var bottomBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new(0, 4, 0, 0) };
        bottomBar.ColumnStyles.Add(new(SizeType.AutoSize));
        bottomBar.ColumnStyles.Add(new(SizeType.Percent, 100));
        bottomBar.ColumnStyles.Add(new(SizeType.AutoSize));
        var logo = Ui.LogoBox(tip, 50);
        var info = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            Anchor = AnchorStyles.Left, Margin = new(2, 0, 0, 0),
        };
        selInfo = new Label { AutoSize = true, Font = Ui.Bold, ForeColor = AppInfo.AccentDark, Margin = new(0, 0, 0, 2) };
        selHint = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small, Margin = new(0),
                              Text = "빈 폴더는 휴지통으로 보내므로 휴지통에서 되돌릴 수 있습니다" };
        info.Controls.Add(selInfo); info.Controls.Add(selHint);
        btnGo = Ui.AccentButton("휴지통으로 삭제", 170, 42);
        btnGo.Click += (_, _) => StartDelete();
        bottomBar.Controls.Add(logo, 0, 0);
        bottomBar.Controls.Add(info, 1, 0);
        bottomBar.Controls.Add(btnGo, 2, 0);

        // ---- 배치 ----
        var inner = new Control[] { grpPath, listBox, selRow, progRow, bottomBar };
        shell.RowStyles.Add(new(SizeType.AutoSize));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        for (int i = 2; i < inner.Length; i++) shell.RowStyles.Add(new(SizeType.AutoSize));
        for (int i = 0; i < inner.Length; i++) shell.Controls.Add(inner[i], 0, i);
        // WinForms docks controls from the back of the z-order forward. Bringing the shell to the
        // front docks it last, so it fills only the space the bottom-docked status strip leaves.
        shell.BringToFront();
    }

    private static RoundButton RBtn(string text, int w) => new() { Text = text, Size = new(w, 28), Margin = new(0, 0, 6, 0) };

    /// <summary>
    /// The message needs a window handle, so it is sent on HandleCreated. A wParam of 1 keeps the
    /// cue visible while the box has focus.
    /// </summary>
    private static void SetCue(TextBox t, string cue)
        => t.HandleCreated += (_, _) => SendMessage(t.Handle, 0x1501, 1, cue);   // EM_SETCUEBANNER

    /// <summary>창이 화면에 다 들어가도록 줄입니다. 다른 모니터에 있는 창도 본인 모니터 기준입니다.</summary>
    private void FitToScreen()
    {
        // With a restored placement, the screen holding those bounds is used; otherwise the screen
        // under the cursor is used.
        var r = (StartPosition == FormStartPosition.Manual
            ? Screen.FromRectangle(Bounds) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        // MinimumSize is shrunk first, because Bounds smaller than MinimumSize would be enlarged
        // again. For example, a working area 600 tall turns a 520 minimum into 520 and a 640-tall
        // window into 600.
        MinimumSize = new(Math.Min(MinimumSize.Width, r.Width), Math.Min(MinimumSize.Height, r.Height));
        var b = Bounds;
        b.Width = Math.Min(b.Width, r.Width);
        b.Height = Math.Min(b.Height, r.Height);
        if (StartPosition == FormStartPosition.Manual)
        {
            // Clamps the window inside the area. For example, with an area from 0 to 1920, a width
            // of 820 and X=1500, X becomes min(1500, 1100) = 1100.
            b.X = Math.Max(r.Left, Math.Min(b.X, r.Right - b.Width));
            b.Y = Math.Max(r.Top, Math.Min(b.Y, r.Bottom - b.Height));
        }
        Bounds = b;
    }
    private void FitColumns()
    {
        // The first column gets whatever client width the other two columns leave, minus 2, with a
        // floor of 200 scaled by k. For example, a client width of 800 and a tail of 220 give 578.
        int tail = list.Columns[1].Width + list.Columns[2].Width;
        list.Columns[0].Width = Math.Max((int)(200 * Ui.K(this)), list.ClientSize.Width - tail - 2);
    }

    private void OpenReport()
    {
        // Passes the root of the last scan, or null if nothing has been scanned.
        using var f = new ReportForm(settings, recentFails, result?.Root);
        f.ShowDialog(this);
    }

    // ------------------------------------------------------------ 끌어다 놓기

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file-drop data, and only while idle.
        e.Effect = busy || !e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.None : DragDropEffects.Copy;
    }

    private void OnDragDrop(object sender, DragEventArgs e)
    {
        if (busy || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // Takes the first dropped path that is a directory. If none is, it takes the folder
        // holding the first item, so a dropped C:\a\b.txt scans C:\a. GetDirectoryName gives null
        // for a drive root, which the next line rejects.
        var dir = paths.FirstOrDefault(Directory.Exists) ?? Path.GetDirectoryName(paths[0]);
        if (dir == null) return;
        txtFolder.Text = dir;
        StartScan();
    }

    private void Browse()
    {
        if (busy) return;
        // The dialog opens at the typed folder if it exists, or else at the last saved folder.
        using var dlg = new FolderBrowserDialog { Description = "빈 폴더를 찾을 폴더를 고르세요", ShowNewFolderButton = false };
        var now = txtFolder.Text.Trim();
        if (Directory.Exists(now)) dlg.SelectedPath = now;
        else if (Directory.Exists(settings.Folder)) dlg.SelectedPath = settings.Folder;
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            txtFolder.Text = dlg.SelectedPath;
            StartScan();
        }
    }

    /// <summary>
    /// Saves on every toggle. It rescans only when there is a result to refresh and nothing is
    /// running.
    /// </summary>
    private void OptionsChanged()
    {
        if (loading) return;
        settings.Junk = chkJunk.Checked;
        settings.Hidden = chkHidden.Checked;
        settings.Save();
        if (result != null && !busy) StartScan();   // 찾은 게 있으면 새 조건으로 다시 찾습니다
    }

    // ------------------------------------------------------------ 찾기

    private async void StartScan()
    {
        if (busy) return;
        // Removes spaces and then surrounding quotes, so a pasted "C:\My Files" becomes C:\My
        // Files.
        string folder = txtFolder.Text.Trim().Trim('"');
        // An empty box opens the folder dialog instead, and the dialog starts a scan itself on OK.
        if (folder.Length == 0) { Browse(); return; }

        // The old result and list are cleared before checking, so items from the previous folder
        // cannot be deleted during the new scan.
        SetBusy(true, scanning: true);
        result = null;
        Ui.Fill(list, Array.Empty<EmptyItem>(), created: true);
        cts = new();
        progText.Text = folder + " 폴더 확인 중…";

        // 없는 폴더·끊긴 연결은 미리 알려 줍니다.
        string why;
        // A null reason means the folder can be scanned. A cancel is turned into null here and
        // then caught by the IsCancellationRequested check below.
        try { why = await Scanner.CheckAsync(folder, cts.Token, 15000); }
        catch (OperationCanceledException) { why = null; }
        // The form may have closed during the await.
        if (IsDisposed) return;
        if (cts.IsCancellationRequested) { SetBusy(false, scanning: true); status.Text = "찾기를 멈췄습니다"; return; }
        if (why != null)
        {
            SetBusy(false, scanning: true);
            MessageBox.Show(this, why, "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only a folder that passed the check is shown in its cleaned form and saved as the last
        // folder.
        folder = Scanner.Clean(folder);
        txtFolder.Text = folder;
        settings.Folder = folder;
        settings.Save();

        progText.Text = folder + " 찾는 중…";
        // The Progress object is created on the UI thread, so its callback updates the label
        // there, not on the worker.
        var prog = new Progress<ScanProgress>(p =>
            progText.Text = $"찾는 중… 폴더 {p.Folders:N0}개 살펴봄 · 빈 폴더 {p.Found:N0}개");
        var token = cts.Token;
        var opts = settings.Options;

        try
        {
            var res = await Task.Run(() => Scanner.Scan(folder, opts, prog, token));
            result = res;
            // Fill runs with loading set, so checking items does not recompute the selection item
            // by item.
            loading = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Ui.Fill(list, res.Items, created: true);
            loading = false;
            // When this environment variable is set, one timing line is appended to the file it
            // names. Write errors are ignored so that logging cannot fail a scan.
            string log = Environment.GetEnvironmentVariable("IZ_TEST_LOG");
            if (log != null)
            {
                try
                {
                    File.AppendAllText(log, $"items={res.Items.Count} scan={res.Time.TotalSeconds:0.0}s fill_ms={sw.ElapsedMilliseconds}\r\n");
                }
                catch { }
            }
            FitColumns();
            status.Text = $"빈 폴더 {res.Items.Count:N0}개 찾음 · 폴더 {res.Folders:N0}개 살펴봄 · {res.Time.TotalSeconds:0.0}초"
                          + (res.Errors > 0 ? $" · 열 수 없는 폴더 {res.Errors:N0}개(건너뜀)" : "");
            // When nothing was found, this shorter message replaces the one built above.
            if (res.Items.Count == 0)
                status.Text = $"빈 폴더가 없습니다 · 폴더 {res.Folders:N0}개 살펴봄"
                              + (res.Errors > 0 ? $" · 열 수 없는 폴더 {res.Errors:N0}개" : "");
        }
        catch (OperationCanceledException)
        {
            status.Text = "찾기를 멈췄습니다";
        }
        catch (Exception ex)
        {
            status.Text = "찾지 못했습니다: " + ex.Message;
            recentFails.Add("찾기: " + ex.Message);
        }
        finally
        {
            // Reset again here in case Fill threw before loading was cleared.
            loading = false;
            SetBusy(false, scanning: true);
        }
    }

    // ------------------------------------------------------------ 선택

    private void CheckAll(bool on)
    {
        // With events muted, the list repaints once and the selection is recomputed once instead
        // of once per item.
        loading = true;
        list.SetAll(on);
        loading = false;
        list.Invalidate();
        UpdateSelection();
    }

    private List<EmptyItem> Checked() => list.CheckedData();

    private void UpdateSelection()
    {
        // The suffix appears only when CheckedTotal exceeds the checked count.
        int n = list.Count, c = list.CheckedCount;
        if (n == 0)
        {
            selInfo.Text = result == null ? "" : "빈 폴더가 없습니다";
            selHint.Text = "빈 폴더는 휴지통으로 보내므로 휴지통에서 되돌릴 수 있습니다";
        }
        else
        {
            int total = list.CheckedTotal;
            selInfo.Text = $"{n:N0}개 중 {c:N0}개 선택"
                           + (total > c ? $" (빈 하위 폴더 포함 {total:N0}개)" : "");
            // A result without a recycle bin gets a warning that deletion cannot be undone. With
            // no result, the recycle-bin hint is shown.
            selHint.Text = result is { Recycle: false }
                ? "이 위치에는 휴지통이 없어 지우면 되돌릴 수 없습니다"
                : "휴지통으로 보냅니다. 되돌리려면 휴지통에서 [복원]";
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        bool has = list.Count > 0;
        btnAll.Enabled = btnNone.Enabled = has && !busy;
        // Deleting needs at least one checked item.
        btnGo.Enabled = !busy && list.CheckedCount > 0;
        // While busy, the find button stays enabled only to stop a scan. A delete, which shows
        // the wait cursor, leaves it disabled.
        btnFind.Enabled = busy ? !UseWaitCursor : txtFolder.Text.Trim().Length > 0;
    }

    // ------------------------------------------------------------ 지우기

    private async void StartDelete()
    {
        // Deleting requires a scan result, because its Recycle and Place values are used below.
        if (busy || result == null) return;
        var items = Checked();
        if (items.Count == 0) return;
        bool recycle = result.Recycle;
        // Each checked item counts itself plus its Sub. For example, items with Sub 0 and Sub 3
        // give 1 + 4 = 5.
        int allFolders = items.Sum(x => 1 + x.Sub);

        if (!Dialogs.Confirm(this, items.Count, allFolders, recycle, result.Place)) return;

        SetBusy(true, scanning: false);
        cts = new();
        // Shows text such as "3/10", updated on the UI thread.
        var prog = new Progress<int>(i => progText.Text = $"{(recycle ? "휴지통으로 보내는 중" : "지우는 중")} {i}/{items.Count}");
        var token = cts.Token;
        var opts = settings.Options;
        DeleteResult done;
        try
        {
            done = await Task.Run(() => Trash.Run(items, opts, recycle, prog, token));
        }
        catch (Exception ex)
        {
            // The form may have closed during the delete.
            if (IsDisposed) return;
            SetBusy(false, scanning: false);
            recentFails.Add("지우기: " + ex.Message);
            MessageBox.Show(this, "지우지 못했습니다.\n" + ex.Message, "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (IsDisposed) return;
        SetBusy(false, scanning: false);
        // Each folder that could not be removed is recorded with its Rel path and message for the
        // report form.
        foreach (var f in done.Failed) recentFails.Add(f.Item1.Rel + ": " + f.Item2);

        loading = true;
        // Finished items are removed with handlers muted, and the selection is recomputed once
        // afterwards.
        Ui.RemoveDone(list, done);
        loading = false;
        UpdateSelection();

        status.Text = (recycle ? $"{done.Done.Count:N0}개를 휴지통으로 보냄" : $"{done.Done.Count:N0}개를 지움")
                      + (done.Failed.Count > 0 ? $" · 못 지움 {done.Failed.Count:N0}개" : "")
                      + (done.Canceled ? " · 멈춤" : "");

        // The result dialog can open the report form through OpenReport.
        Dialogs.Done(this, done, recycle, autoClose: false, report: OpenReport);
    }

    // ------------------------------------------------------------ 상태

    private void SetBusy(bool on, bool scanning)
    {
        // For a scan, the Find button turns into a red stop button and stays usable. For a delete
        // or an Explorer restart, it is disabled and the wait cursor is shown.
        busy = on;
        progRow.Visible = on;
        // 찾기 단추는 찾는 동안 [멈춤]으로 바뀌고, 지우는 동안은 사용하지 못하게 합니다.
        if (scanning)
        {
            btnFind.Text = on ? "멈춤" : "찾기";
            btnFind.Look = on ? ButtonLook.Danger : ButtonLook.Accent;
        }
        else btnFind.Enabled = !on;
        txtFolder.ReadOnly = on;
        btnBrowse.Enabled = chkJunk.Enabled = chkHidden.Enabled = !on;
        btnReg.Enabled = btnStart.Enabled = !on;
        btnUnreg.Enabled = !on && ShellMenu.IsRegistered;
        btnStartUn.Enabled = !on && StartMenu.IsRegistered;
        // Must be set before UpdateSelection, because UpdateButtons reads UseWaitCursor to decide
        // whether the Find button stays enabled.
        UseWaitCursor = on && !scanning;
        UpdateSelection();
    }

    private void RefreshMenuState()
    {
        // Asks for the registration state on every call and marks a registered entry with the
        // Selected look.
        bool reg = ShellMenu.IsRegistered;
        btnReg.Look = reg ? ButtonLook.Selected : ButtonLook.Normal;
        tip.SetToolTip(btnReg, (reg ? "등록되어 있습니다. " : "") + "탐색기에서 폴더를 우클릭하면 [Nova 빈 폴더 정리]가 나옵니다");
        btnUnreg.Enabled = reg && !busy;
        bool start = StartMenu.IsRegistered;
        btnStart.Look = start ? ButtonLook.Selected : ButtonLook.Normal;
        tip.SetToolTip(btnStart, (start ? "등록되어 있습니다. " : "") + "시작 메뉴 [Nova Works] 폴더에 바로 가기를 만듭니다");
        btnStartUn.Enabled = start && !busy;
    }

    private void DoStoreMenu(bool on)
    {
        // On failure, the error is shown and the button states are left unchanged.
        try { StoreMenu.Set(on); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "우클릭 메뉴를 " + (on ? "켜지" : "끄지") + " 못했습니다.\n" + ex.Message,
                            "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        RefreshMenuState();
        AskRestartExplorer(on
            ? "우클릭 메뉴를 켰습니다.\n탐색기에서 폴더(또는 폴더 안 빈 곳)를 우클릭하면 [Nova 빈 폴더 정리]가 나옵니다.\n누르면 작은 창이 뜨고 그 폴더 아래 빈 폴더를 바로 찾습니다."
            : "우클릭 메뉴를 껐습니다.\n다시 쓰려면 [켜기]를 누르세요.");
    }

    /// <summary>
    /// With a head text, MenuNoticeForm must return Yes before anything happens; without one, a
    /// plain yes/no question asks. Explorer is then restarted with the form busy.
    /// </summary>
    private async void AskRestartExplorer(string head = null)
    {
        if (head != null)
        {
            using var dlg = new MenuNoticeForm(head);
            if (dlg.ShowDialog(this) != DialogResult.Yes) return;
        }
        else if (MessageBox.Show(this, "탐색기를 다시 시작할까요?\n(열려 있던 폴더 창은 닫혔다가 다시 열립니다)", "Nova Empty Folder",
                                 MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        SetBusy(true, scanning: false);
        // SetBusy does not touch this button, so it is disabled here to prevent a second restart.
        btnExplorer.Enabled = false;
        // Sets the stage before the timer starts, so the label does not show text left from an
        // earlier restart.
        progText.Text = StoreMenu.Stage = "탐색기를 끄는 중…";
        // The restart reports its progress only through StoreMenu.Stage, so a UI timer copies that
        // value into the label every 100 ms.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) => progText.Text = StoreMenu.Stage;
        t.Start();

        bool ok;
        try { ok = await StoreMenu.RestartExplorerAsync(); }
        catch { ok = false; }
        t.Dispose();

        if (IsDisposed) return;
        btnExplorer.Enabled = true;
        SetBusy(false, scanning: false);
        if (ok)
            status.Text = StoreMenu.LastReopen.EndsWith("/0", StringComparison.Ordinal) ? "탐색기를 다시 켰습니다"
                          : "탐색기를 다시 켰습니다 · 열려 있던 폴더 창 " + StoreMenu.LastReopen + " 다시 엶";
        if (!ok)
            MessageBox.Show(this, "탐색기를 다시 켜지 못했습니다. PC를 다시 켜 주세요.",
                            "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Brings the window back to the front after Explorer restarts.
        Activate();
    }

    private void DoStartMenu(bool on)
    {
        try
        {
            // The menu state is refreshed only after a successful change. Failures show a warning
            // instead.
            if (on) StartMenu.Register(); else StartMenu.Unregister();
            RefreshMenuState();
            MessageBox.Show(this, on
                ? "시작 메뉴에 등록했습니다.\n시작 → [Nova Works] → [Nova Empty Folder]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                : "시작 메뉴에서 해제했습니다.",
                "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                            "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void DoRegister(bool on)
    {
        try
        {
            // Same pattern as the Start menu entry: refresh and confirm on success, and a warning
            // on failure.
            if (on) ShellMenu.Register(); else ShellMenu.Unregister();
            RefreshMenuState();
            MessageBox.Show(this, on
                ? "우클릭 메뉴를 등록했습니다.\n탐색기에서 폴더(또는 폴더 안 빈 곳)를 우클릭하면 [Nova 빈 폴더 정리]가 나옵니다.\n(윈도우 11은 [추가 옵션 표시] 안)\n\n누르면 작은 창이 뜨고 그 폴더 아래 빈 폴더를 바로 찾습니다.\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                : "우클릭 메뉴를 해제했습니다.",
                "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "우클릭 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                            "Nova Empty Folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ------------------------------------------------------------ 최초 1회

    protected override async void OnShown(EventArgs e)
    {
        // base.OnShown raises Shown, so a scan started by the constructor's handler begins before
        // the columns are fitted to the list's real width.
        base.OnShown(e);
        FitColumns();
        if (Shot.On) return;
        // The check is skipped while Shot.On is set. A newer version is shown only if the form is
        // still open when the check returns.
        string v = await UpdateCheck.NewerVersionAsync();
        if (v != null && !IsDisposed) Ui.ShowNewVersion(this, v);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stops any running operation before closing.
        cts?.Cancel();
        // When the window is minimized or maximized, RestoreBounds holds its normal size, so the
        // next start restores that size.
        Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        settings.WinX = r.X; settings.WinY = r.Y; settings.WinW = r.Width; settings.WinH = r.Height;
        settings.WinMax = WindowState == FormWindowState.Maximized;
        settings.Save();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Calling without a head text shows the plain yes/no question before restarting Explorer.
    /// </summary>
    private void RestartExplorerClick(object s, EventArgs e) => AskRestartExplorer();
}

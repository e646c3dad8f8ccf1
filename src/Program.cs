/*
 * Scans a folder for empty folders, asks before deleting them, and reports the outcome, with a
 * console test path beside the GUI pieces. TestMode checks a folder and scans it with default
 * options, then prints each hit and a summary. AppInfo holds the constants, colors and embedded
 * resources the other classes read. Dialogs builds two small modal forms, one to confirm a delete
 * and one to report the result. FolderListView shows scan results in a virtual, owner-drawn list
 * and keeps its check state in a bool array that runs parallel to its item list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace EmptyFolder
{
    internal static partial class Program
    {
        /// <summary>
        /// --test FOLDER: scans the folder with a new Settings' options and prints what it finds.
        /// Returns 0, 1 when the folder fails the check, 2 when there is no folder.
        /// </summary>
        private static int TestMode(string[] args)
        {
            // args[0] is read as the folder path; an empty array prints the usage line and returns
            // exit code 2 before any scan.
            if (args.Length < 1)
            {
                Console.WriteLine("사용법: EmptyFolder.exe --test FOLDER");
                return 2;
            }
            // The async check is waited on synchronously with no cancellation, and 15000 is passed
            // as given; a non-null string is the reason the folder was refused, printed with exit
            // code 1.
            string why = Scanner.CheckAsync(args[0], System.Threading.CancellationToken.None, 15000).GetAwaiter().GetResult();
            if (why != null)
            {
                Console.WriteLine(why);
                return 1;
            }
            // The scan runs on the path returned by Scanner.Clean rather than the raw argument,
            // uses a fresh Settings' options, and passes null as its third argument and a token
            // that never cancels.
            ScanResult r = Scanner.Scan(Scanner.Clean(args[0]), new Settings().Options, null, System.Threading.CancellationToken.None);
            // One tab-separated line per empty item: the relative path, then Sub, which the list
            // view counts as that many extra folders under the item.
            foreach (EmptyItem it in r.Items)
                Console.WriteLine(it.Rel + "\t" + it.Sub);
            // The summary gives the item count, the folders examined, the folders that could not
            // be opened and the elapsed seconds to one decimal.
            Console.WriteLine("빈 폴더 {0}개 · 폴더 {1}개 살펴봄 · 열 수 없는 폴더 {2}개 · {3:0.0}초", r.Items.Count, r.Folders, r.Errors, r.Time.TotalSeconds);
            return 0;
        }
    }

    /// <summary>
    /// Application-wide constants and shared resources; the colors are reused by Dialogs for
    /// headings, dimmed text and warning boxes.
    /// </summary>
    internal static class AppInfo
    {
        public const string Name = "Iz Empty Folder";
        public const string Id = "emptyfolder";
        public const string Version = "1.0.2.0";
        public const bool Store = false;
        public const string HomeUrl = "https://apps.example";
        public const string VersionUrl = "https://apps.example/emptyfolder/version.json";
        public const string VersionUrlFallback = "https://apps.example/pdftojpg/version.json";
        public const string ReportUrlDefault = "https://contact.example/report";
        public const string PageUrl = "https://apps.example/apps/emptyfolder/";
        public const string HowtoUrl = "https://apps.example/apps/emptyfolder/#howto";
        public const string QnaUrl = "https://apps.example/qna/?cat=emptyfolder";
        public const string MenuText = "Iz 빈 폴더 정리";

        public static string KindText { get { return "베타판"; } }
        public static string VersionText { get { return "V" + Version; } }

        public static string UpdateUrl
        {
            // The IZ_UPDATE_URL environment variable overrides the built-in version URL; ??
            // replaces only null, so a variable that is set but empty is returned as the empty
            // string.
            get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; }
        }

        public static string ExePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Back = Color.FromArgb(243, 243, 243);

        /// <summary>
        /// Each read builds a new Icon from the embedded resource, so every form that assigns it
        /// gets its own instance.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("EmptyFolder.app.ico"))
                {
                    return new Icon(st);
                }
            }
        }

        public static Image Logo
        {
            get
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("EmptyFolder.logo.png"))
                using (Image img = Image.FromStream(st))
                {
                    // GDI+ needs the source stream open for as long as an Image from FromStream
                    // lives; drawing it into a new Bitmap lets both the stream and the source
                    // image be disposed here.
                    return new Bitmap(img);
                }
            }
        }

        public static string DataDir
        {
            get
            {
                // A folder named by Id inside a fixed folder under local application data;
                // CreateDirectory does nothing when the folder exists, so every read returns a
                // folder that is there.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", Id);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    /// <summary>
    /// Both dialogs follow the same order: build a Small, add any Box, put buttons into Buttons,
    /// call Finish, then show modally and dispose.
    /// </summary>
    internal static class Dialogs
    {
        /// <summary>
        /// Converts design pixels to the current UI scale, truncating; for example 88 at a scale of
        /// 1.5 gives 132.
        /// </summary>
        private static int S(int v) { return (int)(v * Ui.Scale); }

        private static RoundButton Accent(string t)
        {
            return new RoundButton { Text = t, Look = ButtonLook.Accent, Font = Ui.Bold,
                Size = new Size(S(88), S(30)), Margin = new Padding(6, 0, 0, 0) };
        }

        private static Button Plain(string t)
        {
            return new Button { Text = t, Size = new Size(88, 30), UseVisualStyleBackColor = true,
                Margin = new Padding(6, 0, 0, 0) };
        }

        /// <summary>
        /// Returns true only when the OK-result button closes the dialog; place is inserted into
        /// the wording only when there is no recycle bin, and total is mentioned only when it
        /// exceeds count.
        /// </summary>
        public static bool Confirm(IWin32Window owner, int count, int total, bool recycle, string place)
        {
            Small f;
            if (recycle)
            {
                f = new Small("휴지통으로 삭제", string.Format("빈 폴더 {0}개를 휴지통으로 보냅니다", count),
                    (total > count ? string.Format("빈 하위 폴더까지 모두 {0}개입니다.\n", total) : "")
                    + "휴지통에서 [복원]으로 되돌릴 수 있습니다.");
                var ok = Accent("삭제"); ok.DialogResult = DialogResult.OK;
                var no = Plain("취소"); no.DialogResult = DialogResult.Cancel;
                f.Buttons.Controls.AddRange(new Control[] { ok, no });
                f.AcceptButton = ok;
                f.CancelButton = no;
                // Focus is set on Shown because the button cannot take focus before the form is
                // visible; here the delete button starts focused.
                f.Shown += delegate { ok.Focus(); };
            }
            else
            {
                f = new Small("삭제", "이 위치에는 휴지통이 없습니다", string.Format(
                    "{0}라 지우면 바로 없어지고 되돌릴 수 없습니다.\n그래도 빈 폴더 {1}개를 지울까요?", place, count)
                    + (total > count ? string.Format(" (빈 하위 폴더까지 {0}개)", total) : ""),
                    AppInfo.AccentDark);
                // In the permanent-delete case the roles swap: the delete button is plain and
                // widened to S(100), and Cancel gets the accent look.
                var ok = Plain("그래도 삭제"); ok.DialogResult = DialogResult.OK; ok.Width = S(100);
                var no = Accent("취소"); no.DialogResult = DialogResult.Cancel;
                f.Buttons.Controls.AddRange(new Control[] { ok, no });
                // Enter and Escape both map to Cancel here, so a permanent delete needs a
                // deliberate click on the delete button.
                f.AcceptButton = no;
                f.CancelButton = no;
                f.Shown += delegate { no.Focus(); };
            }
            f.Finish();
            Shot.AttachAuto(f);
            // ShowDialog does not dispose the form when it closes, so the using block frees it
            // after the result is read.
            using (f)
                return f.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// Builds the result heading from r.Done.Count and recycle, adds a stop marker if
        /// r.Canceled, and lists any failures; report is called only if it is non-null when the
        /// report button is clicked.
        /// </summary>
        public static void Done(IWin32Window owner, DeleteResult r, bool recycle, bool autoClose, Action report)
        {
            string head = r.Done.Count == 0 ? "지운 폴더가 없습니다"
                : recycle ? string.Format("{0}개를 휴지통으로 보냈습니다", r.Done.Count)
                : string.Format("{0}개를 지웠습니다", r.Done.Count);
            if (r.Canceled)
                head += " (멈춤)";
            string text = r.Done.Count > 0 && recycle ? "되돌리려면 휴지통에서 [복원]을 누르세요." : "";
            // The extra line appears when subfolders raised the total: with 3 folders done and
            // r.Folders at 5 it reports 5.
            if (r.Done.Count > 0 && r.Folders > r.Done.Count)
                text = (text.Length > 0 ? text + "\n" : "") + string.Format("빈 하위 폴더까지 모두 {0}개입니다.", r.Folders);
            var f = new Small(recycle ? "휴지통으로 삭제" : "삭제", head, text);
            if (r.Failed.Count > 0)
            {
                // At most 8 failures are listed, each as its relative path and Item2 text; with 11
                // failures, 8 lines are shown plus one line counting the other 3.
                var lines = r.Failed.Take(8).Select(x => "· " + x.Item1.Rel + " — " + x.Item2).ToList();
                if (r.Failed.Count > 8)
                    lines.Add(string.Format("· 그 밖에 {0}개", r.Failed.Count - 8));
                f.Box(string.Format("{0}개는 지우지 않았습니다\n", r.Failed.Count) + string.Join("\n", lines));
                var rep = Ui.OutlineButton("오류 신고", S(88));
                rep.Height = S(28);
                rep.Anchor = AnchorStyles.Left;
                rep.Click += delegate { if (report != null) report(); };
                // The report button goes into column 0 of BottomRow, the stretching column, so it
                // sits at the left while the close button stays right.
                f.BottomRow.Controls.Add(rep, 0, 0);
            }
            var close = Plain("닫기"); close.DialogResult = DialogResult.OK;
            f.Buttons.Controls.Add(close);
            f.AcceptButton = close;
            f.CancelButton = close;
            f.Finish();
            // Auto-close needs the caller to ask for it, no failures, and Shot.On false; a dialog
            // with failures always waits for the user.
            if (autoClose && r.Failed.Count == 0 && !Shot.On)
            {
                var t = new Timer { Interval = 3000 };
                // The 3-second timer starts only once the form is shown; each tick is skipped
                // while the pointer is over the dialog, so it closes on the first tick after the
                // pointer leaves, and the timer is disposed when the form closes.
                t.Tick += delegate { if (f.Bounds.Contains(Cursor.Position)) return; t.Stop(); f.Close(); };
                f.Shown += delegate { t.Start(); };
                f.FormClosed += delegate { t.Dispose(); };
            }
            Shot.AttachAuto(f);
            using (f)
                f.ShowDialog(owner);
        }

        /// <summary>
        /// A fixed, autosizing dialog whose Root column stacks the heading, optional text, optional
        /// Box labels and, last, BottomRow; Finish must run after every Box call, since controls
        /// show in the order they were added.
        /// </summary>
        private class Small : Form
        {
            public readonly TableLayoutPanel Root;
            public readonly FlowLayoutPanel Buttons;
            public readonly TableLayoutPanel BottomRow;

            public Small(string title, string head, string text, Color? headColor = null)
            {
                Ui.AutoScale(this);
                Text = title;
                Icon = AppInfo.AppIcon;
                Font = Ui.Font;
                BackColor = AppInfo.Back;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // The form grows and shrinks to Root, so its size follows the labels, whose
                // MaximumSize width of S(440) with height 0 makes long text wrap instead of
                // widening the dialog.
                Root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(16, 14, 16, 12), Dock = DockStyle.Fill };
                Root.Controls.Add(new Label
                {
                    Text = head,
                    AutoSize = true,
                    Font = new Font("맑은 고딕", 10.5f * Ui.Scale, FontStyle.Bold),
                    ForeColor = headColor ?? Color.FromArgb(25, 25, 25),
                    Margin = new Padding(0, 0, 0, 6),
                    MaximumSize = new Size(S(440), 0),
                });
                if (!string.IsNullOrEmpty(text))
                    Root.Controls.Add(new Label
                    {
                        Text = text,
                        AutoSize = true,
                        ForeColor = AppInfo.Dim,
                        Margin = new Padding(0, 0, 0, 12),
                        MaximumSize = new Size(S(440), 0),
                    });
                // Column 0 takes the spare width and column 1 sizes to Buttons, which is anchored
                // right; MinimumSize S(390) keeps the dialog from shrinking below that width.
                BottomRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill,
                    Margin = new Padding(0, 4, 0, 0), MinimumSize = new Size(S(390), 0) };
                BottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                BottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                Buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                    Anchor = AnchorStyles.Right, Margin = new Padding(0) };
                BottomRow.Controls.Add(Buttons, 1, 0);
                Controls.Add(Root); // BottomRow는 Finish()에서 Root에 넣음(Box 뒤)
            }

            public void Box(string text)
            {
                Root.Controls.Add(new Label { Text = text, AutoSize = true,
                    ForeColor = AppInfo.AccentDark, BackColor = Color.FromArgb(253, 240, 231),
                    Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 10),
                    MaximumSize = new Size(S(440), 0), MinimumSize = new Size(S(390), 0),
                    BorderStyle = BorderStyle.FixedSingle });
            }
            public void Finish()
            {
                Root.Controls.Add(BottomRow);
            }
        }
    }

    // 가상 모드: 화면에 보이는 줄만 OnRetrieveVirtualItem으로 꺼냄.
    // 체크박스는 직접 그림: 체크 상태는 on[] 배열에 두고 머리줄 클릭(전체선택)도 직접 처리.
    internal class FolderListView : ListView
    {
        /// <summary>
        /// Virtual mode requires items from OnRetrieveVirtualItem and a matching VirtualListSize;
        /// OwnerDraw routes all painting through the draw overrides below.
        /// </summary>
        public FolderListView()
        {
            Dock = DockStyle.Fill;
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            BorderStyle = BorderStyle.None;
            HeaderStyle = ColumnHeaderStyle.Clickable;
            OwnerDraw = true;
            AllowDrop = true;
            VirtualMode = true;
            VirtualListSize = 0;
            DoubleBuffered = true;
        }
        public event EventHandler CheckChanged;

        /// <summary>
        /// When true, OnRetrieveVirtualItem adds a third sub-item with the creation date.
        /// </summary>
        private bool created;
        private List<EmptyItem> data = new List<EmptyItem>();
        /// <summary>
        /// One flag per entry in data, index for index; SetItems and RemoveDone rebuild both
        /// together so the lengths stay equal.
        /// </summary>
        private bool[] on = new bool[0];
        /// <summary>
        /// Number of true flags in on, kept current by Recount and by Set's increments.
        /// </summary>
        private int checkedCount;
        private int checkedTotal; // 체크된 것들을 빈 하위 폴더까지 센 수

        public int Count { get { return data.Count; } }
        public int CheckedCount { get { return checkedCount; } }
        public int CheckedTotal { get { return checkedTotal; } }
        public List<EmptyItem> CheckedData()
        {
            // Keeps items whose flag at the same index is true, in list order.
            return data.Where((x, i) => on[i]).ToList();
        }
        public EmptyItem SelectedData
        {
            // Uses only the first selected index and returns null when nothing is selected or the
            // index is past the end of data.
            get { return SelectedIndices.Count > 0 && SelectedIndices[0] < data.Count ? data[SelectedIndices[0]] : null; }
        }

        /// <summary>
        /// Every new item starts checked; the counts are recomputed before VirtualListSize changes,
        /// and CheckChanged fires even if nothing differs.
        /// </summary>
        public void SetItems(IEnumerable<EmptyItem> items, bool withCreated)
        {
            created = withCreated;
            data = items.ToList();
            on = Enumerable.Repeat(true, data.Count).ToArray();
            Recount();
            SelectedIndices.Clear();
            VirtualListSize = data.Count;
            Invalidate();
            if (CheckChanged != null) CheckChanged(this, EventArgs.Empty);
        }

        // 지운 폴더들을 목록에서 뺌
        public void RemoveDone(IEnumerable<EmptyItem> done)
        {
            // Rows are matched against done with the HashSet's default equality for EmptyItem;
            // kept rows carry their flags with them, so checks made before the delete survive.
            var gone = new HashSet<EmptyItem>(done);
            var keepIt = new List<EmptyItem>();
            var keepOn = new List<bool>();
            for (int i = 0; i < data.Count; i++)
            {
                if (!gone.Contains(data[i])) { keepIt.Add(data[i]); keepOn.Add(on[i]); }
            }
            data = keepIt;
            on = keepOn.ToArray();
            Recount();
            SelectedIndices.Clear();
            VirtualListSize = data.Count;
            Invalidate();
            if (CheckChanged != null) CheckChanged(this, EventArgs.Empty);
        }

        // 전체선택/전체해제
        public void SetAll(bool value)
        {
            for (int i = 0; i < on.Length; i++)
                on[i] = value;
            Recount();
            Invalidate();
            if (CheckChanged != null) CheckChanged(this, EventArgs.Empty);
        }

        // 클릭/스페이스: 가리킨(또는 선택된) 줄들의 체크를 한꺼번에
        private void Set(IEnumerable<int> rows, bool value)
        {
            // Rows out of range or already at value are skipped, which keeps the counters from
            // drifting when the same row appears twice or is already set.
            bool changed = false;
            foreach (int i in rows)
            {
                if (i < 0 || i >= on.Length || on[i] == value) continue;
                on[i] = value;
                changed = true;
                // A row counts as itself plus its Sub; checking a row with Sub 2 adds 1 to
                // checkedCount and 3 to checkedTotal.
                int cost = 1 + data[i].Sub;
                checkedCount += value ? 1 : -1;
                checkedTotal += value ? cost : -cost;
                if (i < VirtualListSize)
                    RedrawItems(i, i, true);
            }
            // The header repaint and CheckChanged happen only when at least one flag actually
            // changed.
            if (!changed) return;
            InvalidateHeader();
            if (CheckChanged != null) CheckChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Full recount from on and data, used after bulk changes where per-row bookkeeping in Set
        /// would not apply.
        /// </summary>
        private void Recount()
        {
            checkedCount = 0;
            checkedTotal = 0;
            for (int i = 0; i < on.Length; i++)
            {
                if (!on[i]) continue;
                checkedCount++;
                checkedTotal += 1 + data[i].Sub;
            }
            InvalidateHeader();
        }

        private float K
        {
            get { return Ui.K(this); }
        }

        /// <summary>
        /// Repaints only a strip 30 design pixels tall (scaled by K) at the top, where the header
        /// checkbox is drawn; skipped while there is no window handle.
        /// </summary>
        private void InvalidateHeader()
        {
            if (IsHandleCreated)
                Invalidate(new Rectangle(0, 0, Width, (int)(30 * K)));
        }

        protected override void OnRetrieveVirtualItem(RetrieveVirtualItemEventArgs e)
        {
            // Virtual mode must always receive an item, so an index past data gets an empty row
            // instead of an exception.
            EmptyItem it = e.ItemIndex < data.Count ? data[e.ItemIndex] : null;
            if (it == null)
            {
                e.Item = new ListViewItem("");
                return;
            }
            var li = new ListViewItem(it.Text) { Tag = it, ToolTipText = it.Path };
            // The second column shows Sub with a unit suffix, or a dash when it is zero; a
            // MinValue date shows as blank.
            li.SubItems.Add(it.Sub > 0 ? it.Sub + "개" : "-");
            if (created)
                li.SubItems.Add(it.Created > DateTime.MinValue ? it.Created.ToString("yyyy-MM-dd") : "");
            e.Item = li;
        }

        /// <summary>
        /// The glyph sits 4 scaled pixels from the cell's left edge, centered vertically; drawing
        /// and hit testing both use this, so the clickable area matches the drawn box.
        /// </summary>
        private Rectangle BoxRect(Rectangle cell, Graphics g)
        {
            Size gl = CheckBoxRenderer.GetGlyphSize(g, CheckBoxState.CheckedNormal);
            return new Rectangle(cell.X + (int)(4 * K), cell.Y + (cell.Height - gl.Height) / 2, gl.Width, gl.Height);
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            if (e.ColumnIndex != 0)
            {
                e.DrawDefault = true;
                return;
            }
            e.DrawBackground();
            // Three states: checked when every row is checked and the list is not empty, mixed for
            // a partial selection such as 3 of 5, unchecked otherwise, including an empty list.
            bool all = data.Count > 0 && checkedCount == data.Count;
            bool some = checkedCount > 0 && !all;
            CheckBoxState st = all ? CheckBoxState.CheckedNormal : some ? CheckBoxState.MixedNormal : CheckBoxState.UncheckedNormal;
            Size gl = CheckBoxRenderer.GetGlyphSize(e.Graphics, st);
            int x = e.Bounds.X + (int)(6 * K);
            int y = e.Bounds.Y + (e.Bounds.Height - gl.Height) / 2;
            CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(x, y), st);
            var rc = new Rectangle(x + gl.Width + (int)(6 * K), e.Bounds.Y, e.Bounds.Width - gl.Width - (int)(14 * K), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, rc, SystemColors.ControlText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            // Rows are left to OnDrawSubItem, which paints every cell including its background.
            e.DrawDefault = false;
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            int idx = e.ItemIndex;
            bool check = idx >= 0 && idx < on.Length && on[idx];
            bool sel = e.Item.Selected;
            // Selection is shown with the highlight color only while focused and a lighter gray
            // otherwise; unchecked rows get gray text so they read as excluded.
            Color back = sel ? (Focused ? SystemColors.Highlight : SystemColors.ControlLight) : BackColor;
            Color fore = sel && Focused ? SystemColors.HighlightText
                       : check ? SystemColors.WindowText : Color.FromArgb(150, 150, 150);
            using (var b = new SolidBrush(back))
                e.Graphics.FillRectangle(b, e.Bounds);

            Rectangle rc = e.Bounds;
            TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            if (e.ColumnIndex == 0)
            {
                Rectangle box = BoxRect(rc, e.Graphics);
                CheckBoxRenderer.DrawCheckBox(e.Graphics, box.Location, check ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);
                // In the first column the text starts 4 scaled pixels after the box, with width
                // clamped at zero for narrow columns.
                rc = new Rectangle(box.Right + (int)(4 * K), rc.Y, Math.Max(0, rc.Right - box.Right - (int)(4 * K)), rc.Height);
                f |= TextFormatFlags.Default;
            }
            else
            {
                // Other columns are inset on both sides and follow their column's TextAlign.
                rc.Inflate(-(int)(4 * K), 0);
                HorizontalAlignment a = Columns[e.ColumnIndex].TextAlign;
                f |= a == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter
                    : a == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.Left;
            }
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, rc, fore, f);
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            base.OnColumnClick(e);
            if (e.Column != 0 || data.Count == 0) return;
            // Clicking the first header checks all rows unless all are already checked, in which
            // case it clears them; with 5 rows and 3 checked it checks all 5.
            SetAll(checkedCount != data.Count);
        }

        /// <summary>
        /// Reset on every mouse down and set only when a left click landed in the checkbox area of
        /// a row.
        /// </summary>
        public bool LastClickOnBox { get; private set; }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            LastClickOnBox = false;
            if (e.Button == MouseButtons.Left)
            {
                ListViewHitTestInfo h = HitTest(e.Location);
                if (h.Item != null && h.Item.SubItems.Count > 0)
                {
                    // The row bounds are cut to the first column's width, and the box is grown by
                    // 3 scaled pixels each side to give a larger target.
                    Rectangle cell = h.Item.GetBounds(ItemBoundsPortion.Entire);
                    cell.Width = Columns[0].Width;
                    using (Graphics g = CreateGraphics())
                    {
                        Rectangle box = BoxRect(cell, g);
                        box.Inflate((int)(3 * K), (int)(3 * K));
                        if (box.Contains(e.Location))
                        {
                            LastClickOnBox = true;
                            int i = h.Item.Index;
                            Set(new[] { i }, !on[i]); // 네모 체크박스만 상태를 뒤바꿈
                        }
                    }
                }
            }
            // The base handler still runs after a box toggle, so the click also selects the row as
            // usual.
            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && SelectedIndices.Count > 0)
            {
                var rows = SelectedIndices.Cast<int>().ToList();
                int focus = FocusedItem != null ? FocusedItem.Index : rows[0];
                // For example, with a checked focused row and an unchecked second selected row,
                // both end up unchecked.
                bool value = !(focus >= 0 && focus < on.Length && on[focus]); // 포커스 줄 반대로 → 고른 줄 전부 맞춤
                Set(rows, value);
                e.Handled = true;
                e.SuppressKeyPress = true; // 경고음 뺌
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Selected-row colors depend on Focused, so the whole list repaints when focus comes or
        /// goes.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}

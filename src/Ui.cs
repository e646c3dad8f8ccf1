using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EmptyFolder
{
    /// <summary>
    /// The look that every form shares: fonts, scaling, buttons and the folder list, and the
    /// hand-off of folders and addresses to Explorer.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Windows' own text size ("Make text bigger"), 1 when it is not set. For example, a
        /// TextScaleFactor of 125 gives 1.25.
        /// </summary>
        public static readonly float Scale = ReadScale();

        public static readonly Font Font = new Font("맑은 고딕", 9f * Scale);
        public static readonly Font Bold = new Font("맑은 고딕", 9f * Scale, FontStyle.Bold);
        public static readonly Font Small = new Font("맑은 고딕", 8f * Scale);

        private static float ReadScale()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility"))
            {
                object v = k?.GetValue("TextScaleFactor");
                return v is int percent && percent > 0 ? percent / 100f : 1f;
            }
        }

        public static void AutoScale(Form form)
        {
            form.AutoScaleDimensions = new SizeF(96f, 96f);
            form.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// The monitor's DPI / 96, times Scale. Mono's Control has no DeviceDpi, so the DPI comes
        /// from the screen's Graphics.
        /// </summary>
        public static float K(Control control)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                return g.DpiX / 96f * Scale;
        }

        public static Button Btn(string text, int w, int h)
        {
            return new Button { Text = text, Size = new Size(w, h), UseVisualStyleBackColor = true };
        }

        public static RoundButton AccentButton(string text, int w, int h)
        {
            return new RoundButton { Text = text, Look = ButtonLook.Accent, Font = Bold, Size = new Size(w, h) };
        }

        public static RoundButton OutlineButton(string text, int w)
        {
            return new RoundButton { Text = text, Look = ButtonLook.Outline, Size = new Size(w, 28) };
        }

        public static FolderListView FolderList()
        {
            return new FolderListView();
        }

        /// <summary>created says whether the list has the "만든 날짜" column.</summary>
        public static void Fill(FolderListView list, IEnumerable<EmptyItem> items, bool created)
        {
            list.SetItems(items, created);
        }

        public static void RemoveDone(FolderListView list, DeleteResult result)
        {
            list.RemoveDone(result.Done);
        }

        /// <summary>Explorer opens a folder in a window of its own and an address in the browser.</summary>
        public static void OpenFolder(string path)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = false });
        }

        public static void OpenUrl(string url)
        {
            OpenFolder(url);
        }

        public static PictureBox LogoBox(ToolTip tip, int size)
        {
            var box = new PictureBox
            {
                Image = AppInfo.Logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(size, size),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 0),
            };
            box.Click += delegate { OpenUrl(AppInfo.HomeUrl); };
            tip.SetToolTip(box, AppInfo.Name + " " + AppInfo.KindText + " " + AppInfo.VersionText);
            return box;
        }

        public static void ShowNewVersion(IWin32Window owner, string version)
        {
            if (MessageBox.Show(owner, string.Format("새 버전 {0}이 나왔습니다.\n홈페이지에서 받을까요?", version), AppInfo.Name,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenUrl(AppInfo.PageUrl);
        }

        /// <summary>A strip about 40 high with the news of a new version and a link to the page.</summary>
        public static Panel UpdateBar(string version)
        {
            var bar = new Panel { Dock = DockStyle.Fill, Height = 40, BackColor = Color.FromArgb(253, 240, 231), Margin = new Padding(0, 8, 0, 0), Padding = new Padding(12, 12, 12, 0) };
            var link = new LinkLabel
            {
                Text = string.Format("새 버전 {0}이 나왔습니다 · 받으러 가기", version),
                // The panel's padding places the text: Mono's LinkLabel draws and hit-tests
                // correctly only with the default TopLeft alignment.
                Dock = DockStyle.Fill,
                LinkColor = AppInfo.AccentDark,
            };
            link.LinkClicked += delegate { OpenUrl(AppInfo.PageUrl); };
            bar.Controls.Add(link);
            return bar;
        }
    }

    /// <summary>
    /// The screenshot mode: when IZ_SHOT names a folder, each form that is attached saves a PNG of
    /// itself there a moment after it is shown.
    /// </summary>
    internal static class Shot
    {
        private static readonly string Dir = Environment.GetEnvironmentVariable("IZ_SHOT");
        private static int count;

        public static bool On
        {
            get { return !string.IsNullOrEmpty(Dir); }
        }

        public static void Attach(Form form, Size clientSize)
        {
            if (!On) return;
            form.Shown += delegate { form.ClientSize = clientSize; };
            AttachAuto(form);
        }

        /// <summary>For dialogs, which size themselves.</summary>
        public static void AttachAuto(Form form)
        {
            if (!On) return;
            form.Shown += delegate
            {
                var t = new Timer { Interval = 700 };
                t.Tick += delegate
                {
                    t.Dispose();
                    if (form.IsDisposed) return;
                    Directory.CreateDirectory(Dir);
                    string file = Path.Combine(Dir, string.Format("{0:00}-{1}.png", ++count, form.GetType().Name));
                    // DrawToBitmap draws a blank under Mono, so the screen itself is copied.
                    Rectangle r = form.Bounds;
                    using (var bmp = new Bitmap(r.Width, r.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                            g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                        bmp.Save(file, ImageFormat.Png);
                    }
                };
                t.Start();
            };
        }
    }
}

/*
 * This is the process entry point. A leading flag picks one of several single-window modes, and
 * otherwise the main form opens. A "--test" flag runs before settings are loaded and returns its
 * own exit code. Every other path returns 0.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace EmptyFolder
{
    internal static partial class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 1 && args[0] == "--test")
                return TestMode(args.Skip(1).ToArray());

            Settings settings = Settings.Load();
            if (args.Length >= 1 && args[0] == "--report-ui")
            {
                // This previews the report window with one sample failure line and no folder.
                Application.Run(new ReportForm(settings, new string[] { "여행 사진\\임시: 권한이 없음" }, null));
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--newver-ui")
            {
                Ui.ShowNewVersion(null, args.Length > 1 ? args[1] : "9.9.9.0");
                return 0;
            }
            // This mode needs a folder in args[1] and opens the scan window for that folder alone.
            if (args.Length >= 2 && args[0] == "--rc")
            {
                Application.Run(new RcForm(settings, args[1]));
                return 0;
            }

            ShellMenu.FixIfMoved();
            StartMenu.FixIfMoved();
            // The first argument that is not a "--" flag is the folder to open. If there is none,
            // null reaches MainForm.
            string folder = args.FirstOrDefault(a => !a.StartsWith("--"));
            Application.Run(new MainForm(settings, folder));
            return 0;
        }
    }
}

/*
 * Exercises the folder menu entry in the current user's registry, the Start menu shortcut and an
 * Explorer restart. The menu and the shortcut are driven both through the main window's buttons
 * and through ShellMenu and StartMenu directly. Each click is posted and its dialog answered,
 * because the handlers show a modal dialog. The shortcut is read by a relative path, so each test
 * first sets the current directory to a fresh temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EmptyFolder.Tests
{
    public class MenuTests
    {
        public MenuTests() { Temp.Setup(); }

        /// <summary>
        /// The key whose default value holds the command line the folder menu runs; Registered
        /// reads that value, or gives null when the key is absent.
        /// </summary>
        private const string Command = @"Software\Classes\Directory\shell\emptyfolder\command";

        private static MainForm Open()
        {
            return UiThread.Run(() =>
            {
                var f = new MainForm(Settings.Load(), null);
                f.Show();
                return f;
            });
        }

        /// <summary>
        /// Post returns at once, so Answer, on the test thread, can press the dialog's button; the
        /// answer defaults to OK.
        /// </summary>
        private static void Click(MainForm form, string button, DialogResult answer = DialogResult.OK)
        {
            UiThread.Post(() => UiThread.Field<Button>(form, button).PerformClick());
            UiThread.Answer(answer);
        }

        private static string Registered()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Command))
                return k?.GetValue("") as string;
        }

        [Fact]
        public void MenusAreRegisteredAndRemovedByTheMainWindowsButtons()
        {
            Environment.CurrentDirectory = Temp.Dir("programs");
            string link = Path.Combine("Nova Works", "Nova Empty Folder.lnk");
            MainForm form = Open();
            Click(form, "btnReg");
            // The command quotes the exe path and passes --rc with the clicked folder as %1, which
            // the shell fills in.
            Assert.Equal("\"" + Temp.Exe + "\" --rc \"%1\"", Registered());
            Click(form, "btnStart");
            Assert.Contains("TargetPath=" + Temp.Exe, File.ReadAllLines(link));
            // After registering, the matching remove buttons are enabled.
            Assert.True(UiThread.Run(() => UiThread.Field<Button>(form, "btnUnreg").Enabled && UiThread.Field<Button>(form, "btnStartUn").Enabled));

            Click(form, "btnUnreg");
            Assert.False(ShellMenu.IsRegistered);
            // The key for a folder's background menu must be gone after removal too.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\Background\shell\emptyfolder"));
            Click(form, "btnStartUn");
            // Removing the shortcut removes its folder as well.
            Assert.False(Directory.Exists("Nova Works"));
            UiThread.Run(() => form.Close());
        }

        [Fact]
        public void FixIfMovedPointsBothMenusAtTheExeAgain()
        {
            Environment.CurrentDirectory = Temp.Dir("programs");
            // With nothing registered, FixIfMoved must create neither the menu nor the shortcut.
            ShellMenu.FixIfMoved();
            StartMenu.FixIfMoved();
            Assert.Null(Registered());
            Assert.False(StartMenu.IsRegistered);

            ShellMenu.Register();
            StartMenu.Register();
            // Both entries are pointed at an old exe path, by rewriting the registry value and the
            // shortcut's key=value text, so they look like they belong to a moved program.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Command))
                k.SetValue("", "\"/old/EmptyFolder.exe\" --rc \"%1\"");
            string link = Path.Combine("Nova Works", "Nova Empty Folder.lnk");
            File.WriteAllText(link, "TargetPath=/old/EmptyFolder.exe\n");
            ShellMenu.FixIfMoved();
            StartMenu.FixIfMoved();
            // FixIfMoved has pointed both at the test assembly's own location again.
            Assert.Equal("\"" + Temp.Exe + "\" --rc \"%1\"", Registered());
            Assert.Contains("TargetPath=" + Temp.Exe, File.ReadAllLines(link));
            // Both are removed again, so later tests start with no menu.
            ShellMenu.Unregister();
            StartMenu.Unregister();
        }

        [Fact]
        public void RestartingExplorerReopensTheFolderWindows()
        {
            // The folder where explorer.exe keeps open.txt, the list of open folder windows that
            // ShellApplication.Windows reads.
            string dir = Environment.GetEnvironmentVariable("EXPLORER_STUB_DIR");
            string folder = Temp.Dir("window");
            // Explorer runs as the shell, with one folder window open.
            System.Diagnostics.Process.Start("explorer.exe").Dispose();
            UiThread.WaitUntil(() => System.Diagnostics.Process.GetProcessesByName("explorer").Length > 0);
            Ui.OpenFolder(folder);
            // The window counts as open once its folder is listed in open.txt.
            UiThread.WaitUntil(() => File.ReadAllText(Path.Combine(dir, "open.txt")).Contains(folder));

            MainForm form = Open();
            // The button asks first, and Yes lets it restart Explorer.
            Click(form, "btnExplorer", DialogResult.Yes);
            var status = UiThread.Run(() => UiThread.Field<ToolStripStatusLabel>(form, "status"));
            UiThread.WaitUntil(() => status.Text.StartsWith("탐색기를 다시 켰습니다"));
            // The exact status text is checked, with 1/1 for the one folder window open before the
            // restart.
            Assert.Equal("탐색기를 다시 켰습니다 · 열려 있던 폴더 창 1/1 다시 엶", UiThread.Run(() => status.Text));
            // After the restart, the folder must be listed in open.txt again.
            UiThread.WaitUntil(() => File.ReadAllText(Path.Combine(dir, "open.txt")).Contains(folder));
            UiThread.Run(() => form.Close());
            // Every explorer process is killed, so none outlives the test.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("explorer"))
                p.Kill();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace EmptyFolder
{
    /// <summary>
    /// Explorer's right-click menu for folders and for the empty space inside a folder. Its
    /// command opens RcForm with --rc.
    /// </summary>
    internal static class ShellMenu
    {
        private const string FolderKey = @"Software\Classes\Directory\shell\" + AppInfo.Id;
        private const string BackgroundKey = @"Software\Classes\Directory\Background\shell\" + AppInfo.Id;

        private static string Command(string arg)
        {
            return "\"" + AppInfo.ExePath + "\" --rc \"" + arg + "\"";
        }

        public static bool IsRegistered
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(FolderKey + @"\command"))
                    return k != null;
            }
        }

        public static void Register()
        {
            Write(FolderKey, "%1");
            Write(BackgroundKey, "%V");
        }

        private static void Write(string key, string arg)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("", AppInfo.MenuText);
                k.SetValue("Icon", "\"" + AppInfo.ExePath + "\"");
            }
            using (RegistryKey c = Registry.CurrentUser.CreateSubKey(key + @"\command"))
                c.SetValue("", Command(arg));
        }

        public static void Unregister()
        {
            Registry.CurrentUser.DeleteSubKeyTree(FolderKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(BackgroundKey, false);
        }

        /// <summary>Registers again when the registered command names another exe.</summary>
        public static void FixIfMoved()
        {
            using (RegistryKey c = Registry.CurrentUser.OpenSubKey(FolderKey + @"\command"))
            {
                if (c == null || c.GetValue("") as string == Command("%1"))
                    return;
            }
            Register();
        }
    }

    /// <summary>The shortcut "Nova Works\Nova Empty Folder" in the Start menu.</summary>
    internal static class StartMenu
    {
        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Nova Works"); }
        }

        private static string LinkPath
        {
            get { return Path.Combine(Folder, "Nova Empty Folder.lnk"); }
        }

        public static bool IsRegistered
        {
            get { return File.Exists(LinkPath); }
        }

        public static void Register()
        {
            Directory.CreateDirectory(Folder);
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            dynamic link = shell.CreateShortcut(LinkPath);
            link.TargetPath = AppInfo.ExePath;
            link.WorkingDirectory = Path.GetDirectoryName(AppInfo.ExePath);
            link.Save();
        }

        public static void Unregister()
        {
            if (File.Exists(LinkPath))
                File.Delete(LinkPath);
            // The folder may hold other apps' shortcuts, so it goes only when left empty.
            if (Directory.Exists(Folder) && !Directory.EnumerateFileSystemEntries(Folder).Any())
                Directory.Delete(Folder);
        }

        /// <summary>Points the shortcut at this exe when it has moved.</summary>
        public static void FixIfMoved()
        {
            if (!IsRegistered)
                return;
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            string target = shell.CreateShortcut(LinkPath).TargetPath;
            if (!string.Equals(target, AppInfo.ExePath, StringComparison.OrdinalIgnoreCase))
                Register();
        }
    }

    /// <summary>The right-click menu of the Store edition, and restarting Explorer.</summary>
    internal static class StoreMenu
    {
        /// <summary>What RestartExplorerAsync is doing now, for the main window to show.</summary>
        public static string Stage = "";
        /// <summary>"reopened/open": how many of the open folder windows came back.</summary>
        public static string LastReopen = "0/0";

        public static void Set(bool on)
        {
            if (on) ShellMenu.Register(); else ShellMenu.Unregister();
        }

        /// <summary>
        /// Ends Explorer and brings it back with the folder windows that were open. Returns
        /// whether Explorer is back.
        /// </summary>
        public static async Task<bool> RestartExplorerAsync()
        {
            Stage = "탐색기를 끄는 중…";
            var folders = new List<string>();
            dynamic shell = Interaction.CreateObject("Shell.Application");
            foreach (dynamic w in shell.Windows())
            {
                string url = w.LocationURL;
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile)
                    folders.Add(uri.LocalPath);
            }
            await Task.Run(() =>
            {
                foreach (Process p in Process.GetProcessesByName("explorer"))
                {
                    using (p)
                    {
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
            });

            // Windows starts Explorer again by itself after a moment; when it doesn't, it is
            // started here.
            Stage = "탐색기를 켜는 중…";
            bool back = await WaitExplorer(3000);
            if (!back)
            {
                Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false }).Dispose();
                back = await WaitExplorer(10000);
            }

            Stage = "폴더 창을 다시 여는 중…";
            int reopened = 0;
            foreach (string f in folders)
            {
                try
                {
                    Ui.OpenFolder(f);
                    reopened++;
                }
                catch (Exception)
                {
                }
            }
            LastReopen = reopened + "/" + folders.Count;
            return back;
        }

        private static async Task<bool> WaitExplorer(int ms)
        {
            for (int waited = 0; waited < ms; waited += 250)
            {
                if (Process.GetProcessesByName("explorer").Length > 0)
                    return true;
                await Task.Delay(250);
            }
            return false;
        }
    }
}

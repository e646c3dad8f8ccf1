// Stand-in for two Windows COM objects that Mono lacks: WScript.Shell (shortcuts) and
// Shell.Application (the open folder windows). Mono's Interaction.CreateObject finds these
// classes by their [ProgId] in a DLL beside the exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ComShell
{
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public WshShortcut CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }
    }

    /// <summary>A shortcut kept as a small key=value text file; an existing one is read back.</summary>
    public class WshShortcut
    {
        private readonly string path;

        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";

        public WshShortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string value = line.Substring(eq + 1);
                switch (line.Substring(0, eq))
                {
                    case "TargetPath": TargetPath = value; break;
                    case "WorkingDirectory": WorkingDirectory = value; break;
                }
            }
        }

        public void Save()
        {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory });
        }
    }

    [ProgId("Shell.Application")]
    public class ShellApplication
    {
        /// <summary>The folder windows that stubs/explorer.exe has open, from its list file.</summary>
        public List<FolderWindow> Windows()
        {
            string dir = Environment.GetEnvironmentVariable("EXPLORER_STUB_DIR") ?? "/tmp/explorer-stub";
            string list = Path.Combine(dir, "open.txt");
            if (!File.Exists(list))
                return new List<FolderWindow>();
            return File.ReadAllLines(list).Where(l => l.Length > 0).Select(l => new FolderWindow(l)).ToList();
        }
    }

    public class FolderWindow
    {
        public FolderWindow(string folder)
        {
            LocationURL = new Uri(folder).AbsoluteUri;
        }

        public string LocationURL { get; }
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace EmptyFolder
{
    /// <summary>
    /// The user's settings, kept as a plain key=value text file in AppInfo.DataDir. A missing
    /// file or a value that can't be read leaves the default.
    /// </summary>
    internal class Settings
    {
        public bool Junk { get; set; } = true;
        public bool Hidden { get; set; }
        public string Folder { get; set; } = "";
        public int WinX { get; set; }
        public int WinY { get; set; }
        public int WinW { get; set; }
        public int WinH { get; set; }
        public bool WinMax { get; set; }
        /// <summary>Where ReportForm sends its reports.</summary>
        public string ReportUrl { get; set; } = AppInfo.ReportUrlDefault;

        public ScanOptions Options
        {
            get { return new ScanOptions { Junk = Junk, Hidden = Hidden }; }
        }

        private static string FilePath
        {
            get { return Path.Combine(AppInfo.DataDir, "settings.txt"); }
        }

        public static Settings Load()
        {
            var s = new Settings();
            var v = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception)
            {
                return s;
            }
            bool b;
            int n;
            string t;
            if (v.TryGetValue("Junk", out t) && bool.TryParse(t, out b)) s.Junk = b;
            if (v.TryGetValue("Hidden", out t) && bool.TryParse(t, out b)) s.Hidden = b;
            if (v.TryGetValue("WinMax", out t) && bool.TryParse(t, out b)) s.WinMax = b;
            if (v.TryGetValue("WinX", out t) && int.TryParse(t, out n)) s.WinX = n;
            if (v.TryGetValue("WinY", out t) && int.TryParse(t, out n)) s.WinY = n;
            if (v.TryGetValue("WinW", out t) && int.TryParse(t, out n)) s.WinW = n;
            if (v.TryGetValue("WinH", out t) && int.TryParse(t, out n)) s.WinH = n;
            if (v.TryGetValue("Folder", out t)) s.Folder = t;
            if (v.TryGetValue("ReportUrl", out t) && t.Length > 0) s.ReportUrl = t;
            return s;
        }

        public void Save()
        {
            File.WriteAllLines(FilePath, new[]
            {
                "Junk=" + Junk,
                "Hidden=" + Hidden,
                "Folder=" + Folder,
                "WinX=" + WinX,
                "WinY=" + WinY,
                "WinW=" + WinW,
                "WinH=" + WinH,
                "WinMax=" + WinMax,
                "ReportUrl=" + ReportUrl,
            });
        }
    }
}

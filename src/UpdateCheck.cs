using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EmptyFolder
{
    /// <summary>
    /// Looks for a newer version in version.json, which lists versions by app id, as in
    /// {"emptyfolder": "1.0.3.0", "pdftojpg": "2.1.0.0"}. Being offline is normal, so every error
    /// gives null.
    /// </summary>
    internal static class UpdateCheck
    {
        /// <summary>The newest version when it is newer than AppInfo.Version, else null.</summary>
        public static async Task<string> NewerVersionAsync()
        {
            string url = AppInfo.UpdateUrl;
            string latest = await Fetch(url);
            // Only the built-in address has a fallback, another app's version.json.
            if (latest == null && url == AppInfo.VersionUrl)
                latest = await Fetch(AppInfo.VersionUrlFallback);
            if (latest == null || !Version.TryParse(latest, out Version v) || v <= Version.Parse(AppInfo.Version))
                return null;
            return latest;
        }

        /// <summary>The same as NewerVersionAsync, at most once a day, else null.</summary>
        public static async Task<string> DailyAsync()
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            try
            {
                string file = Path.Combine(AppInfo.DataDir, "update-check.txt");
                if (File.Exists(file) && File.ReadAllText(file).Trim() == today)
                    return null;
                File.WriteAllText(file, today);
            }
            catch (Exception)
            {
                return null;
            }
            return await NewerVersionAsync();
        }

        private static async Task<string> Fetch(string url)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    string json = await http.GetStringAsync(url);
                    Match m = Regex.Match(json, "\"" + Regex.Escape(AppInfo.Id) + "\"\\s*:\\s*\"([^\"]+)\"");
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

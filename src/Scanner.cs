using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EmptyFolder
{
    internal class ScanOptions
    {
        /// <summary>Thumbs.db and desktop.ini do not count as files.</summary>
        public bool Junk { get; set; }
        /// <summary>Hidden folders are looked into.</summary>
        public bool Hidden { get; set; }
    }

    internal class EmptyItem
    {
        public string Path { get; set; }
        public string Rel { get; set; }
        public string Text { get { return Rel; } }
        public int Sub { get; set; }
        public DateTime Created { get; set; }
    }

    internal class ScanProgress
    {
        public int Folders { get; set; }
        public int Found { get; set; }
    }

    internal class ScanResult
    {
        public string Root { get; set; }
        public List<EmptyItem> Items { get; set; } = new List<EmptyItem>();
        public int Folders { get; set; }
        public int Errors { get; set; }
        public TimeSpan Time { get; set; }
        public bool Recycle { get; set; }
        public string Place { get; set; }
    }

    internal static class Scanner
    {
        /// <summary>
        /// The full path without a trailing separator; a drive root such as "C:\" keeps its own.
        /// A malformed path throws.
        /// </summary>
        public static string Clean(string folder)
        {
            string full = Path.GetFullPath(folder);
            string root = Path.GetPathRoot(full);
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>
        /// Null when the folder can be scanned, else the message to show. A dropped network share
        /// can hang for a long time, so the check gives up after timeoutMs.
        /// </summary>
        public static async Task<string> CheckAsync(string folder, CancellationToken token, int timeoutMs)
        {
            Task<string> check = Task.Run(() =>
            {
                string full;
                try { full = Clean(folder); }
                catch (Exception) { return "폴더 경로가 올바르지 않습니다.\n" + folder; }
                if (!Directory.Exists(full))
                    return "폴더가 없습니다.\n" + full;
                try { Directory.EnumerateFileSystemEntries(full).Any(); }
                catch (Exception ex) { return "폴더를 열 수 없습니다.\n" + ex.Message; }
                return null;
            });
            Task first = await Task.WhenAny(check, Task.Delay(timeoutMs, token)).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (first != check)
                return "폴더가 응답하지 않습니다. 네트워크 연결을 확인하세요.\n" + folder;
            return check.Result;
        }

        /// <summary>
        /// Walks the tree on the calling thread. Only the topmost empty folders become items, and
        /// the scanned folder itself never does.
        /// </summary>
        public static ScanResult Scan(string folder, ScanOptions opts, IProgress<ScanProgress> progress, CancellationToken token)
        {
            var sw = Stopwatch.StartNew();
            var walk = new Walk(folder, opts, progress, token);
            walk.Visit(new DirectoryInfo(folder), true);
            bool recycle;
            string place;
            Where(folder, out recycle, out place);
            return new ScanResult
            {
                Root = folder,
                Items = walk.Items,
                Folders = walk.Folders,
                Errors = walk.Errors,
                Time = sw.Elapsed,
                Recycle = recycle,
                Place = place,
            };
        }

        /// <summary>
        /// How many folders dir holds, itself included, while it is still empty under opts; -1
        /// when it is not (or can't be opened).
        /// </summary>
        public static int EmptyCount(string dir, ScanOptions opts)
        {
            return new Walk(dir, opts, null, CancellationToken.None).Visit(new DirectoryInfo(dir), false);
        }

        /// <summary>A local fixed drive has a Recycle Bin; Place names the other kinds.</summary>
        private static void Where(string folder, out bool recycle, out string place)
        {
            recycle = false;
            place = "네트워크 폴더";
            if (folder.StartsWith(@"\\", StringComparison.Ordinal))
                return;
            DriveType type;
            try { type = new DriveInfo(Path.GetPathRoot(folder)).DriveType; }
            catch (ArgumentException) { type = DriveType.Unknown; }
            recycle = type == DriveType.Fixed;
            place = type == DriveType.Fixed ? "로컬 드라이브"
                : type == DriveType.Network ? "네트워크 드라이브"
                : type == DriveType.Removable ? "이동식 드라이브"
                : "이 드라이브";
        }

        private class Walk
        {
            private readonly string root;
            private readonly ScanOptions opts;
            private readonly IProgress<ScanProgress> progress;
            private readonly CancellationToken token;
            private readonly Stopwatch sinceReport = Stopwatch.StartNew();

            public readonly List<EmptyItem> Items = new List<EmptyItem>();
            public int Folders;
            public int Errors;

            public Walk(string root, ScanOptions opts, IProgress<ScanProgress> progress, CancellationToken token)
            {
                this.root = root;
                this.opts = opts;
                this.progress = progress;
                this.token = token;
            }

            /// <summary>
            /// Returns how many empty folders dir is, itself and all below it, or -1 when it is
            /// not empty. The empty children of a folder that is not empty (or of the root) become
            /// items.
            /// </summary>
            public int Visit(DirectoryInfo dir, bool isRoot)
            {
                token.ThrowIfCancellationRequested();
                FileSystemInfo[] entries;
                try { entries = dir.GetFileSystemInfos(); }
                catch (Exception) when (!isRoot)
                {
                    // A folder that can't be opened makes its parent not empty.
                    Errors++;
                    return -1;
                }
                if (progress != null && sinceReport.ElapsedMilliseconds >= 100)
                {
                    progress.Report(new ScanProgress { Folders = Folders, Found = Items.Count });
                    sinceReport.Restart();
                }

                bool empty = true;
                var kids = new List<KeyValuePair<DirectoryInfo, int>>();
                foreach (FileSystemInfo e in entries)
                {
                    if (!(e is DirectoryInfo d))
                    {
                        if (!(opts.Junk && IsJunk(e.Name)))
                            empty = false;
                        continue;
                    }
                    // Links and junctions are never followed, and a skipped hidden folder is not
                    // known to be empty.
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0
                        || (!opts.Hidden && (d.Attributes & FileAttributes.Hidden) != 0))
                    {
                        empty = false;
                        continue;
                    }
                    Folders++;
                    int n = Visit(d, false);
                    if (n < 0)
                        empty = false;
                    else
                        kids.Add(new KeyValuePair<DirectoryInfo, int>(d, n));
                }
                if (empty && !isRoot)
                    return 1 + kids.Sum(k => k.Value);
                foreach (var k in kids)
                {
                    Items.Add(new EmptyItem
                    {
                        Path = k.Key.FullName,
                        Rel = k.Key.FullName.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        Sub = k.Value - 1,
                        Created = k.Key.CreationTime,
                    });
                }
                return -1;
            }

            private static bool IsJunk(string name)
            {
                return string.Equals(name, "Thumbs.db", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

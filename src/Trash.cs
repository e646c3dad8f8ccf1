using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.VisualBasic.FileIO;

namespace EmptyFolder
{
    internal class DeleteResult
    {
        public List<EmptyItem> Done { get; } = new List<EmptyItem>();
        public List<(EmptyItem, string)> Failed { get; } = new List<(EmptyItem, string)>();
        public bool Canceled { get; set; }
        /// <summary>The deleted folders counted with their empty subfolders.</summary>
        public int Folders { get; set; }
    }

    internal static class Trash
    {
        /// <summary>
        /// Deletes the items one by one. Each is checked again first, so a folder that is no
        /// longer empty is left untouched and goes to Failed.
        /// </summary>
        public static DeleteResult Run(List<EmptyItem> items, ScanOptions opts, bool recycle, IProgress<int> progress, CancellationToken token)
        {
            var r = new DeleteResult();
            for (int i = 0; i < items.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    r.Canceled = true;
                    break;
                }
                EmptyItem it = items[i];
                progress?.Report(i + 1);
                if (!Directory.Exists(it.Path))
                {
                    r.Failed.Add((it, "폴더가 없습니다"));
                    continue;
                }
                int folders = Scanner.EmptyCount(it.Path, opts);
                if (folders < 0)
                {
                    r.Failed.Add((it, "이제 빈 폴더가 아닙니다"));
                    continue;
                }
                try
                {
                    // Mono has no Recycle Bin, and there SendToRecycleBin deletes the folder.
                    if (recycle)
                        FileSystem.DeleteDirectory(it.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    else
                        Directory.Delete(it.Path, true);
                    r.Done.Add(it);
                    r.Folders += folders;
                }
                catch (Exception ex)
                {
                    r.Failed.Add((it, ex.Message));
                }
            }
            return r;
        }
    }
}

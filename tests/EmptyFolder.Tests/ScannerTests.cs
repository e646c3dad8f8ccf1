/*
 * Tests which folders Scanner.Scan picks under each option. It also tests Trash.Run on a folder
 * that gained a file after the scan and on a canceled token, and Scanner.CheckAsync on a present
 * folder, a missing one and a canceled token. The last test sends Settings through its file and
 * back. Found turns a scan into sorted Rel:Sub strings, so each expectation is compared without
 * regard to order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EmptyFolder.Tests
{
    public class ScannerTests
    {
        public ScannerTests() { Temp.Setup(); }

        private static string[] Found(string root, bool junk, bool hidden)
        {
            ScanResult r = Scanner.Scan(root, new ScanOptions { Junk = junk, Hidden = hidden }, null, CancellationToken.None);
            return r.Items.Select(x => x.Rel + ":" + x.Sub).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void ScanRules()
        {
            // deep holds x, which holds y and z, so deep is one item with Sub 3; junk holds only
            // Thumbs.db and sub/desktop.ini, so it is junk:1; hid holds only the hidden .h; mixed
            // has a file beside the empty e; target is empty; haslink will hold only a link to
            // target.
            string root = Temp.Tree("deep/x/y/", "deep/x/z/", "junk/Thumbs.db", "junk/sub/desktop.ini",
                "hid/.h/", "mixed/file.txt", "mixed/e/", "target/", "haslink/");
            // The symbolic link is made with the system's ln tool.
            Process.Start("ln", "-s \"" + Path.Combine(root, "target") + "\" \"" + Path.Combine(root, "haslink", "ln") + "\"").WaitForExit();

            // Only the topmost empty folders, with all the empty folders below them in Sub; a
            // link is never followed and keeps its parent; a skipped hidden folder keeps its parent.
            Assert.Equal(new[] { "deep:3", "junk:1", Path.Combine("mixed", "e") + ":0", "target:0" }, Found(root, true, false));
            // Without Junk, Thumbs.db and desktop.ini are files like any other.
            Assert.Equal(new[] { "deep:3", Path.Combine("mixed", "e") + ":0", "target:0" }, Found(root, false, false));
            // With Hidden, the hidden folder is looked into.
            Assert.Equal(new[] { "deep:3", "hid:1", "junk:1", Path.Combine("mixed", "e") + ":0", "target:0" }, Found(root, true, true));
            // The scanned folder itself is never an item, even when it is empty through and through.
            Assert.Equal(new[] { "x:2" }, Found(Path.Combine(root, "deep"), true, false));
            Assert.Empty(Found(Path.Combine(root, "target"), true, false));
        }

        [Fact]
        public void TrashLeavesAFolderThatGainedAFileAndStopsAtACancel()
        {
            // The scan finds a (Sub 1), c and d, sorted by Rel; c then gets a file before the
            // delete.
            string root = Temp.Tree("a/b/", "c/", "d/");
            var opts = new ScanOptions { Junk = true };
            List<EmptyItem> items = Scanner.Scan(root, opts, null, CancellationToken.None).Items.OrderBy(x => x.Rel).ToList();
            File.WriteAllText(Path.Combine(root, "c", "new.txt"), "x");

            // Folders is 3, a with b and then d; c is no longer empty, so it lands in Failed and
            // its file stays.
            DeleteResult r = Trash.Run(items, opts, false, null, CancellationToken.None);
            Assert.Equal(new[] { "a", "d" }, r.Done.Select(x => x.Rel).ToArray());
            Assert.Equal(3, r.Folders);
            // Failed holds pairs whose first part is the item.
            Assert.Equal("c", Assert.Single(r.Failed).Item1.Rel);
            Assert.True(File.Exists(Path.Combine(root, "c", "new.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "a")));

            // A token canceled before the run gives Canceled and no Done, and c is still there.
            var canceled = new CancellationTokenSource();
            canceled.Cancel();
            r = Trash.Run(items, opts, true, null, canceled.Token);
            Assert.True(r.Canceled);
            Assert.Empty(r.Done);
            Assert.True(Directory.Exists(Path.Combine(root, "c")));
        }

        [Fact]
        public void CheckAsyncNamesAMissingFolder()
        {
            string root = Temp.Tree("a/");
            // CheckAsync gives null for a folder that exists and a message for a missing one.
            Assert.Null(Scanner.CheckAsync(root, CancellationToken.None, 15000).Result);
            string why = Scanner.CheckAsync(Path.Combine(root, "gone"), CancellationToken.None, 15000).Result;
            Assert.StartsWith("폴더가 없습니다", why);
            var canceled = new CancellationTokenSource();
            canceled.Cancel();
            // The canceled token makes the task fail with OperationCanceledException, which
            // .Result wraps in an AggregateException.
            var ex = Assert.Throws<AggregateException>(() => Scanner.CheckAsync(root, canceled.Token, 15000).Result);
            Assert.IsAssignableFrom<OperationCanceledException>(ex.InnerException);
        }

        [Fact]
        public void SettingsComeBackAndABrokenFileGivesTheDefaults()
        {
            // Each value differs from its default: Junk off, Hidden on, a negative X, a folder
            // name that is not ASCII and another report address.
            var s = new Settings { Junk = false, Hidden = true, Folder = "/tmp/어디", WinX = -5, WinW = 900, WinMax = true, ReportUrl = "http://127.0.0.1:1/r" };
            s.Save();
            Settings back = Settings.Load();
            Assert.Equal(new object[] { false, true, "/tmp/어디", -5, 900, true, "http://127.0.0.1:1/r" },
                new object[] { back.Junk, back.Hidden, back.Folder, back.WinX, back.WinW, back.WinMax, back.ReportUrl });

            // Each line is broken in its own way: a bool that is not one, a line with no =, and a
            // number that is not one. Each value falls back to its default, and ReportUrl, which
            // is absent, takes ReportUrlDefault.
            File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.txt"), "Junk=maybe\nHidden\nWinW=wide\n");
            back = Settings.Load();
            Assert.True(back.Junk);
            Assert.False(back.Hidden);
            Assert.Equal(0, back.WinW);
            Assert.Equal(AppInfo.ReportUrlDefault, back.ReportUrl);
        }
    }
}

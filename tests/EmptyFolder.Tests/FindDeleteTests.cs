/*
 * Drives MainForm and RcForm end to end on the shared UI thread. Each test builds a temporary tree
 * and opens a window on it, then waits until the scan has filled the private list and cleared the
 * busy flag. It then clicks the private go button and answers the modal dialogs that follow. The
 * click goes through UiThread.Post, which returns at once, because Run would block until the
 * dialog closed, and only Answer on the test thread can close it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EmptyFolder.Tests
{
    public class FindDeleteTests
    {
        [Fact]
        public void MainFormFindsAndDeletesTheCheckedFolders()
        {
            // This tree gives three topmost empty folders: a (with b below it), c, and keep/empty;
            // keep holds a file, so it is not one.
            string root = Temp.Tree("a/b/", "keep/file.txt", "keep/empty/", "c/");
            var form = UiThread.Run(() =>
            {
                var f = new MainForm(Settings.Load(), root);
                f.Show();
                return f;
            });
            var list = UiThread.Run(() => UiThread.Field<FolderListView>(form, "list"));
            // The wait also needs busy to be false, so the click below comes after the scan has
            // ended.
            UiThread.WaitUntil(() => list.Count == 3 && !UiThread.Field<bool>(form, "busy"));
            // The list must have room to be seen, not sit under the folder box.
            Assert.True(UiThread.Run(() => list.Height * 3 > form.ClientSize.Height));
            // The checked rows are sorted because their order in the list is not what is tested;
            // Path.Combine gives the platform's separator.
            Assert.Equal(new[] { "a", "c", Path.Combine("keep", "empty") }, UiThread.Run(() => list.CheckedData().Select(x => x.Rel).OrderBy(x => x).ToArray()));
            // CheckedTotal counts each checked folder with the empty folders below it: a and b
            // make 2, plus c and keep/empty, which is 4.
            Assert.Equal(4, UiThread.Run(() => list.CheckedTotal));

            UiThread.Post(() => UiThread.Field<RoundButton>(form, "btnGo").PerformClick());
            // The click leads to two dialogs in turn; each Answer waits for the next visible modal
            // one and presses its OK button.
            UiThread.Answer(DialogResult.OK);
            UiThread.Answer(DialogResult.OK);
            // Deleted rows leave the list, so an empty list marks the end of the delete.
            UiThread.WaitUntil(() => list.Count == 0);
            Assert.False(Directory.Exists(Path.Combine(root, "a")));
            Assert.False(Directory.Exists(Path.Combine(root, "keep", "empty")));
            Assert.True(File.Exists(Path.Combine(root, "keep", "file.txt")));
            UiThread.Run(() => form.Close());
        }
    
        [Fact]
        public void RcFormFindsDeletesAndClosesWhenAllAreGone()
        {
            string root = Temp.Tree("x/", "y/z/", "file.txt");
            var form = UiThread.Run(() =>
            {
                // The root is passed with a trailing slash, so the form must cope with one.
                var f = new RcForm(Settings.Load(), root + "/");
                f.Show();
                return f;
            });
            var list = UiThread.Run(() => UiThread.Field<FolderListView>(form, "list"));
            UiThread.WaitUntil(() => list.Count == 2 && !UiThread.Field<bool>(form, "busy"));
            Assert.True(UiThread.Run(() => list.Height * 3 > form.ClientSize.Height));

            UiThread.Post(() => UiThread.Field<RoundButton>(form, "btnGo").PerformClick());
            UiThread.Answer(DialogResult.OK);
            UiThread.Answer(DialogResult.OK);
            // RcForm closes itself once every listed folder is gone, so disposal is the sign that
            // the delete has ended.
            UiThread.WaitUntil(() => form.IsDisposed);
            Assert.Equal(new[] { "file.txt" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).ToArray());
        }

        [Fact]
        public void WindowClosedWhileDeletingTouchesNothingAfterwards()
        {
            // Both kinds of window go through the same sequence, each on its own fresh tree.
            ClosedWhileDeleting(root => new MainForm(Settings.Load(), root));
            ClosedWhileDeleting(root => new RcForm(Settings.Load(), root));
        }

        private static void ClosedWhileDeleting(Func<string, Form> make)
        {
            string root = Temp.Tree("x/", "y/");
            Form form = UiThread.Run(() =>
            {
                Form f = make(root);
                f.Show();
                return f;
            });
            var list = UiThread.Run(() => UiThread.Field<FolderListView>(form, "list"));
            UiThread.WaitUntil(() => list.Count == 2 && !UiThread.Field<bool>(form, "busy"));
            // Mono drops what an async void method throws, so the delete runs under a context
            // that keeps it.
            var keep = new KeepingContext();
            // Click and close run in one posted callback, so nothing the delete posts back can run
            // on the UI thread between them.
            UiThread.Post(() =>
            {
                SynchronizationContext ui = SynchronizationContext.Current;
                keep.Inner = ui;
                // The context is swapped only around the click, so the async handler captures keep
                // and routes its continuations through it, while the UI thread gets its own
                // context back at once.
                SynchronizationContext.SetSynchronizationContext(keep);
                UiThread.Field<RoundButton>(form, "btnGo").PerformClick();
                SynchronizationContext.SetSynchronizationContext(ui);
                // The window closes as soon as the delete has started, before it can end.
                form.Close();
            });
            // This answers the dialog the click opens; PerformClick returns only after it closes,
            // with the delete under way, and then form.Close runs.
            UiThread.Answer(DialogResult.OK);
            UiThread.WaitUntil(() => form.IsDisposed);
            // The delete's remaining continuations get a second to run after disposal, so anything
            // they throw is in Thrown before the check.
            Thread.Sleep(1000);
            Assert.Empty(keep.Thrown);
            Assert.Empty(UiThread.Run(() => Application.OpenForms.Cast<Form>().Where(x => x.Visible).ToArray()));
        }

        private class KeepingContext : SynchronizationContext
        {
            public SynchronizationContext Inner;
            public readonly List<Exception> Thrown = new List<Exception>();

            public override void Post(SendOrPostCallback d, object state)
            {
                // Each callback still runs through Inner on the UI thread; the wrapper only
                // catches what it throws and adds it to Thrown.
                Inner.Post(s => { try { d(s); } catch (Exception e) { Thrown.Add(e); } }, state);
            }
        }
    }
}

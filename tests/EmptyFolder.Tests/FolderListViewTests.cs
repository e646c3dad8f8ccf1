/*
 * Checks that FolderListView keeps its checked count and total in step with a click on a box, the
 * space key, header clicks, SetAll and the removal of deleted items. The protected handlers are
 * called through reflection with made-up event args, so no real mouse or keyboard input is needed.
 * Every step runs on the shared UI thread.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EmptyFolder.Tests
{
    public class FolderListViewTests
    {
        public FolderListViewTests() { Temp.Setup(); }

        /// <summary>
        /// Finds a non-public instance handler such as OnMouseDown by name and invokes it with the
        /// one event argument.
        /// </summary>
        private static void Call(FolderListView list, string name, object e)
        {
            typeof(FolderListView).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new[] { e });
        }

        [Fact]
        public void CountsFollowBoxClickSpaceHeaderSetAllAndRemoveDone()
        {
            // Sub counts the empty folders below an item, so with all three checked the total is 3
            // items plus 2, 0 and 1, which is 6.
            var a = new EmptyItem { Path = "/r/a", Rel = "a", Sub = 2 };
            var b = new EmptyItem { Path = "/r/b", Rel = "b", Sub = 0 };
            var c = new EmptyItem { Path = "/r/c", Rel = "c", Sub = 1 };
            Form form = null;
            FolderListView list = UiThread.Run(() =>
            {
                var l = Ui.FolderList();
                l.Columns.Add("빈 폴더", 200);
                l.Columns.Add("빈 하위 폴더", 100, HorizontalAlignment.Center);
                form = new Form { ClientSize = new Size(400, 300) };
                form.Controls.Add(l);
                form.Show();
                // Fill and Refresh come after Show, so the list has a handle and is painted; any
                // exception thrown while painting lands in UiThread.Errors, checked at the end.
                Ui.Fill(l, new[] { a, b, c }, false);
                l.Refresh();
                return l;
            });
            int[] Counts() => UiThread.Run(() => new[] { list.CheckedCount, list.CheckedTotal });
            Assert.Equal(new[] { 3, 6 }, Counts());

            // A click on the first row's box unchecks it alone.
            UiThread.Run(() =>
            {
                Rectangle row = list.GetItemRect(0);
                // The point is 10 pixels into the first row, on its check box, and LastClickOnBox
                // confirms it was taken as a box hit; unchecking a (1 + 2) leaves 2 items and 6 -
                // 3 = 3.
                Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, row.X + 10, row.Y + row.Height / 2, 0));
            });
            Assert.True(list.LastClickOnBox);
            Assert.Equal(new[] { 2, 3 }, Counts());

            // Space gives every selected row the opposite of the focused (checked) one.
            UiThread.Run(() =>
            {
                list.SelectedIndices.Add(1);
                list.SelectedIndices.Add(2);
                Call(list, "OnKeyDown", new KeyEventArgs(Keys.Space));
            });
            // 0, 0 means no row stays checked after the space key.
            Assert.Equal(new[] { 0, 0 }, Counts());

            // The header checks all when any is unchecked, and unchecks all when all are checked.
            UiThread.Run(() => Call(list, "OnColumnClick", new ColumnClickEventArgs(0)));
            Assert.Equal(new[] { 3, 6 }, Counts());
            UiThread.Run(() => Call(list, "OnColumnClick", new ColumnClickEventArgs(0)));
            Assert.Equal(new[] { 0, 0 }, Counts());

            UiThread.Run(() => list.SetAll(true));
            // Only b is listed as done; RemoveDone takes it out and leaves a and c checked: 2
            // items, and 6 minus b's 1 is 5.
            var done = new DeleteResult();
            done.Done.Add(b);
            UiThread.Run(() =>
            {
                Ui.RemoveDone(list, done);
                list.Refresh();
            });
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { 2, 5 }, Counts());
            Assert.Equal(new[] { a, c }, UiThread.Run(() => list.CheckedData()).ToArray());
            UiThread.Run(() => form.Close());
            // Errors collects what was thrown on the UI thread, painting included, so a drawing
            // exception fails the test here.
            Assert.Empty(UiThread.Errors);
        }
    }
}

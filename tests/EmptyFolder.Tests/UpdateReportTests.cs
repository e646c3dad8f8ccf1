/*
 * Tests the update check and the error report against a Python stub server. The server serves
 * version.json from one temp folder and stores received reports in another. The update tests point
 * the IZ_UPDATE_URL environment variable at the server's manifest. The report tests fill in and
 * send a ReportForm on the UI thread. xUnit builds a new instance for each test, so every test
 * gets its own server and folders, and Dispose stops the server and points the URL at a fixed
 * local address again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EmptyFolder.Tests
{
    /// <summary>The update check and the error report, against stubs/server.py on 127.0.0.1.</summary>
    public class UpdateReportTests : IDisposable
    {
        private readonly Process server;
        private readonly string files = Temp.Dir("site");
        private readonly string reports = Temp.Dir("reports");
        private readonly string url;

        public UpdateReportTests()
        {
            // The port is passed as 0 and the real port is read back from the third
            // space-separated word of the server's first output line, so the server has to print
            // that line first.
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" 0 \"{1}\" \"{2}\"", Path.Combine(Temp.Stubs, "server.py"), files, reports))
                { UseShellExecute = false, RedirectStandardOutput = true });
            url = "http://127.0.0.1:" + server.StandardOutput.ReadLine().Split(' ')[2] + "/";
        }

        public void Dispose()
        {
            server.Kill();
            // Later code that reads the update URL no longer reaches the server that was just
            // killed.
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "http://127.0.0.1:9/version.json");
        }

        private void Site(string version)
        {
            // The manifest also holds a pdftojpg entry, so the check has to pick the emptyfolder
            // key and not just the first version it finds.
            File.WriteAllText(Path.Combine(files, "version.json"), "{\"pdftojpg\": \"9.9.9.0\", \"emptyfolder\": \"" + version + "\"}");
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", url + "version.json");
        }

        [Fact]
        public void NewerVersionIsFoundOnlyWhenNewer()
        {
            Site("1.0.3.0");
            Assert.Equal("1.0.3.0", UpdateCheck.NewerVersionAsync().Result);
            Site(AppInfo.Version);
            // A manifest version equal to the running one is not newer, so the result is null.
            Assert.Null(UpdateCheck.NewerVersionAsync().Result);
        }

        [Fact]
        public void DailyCheckAsksOnceADay()
        {
            // Removing update-check.txt makes the first DailyAsync ask the server; the second
            // call, made right after, must return null.
            File.Delete(Path.Combine(AppInfo.DataDir, "update-check.txt"));
            Site("2.0.0.0");
            Assert.Equal("2.0.0.0", UpdateCheck.DailyAsync().Result);
            Assert.Null(UpdateCheck.DailyAsync().Result);
        }

        private ReportForm Report(string text, string file)
        {
            return UiThread.Run(() =>
            {
                var f = new ReportForm(new Settings { ReportUrl = url + "report" }, new[] { "여행 사진: 권한이 없음" }, "/home/사진");
                f.Show();
                UiThread.Field<TextBox>(f, "txtWhat").Text = text;
                // The attachment path lives in a private field, so reflection sets it directly.
                typeof(ReportForm).GetField("file", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, file);
                // The click is posted, not run in place, so Run returns the form before the send
                // blocks on its message box; UiThread.Answer then closes that box with OK.
                UiThread.Post(() => UiThread.Field<RoundButton>(f, "btnSend").PerformClick());
                return f;
            });
        }

        [Fact]
        public void ReportArrivesWithItsFieldsAndFile()
        {
            string file = Path.Combine(Temp.Dir("attach"), "log.txt");
            File.WriteAllText(file, "첨부 내용");
            ReportForm form = Report("지우기가 멈췄어요", file);
            UiThread.Answer(DialogResult.OK);
            UiThread.WaitUntil(() => form.IsDisposed);

            // The server files each report in a numbered folder, "1" for the first, holding the
            // attachment under its own name and the fields as key=value lines.
            string got = Path.Combine(reports, "1");
            Assert.Equal("첨부 내용", File.ReadAllText(Path.Combine(got, "log.txt")));
            string[] fields = File.ReadAllLines(Path.Combine(got, "fields.txt"));
            Assert.Contains("app=emptyfolder", fields);
            Assert.Contains("version=" + AppInfo.Version, fields);
            Assert.Contains("text=지우기가 멈췄어요", fields);
            Assert.Contains("fails=여행 사진: 권한이 없음", fields);
            Assert.Contains("folder=/home/사진", fields);
            Assert.Contains(fields, f => f.StartsWith("os=") && f.Length > 3);
        }

        [Fact]
        public void EmptyReportIsRefused()
        {
            ReportForm form = Report("  ", null);
            UiThread.Answer(DialogResult.OK);
            // Blank text is refused: the form stays open and the reports folder stays empty.
            Assert.False(UiThread.Run(() => form.IsDisposed));
            Assert.Empty(Directory.GetFileSystemEntries(reports));
            // 닫기 closes the form also when it is not modal, as --report-ui runs it.
            UiThread.Run(() => UiThread.All(form).OfType<Button>().Single(b => b.Text == "닫기").PerformClick());
            Assert.True(UiThread.Run(() => form.IsDisposed));
        }
    }
}

/*
 * Runs the built program as a separate mono process, checking its exit code, the lines it prints
 * and the PNG it saves. One test uses a text-only mode and the other saves a picture of the
 * window. Start quotes the exe path, appends the arguments and captures standard output. It sets
 * IZ_SHOT only when a folder for pictures is given.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EmptyFolder.Tests
{
    /// <summary>The program started as a user starts it, under Mono.</summary>
    public class ProgramTests
    {
        public ProgramTests() { Temp.Setup(); }

        private static Process Start(string args, string shot = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Temp.Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            if (shot != null) psi.EnvironmentVariables["IZ_SHOT"] = shot;
            return Process.Start(psi);
        }

        [Fact]
        public void TestModePrintsTheEmptyFolders()
        {
            // a holds only the empty b, and c holds only Thumbs.db, which this mode does not count
            // as content, so both are printed; d has a real file.
            string root = Temp.Tree("a/b/", "c/Thumbs.db", "d/file.txt");
            using (Process p = Start("--test \"" + root + "\""))
            {
                // Lines are split on \n and stripped of \r, so either line ending works, and blank
                // lines drop out.
                string[] lines = p.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                // The first two lines are items, as path, tab and Sub, and they are sorted because
                // their order is not fixed; the third line is a summary whose count of 4 matches
                // a, b, c and d.
                Assert.Equal(new[] { "a\t1", "c\t0" }, lines.Take(2).OrderBy(l => l).ToArray());
                Assert.StartsWith("빈 폴더 2개 · 폴더 4개 살펴봄", lines[2]);
            }
            using (Process p = Start("--test \"" + Path.Combine(root, "gone") + "\""))
            {
                p.WaitForExit();
                // A missing folder ends the process with exit code 1.
                Assert.Equal(1, p.ExitCode);
            }
        }

        [Fact]
        public void ShotModeSavesAPictureOfTheShownWindow()
        {
            string shots = Temp.Dir("shots");
            using (Process p = Start("--rc \"" + Temp.Tree("a/") + "\"", shots))
            {
                // Polls up to 200 times at 100 ms, so 20 seconds in all, for the first picture,
                // waits half a second more, then ends the process with Kill.
                for (int i = 0; i < 200 && Directory.GetFiles(shots).Length == 0; i++)
                    Thread.Sleep(100);
                Thread.Sleep(500);
                p.Kill();
            }
            string png = Assert.Single(Directory.GetFiles(shots));
            // The file name joins a two-digit number and the form's class name.
            Assert.Equal("01-RcForm.png", Path.GetFileName(png));
            byte[] head = File.ReadAllBytes(png);
            // These four bytes begin the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head.Take(4).ToArray());
            // The IHDR chunk holds width and height, big-endian, at bytes 16 and 20; the frame adds to the client size.
            Assert.True(head[18] * 256 + head[19] >= 600 && head[22] * 256 + head[23] >= 440);
        }
    }
}

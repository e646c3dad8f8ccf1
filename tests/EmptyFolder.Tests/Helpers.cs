using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmptyFolder.Tests
{
    /// <summary>
    /// One UI thread for all tests, as the program has one. Tests hand it work and answer the
    /// dialogs that it opens, from their own thread.
    /// </summary>
    internal static class UiThread
    {
        private static Control marshal;
        private static readonly object Gate = new object();
        /// <summary>What went wrong on the UI thread, painting included.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        private static Control Marshal
        {
            get
            {
                lock (Gate)
                {
                    if (marshal == null) Start();
                    return marshal;
                }
            }
        }

        private static void Start()
        {
            Temp.Setup();
            var ready = new ManualResetEventSlim();
            Control c = null;
            var t = new Thread(() =>
            {
                Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); };
                c = new Control();
                c.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            marshal = c;
        }

        public static T Run<T>(Func<T> f) { return (T)Marshal.Invoke(f); }
        public static void Run(Action a) { Marshal.Invoke(a); }
        /// <summary>For work that opens a modal dialog: it returns at once.</summary>
        public static void Post(Action a) { Marshal.BeginInvoke(a); }

        public static T WaitFor<T>(Func<T> f, int ms = 20000) where T : class
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                T v = Run(f);
                if (v != null) return v;
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited in vain");
                Thread.Sleep(50);
            }
        }

        public static void WaitUntil(Func<bool> f, int ms = 20000)
        {
            WaitFor(() => f() ? "" : null, ms);
        }

        /// <summary>Waits for a dialog over owner and answers it with the button for the result.</summary>
        public static Form Answer(DialogResult result, Func<Form, bool> which = null)
        {
            Form f = WaitFor(() => Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && (which == null || which(x))));
            Post(() =>
            {
                Button b = All(f).OfType<Button>().FirstOrDefault(x => x.DialogResult == result);
                if (b != null) b.PerformClick(); else f.DialogResult = result;
            });
            WaitUntil(() => !f.Visible);
            return f;
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control g in All(k)) yield return g;
            }
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }

    internal static class Temp
    {
        static Temp()
        {
            // Runs never reach for the real site, settings stay out of the user's folder, and
            // explorer.exe is the stand-in.
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "http://127.0.0.1:9/version.json");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("data"));
            Environment.SetEnvironmentVariable("EXPLORER_STUB_DIR", Dir("explorer"));
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Each test class calls this first, so that the settings above are in force.</summary>
        public static void Setup() { }

        public static string Dir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "ef-tests-" + Process.GetCurrentProcess().Id, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Makes the folders and files given as paths under root; a path ending in / is a folder.</summary>
        public static string Tree(params string[] paths)
        {
            string root = Dir("tree");
            foreach (string p in paths)
            {
                string full = Path.Combine(root, p);
                if (p.EndsWith("/")) Directory.CreateDirectory(full);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    File.WriteAllText(full, "x");
                }
            }
            return root;
        }

        public static string Stubs
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return Path.Combine(d, "stubs");
            }
        }

        public static string Exe
        {
            get { return typeof(Scanner).Assembly.Location; }
        }
    }
}

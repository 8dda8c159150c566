/*
 * What the tests start: the note server stand-in on a free port, MemoFloat as a user starts it
 * (Program.Main with no arguments on its own UI thread, or the exe in a process), and reflection to
 * press the keys and clicks that reach the program's own handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemoFloat.Tests {
    sealed class NoteServer : IDisposable {
        public readonly string Url;
        readonly Process proc;

        public static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public NoteServer(string user = "admin", string password = "pw") {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "noteserver.py"))) root = Path.GetDirectoryName(root);
            proc = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(root, "stubs", "noteserver.py") + "\" " + port + " " + user + " " + password) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            proc.ErrorDataReceived += delegate { };
            proc.BeginErrorReadLine();
            proc.StandardOutput.ReadLine();   // the server prints its address once it listens
        }

        public string Page() { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + "/"); }

        public void Dispose() { proc.Kill(); proc.WaitForExit(); }
    }

    /// <summary>
    /// MemoFloat started by Program.Main, with the config written beforehand. Every start runs on
    /// one STA thread: Mono posts Application.Exit's quit message to the first UI thread only.
    /// </summary>
    sealed class App : IDisposable {
        public Float Panel;
        public IconForm Icon;
        public int ExitCode = -1;
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
        static readonly BlockingCollection<App> starts = new BlockingCollection<App>();

        static App() {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var ui = new Thread(() => {
                foreach (App a in starts.GetConsumingEnumerable()) {
                    a.ExitCode = (int)main.Invoke(null, new object[] { new string[0] });
                    a.Ended.Set();
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
        }

        public static string RunLog { get { return File.ReadAllText(Path.Combine(Config.Dir, "run.log")); } }

        /// <summary>
        /// Clears the settings folder and saves cfg there (none when null), as a user's earlier
        /// run would have left it.
        /// </summary>
        public static void Reset(Config cfg) {
            if (Directory.Exists(Config.Dir)) Directory.Delete(Config.Dir, true);
            if (cfg != null) cfg.Save();
        }

        public App() {
            starts.Add(this);
            Wait(() => (Icon = Application.OpenForms.OfType<IconForm>().FirstOrDefault()) != null, false);
            Panel = Icon.Panel;
            Wait(() => RunLog.Contains("icon   shown"), false);
        }

        public T Do<T>(Func<T> f) { return (T)Icon.Invoke(f); }
        public void Do(Action f) { Icon.Invoke(f); }

        /// <summary>
        /// Polls cond, on the UI thread unless told otherwise, for up to ten seconds.
        /// </summary>
        public void Wait(Func<bool> cond, bool onUi = true) {
            for (int i = 0; i < 200; i++) {
                try { if (onUi ? Do(cond) : cond()) return; } catch (IOException) { }
                Thread.Sleep(50);
            }
            throw new TimeoutException("condition not met");
        }

        public static object Get(object o, string field) {
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args) {
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .Invoke(o, args);
        }

        /// <summary>
        /// Sends a key through the panel's own command-key handling; true when the panel took it.
        /// </summary>
        public bool Key(Keys k) { return Do(() => (bool)Call(Panel, "ProcessCmdKey", new Message(), k)); }

        public static void Click(Control c, int x, int y) {
            Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Call(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        public static void Drag(Control c, int x, int y, int dx, int dy) {
            Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, x + dx, y + dy, 0));
            Call(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x + dx, y + dy, 0));
        }

        public static void MenuClick(ContextMenuStrip m, string text) {
            m.Items.OfType<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        public string Status { get { return Do(() => (string)Get(Panel, "status")); } }

        public void Dispose() {
            if (!Ended.IsSet) Do(() => Panel.QuitPublic());
            Assert.True(Ended.Wait(10000), "the message loop did not end");
        }
    }

    static class Exe {
        /// <summary>
        /// Runs MemoFloat.exe under Mono with the arguments; returns the exit code and what it printed.
        /// </summary>
        public static int Run(string args, out string output) {
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemoFloat.exe") + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The dashboards share the X display, the hotkeys and the console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RotaDoTesouro.Tests {
    /// <summary>
    /// Plays the app page for a Dashboard built as Program builds it, over the WebView2 stand-in's
    /// channel: lines given to Console.In reach the dashboard, lines it writes to Console.Out are
    /// what it posts. Can start the game stand-in, which takes the input focus.
    /// </summary>
    internal sealed class Page : TextReader {
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly StringWriter posted = new StringWriter();
        private readonly TextReader input = Console.In;
        private readonly TextWriter output = Console.Out;
        private Process game;
        private int reads, taken;

        internal Page(string webFolder = null) {
            Console.SetIn(this);
            Console.SetOut(posted);
            Dashboard = new Dashboard(webFolder ?? Path.Combine(Folder, "web"),
                Path.Combine(Path.GetTempPath(), "RotaDoTesouro.Tests"));
            Dashboard.Show();
            Pump(() => View.CoreWebView2 != null && View.CoreWebView2.Source == Dashboard.Page);
        }

        internal Dashboard Dashboard { get; }
        internal WebView2 View { get { return (WebView2)Dashboard.Controls[0]; } }

        public override string ReadLine() {
            Interlocked.Increment(ref reads);
            string line;
            return lines.TryTake(out line, Timeout.Infinite) ? line : null;
        }

        /// <summary>
        /// Returns once the dashboard has handled the line: the stand-in asks for the next line
        /// only after it has queued this one for the UI thread.
        /// </summary>
        internal List<string> Send(string json) {
            int before = Volatile.Read(ref reads);
            lines.Add(json);
            Pump(() => Volatile.Read(ref reads) > before);
            Application.DoEvents();
            return Received();
        }

        /// <summary>What the dashboard posted since the last call.</summary>
        internal List<string> Received() {
            List<string> all = posted.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> fresh = all.Skip(taken).ToList();
            taken = all.Count;
            return fresh;
        }

        internal void WaitFor(string json) {
            List<string> seen = new List<string>();
            Pump(() => { seen.AddRange(Received()); return seen.Contains(json); });
        }

        internal void StartGame() {
            game = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "FortniteClient-Win64-Shipping")) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The stand-in prints its window once that window holds the focus.
            game.StandardOutput.ReadLine();
        }

        internal static void PressKeys(string keys) {
            Process.Start(new ProcessStartInfo("xdotool", "key " + keys) { UseShellExecute = false }).WaitForExit();
        }

        internal static void Pump(Func<bool> done, int milliseconds = 5000) {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done()) {
                if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        internal static T Field<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                Dashboard.Close();
                lines.CompleteAdding();
                if (game != null) {
                    game.Kill();
                    game.WaitForExit();
                }
                Console.SetIn(input);
                Console.SetOut(output);
            }
            base.Dispose(disposing);
        }
    }
}

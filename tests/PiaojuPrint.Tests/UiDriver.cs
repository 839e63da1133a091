using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PiaojuPrint.Tests
{
    /// <summary>
    /// Drives the program's own forms in this process (under xvfb-run): all UI work runs on one
    /// thread, buttons are clicked with PerformClick, and the modal boxes they open are answered
    /// with xdotool, as a user at the keyboard would.
    /// </summary>
    public static class UiDriver
    {
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static UiDriver()
        {
            var t = new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Runs the action on the UI thread and rethrows what it throws.</summary>
        public static void Run(Action a)
        {
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() => { try { a(); } catch (Exception ex) { err = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) throw new Exception(err.Message, err);
        }

        public static void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        public static void Click(Control root, string text)
        {
            All(root).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        static string Sh(string cmd)
        {
            var psi = new ProcessStartInfo("bash", "-c \"" + cmd.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }

        static string[] TopWindows()
        {
            return Sh("for w in $(xdotool search --maxdepth 1 --name . 2>/dev/null); do echo $w; done").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Runs the action on the UI thread; each window that opens meanwhile is answered in turn
        /// with the next of the given key strokes (xdotool syntax, e.g. "Return", "Escape",
        /// "type:/tmp/a.xlsx", "ctrl+a type:/tmp/a.xlsx Return" as one answer).
        /// </summary>
        public static void Answering(Action act, params string[] answers)
        {
            var before = new HashSet<string>(TopWindows());
            int next = 0;
            bool done = false;
            var presser = new Thread(() =>
            {
                var seen = new HashSet<string>();
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(400);
                    foreach (string w in TopWindows())
                    {
                        if (before.Contains(w) || seen.Contains(w) || Volatile.Read(ref done)) continue;
                        Thread.Sleep(500);
                        string a = next < answers.Length ? answers[next] : "Return";
                        foreach (string step in a.Split(' '))
                            Sh(step.StartsWith("type:") ? "xdotool type --delay 20 '" + step.Substring(5) + "'" : "xdotool key " + step);
                        next++;
                        seen.Add(w);
                    }
                }
            }) { IsBackground = true };
            presser.Start();
            try { Run(act); }
            finally { Volatile.Write(ref done, true); presser.Join(); }
        }
    }
}

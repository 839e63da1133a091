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
        /// <summary>A control of the UI thread, to reach it while a modal box runs its own loop.</summary>
        static Control invoker;
        /// <summary>Set when the UI thread has not come back from an action in time.</summary>
        static string stuck;

        static UiDriver()
        {
            var t = new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Runs the action on the UI thread and rethrows what it throws; fails if it has not finished within the bound.</summary>
        public static void Run(Action a, int seconds = 120)
        {
            if (stuck != null) throw new TimeoutException(stuck);
            Exception err = null;
            var done = new ManualResetEventSlim();
            Work.Add(() => { try { a(); } catch (Exception ex) { err = ex; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromSeconds(seconds)))
                throw new TimeoutException(stuck = "the UI thread has not finished an action within " + seconds + " s");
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

        /// <summary>
        /// Runs a bash command line and returns its output, read to its end (killed after 15 s). It
        /// does not wait for the exit: Mono reaps a child only on its finalizer thread, and a busy
        /// finalizer thread must not stop the answers.
        /// </summary>
        public static string Sh(string cmd)
        {
            var psi = new ProcessStartInfo("bash", "-c \"" + cmd.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var o = p.StandardOutput.ReadToEndAsync();
                if (!o.Wait(15000)) try { p.Kill(); } catch (InvalidOperationException) { }
                return o.IsCompleted ? o.Result : "";
            }
        }

        /// <summary>The shown top-level windows, leaving out the xmessage windows of the stand-ins in stubs/bin.</summary>
        static string[] TopWindows()
        {
            return Sh("xdotool search --maxdepth 1 --onlyvisible --name . 2>/dev/null | grep -vxF -f <(xdotool search --maxdepth 1 --classname xmessage 2>/dev/null; echo none)")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void Press(string answer)
        {
            foreach (string step in answer.Split(' '))
                Sh(step.StartsWith("type:") ? "xdotool type --delay 20 '" + step.Substring(5) + "'" : "xdotool key " + step);
        }

        /// <summary>
        /// Runs the action on the UI thread; each window that opens meanwhile is answered in turn
        /// with the next of the given key strokes (xdotool syntax, e.g. "Return", "Escape",
        /// "type:/tmp/a.xlsx", "ctrl+a type:/tmp/a.xlsx Return" as one answer). A window still
        /// shown 3 s after its answer is answered again; one still shown 20 s after its first
        /// answer is closed, with the forms the action opened, and the call fails naming it.
        /// </summary>
        public static void Answering(Action act, params string[] answers)
        {
            var before = new HashSet<string>(TopWindows());
            Form[] formsBefore = null;
            int next = 0;
            bool done = false;
            string failure = null;
            var presser = new Thread(() =>
            {
                var answer = new Dictionary<string, string>();
                var first = new Dictionary<string, DateTime>();
                var last = new Dictionary<string, DateTime>();
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(400);
                    foreach (string w in TopWindows())
                    {
                        if (before.Contains(w) || Volatile.Read(ref done)) continue;
                        if (!answer.ContainsKey(w))
                        {
                            Thread.Sleep(500);
                            answer[w] = next < answers.Length ? answers[next] : "Return";
                            next++;
                            first[w] = DateTime.Now;
                        }
                        else if ((DateTime.Now - last[w]).TotalSeconds < 3) continue;
                        else if ((DateTime.Now - first[w]).TotalSeconds > 20)
                        {
                            if (failure == null)
                            {
                                failure = "window \"" + Sh("xdotool getwindowname " + w).Trim() + "\" was still open 20 s after its answer \"" + answer[w] + "\"; closed it";
                                invoker.BeginInvoke(new Action(() =>
                                {
                                    foreach (Form f in Application.OpenForms.Cast<Form>().Except(formsBefore).Reverse().ToArray()) f.Close();
                                }));
                            }
                            continue;
                        }
                        Press(answer[w]);
                        last[w] = DateTime.Now;
                    }
                }
            }) { IsBackground = true };
            try
            {
                Run(() =>
                {
                    if (invoker == null) { invoker = new Control(); GC.KeepAlive(invoker.Handle); }
                    formsBefore = Application.OpenForms.Cast<Form>().ToArray();
                    presser.Start();
                    act();
                });
            }
            finally { Volatile.Write(ref done, true); if (presser.IsAlive) presser.Join(30000); }
            if (failure != null) throw new TimeoutException(failure);
        }
    }
}

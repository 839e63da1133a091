using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PiaojuPrint.Tests
{
    /// <summary>
    /// The program keeps its data below LocalApplicationData, which Mono takes from XDG_DATA_HOME:
    /// every test (and every program started by one) works in a fresh temporary folder.
    /// </summary>
    public static class TestHome
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "piaoju-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Runs when the test assembly loads, before any test can reach the program's data.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            Environment.SetEnvironmentVariable("CUPS_USER", CupsUser);
        }

        /// <summary>The run prints as its own CUPS user, so that another program's jobs on the same queue are told apart.</summary>
        static readonly string CupsUser = "piaoju-tests-" + Path.GetFileName(Dir).Substring(13, 8);

        /// <summary>cups-pdf writes the jobs of a user that this machine does not have here (AnonDirName).</summary>
        const string AnonPdfDir = "/var/spool/cups-pdf/ANONYMOUS";

        /// <summary>The CUPS id of this run's newest print job, 0 before the first.</summary>
        public static int LastPrintJob() { return PrintJobs().DefaultIfEmpty().Max(); }

        /// <summary>The CUPS ids of this run's print jobs.</summary>
        static int[] PrintJobs()
        {
            return Regex.Matches(UiDriver.Sh("lpstat -W all -u " + CupsUser), @"^\S+-(\d+)\s", RegexOptions.Multiline).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        /// <summary>
        /// Waits up to 30 s until this run's print jobs after job <paramref name="after"/> number
        /// <paramref name="count"/> and cups-pdf has written each; returns the PDFs written so far.
        /// </summary>
        public static string[] WaitForPdfs(int after, int count)
        {
            string[] pdfs = new string[0];
            for (int i = 0; i < 60; i++)
            {
                int[] jobs = PrintJobs().Where(j => j > after).ToArray();
                pdfs = jobs.SelectMany(j => Directory.Exists(AnonPdfDir) ? Directory.GetFiles(AnonPdfDir, "*-job_" + j + ".pdf") : new string[0]).ToArray();
                if (jobs.Length >= count && pdfs.Length >= jobs.Length) break;
                Thread.Sleep(500);
            }
            Thread.Sleep(500);
            return pdfs;
        }

        public static string Data { get { return Path.Combine(Dir, "PiaoXiaoYin"); } }

        public static string NewDir()
        {
            string d = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs PiaojuPrint.exe with Mono as the README's start command does; returns exit code and console output.</summary>
        public static int Run(out string output, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PiaojuPrint.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Dir;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                output = (o.Wait(10000) ? o.Result : "") + (err.Wait(1000) ? err.Result : "");
                return p.ExitCode;
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's marker for a module initializer, which net48 does not declare.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

using System;
using System.Diagnostics;
using System.IO;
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
                string err = p.StandardError.ReadToEndAsync().Result;
                output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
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

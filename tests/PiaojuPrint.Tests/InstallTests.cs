/*
 * Runs the built program with --install in a scratch HOME, then runs the installed copy with
 * --uninstall --purge, and checks the files and the per-user registry entry each step leaves
 * behind. RunAnswering starts each run under mono with HOME redirected and a stub bin folder first
 * on PATH, and presses Return once a second until the process exits. KillInstalledCopy ends any
 * process still running from the install folder before the uninstall step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PiaojuPrint.Tests
{
    /// <summary>--install and --uninstall, started as README says, in a temporary HOME; the test answers the message boxes with xdotool.</summary>
    public class InstallTests
    {
        /// <summary>
        /// Everything lives under TestHome.Dir, so installs never touch the real user profile.
        /// </summary>
        static readonly string Home = Path.Combine(TestHome.Dir, "home");

        static string Programs { get { return Path.Combine(Home, ".local", "share", "Programs", "PiaoXiaoYin"); } }
        static string Data { get { return Path.Combine(Home, ".local", "share", "PiaoXiaoYin"); } }
        static string RegKey { get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "piaoxiaoyin"); } }

        static int RunAnswering(string exe, params string[] args)
        {
            // UseShellExecute must be false for the EnvironmentVariables changes below to reach
            // the child process.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Home;
            // Removing XDG_DATA_HOME leaves HOME/.local/share as the XDG default, which is where
            // Programs and Data look.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // The path climbs five levels from the test output folder to stubs/bin and puts it
            // ahead of the real PATH, so stub tools shadow installed ones.
            psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin")) + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                // Return presses the default button: OK, or Yes in a Yes/No confirmation.
                for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
                    UiDriver.Sh("xdotool key Return");
                // Fails here if the minute ran out, before ExitCode is read from a running
                // process.
                Assert.True(p.HasExited);
                return p.ExitCode;
            }
        }

        static void KillInstalledCopy()
        {
            // pkill -f matches the install path anywhere in a command line, with a wait of at most
            // 15 s.
            using (var k = Process.Start(new ProcessStartInfo("pkill", "-f \"" + Programs + "\"") { UseShellExecute = false })) k.WaitForExit(15000);
        }

        [Fact]
        public void InstallThenUninstallWithPurge()
        {
            Directory.CreateDirectory(Home);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PiaojuPrint.exe");
            try
            {
                Assert.Equal(0, RunAnswering(exe, "--install"));
                Assert.True(File.Exists(Path.Combine(Programs, "PiaojuPrint.exe")));
                // Only the executable is expected in the install folder, not its .pdb.
                Assert.False(File.Exists(Path.Combine(Programs, "PiaojuPrint.pdb")));
                string values = File.ReadAllText(Path.Combine(RegKey, "values.xml"));
                Assert.Contains("2.11.4", values);
                Assert.Contains("--uninstall", values);
                Assert.Contains(Programs, values);
            }
            finally { KillInstalledCopy(); }

            // Created beforehand so that --purge has a data folder to delete, which makes the
            // check at 60 meaningful.
            Directory.CreateDirectory(Data);
            Assert.Equal(0, RunAnswering(Path.Combine(Programs, "PiaojuPrint.exe"), "--uninstall", "--purge"));
            Assert.False(Directory.Exists(RegKey));
            Assert.False(Directory.Exists(Data));
            // Polled for up to 10 s (20 × 500 ms) rather than checked once, because the folder may
            // still exist when the process exits.
            for (int i = 0; i < 20 && Directory.Exists(Programs); i++) Thread.Sleep(500);
            Assert.False(Directory.Exists(Programs));
        }
    }
}

/*
 * Brings an already running copy of the program to the front by finding processes with the same
 * name and calling the Windows user32 API on its main window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PiaojuPrint.Core
{
    /// <summary>单实例：重复启动时把已运行实例的主窗口切到前台。</summary>
    public static class SingleInstance
    {
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>找到并激活了已有窗口时返回 true；找不到窗口或激活失败返回 false。</summary>
        public static bool ActivateExisting()
        {
            try
            {
                using (Process me = Process.GetCurrentProcess())
                {
                    foreach (Process p in Process.GetProcessesByName(me.ProcessName))
                    {
                        using (p)
                        {
                            // The current process and copies without a main window are skipped.
                            // The first remaining copy is restored, and the result of bringing it
                            // to the foreground is returned.
                            if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                            ShowWindowAsync(p.MainWindowHandle, 9); // SW_RESTORE
                            return SetForegroundWindow(p.MainWindowHandle);
                        }
                    }
                }
            }
            catch (Exception ex) { Util.Log("single", ex.Message); }
            // Also reached after a logged exception, so a failed lookup reads the same as finding
            // no window.
            return false;
        }
    }
}

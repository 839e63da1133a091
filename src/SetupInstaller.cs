/*
 * Copies the running program's files into a per-user install folder, then registers them for the
 * current user with Start menu and desktop shortcuts and an uninstall entry under HKCU. Install
 * and Uninstall return 0 on success or cancel, or 1 on a caught error, which is logged and shown.
 * Uninstall is the target of the registered --uninstall command. It removes the shortcuts, the
 * registry entry and optionally the data folder, then leaves a delayed hidden cmd process to
 * delete the install folder. CreateShortcut writes .lnk files through the WScript.Shell COM object
 * by late binding.
 */
using Microsoft.Win32;
using PiaojuPrint.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PiaojuPrint
{
    internal static class SetupInstaller
    {
        /// <summary>
        /// The path is rebuilt on each read. Install copies into it and Uninstall deletes it, so
        /// both rely on this one value.
        /// </summary>
        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PiaoXiaoYin"); }
        }

        public static int Install(string[] args)
        {
            try
            {
                // Util.InstallDir is the folder the program runs from. Trailing backslashes are
                // trimmed so "C:\x\" and "C:\x" match, and case is ignored as in Windows paths.
                string src = Util.InstallDir;
                string dst = InstallDir;
                if (string.Equals(src.TrimEnd('\\'), dst.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    Util.Info("当前已在安装目录中运行，无需重复安装。");
                    return 0;
                }
                Directory.CreateDirectory(dst);
                // Only top-level files are copied, and subfolders are not. .pdb files are skipped
                // and existing files are overwritten. A failed copy is logged and skipped so the
                // other files still install.
                foreach (string f in Directory.GetFiles(src))
                {
                    string name = Path.GetFileName(f);
                    if (name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Copy(f, Path.Combine(dst, name), true); }
                    catch (Exception ex) { Util.Log("install-copy", name + ": " + ex.Message); }
                }
                string exe = Path.Combine(dst, "PiaojuPrint.exe");
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "票小印.lnk"), exe, dst, "付款申请单 / 费用报销单 打印管理");
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "票小印.lnk"), exe, dst, "付款申请单 / 费用报销单 打印管理");
                // CreateSubKey opens an existing key, so a reinstall overwrites these values. The
                // exe path in UninstallString is quoted so that paths with spaces work.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PiaoXiaoYin"))
                {
                    k.SetValue("DisplayName", "票小印");
                    k.SetValue("DisplayVersion", Program.AppVersion);
                    k.SetValue("Publisher", "示例软件工作室");
                    k.SetValue("InstallLocation", dst);
                    k.SetValue("DisplayIcon", exe + ",0");
                    k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The size is in kilobytes and counts only the exe, so a 2,560,000-byte exe
                    // gives 2500. If the size can't be read, the value is left out and the install
                    // goes on.
                    try { k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); } catch { }
                }
                Util.Info("安装完成！\n\n程序目录：" + dst + "\n\n已创建桌面和开始菜单快捷方式。");
                try { Process.Start(exe); } catch { }
                return 0;
            }
            catch (Exception ex)
            {
                Util.Log("install", ex.ToString());
                Util.Error("安装失败：" + ex.Message);
                return 1;
            }
        }

        public static int Uninstall(string[] args)
        {
            // --purge may appear anywhere in args and in any case. Null args means no purge.
            bool purge = args != null && args.Any(a => string.Equals(a, "--purge", StringComparison.OrdinalIgnoreCase));
            try
            {
                // Declining returns 0 with nothing removed. Each removal step below swallows its
                // own exception so the others still run.
                if (!Util.Confirm("确定要卸载“票小印”吗？\n\n" + (purge ? "将同时删除全部单据数据！" : "单据数据将保留在 " + Util.AppRoot))) return 0;
                try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "票小印.lnk")); } catch { }
                try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "票小印.lnk")); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PiaoXiaoYin", false); } catch { }
                if (purge) { try { Directory.Delete(Util.AppRoot, true); } catch { } }
                string dir = InstallDir;
                // The folder holds the running exe, so it can't be deleted right away. A hidden
                // cmd waits about two seconds (three pings) to give this process time to exit,
                // then removes the folder recursively.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 > nul & rd /s /q \"" + dir + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // A data folder still there after the purge was not deleted (a file in use, say).
                Util.Info("已卸载。数据目录：" + Util.AppRoot + (purge ? (Directory.Exists(Util.AppRoot) ? "（未能删除，请手动删除）" : "（已删除）") : "（保留）"));
                return 0;
            }
            catch (Exception ex)
            {
                Util.Log("uninstall", ex.ToString());
                Util.Error("卸载失败：" + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// A missing WScript.Shell ProgID or a null shortcut returns silently. Any other COM or
        /// reflection failure is logged and the shortcut is skipped. Save runs last, after the
        /// properties are set.
        /// </summary>
        private static void CreateShortcut(string lnkPath, string target, string workDir, string desc)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                if (sc == null) return;
                Type sct = sc.GetType();
                sct.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                sct.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                sct.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { desc });
                sct.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                sct.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception ex) { Util.Log("shortcut", ex.Message); }
        }
    }
}

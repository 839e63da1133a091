/*
 * Turns unhandled exceptions into a crash log plus a recovery window, and offers Guard for running
 * one action whose failure is logged and shown in a message box while the program keeps running.
 * Report writes the log file (context, message, exception type, full exception text and
 * EnvironmentInfo) and also a line through Util.Log; ShowRecovery and Guard both call it first so
 * they can show the user the log path. Install has to run before the first window is created,
 * because SetUnhandledExceptionMode throws after that.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PiaojuPrint.UI;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 异常兜底：写崩溃日志、提示用户，未处理异常时打开恢复窗口（RecoveryForm）。
    /// </summary>
    public static class Crash
    {
        /// <summary>挂接界面线程与后台线程的未处理异常。</summary>
        public static void Install()
        {
            // CatchException sends exceptions on the interface thread to ThreadException instead
            // of the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ShowRecovery(e.Exception, "界面线程未处理异常");
            // ExceptionObject need not be an Exception, in which case null is passed on; Report
            // writes empty fields for it.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowRecovery(e.ExceptionObject as Exception, "未处理异常");
        }

        static void ShowRecovery(Exception ex, string context)
        {
            string log = Report(ex, context);
            // A failure while showing the recovery window is only logged, so the handler does not
            // throw again.
            try { using (var f = new RecoveryForm(ex, log)) f.ShowDialog(); }
            catch (Exception ex2) { Util.Log("crash", "recovery window: " + ex2.Message); }
        }

        /// <summary>写一份崩溃日志（场景、消息、异常类型与堆栈、环境），返回日志路径。</summary>
        public static string Report(Exception ex, string context)
        {
            // Milliseconds in the name keep two crashes within the same second in separate files.
            string path = Path.Combine(Util.LogDir, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("场景：" + context);
                sb.AppendLine("消息：" + (ex == null ? "" : ex.Message));
                sb.AppendLine("类型：" + (ex == null ? "" : ex.GetType().FullName));
                sb.AppendLine();
                sb.AppendLine(ex == null ? "" : ex.ToString());
                sb.AppendLine();
                sb.Append(EnvironmentInfo());
                Directory.CreateDirectory(Util.LogDir);
                // UTF-8 without a byte order mark.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
            Util.Log("crash", context + ": " + (ex == null ? "" : ex.Message) + " -> " + path);
            return path;
        }

        /// <summary>执行一个操作；抛出的异常记入日志并提示用户，程序继续运行。</summary>
        public static void Guard(Action action, string context, IWin32Window owner)
        {
            // Only exceptions thrown synchronously by the action are caught here.
            try { action(); }
            catch (Exception ex)
            {
                string log = Report(ex, context);
                try
                {
                    MessageBox.Show(owner, "操作失败：" + ex.Message + "\n\n错误日志：" + log, Util.AppTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
            }
        }

        /// <summary>环境诊断文本。</summary>
        public static string EnvironmentInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("==== 运行环境 ====");
            sb.AppendLine("程序：" + Util.AppTitle + " " + Program.AppVersion);
            sb.AppendLine("系统：" + Environment.OSVersion + (Environment.Is64BitProcess ? "（64 位进程）" : "（32 位进程）"));
            // The presence of the Mono.Runtime type tells Mono apart from .NET Framework.
            sb.AppendLine("运行库：" + (Type.GetType("Mono.Runtime") != null ? "Mono " : ".NET Framework ") + Environment.Version);
            sb.AppendLine("区域：" + Thread.CurrentThread.CurrentCulture.Name);
            sb.AppendLine("程序目录：" + Util.InstallDir);
            sb.AppendLine("数据目录：" + Util.AppRoot);
            sb.AppendLine("数据库：" + Util.DbPath + (File.Exists(Util.DbPath) ? "（" + Util.SizeText(new FileInfo(Util.DbPath).Length) + "）" : "（不存在）"));
            string ver;
            // The version is a C string from the native library; if the DLL cannot be loaded, the
            // reason is written instead.
            try { ver = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(Sqlite.sqlite3_libversion()); } catch (Exception ex) { ver = "不可用：" + ex.Message; }
            sb.AppendLine("数据库引擎：winsqlite3 " + ver);
            // Printer names come from Printing.PrinterNames, joined with commas.
            sb.AppendLine("打印机：" + string.Join(", ", Printing.PrinterNames()));
            return sb.ToString();
        }
    }
}

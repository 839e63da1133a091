/*
 * Collects helpers shared across the program. These cover per-user directory paths, a monthly log,
 * message boxes, parsing and formatting of amounts, dates and text, and opening files or folders
 * through the desktop shell. Each path is rebuilt on every access from the local application-data
 * folder, and EnsureDirs creates the whole tree in one call.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 目录、日志、提示框与金额/日期等通用小工具。
    /// 数据放在当前用户的本机目录（LocalApplicationData\PiaoXiaoYin），免管理员权限。
    /// </summary>
    public static class Util
    {
        public const string AppTitle = "票小印";
        public const string AppSubTitle = "付款申请单 / 费用报销单 打印管理";

        public static string AppRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiaoXiaoYin"); }
        }
        public static string LogDir { get { return Path.Combine(AppRoot, "logs"); } }
        public static string ExportDir { get { return Path.Combine(AppRoot, "export"); } }
        public static string BackupDir { get { return Path.Combine(AppRoot, "backup"); } }
        public static string ConfigPath { get { return Path.Combine(AppRoot, "config.json"); } }
        public static string DbPath { get { return Path.Combine(AppRoot, "data", "piaoju.db"); } }

        /// <summary>程序所在目录（不带结尾分隔符）。</summary>
        public static string InstallDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
        }

        public static void EnsureDirs()
        {
            // CreateDirectory does nothing for a folder that already exists, so this can run on
            // every start. The database folder is taken from the parent of DbPath.
            foreach (string d in new[] { AppRoot, LogDir, ExportDir, BackupDir, Path.GetDirectoryName(DbPath) }) Directory.CreateDirectory(d);
        }

        /// <summary>追加一行日志；写日志失败不影响调用方。</summary>
        public static void Log(string tag, string msg)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                // One file per month, named from yyyyMM, with each line stamped with the time and
                // the tag.
                File.AppendAllText(Path.Combine(LogDir, "app-" + DateTime.Now.ToString("yyyyMM") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        // ---------- 提示框 ----------
        public static void Info(string msg) { MessageBox.Show(msg, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        public static void Warn(string msg) { MessageBox.Show(msg, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        public static void Error(string msg) { MessageBox.Show(msg, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        public static bool Confirm(string msg)
        {
            return MessageBox.Show(msg, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // ---------- 金额 ----------
        /// <summary>分 → "1,234.56"。</summary>
        public static string Yuan(long cents) { return AmountText.LowerAmount(cents); }

        /// <summary>解析用户输入的元金额（允许 ￥、千分位、空格、“元”）；无法识别时返回 0。</summary>
        public static decimal ParseYuan(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0m;
            // Both ASCII and full-width commas and both yen signs are stripped. For example,
            // ￥1,234.50元 becomes 1234.50 and parses to 1234.50. Text that still fails to parse
            // returns 0, the same as empty input.
            string t = text.Replace("￥", "").Replace("¥", "").Replace(",", "").Replace("，", "").Replace("元", "").Replace(" ", "").Trim();
            decimal v;
            return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        /// <summary>元 → 分，四舍五入（远离零）。</summary>
        public static long ToCents(decimal yuan) { return (long)Math.Round(yuan * 100m, MidpointRounding.AwayFromZero); }

        // ---------- 文本 / 日期 ----------
        static readonly string[] DateFormats =
        {
            "yyyy-M-d", "yyyy/M/d", "yyyy.M.d", "yyyyMMdd", "yyyy年M月d日", "yyyy-M-d H:m:s", "yyyy/M/d H:m:s", "yyyy-M-d H:m"
        };

        /// <summary>解析常见日期写法；无法识别时返回 def。</summary>
        public static DateTime ParseDate(string s, DateTime def)
        {
            DateTime d;
            if (string.IsNullOrWhiteSpace(s)) return def;
            // Only the listed patterns are accepted, read with the invariant culture. Anything
            // else, including surrounding text, yields def.
            return DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : def;
        }

        /// <summary>全角空格转半角、连续空白合并为一个空格并去掉首尾空白；null 返回空串。</summary>
        public static string NormalizeSpaces(string s)
        {
            if (s == null) return "";
            return Regex.Replace(s.Replace('\u3000', ' '), @"\s+", " ").Trim();
        }

        /// <summary>超过 max 个字符时截断并以“…”结尾。</summary>
        public static string Elide(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            // For example, max 5 on a seven-character string keeps four characters plus the
            // ellipsis. A max of 1 or less leaves only the ellipsis.
            return s.Substring(0, Math.Max(0, max - 1)) + "…";
        }

        public static string SizeText(long bytes)
        {
            // For example, 1536 bytes gives 1.5 KB, and 1048576 bytes and above switch to MB.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        // ---------- 打开文件 / 目录 ----------
        /// <summary>
        /// The shell's "open" for a folder or a file. Mono does not hand such a start on to xdg-open
        /// (a folder fails, a file is run as a program), so under Mono it goes to xdg-open directly.
        /// </summary>
        static ProcessStartInfo ShellOpen(string path)
        {
            // Mono is detected by the presence of the Mono.Runtime type. Under Mono the path is
            // quoted and passed to xdg-open without the shell.
            if (Type.GetType("Mono.Runtime") == null) return new ProcessStartInfo(path) { UseShellExecute = true };
            return new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false };
        }

        public static void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first so that opening a path that does not exist yet shows
                // an empty folder. Failures are logged and rethrown to the caller.
                Directory.CreateDirectory(dir);
                Process.Start(ShellOpen(dir));
            }
            catch (Exception ex) { Log("open", dir + ": " + ex.Message); throw; }
        }

        /// <summary>
        /// Unlike OpenFolder, a failure here is logged and reported as false instead of thrown.
        /// </summary>
        public static bool TryOpenFile(string path)
        {
            try
            {
                Process.Start(ShellOpen(path));
                return true;
            }
            catch (Exception ex) { Log("open", path + ": " + ex.Message); return false; }
        }
    }
}

/*
 * Shows a window after a startup failure with the error message, the log path, suggested steps and
 * the full exception text. It offers buttons to view the log, open the data folder, write a
 * diagnostics file, restart or quit. The four action buttons route through Act with a short code,
 * each wrapped so its own failure is logged and reported instead of escaping. Controls sit at
 * fixed scaled positions, and a Resize handler stretches the text areas and keeps the exit button
 * at the right edge.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI {
    // 启动失败/异常后显示的恢复窗口：明确提示、可查日志/打开数据目录/重试或退出。
    public class RecoveryForm : Form {
        /// <summary>
        /// ex may be null: the message then reads as unknown and the detail box stays empty.
        /// </summary>
        public RecoveryForm(Exception ex, string logPath) {
            _ex = ex; _logPath = logPath;
            Text = Util.AppTitle + " - 恢复"; Width = Ui.S(760); Height = Ui.S(500); MinimumSize = Ui.SS(680, 440);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; Font = Ui.F9; AutoScaleMode = AutoScaleMode.None;
            try { Icon = Resource.AppIcon(); } catch { }
            var lbl = new Label { Text = "程序启动时遇到问题", Font = Ui.FTitle, ForeColor = Ui.Err, AutoSize = true, Left = Ui.S(26), Top = Ui.S(22) };
            Controls.Add(lbl);
            var msg = new Label { Left = Ui.S(26), Top = Ui.S(68), Width = Ui.S(700), Height = Ui.S(232), ForeColor = Color.FromArgb(60, 66, 80),
                Text = "错误信息：" + (ex == null ? "未知" : ex.Message) + "\r\n\r\n详细信息已写入日志：\r\n" + logPath +
                "\r\n\r\n可以尝试：\r\n  1) 检查数据目录是否可写（见下方“打开数据目录”）；\r\n  2) 查看日志定位原因；\r\n  3) 运行“诊断”并保存结果，便于技术支持排查；\r\n  4) 若数据损坏，可从 backup 目录恢复最近的备份。" };
            Controls.Add(msg);
            var flow = new FlowLayoutPanel { Left = Ui.S(26), Top = Ui.S(310), Width = Ui.S(700), Height = Ui.S(40), FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
            // Each action's exception is caught, logged and shown, so a failing button tells the
            // user without raising a second crash from the recovery window.
            Action<string, Action> add = (t, a) => { var b = Ui.Secondary(t, delegate { try { a(); } catch (Exception e) { Util.Log("recovery", e.Message); Util.Error(t + "失败：" + e.Message); } }, 116); b.Margin = new Padding(0, 0, Ui.S(8), 0); flow.Controls.Add(b); };
            // Each pair is a caption and the code Act switches on; the foreach variable is a fresh
            // one per iteration, so each button keeps its own code.
            foreach (var p in new[] { new[] { "查看日志", "log" }, new[] { "打开数据目录", "data" }, new[] { "运行诊断", "diag" }, new[] { "重试启动", "retry" } })
                add(p[0], () => Act(p[1]));
            // The exit button shares the flow panel's row; it is anchored right, added after the
            // flow and brought to front so it stays visible where the two overlap.
            var close = Ui.Primary("退出", delegate { Close(); }, 116); close.Margin = new Padding(Ui.S(8), 0, 0, 0);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right; close.Left = Ui.S(592); close.Top = Ui.S(310);
            Controls.Add(flow); Controls.Add(close); close.BringToFront();
            var detail = new TextBox { Left = Ui.S(26), Top = Ui.S(360), Width = Ui.S(700), Height = Ui.S(100), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, Text = ex == null ? "" : ex.ToString(), BackColor = Ui.ReadOnlyBg };
            detail.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(detail);
            Resize += delegate {
                // Widths follow the client width less 26 on each side, with a floor of 200. The
                // detail box fills down to 40 above the bottom, with a minimum of 60.
                detail.Width = Math.Max(Ui.S(200), ClientSize.Width - Ui.S(52)); detail.Height = Math.Max(Ui.S(60), ClientSize.Height - detail.Top - Ui.S(40)); close.Left = ClientSize.Width - close.Width - Ui.S(26);
                msg.Width = Math.Max(Ui.S(200), ClientSize.Width - Ui.S(52)); flow.Width = Math.Max(Ui.S(200), ClientSize.Width - Ui.S(52));
            };
        }
        void Act(string what) {
            if (what == "log") {
                // Opens the log in Notepad with the path quoted for spaces; if the log file is
                // missing, the log folder is opened instead.
                if (System.IO.File.Exists(_logPath)) System.Diagnostics.Process.Start("notepad.exe", "\"" + _logPath + "\"");
                else Util.OpenFolder(Util.LogDir);
            } else if (what == "data") { Util.OpenFolder(Util.AppRoot); }
            else if (what == "diag") {
                // The file name is stamped to the second. It holds the environment info plus the
                // exception text in UTF-8, and the folder is then opened.
                var f = System.IO.Path.Combine(Util.LogDir, "diagnose-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                System.IO.File.WriteAllText(f, Crash.EnvironmentInfo() + "\r\n" + (_ex == null ? "" : _ex.ToString()), System.Text.Encoding.UTF8);
                Util.OpenFolder(Util.LogDir);
                Util.Info("诊断信息已保存：\n" + f);
            } else if (what == "retry") {
                // If the restart throws, the error is shown and the recovery window stays open.
                try { Application.Restart(); } catch (Exception e) { Util.Error("无法自动重启：" + e.Message); }
            }
        }
        /// <summary>
        /// Kept for the diagnostics file written by Act.
        /// </summary>
        readonly Exception _ex;
        readonly string _logPath;
    }
}

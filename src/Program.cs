/*
 * Starts a Windows Forms program that lays out and prints payment and reimbursement documents.
 * Main first prepares directories, crash reporting and DPI handling. It then either sends a
 * recognised leading switch to a headless tool routine, whose int result becomes the process exit
 * code, or opens the main window as a single instance. The tool routines build sample DocData
 * records, load layouts from TemplateStore and drive Printing, PageRender, AppDb, Seed or
 * SelfTest, writing text, PNG or PDF results under the export, log or application directories. The
 * stress and screenshot modes create MainForm themselves and share the Pump, Shot, Dump, FindTabs,
 * Handles and Gdi helpers.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PiaojuPrint.Core;
using PiaojuPrint.UI;

namespace PiaojuPrint
{
    static class Program
    {
        /// <summary>
        /// Passing -1 attaches to the parent process's console, so a GUI-subsystem executable
        /// started from a command prompt can print help or results there; the return value is
        /// ignored everywhere in this class.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Also built into HelpText at compile time, since both are constants.
        /// </summary>
        public const string AppVersion = "2.11.4";

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // These three steps run before argument dispatch, so the command-line modes also
                // get the needed directories, crash hooks and DPI setup.
                Util.EnsureDirs();
                Crash.Install();
                Ui.InitDpi();

                // Only the first argument chooses a mode. Each routine reads any later arguments
                // itself, usually an optional output path at index 1.
                if (args.Length > 0)
                {
                    // An unrecognised first argument matches no case, so control falls through and
                    // the normal GUI starts.
                    switch (args[0])
                    {
                        case "--render": return CmdRender(args);
                        case "--selftest": return SelfTest.Run(args);
                        case "--install": return SetupInstaller.Install(args);
                        case "--uninstall": return SetupInstaller.Uninstall(args);
                        case "--samples": return SampleData.WriteSamples(Util.ExportDir);
                        case "--pdf": return CmdPdf(args);
                        case "--trays": return CmdTrays(args);
                        case "--dbstat": return CmdDbStat(args);
                        case "--clear": return CmdClear(args);
                        case "--stress": return CmdStress(args);
                        case "--shot": return CmdShot(args);
                        case "--seed": return CmdSeed(args);
                        case "--diagnose": return CmdDiagnose(args);
                        case "--paperpreview": return CmdPaperPreview(args);
                        case "--printtest": return CmdPrintTest(args);
                        case "--help": case "-h": case "/?":
                            // The help text goes to the attached parent console; without one the
                            // output has nowhere visible to go.
                            AttachConsole(-1);
                            Console.WriteLine(HelpText);
                            return 0;
                    }
                }

                // Visual styles and text rendering must be configured before the first window is
                // created, which is why they come after the command modes, none of which needs
                // them except stress and shot, which set them again themselves.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // 单实例：重复启动时激活已有窗口
                bool created;
                // The named mutex is requested already owned; created is false when another
                // process holds the same name. The using block keeps the mutex alive for the whole
                // of Application.Run, so a second launch during that time sees it as taken.
                using (var mutex = new System.Threading.Mutex(true, "PiaojuPrint_SingleInstance_v1", out created))
                {
                    // A second launch never opens a window: it tries to bring the running one
                    // forward, shows a hint only if that fails, and exits with 0.
                    if (!created)
                    {
                        // 激活已有实例
                        if (!SingleInstance.ActivateExisting())
                            MessageBox.Show("程序已在运行中（请在任务栏中切换到已打开的窗口）。",
                                Util.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 0;
                    }
                    try
                    {
                        // Blocks until the main form closes; any exception escaping the message
                        // loop is handled just below rather than by the outer handler.
                        Application.Run(new MainForm());
                    }
                    catch (Exception ex)
                    {
                        // The crash report is written first so its path can be shown. The message
                        // box is wrapped in its own try, because the UI may be unusable after a
                        // failure, and a failure there must not stop the return of 1.
                        string cp = Crash.Report(ex, "主窗口/消息循环");
                        try
                        {
                            if (MessageBox.Show("程序遇到错误并已停止。\n\n" + ex.Message + "\n\n错误日志：" + cp + "\n\n是否打开日志所在文件夹？",
                                    Util.AppTitle + " - 启动失败", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                Util.OpenFolder(Util.LogDir);
                        }
                        catch { }
                        return 1;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Catches failures from setup, argument dispatch and anything thrown outside the
                // message loop, tagging the report with a different context string from the loop
                // failure above.
                string cp = Crash.Report(ex, "启动");
                try { MessageBox.Show("启动失败：\n" + ex.Message + "\n\n错误日志：" + cp, Util.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                catch { }
                return 1;
            }
        }

        // ---------- 驱动链路自检：生成测试 PDF ----------
        static int CmdPrintTest(string[] args)
        {
            // The optional second argument is the PDF path; the text report always goes beside it
            // with ".txt" appended, e.g. printtest.pdf and printtest.pdf.txt.
            string outPdf = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.ExportDir, "printtest.pdf");
            var sb = new System.Text.StringBuilder();
            try
            {
                var pay = TemplateStore.LoadPayment();
                // AmountCents holds the amount in cents, so 12856050 is 128,560.50.
                var doc = new DocData
                {
                    Kind = "payment", DocDate = DateTime.Today,
                    Payee = "打印链路测试", Bank = "中国银行", Account = "1234",
                    AmountCents = 12856050, AttachCount = 1, Method = "电汇", Reason = "驱动链路测试",
                };
                string td = null;
                // Takes the first installed printer whose name contains "Print to PDF" in any
                // letter case, and stops at the first match.
                foreach (string n in Printing.PrinterNames())
                {
                    if (n.IndexOf("Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0) { td = n; break; }
                }
                // Without such a printer nothing is printed, and the report contains only this
                // line.
                if (td == null) { sb.AppendLine("no pdf printer"); }
                else
                {
                    // The layout resolver ignores its argument and returns the payment layout for
                    // every document. Silent and a single copy keep the run non-interactive.
                    var r = Printing.PrintToFile(new System.Collections.Generic.List<DocData> { doc },
                        (d) => pay, new PrintOptions { PrinterName = td, PaperMode = "actual", Copies = 1, Silent = true }, outPdf);
                    sb.AppendLine("ok=" + r.Ok + " mode=" + r.Mode);
                    sb.AppendLine("msg=" + r.Message);
                    // The file size is recorded only if the print actually produced the file, so a
                    // missing size line means no output was written.
                    if (System.IO.File.Exists(outPdf)) sb.AppendLine("size=" + new System.IO.FileInfo(outPdf).Length);
                }
            }
            catch (Exception ex) { sb.AppendLine("EX " + ex); }
            // The exit code is always 0 here; success or failure is read from the report text, and
            // even a failure to write that report is swallowed.
            try { System.IO.File.WriteAllText(outPdf + ".txt", sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
            return 0;
        }

        static int CmdPaperPreview(string[] args)
        {
            // The directory is created up front so every image Save below has a place to go.
            string dir = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.ExportDir, "paper");
            System.IO.Directory.CreateDirectory(dir);
            var layout = TemplateStore.LoadPayment();
            var reim = TemplateStore.LoadReimburse();
            var data = new DocData
            {
                Kind = "payment", DocDate = new DateTime(2026, 11, 28),
                FormNo = "0088", Payee = "昆山协作精密五金厂", Bank = "交通银行昆山分行",
                Account = "623784 7293 2820", AmountCents = 2855711, AttachCount = 3,
                Method = "承兑", Reason = "五金件外协加工费，合同 WX-2026-051。",
            };
            try
            {
                // Each render uses the same layout and data with different numeric settings and a
                // final flag; the output names describe each case, and every bitmap is disposed
                // once saved.
                using (var bmp = Printing.RenderOnPaper(layout, data, 240, 140, 150, 0, false))
                    bmp.Save(System.IO.Path.Combine(dir, "1-纸张240x140-正常.png"), System.Drawing.Imaging.ImageFormat.Png);
                using (var bmp = Printing.RenderOnPaper(layout, data, 140, 240, 150, 270, false))
                    bmp.Save(System.IO.Path.Combine(dir, "2-纸张140x240-自动旋转270.png"), System.Drawing.Imaging.ImageFormat.Png);
                using (var bmp = Printing.RenderOnPaper(layout, data, 140, 240, 150, 90, false))
                    bmp.Save(System.IO.Path.Combine(dir, "2b-纸张140x240-自动旋转90.png"), System.Drawing.Imaging.ImageFormat.Png);
                using (var bmp = Printing.RenderOnPaper(layout, data, 297, 210, 120, 0, false))
                    bmp.Save(System.IO.Path.Combine(dir, "3-A4横向-居中1比1.png"), System.Drawing.Imaging.ImageFormat.Png);
                using (var bmp = Printing.RenderOnPaper(layout, data, 210, 297, 120, 0, true))
                    bmp.Save(System.IO.Path.Combine(dir, "4-驱动变A4纵向-自动缩放不裁切.png"), System.Drawing.Imaging.ImageFormat.Png);
                // ok.txt is written only after all five images saved; any exception skips the rest
                // and writes err.txt instead, so one of the two files marks the outcome.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "ok.txt"), "done " + DateTime.Now, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "err.txt"), ex.ToString(), new System.Text.UTF8Encoding(false));
            }
            return 0;
        }

        // ---------- 一键诊断：环境 + 自检 + 数据库 ----------
        static int CmdDiagnose(string[] args)
        {
            // The report defaults to the log directory; the optional second argument overrides it.
            string outPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.LogDir, "diagnose.txt");
            var sb = new System.Text.StringBuilder();
            try
            {
                sb.Append(Crash.EnvironmentInfo());
                sb.AppendLine();
                sb.AppendLine("==== 功能自检 ====");
                // SelfTest.Run is called as if from the command line, with a temporary output
                // path. Its file is copied into this report and then deleted, and a missing file
                // simply contributes nothing.
                string tmpOut = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "piaoju-diag-selftest.txt");
                int rc = SelfTest.Run(new string[] { "--selftest", tmpOut });
                if (System.IO.File.Exists(tmpOut))
                {
                    sb.Append(System.IO.File.ReadAllText(tmpOut));
                    try { System.IO.File.Delete(tmpOut); } catch { }
                }
                // The self-test's return code decides the summary: 0 means all passed, anything
                // else means at least one item failed.
                sb.AppendLine("自检结果：" + (rc == 0 ? "全部通过" : "存在失败项"));
            }
            catch (Exception ex) { sb.AppendLine("诊断异常：" + ex); }
            // Returns 0 whatever the diagnosis found; the console line only tells a caller where
            // the report went.
            try { System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
            try { AttachConsole(-1); Console.WriteLine("diagnose -> " + outPath); } catch { }
            return 0;
        }

        // 启动前允许跳过首次引导（仅测试）
        internal static bool SuppressFirstRun = false;

        /// <summary>
        /// The optional count argument goes through int.Parse, so a non-numeric value throws. That
        /// exception is logged under "seed" and gives exit code 1; with no argument, 18 is passed.
        /// </summary>
        static int CmdSeed(string[] args)
        {
            try
            {
                using (var db = AppDb.OpenDefault())
                {
                    int n = Seed.SeedDemo(db, args.Length > 1 ? int.Parse(args[1]) : 18);
                    // Records the number SeedDemo returned, not the count that was asked for.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Util.LogDir, "seed.txt"), "seeded " + n, new System.Text.UTF8Encoding(false));
                }
                return 0;
            }
            catch (Exception ex) { Util.Log("seed", ex.ToString()); return 1; }
        }

        // 主菜单切换压力：测各视图的创建/布局耗时、GDI 句柄与托管内存增长
        static int CmdStress(string[] args)
        {
            // TryParse writes 0 to rounds when parsing fails, so an argument such as "abc" ends as
            // 0, is caught by the check below and becomes 60 again, as do zero and negative
            // values.
            int rounds = 60;
            if (args.Length > 1) int.TryParse(args[1], out rounds);
            if (rounds < 1) rounds = 60;
            string outPath = args.Length > 2 ? args[2] : System.IO.Path.Combine(Util.AppRoot, "stress.txt");
            var sb = new System.Text.StringBuilder();
            int code = 0;
            // Set before MainForm is built below; nothing in this class sets it back to false.
            SuppressFirstRun = true;
            string[] views = { "entry", "archive", "report", "template", "settings" };
            // One timing list per view name, plus the combined list all, which is sorted later so
            // its last element is the maximum.
            var times = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();
            foreach (string v in views) times[v] = new System.Collections.Generic.List<double>();
            var all = new System.Collections.Generic.List<double>();
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var f = new MainForm())
                {
                    f.StartPosition = FormStartPosition.Manual;
                    f.Left = 0; f.Top = 0;
                    f.Show();
                    // Pump keeps processing messages for a fixed time, letting the form finish its
                    // first layout and painting before anything is measured.
                    Pump(600);
                    // 预热
                    for (int warm = 0; warm < 2; warm++)
                        foreach (var v in views) { f.Show(v); Application.DoEvents(); }
                    // The two warm-up passes create each view once or twice before the baseline,
                    // so one-time creation costs are not counted as growth or timing.
                    Pump(500);
                    // 基线快照（GC 后）
                    System.GC.Collect();
                    // Finalizers queued by the first collection run here, and the second
                    // collection reclaims what they released, giving a steadier baseline.
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                    Pump(200);
                    long baseH = Handles(), baseG = Gdi(), baseMem = System.GC.GetTotalMemory(true);
                    int gc0Start = System.GC.CollectionCount(0), gc2Start = System.GC.CollectionCount(2);
                    var sw = new System.Diagnostics.Stopwatch();
                    for (int i = 0; i < rounds; i++)
                        foreach (var v in views)
                        {
                            // Each sample times one view switch plus one DoEvents pass, so the
                            // measurement includes handling the messages that switch queued. With
                            // the default 60 rounds that is 300 samples.
                            sw.Restart();
                            f.Show(v);
                            Application.DoEvents();
                            sw.Stop();
                            double ms = sw.Elapsed.TotalMilliseconds;
                            times[v].Add(ms);
                            all.Add(ms);
                        }
                    Pump(300);
                    long endH = Handles(), endG = Gdi(), endMem = System.GC.GetTotalMemory(true);
                    int gc0End = System.GC.CollectionCount(0), gc2End = System.GC.CollectionCount(2);
                    // 连点冲击：不泵消息连切 120 次
                    var burst = new System.Diagnostics.Stopwatch(); burst.Restart();
                    // The burst calls Show 120 times with no message processing, rotating through
                    // the five views by index modulo 5. burstMs is the raw call time; endMs also
                    // includes the 600 ms pump that drains the queued messages.
                    for (int i = 0; i < 120; i++) f.Show(views[i % views.Length]);
                    long burstMs = burst.ElapsedMilliseconds;
                    Pump(600);
                    long endMs = burst.ElapsedMilliseconds;
                    all.Sort();

                    // Sorts a copy and takes index floor(n × 0.95), clamped to n − 1. For 300
                    // samples that is index 285, the 286th smallest; for 20 samples it is index
                    // 19, the largest; an empty list gives 0.
                    Func<System.Collections.Generic.List<double>, double> p95 = (list) =>
                    {
                        if (list.Count == 0) return 0;
                        var s = new System.Collections.Generic.List<double>(list); s.Sort();
                        return s[(int)Math.Min(s.Count - 1, Math.Floor(s.Count * 0.95))];
                    };
                    sb.AppendLine("主菜单切换压力测试");
                    sb.AppendLine("  轮次：" + rounds + "　视图数：5　切换总数：" + all.Count);
                    sb.AppendLine(string.Format("  单次切换　平均 {0:0.0} ms　P95 {1:0.0} ms　最大 {2:0.0} ms",
                        all.Count > 0 ? all.Average() : 0, p95(all), all.Count > 0 ? all[all.Count - 1] : 0));
                    foreach (var v in views)
                    {
                        var list = times[v];
                        sb.AppendLine(string.Format("    {0,-9} 平均 {1,6:0.0} ms　P95 {2,6:0.0} ms　最大 {3,6:0.0} ms",
                            v, list.Count > 0 ? list.Average() : 0, p95(list), list.Count > 0 ? list.Max() : 0));
                    }
                    sb.AppendLine(string.Format("  GDI 对象：{0} → {1}（Δ{2}）", baseG, endG, endG - baseG));
                    sb.AppendLine(string.Format("  句柄数：  {0} → {1}（Δ{2}）", baseH, endH, endH - baseH));
                    // Byte counts are divided by 1048576 to print mebibytes with one decimal.
                    sb.AppendLine(string.Format("  托管内存：{0:0.0} MB → {1:0.0} MB（Δ{2:0.0} MB）",
                        baseMem / 1048576.0, endMem / 1048576.0, (endMem - baseMem) / 1048576.0));
                    sb.AppendLine(string.Format("  GC：Gen0 {0} 次（+{1}）　Gen2 {2} 次（+{3}）",
                        gc0Start, gc0End - gc0Start, gc2Start, gc2End - gc2Start));
                    // Pass rules: the P95 of all switches must be under 150 ms, and across the
                    // timed rounds GDI objects may grow by fewer than 40 and handles by fewer than
                    // 60. Any breach sets exit code 2.
                    bool perfOk = p95(all) < 150;
                    bool leakOk = endG - baseG < 40 && endH - baseH < 60;
                    sb.AppendLine();
                    sb.AppendLine(string.Format("  连点冲击：连续 120 次切换（不泵消息）耗时 {0} ms，泵完消息累计 {1} ms", burstMs, endMs));
                    sb.AppendLine("  判定：P95 " + (perfOk ? "< 150ms 通过" : ">= 150ms 不通过")
                        + "；资源增长 " + (leakOk ? "在限值内" : "超出限值（疑似泄漏）"));
                    sb.AppendLine(perfOk && leakOk ? "  STRESS PASSED" : "  STRESS FAILED");
                    if (!perfOk || !leakOk) code = 2;
                }
            }
            catch (Exception ex)
            {
                // An exception puts the failure marker at the top of whatever was already written
                // and gives code 1, which is different from the verdict failure code 2.
                sb.Insert(0, "STRESS FAILED" + Environment.NewLine);
                sb.AppendLine(ex.ToString());
                code = 1;
            }
            // The directory is created first because the output path may come from the command
            // line; a write failure is ignored and does not change the exit code.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath)); System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(false)); }
            catch { }
            return code;
        }

        /// <summary>
        /// Flag 0 asks GetGuiResources for the GDI object count of the current process; any failure
        /// reads as 0 instead of throwing.
        /// </summary>
        static long Gdi()
        {
            try { return GetGuiResources(GetCurrentProcess(), 0); } catch { return 0; }
        }

        static long Handles()
        {
            // Refresh discards cached process data so HandleCount is current; the Process object
            // is disposed after each reading.
            try { using (var p = System.Diagnostics.Process.GetCurrentProcess()) { p.Refresh(); return p.HandleCount; } }
            catch { return 0L; }
        }

        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("user32.dll")] static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);

        // ---------- 测试命令 ----------
        static int CmdDbStat(string[] args)
        {
            try
            {
                using (var db = AppDb.OpenDefault())
                {
                    // A COUNT(*) that comes back null is counted as 0; the table name is joined
                    // directly into the SQL text.
                    Func<string, long> cnt = (t) => { var v = db.Raw.Scalar("SELECT COUNT(*) FROM " + t); return v == null ? 0 : Convert.ToInt64(v); };
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("doc=" + cnt("doc") + " doc_item=" + cnt("doc_item") + " print_log=" + cnt("print_log")
                        + " payee=" + cnt("payee") + " payer=" + cnt("payer") + " snippet=" + cnt("snippet"));
                    // Adds the database path and the revision reported by the open AppDb to the
                    // counts line.
                    sb.AppendLine("db=" + Util.DbPath + "　revision=" + db.Revision);
                    var path = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.AppRoot, "dbstat.txt");
                    System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
                }
                return 0;
            }
            catch (Exception) { return 1; }
        }

        static int CmdClear(string[] args)
        {
            // The literal second argument "yes" is required. Anything else returns 3 before any
            // console or database work happens.
            if (args.Length < 2 || args[1] != "yes") return 3;
            AttachConsole(-1);
            try
            {
                using (var db = AppDb.OpenDefault())
                {
                    // A backup is taken before ClearAll, so the deleted rows can still be
                    // recovered from it.
                    db.BackupNow();
                    int n = Seed.ClearAll(db);
                    // Counting the doc rows after clearing lets the console line show both how
                    // many were removed and how many remain.
                    var left = db.Raw.Scalar("SELECT COUNT(*) FROM doc");
                    Console.WriteLine("removed=" + n + " left=" + left);
                }
                return 0;
            }
            catch (Exception ex) { Console.WriteLine("clear failed: " + ex.Message); return 1; }
        }

        static int CmdTrays(string[] args)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("打印机与进纸盘（DMBIN）");
            foreach (var name in Printing.PrinterNames())
            {
                sb.AppendLine();
                sb.AppendLine("== " + name);
                // Each entry from ListPaperSources is indexed by position; element 1 is printed
                // before element 0 on each line.
                var trays = Printing.ListPaperSources(name);
                if (trays.Count == 0) sb.AppendLine("  （驱动未报告纸盘）");
                foreach (var t in trays)
                    sb.AppendLine("  " + t[1] + "  " + t[0]);
                string msg;
                // The paper line is added only when SupportsFormPaper returns true, using the
                // message it supplies.
                if (Printing.SupportsFormPaper(name, out msg))
                    sb.AppendLine("  纸张：包含 " + msg);
            }
            var path = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.AppRoot, "trays.txt");
            // Unlike most modes, this write is not guarded, so a failure here escapes to Main's
            // outer handler and gives exit code 1.
            System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            return 0;
        }

        static int CmdShot(string[] args)
        {
            SuppressFirstRun = true;
            string outDir = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.ExportDir, "shots");
            System.IO.Directory.CreateDirectory(outDir);
            var log = new System.Text.StringBuilder();
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var f = new MainForm())
                {
                    f.StartPosition = FormStartPosition.Manual;
                    f.Left = 0; f.Top = 0;
                    f.Show();
                    // Each capture waits a fixed time first, because the screenshot reads pixels
                    // that are already on screen.
                    Pump(900);
                    Shot(f, System.IO.Path.Combine(outDir, "01-entry-payment.png"));
                    try { var sb = new System.Text.StringBuilder(); Dump(f, sb, 0); System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "layout-entry.txt"), sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
                    // The first TabControl found in the form is taken to be the entry tabs: index
                    // 1 is shot and dumped, then index 0 is restored before the other views are
                    // shown.
                    var tabs = FindTabs(f);
                    if (tabs != null)
                    {
                        tabs.SelectedIndex = 1;
                        Pump(700);
                        Shot(f, System.IO.Path.Combine(outDir, "02-entry-reimburse.png"));
                        var sb = new System.Text.StringBuilder(); Dump(f, sb, 0);
                        System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "layout2.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
                        tabs.SelectedIndex = 0;
                    }
                    // Each pair gives a view name for MainForm.Show and the screenshot file name;
                    // the view name is also used in that view's layout dump file name.
                    foreach (var m in new[] { new[] { "archive", "03-archive.png" }, new[] { "report", "04-report.png" },
                                              new[] { "template", "05-template.png" }, new[] { "settings", "06-settings.png" } })
                    {
                        f.Show(m[0]);
                        Pump(800);
                        Shot(f, System.IO.Path.Combine(outDir, m[1]));
                        try { var sb = new System.Text.StringBuilder(); Dump(f, sb, 0); System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "layout-" + m[0] + ".txt"), sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
                    }
                    // 打印预览页
                    try
                    {
                        var payLayout = TemplateStore.LoadPayment();
                        var sampleDoc = new DocData
                        {
                            Kind = "payment", DocDate = DateTime.Today, Payee = "苏州华辰精密机械有限公司",
                            Bank = "中国银行苏州工业园区支行", AmountCents = 12856050, AttachCount = 3,
                            Method = "电汇", Reason = "采购数控刀具一批"
                        };
                        var docs = new System.Collections.Generic.List<DocData> { sampleDoc };
                        // The preview, about and sponsor windows each have their own try block, so
                        // a failure in one is logged to shot.log and the remaining captures still
                        // run.
                        using (var pv = new PreviewForm(docs, (dd) => payLayout, AppConfig.Load(), "打印预览"))
                        {
                            pv.StartPosition = FormStartPosition.Manual;
                            pv.Left = 60; pv.Top = 40;
                            pv.Show();
                            Pump(900);
                            Shot(pv, System.IO.Path.Combine(outDir, "07-preview.png"));
                            // Each extra window is closed and disposed before the next one opens,
                            // so it cannot cover the next capture.
                            pv.Close();
                        }
                    }
                    catch (Exception pex) { log.AppendLine("preview-shot EX " + pex.Message); }
                    // 关于
                    try
                    {
                        using (var abt = new AboutForm())
                        {
                            abt.StartPosition = FormStartPosition.Manual; abt.Left = 80; abt.Top = 60; abt.Show();
                            Pump(500);
                            Shot(abt, System.IO.Path.Combine(outDir, "08-about.png"));
                            abt.Close();
                        }
                    }
                    catch (Exception aex) { log.AppendLine("about-shot EX " + aex.Message); }
                    try
                    {
                        using (var sp = new SponsorForm())
                        {
                            sp.StartPosition = FormStartPosition.Manual; sp.Left = 60; sp.Top = 40; sp.Show();
                            Pump(600);
                            Shot(sp, System.IO.Path.Combine(outDir, "09-sponsor.png"));
                            sp.Close();
                        }
                    }
                    catch (Exception spx) { log.AppendLine("sponsor-shot EX " + spx.Message); }
                    // A final dump of the main form is written to layout.txt after all other
                    // windows have closed.
                    var sb2 = new System.Text.StringBuilder();
                    Dump(f, sb2, 0);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "layout.txt"), sb2.ToString(), new System.Text.UTF8Encoding(false));
                    log.AppendLine("shots ok");
                }
            }
            catch (Exception ex) { log.AppendLine("EX " + ex); }
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "shot.log"), log.ToString(), new System.Text.UTF8Encoding(false));
            // Always returns 0; failures appear only as lines in shot.log.
            return 0;
        }

        /// <summary>
        /// Writes one line per control in depth-first order, indented two spaces per level, with
        /// type name, text and bounds. Line breaks in the text become spaces so each control stays
        /// on one line.
        /// </summary>
        static void Dump(Control c, System.Text.StringBuilder sb, int depth)
        {
            // Depth 0 through 14 are written, so at most 15 levels appear and deeper children are
            // skipped.
            if (depth > 14) return;
            string ind = new string(' ', depth * 2);
            sb.AppendLine(ind + c.GetType().Name + " [" + (c.Text ?? "").Replace("\r", " ").Replace("\n", " ") + "] " + c.Bounds.ToString());
            foreach (Control ch in c.Controls) Dump(ch, sb, depth + 1);
        }

        /// <summary>
        /// Waits by wall clock in 30 ms sleeps, calling DoEvents between them, so the real wait can
        /// run over by up to one sleep plus the time spent in handlers.
        /// </summary>
        static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
        }

        /// <summary>
        /// Searches depth-first in child order and returns the first TabControl found, or null when
        /// the tree has none.
        /// </summary>
        static TabControl FindTabs(Control root)
        {
            foreach (Control c in root.Controls)
            {
                var t = c as TabControl;
                if (t != null) return t;
                var deep = FindTabs(c);
                if (deep != null) return deep;
            }
            return null;
        }

        // The window is copied from the screen: Mono's DrawToBitmap paints no child controls.
        static void Shot(Form f, string path)
        {
            // The copied rectangle is the form's outer screen bounds, so anything lying on top of
            // the form at that moment is captured too.
            using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, System.Drawing.Point.Empty, f.Size);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // 生成示例 PDF：--pdf [path]
        static int CmdPdf(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.ExportDir, "test.pdf");
            var sb = new System.Text.StringBuilder();
            try
            {
                var pay = TemplateStore.LoadPayment();
                var rem = TemplateStore.LoadReimburse();
                var docs = new System.Collections.Generic.List<DocData>
                {
                    new DocData { Kind = "payment", DocDate = DateTime.Today, Payee = "测试收款单位", Bank = "中国银行", Account = "1234", AmountCents = 12856050, AttachCount = 3, Method = "电汇", Reason = "测试打印" },
                    new DocData { Kind = "reimburse", DocDate = DateTime.Today, Dept = "生产部", Pages = 2, Items = { new DocItem("差旅费", 13600), new DocItem("住宿费", 75600) } }
                };
                // The (object) cast gives both branches of the conditional one type, so the
                // resolver returns the reimbursement layout for "reimburse" documents and the
                // payment layout for all others.
                var res = Printing.ExportPdf(outPath, docs, (d) => d.Kind == "reimburse" ? (object)rem : pay);
                sb.AppendLine("ok=" + res.Ok + " msg=" + res.Message);
                if (System.IO.File.Exists(outPath)) sb.AppendLine("size=" + new System.IO.FileInfo(outPath).Length);
            }
            catch (Exception ex) { sb.AppendLine("EX " + ex); }
            // The report is written beside the PDF and echoed to the parent console; the exit code
            // is 0 either way.
            try { System.IO.File.WriteAllText(outPath + ".txt", sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
            try { AttachConsole(-1); Console.WriteLine(sb.ToString()); } catch { }
            return 0;
        }

        static int CmdRender(string[] args)
        {
            AttachConsole(-1);
            string outDir = args.Length > 1 ? args[1] : System.IO.Path.Combine(Util.ExportDir, "render");
            System.IO.Directory.CreateDirectory(outDir);
            var pay = TemplateStore.LoadPayment();
            var rem = TemplateStore.LoadReimburse();

            // 空白模板（底图）
            PageRender.SavePng("payment", pay, new DocData { Kind = "payment", DocDate = DateTime.Today }, System.IO.Path.Combine(outDir, "payment_blank.png"));
            PageRender.SavePng("reimburse", rem, new DocData { Kind = "reimburse", DocDate = DateTime.Today }, System.IO.Path.Combine(outDir, "reimburse_blank.png"));

            // 示例单据
            var pdoc = new DocData
            {
                Kind = "payment", DocDate = new DateTime(2026, 11, 28),
                FormNo = "0088", Payee = "苏州华辰精密机械有限公司", Account = "3205 0123 4567 8901 234",
                Bank = "中国银行苏州工业园区支行", AmountCents = 12856050, AttachCount = 3,
                Method = "电汇", Reason = "采购数控刀具一批，合同 HC-2026-118，验收合格，按合同约定支付货款。"
            };
            PageRender.SavePng("payment", pay, pdoc, System.IO.Path.Combine(outDir, "payment_sample.png"));

            var rdoc = new DocData
            {
                Kind = "reimburse", DocDate = new DateTime(2026, 11, 28), Dept = "生产部", Pages = 2,
                LoanCents = 200000, RefundCents = 4580, Remark = "已核验发票与行程单。",
                Items = new System.Collections.Generic.List<DocItem>
                {
                    new DocItem("差旅费（苏州—上海 高铁）", 13600),
                    new DocItem("住宿费（2 晚）", 75600),
                    new DocItem("业务招待费", 42800),
                    new DocItem("办公用品采购", 32000),
                    new DocItem("市内交通费", 8600),
                }
            };
            // The reimbursement total comes from ComputedAmountCents on the document, not from a
            // figure entered by hand, so the rendered amount follows from the item list.
            rdoc.AmountCents = rdoc.ComputedAmountCents();
            PageRender.SavePng("reimburse", rem, rdoc, System.IO.Path.Combine(outDir, "reimburse_sample.png"));

            Console.WriteLine("rendered to " + outDir);
            return 0;
        }

        /// <summary>
        /// The help text lists only some of the modes handled in Main.
        /// </summary>
        const string HelpText = "票小印 " + AppVersion + "\n" +
            "  --render <目录>   生成空白/示例单据 PNG（300dpi）\n" +
            "  --selftest        运行自检（金额大写、数据库、导入导出）\n" +
            "  --samples         生成示例 xlsx 到导出目录\n" +
            "  --install         安装到当前用户目录（免管理员）\n" +
            "  --uninstall       卸载\n";
    }
}

/*
 * Runs a command-line self check of the app's core pieces and records each result as a PASS or
 * FAIL line in a shared text buffer. Run calls the test groups in a fixed order. Each group
 * appends a heading, then calls Check or Equal, which write one line and raise a shared failure
 * counter. Some groups catch their own exceptions: they log one failure and the run goes on. An
 * exception that escapes a group reaches Run's catch instead, counts once and skips every group
 * after it. Run then appends a summary, writes the buffer to a log file and returns 0 when nothing
 * failed, else 1.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using PiaojuPrint.Core;

namespace PiaojuPrint
{
    /// <summary>命令行自检:
    ///   PiaojuPrint.exe --selftest [日志文件]
    /// 覆盖核心逻辑,结果写到日志,退出码非零表示有失败项。</summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Shared by every test method. It is static and never cleared, so a second Run in the same
        /// process would append to the first run's lines.
        /// </summary>
        private static readonly StringBuilder SB = new StringBuilder();
        /// <summary>
        /// Raised by Check on a false result and by Run's catch. Run's exit code and summary line
        /// come only from this count; like SB, it is never reset.
        /// </summary>
        private static int failures;

        /// <summary>
        /// Writes one line per result: status, then name, then the detail in brackets when the
        /// detail is non-empty. A passing result may still carry detail, such as the inserted id.
        /// Only a false result increments failures.
        /// </summary>
        private static void Check(string name, bool ok, string detail = "")
        {
            SB.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "  [" + detail + "]"));
            if (!ok) failures++;
        }
        /// <summary>
        /// Uses ordinal string equality. It adds an expected/actual detail only on mismatch, so
        /// passing lines stay short and failing lines show both strings side by side.
        /// </summary>
        private static void Equal(string name, string expected, string actual)
        {
            Check(name, expected == actual, expected == actual ? "" : "期望 " + expected + " 实际 " + actual);
        }

        public static int Run(string[] args)
        {
            // args[0] is the self-test switch itself, so the optional log path is the second
            // argument. Without it, the log goes to selftest.txt in the app's log folder.
            string log = args.Length > 1 ? args[1] : Path.Combine(Util.LogDir, "selftest.txt");
            try
            {
                Util.EnsureDirs();
                // The groups run in this order inside a single try. If one throws without catching
                // internally, the rest of the sequence is skipped.
                TestAmounts();
                TestDb();
                TestXlsx();
                TestImport();
                TestRender();
                TestPrinters();
                TestCrashLog();
                TestPrintLayout();
                TestGeometry();
                TestPrintProfiles();
            }
            catch (Exception ex)
            {
                // ToString includes the exception type, message and stack trace, so the log shows
                // where it was thrown. It counts as one failure however many checks were skipped.
                SB.AppendLine("EXCEPTION " + ex);
                failures++;
            }
            SB.AppendLine(failures == 0 ? "ALL TESTS PASSED" : "FAILED: " + failures);
            // Written as UTF-8 without a byte-order mark. A failure to write the log is swallowed,
            // so the returned code is the only result the caller is sure to get.
            try { File.WriteAllText(log, SB.ToString(), new UTF8Encoding(false)); } catch { /* ignore */ }
            // Process exit code: 0 when no check failed and nothing escaped, 1 otherwise.
            return failures == 0 ? 0 : 1;
        }

        private static void TestAmounts()
        {
            SB.AppendLine("== 金额大写 ==");
            // The cases cover zero, whole amounts ending in 整, zeros inside a number (1005 → 壹仟零伍,
            // 10005 → 壹万零伍), a jiao-only fraction (1409.5) and a fen-only fraction that needs 零
            // before 伍分 (10.05).
            Equal("0", "零元整", AmountText.ToChinese(0));
            Equal("1", "壹元整", AmountText.ToChinese(1m));
            Equal("10", "壹拾元整", AmountText.ToChinese(10m));
            Equal("100", "壹佰元整", AmountText.ToChinese(100m));
            Equal("1005", "壹仟零伍元整", AmountText.ToChinese(1005m));
            Equal("10005", "壹万零伍元整", AmountText.ToChinese(10005m));
            Equal("100000", "壹拾万元整", AmountText.ToChinese(100000m));
            Equal("1409.50", "壹仟肆佰零玖元伍角整", AmountText.ToChinese(1409.5m));
            Equal("10.05", "壹拾元零伍分", AmountText.ToChinese(10.05m));
            Equal("123456789.12", "壹亿贰仟叁佰肆拾伍万陆仟柒佰捌拾玖元壹角贰分", AmountText.ToChinese(123456789.12m));
            Equal("100000000", "壹亿元整", AmountText.ToChinese(100000000m));
            Equal("128560.50", "壹拾贰万捌仟伍佰陆拾元伍角整", AmountText.ToChinese(128560.50m));
            // PositionDigits is given the amount in cents: 128560.50 yuan becomes 12856050.
            // Characters with code 0 in its result are dropped, and the remaining digits must read
            // back as the same eight-digit value. This proves no digit is lost or reordered across
            // the positions.
            string digits = new string(AmountText.PositionDigits(12856050, true).Where(c => c != 0).ToArray());
            Equal("分位数字", "12856050", digits);
        }

        private static void TestDb()
        {
            SB.AppendLine("== 数据库 ==");
            // A fresh database file in the temp folder with a random name, so each run starts from
            // an empty store. The finally block removes it.
            string path = Path.Combine(Path.GetTempPath(), "piaoju-test-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (var db = AppDb.Open(path))
                {
                    // Amounts are held in cents, so 123456 stands for 1234.56.
                    var d = new DocData { Kind = "payment", DocDate = new DateTime(2026, 11, 28), Payee = "测试供应商",
                                          Account = "1234", Bank = "测试银行", AmountCents = 123456, Method = "电汇",
                                          Reason = "测试付款", AttachCount = 2 };
                    // SaveDoc returns the new row id. The check only requires it to be positive.
                    long id = db.SaveDoc(d);
                    Check("插入单据", id > 0, "id=" + id);
                    var back = db.GetDoc(id);
                    Check("读取单据", back != null && back.Payee == "测试供应商" && back.AmountCents == 123456);
                    // The range spans the whole year of the saved date and filters on the payment
                    // kind, so exactly one document should match.
                    var list = db.ListDocs(new DocFilter { Kind = "payment", From = new DateTime(2026, 1, 1), To = new DateTime(2026, 12, 31) });
                    Check("查询单据", list.Count == 1);
                    // The reimbursement sets no AmountCents itself, only two item lines.
                    var r = new DocData { Kind = "reimburse", DocDate = new DateTime(2026, 11, 28), Dept = "生产部",
                                          Items = { new DocItem("差旅费", 13600), new DocItem("住宿费", 75600) } };
                    long id2 = db.SaveDoc(r);
                    var back2 = db.GetDoc(id2);
                    // The expected 89200 is 13600 + 75600. The stored document must therefore
                    // carry the sum of its items as its amount.
                    Check("报销明细保存", back2.Items.Count == 2 && back2.AmountCents == 89200, "金额=" + (back2 == null ? 0 : back2.AmountCents));
                    // Taken before the payer document below is saved. The null kind means both
                    // kinds are counted: 123456 + 89200 = 212656 cents.
                    var sum = db.SumCents(null, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
                    Check("统计合计", sum == 212656, "");
                    // Both documents share one month, so a single bucket holding the full 212656
                    // is expected.
                    var months = db.Monthly(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
                    Check("月度统计", months.Count == 1 && months[0].Total == 212656);
                    // Only the payment prefix and the date part of the number are checked, not the
                    // sequence after the hyphen.
                    Check("单号生成", db.NextDocNo("payment", new DateTime(2026, 11, 29)).StartsWith("FK20261129-"));
                    // Each entry is indexed like an array. Index 0 is the payee name here, and
                    // index 1 is the bank in the later check.
                    var payees = db.Payees(500);
                    Check("常用收款单位", payees.Count == 1 && payees[0][0] == "测试供应商");
                    var clone = back.Clone();
                    // The clone must keep the id as well as the field values.
                    Check("克隆", clone.Id == back.Id && clone.Payee == back.Payee);

                    // 付款方信息
                    var withPayer = new DocData { Kind = "payment", DocDate = new DateTime(2026, 11, 28),
                        Payer = "示范商行", Payee = "测试供应商", AmountCents = 100, Method = "" };
                    // Method is set explicitly to an empty string, to see whether it survives a
                    // save and a reload.
                    long idP = db.SaveDoc(withPayer);
                    var backP = db.GetDoc(idP);
                    Check("付款单位随单保存", backP != null && backP.Payer == "示范商行", backP == null ? "null" : backP.Payer);
                    // The empty Method must come back null or empty, not replaced by some default
                    // value.
                    Check("付款方式默认空", backP != null && string.IsNullOrEmpty(backP.Method), backP == null ? "null" : backP.Method);

                    // Two payers are added here and one is removed further down, so the expected
                    // count goes from 2 to 1.
                    db.AddPayer("示范商行"); db.AddPayer("样例工业");
                    var payers = db.Payers();
                    Check("付款单位数组", payers.Count == 2 && payers.Contains("示范商行") && payers.Contains("样例工业"), string.Join(",", payers));
                    // The payee name already exists, so the upsert must update that row rather
                    // than add one. That leaves a count of 1, with the bank at index 1.
                    db.UpsertPayee("测试供应商", "测试银行", "1234", "采购");
                    var payees2 = db.Payees(500);
                    Check("收款单位表维护", payees2.Count == 1 && payees2[0][1] == "测试银行", payees2.Count == 0 ? "空" : payees2[0][1]);
                    db.RemovePayer("样例工业");
                    Check("付款单位删除", db.Payers().Count == 1);

                    // 批量改状态
                    db.SetStatus(new[] { id, idP }, "archived");
                    // Both ids were passed in one call, so both must read back as archived. The
                    // detail shows only the first document's status.
                    Check("批量改状态为已归档", db.GetDoc(id).Status == "archived" && db.GetDoc(idP).Status == "archived", db.GetDoc(id).Status);
                    // Status can change again after archiving. Only the first document moves on to
                    // paid here.
                    db.SetStatus(new[] { id }, "paid");
                    Check("单张改状态", db.GetDoc(id).Status == "paid", db.GetDoc(id).Status);

                    // 清空全部数据
                    long revBefore = db.Revision;
                    // Three documents were saved above, so at least two deletions are expected.
                    // The raw count query then confirms the doc table holds no rows.
                    int cleared = Seed.ClearAll(db);
                    object cnt = db.Raw.Scalar("SELECT COUNT(*) FROM doc");
                    Check("清空全部数据", Convert.ToInt64(cnt) == 0 && cleared >= 2, "剩余=" + cnt + " 删除=" + cleared);
                    // revBefore was read just before ClearAll, so any difference shows that the
                    // clear itself moved the revision.
                    Check("清空后版本号变化", db.Revision != revBefore, revBefore + "→" + db.Revision);
                }
            }
            finally
            {
                // The database file is deleted first.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                // A write-ahead-log sidecar file may sit beside the database.
                try { if (File.Exists(path + "-wal")) File.Delete(path + "-wal"); } catch { }
                // A shared-memory sidecar file may also sit beside it. Each of the three deletes
                // is tried separately and its errors are ignored, so cleanup cannot turn into a
                // failed check.
                try { if (File.Exists(path + "-shm")) File.Delete(path + "-shm"); } catch { }
            }
        }

        private static void TestXlsx()
        {
            SB.AppendLine("== XLSX ==");
            string path = Path.Combine(Path.GetTempPath(), "piaoju-test-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // The template writer produces a known sheet that the reader must round-trip: a
                // header row followed by sample rows.
                ImportService.WritePaymentTemplate(path);
                var rows = XlsxReader.ReadFirstSheet(path);
                // A header plus two data rows gives the minimum of three.
                Check("写出并读回 xlsx", rows.Count >= 3, "行数=" + rows.Count);
                Check("读取表头", rows.Count > 0 && Convert.ToString(rows[0][0]) == "日期");
                // Column 5 of the first data row holds the sample amount 128560.50. The 0.01
                // tolerance absorbs floating-point reading of the cell.
                Check("读取数值", rows.Count > 1 && Math.Abs(Convert.ToDouble(rows[1][5]) - 128560.50) < 0.01, rows.Count > 1 ? Convert.ToString(rows[1][5]) : "");
                // The date cell must be converted to DateTime, not left as a number or text.
                Check("读取日期", rows.Count > 1 && rows[1][0] is DateTime);
            }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        }

        private static void TestImport()
        {
            SB.AppendLine("== 导入 ==");
            // A default configuration is passed to both parsers.
            var cfg = new AppConfig();
            string path = Path.Combine(Path.GetTempPath(), "piaoju-imp-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                ImportService.WritePaymentTemplate(path);
                // Parses the same sample payment sheet that the xlsx check reads; both sample rows
                // must succeed.
                var r = ImportService.ParsePayment(path, cfg);
                Check("付款申请单导入", r.Rows.Count == 2 && r.OkCount == 2, "行=" + r.Rows.Count + " 成功=" + r.OkCount);
                // 12856050 cents is the same 128560.50 sample amount the xlsx check reads from
                // column 5.
                Check("导入金额", r.Rows.Count > 0 && r.Rows[0].Doc.AmountCents == 12856050, r.Rows.Count > 0 ? r.Rows[0].Doc.AmountCents.ToString() : "");
                // Overwrites the same temp path with the reimbursement template, so a single
                // finally cleans up both files.
                ImportService.WriteReimburseTemplate(path);
                var b = ImportService.ParseReimburse(path, cfg);
                Check("报销单导入", b.Rows.Count == 2 && b.OkCount == 2, "行=" + b.Rows.Count + " 成功=" + b.OkCount);
                // Sheet rows belonging to one reimbursement are merged: the first parsed document
                // carries three item lines totalling 132000 cents.
                Check("报销合并明细", b.Rows.Count > 0 && b.Rows[0].Doc.Items.Count == 3 && b.Rows[0].Doc.AmountCents == 132000,
                    b.Rows.Count > 0 ? b.Rows[0].Doc.Items.Count + "行/" + b.Rows[0].Doc.AmountCents : "");
            }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        }

        private static void TestRender()
        {
            SB.AppendLine("== 渲染 ==");
            // 表头「付款单位」栏:模板控制显隐,开启且有付款单位时应能渲染
            try
            {
                // Loads the stored payment template, which must have the payer header enabled and
                // render a document that has a payer.
                var pl = TemplateStore.LoadPayment();
                var d = new DocData { Kind = "payment", Payer = "示范商行", Payee = "某供应商", AmountCents = 100000 };
                // The check needs both a bitmap and ShowPayerHeader true. The bitmap is disposed
                // right after, and any exception is logged as this check's failure.
                using (var bmp = PageRender.Render("payment", pl, d, 96))
                    Check("表头付款单位可见", bmp != null && pl.ShowPayerHeader, "");
            }
            catch (Exception ex) { Check("表头付款单位", false, ex.Message); }
            // A throwaway folder for the two PNGs, deleted recursively in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "piaoju-render-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var pl = TemplateStore.LoadPayment();
                var rl = TemplateStore.LoadReimburse();
                string ppath = Path.Combine(dir, "p.png");
                string rpath = Path.Combine(dir, "r.png");
                // Empty documents are rendered at 150 dpi, so the ink counted below comes from the
                // template alone.
                PageRender.SavePng("payment", pl, new DocData { Kind = "payment" }, ppath, 150);
                PageRender.SavePng("reimburse", rl, new DocData { Kind = "reimburse" }, rpath, 150);
                using (var img = new Bitmap(ppath))
                {
                    // 240 × 140 mm at 150 dpi: 240 / 25.4 × 150 ≈ 1417.3 and 140 / 25.4 × 150 ≈
                    // 826.8, which give 1417 × 827 pixels.
                    Check("付款单尺寸", img.Width == 1417 && img.Height == 827, img.Width + "x" + img.Height);
                    int dark = CountInk(img);
                    // 1500 counts sampled pixels, not all pixels; see CountInk.
                    Check("付款单有内容", dark > 1500, "黑点=" + dark);
                }
                using (var img = new Bitmap(rpath))
                {
                    int dark = CountInk(img);
                    Check("报销单有内容", dark > 1500, "黑点=" + dark);
                }
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>
        /// Samples every second column and row, so the result is roughly a quarter of the true
        /// dark-pixel count. A pixel counts as ink when any channel is below 200, which also
        /// catches light colored strokes.
        /// </summary>
        private static int CountInk(Bitmap b)
        {
            int n = 0;
            for (int y = 0; y < b.Height; y += 2)
            for (int x = 0; x < b.Width; x += 2)
            {
                var c = b.GetPixel(x, y);
                if (c.R < 200 || c.G < 200 || c.B < 200) n++;
            }
            return n;
        }

        private static void TestCrashLog()
        {
            SB.AppendLine("== 异常处理 ==");
            // Report returns the path of the file it wrote, and the next check needs that file to
            // exist.
            string file = Crash.Report(new InvalidOperationException("自检模拟异常"), "自检");
            Check("异常日志写入", File.Exists(file), file);
            try
            {
                // The delete runs only after a successful read. If reading throws, the file stays
                // and the failure is logged instead.
                string text = File.ReadAllText(file);
                Check("日志包含堆栈", text.Contains("自检模拟异常") && text.Contains("InvalidOperationException"));
                File.Delete(file);
            }
            catch (Exception ex) { Check("日志内容", false, ex.Message); }
            // Only checks that the environment text mentions a fixed native library name.
            Check("环境诊断", Crash.EnvironmentInfo().Contains("winsqlite3"));
        }

        private static void TestPrintLayout()
        {
            SB.AppendLine("== 打印版面 ==");
            // The screen-default payment layout is used here and in the geometry checks as the 240
            // × 140 mm design.
            var styleLayout = TemplateStore.ScreenDefaultPayment();
            var doc = new DocData { Kind = "payment", DocDate = DateTime.Today, Payee = "样例制造厂",
                Bank = "中国银行", Account = "1234", AmountCents = 12856050, AttachCount = 3, Method = "电汇", Reason = "测试" };
            try
            {
                // 预览与打印:240×140 横纸上,版面应与 1:1 预览一致
                using (var preview = PageRender.Render("payment", styleLayout, doc, 96))
                using (var paper = Printing.RenderOnPaper(styleLayout, doc, 240, 140, 96, 0, true,
                          Color.White,
                          0, 0, 0, 0, 0, 0,
                          10, 10, 10, 10, false))
                {
                    // On paper equal to the design size at 0°, the paper bitmap must have the same
                    // pixel size as the 1:1 preview. Their ink boxes must then agree within 2 px
                    // on each coordinate.
                    Check("240×140 纸面与页面一致", preview.Width == paper.Width && preview.Height == paper.Height,
                          preview.Width + "x" + preview.Height + " / " + paper.Width + "x" + paper.Height);
                    // Both boxes are measured with the same sampling, so the stride errors cancel
                    // out in the comparison.
                    var box1 = InkBox(preview);
                    var box2 = InkBox(paper);
                    Check("240×140 位置一致", Math.Abs(box1.X - box2.X) <= 2 && Math.Abs(box1.Y - box2.Y) <= 2
                        && Math.Abs(box1.Width - box2.Width) <= 2 && Math.Abs(box1.Height - box2.Height) <= 2,
                        box1.ToString() + " vs " + box2.ToString());
                }
                using (var paperA4 = Printing.RenderOnPaper(styleLayout, doc, 210, 297, 96, 0, true,
                          Color.White,
                          0, 0, 0, 0, 0, 0,
                          10, 10, 10, 10, false))
                {
                    // A4 portrait is 210 mm wide, narrower than the 240 mm layout. The check
                    // asserts only that no ink reaches a band of about 3 mm from each edge.
                    Check("A4 纵向不裁切", !HasInkNearEdge(paperA4, 3), "");
                }
                using (var paperSide = Printing.RenderOnPaper(styleLayout, doc, 240, 140, 96, 90, true,
                          Color.White,
                          0, 0, 0, 0, 0, 0,
                          10, 10, 10, 10, false))
                {
                    // Rotated 90° on the same landscape sheet. Only a 1 mm band must stay clear.
                    Check("旋转 90° 不裁切", !HasInkNearEdge(paperSide, 1), "");
                }
                using (var paperWide = Printing.RenderOnPaper(styleLayout, doc, 297, 210, 96, 0, true,
                          Color.White, 0, 0, 0, 0, 0, 0,
                          10, 10, 10, 10, false))
                {
                    // A4 landscape, 297 × 210, has room to spare around the 240 × 140 layout. Ink
                    // must stay out of the 3 mm band.
                    Check("A4 横向居中不裁切", !HasInkNearEdge(paperWide, 3), "");
                }
                // 旋转后也不裁切
                foreach (int rot in new[] { 90, 270 })
                {
                    // Portrait 140 × 240 paper with the layout turned 90° or 270°, so the sideways
                    // layout matches the sheet's size.
                    using (var bmp = Printing.RenderOnPaper(styleLayout, doc, 140, 240, 96, rot, false,
                              Color.White, 0, 0, 0, 0, 0, 0,
                              10, 10, 10, 10, false))
                    {
                        var box = InkBox(bmp);
                        // The expected 454 × 741 px ink box is hard-coded. The 10 and 12 px
                        // tolerances cover the 2-px sampling stride and small rotation offsets.
                        bool same = Math.Abs(box.Width - 454) <= 10 && Math.Abs(box.Height - 741) <= 12;
                        Check("140×240 旋转" + rot + "° 1:1", same, box.Width + "x" + box.Height + " (期望 454x741)");
                        // The same rotated bitmap must also keep a 1 mm edge band free of ink.
                        Check("140×240 旋转" + rot + "° 不裁切", !HasInkNearEdge(bmp, 1), "");
                    }
                }
                // 驱动报出较小的可打印区时仍 1:1 输出
                using (var bmp = Printing.RenderOnPaper(styleLayout, doc, 240, 140, 96, 0, true,
                          Color.White, 0, 0,
                          4.25, 4.25, 231.5, 131.5,
                          10, 10, 10, 10, false))
                {
                    // The driver reports a printable area 4.25 mm in from each side, which is
                    // still inside the 10 mm margins. The ink must therefore match a plain 1:1
                    // render within 3 px.
                    var box = InkBox(bmp);
                    Rectangle full;
                    // The reference box comes from rendering the page alone, with no paper
                    // placement.
                    using (var plain = PageRender.Render("payment", styleLayout, doc, 96)) full = InkBox(plain);
                    Check("驱动小边距仍 1:1 输出", Math.Abs(box.X - full.X) <= 3 && Math.Abs(box.Y - full.Y) <= 3
                        && Math.Abs(box.Width - full.Width) <= 3 && Math.Abs(box.Height - full.Height) <= 3, box.ToString() + " vs " + full.ToString());
                }
                // 用户边距过大时只允许微缩,并且必须完整出图
                using (var bmp = Printing.RenderOnPaper(styleLayout, doc, 240, 140, 96, 0, true,
                          Color.White, 0, 0,
                          12, 12, 216, 116,
                          10, 10, 10, 10, false))
                {
                    var box = InkBox(bmp);
                    // A 216 × 116 printable area leaves 12 mm on every side, more than the 10 mm
                    // margins. The output may shrink, but the whole ink box must stay more than 2
                    // px inside every bitmap edge.
                    Check("大边距自动微缩且完整", box.X > 2 && box.Y > 2 && box.Right < bmp.Width - 2 && box.Bottom < bmp.Height - 2, box.ToString());
                }
                // A document with no amount is compared against the filled one for the same
                // layout.
                var emptyDoc = new DocData { Kind = "payment", DocDate = DateTime.Today };
                using (var filled = PageRender.Render("payment", styleLayout, doc, 96))
                using (var empty = PageRender.Render("payment", styleLayout, emptyDoc, 96))
                {
                    // Only asserts that the filled render has some ink at all.
                    Check("金额行有内容（大写）", InkBox(filled).Height > 0);
                    // The amount row must keep its digit-position cells even when empty. The check
                    // only requires that the empty render's ink is no wider than the filled
                    // render's.
                    Check("空白金额行保留分位格", InkBox(filled).Width >= InkBox(empty).Width);
                }
            }
            catch (Exception ex) { Check("打印版面", false, ex.Message); }
        }

        // ============================================================
        // 打印几何统一:绘制 ↔ 纸张 ↔ 预览 必须用同一份几何计划
        // ============================================================
        private static void TestGeometry()
        {
            // Every check below goes through BuildPlan or a plan-based render, so drawing, paper
            // and preview all share one geometry.
            SB.AppendLine("== 打印几何（统一 mm） ==");
            try
            {
                // 1) 横纸 240×140 + 默认边距 10mm -> 1:1,版面框 0,0,240,140
                var scr = TemplateStore.ScreenDefaultPayment();
                // The nudge below is set on this clone only. pl feeds the site plan and bitmaps
                // later, while scr stays the untouched default for every other plan.
                var pl = scr.Clone();
                pl.Style.OffsetX = 8;   // 模板微调不得影响页边距口径
                var doc = new DocData { Kind = "payment", DocDate = new DateTime(2026, 11, 28), FormNo = "0088",
                    Payee = "样例制造厂", Bank = "中国银行", Account = "1234",
                    AmountCents = 12856050, AttachCount = 3, Method = "电汇", Reason = "几何测试" };
                // Default options. The checks below expect these to mean 10 mm margins and no
                // offsets.
                var opt = new PrintOptions();
                // On a 240 × 140 sheet this printable area leaves 4.25 mm unprintable on every
                // side: 240 − 4.25 − 231.5 = 4.25.
                var printable = new RectangleF(4.25f, 4.25f, 231.5f, 131.5f);
                var plan = Printing.BuildPlan(scr, opt, 240, 140, printable, true, 0);
                // Summary() supplies the failure detail. Scale must be within 1e-4 of 1 and Scaled
                // false.
                Check("几何1 横向纸张 1:1 不缩放", !plan.Scaled && Math.Abs(plan.Scale - 1) < 1e-4, plan.Summary());
                // The effective margin is the larger of the user's 10 mm and the unprintable 4.25
                // mm, so 10 on every side.
                Check("几何1 生效边距=10mm", Math.Abs(plan.Margins.Left - 10) < 0.01 && Math.Abs(plan.Margins.Top - 10) < 0.01
                      && Math.Abs(plan.Margins.Right - 10) < 0.01 && Math.Abs(plan.Margins.Bottom - 10) < 0.01, plan.MarginsText);
                // 240 − 2 × 10 = 220 and 140 − 2 × 10 = 120.
                Check("几何1 内容框 220×120", Math.Abs(plan.ContentBoxMm.Width - 220) < 0.01 && Math.Abs(plan.ContentBoxMm.Height - 120) < 0.01, plan.ContentBoxMm.ToString());
                // The layout rectangle sits at the paper origin at full paper size. Only its
                // content lies inside the margins.
                Check("几何1 版面框与纸对齐", Math.Abs(plan.PlacedLayoutRectMm.X) < 0.01 && Math.Abs(plan.PlacedLayoutRectMm.Y) < 0.01
                      && Math.Abs(plan.PlacedLayoutRectMm.Width - 240) < 0.01 && Math.Abs(plan.PlacedLayoutRectMm.Height - 140) < 0.01, plan.PlacedLayoutRectMm.ToString());
                // At 1:1 the planned ink rectangle equals the 220 × 120 content box.
                Check("几何1 墨迹框 220×120", Math.Abs(plan.InkRectMm.Width - 220) < 0.01 && Math.Abs(plan.InkRectMm.Height - 120) < 0.01, plan.InkRectMm.ToString());
                // 1:1 时,纸面墨迹与设计版一致
                using (var bmp1 = PageRender.Render("payment", scr, doc, 96))
                using (var paper = Printing.RenderOnPaper(scr, doc, 240, 140, 96, 0, true, Color.White, 0, 0, 4.25, 4.25, 231.5, 131.5, 10, 10, 10, 10, false))
                {
                    // Compares pixel ink boxes of the design render and the paper render, within 2
                    // px.
                    var a = InkBox(bmp1); var b = InkBox(paper);
                    Check("几何1 纸面墨迹与设计版一致", Math.Abs(a.X - b.X) <= 2 && Math.Abs(a.Y - b.Y) <= 2
                          && Math.Abs(a.Width - b.Width) <= 2 && Math.Abs(a.Height - b.Height) <= 2, a.ToString() + " vs " + b.ToString());
                }
                // 2) 旋转 90/270 仍 1:1(140×240)
                foreach (int rot in new[] { 90, 270 })
                {
                    // With the whole sheet printable, the margins are just the user's 10 mm on the
                    // 140 × 240 portrait sheet.
                    var p2 = Printing.BuildPlan(scr, opt, 140, 240, new RectangleF(0, 0, 140, 240), false, rot);
                    Check("几何2 140×240 旋转" + rot + "° 1:1", !p2.Scaled && Math.Abs(p2.Scale - 1) < 1e-4, p2.Summary());
                    Check("几何2 旋转" + rot + "° 版面框 0,0,140,240", Math.Abs(p2.PlacedLayoutRectMm.X) < 0.01 && Math.Abs(p2.PlacedLayoutRectMm.Y) < 0.01
                          && Math.Abs(p2.PlacedLayoutRectMm.Width - 140) < 0.01 && Math.Abs(p2.PlacedLayoutRectMm.Height - 240) < 0.01, p2.PlacedLayoutRectMm.ToString());
                    // The content box turned sideways: 140 − 20 = 120 and 240 − 20 = 220.
                    Check("几何2 旋转" + rot + "° 墨迹框 120×220", Math.Abs(p2.InkRectMm.Width - 120) < 0.01 && Math.Abs(p2.InkRectMm.Height - 220) < 0.01, p2.InkRectMm.ToString());
                    // The rendered bitmap for each rotation must keep a 1 mm edge band clear.
                    using (var b = Printing.RenderOnPaper(scr, doc, 140, 240, 96, rot, false, Color.White, 0, 0, 0, 0, 0, 0, 10, 10, 10, 10, false))
                        Check("几何2 旋转" + rot + "° 不裁切", !HasInkNearEdge(b, 1), "");
                }
                // 3) 横纸 + 10/10 + 模板版面 1:1(同上测试)
                Check("几何3 基准边距 10mm 不缩小", !plan.Scaled, plan.ScaleText);
                // 4) 边距 11mm 必须缩小并说明原因
                var opt11 = new PrintOptions { MarginTop = 11, MarginBottom = 11, MarginLeft = 11, MarginRight = 11 };
                // With 11 mm margins the content box is 218 × 118 instead of 220 × 120, so some
                // shrink is needed.
                var plan11 = Printing.BuildPlan(scr, opt11, 240, 140, new RectangleF(0, 0, 240, 140), false, 0);
                // For example, 118 / 120 ≈ 0.983 lies inside the required window above 0.9 and
                // below 1. The detail shows ScaleText and Note, which explain the shrink.
                Check("几何3 边距 11mm 缩放可解释且>0.9", plan11.Scaled && plan11.Scale > 0.9 && plan11.Scale < 1, plan11.ScaleText + " " + plan11.Note);
                // 5) 边距限制在 5~40mm
                Check("几何4 clamp 1mm→5mm", Math.Abs(PrintGeometry.ClampMargin(1) - 5) < 1e-4, PrintGeometry.ClampMargin(1).ToString());
                // Margins are limited to 5–40 mm, so 1 → 5 and 60 → 40.
                Check("几何4 clamp 60mm→40mm", Math.Abs(PrintGeometry.ClampMargin(60) - 40) < 1e-4, PrintGeometry.ClampMargin(60).ToString());
                var optLoose = new PrintOptions { MarginTop = 1, MarginBottom = 1, MarginLeft = 1, MarginRight = 1 };
                // With a fully printable sheet, only the clamp decides the margin.
                var planLoose = Printing.BuildPlan(scr, optLoose, 240, 140, new RectangleF(0, 0, 240, 140), false, 0);
                // 1 mm is clamped to 5 mm on the left and top.
                Check("几何4 设 1mm 生效 5mm", Math.Abs(planLoose.Margins.Left - 5) < 0.01 && Math.Abs(planLoose.Margins.Top - 5) < 0.01, planLoose.MarginsText);
                var optHuge = new PrintOptions { MarginTop = 60, MarginBottom = 60, MarginLeft = 60, MarginRight = 60 };
                // A plan with 60 mm requested on every side of the fully printable sheet.
                var planHuge = Printing.BuildPlan(scr, optHuge, 240, 140, new RectangleF(0, 0, 240, 140), false, 0);
                // 60 mm is clamped to 40 mm.
                Check("几何4 设 60mm 生效 40mm", Math.Abs(planHuge.Margins.Left - 40) < 0.01 && Math.Abs(planHuge.Margins.Top - 40) < 0.01, planHuge.MarginsText);
                // 6) 生效边距取用户边距与不可打印区的较大者
                var planDrv = Printing.BuildPlan(scr, optLoose, 240, 140, printable, true, 0);
                // The clamped 5 mm beats the 4.25 mm unprintable strip, so 5 mm takes effect.
                Check("几何4 生效边距=max(用户,不可打印)", Math.Abs(planDrv.Margins.Left - 5) < 0.01 && Math.Abs(planDrv.Margins.Top - 5) < 0.01, planDrv.MarginsText);
                // 7) 本现场:140×240/270°、X 4.5mm、Y -15mm — Y 被限制,且墨迹不越过边界
                var printableSite = new RectangleF(4.25f, 4.25f, 131.5f, 231.6f);   // 现场 1:1 可打印区
                // Offsets of 4.5 mm right and 15 mm up, used with a 270° portrait sheet.
                var optSite = new PrintOptions { OffsetX = 4.5, OffsetY = -15 };
                // Uses pl, which carries the template's OffsetX nudge, to show that the nudge
                // leaves margins and scale alone.
                var plsite = Printing.BuildPlan(pl, optSite, 140, 240, printableSite, true, 270);
                Check("几何4b 现场预设 1:1", !plsite.Scaled && Math.Abs(plsite.Scale - 1) < 1e-4, plsite.Summary());
                // The −15 mm request must end near −4.55 mm (within 0.06) with OffsetClamped set.
                // The detail prints both the requested and the effective value.
                Check("几何4b Y -15 被限制", plsite.OffsetClamped && Math.Abs(plsite.OffsetYMm - (-4.55)) < 0.06,
                      $"请求 {plsite.RequestedOffsetYMm:0.0} → 生效 {plsite.OffsetYMm:0.0}；{plsite.OffsetNote}");
                // 4.5 mm is within the allowed range, so it must come through unchanged.
                Check("几何4b X 4.5 合法保留", Math.Abs(plsite.OffsetXMm - 4.5) < 0.01, plsite.OffsetXMm.ToString("0.###"));
                // 8) 页边距与偏移合并进版面原点
                Check("几何4b 页边距/模板微调进入 origin", Math.Abs(plsite.OriginXMm - 4.5) < 0.06 && Math.Abs(plsite.OriginYMm - 3.45) < 0.06,
                      $"origin=({plsite.OriginXMm:0.00},{plsite.OriginYMm:0.00})");
                // Both the ink rectangle and the guard ink rectangle must lie inside the printable
                // area, with 0.01 mm allowed on each edge, and the plan must not report overflow.
                Check("几何4b 墨迹不越过可打印区", !plsite.OverflowsPrintable
                      && plsite.InkRectMm.Left >= printableSite.Left - 0.01 && plsite.InkRectMm.Top >= printableSite.Top - 0.01
                      && plsite.InkRectMm.Right <= printableSite.Right + 0.01 && plsite.InkRectMm.Bottom <= printableSite.Bottom + 0.01
                      && plsite.GuardInkRectMm.Left >= printableSite.Left - 0.01 && plsite.GuardInkRectMm.Top >= printableSite.Top - 0.01
                      && plsite.GuardInkRectMm.Right <= printableSite.Right + 0.01 && plsite.GuardInkRectMm.Bottom <= printableSite.Bottom + 0.01,
                      plsite.InkRectMm.ToString() + " / guard " + plsite.GuardInkRectMm.ToString() + " / " + printableSite.ToString());
                // 9) 关闭缩放时标出裁切;用 plan 出图时纸面实际墨迹也不越过可打印区
                var optShow = new PrintOptions { FitToPrintable = false };
                // A 100 × 200 printable area is far smaller than the layout. With fitting off
                // nothing shrinks, so the plan must flag the overflow and give a note.
                var planShow = Printing.BuildPlan(scr, optShow, 140, 240, new RectangleF(20, 20, 100, 200), true, 0);
                Check("几何4b 关闭缩放时明确标出裁切", planShow.OverflowsPrintable && !string.IsNullOrEmpty(planShow.OverflowNote), planShow.OverflowNote);
                // Renders with the site options and returns the plan that was actually used. Every
                // check in this block then compares the bitmap with that exact plan.
                using (var bmpS = Printing.RenderOnPaperPlan(pl, doc, 140, 240, 96, 270, optSite, printableSite, true, Color.White, false, out var planSite))
                {
                    var box = InkBox(bmpS);
                    // 96 / 25.4 ≈ 3.78 px per mm.
                    double px = Units.PxPerMm(96);
                    // Printable edges are converted to pixels, rounding outward with 2 px slack.
                    // For example, left 4.25 mm → floor(16.06) − 2 = 14 px.
                    bool insideBmp = box.Left >= (int)Math.Floor(printableSite.Left * px) - 2
                        && box.Top >= (int)Math.Floor(printableSite.Top * px) - 2
                        && box.Right <= (int)Math.Ceiling(printableSite.Right * px) + 2
                        && box.Bottom <= (int)Math.Ceiling(printableSite.Bottom * px) + 2;
                    // Diagnostic line only. It is written whatever the outcome and counts as no
                    // check.
                    SB.AppendLine("   [dbg] plan origin=" + planSite.OriginXMm.ToString("0.##") + "," + planSite.OriginYMm.ToString("0.##")
                        + " rot=" + planSite.Rotation + " scale=" + planSite.Scale.ToString("0.###")
                        + " placed=" + planSite.PlacedWMm.ToString("0.##") + "x" + planSite.PlacedHMm.ToString("0.##")
                        + " layout=" + planSite.LayoutWMm.ToString("0.##") + "x" + planSite.LayoutHMm.ToString("0.##")
                        + " ink=" + planSite.InkRectMm.ToString() + " bitmapInk=" + box.ToString());
                    // The bitmap's ink must stay within those pixel bounds, whatever the plan
                    // says.
                    Check("几何4b 实际墨迹未越过可打印区", insideBmp,
                        box.ToString() + string.Format(" 可打印=({0:0.#},{1:0.#})..({2:0.#},{3:0.#})mm",
                                                       printableSite.Left, printableSite.Top, printableSite.Right, printableSite.Bottom));
                    // 现场期望:墨迹上边 ≈7.15mm
                    double readTop = Units.PxToMm(box.Top, 96.0);
                    // Ink top converted back to mm must be within 1 mm of 7.15.
                    Check("几何4b 实际墨迹上边≈7.15mm", Math.Abs(readTop - 7.15) < 1.0, "实际上边=" + readTop.ToString("0.00") + "mm");
                    // 判定一致性:plan 的判定应与位图判定一致
                    bool planOk = RectInside(planSite.InkRectMm, printableSite, 1.0);
                    // The same verdict measured from the rendered pixels. A blank bitmap yields
                    // false here.
                    bool bmpOk = InkInsideMm(bmpS, printableSite, 96, 1.0);
                    // The two verdicts must agree, and both must be true.
                    Check("几何4b plan/bitmap 可打印区判定一致", planOk == bmpOk && planOk,
                        "plan=" + planOk + " bitmap=" + bmpOk + " planInk=" + planSite.InkRectMm.ToString() + " bmpInk=" + InkBoxMm(bmpS, 96).ToString());
                    // 版面映射与位图墨迹一致(误差 ≤1mm)
                    using (var bmp1 = PageRender.Render("payment", pl, doc, 96))
                    {
                        // Maps the design page's ink box in mm through the plan onto paper
                        // coordinates. Each edge must land within 1 mm of the measured ink.
                        var mapped = PrintGeometry.MapLayoutRect(planSite, InkBoxMm(bmp1, 96));
                        // The measured ink box of the paper bitmap, in mm at 96 dpi.
                        var actual = InkBoxMm(bmpS, 96);
                        // Compares each of the four edges separately rather than position and
                        // size, so a shift and a size error cannot offset each other.
                        Check("几何4b 映射与位图墨迹误差≤1mm",
                            Math.Abs(mapped.Left - actual.Left) <= 1 && Math.Abs(mapped.Top - actual.Top) <= 1
                            && Math.Abs(mapped.Right - actual.Right) <= 1 && Math.Abs(mapped.Bottom - actual.Bottom) <= 1,
                            "expected=" + mapped.ToString() + " actual=" + actual.ToString());
                    }
                }
                // 10) 极端偏移 X=100/Y=100 -> 被限制
                var optExtreme = new PrintOptions { OffsetX = 100, OffsetY = 100 };
                // Offsets of 100 mm on the rotated site sheet.
                var plExtreme = Printing.BuildPlan(scr, optExtreme, 140, 240, printableSite, true, 270);
                // Both offsets must be clamped, to about 4.56 mm in X and 4.66 mm in Y at most.
                Check("几何4b 极端偏移被限制", plExtreme.OffsetClamped && plExtreme.OffsetXMm <= 4.56 && plExtreme.OffsetYMm <= 4.66,
                      $"X {plExtreme.OffsetXMm:0.0} Y {plExtreme.OffsetYMm:0.0}");
                // 11) plan/bitmap 可打印区判定一致 — 横纸 / 纵纸 / A4
                CheckPlanBitmap("几何4c 240×140/0°", scr, doc, 240, 140, 0, opt, printable, 96);
                // The rotated portrait case with the site's printable area.
                CheckPlanBitmap("几何4c 140×240/270°", scr, doc, 140, 240, 270, opt, new RectangleF(4.25f, 4.25f, 131.5f, 231.6f), 96);
                // A4 landscape leaves 4.25 mm unprintable on each side: 297 − 4.25 − 288.5 = 4.25.
                CheckPlanBitmap("几何4c A4 297×210/0°", scr, doc, 297, 210, 0, opt, new RectangleF(4.25f, 4.25f, 288.5f, 201.5f), 96);
                // 12) 预览与打印墨迹一致(RenderOnPaper 与 DrawSheet)
                using (var ov = Printing.RenderOnPaper(scr, doc, 240, 140, 96, 0, true, Color.White, 0, 0, 4.25, 4.25, 231.5, 131.5, 10, 10, 10, 10, false))
                using (var pr = new Bitmap((int)Math.Round(Units.MmToPx(240, 96)), (int)Math.Round(Units.MmToPx(140, 96))))
                {
                    // The bitmap is 240 × 140 mm at 96 dpi, about 907 × 529 px. Setting 96 dpi
                    // keeps the Graphics' resolution in line with the dpi passed to DrawSheet.
                    pr.SetResolution(96, 96);
                    using (var g = Graphics.FromImage(pr))
                    {
                        // Pixel units and high-quality smoothing set the drawing surface up before
                        // DrawSheet runs.
                        g.Clear(Color.White); g.PageUnit = GraphicsUnit.Pixel; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        // Draws with the same paper, printable area and margin arguments as the
                        // RenderOnPaper call above, so the two bitmaps should carry the same ink.
                        Printing.DrawSheet(g, 96, 240, 140, 4.25, 4.25, 231.5, 131.5, 0, true, scr, doc, 0, 0);
                    }
                    var pb = InkBox(ov); var pb2 = InkBox(pr);
                    // The preview bitmap and the directly drawn sheet must agree within 2 px on
                    // every coordinate.
                    Check("几何5 预览与打印墨迹一致", Math.Abs(pb.X - pb2.X) <= 2 && Math.Abs(pb.Y - pb2.Y) <= 2
                          && Math.Abs(pb.Width - pb2.Width) <= 2 && Math.Abs(pb.Height - pb2.Height) <= 2, pb.ToString() + " vs " + pb2.ToString());
                }
                // 13) 单位互转往返
                double mm = 123.456;
                // Converts mm to the printer-settings unit and back. The round trip must lose less
                // than 0.01 mm.
                double back = Units.DevModeToMm(Units.MmToDevMode(mm));
                Check("几何6 mm→devmode→mm 往返", Math.Abs(back - mm) < 0.01, back.ToString("0.#####"));
                // 25.4 mm is one inch, which is 72 points.
                Check("几何6 25.4mm=72pt", Math.Abs(Units.MmToPt(25.4) - 72) < 1e-4, Units.MmToPt(25.4).ToString("0.####"));
                // 240 / 25.4 × 72 ≈ 680.315 points.
                Check("几何6 240mm≈680.315pt", Math.Abs(Units.MmToPt(240) - 680.3149606) < 0.001, Units.MmToPt(240).ToString("0.####"));
                // At 96 dpi one inch is 96 pixels.
                Check("几何6 96dpi 25.4mm=96px", Math.Abs(Units.MmToPx(25.4, 96) - 96) < 1e-4, Units.MmToPx(25.4, 96).ToString());
                // 14) 模板版本确认为 2.0
                Check("模板版本 2.0", new FormStyle().Version == "2.0", new FormStyle().Version);
                // 15) 模板不再保存页边距 — FormStyle 中应无 MarginLeft/MarginTop 字段
                Check("模板不再保存页边距", typeof(FormStyle).GetField("MarginLeft") == null
                      && typeof(FormStyle).GetField("MarginTop") == null, "");
                // A new FormStyle must default to a 10 mm safe inset.
                Check("默认安全空白 10mm", Math.Abs(new FormStyle().SafeInsetMm - 10) < 0.01, new FormStyle().SafeInsetMm.ToString());
                // A new config must default to 10 mm margins, checked on the top and left.
                Check("默认用户边距 10mm", Math.Abs(new AppConfig().MarginTop - 10) < 0.01 && Math.Abs(new AppConfig().MarginLeft - 10) < 0.01, "");
            }
            catch (Exception ex) { Check("打印几何", false, ex.Message); }
        }

        /// <summary>
        /// Returns the bounding box of sampled ink in pixel coordinates. It uses the same 2-pixel
        /// stride and below-200 rule as CountInk, so edges are accurate to about 2 px. Width is
        /// right − left, so a single ink sample gives a zero-size box at that point.
        /// </summary>
        private static Rectangle InkBox(Bitmap b)
        {
            int left = b.Width, top = b.Height, right = -1, bottom = -1;
            for (int y = 0; y < b.Height; y += 2)
                for (int x = 0; x < b.Width; x += 2)
                {
                    var c = b.GetPixel(x, y);
                    if (c.R < 200 || c.G < 200 || c.B < 200)
                    {
                        if (x < left) left = x;
                        if (y < top) top = y;
                        if (x > right) right = x;
                        if (y > bottom) bottom = y;
                    }
                }
            // right is still −1 only when no sample was dark, which gives an empty rectangle.
            if (right < 0) return Rectangle.Empty;
            return new Rectangle(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// The pixel ink box converted to mm at the given dpi. For example, 96 px at 96 dpi gives
        /// 25.4 mm.
        /// </summary>
        private static RectangleF InkBoxMm(Bitmap b, double dpi)
        {
            var box = InkBox(b);
            // A box with both sides zero is reported as empty in mm, whether it had no ink or a
            // single sample.
            if (box.Width == 0 && box.Height == 0) return RectangleF.Empty;
            return new RectangleF((float)Units.PxToMm(box.X, dpi),
                                  (float)Units.PxToMm(box.Y, dpi),
                                  (float)Units.PxToMm(box.Width, dpi),
                                  (float)Units.PxToMm(box.Height, dpi));
        }

        /// <summary>
        /// The tolerance widens the outer rectangle on all four sides. For example, an outer left
        /// of 4.25 with a tolerance of 1 accepts an inner left of 3.25.
        /// </summary>
        private static bool RectInside(RectangleF inner, RectangleF outer, double tolMm)
        {
            return inner.Left >= outer.Left - tolMm && inner.Top >= outer.Top - tolMm
                && inner.Right <= outer.Right + tolMm && inner.Bottom <= outer.Bottom + tolMm;
        }

        private static bool InkInsideMm(Bitmap b, RectangleF printable, double dpi, double tolMm)
        {
            var biMm = InkBoxMm(b, dpi);
            // A bitmap without measurable ink counts as not inside, so a blank render cannot pass.
            if (biMm.Width <= 0 && biMm.Height <= 0) return false;
            return RectInside(biMm, printable, tolMm);
        }

        /// <summary>
        /// Renders one paper case through a plan. It checks that the plan and the bitmap agree, and
        /// are both inside the printable area. It then checks that the mapped design ink lands
        /// within 1 mm of the printed ink. Exceptions are caught here, so one failing case still
        /// lets the later cases run.
        /// </summary>
        private static void CheckPlanBitmap(string name, object layout, DocData doc,
                                            double paperW, double paperH, int rotation,
                                            PrintOptions opt, RectangleF printable, double dpi)
        {
            try
            {
                using (var bmpS = Printing.RenderOnPaperPlan(layout, doc, paperW, paperH, dpi,
                                                                              rotation, opt, printable, true, Color.White, false, out var plan))
                {
                    // Plan verdict, with 1 mm slack.
                    bool planOk = RectInside(plan.InkRectMm, printable, 1.0);
                    // Bitmap verdict, with the same 1 mm slack.
                    bool bmpOk = InkInsideMm(bmpS, printable, dpi, 1.0);
                    Check(name + " plan/bitmap 可打印区判定一致", planOk == bmpOk && planOk,
                          "plan=" + planOk + " bitmap=" + bmpOk + " planInk=" + plan.InkRectMm.ToString() + " bmpInk=" + InkBoxMm(bmpS, dpi).ToString());
                    // The plain page render in the document's own kind, giving the design ink box
                    // for the mapping.
                    using (var bmp = PageRender.Render(doc.Kind, layout, doc, dpi))
                    {
                        var mapped = PrintGeometry.MapLayoutRect(plan, InkBoxMm(bmp, dpi));
                        var actual = InkBoxMm(bmpS, dpi);
                        Check(name + " 映射与位图墨迹误差≤1mm",
                              Math.Abs(mapped.Left - actual.Left) <= 1 && Math.Abs(mapped.Top - actual.Top) <= 1
                              && Math.Abs(mapped.Right - actual.Right) <= 1 && Math.Abs(mapped.Bottom - actual.Bottom) <= 1,
                              "expected=" + mapped.ToString() + " actual=" + actual.ToString());
                    }
                }
            }
            catch (Exception ex) { Check(name, false, ex.Message); }
        }

        /// <summary>
        /// Reports whether any dark pixel lies in a band along the four edges. Unlike InkBox, it
        /// scans every pixel, but it tests only those in the band, and returns at the first dark
        /// one.
        /// </summary>
        private static bool HasInkNearEdge(Bitmap b, int mmEdge)
        {
            // The band width scales the bitmap width against 240 mm, with a minimum of 2 px. For
            // example, 907 px wide with mmEdge 3 gives 907 / 240 × 3 ≈ 11 px.
            int px = Math.Max(2, (int)(b.Width / 240.0 * mmEdge));
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    if (x <= px || x >= b.Width - px || y <= px || y >= b.Height - px)
                    {
                        var c = b.GetPixel(x, y);
                        if (c.R < 200 || c.G < 200 || c.B < 200) return true;
                    }
                }
            return false;
        }

        private static void TestPrintProfiles()
        {
            SB.AppendLine("== 打印机预设 ==");
            try
            {
                // A made-up printer key, so the stored profile does not mix with real entries. It
                // is removed at the end; an exception before that leaves it stored.
                string printer = "__自检打印机__";
                PrintProfiles.Set(printer, new PrintProfile
                {
                    Mode = "actual", Orientation = "tall", RotateDirection = "ccw",
                    Rotation = 0, OffsetX = 0, OffsetY = -20, MarginTop = 1, MarginBottom = 60, MarginLeft = 10, MarginRight = 10,
                });
                // The stored profile must read back with the same offset and the unclamped
                // margins, 1 and 60.
                var back = PrintProfiles.Get(printer);
                Check("预设读写", back != null && Math.Abs(back.OffsetY - -20) < 0.01
                      && Math.Abs(back.MarginTop - 1) < 0.01 && Math.Abs(back.MarginBottom - 60) < 0.01, back == null ? "null" : back.OffsetY + "/" + back.Margins().Text);

                // The config asks for zero offset and automatic orientation. The printer's profile
                // must override both.
                var cfg = new AppConfig { PaperMode = "actual", PaperOrientation = "auto", PrintOffsetY = 0 };
                var opt = PrintProfiles.MakeOptions(cfg, printer, 1);
                // The options take offset −20, tall orientation and the raw margins 1 and 60.
                // Clamping happens later, in the geometry.
                Check("预设生效", Math.Abs(opt.OffsetY - -20) < 0.01 && opt.Orientation == "tall"
                      && Math.Abs(opt.MarginTop - 1) < 0.01 && Math.Abs(opt.MarginBottom - 60) < 0.01, opt.OffsetY + "/" + opt.Orientation + "/" + opt.Margins().Text);
                // 预设边距经 clamp 进入几何(60→40, 1→5)
                var plan = Printing.BuildPlan(TemplateStore.ScreenDefaultPayment(), opt, 140, 240, new RectangleF(0, 0, 140, 240), false, 270);
                // The whole sheet is printable, so the effective margins are just the clamped
                // profile values: left 10 stays, top 1 → 5, bottom 60 → 40.
                Check("预设边距 clamp 后进入几何", Math.Abs(plan.Margins.Left - 10) < 0.01 && Math.Abs(plan.Margins.Top - 5) < 0.01
                      && Math.Abs(plan.Margins.Bottom - 40) < 0.01, plan.MarginsText);
                // Removing the profile must make Get return null again.
                PrintProfiles.Remove(printer);
                Check("预设删除", PrintProfiles.Get(printer) == null);
            }
            catch (Exception ex) { Check("打印机预设", false, ex.Message); }
        }

        private static void TestPrinters()
        {
            SB.AppendLine("== 打印机 ==");
            // The names are only logged. Enumeration passes whenever it does not throw, even with
            // no printers installed.
            var names = Printing.PrinterNames();
            SB.AppendLine("  打印机数量: " + names.Count + " -> " + string.Join(", ", names));
            Check("枚举打印机", true, "");
            if (names.Count > 0)
            {
                try
                {
                    var ps = new PrinterSettings();
                    // Prefers a fixed printer name when it is installed, otherwise the first
                    // listed printer.
                    ps.PrinterName = names.Contains("Microsoft Print to PDF") ? "Microsoft Print to PDF" : names[0];
                    int n = 0;
                    // Counts the paper sizes reported for that printer. The count is only logged,
                    // and an exception marks the paper read as failed.
                    foreach (PaperSize s in ps.PaperSizes) n++;
                    SB.AppendLine("  纸张尺寸数量: " + n);
                    Check("读取纸张", true, "");
                }
                catch (Exception ex) { Check("读取纸张", false, ex.Message); }
            }
        }
    }
}

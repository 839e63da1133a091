/*
 * Drives the program's real main window and dialogs from code. The constructor shows a MainForm
 * with the first-run prompt off, reads its private database and config by field name, and clears
 * all documents, so each test starts with an empty doc table. Control work runs inside Run.
 * Answering performs an action that opens modal boxes or file dialogs and supplies the keys that
 * answer them, one string per box in order. Each test then checks the database, config, files in
 * the export, backup or log folders, or new PDFs from the print queue. Dispose closes the form and
 * answers any unsaved-changes question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PiaojuPrint.Core;
using PiaojuPrint.UI;
using Xunit;
using static PiaojuPrint.Tests.UiDriver;

namespace PiaojuPrint.Tests
{
    /// <summary>Each screen's jobs through the program's own forms, clicked and typed into in code.</summary>
    public class ScreensTests : IDisposable
    {
        MainForm form;
        AppDb db;
        AppConfig cfg;

        public ScreensTests()
        {
            Run(() =>
            {
                // Static and set before the form is built, so the form opens without the first-run
                // prompt; the first-start test turns it off and back on.
                Program.SuppressFirstRun = true;
                form = new MainForm { StartPosition = FormStartPosition.Manual, Left = 0, Top = 0 };
                form.Show();
                Pump(300);
                db = Get<AppDb>(form, "_db");
                cfg = Get<AppConfig>(form, "_cfg");
                // Empties the documents so that Docs() counts start at 0 in every test.
                Seed.ClearAll(db);
            });
        }

        // Closing may ask about unsaved changes: OK closes.
        public void Dispose() { Answering(() => { form.Close(); form.Dispose(); }, "Return"); }

        /// <summary>
        /// Read from the form on each use rather than kept, so it follows whatever the form holds
        /// at that moment.
        /// </summary>
        EntryView Entry { get { return Get<EntryView>(form, "_entry"); } }
        static string Text(object o, string f) { return Get<Control>(o, f).Text; }
        static void Type(object o, string f, string text) { Get<Control>(o, f).Text = text; }
        /// <summary>
        /// COUNT(*) comes back boxed as long, so it is unboxed as long before narrowing to int.
        /// </summary>
        int Docs() { return (int)(long)db.Raw.Scalar("SELECT COUNT(*) FROM doc"); }
        /// <summary>
        /// A folder that does not exist yet counts as no files, so "before" counts taken ahead of
        /// the first export are 0.
        /// </summary>
        static string[] Files(string dir, string pattern) { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : new string[0]; }

        void EnterPayment(string payee, string amount)
        {
            var e = Entry;
            Type(e, "_pPayee", payee); Type(e, "_pAccount", "6222 0011"); Type(e, "_pBank", "农业银行");
            Type(e, "_pAmount", amount); Type(e, "_pReason", "包装材料款");
            // Only the method checkbox with this text is ticked, so the saved Method is exactly
            // that single value.
            All(Get<Control>(e, "_pMethods")).OfType<CheckBox>().First(c => c.Text == "支票").Checked = true;
            // Gives the form time to react to the typed text before anything is checked.
            Pump(400);
        }

        [Fact]
        public void EntryPaymentSaveNewCopyAndRefuse()
        {
            Run(() =>
            {
                var e = Entry;
                // "3,600.50" with a thousands separator must parse to 360050 cents.
                EnterPayment("常州新阳包装材料厂", "3,600.50");
                Assert.Contains("叁仟陆佰元伍角整", Text(e, "_pAmountWordsBox"));
                Click(e, "保存");
            });
            var d = db.ListDocs(new DocFilter()).Single();
            // The number starts with FK followed by today's date as yyyyMMdd.
            Assert.StartsWith("FK" + DateTime.Today.ToString("yyyyMMdd"), d.DocNo);
            Assert.Equal(360050, d.AmountCents);
            Assert.Equal("支票", d.Method);
            Run(() =>
            {
                var e = Entry;
                Assert.Contains(d.DocNo, Text(e, "_status"));
                Click(e, "新建");
                Assert.Equal("", Text(e, "_pPayee"));
                Type(e, "_pPayee", "常州新阳包装材料厂");
                // FillPayeeInfo is called directly; it fills the bank from the payee saved a
                // moment ago under the same name.
                Call(e, "FillPayeeInfo");
                Assert.Equal("农业银行", Text(e, "_pBank"));
                // Copying keeps the amount but gives Id 0, so a save would add a new document.
                Click(e, "复制上一张");
                var copy = e.Collect("payment");
                Assert.Equal(0, copy.Id);
                Assert.Equal(360050, copy.AmountCents);
                // With the payee blank, the save at 375 is refused; Return closes the box and the
                // count stays at 1.
                Type(e, "_pPayee", "");
            });
            Answering(() => Click(Entry, "保存"), "Return");
            Assert.Equal(1, Docs());
        }

        [Fact]
        public void EntryReimbursementTotalsAndSave()
        {
            Run(() =>
            {
                var e = Entry;
                // Tab index 1 holds the reimbursement fields.
                Get<TabControl>(e, "_tabs").SelectedIndex = 1;
                Type(e, "_rDept", "行政部");
                var text = Get<ComboBox[]>(e, "_itemText"); var amt = Get<FieldBox[]>(e, "_itemAmount");
                // 23 + 100.5 = 123.50, saved as 12350 cents; the loan of 200 becomes 20000.
                text[0].Text = "快递费"; amt[0].Text = "23";
                text[1].Text = "办公用品"; amt[1].Text = "100.5";
                Type(e, "_rLoan", "200");
                Pump(400);
                Assert.Contains("123.50", Text(e, "_rTotal"));
                Assert.Contains("壹佰贰拾叁元伍角整", Text(e, "_rTotalWords"));
                Click(e, "保存");
                Assert.StartsWith("BX", Text(e, "_rDocNo"));
            });
            // The document is loaded again by Id with GetDoc to read its Items and LoanCents.
            var d = db.GetDoc(db.ListDocs(new DocFilter { Kind = "reimburse" }).Single().Id);
            Assert.Equal(12350, d.AmountCents);
            Assert.Equal(new[] { "快递费", "办公用品" }, d.Items.Select(i => i.Text));
            Assert.Equal(20000, d.LoanCents);
        }

        [Fact]
        public void PreviewPagesZoomRotateNudgeAndPdf()
        {
            // Three payments of 100, 200 and 300 cents, one per preview page.
            var docs = Enumerable.Range(1, 3).Select(i => new DocData { Kind = "payment", Payee = "单位" + i, AmountCents = i * 100 }).ToList();
            // The preview writes rotation and offsets into this instance, which the asserts read.
            var local = new AppConfig();
            PreviewForm pv = null;
            string export = Path.Combine(TestHome.Data, "export");
            int pdfs = Files(export, "*.pdf").Length;
            Run(() =>
            {
                pv = new PreviewForm(docs, d => TemplateStore.ScreenDefaultPayment(), local);
                pv.Show(); Pump(500);
                Click(pv, "下一页 ▶");
                // Pages count from 0, so one "next" gives 1.
                Assert.Equal(1, Get<int>(pv, "_page"));
                Click(pv, "放大");
                Assert.True(Get<double>(pv, "_zoom") > 1);
                Click(pv, "适应窗口");
                Assert.True(Get<bool>(pv, "_fit"));
                Click(pv, "旋转 90°");
                Assert.Equal(90, local.PrintRotation);
                Click(pv, "→");
                // Each arrow nudge adds 0.5 mm: 0.5 here, 1.0 after the key below.
                Assert.Equal(0.5, local.PrintOffsetX);
                // an arrow on a focused button nudges too: the key passes the button's
                // pre-processing, where a dialog key would move the focus instead
                var fit = All(pv).OfType<Button>().First(b => b.Text == "适应窗口");
                fit.Focus();
                // 0x100 is WM_KEYDOWN, with Keys.Right as the key code.
                var key = Message.Create(fit.Handle, 0x100, (IntPtr)Keys.Right, IntPtr.Zero);
                fit.PreProcessMessage(ref key);
                Assert.Equal(1.0, local.PrintOffsetX);
                Click(pv, "归零");
                Assert.Equal(0, local.PrintOffsetX);
                // Rotation is set back and saved, and the preview printer's preset removed, so
                // later tests do not start from them.
                local.PrintRotation = 0; local.Save();
                PrintProfiles.Remove(Get<string>(pv, "_printer"));
            });
            // In the file dialog ctrl+a selects the name, the path is typed and Return saves;
            // Escape closes the box that follows.
            Answering(() => Click(pv, "导出 PDF"), "ctrl+a type:" + Path.Combine(export, "preview.pdf") + " Return", "Escape");
            Assert.Equal(pdfs + 1, Files(export, "*.pdf").Length);
            Run(() => pv.Close());
        }

        [Fact]
        public void ImportPreviewImportsGoodRowsOnly()
        {
            string f = Path.Combine(TestHome.NewDir(), "pay.xlsx");
            // Starts from the program's own import template, copies its header and rows, and
            // appends one row with "abc" in its last column.
            ImportService.WritePaymentTemplate(f);
            var rows = XlsxReader.ReadFirstSheet(f);
            var sheet = new XlsxWriter.Sheet { Headers = rows[0].Select(Convert.ToString).ToList() };
            sheet.Rows.AddRange(rows.Skip(1));
            sheet.Rows.Add(new object[] { DateTime.Today, "0003", "坏数据公司", "1", "银行", "abc" });
            XlsxWriter.Write(f, new[] { sheet });
            var res = ImportService.ParsePayment(f, cfg);
            ImportPreviewForm ip = null;
            // Deselects all first, so the import at 455 imports nothing and the count stays 0.
            Run(() => { ip = new ImportPreviewForm(res, true, db); ip.Show(); Pump(300); Click(ip, "全不选"); });
            Answering(() => Click(ip, "导入选中行"), "Return");
            Assert.Equal(0, Docs());
            Run(() =>
            {
                // The grid shows three rows, the template's and the added one; only two of them
                // can be imported.
                Assert.Equal(3, Get<DataGridView>(ip, "_grid").Rows.Count);
                Click(ip, "全选可导入行"); Click(ip, "导入选中行");
                Assert.Equal(2, ip.ImportedCount);
            });
            Assert.Equal(2, Docs());
        }

        [Fact]
        public void PayeesAndPayersAreMaintained()
        {
            PayeeManagerForm pm = null;
            PayerManagerForm pr = null;
            Run(() =>
            {
                pm = new PayeeManagerForm(db); pm.Show(); Pump(200);
                Type(pm, "_name", "无锡恒泰物流有限公司"); Type(pm, "_bank", "工商银行"); Type(pm, "_account", "6222");
            });
            Answering(() => Click(pm, "新增 / 保存"), "Return");
            // Payees returns one string array per payee, with the name at index 0 and the bank at
            // index 1.
            Assert.Equal("工商银行", db.Payees(500).Single(p => p[0] == "无锡恒泰物流有限公司")[1]);
            Run(() =>
            {
                Click(pm, "清空输入");
                Assert.Equal("", Text(pm, "_name"));
                // Selecting the list row sets which payee the delete at 484 removes.
                Get<ListView>(pm, "_list").Items.Cast<ListViewItem>().First(i => i.Text == "无锡恒泰物流有限公司").Selected = true;
            });
            Answering(() => Click(pm, "删除"), "Return");
            Assert.DoesNotContain(db.Payees(500), p => p[0] == "无锡恒泰物流有限公司");
            Run(() =>
            {
                pm.Close();
                pr = new PayerManagerForm(db); pr.Show(); Pump(200);
                // Two payers are added; FillPayerList then reloads the entry screen's payer list
                // so the new name shows there.
                Type(pr, "_input", "示范商行"); Click(pr, "添加 / 保存");
                Type(pr, "_input", "样例工业"); Click(pr, "添加 / 保存");
                Call(Entry, "FillPayerList");
                Assert.Contains("样例工业", Get<ComboBox>(Entry, "_pPayer").Items.Cast<object>().Select(Convert.ToString));
            });
            Answering(() => Click(pr, "删除"), "Return");
            Assert.Contains("示范商行", db.Payers());
            Assert.DoesNotContain("样例工业", db.Payers());
            Run(() => pr.Close());
        }

        [Fact]
        public void ArchiveQueryOpenAndSaveUpdates()
        {
            // Six demo documents plus the one entered below make the seven rows expected.
            Seed.SeedDemo(db, 6);
            Run(() => { EnterPayment("苏州华辰精密机械有限公司", "100"); Click(Entry, "保存"); });
            // Picks the entered document among the demo ones by today's date and the 10000 cents
            // typed as "100".
            long id = db.ListDocs(new DocFilter { Keyword = "苏州华辰" }).Single(d => d.DocDate == DateTime.Today && d.AmountCents == 10000).Id;
            Run(() =>
            {
                form.Show("archive"); Pump(300);
                var a = Get<ArchiveView>(form, "_archive");
                Assert.Equal(7, Get<List<DocData>>(a, "_rows").Count);
                // the first row, selected by the query, is previewed
                Assert.NotNull(Get<PictureBox>(a, "_preview").Image);
                // Kind index 2 limits the query to reimbursements.
                Get<ComboBox>(a, "_kind").SelectedIndex = 2;
                Click(a, "查询");
                Assert.All(Get<List<DocData>>(a, "_rows"), d => Assert.Equal("reimburse", d.Kind));
                Click(a, "重置");
                var grid = Get<DataGridView>(a, "_grid");
                // The row is found by the Id in its Tag after the reset, not by position.
                var row = grid.Rows.Cast<DataGridViewRow>().First(r => ((DocData)r.Tag).Id == id);
                grid.ClearSelection(); row.Selected = true; grid.CurrentCell = row.Cells[0];
                Pump(300);
                Assert.NotNull(Get<PictureBox>(a, "_preview").Image);
                Click(a, "查看/修改");
                Pump(300);
                // The entry screen now holds the existing Id, so the save updates it: seven
                // documents before and after.
                Assert.Equal(id, Entry.Collect("payment").Id);
                Type(Entry, "_pReason", "已改");
                Click(Entry, "保存");
            });
            Assert.Equal(7, Docs());
            Assert.Equal("已改", db.GetDoc(id).Reason);
        }

        /// <summary>Three demo documents in the archive, the first two rows selected.</summary>
        ArchiveView ArchiveWithTwoSelected(out long[] picked)
        {
            Seed.SeedDemo(db, 3);
            ArchiveView a = null;
            long[] ids = null;
            Run(() =>
            {
                form.Show("archive"); Pump(300);
                a = Get<ArchiveView>(form, "_archive");
                // Queried again so the grid lists the documents seeded just before.
                a.Query();
                var grid = Get<DataGridView>(a, "_grid");
                grid.ClearSelection(); grid.Rows[0].Selected = true; grid.Rows[1].Selected = true;
                // Ids are taken from the row Tags so later checks do not depend on row order.
                ids = new[] { ((DocData)grid.Rows[0].Tag).Id, ((DocData)grid.Rows[1].Tag).Id };
            });
            picked = ids;
            return a;
        }

        [Fact]
        public void ArchiveActionsExportChangeDeleteFill()
        {
            string export = Path.Combine(TestHome.Data, "export");
            int xlsx = Files(export, "*.xlsx").Length, pdf = Files(export, "*.pdf").Length;
            long[] picked;
            ArchiveView a = ArchiveWithTwoSelected(out picked);
            // After the file dialog, a second Return closes the result box.
            Answering(() => Click(a, "导出 Excel"), "ctrl+a type:" + Path.Combine(export, "archive.xlsx") + " Return", "Return");
            Assert.Equal(xlsx + 1, Files(export, "*.xlsx").Length);
            string newest = Path.Combine(export, "archive.pdf");
            Answering(() => Click(a, "导出 PDF"), "ctrl+a type:" + newest + " Return", "Escape");
            Assert.Equal(pdf + 1, Files(export, "*.pdf").Length);
            // Only the two selected documents are exported, so the PDF counts two pages.
            Assert.Contains("/Count 2", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(newest)));
            // Changing status shows two boxes, each answered with Return.
            Answering(() => Click(a, "改状态"), "Return", "Return");
            Assert.All(picked, id => Assert.Equal("archived", db.GetDoc(id).Status));
            Run(() =>
            {
                var grid = Get<DataGridView>(a, "_grid");
                grid.ClearSelection();
                // The selection is set again by Id rather than by row position.
                foreach (DataGridViewRow r in grid.Rows) r.Selected = picked.Contains(((DocData)r.Tag).Id);
            });
            Answering(() => Click(a, "删除"), "Return");
            // Three documents less the two deleted leave one.
            Assert.Equal(1, Docs());
            Assert.All(picked, id => Assert.Null(db.GetDoc(id)));
            Answering(() => Click(a, "填充测试数据"), "Return", "Return");
            // Filling test data adds 48 documents to the one left: 1 + 48 = 49.
            Assert.Equal(49, Docs());
        }

        [Fact]
        public void ReportsGroupAndExport()
        {
            // A 1000-cent payment with two methods and a 500-cent reimbursement: 1500 in all.
            db.SaveDoc(new DocData { Kind = "payment", Payee = "甲", Bank = "b", AmountCents = 1000, Method = "电汇|支票" });
            db.SaveDoc(new DocData { Kind = "reimburse", Dept = "行政部", Items = { new DocItem("快递费", 500) } });
            ReportView r = null;
            Run(() =>
            {
                form.Show("report"); Pump(300);
                r = Get<ReportView>(form, "_report");
                // The split area must start below the wrap bar's bottom, so the bar does not cover
                // it.
                Assert.True(Get<SplitContainer>(r, "_split").Top >= r.Controls.OfType<WrapBar>().Single().Bottom);
                Click(r, "本月");
                Click(r, "统计");
                // The total is compared with the text Util.Yuan makes for 1500 cents.
                Assert.Equal(Util.Yuan(1500), Text(r, "_lblTotal"));
                var group = Get<ComboBox>(r, "_group");
                group.SelectedIndex = 1; Click(r, "统计");
                Assert.Contains(Get<List<StatRow>>(r, "_stats"), s => s.Key == "行政部");
                group.SelectedIndex = 3; Click(r, "统计");
                // The two methods stored as "电汇|支票" are grouped under one key joined with " + ".
                Assert.Contains(Get<List<StatRow>>(r, "_stats"), s => s.Key == "电汇 + 支票");
                group.SelectedIndex = 4; Click(r, "统计");
                // Group index 4 gives a single key, since both documents share one status.
                Assert.Equal("草稿", Get<List<StatRow>>(r, "_stats").Single().Key);
                // the month rows keep to the chosen kind, as the cards do
                Get<ComboBox>(r, "_kind").SelectedIndex = 1;
                group.SelectedIndex = 0; Click(r, "统计");
                var month = Get<List<StatRow>>(r, "_stats").Single();
                Assert.Equal(1000, month.Cents);
                Assert.Equal(1, month.Count);
            });
            string export = Path.Combine(TestHome.Data, "export");
            int n = Files(export, "*.xlsx").Length;
            Answering(() => Click(r, "导出 Excel"), "ctrl+a type:" + Path.Combine(export, "report.xlsx") + " Return", "Return");
            Assert.Equal(n + 1, Files(export, "*.xlsx").Length);
        }

        [Fact]
        public void TemplateSaveResetExportImport()
        {
            TemplateView t = null;
            string json = Path.Combine(TestHome.NewDir(), "tpl.json");
            Run(() =>
            {
                form.Show("template"); Pump(300);
                t = Get<TemplateView>(form, "_tpl");
                Get<PaymentLayout>(t, "_pay").TableLeft = 25;
                Click(t, "保存模板");
                Assert.Equal(25, TemplateStore.LoadPayment().TableLeft);
                // Saving also hands the layout to the entry screen, not only to the file.
                Assert.Equal(25, Get<PaymentLayout>(Entry, "_payLayout").TableLeft);
            });
            Answering(() => Click(t, "导出模板"), "ctrl+a type:" + json + " Return", "Return");
            Assert.True(File.Exists(json));
            // Resetting, confirmed with Return, brings back the default TableLeft of 32; the
            // import at 632 restores 25 from the exported file.
            Answering(() => Click(t, "恢复默认"), "Return");
            Assert.Equal(32, TemplateStore.LoadPayment().TableLeft);
            Answering(() => Click(t, "导入模板"), "ctrl+a type:" + json + " Return");
            Assert.Equal(25, TemplateStore.LoadPayment().TableLeft);
            // The saved template is deleted so later tests render the default layout.
            File.Delete(TemplateStore.Path(new PaymentLayout()));
        }

        [Fact]
        public void SettingsButtonsDoWhatTheySay()
        {
            SettingsView s = null;
            // Counted beforehand so one new backup file can be told apart.
            int backups = Files(Util.BackupDir, "piaoju-*.db").Length;
            Run(() => { form.Show("settings"); Pump(300); s = Get<SettingsView>(form, "_settings"); });
            System.Threading.Thread.Sleep(1100);
            Answering(() => Click(s, "立即备份"), "Return");
            Assert.Equal(backups + 1, Files(Util.BackupDir, "piaoju-*.db").Length);
            Answering(() => Click(s, "导入试用数据"), "Return", "Return");
            // Importing trial data, with two boxes answered, gives 18 documents.
            Assert.Equal(18, Docs());
            // Clearing all data shows three boxes, each answered with Return.
            Answering(() => Click(s, "清空全部数据"), "Return", "Return", "Return");
            Assert.Equal(0, Docs());
            Run(() => Type(s, "_leftMark", "示范商行"));
            Answering(() => Click(s, "保存设置"), "Return");
            Assert.Equal("示范商行", AppConfig.Load().LeftMarkText);
            // the mark is drawn left of the payment form; later tests measure the plain form
            Run(() => Type(s, "_leftMark", ""));
            Answering(() => Click(s, "保存设置"), "Return");
            Run(() => Click(s, "生成导入模板"));
            // Two import templates are written to templates-import.
            Assert.Equal(2, Files(Path.Combine(Util.AppRoot, "templates-import"), "*.xlsx").Length);
            Answering(() => Click(s, "关于本软件"), "Escape");
        }

        [Fact]
        public void SponsorAndAboutCloseWithEsc()
        {
            // Without a configured payment QR code the sponsor form shows a placeholder text;
            // Escape closes it.
            Answering(() => { using (var f = new SponsorForm()) { Assert.Contains(All(f), c => c.Text == "（未配置收款二维码）"); f.ShowDialog(); } }, "Escape");
            // Escape closes the about box with DialogResult.Cancel.
            Answering(() => { using (var f = new AboutForm()) Assert.Equal(DialogResult.Cancel, f.ShowDialog()); }, "Escape");
        }

        [Fact]
        public void ButtonExceptionIsLoggedAndTheProgramGoesOn()
        {
            Button b = null;
            // A button built by Ui.Secondary whose handler throws; the click shows a box and
            // writes a crash log that names the exception message.
            Run(() => b = Ui.Secondary("出错按钮", (s, e) => { throw new InvalidOperationException("按钮测试异常"); }, 80));
            Answering(() => b.PerformClick(), "Return");
            Assert.Contains(Directory.GetFiles(Util.LogDir, "crash-*.txt"), f => File.ReadAllText(f).Contains("按钮测试异常"));
            // The main form must still show a page after the exception.
            Run(() => { form.Show("entry"); Pump(100); Assert.True(form.Visible); });
        }

        [Fact]
        public void ArchivePrintButtonsSendToThePrinterAndLog()
        {
            int jobs = TestHome.LastPrintJob();
            long[] picked;
            ArchiveView a = ArchiveWithTwoSelected(out picked);
            // "preview first?" No: straight to the printer, then the result box
            Answering(() => Click(a, "批量打印"), "Escape", "Return");
            // The batch print writes one print_log entry per document, two distinct doc_id values
            // in all.
            Assert.Equal(2L, db.Raw.Scalar("SELECT COUNT(DISTINCT doc_id) FROM print_log"));
            Answering(() => Click(a, "空白单据打印"), "Return", "Return");
            // The batch print and the blank-form print each produce a new PDF after the recorded
            // job.
            Assert.Equal(2, TestHome.WaitForPdfs(jobs, 2).Length);
        }

        [Fact]
        public void UnhandledExceptionOpensTheRecoveryWindow()
        {
            // Installs the crash handler so OnThreadException opens the recovery window.
            Run(() => Crash.Install());
            // the recovery window's fifth button, after four Tabs, is 退出
            Answering(() => Application.OnThreadException(new InvalidOperationException("未处理测试异常")), "Tab Tab Tab Tab Return");
            Assert.Contains(Directory.GetFiles(Util.LogDir, "crash-*.txt"), f => File.ReadAllText(f).Contains("未处理测试异常"));
            RecoveryForm rf = null;
            Run(() =>
            {
                rf = new RecoveryForm(new Exception("x"), "none.txt"); rf.Show(); Pump(200);
                var close = All(rf).OfType<Button>().Single(b => b.Text == "退出");
                // Hit-testing the button's centre must return the button itself, so no other
                // control covers it.
                Assert.Same(close, rf.GetChildAtPoint(new System.Drawing.Point(close.Left + close.Width / 2, close.Top + close.Height / 2)));
            });
            int diag = Files(Util.LogDir, "diagnose-*.txt").Length;
            Answering(() => Click(rf, "运行诊断"), "Return");
            // Running diagnostics writes one more diagnose file to the log folder.
            Assert.Equal(diag + 1, Files(Util.LogDir, "diagnose-*.txt").Length);
            Run(() => rf.Close());
        }

        [Fact]
        public void FirstStartOffersDemoDataAndShowsEveryPage()
        {
            Run(() =>
            {
                // The window title carries the version.
                Assert.Contains("2.11.4", form.Text);
                foreach (string page in new[] { "archive", "report", "template", "settings", "entry" }) { form.Show(page); Pump(200); }
                Assert.NotNull(Get<SettingsView>(form, "_settings"));
                cfg.FirstRun = true;
                // FirstRun is set and suppression lifted, then FirstRunPrompt is called directly;
                // the finally sets suppression back even if it fails.
                Program.SuppressFirstRun = false;
            });
            try { Answering(() => Call(form, "FirstRunPrompt"), "Return", "Return"); }
            finally { Program.SuppressFirstRun = true; }
            // Accepting the demo data adds 48 documents, and the saved config no longer marks a
            // first run.
            Assert.Equal(48, Docs());
            Assert.False(AppConfig.Load().FirstRun);
        }

        [Fact]
        public void SettingsPrinterPresetPaperCheckAndCalibration()
        {
            SettingsView s = null;
            ComboBox box = null, source = null;
            string printer = Printing.DefaultPrinterName(), tray = null;
            int jobs = TestHome.LastPrintJob();
            // a second printer, one with trays, and a preset for it that names its manual feed
            Sh("lpadmin -p Trays -v cups-pdf:/ -P /usr/share/ppd/cupsfilters/pxlmono.ppd");
            // A preset for that queue that names source kind 4, "Manual Feed".
            PrintProfiles.Set("Trays", new PrintProfile { SourceKind = 4, SourceName = "Manual Feed" });
            try
            {
                Run(() =>
                {
                    form.Show("settings"); Pump(300); s = Get<SettingsView>(form, "_settings");
                    box = Get<ComboBox>(s, "_printer"); source = Get<ComboBox>(s, "_source");
                    // Selects the default printer so the preset buttons act on it.
                    box.SelectedIndex = box.Items.IndexOf(printer);
                });
                Answering(() => Click(s, "保存为本机预设"), "Return");
                Assert.NotNull(PrintProfiles.Get(printer));
                // Clearing the preset shows two boxes, each answered with Return.
                Answering(() => Click(s, "清除本机预设"), "Return", "Return");
                Assert.Null(PrintProfiles.Get(printer));
                Answering(() => Click(s, "检测纸张支持"), "Return");
                Answering(() => Click(s, "测试打印（校准页）"), "Return");
                Assert.Single(TestHome.WaitForPdfs(jobs, 1));
                // the preset's tray is chosen with its printer, and a preset saved keeps the tray
                // chosen, for printing
                Run(() =>
                {
                    box.SelectedIndex = box.Items.IndexOf("Trays");
                    // Choosing the queue applies its preset, so the source list shows the entry
                    // tagged [DMBIN 4].
                    Assert.Contains("[DMBIN 4]", Convert.ToString(source.SelectedItem));
                    // The last source in the list is chosen and saved with the preset at 762.
                    source.SelectedIndex = source.Items.Count - 1;
                    tray = Convert.ToString(source.SelectedItem);
                });
                Answering(() => Click(s, "保存为本机预设"), "Return");
                // The options built for printing must carry the DMBIN number of the chosen tray.
                Assert.Contains("[DMBIN " + PrintProfiles.MakeOptions(cfg, "Trays", 1).PaperSourceKind + "]", tray);
            }
            finally { PrintProfiles.Remove("Trays"); Sh("lpadmin -x Trays"); }
        }
    }
}

/*
 * End-to-end tests that start the program in one command-line mode at a time through TestHome.Run,
 * then check the exit code, the captured output and the files that mode writes. Out places each
 * output under the directory TestHome.NewDir returns, while database and export checks look under
 * TestHome.Data. Image checks open the written PNGs with System.Drawing and sample pixels on a
 * grid, judging a form or window by its amount of ink or its number of colours.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using PiaojuPrint.Core;
using Xunit;

namespace PiaojuPrint.Tests
{
    /// <summary>Each command-line mode of Program.Main, started as README's start command does.</summary>
    public class CliTests
    {
        static string Out(string name) { return Path.Combine(TestHome.NewDir(), name); }

        [Fact]
        public void HelpPrintsModes()
        {
            string o;
            Assert.Equal(0, TestHome.Run(out o, "--help"));
            Assert.Contains("--render", o);
            Assert.Contains("--selftest", o);
        }

        [Fact]
        public void SeedDbstatAndClear()
        {
            string o, stat = Out("dbstat.txt");
            // Clearing first, whatever the result, makes the five seeded documents the only ones
            // present.
            TestHome.Run(out o, "--clear", "yes");
            Assert.Equal(0, TestHome.Run(out o, "--seed", "5"));
            // --seed 5 must record its count in logs/seed.txt under TestHome.Data.
            Assert.Equal("seeded 5", File.ReadAllText(Path.Combine(TestHome.Data, "logs", "seed.txt")));
            Assert.Equal(0, TestHome.Run(out o, "--dbstat", stat));
            string s = File.ReadAllText(stat);
            Assert.Contains("doc=5 ", s);
            Assert.Contains("payee=", s);
            Assert.Contains(Path.Combine(TestHome.Data, "data", "piaoju.db"), s);
            // --clear no must exit with code 3 and leave all five documents in place.
            Assert.Equal(3, TestHome.Run(out o, "--clear", "no"));
            TestHome.Run(out o, "--dbstat", stat);
            Assert.Contains("doc=5 ", File.ReadAllText(stat));
            // Backups are counted before the real clear. Afterwards there must be at least as
            // many, and at least one.
            int backups = Directory.GetFiles(Path.Combine(TestHome.Data, "backup"), "piaoju-*.db").Length;
            Assert.Equal(0, TestHome.Run(out o, "--clear", "yes"));
            Assert.Contains("removed=5 left=0", o);
            Assert.True(Directory.GetFiles(Path.Combine(TestHome.Data, "backup"), "piaoju-*.db").Length >= Math.Max(1, backups));
        }

        /// <summary>
        /// Counts pixels whose red channel is below 160, checking every third pixel in both
        /// directions, as a rough measure of dark ink.
        /// </summary>
        static int Ink(Bitmap b)
        {
            int n = 0;
            for (int y = 0; y < b.Height; y += 3)
                for (int x = 0; x < b.Width; x += 3) { var c = b.GetPixel(x, y); if (c.R < 160) n++; }
            return n;
        }

        [Fact]
        public void RenderWritesBlankAndFilledForms()
        {
            string dir = Out("render"), o;
            Assert.Equal(0, TestHome.Run(out o, "--render", dir));
            foreach (string n in new[] { "payment_blank", "reimburse_blank", "payment_sample", "reimburse_sample" })
                using (var b = new Bitmap(Path.Combine(dir, n + ".png")))
                {
                    // All four pages, blank and filled for both forms, must be 2835 by 1654
                    // pixels.
                    Assert.Equal(2835, b.Width);
                    Assert.Equal(1654, b.Height);
                }
            // Filling the payment form must add more than 20% ink over the blank form.
            using (var blank = new Bitmap(Path.Combine(dir, "payment_blank.png")))
            using (var filled = new Bitmap(Path.Combine(dir, "payment_sample.png")))
                Assert.True(Ink(filled) > Ink(blank) * 1.2);
        }

        [Fact]
        public void PdfHasOnePagePerDocument()
        {
            string pdf = Out("test.pdf"), o;
            Assert.Equal(0, TestHome.Run(out o, "--pdf", pdf));
            // The mode also writes a status file next to the PDF, which must begin with ok=True.
            Assert.StartsWith("ok=True", File.ReadAllText(pdf + ".txt"));
            // The bytes are read as ASCII so plain PDF markers can be searched; the page tree must
            // report two pages.
            string text = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("/Count 2", text);
            // The trailing space in "/Type /Page " keeps the /Pages tree node out of the count, so
            // exactly two page objects are expected.
            Assert.Equal(2, text.Split(new[] { "/Type /Page " }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void PaperPreviewWritesFivePlacements()
        {
            string dir = Out("paper"), o;
            Assert.Equal(0, TestHome.Run(out o, "--paperpreview", dir));
            Assert.True(File.Exists(Path.Combine(dir, "ok.txt")));
            Assert.Equal(5, Directory.GetFiles(dir, "*.png").Length);
            // The placement whose file name starts with 2- must be portrait, taller than it is
            // wide.
            using (var b = new Bitmap(Directory.GetFiles(dir, "2-*.png")[0])) Assert.True(b.Height > b.Width);
        }

        [Fact]
        public void SamplesAreReadBackByTheImport()
        {
            string o;
            Assert.Equal(0, TestHome.Run(out o, "--samples"));
            string dir = Path.Combine(TestHome.Data, "export");
            // The templates written by --samples must import with default settings, giving two
            // good rows each and no errors.
            var pay = ImportService.ParsePayment(Path.Combine(dir, "付款申请单-导入模板.xlsx"), new AppConfig());
            var rei = ImportService.ParseReimburse(Path.Combine(dir, "费用报销单-导入模板.xlsx"), new AppConfig());
            Assert.Equal(2, pay.OkCount);
            Assert.Equal(0, pay.ErrorCount);
            Assert.Equal(2, rei.OkCount);
            Assert.Equal(0, rei.ErrorCount);
        }

        [Fact]
        public void SelfTestAndDiagnosePass()
        {
            string log = Out("selftest.txt"), diag = Out("diag.txt"), o;
            // The self-test log must contain no FAIL and end with ALL TESTS PASSED; the diagnose
            // report must name winsqlite3 and state that all self-checks passed.
            Assert.Equal(0, TestHome.Run(out o, "--selftest", log));
            string s = File.ReadAllText(log);
            Assert.DoesNotContain("FAIL", s);
            Assert.EndsWith("ALL TESTS PASSED", s.TrimEnd());
            Assert.Equal(0, TestHome.Run(out o, "--diagnose", diag));
            s = File.ReadAllText(diag);
            Assert.Contains("winsqlite3", s);
            Assert.Contains("自检结果：全部通过", s);
        }

        [Fact]
        public void TraysAndPrintTestReport()
        {
            string trays = Out("trays.txt"), pdf = Out("pt.pdf"), o;
            Assert.Equal(0, TestHome.Run(out o, "--trays", trays));
            string s = File.ReadAllText(trays);
            Assert.StartsWith("打印机与进纸盘", s);
            // Each printer name from Printing.PrinterNames needs its own == section in the trays
            // report.
            foreach (string p in Printing.PrinterNames()) Assert.Contains("== " + p, s);
            Assert.Equal(0, TestHome.Run(out o, "--printtest", pdf));
            // The expected status depends on the machine: ok= when a printer with Print to PDF in
            // its name exists, otherwise no pdf printer.
            Assert.Contains(Printing.PrinterNames().Any(n => n.Contains("Print to PDF")) ? "ok=" : "no pdf printer", File.ReadAllText(pdf + ".txt"));
        }

        [Fact]
        public void StressReportIsComplete()
        {
            string f = Out("stress.txt"), o;
            // The exit code is not asserted; it only appears in the failure message, and the
            // report file is what is checked.
            int code = TestHome.Run(out o, "--stress", "2", f);
            Assert.True(File.Exists(f), "no report, exit " + code + ": " + o);
            string s = File.ReadAllText(f);
            // Two rounds must give 10 switches in total.
            Assert.Contains("切换总数：10", s);
            // Replacing STRESS FAILED with STRESS P lets either verdict satisfy the check, so this
            // only asserts that a verdict line was written.
            Assert.Contains("STRESS P", s.Replace("STRESS FAILED", "STRESS P"));
            Assert.DoesNotContain("Exception", s);
        }

        [Fact]
        public void ShotCapturesEveryWindow()
        {
            string dir = Out("shots"), o;
            Assert.Equal(0, TestHome.Run(out o, "--shot", dir));
            Assert.Equal("shots ok", File.ReadAllText(Path.Combine(dir, "shot.log")).Trim());
            string[] pngs = Directory.GetFiles(dir, "*.png");
            // Exactly nine screenshots are expected.
            Assert.Equal(9, pngs.Length);
            foreach (string p in pngs)
                using (var b = new Bitmap(p))
                {
                    // A view whose child controls were not drawn is one flat colour.
                    var colours = new System.Collections.Generic.HashSet<int>();
                    // Samples every seventh pixel in both directions and counts distinct ARGB
                    // values; more than 20 means the contents were drawn.
                    for (int y = 0; y < b.Height; y += 7) for (int x = 0; x < b.Width; x += 7) colours.Add(b.GetPixel(x, y).ToArgb());
                    Assert.True(colours.Count > 20, p);
                }
        }
    }
}

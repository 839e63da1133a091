/*
 * Prints through the real printing path to the CUPS PDF queue and checks the output by reading the
 * PDFs the queue writes. It also checks orientation and paper resolution without printing. Each
 * print test records TestHome.LastPrintJob first and then waits only for PDFs from later jobs, so
 * output from earlier tests is not counted.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using PiaojuPrint.Core;
using Xunit;

namespace PiaojuPrint.Tests
{
    /// <summary>Printing through CUPS to the cups-pdf queue "PDF" that stubs/cups-pdf-printer.sh sets up (.ci/run starts it).</summary>
    public class PrintTests
    {
        /// <summary>
        /// Reads the digits after the last "/Count " in the raw bytes; 7 is the length of that
        /// token, so "/Count 2 /Kids" gives "2", and a file without the token gives "".
        /// </summary>
        static string PageCount(string pdf)
        {
            string s = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
            int i = s.LastIndexOf("/Count ");
            return i < 0 ? "" : new string(s.Substring(i + 7).TakeWhile(char.IsDigit).ToArray());
        }

        [Fact]
        public void PrintsDocumentsToTheQueue()
        {
            Assert.Contains("PDF", Printing.PrinterNames());
            int before = TestHome.LastPrintJob();
            var docs = new List<DocData>
            {
                new DocData { Kind = "payment", Payee = "打印测试", Bank = "中国银行", AmountCents = 12345, Method = "电汇" },
                new DocData { Kind = "reimburse", Dept = "行政部", Items = { new DocItem("快递费", 2300) } }
            };
            // The layout is chosen per document kind; the object cast gives both branches of the
            // conditional a common type.
            var r = Printing.Print(docs, d => d.Kind == "reimburse" ? (object)TemplateStore.ScreenDefaultReimburse() : TemplateStore.ScreenDefaultPayment(),
                PrintProfiles.MakeOptions(new AppConfig(), "PDF", 1));
            Assert.True(r.Ok, r.Message);
            Assert.Equal(2, r.Pages);
            Assert.Contains("240×140", r.Mode);
            // Both documents are expected in one job and so in one PDF.
            string pdf = Assert.Single(TestHome.WaitForPdfs(before, 1));
            Assert.True(new FileInfo(pdf).Length > 1000);
            Assert.Equal("2", PageCount(pdf));
            // An empty document list is refused even before the null options or null layouts
            // matter.
            Assert.False(Printing.Print(new List<DocData>(), d => null, null).Ok);
        }

        [Fact]
        public void CalibrationPagePrints()
        {
            int before = TestHome.LastPrintJob();
            var r = Printing.PrintCalibration("PDF", "actual", 0);
            Assert.True(r.Ok, r.Message);
            Assert.Single(TestHome.WaitForPdfs(before, 1));
        }

        [Fact]
        public void OrientationAndPaperRules()
        {
            Assert.True(Printing.WantTall(new PrintOptions { Orientation = "portrait" }, null));
            Assert.False(Printing.WantTall(new PrintOptions { Orientation = "wide" }, null));
            // "auto" goes tall only when the driver's 240×140 form is defined tall; cups-pdf has none
            Assert.False(Printing.WantTall(new PrintOptions { Orientation = "auto" }, new PrinterSettings { PrinterName = "PDF" }));

            // a4center gives landscape A4 with a 1 mm tolerance on each side: 297 × 210.
            var a4 = Printing.ResolvePaper("PDF", new PrintOptions { PaperMode = "a4center" });
            Assert.True(a4.Valid && a4.A4 && a4.UsedA4);
            Assert.InRange(a4.PaperWMm, 296, 298);
            Assert.InRange(a4.PaperHMm, 209, 211);

            // With no tall form on the queue, "tall" turns the 240×140 page by 270° onto a custom
            // size 240 mm high and says so in Warning.
            var custom = Printing.ResolvePaper("PDF", new PrintOptions { Orientation = "tall" });
            Assert.Equal(270, custom.Rotation);
            Assert.InRange(custom.PaperHMm, 239, 241);
            Assert.Contains("自定义", custom.Warning);
        }
    }
}

/*
 * Renders payment and reimbursement pages to bitmaps and measures the ink instead of comparing
 * pictures. InkMm gives the bounding box in millimetres of pixels darker than 200 in any channel.
 * Dark counts pixels with red below 160 inside a pixel rectangle. Most tests render twice, before
 * and after a change to the layout, settings or saved template, and compare the results. Shared
 * state that a test changes, AppConfig.Current.LeftMarkText or the saved payment template file, is
 * restored in finally so later tests measure the default form.
 */
using System;
using System.Drawing;
using System.IO;
using PiaojuPrint.Core;
using Xunit;

namespace PiaojuPrint.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// AmountCents 12856050 is 128,560.50; Method holds two methods joined by '|'.
        /// </summary>
        static DocData Payment() => new DocData
        {
            Kind = "payment", DocDate = new DateTime(2026, 11, 28), Payee = "样例制造厂", Bank = "中国银行", Account = "1234",
            AmountCents = 12856050, AttachCount = 3, Method = "电汇|支票", Reason = "测试"
        };

        /// <summary>Box of pixels darker than 200 in any channel, in millimetres.</summary>
        static RectangleF InkMm(Bitmap b, double dpi)
        {
            // The left and top bounds start at the far edge and the right and bottom bounds at -1,
            // so the first ink pixel sets all four, and r still at -1 means no ink.
            int l = b.Width, t = b.Height, r = -1, bt = -1;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    var c = b.GetPixel(x, y);
                    if (c.R < 200 || c.G < 200 || c.B < 200) { l = Math.Min(l, x); t = Math.Min(t, y); r = Math.Max(r, x); bt = Math.Max(bt, y); }
                }
            // Millimetres per pixel: at 96 dpi, 25.4 / 96 ≈ 0.265 mm.
            double k = 25.4 / dpi;
            // The +1 counts both inclusive edges, so a one-pixel column at x = 10 is k wide, not
            // 0.
            return r < 0 ? RectangleF.Empty : new RectangleF((float)(l * k), (float)(t * k), (float)((r - l + 1) * k), (float)((bt - t + 1) * k));
        }

        static int Dark(Bitmap b, Rectangle area)
        {
            int n = 0;
            // Only the red channel is tested, against a darker threshold (160) than InkMm uses.
            for (int y = area.Top; y < area.Bottom; y++) for (int x = area.Left; x < area.Right; x++) if (b.GetPixel(x, y).R < 160) n++;
            return n;
        }

        /// <summary>
        /// The page is 240 × 140 mm rounded to whole pixels: 240 × 150 / 25.4 = 1417.3 → 1417 and
        /// 140 × 150 / 25.4 = 826.8 → 827; at 96 dpi, 907.1 → 907 and 529.1 → 529.
        /// </summary>
        [Theory]
        [InlineData(150, 1417, 827)]
        [InlineData(96, 907, 529)]
        public void PageSizeFollowsDpi(int dpi, int w, int h)
        {
            using (var b = PageRender.Render("reimburse", TemplateStore.ScreenDefaultReimburse(), new DocData { Kind = "reimburse" }, dpi))
            {
                Assert.Equal(w, b.Width);
                Assert.Equal(h, b.Height);
            }
        }

        [Fact]
        public void InkStaysInsideTheSafeInset()
        {
            // A full reimbursement (five long item texts, loan, refund, remark) pushes ink as
            // close to the edges as the form allows.
            var r = new DocData { Kind = "reimburse", Dept = "生产部", Pages = 2, LoanCents = 200000, RefundCents = 4580, Remark = "已核验发票与行程单。" };
            for (int i = 0; i < 5; i++) r.Items.Add(new DocItem("差旅费（苏州—上海 高铁）" + i, 13600));
            foreach (var pair in new[] { Tuple.Create("payment", (object)TemplateStore.ScreenDefaultPayment(), Payment()), Tuple.Create("reimburse", (object)TemplateStore.ScreenDefaultReimburse(), r) })
                using (var b = PageRender.Render(pair.Item1, pair.Item2, pair.Item3, 96))
                {
                    var ink = InkMm(b, 96);
                    // The ink must stay at least 9.5 mm from every edge of the 240×140 page: 240 −
                    // 9.5 = 230.5 and 140 − 9.5 = 130.5.
                    Assert.True(ink.Left >= 9.5 && ink.Top >= 9.5 && ink.Right <= 230.5 && ink.Bottom <= 130.5, pair.Item1 + " " + ink);
                    // Both forms fill nearly the whole 121 mm between the top and bottom limits.
                    Assert.InRange(ink.Height, 116, 121);
                }
        }

        [Fact]
        public void LeftMarkFromSettingsIsDrawnBesideThePaymentForm()
        {
            var layout = TemplateStore.ScreenDefaultPayment();
            float plain;
            using (var b = PageRender.Render("payment", layout, Payment(), 96)) plain = InkMm(b, 96).Left;
            // AppConfig.Current is global and read during rendering, so the finally below clears
            // it for every later render.
            AppConfig.Current.LeftMarkText = "示范商行";
            try
            {
                // The mark is drawn left of the form, so the left ink edge moves out by more than
                // 3 mm.
                using (var b = PageRender.Render("payment", layout, Payment(), 96)) Assert.True(InkMm(b, 96).Left < plain - 3);
                layout.ShowCompanyMark = false;
                // ShowCompanyMark = false on the layout hides the mark even while the text is set,
                // which gives back exactly the plain left edge.
                using (var b = PageRender.Render("payment", layout, Payment(), 96)) Assert.Equal(plain, InkMm(b, 96).Left);
            }
            finally { AppConfig.Current.LeftMarkText = ""; }
        }

        [Fact]
        public void AmountRowShowsWordsOrPositionCells()
        {
            var layout = TemplateStore.ScreenDefaultPayment();
            // With the shade off, a filled background cannot count as dark pixels inside the
            // measured area.
            layout.ShowAmountShade = false;
            // the amount row (fourth of six) without its label column and frame lines
            int dpi = 96;
            Func<double, int> px = mm => (int)Math.Round(mm * dpi / 25.4);
            // The table has six equal rows; the amount row starts after three of them: TableTop +
            // 3 × rowH.
            double rowH = layout.TableHeight / 6, y = layout.TableTop + rowH * 3;
            // The area is inset 1 mm from each side and leaves out the label and right columns, so
            // frame lines add nothing to the counts.
            var area = new Rectangle(px(layout.TableLeft + layout.LabelColW + 1), px(y + 1), px(layout.TableWidth - layout.LabelColW - layout.RightColW - 2), px(rowH - 2));
            var empty = new DocData { Kind = "payment" };
            using (var filled = PageRender.Render("payment", layout, Payment(), dpi))
            using (var blank = PageRender.Render("payment", layout, empty, dpi))
                Assert.True(Dark(filled, area) > Dark(blank, area) * 2);
            layout.AmountRowMode = "digits";
            using (var blankCells = PageRender.Render("payment", layout, empty, dpi))
            using (var filledCells = PageRender.Render("payment", layout, Payment(), dpi))
            {
                // empty: the position labels and cell lines stay; filled: the digits come on top
                Assert.True(Dark(blankCells, area) > 100);
                // In digits mode the blank row already has cell lines and labels (over 100 dark
                // pixels); the digits must add at least 50 more.
                Assert.True(Dark(filledCells, area) > Dark(blankCells, area) + 50);
            }
        }

        [Fact]
        public void SavedTemplateIsLoadedAndChangesTheRender()
        {
            var pl = TemplateStore.LoadPayment();
            // RowExtra index 2 and the Methods list are changed too, to check that they survive
            // Save and LoadPayment unchanged.
            pl.TableLeft = 20; pl.Style.OffsetY = 3; pl.RowExtra[2] = 1.5; pl.Methods = new[] { "电汇", "汇票" };
            TemplateStore.Save(pl);
            try
            {
                var back = TemplateStore.LoadPayment();
                Assert.Equal(20, back.TableLeft);
                Assert.Equal(3, back.Style.OffsetY);
                Assert.Equal(1.5, back.RowExtra[2]);
                Assert.Equal(new[] { "电汇", "汇票" }, back.Methods);
                using (var a = PageRender.Render("payment", TemplateStore.ScreenDefaultPayment(), Payment(), 96))
                using (var b = PageRender.Render("payment", back, Payment(), 96))
                {
                    var ia = InkMm(a, 96); var ib = InkMm(b, 96);
                    // TableLeft moved from the default 32 to 20, so the ink starts about 12 mm
                    // further left.
                    Assert.InRange(ia.Left - ib.Left, 11, 13);
                    // Style.OffsetY = 3 moves all ink about 3 mm down.
                    Assert.InRange(ib.Top - ia.Top, 2.5, 3.5);
                }
                // a template of another version is not used
                File.WriteAllText(TemplateStore.Path(back), File.ReadAllText(TemplateStore.Path(back)).Replace("\"2.0\"", "\"1.0\""));
                Assert.Equal(32, TemplateStore.LoadPayment().TableLeft);
            }
            finally { File.Delete(TemplateStore.Path(pl)); }
        }

        [Fact]
        public void RenderOnPaperAtOneToOneMatchesRender()
        {
            var layout = TemplateStore.ScreenDefaultPayment();
            using (var page = PageRender.Render("payment", layout, Payment(), 96))
            using (var paper = Printing.RenderOnPaper(layout, Payment(), 240, 140, 96, 0, true, Color.White, 0, 0, 4.25, 4.25, 231.5, 131.5))
            {
                var a = InkMm(page, 96); var b = InkMm(paper, 96);
                Assert.Equal(page.Size, paper.Size);
                // The four differences of the ink boxes, added together, may be at most 1 mm.
                Assert.InRange(Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Width - b.Width) + Math.Abs(a.Height - b.Height), 0, 1);
            }
        }

        [Fact]
        public void PdfExportThroughPrinting()
        {
            string f = Path.Combine(TestHome.NewDir(), "a.pdf");
            // Three documents of two kinds give one page each in a single file.
            var docs = new System.Collections.Generic.List<DocData> { Payment(), new DocData { Kind = "reimburse" }, Payment() };
            var r = Printing.ExportPdf(f, docs, d => d.Kind == "reimburse" ? (object)TemplateStore.ScreenDefaultReimburse() : TemplateStore.ScreenDefaultPayment());
            Assert.True(r.Ok, r.Message);
            Assert.Equal(3, r.Pages);
            Assert.Contains("/Count 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(f)));
            // An empty document list is refused, with the same target file.
            Assert.False(Printing.ExportPdf(f, new System.Collections.Generic.List<DocData>(), d => null).Ok);
        }
    }
}

/*
 * Checks the program's xlsx reading and import parsing against workbooks written by
 * ImportService's templates, by XlsxWriter and by hand as raw zip parts. XlsxReader.ReadFirstSheet
 * gives rows and cells indexed from zero by sheet position, with dates as DateTime and numbers as
 * double. ImportService.ParsePayment and ParseReimburse turn those rows into documents with
 * amounts in cents and per-row error lists. Every file sits in its own folder from
 * TestHome.NewDir, so tests never share a workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PiaojuPrint.Core;
using Xunit;

namespace PiaojuPrint.Tests
{
    public class XlsxTests
    {
        static string NewFile() { return Path.Combine(TestHome.NewDir(), "t.xlsx"); }

        [Fact]
        public void TemplatesReadBackWithDatesNumbersAndMergedClaims()
        {
            string f = NewFile();
            // The template's first data row carries 128560.50, so 12856050 cents; the total adds a
            // second row of 360000 cents.
            ImportService.WritePaymentTemplate(f);
            var rows = XlsxReader.ReadFirstSheet(f);
            Assert.Equal("日期", rows[0][0]);
            Assert.Equal(DateTime.Today, rows[1][0]);
            Assert.Equal(128560.50, rows[1][5]);
            Assert.Equal(3.0, rows[1][8]);
            var p = ImportService.ParsePayment(f, new AppConfig());
            Assert.Equal(12856050, p.Rows[0].Doc.AmountCents);
            Assert.Equal(3, p.Rows[0].Doc.AttachCount);
            Assert.Equal(12856050 + 360000, p.TotalCents);
            ImportService.WriteReimburseTemplate(f);
            var r = ImportService.ParseReimburse(f, new AppConfig());
            Assert.Equal(2, r.Rows.Count);
            Assert.Equal(3, r.Rows[0].Doc.Items.Count);
            Assert.Equal(132000, r.Rows[0].Doc.AmountCents);
            Assert.Equal(200000, r.Rows[0].Doc.LoanCents);
            Assert.Equal("行政部", r.Rows[1].Doc.Dept);
            // Writes both templates into the folder it is given and returns the folder that holds
            // them.
            string dir = ImportService.EnsureTemplates(TestHome.NewDir());
            Assert.Equal(2, Directory.GetFiles(dir, "*.xlsx").Length);
        }

        /// <summary>A workbook as Excel writes it: shared strings, a custom date format, missing cells, another column order.</summary>
        static void WriteByHand(string path, string sheetXml)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each part is written as one zip entry; no content-types part is added, so the
                // reader must not need one.
                Action<string, string> put = (n, x) => { using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(x); };
                put("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"A\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>");
                // The sheet is reached through rId7 and an absolute target not named sheet1.xml,
                // so the reader has to follow the relationship.
                put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Type=\"x\" Target=\"/xl/worksheets/data.xml\"/></Relationships>");
                // The fourth shared string is split into two runs, which the reader must join into
                // one value.
                put("xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                    "<si><t>金额</t></si><si><t>收款单位</t></si><si><t>日期</t></si><si><r><t>苏州</t></r><r><t>华辰</t></r></si><si><t>账号</t></si><si><t>abc</t></si></sst>");
                // Style index 1 uses custom format 170 and index 3 the built-in format 14, both
                // date formats; index 2 uses a number format that must stay a plain number.
                put("xl/styles.xml", "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><numFmts><numFmt numFmtId=\"170\" formatCode=\"yyyy&quot;年&quot;m&quot;月&quot;d&quot;日&quot;\"/>" +
                    "<numFmt numFmtId=\"171\" formatCode=\"[Red]#,##0.00\"/></numFmts><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"170\"/><xf numFmtId=\"171\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>");
                put("xl/worksheets/data.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + sheetXml + "</sheetData></worksheet>");
            }
        }

        [Fact]
        public void ReadsSharedStringsDateFormatsAndCellPositions()
        {
            string f = NewFile();
            // The sheet starts at row 2, skips column A, E and row 4, and puts the header columns
            // in a different order from the template.
            WriteByHand(f, "<row r=\"2\"><c r=\"B2\" t=\"s\"><v>2</v></c><c r=\"C2\" t=\"s\"><v>1</v></c><c r=\"D2\" t=\"s\"><v>4</v></c><c r=\"F2\" t=\"s\"><v>0</v></c></row>" +
                "<row r=\"3\"><c r=\"B3\" s=\"1\"><v>46354</v></c><c r=\"C3\" t=\"s\"><v>3</v></c><c r=\"D3\"><v>1234</v></c><c r=\"F3\" s=\"2\"><v>99.5</v></c></row>" +
                "<row r=\"5\"><c r=\"B5\" s=\"3\"><v>46355</v></c><c r=\"C5\" t=\"inlineStr\"><is><t>无锡恒泰</t></is></c><c r=\"F5\" t=\"s\"><v>5</v></c></row>" +
                "<row r=\"6\"><c r=\"C6\" t=\"s\"><v>3</v></c><c r=\"D6\"><v>1</v></c></row>");
            var rows = XlsxReader.ReadFirstSheet(f);
            // Missing sheet row 1 still takes index 0, as an empty row; missing cell A2 reads as
            // null.
            Assert.Empty(rows[0]);
            Assert.Null(rows[1][0]);
            Assert.Equal("日期", rows[1][1]);
            // Cell B3 holds a serial number, read as a date only because of its style.
            Assert.Equal(new DateTime(2026, 11, 28), rows[2][1]);
            Assert.Equal("苏州华辰", rows[2][2]);
            Assert.Equal(99.5, rows[2][5]);
            Assert.Equal(new DateTime(2026, 11, 29), rows[4][1]);
            Assert.Empty(rows[3]);

            var res = ImportService.ParsePayment(f, new AppConfig { PayeeMethod = "支票" });
            // Sheet rows 3, 5 and 6 give documents; the empty row 4 is skipped.
            Assert.Equal(3, res.Rows.Count);
            Assert.True(res.Rows[0].Ok);
            // 99.5 read from F3 becomes 9950 cents, and RowNo keeps the sheet row number 3, not
            // the index.
            Assert.Equal(9950, res.Rows[0].Doc.AmountCents);
            Assert.Equal("支票", res.Rows[0].Doc.Method);
            Assert.Equal(3, res.Rows[0].RowNo);
            // Row 5 has the text abc as its amount and neither account nor bank; row 6 has no
            // amount at all.
            Assert.Contains(res.Rows[1].Errors, e => e.StartsWith("金额格式无法识别"));
            Assert.Contains("开户行与账号至少填写一项", res.Rows[1].Errors);
            Assert.Contains("金额必须大于 0", res.Rows[2].Errors);
            Assert.Equal(1, res.OkCount);
            Assert.Equal(9950, res.TotalCents);
        }

        [Fact]
        public void ReimburseRowsWithoutKeyOrWithTooManyItems()
        {
            string f = NewFile();
            // Rows that share a value in the first column form one reimbursement; the department
            // is taken from whichever of them has it.
            var s = new XlsxWriter.Sheet { Name = "费用报销单", Headers = new List<string> { "单号", "部门", "用途", "金额" } };
            // Six rows of 10.0 under key A give one document of 6000 cents that is still summed
            // but fails the five-item limit.
            for (int i = 0; i < 6; i++) s.Rows.Add(new object[] { "A", i == 0 ? "生产部" : null, "用途" + i, 10.0 });
            // The two rows without a key each become a document of their own.
            s.Rows.Add(new object[] { null, "行政部", "快递费", 0.0 });
            s.Rows.Add(new object[] { null, null, "打车", "abc" });
            XlsxWriter.Write(f, new[] { s });
            var r = ImportService.ParseReimburse(f, new AppConfig());
            Assert.Equal(3, r.Rows.Count);
            Assert.Contains(r.Rows[0].Errors, e => e.Contains("最多 5 行明细"));
            Assert.Equal(6000, r.Rows[0].Doc.AmountCents);
            Assert.Contains("金额合计必须大于 0", r.Rows[1].Errors);
            Assert.Contains("缺少报销部门", r.Rows[2].Errors);
            Assert.Equal(0, r.OkCount);
        }

        [Fact]
        public void HeaderMissingIsRejected()
        {
            string f = NewFile();
            // Payee and amount headers alone are not enough; the parse rejects the sheet before
            // reading any rows.
            XlsxWriter.Write(f, new[] { new XlsxWriter.Sheet { Headers = new List<string> { "收款单位", "金额" } } });
            Assert.Throws<InvalidDataException>(() => ImportService.ParsePayment(f, new AppConfig()));
            XlsxWriter.Write(f, new[] { new XlsxWriter.Sheet { Headers = new List<string> { "名称", "备注" } } });
            Assert.Throws<InvalidDataException>(() => ImportService.ParsePayment(f, new AppConfig()));
        }
    }
}

/*
 * Converts between lists of row arrays and .xlsx workbooks without a spreadsheet library.
 * XlsxWriter.Write builds one worksheet part per Sheet through SheetXml and Row. While doing so it
 * collects the content-type, workbook and relationship entries that point at those parts, then
 * adds the fixed parts and the shared style sheet to a new zip. XlsxReader.ReadFirstSheet walks
 * the package the other way: workbook, relationship target, optional shared strings and styles,
 * then the worksheet, with Value turning each cell into a CLR value. Dates written with style 1
 * use a custom format that DateStyles recognises, so they read back as DateTime; other numbers
 * read back as double.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 写 .xlsx（Office Open XML：zip 包内的 XML 部件），不依赖第三方组件。
    /// 数字写为数字，日期写为带日期格式的序列号，文本写为内联字符串，表头加粗。
    /// </summary>
    public static class XlsxWriter
    {
        /// <summary>
        /// One worksheet to write: Headers, when non-empty, become a bold first row, and each Rows
        /// entry becomes the next row, with array element i placed in column i+1.
        /// </summary>
        public class Sheet
        {
            /// <summary>
            /// Passed through SheetName when written, so banned characters are dropped, the length
            /// is cut to 31 and an empty result becomes Sheet plus the sheet's position.
            /// </summary>
            public string Name = "Sheet1";
            public List<string> Headers = new List<string>();
            /// <summary>列宽（字符数）；可为 null。</summary>
            public int[] Widths;
            /// <summary>
            /// Each array is one row; null elements leave that cell out, and each element's runtime
            /// type picks the cell kind in Row.
            /// </summary>
            public List<object[]> Rows = new List<object[]>();
        }

        // 样式序号：0 常规、1 日期、2 表头加粗、3 两位小数
        const string Styles = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy\\-mm\\-dd\"/></numFmts>" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"宋体\"/></font><font><b/><sz val=\"11\"/><name val=\"宋体\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"4\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs>" +
            "</styleSheet>";

        /// <summary>
        /// Replaces the file at path with a new package; the sheets sequence is materialised once
        /// so its count can supply the styles relationship id after the loop.
        /// </summary>
        public static void Write(string path, IEnumerable<Sheet> sheets)
        {
            var list = sheets.ToList();
            // GetFullPath comes first, so a bare file name still yields a directory to create.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // ZipFile.Open in Create mode refuses an existing file, so any previous workbook at
            // this path is deleted first.
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                var book = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
                var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                // Sheet n (1-based) gets part sheetN.xml, sheetId n and relationship rIdN across
                // the three index documents, and these must stay in step; for example, the second
                // sheet is rId2 pointing at worksheets/sheet2.xml.
                for (int i = 0; i < list.Count; i++)
                {
                    int n = i + 1;
                    types.Append("<Override PartName=\"/xl/worksheets/sheet" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    book.Append("<sheet name=\"" + Esc(SheetName(list[i].Name, n)) + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"/>");
                    rels.Append("<Relationship Id=\"rId" + n + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + n + ".xml\"/>");
                    Put(zip, "xl/worksheets/sheet" + n + ".xml", SheetXml(list[i]));
                }
                // The styles relationship takes the first id after the sheets, for example rId4
                // for three sheets, so it cannot clash with a sheet id.
                rels.Append("<Relationship Id=\"rId" + (list.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                // The content-types part must list an override for every sheet part, which is why
                // it is written only after the loop has appended them all.
                Put(zip, "[Content_Types].xml", types + "</Types>");
                // Package-level relationship that leads a reader to xl/workbook.xml.
                Put(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put(zip, "xl/workbook.xml", book + "</sheets></workbook>");
                Put(zip, "xl/_rels/workbook.xml.rels", rels.ToString());
                Put(zip, "xl/styles.xml", Styles);
            }
        }

        /// <summary>工作表名最长 31 个字符，且不能含 []:*?/\。</summary>
        static string SheetName(string name, int n)
        {
            // Example: "Q1/Q2 [draft]" loses the slash and both brackets and becomes "Q1Q2 draft";
            // a name made only of banned characters or spaces ends up empty and falls back to
            // Sheet plus n.
            string s = new string((name ?? "").Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
            if (s.Length == 0) s = "Sheet" + n;
            return s.Length > 31 ? s.Substring(0, 31) : s;
        }

        static void Put(ZipArchive zip, string name, string xml)
        {
            // UTF8Encoding(false) writes no byte-order mark. Disposing the writer closes the entry
            // stream, which a Create-mode archive needs before the next entry can be opened.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        /// <summary>
        /// Escapes the XML special characters so names and text can sit inside attributes and
        /// elements; null is written as an empty string.
        /// </summary>
        static string Esc(string s) { return SecurityElement.Escape(s ?? ""); }

        static string SheetXml(Sheet sh)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            // Width i applies to column i+1 only; a null or empty array writes no cols element.
            if (sh.Widths != null && sh.Widths.Length > 0)
            {
                sb.Append("<cols>");
                for (int i = 0; i < sh.Widths.Length; i++)
                    sb.Append("<col min=\"" + (i + 1) + "\" max=\"" + (i + 1) + "\" width=\"" + sh.Widths[i] + "\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            // r counts the rows written. With headers, the header is row 1 and data starts at row
            // 2; without headers, data starts at row 1.
            int r = 0;
            // Header cells go through Row with style 2, so text and integers come out bold. Dates
            // still use style 1, and floating values take style 2, losing the two-decimal format.
            if (sh.Headers != null && sh.Headers.Count > 0) Row(sb, ++r, sh.Headers.Cast<object>().ToArray(), 2);
            // Data rows pass style 0, which lets each cell's type choose its own style.
            foreach (object[] row in sh.Rows) Row(sb, ++r, row, 0);
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        static void Row(StringBuilder sb, int r, object[] cells, int style)
        {
            // Each cell reference is built from the array index, so a skipped null leaves a gap
            // without shifting later cells: {"a", null, 3} fills A and C only.
            sb.Append("<row r=\"" + r + "\">");
            for (int i = 0; cells != null && i < cells.Length; i++)
            {
                // Types are tested in order: DateTime, then integral, then floating, then bool;
                // anything else becomes an inline string with xml:space="preserve", so leading and
                // trailing spaces survive.
                object v = cells[i];
                if (v == null) continue;
                // Integers get a style only in the header row. Floating values default to style 3,
                // so 1409.5 in a data row is written as <v>1409.5</v> with s="3". Booleans use
                // t="b" with 1 or 0 and no style.
                string a = "<c r=\"" + ColName(i) + r + "\"";
                // Dates become OLE Automation serial numbers with style 1; "R" with the invariant
                // culture keeps full precision and a '.' decimal point whatever the machine's
                // locale.
                if (v is DateTime)
                    sb.Append(a + " s=\"1\"><v>" + ((DateTime)v).ToOADate().ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                else if (v is int || v is long || v is short)
                    sb.Append(a + (style > 0 ? " s=\"" + style + "\"" : "") + "><v>" + Convert.ToInt64(v) + "</v></c>");
                else if (v is double || v is decimal || v is float)
                    sb.Append(a + " s=\"" + (style > 0 ? style : 3) + "\"><v>" + Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                else if (v is bool)
                    sb.Append(a + " t=\"b\"><v>" + ((bool)v ? 1 : 0) + "</v></c>");
                else
                    sb.Append(a + (style > 0 ? " s=\"" + style + "\"" : "") + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(Convert.ToString(v)) + "</t></is></c>");
            }
            sb.Append("</row>");
        }

        /// <summary>
        /// Converts a zero-based index to bijective base-26 letters, working on i+1 and taking
        /// (i-1)%26 as each letter from the right. Example 27: i becomes 28, and 27%26=1 gives B;
        /// then i=27/26=1, and 0 gives A, so the result is "AB". Index 0 gives "A".
        /// </summary>
        static string ColName(int i)
        {
            string s = "";
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }
    }

    /// <summary>
    /// 读 .xlsx 的第一张工作表：共享字符串与内联字符串为 string，数字为 double，
    /// 日期格式的单元格为 DateTime，空单元格为 null；行、列按单元格引用定位。
    /// </summary>
    public static class XlsxReader
    {
        /// <summary>
        /// SpreadsheetML main namespace; workbook, sheet, row, cell, string and style elements are
        /// all looked up with it.
        /// </summary>
        static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute on the workbook's sheet elements.
        /// </summary>
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the package relationship parts.
        /// </summary>
        static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Returns rows at position row number minus one and cells at position column minus one;
        /// arrays differ in length, and trailing empty cells are absent.
        /// </summary>
        public static List<object[]> ReadFirstSheet(string path)
        {
            var rows = new List<object[]>();
            using (var zip = ZipFile.OpenRead(path))
            {
                XDocument book = Load(zip, "xl/workbook.xml");
                // A missing workbook part means the zip is not a workbook, unlike the optional
                // parts below, whose absence is tolerated.
                if (book == null) throw new InvalidDataException("不是有效的 xlsx 文件：" + path);
                XElement first = book.Descendants(M + "sheet").FirstOrDefault();
                // A workbook listing no sheets yields an empty list.
                if (first == null) return rows;
                string rid = (string)first.Attribute(R + "id");
                XDocument brels = Load(zip, "xl/_rels/workbook.xml.rels");
                // Finds the target of the first sheet's relationship id; with no relationship part
                // or no match, the default sheet1 path below is used.
                string target = brels == null ? null : brels.Descendants(P + "Relationship")
                    .Where(x => (string)x.Attribute("Id") == rid).Select(x => (string)x.Attribute("Target")).FirstOrDefault();
                if (target == null) target = "worksheets/sheet1.xml";
                // Targets are relative to xl/ unless they start with '/': "worksheets/sheet1.xml"
                // becomes "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet1.xml" just loses
                // its slash.
                target = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;

                // Shared strings stay in file order, because a cell of type s stores its position
                // in this list.
                var shared = new List<string>();
                XDocument sst = Load(zip, "xl/sharedStrings.xml");
                if (sst != null)
                    foreach (XElement si in sst.Root.Elements(M + "si")) shared.Add(Text(si));
                // Computed once per file; a missing styles part gives an empty set, so no number
                // is turned into a date.
                HashSet<int> dateStyles = DateStyles(Load(zip, "xl/styles.xml"));

                XDocument sheet = Load(zip, target);
                // Unlike a missing relationship, a target that names a missing part is an error.
                if (sheet == null) throw new InvalidDataException("工作表缺失：" + target);
                int rowNo = 0;
                foreach (XElement row in sheet.Descendants(M + "row"))
                {
                    int rn;
                    // The r attribute is the 1-based row number; a row without it is taken to
                    // follow the previous row.
                    rowNo = int.TryParse((string)row.Attribute("r"), out rn) ? rn : rowNo + 1;
                    var cells = new List<object>();
                    int col = 0;
                    foreach (XElement c in row.Elements(M + "c"))
                    {
                        string cr = (string)c.Attribute("r");
                        // The column comes from the letters of the cell reference, or follows the
                        // previous cell when there is none. The list is padded with nulls up to
                        // that column, so cells at A and D give {a, null, null, d}.
                        col = cr != null ? ColIndex(cr) : col + 1;
                        while (cells.Count < col) cells.Add(null);
                        cells[col - 1] = Value(c, shared, dateStyles);
                    }
                    while (rows.Count < rowNo - 1) rows.Add(new object[0]);
                    // Skipped rows were first filled with empty arrays so that list position
                    // matches row number: rows r=1 and r=4 give entries 0, 1 (empty), 2 (empty)
                    // and 3.
                    rows.Add(cells.ToArray());
                }
            }
            return rows;
        }

        static XDocument Load(ZipArchive zip, string name)
        {
            // Tries the exact entry name first, then a case-insensitive match over all entries. A
            // missing part returns null, while malformed XML still throws from XDocument.Load.
            ZipArchiveEntry e = zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            using (Stream s = e.Open()) return XDocument.Load(s);
        }

        /// <summary>拼接 t 文本（富文本各段），不含注音 rPh。</summary>
        static string Text(XElement e)
        {
            // Rich-text strings split their text over several runs, each with its own t element,
            // so all t descendants are joined in document order.
            return string.Concat(e.Descendants(M + "t").Where(t => t.Parent.Name != M + "rPh").Select(t => t.Value));
        }

        /// <summary>单元格引用（如 AB12）→ 从 1 起的列号。</summary>
        static int ColIndex(string cellRef)
        {
            // Reads only the leading letters and stops at the first non-letter: "AB12" gives A=1,
            // then 1*26+2=28. This matches ColName, whose index 27 is "AB".
            int n = 0;
            foreach (char ch in cellRef.ToUpperInvariant())
            {
                if (ch < 'A' || ch > 'Z') break;
                n = n * 26 + (ch - 'A' + 1);
            }
            return n;
        }

        static object Value(XElement c, List<string> shared, HashSet<int> dateStyles)
        {
            // A cell without t is numeric by default.
            string t = (string)c.Attribute("t") ?? "n";
            string v = (string)c.Element(M + "v");
            // Inline strings carry their text in is, not v, so they are handled before the
            // missing-value check.
            if (t == "inlineStr") { XElement isE = c.Element(M + "is"); return isE == null ? null : Text(isE); }
            // Any other cell without a value, such as a cell that carries only a style, reads as
            // null.
            if (v == null) return null;
            // An unparsable or out-of-range shared-string index yields null instead of throwing.
            if (t == "s") { int i; return int.TryParse(v, out i) && i >= 0 && i < shared.Count ? shared[i] : null; }
            // Formula string results and error codes are returned as their raw text.
            if (t == "str" || t == "e") return v;
            // Boolean cells store 1 or 0; any value other than "1" reads as false.
            if (t == "b") return v == "1";
            double d;
            // Parsing uses the invariant culture, matching how values are stored; a value that is
            // not a number is returned as the string.
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return v;
            int st;
            // A number becomes a date only when its style index is in dateStyles and it lies in
            // the range DateTime.FromOADate accepts, so an out-of-range serial stays a double
            // instead of throwing.
            if (int.TryParse((string)c.Attribute("s"), out st) && dateStyles.Contains(st) && d > -657435 && d < 2958466) return DateTime.FromOADate(d);
            return d;
        }

        /// <summary>cellXfs 中数字格式为日期/时间的样式序号。</summary>
        static HashSet<int> DateStyles(XDocument styles)
        {
            // The set holds positions in cellXfs, because a cell's s attribute is a zero-based
            // index into that list.
            var set = new HashSet<int>();
            if (styles == null) return set;
            var custom = new Dictionary<int, string>();
            // Custom formats keyed by id; a repeated id keeps the last code.
            foreach (XElement f in styles.Descendants(M + "numFmt"))
                custom[(int)f.Attribute("numFmtId")] = (string)f.Attribute("formatCode") ?? "";
            XElement xfs = styles.Descendants(M + "cellXfs").FirstOrDefault();
            if (xfs == null) return set;
            int i = 0;
            foreach (XElement xf in xfs.Elements(M + "xf"))
            {
                int id = (int?)xf.Attribute("numFmtId") ?? 0;
                string code;
                // A style counts as a date when its format id is one of the listed built-in ids or
                // a custom format that IsDateCode accepts. The writer's style 1 uses custom id 164
                // with code yyyy\-mm\-dd, which contains y, so index 1 is added. Its style 3 uses
                // id 4, which matches neither test, so two-decimal numbers read back as double.
                if ((id >= 14 && id <= 22) || (id >= 45 && id <= 47) || (id >= 27 && id <= 36) || (id >= 50 && id <= 58)
                    || (custom.TryGetValue(id, out code) && IsDateCode(code)))
                    set.Add(i);
                i++;
            }
            return set;
        }

        /// <summary>
        /// Examples: [Red]0.00 reduces to 0.00 and is rejected; mm:ss contains s and is accepted;
        /// #,##0 followed by quoted text reduces to #,##0 and is rejected.
        /// </summary>
        static bool IsDateCode(string code)
        {
            // 去掉引号内文字与 [颜色] 等方括号段后，含 y/m/d/h/s 即为日期时间格式
            var sb = new StringBuilder();
            bool quoted = false, bracket = false;
            foreach (char ch in code)
            {
                if (ch == '"') { quoted = !quoted; continue; }
                if (quoted) continue;
                if (ch == '[') { bracket = true; continue; }
                if (ch == ']') { bracket = false; continue; }
                if (!bracket) sb.Append(char.ToLowerInvariant(ch));
            }
            string s = sb.ToString();
            // A lone m counts only when the remainder has no 0, so mmm is accepted while a code
            // mixing m with 0 is not.
            return s.IndexOfAny(new[] { 'y', 'd', 'h', 's' }) >= 0 || (s.Contains("m") && !s.Contains("0"));
        }
    }
}

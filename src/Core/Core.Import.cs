/*
 * Reads spreadsheet rows from the first sheet of a workbook into draft payment or reimbursement
 * documents, and writes blank import templates for both kinds. Both parsers follow the same path:
 * FindHeader locates the header row, MapColumns turns alias groups into column indexes, and the
 * Get* helpers convert each cell. The documents are then validated and given generated numbers by
 * FinalizeDocNos. A row that fails validation is still returned, carrying its messages in Errors,
 * so the caller can show good and bad rows together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// One parsed document plus the problems found while building it; a row counts as usable only
    /// when Errors is empty.
    /// </summary>
    public class ImportRow
    {
        /// <summary>
        /// Position of the source row in the list read from the sheet plus one, so the row directly
        /// after a header at index 0 gets 2. For reimbursements it is the first row of the group.
        /// </summary>
        public int RowNo;
        public DocData Doc = new DocData();
        public List<string> Errors = new List<string>();
        public bool Ok { get { return Errors.Count == 0; } }
        /// <summary>
        /// Grouping key: for payments it is "row" plus the zero-based list index; for
        /// reimbursements it is the sheet's key cell, or "row" plus the index when that cell is
        /// empty.
        /// </summary>
        public string Key = "";
        /// <summary>
        /// Short label for display: payee or a placeholder, then the amount, for payments;
        /// department, first item text and amount for any other kind.
        /// </summary>
        public string ShortDesc { get {
                if (Doc.Kind == "payment") return (String.IsNullOrEmpty(Doc.Payee) ? "(未填收款单位)" : Doc.Payee) + " / " + AmountText.LowerAmount(Doc.AmountCents);
                return (String.IsNullOrEmpty(Doc.Dept) ? "" : Doc.Dept + " / ")
                     + (Doc.Items.Count > 0 ? Doc.Items[0].Text : "") + " / " + AmountText.LowerAmount(Doc.AmountCents);
            } }
    }

    public class ImportResult
    {
        public List<ImportRow> Rows = new List<ImportRow>();
        /// <summary>
        /// These counts and the total are recomputed from Rows on every read. TotalCents sums only
        /// rows without errors, so bad rows never inflate the total.
        /// </summary>
        public int OkCount { get { return Rows.Count(r => r.Ok); } }
        public int ErrorCount { get { return Rows.Count(r => !r.Ok); } }
        public long TotalCents { get { return Rows.Where(r => r.Ok).Sum(r => r.Doc.AmountCents); } }
        public string SheetName = "";
    }

    public static class ImportService
    {
        // ---------------------- aliases ----------------------
        static readonly string[] PayDate = { "日期", "单据日期", "付款日期", "申请日期", "date" };
        static readonly string[] PayNo = { "字号", "字 号", "单号", "编号", "no" };
        static readonly string[] PayPayee = { "收款单位", "收款方", "单位名称", "收款人", "供应商", "payee", "单位" };
        static readonly string[] PayAccount = { "账号", "银行账号", "帐号", "账户", "account" };
        static readonly string[] PayBank = { "开户行", "银行", "开户银行", "bank" };
        static readonly string[] PayAmount = { "金额", "金额(元)", "金额（元）", "付款金额", "小写金额", "amount" };
        static readonly string[] PayMethod = { "付款方式", "支付方式", "方式", "method" };
        static readonly string[] PayReason = { "付款原因", "原因", "用途", "摘要", "事由", "reason" };
        static readonly string[] PayAttach = { "附件张数", "附件", "附件数", "张数" };
        static readonly string[] PayMadeBy = { "制单", "制单人", "经办人", "制表" };
        static readonly string[] ReimKey = { "单号", "序号", "编号", "no", "组号" };
        static readonly string[] ReimDate = { "日期", "单据日期", "报销日期", "date" };
        static readonly string[] ReimDept = { "报销部门", "部门", "dept" };
        static readonly string[] ReimItem = { "用途", "摘要", "费用项目", "项目", "内容", "item" };
        static readonly string[] ReimAmount = { "金额", "金额(元)", "金额（元）", "报销金额", "amount" };
        static readonly string[] ReimRemark = { "备注", "说明", "remark" };
        static readonly string[] ReimApplicant = { "报销人", "申请人", "经办人", "applicant" };
        static readonly string[] ReimPages = { "页数", "单据及附件共", "页" };
        static readonly string[] ReimLoan = { "原借款", "借款", "预借款", "借款金额" };
        static readonly string[] ReimRefund = { "应退余款", "退款", "应退", "余款" };

        sealed class HeaderInfo { public int index; public object[] row; }
        /// <summary>
        /// Scans at most the first 12 rows for a row where at least two non-empty cells each
        /// contain some hint. A cell counts once even if it matches several hints, so one cell
        /// mentioning both payee and amount is not enough on its own.
        /// </summary>
        static HeaderInfo FindHeader(List<object[]> rows, string[] mustHints)
        {
            for (int i = 0; i < Math.Min(rows.Count, 12); i++)
            {
                var r = rows[i];
                if (r == null || r.Length == 0) continue;
                int hit = 0;
                foreach (var c in r)
                {
                    var t = Util.NormalizeSpaces(Convert.ToString(c)); if (t.Length == 0) continue;
                    foreach (var h in mustHints)
                        if (t.Contains(h)) { hit++; break; }
                }
                // The first qualifying row wins, and parsing starts right after it; rows above it,
                // such as a title line, are ignored.
                if (hit >= 2) return new HeaderInfo { index = i, row = r };
            }
            return null;
        }

        /// <summary>
        /// The result maps an alias group's position in the params list to a header column index.
        /// Callers read columns by that position (Column(m, 5) is the sixth group), so reordering the
        /// arguments changes every lookup. A group with no match has no key.
        /// </summary>
        static Dictionary<int, int> MapColumns(object[] header, params string[][] aliases)
        {
            var map = new Dictionary<int, int>();
            for (int a = 0; a < aliases.Length; a++)
            {
                // Columns are tried left to right and the first match ends the search, so the
                // leftmost matching column wins whatever the alias order within the group. Several
                // groups may end up mapped to the same column.
                for (int i = 0; i < header.Length; i++)
                {
                    var t = Util.NormalizeSpaces(Convert.ToString(header[i]));
                    if (t.Length == 0) continue;
                    bool match = false;
                    foreach (var h in aliases[a])
                    {
                        // A match is either a case-insensitive exact match or the alias appearing
                        // anywhere in the header with spaces removed. For example, a header
                        // reading "付款日期" matches the alias "日期" by containment.
                        if (string.Equals(t, h, StringComparison.OrdinalIgnoreCase) || t.Replace(" ", "").IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0)
                        { match = true; break; }
                    }
                    if (match) { map[a] = i; break; }
                }
            }
            return map;
        }
        /// <summary>
        /// Converts a missing group into null, which every Get* helper treats as an absent cell.
        /// </summary>
        static int? Column(Dictionary<int, int> m, int key) { int v; return m.TryGetValue(key, out v) ? (int?)v : null; }

        /// <summary>
        /// A row counts as blank when every cell is null or only whitespace; such rows are skipped
        /// silently.
        /// </summary>
        static bool IsBlank(object[] row)
        {
            foreach (var c in row) if (c != null && !String.IsNullOrWhiteSpace(Convert.ToString(c))) return false;
            return true;
        }
        static string GetStr(object[] row, int? col)
        {
            // Missing column, an out-of-range index or a null cell all give an empty string rather
            // than an error.
            if (!col.HasValue || col.Value < 0 || col.Value >= row.Length || row[col.Value] == null) return "";
            var v = row[col.Value];
            // Dates are rendered as ISO-style text so date cells read as strings in a fixed
            // format.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd");
            // Whole numbers lose their decimals: a numeric cell 1 gives "1", not "0001", and
            // 3600.0 gives "3600". This uses the invariant culture so the decimal point never
            // depends on machine settings.
            if (v is double) return ((double)v).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v).Trim();
        }
        static DateTime GetDate(object[] row, int? col, DateTime def, List<string> errors, string label)
        {
            if (!col.HasValue || col.Value >= row.Length || row[col.Value] == null) return def;
            var v = row[col.Value];
            if (v is DateTime) return (DateTime)v;
            if (v is double)
            {
                var d = (double)v;
                // A numeric value in this range is treated as an OLE Automation date serial. Any
                // other number silently falls back to the default, with no error.
                if (d > 20000 && d < 60000) return DateTime.FromOADate(d);
                return def;
            }
            var s = Convert.ToString(v).Trim();
            if (String.IsNullOrEmpty(s)) return def;
            var p = Util.ParseDate(s, DateTime.MinValue);
            // Only text that Util.ParseDate rejects is reported; the row keeps the default date
            // (today, as callers pass) so processing can continue.
            if (p == DateTime.MinValue) { errors.Add(label + "格式无法识别: " + s); return def; }
            return p;
        }
        static long GetMoney(object[] row, int? col, List<string> errors, string label)
        {
            if (!col.HasValue || col.Value >= row.Length || row[col.Value] == null) return 0;
            var v = row[col.Value];
            // The double goes through decimal before scaling so binary noise does not skew the
            // cents. For example 128560.50 becomes 12856050, and 0.125 becomes 12.5, which rounds
            // away from zero to 13.
            if (v is double) return (long)Math.Round((decimal)(double)v * 100m, MidpointRounding.AwayFromZero);
            // An integer cell is taken as whole yuan, so 3 becomes 300 cents.
            if (v is long) return (long)v * 100L;
            var t = Convert.ToString(v);
            if (String.IsNullOrWhiteSpace(t)) return 0;
            var y = Util.ParseYuan(t);
            // A zero result is treated as a parse failure unless the text is literally "0" or
            // "0.00". A null errors list suppresses the message, and callers passing a throwaway
            // list discard it.
            if (y == 0m && !String.IsNullOrWhiteSpace(t) && t.Trim() != "0" && t.Trim() != "0.00")
            {
                if (errors != null) errors.Add(label + "格式无法识别: " + t);
            }
            return (long)Math.Round(y * 100m, MidpointRounding.AwayFromZero);
        }

        // ---------------------- payment ----------------------
        public static ImportResult ParsePayment(string file, AppConfig cfg)
        {
            // Only the first sheet is read, which is why the templates put the instruction sheet
            // second.
            var rows = XlsxReader.ReadFirstSheet(file);
            var res = new ImportResult();
            // Header detection needs two cells that hit payee or amount aliases.
            var hdr = FindHeader(rows, PayPayee.Concat(PayAmount).ToArray());
            if (hdr == null) throw new InvalidDataException("未找到表头。请使用系统提供的导入模板（含“日期/收款单位/金额”等列）。");
            // The argument order fixes the keys used below: 0 date, 1 form number, 2 payee, 3
            // account, 4 bank, 5 amount, 6 method, 7 reason, 8 attachments, 9 maker.
            var m = MapColumns(hdr.row, PayDate, PayNo, PayPayee, PayAccount, PayBank, PayAmount, PayMethod, PayReason, PayAttach, PayMadeBy);
            if (!m.ContainsKey(0) || !m.ContainsKey(2) || !m.ContainsKey(5))
                throw new InvalidDataException("表头缺少必需列：日期、收款单位、金额。");
            // Each non-blank row after the header becomes exactly one payment document; no
            // grouping happens here.
            for (int i = hdr.index + 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null || row.Length == 0) continue;
                if (IsBlank(row)) continue;
                var ir = new ImportRow { RowNo = i + 1, Key = "row" + i };
                var dd = ir.Doc;
                dd.Kind = "payment";
                dd.DocDate = GetDate(row, Column(m, 0), DateTime.Today, ir.Errors, "日期");
                dd.FormNo = GetStr(row, Column(m, 1));
                dd.Payee = GetStr(row, Column(m, 2));
                dd.Account = GetStr(row, Column(m, 3));
                dd.Bank = GetStr(row, Column(m, 4));
                dd.AmountCents = GetMoney(row, Column(m, 5), ir.Errors, "金额");
                dd.Method = GetStr(row, Column(m, 6));
                // Method and maker fall back to the configured defaults when the cell is blank.
                if (String.IsNullOrWhiteSpace(dd.Method)) dd.Method = cfg.PayeeMethod;
                dd.Reason = GetStr(row, Column(m, 7));
                // Attachments reuse the money parser and divide the cents by 100, truncating: "3"
                // gives 300 and then 3, "2.7" gives 270 and then 2. Parse messages for this column
                // are discarded.
                dd.AttachCount = (int)GetMoney(row, Column(m, 8), new List<string>(), "附件") / 100;
                var made = GetStr(row, Column(m, 9));
                dd.MadeBy = string.IsNullOrWhiteSpace(made) ? cfg.PayeeMadeBy : made;
                dd.Status = "draft";
                // Validation runs after parsing, so its messages follow any date or amount parse
                // errors. The row is added even when it has errors.
                ValidatePayment(ir);
                res.Rows.Add(ir);
            }
            FinalizeDocNos(res);
            return res;
        }

        /// <summary>
        /// Business checks only append messages; nothing is thrown, so one bad row never stops the
        /// import.
        /// </summary>
        static void ValidatePayment(ImportRow ir)
        {
            var d = ir.Doc;
            if (String.IsNullOrWhiteSpace(d.Payee)) ir.Errors.Add("缺少收款单位");
            if (d.AmountCents <= 0) ir.Errors.Add("金额必须大于 0");
            // The limit is in cents: 9999999999 cents is 99,999,999.99 yuan.
            if (d.AmountCents > 9999999999L) ir.Errors.Add("金额超出格式上限（￥99,999,999.99）");
            // Either bank or account alone is enough; only both blank is an error.
            if (String.IsNullOrWhiteSpace(d.Bank) && String.IsNullOrWhiteSpace(d.Account))
                ir.Errors.Add("开户行与账号至少填写一项");
        }
        /// <summary>
        /// Fills only documents without a number, building prefix, DocDate as yyyyMMdd, "-IMP" and
        /// RowNo padded to four digits. For example RowNo 5 gives the suffix "-IMP0005", and RowNo
        /// 12345 keeps all five digits.
        /// </summary>
        static void FinalizeDocNos(ImportResult res)
        {
            foreach (var ir in res.Rows)
            {
                if (String.IsNullOrEmpty(ir.Doc.DocNo))
                    ir.Doc.DocNo = DocKind.Prefix(ir.Doc.Kind) + ir.Doc.DocDate.ToString("yyyyMMdd") + "-IMP" + ir.RowNo.ToString("0000");
            }
        }

        // ---------------------- reimbursement ----------------------
        public static ImportResult ParseReimburse(string file, AppConfig cfg)
        {
            var rows = XlsxReader.ReadFirstSheet(file);
            var res = new ImportResult();
            // Header detection relies on item and amount aliases. The required groups are 3 (item)
            // and 4 (amount), by the argument order of the MapColumns call below.
            var hdr = FindHeader(rows, ReimItem.Concat(ReimAmount).ToArray());
            if (hdr == null) throw new InvalidDataException("未找到表头。请使用系统提供的导入模板（含“用途/金额”等列）。");
            // Keys: 0 key, 1 date, 2 dept, 3 item, 4 amount, 5 remark, 6 applicant, 7 pages, 8
            // loan, 9 refund.
            var mp = MapColumns(hdr.row, ReimKey, ReimDate, ReimDept, ReimItem, ReimAmount, ReimRemark, ReimApplicant, ReimPages, ReimLoan, ReimRefund);
            if (!mp.ContainsKey(3) || !mp.ContainsKey(4))
                throw new InvalidDataException("表头缺少必需列：用途、金额。");
            // Rows sharing a key merge into one document even when they are not adjacent. The
            // comparison is ordinal, so "001" and "1" stay separate.
            var groups = new Dictionary<string, ImportRow>(StringComparer.Ordinal);
            var order = new List<string>();
            for (int i = hdr.index + 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null || row.Length == 0) continue;
                if (IsBlank(row)) continue;
                var key = GetStr(row, Column(mp, 0));
                var item = GetStr(row, Column(mp, 3));
                // Item amount parse messages are discarded here. Text that cannot be read becomes
                // a zero-cent item, which the zero-item check below reports instead.
                var amt = GetMoney(row, Column(mp, 4), new List<string>(), "金额");
                // 空行跳过
                if (String.IsNullOrEmpty(key) && String.IsNullOrEmpty(item) && amt == 0) continue;
                // A row without a key becomes its own document, because the index makes the key
                // unique.
                if (String.IsNullOrEmpty(key)) key = "row" + i;
                ImportRow ir;
                // Only the first row of a group sets date, department, applicant, remark, pages,
                // loan and refund; those cells on later rows of the same key are ignored.
                if (!groups.TryGetValue(key, out ir))
                {
                    ir = new ImportRow { RowNo = i + 1, Key = key };
                    var dd = ir.Doc;
                    dd.Kind = "reimburse";
                    dd.DocDate = GetDate(row, Column(mp, 1), DateTime.Today, ir.Errors, "日期");
                    dd.Dept = GetStr(row, Column(mp, 2));
                    if (String.IsNullOrWhiteSpace(dd.Dept)) dd.Dept = cfg.ReimburseDept;
                    dd.Applicant = GetStr(row, Column(mp, 6)); if (String.IsNullOrWhiteSpace(dd.Applicant)) dd.Applicant = cfg.ReimburseApplicant;
                    dd.Remark = GetStr(row, Column(mp, 5));
                    var pg = (int)(GetMoney(row, Column(mp, 7), new List<string>(), "页数") / 100);
                    // Pages use the money parser divided by 100, and anything below 1 becomes 1.
                    dd.Pages = pg > 0 ? pg : 1;
                    dd.LoanCents = GetMoney(row, Column(mp, 8), new List<string>(), "原借款");
                    dd.RefundCents = GetMoney(row, Column(mp, 9), new List<string>(), "应退余款");
                    dd.MadeBy = cfg.ReimburseMadeBy;
                    dd.Status = "draft";
                    groups[key] = ir; order.Add(key);
                    res.Rows.Add(ir);
                }
                // A row adds an item when it has text or a non-zero amount. For example, the
                // template's three "001" rows become one document with items of 136.00, 756.00 and
                // 428.00.
                if (!String.IsNullOrWhiteSpace(item) || amt != 0)
                    ir.Doc.Items.Add(new DocItem(item, amt));
            }
            // 校验
            foreach (var ir in res.Rows)
            {
                var d = ir.Doc;
                // A group with no items gets one message and skips the remaining checks, keeping
                // its zero amount.
                if (d.Items.Count == 0) { ir.Errors.Add("缺少用途明细"); continue; }
                d.AmountCents = d.Items.Sum(i => i.Cents);   // 合计以明细为准
                // Continuing the "001" example, the item sum is 13600 + 75600 + 42800 = 132000
                // cents. A zero item is only reported when the total itself is positive.
                bool anyZero = d.Items.Any(i => i.Cents == 0);
                if (d.AmountCents <= 0) ir.Errors.Add("金额合计必须大于 0");
                else if (anyZero) ir.Errors.Add("存在金额为 0 的明细行");
                // The limit of five items per document is enforced as an error rather than by
                // splitting the group.
                if (d.Items.Count > 5) ir.Errors.Add("一张报销单最多 5 行明细，当前 " + d.Items.Count + " 行");
                // Department is checked after the configured fallback, so this fires only when
                // both the cell and the config are empty.
                if (String.IsNullOrEmpty(d.Dept)) ir.Errors.Add("缺少报销部门");
            }
            FinalizeDocNos(res);
            return res;
        }

        // ---------------------- templates ----------------------
        public static void WritePaymentTemplate(string file)
        {
            var w = new XlsxWriter.Sheet { Name = "付款申请单" };
            // Header texts are chosen to satisfy the payment alias groups, and Widths pairs with
            // Headers by position. The data sheet is passed first because the parser reads only
            // the first sheet.
            w.Headers = new List<string> { "日期", "字号", "收款单位", "账号", "开户行", "金额(元)", "付款方式", "付款原因", "附件张数", "制单" };
            w.Widths = new int[] { 12, 8, 30, 24, 26, 14, 12, 34, 10, 10 };
            w.Rows.Add(new object[] { DateTime.Today, "0001", "苏州华辰精密机械有限公司", "3205 0123 4567 8901 234", "中国银行苏州工业园区支行", 128560.50, "电汇", "采购数控刀具一批，合同 HX-2026-118", 3, "张三" });
            w.Rows.Add(new object[] { DateTime.Today, "0002", "无锡恒泰物流有限公司", "6222 0011 2233 4455", "工商银行无锡分行", 3600.00, "支票", "10 月份物流运费", 1, "张三" });
            // The instruction sheet is passed second, so importing a filled template never reads
            // it as data.
            var w2 = new XlsxWriter.Sheet { Name = "填写说明" };
            w2.Headers = new List<string> { "列名", "说明", "示例" };
            w2.Widths = new int[] { 16, 60, 30 };
            w2.Rows.Add(new object[] { "日期", "必填。支持 2026-11-28 / 2026/11/28 / Excel 日期格式", "2026-11-28" });
            w2.Rows.Add(new object[] { "字号", "可选。对应单据右上角“字 号”栏，不填则留空打印", "0001" });
            w2.Rows.Add(new object[] { "收款单位", "必填，全称", "苏州华辰精密机械有限公司" });
            w2.Rows.Add(new object[] { "账号", "开户行与账号至少填一项", "3205 0123 4567 8901 234" });
            w2.Rows.Add(new object[] { "开户行", "银行全称", "中国银行苏州工业园区支行" });
            w2.Rows.Add(new object[] { "金额(元)", "必填，可带千分位或￥符号，最大 99,999,999.99", "128560.50" });
            w2.Rows.Add(new object[] { "付款方式", "电汇/支票/现金/承兑/微信/支付宝/其他，可多选，用 | 分隔；留空取默认值", "电汇" });
            w2.Rows.Add(new object[] { "付款原因", "对应表内“付款原因”栏，可较长，打印自动换行", "采购数控刀具一批" });
            w2.Rows.Add(new object[] { "附件张数", "整数，留空为 0", "3" });
            w2.Rows.Add(new object[] { "制单", "制单人姓名，仅存档记录，不打印", "张三" });
            w2.Rows.Add(new object[] { "提示", "第一行表头请勿删除；从第 3 行开始填写数据；每行生成一张付款申请单", "" });
            XlsxWriter.Write(file, new[] { w, w2 });
        }

        public static void WriteReimburseTemplate(string file)
        {
            var w = new XlsxWriter.Sheet { Name = "费用报销单" };
            // Headers line up with the reimbursement alias groups in the same key order used by
            // ParseReimburse.
            w.Headers = new List<string> { "单号", "日期", "报销部门", "用途", "金额(元)", "备注", "报销人", "页数", "原借款", "应退余款" };
            w.Widths = new int[] { 10, 12, 14, 34, 14, 24, 10, 8, 12, 12 };
            w.Rows.Add(new object[] { "001", DateTime.Today, "生产部", "差旅费（苏州—上海 高铁）", 136.00, "已核验发票", "李四", 2, 2000.00, 45.80 });
            // Continuation rows repeat only the key, item and amount, with other cells null,
            // showing how items join the first row's document.
            w.Rows.Add(new object[] { "001", null, null, "住宿费（2 晚）", 756.00, null, null, null, null, null });
            w.Rows.Add(new object[] { "001", null, null, "业务招待费", 428.00, null, null, null, null, null });
            w.Rows.Add(new object[] { "002", DateTime.Today, "行政部", "办公用品采购", 320.00, "", "王五", 1, 0, 0 });
            var w2 = new XlsxWriter.Sheet { Name = "填写说明" };
            w2.Headers = new List<string> { "列名", "说明", "示例" };
            w2.Widths = new int[] { 16, 62, 30 };
            w2.Rows.Add(new object[] { "单号", "同一张报销单的多行明细填写相同单号（如 001）；不同单号生成不同的报销单。", "001" });
            w2.Rows.Add(new object[] { "日期", "同一单号只需第一行填写，后续行可留空", "2026-11-28" });
            w2.Rows.Add(new object[] { "报销部门", "同一单号只需第一行填写或留空取默认部门", "生产部" });
            w2.Rows.Add(new object[] { "用途", "必填，明细内容。一张单最多 5 行，超出的请拆分成多个单号", "差旅费（苏州—上海 高铁）" });
            w2.Rows.Add(new object[] { "金额(元)", "必填，单行金额", "136.00" });
            w2.Rows.Add(new object[] { "备注", "打印在“备注”栏，可留空", "已核验发票" });
            w2.Rows.Add(new object[] { "报销人", "仅存档，不打印（签字栏留空手签）", "李四" });
            w2.Rows.Add(new object[] { "页数", "对应“单据及附件共 N 页”，留空为 1", "2" });
            w2.Rows.Add(new object[] { "原借款", "原借款金额，留空为 0", "2000.00" });
            w2.Rows.Add(new object[] { "应退余款", "应退余款金额，留空为 0", "45.80" });
            w2.Rows.Add(new object[] { "提示", "第一行表头请勿删除；从第 3 行开始填写数据；合计自动计算", "" });
            XlsxWriter.Write(file, new[] { w, w2 });
        }

        public static string EnsureTemplates(string dir)
        {
            // CreateDirectory succeeds when the folder already exists.
            Directory.CreateDirectory(dir);
            var p1 = Path.Combine(dir, "付款申请单-导入模板.xlsx");
            var p2 = Path.Combine(dir, "费用报销单-导入模板.xlsx");
            // Templates are written only when absent, so existing files, including edited ones,
            // are left untouched.
            if (!File.Exists(p1)) WritePaymentTemplate(p1);
            if (!File.Exists(p2)) WriteReimburseTemplate(p2);
            return dir;
        }
    }
}

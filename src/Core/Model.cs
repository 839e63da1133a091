/*
 * Defines the in-memory record of one form and the small lookup tables that turn its kind and
 * status codes into display text. DocData carries the fields of both form kinds, with amounts held
 * as whole cents, and its Clone gives each copy its own item list. The filter and statistics
 * classes are plain holders for query input and results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PiaojuPrint.Core
{
    /// <summary>一张单据：付款申请单（payment）或费用报销单（reimburse）。金额一律以分计。</summary>
    public class DocData
    {
        public long Id;
        /// <summary>
        /// Any value other than reimburse is treated as a payment form by DocKind and by the
        /// renderer.
        /// </summary>
        public string Kind = "payment";
        public string DocNo = "";
        public DateTime DocDate = DateTime.Today;
        public string Status = "draft";

        // --- 付款申请单 ---
        public string FormNo = "";
        public string Payer = "";
        public string Payee = "";
        public string Account = "";
        public string Bank = "";
        public long AmountCents;
        /// <summary>付款方式，多选时以“|”连接，如“电汇|支票”。</summary>
        public string Method = "";
        public string Reason = "";
        public int AttachCount;

        // --- 费用报销单 ---
        public string Dept = "";
        public string Applicant = "";
        public int Pages = 1;
        public long LoanCents;
        public long RefundCents;
        public string Remark = "";
        /// <summary>
        /// Reimbursement detail lines. When the list is non-empty, the renderer uses their sum for
        /// the total instead of AmountCents.
        /// </summary>
        public List<DocItem> Items = new List<DocItem>();

        // --- 存档 ---
        public string Summary = "";
        public string MadeBy = "";
        public int PrintCount;
        public string LastPrintedAt = "";
        public string CreatedAt = "";
        public string UpdatedAt = "";

        /// <summary>明细合计（分）。</summary>
        public long ComputedAmountCents() { return Items.Sum(i => i.Cents); }

        /// <summary>付款方式中是否含有 m（按“|”拆分后逐项比较）。</summary>
        public bool HasMethod(string m)
        {
            if (string.IsNullOrEmpty(Method) || string.IsNullOrEmpty(m)) return false;
            // Each part is trimmed, so a stored value such as 电汇 | 支票 still matches 支票. An empty
            // Method or an empty m gives false.
            return Method.Split('|').Any(x => x.Trim() == m.Trim());
        }

        /// <summary>深拷贝（明细逐行复制）。</summary>
        public DocData Clone()
        {
            // MemberwiseClone leaves Items shared, so a new list of new DocItem objects replaces
            // it. The other fields are strings or values and need no copy.
            var d = (DocData)MemberwiseClone();
            d.Items = Items.Select(i => new DocItem(i.Text, i.Cents)).ToList();
            return d;
        }
    }

    public class DocItem
    {
        public string Text = "";
        public long Cents;
        /// <summary>
        /// A null text is stored as an empty string.
        /// </summary>
        public DocItem(string text, long cents) { Text = text ?? ""; Cents = cents; }
    }

    public static class DocKind
    {
        public static string Name(string kind) { return kind == "reimburse" ? "费用报销单" : "付款申请单"; }
        public static string ShortName(string kind) { return kind == "reimburse" ? "报销" : "付款"; }
        /// <summary>单号前缀：付款 FK、报销 BX。</summary>
        public static string Prefix(string kind) { return kind == "reimburse" ? "BX" : "FK"; }
    }

    public static class DocStatus
    {
        public static readonly string[] All = { "draft", "printed", "approved", "paid", "archived" };
        public static string Name(string status)
        {
            switch (status)
            {
                case "draft": return "草稿";
                case "printed": return "已打印";
                case "approved": return "已审批";
                case "paid": return "已付款";
                case "archived": return "已归档";
                // Unknown codes are shown as they are, and null becomes an empty string.
                default: return status ?? "";
            }
        }
    }

    /// <summary>单据查询条件；空值表示不限。</summary>
    public class DocFilter
    {
        public string Kind;
        public DateTime? From;
        public DateTime? To;
        public string Status;
        public string Keyword;
        public int Limit;
    }

    public class MonthStat
    {
        public string Month = "";   // yyyy-MM
        public int Count;
        public long PayCents;
        public long ReimbCents;
        /// <summary>
        /// Sum of both kinds in cents. For example, 12000 payment cents and 3550 reimbursement
        /// cents give 15550.
        /// </summary>
        public long Total { get { return PayCents + ReimbCents; } }
    }

    public class StatRow
    {
        public string Key = "";
        public int Count;
        public long Cents;
    }
}

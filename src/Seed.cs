/*
 * Writes demo payment and reimbursement documents into AppDb, and can clear all document data.
 * SeedDemo takes every value from one Random with a fixed seed, so a given count on a given day
 * gives the same documents. The object initializers draw values in field order, so reordering
 * fields or adding a draw shifts every later value. ClearAll deletes everything in one transaction
 * and calls BumpRevision only after the commit.
 */
using System;
using System.Linq;
using PiaojuPrint.Core;

namespace PiaojuPrint
{
    /// <summary>
    /// 开发/演示用：批量造一些付款单与报销单，方便看模块之间的关联。
    /// 随机但可复现（固定种子）。
    /// </summary>
    internal static class Seed
    {
        /// <summary>
        /// Payees, Banks and PayReasons are read with one shared index, so entry i of each belongs
        /// together, and the three arrays must stay the same length.
        /// </summary>
        static readonly string[] Payees =
        {
            "苏州华辰精密机械有限公司","无锡恒泰物流有限公司","上海瑞卓电子科技有限公司",
            "常州新阳包装材料厂","杭州万隆办公设备有限公司","昆山协作精密五金厂","南京启明信息技术有限公司",
        };
        static readonly string[] Banks =
        {
            "中国银行苏州工业园区支行","工商银行无锡分行","招商银行上海张江支行","农业银行常州新北支行",
            "建设银行杭州西湖支行","交通银行昆山分行","浦发银行南京分行",
        };
        static readonly string[] PayReasons =
        {
            "采购数控刀具一批，合同 HX-2026-118","10 月份物流运费结算（月结）","电子元件采购款（第 3 批）",
            "包装材料款（9 月）","办公设备采购（打印机、碎纸机）","五金件外协加工费","年度系统维护服务费",
        };
        static readonly string[] Depts = { "生产部","技术部","销售部","采购部","行政部","质检部" };
        static readonly string[] Applicants = { "李四","王五","赵六","孙七","周八" };
        static readonly string[] Purposes =
        {
            "差旅费（苏州—上海 高铁）","住宿费（2 晚）","业务招待费","办公用品采购",
            "市内交通费","培训费","会议费","快递费","通讯费","零星采购",
        };
        static readonly string[] Methods = { "电汇","支票","现金","承兑","微信","支付宝" };

        /// <summary>造 count 张演示单据,返回实际写入条数。</summary>
        public static int SeedDemo(AppDb db, int count = 48)
        {
            if (db == null) throw new InvalidOperationException("数据库未打开。");
            var rnd = new Random(20261128);
            DateTime end = DateTime.Today;

            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // 日期往过去散：幂次拉长,近几天多、越往前越少。
                int daysBack = (int)(Math.Pow(rnd.NextDouble(), 1.5) * 330);
                // NextDouble is below 1, so daysBack is 0 to 329; a draw of 0.25 gives 0.125 ×
                // 330, which truncates to 41 days back.
                DateTime d = end.AddDays(-daysBack);
                // With the default of 48, i = 0, 3, …, 45 give 16 reimbursements and the other 32
                // are payments.
                bool pay = i % 3 != 0; // 约 2/3 付款单,1/3 报销单
                if (pay)
                {
                    int pi = rnd.Next(Payees.Length);
                    // Amount example: 250 × 10000 + 37 × 100 + 5 = 2503705 cents. Status draws
                    // indices 1 to 4 of DocStatus.All, never 0. The method index is drawn only
                    // when the one-in-ten combined case misses.
                    var p = new DocData
                    {
                        Kind = "payment",
                        DocDate = d,
                        FormNo = (i + 1).ToString("0000"),
                        Payee = Payees[pi],
                        Bank = Banks[pi],
                        Account = "62" + rnd.Next(1000, 9999) + " " + rnd.Next(1000, 9999) + " " + rnd.Next(1000, 9999),
                        AmountCents = rnd.Next(12, 4200) * 10000L + rnd.Next(0, 99) * 100L + rnd.Next(0, 100),
                        AttachCount = rnd.Next(1, 7),
                        Method = rnd.Next(10) == 0 ? "电汇|支票" : Methods[rnd.Next(Methods.Length)],
                        Reason = PayReasons[pi],
                        Status = DocStatus.All[rnd.Next(1, 5)],
                        MadeBy = "张三",
                        Summary = "付款",
                    };
                    // The number is taken for the document's own date and must be set before
                    // SaveDoc.
                    p.DocNo = db.NextDocNo("payment", d);
                    db.SaveDoc(p);
                }
                else
                {
                    var r = new DocData
                    {
                        Kind = "reimburse",
                        DocDate = d,
                        Dept = Depts[rnd.Next(Depts.Length)],
                        Pages = rnd.Next(1, 5),
                        Applicant = Applicants[rnd.Next(Applicants.Length)],
                        // 多数无借款；有借款则退款 = 借款 − 报销。
                        LoanCents = rnd.Next(0, 5) == 0 ? rnd.Next(1, 6) * 50000L : 0L,
                        Status = DocStatus.All[rnd.Next(1, 5)],
                        MadeBy = "张三",
                        Remark = rnd.Next(3) == 0 ? "已核验发票与行程单" : "",
                    };
                    // Each reimbursement gets 1 to 4 distinct purposes; the redraw loop ends
                    // because at most 4 of the 10 purposes are ever taken.
                    int n = rnd.Next(1, 5);
                    var used = new System.Collections.Generic.HashSet<string>();
                    for (int k = 0; k < n; k++)
                    {
                        string purpose = Purposes[rnd.Next(Purposes.Length)];
                        while (!used.Add(purpose)) purpose = Purposes[rnd.Next(Purposes.Length)];
                        r.Items.Add(new DocItem(purpose, rnd.Next(35, 1600) * 100L));
                    }
                    r.AmountCents = r.Items.Sum(x => x.Cents);
                    // Example: a loan of 100000 and items of 75000 give a refund of 25000. Items
                    // above the loan give 0, and without a loan RefundCents is not set here.
                    if (r.LoanCents > 0) r.RefundCents = Math.Max(0L, r.LoanCents - r.AmountCents);
                    r.DocNo = db.NextDocNo("reimburse", d);
                    db.SaveDoc(r);
                }
                made++;
            }
            return made;
        }

        /// <summary>
        /// [运维] 清空全部业务数据（单据 / 明细 / 打印日志），并重置自增主键。返回清掉的单据张数。
        /// </summary>
        public static int ClearAll(AppDb db)
        {
            // The count is read before the transaction, so the return value is the number of
            // documents before deletion; a null scalar counts as 0.
            object o = db.Raw.Scalar("SELECT COUNT(*) FROM doc");
            int n = o == null ? 0 : (int)Convert.ToInt64(o);
            db.Raw.Begin();
            try
            {
                db.Raw.Execute("DELETE FROM doc_item");
                db.Raw.Execute("DELETE FROM print_log");
                db.Raw.Execute("DELETE FROM doc");
                // 重置自增主键。
                db.Raw.Execute("DELETE FROM sqlite_sequence WHERE name IN ('doc','doc_item','print_log')");
                db.Raw.Commit();
            }
            catch
            {
                // Any failure undoes the whole clear and rethrows, so BumpRevision is skipped.
                db.Raw.Rollback();
                throw;
            }
            db.BumpRevision();
            return n;
        }
    }
}

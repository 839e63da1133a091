/*
 * Holds the editable print layouts for the two form kinds and stores them as JSON under the
 * per-user data directory. Each layout owns a FormStyle with the shared title, font and line
 * settings. Its Clone copies that style and the arrays, so edits to a copy do not reach the
 * original. TemplateStore binds a saved file over a fresh default layout. It falls back to another
 * default when the file fails to load or carries a different style version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PiaojuPrint.Core
{
    /// <summary>两种单据共用的版面风格（毫米 / 磅）。页边距属于打印机预设，不在模板中。</summary>
    public class FormStyle
    {
        public double OffsetX = 0, OffsetY = 0;     // 版面内微调
        public double LineWidth = 0.3;
        public double FontScale = 1.0;
        public double TitleSize = 22, LabelSize = 10.5, ValueSize = 11, SignSize = 10.5;
        public bool ShowTitle = true, ShowUnderline = true, ShowSignatures = true, ShowDate = true;
        public string TitleText = "";
        /// <summary>墨迹安全框内边距：全部墨迹落在 240×140 页面内缩此值的框内。</summary>
        public double SafeInsetMm = 10;
        /// <summary>
        /// Compared with the Version stored in a saved template. A template file holding a
        /// different value is discarded in favour of the defaults.
        /// </summary>
        public string Version = "2.0";
    }

    /// <summary>付款申请单版面（默认即 240×140 设计稿）。</summary>
    public class PaymentLayout
    {
        public FormStyle Style = new FormStyle { TitleText = "付款申请单" };
        /// <summary>
        /// Table frame in millimetres on the 240 by 140 page. Row heights come from TableHeight
        /// split evenly, so with six rows each is about 14.67 mm before RowExtra is added.
        /// </summary>
        public double TableLeft = 32, TableTop = 30, TableWidth = 196, TableHeight = 88;
        public double LabelColW = 22;
        public double RightColW = 62;
        /// <summary>右栏“付款原因 / 审批意见”的分隔线，距表格上边（mm）。</summary>
        public double ApprovalDivider = 42;
        /// <summary>附件行的分隔线，距表格左边（mm）。</summary>
        public double AttachDivider = 70;
        /// <summary>分位格起点（距金额栏左边）与间距（mm）。</summary>
        public double AmountLabelStart = 28, AmountLabelPitch = 8;
        public string AmountRowMode = "words";      // words | digits | both
        public string AmountWordsPrefix = "人民币（大写）";
        public bool ShowAmountShade = true, ShowAmountDigits = true, ShowSerialNo = true;
        public bool ShowPayerHeader = true;
        public string PayerHeaderPrefix = "付款单位：";
        public bool ShowCheckBoxes = true;
        public bool ShowCompanyMark = true;
        public string CompanyMark = "";
        /// <summary>行高微调：收款单位、账号、开户行、金额、附件、付款方式。</summary>
        public double[] RowExtra = new double[6];
        public string[] Methods = { "电汇", "支票", "现金", "承兑", "微信", "支付宝", "其他" };

        public PaymentLayout Clone()
        {
            // MemberwiseClone shares the reference fields, so the style and both arrays are
            // replaced with copies below. Strings are immutable and need no copy.
            var p = (PaymentLayout)MemberwiseClone();
            p.Style = CopyStyle(Style);
            p.RowExtra = (double[])RowExtra.Clone();
            p.Methods = (string[])Methods.Clone();
            return p;
        }

        internal static FormStyle CopyStyle(FormStyle s)
        {
            var c = new FormStyle();
            // Copies every public field by reflection, so a field added to FormStyle is carried
            // over without changing this method.
            foreach (var f in typeof(FormStyle).GetFields()) f.SetValue(c, f.GetValue(s));
            return c;
        }
    }

    /// <summary>费用报销单版面（默认即 240×140 设计稿）。</summary>
    public class ReimburseLayout
    {
        public FormStyle Style = new FormStyle { TitleText = "费用报销单" };
        public double TableLeft = 32, TableTop = 30, TableWidth = 196, TableHeight = 88;
        public double ColUseW = 72, ColAmountW = 30, ColNoteW = 12, ColReviewW = 38, ColLeaderLabelW = 8;
        public bool ShowBindLine = true, ShowAmountWords = true, ShowPositionMarks = false;
        public bool ShowSerialNoPages = true, ShowReviewText = true;
        /// <summary>行高微调：表头、明细 1–5、合计。</summary>
        public double[] RowExtra = new double[7];

        public ReimburseLayout Clone()
        {
            var r = (ReimburseLayout)MemberwiseClone();
            r.Style = PaymentLayout.CopyStyle(Style);
            r.RowExtra = (double[])RowExtra.Clone();
            return r;
        }
    }

    /// <summary>模板存取：AppRoot\templates 下的 JSON；没有保存过或版本不符时用默认版面。</summary>
    public static class TemplateStore
    {
        public static PaymentLayout ScreenDefaultPayment() { return new PaymentLayout(); }
        public static ReimburseLayout ScreenDefaultReimburse() { return new ReimburseLayout(); }

        public static PaymentLayout LoadPayment()
        {
            var p = ScreenDefaultPayment();
            // When Load reports failure, the partly bound instance is dropped and a fresh default
            // is returned, so a half-applied template never reaches the caller.
            return Load(p, p.Style) ? p : ScreenDefaultPayment();
        }

        public static ReimburseLayout LoadReimburse()
        {
            var r = ScreenDefaultReimburse();
            return Load(r, r.Style) ? r : ScreenDefaultReimburse();
        }

        static bool Load(object layout, FormStyle style)
        {
            string file = Path(layout);
            // Having no saved file counts as success, and the caller keeps the untouched default.
            if (!File.Exists(file)) return true;
            try
            {
                var d = Json.ParseObject(File.ReadAllText(file, Encoding.UTF8));
                // A file whose Style.Version differs from the current default is rejected as a
                // whole rather than merged. The value 1.0 is passed as the fallback version.
                if (d == null || Json.Str(Json.Obj(d, "Style"), "Version", "1.0") != style.Version) return false;
                JsonBinder.FromDict(layout, d);
                JsonBinder.FromDict(style, Json.Obj(d, "Style"));
                return true;
            }
            catch (Exception ex) { Util.Log("template", file + ": " + ex.Message); return false; }
        }

        public static void Save(object layout)
        {
            string file = Path(layout);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, Json.Stringify(layout, true), new UTF8Encoding(false));
        }

        /// <summary>模板文件路径（按版面类型）。</summary>
        public static string Path(object layout)
        {
            return System.IO.Path.Combine(Util.AppRoot, "templates", (layout is ReimburseLayout ? "reimburse" : "payment") + ".json");
        }
    }
}

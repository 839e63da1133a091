/*
 * Turns one form into a full-page image and draws both form kinds in millimetre coordinates.
 * PageRender builds a white 240 by 140 mm bitmap, shifts the drawing by the style offset and hands
 * the canvas to Renderers.DrawPage, which picks the payment or reimbursement routine. Each routine
 * places the title and date, derives row tops from the table height plus per-row adjustments,
 * draws the grid, fills the cells and ends with the signature row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace PiaojuPrint.Core
{
    /// <summary>把一张单据按版面画成 240×140mm 的整页位图（预览、PDF、图片导出共用）。</summary>
    public static class PageRender
    {
        /// <summary>
        /// The caller owns the returned bitmap and must dispose it. The Graphics and canvas are
        /// disposed inside, so drawing is finished on return. At 300 dpi, with 25.4 mm per inch,
        /// the page comes to about 2835 by 1654 px.
        /// </summary>
        public static Bitmap Render(string kind, object layout, DocData doc, double dpi)
        {
            var bmp = new Bitmap((int)Math.Round(Units.MmToPx(240, dpi)), (int)Math.Round(Units.MmToPx(140, dpi)));
            bmp.SetResolution((float)dpi, (float)dpi);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var c = new Canvas(g, Units.PxPerMm(dpi)))
            {
                g.Clear(Color.White);
                // The offset transform must be set before DrawPage so that every element, header
                // and signatures included, moves together.
                ApplyOffset(c, GetStyle(layout));
                Renderers.DrawPage(c, kind, layout, doc);
            }
            return bmp;
        }

        public static void SavePng(string kind, object layout, DocData doc, string path, double dpi = 300)
        {
            using (var bmp = Render(kind, layout, doc, dpi)) bmp.Save(path, ImageFormat.Png);
        }

        public static FormStyle GetStyle(object layout)
        {
            if (layout is PaymentLayout) return ((PaymentLayout)layout).Style;
            if (layout is ReimburseLayout) return ((ReimburseLayout)layout).Style;
            return null;
        }

        /// <summary>版面内微调：整体平移 OffsetX / OffsetY 毫米。</summary>
        public static void ApplyOffset(Canvas c, FormStyle style)
        {
            if (c == null || style == null) return;
            c.G.TranslateTransform(c.Px(style.OffsetX), c.Px(style.OffsetY));
        }
    }

    /// <summary>两种单据的绘制（毫米坐标，240×140 设计页）。</summary>
    public static class Renderers
    {
        public static void DrawPage(Canvas c, string kind, object layout, DocData d)
        {
            // A null document is replaced by an empty one, and a layout of the wrong type by the
            // default for the kind, so a blank form can still be drawn. Any kind other than
            // reimburse draws the payment form.
            d = d ?? new DocData { Kind = kind };
            if (kind == "reimburse") Reimburse(c, layout as ReimburseLayout ?? TemplateStore.ScreenDefaultReimburse(), d);
            else Payment(c, layout as PaymentLayout ?? TemplateStore.ScreenDefaultPayment(), d);
        }

        static FontSpec Font(FormStyle s, string family, double pt, bool bold = false)
        {
            // For example, 10.5 pt with FontScale 1.2 gives 12.6 pt. A scale of zero or below
            // leaves sizes unchanged.
            return new FontSpec(family, pt * (s.FontScale > 0 ? s.FontScale : 1), bold);
        }

        /// <summary>标题（可带双下划线）与日期行。</summary>
        static void Header(Canvas c, FormStyle s, double cx, DocData d)
        {
            if (s.ShowDate) c.Text(d.DocDate.ToString("yyyy 年 MM 月 dd 日"), cx, 25.5, Font(s, "宋体", s.LabelSize));
            if (!s.ShowTitle || string.IsNullOrEmpty(s.TitleText)) return;
            // Title width is estimated from the character count, with a minimum of 30 mm. For a
            // five-character title at size 22 it is 5 × 22 × 0.62 = 68.2 mm, and the characters
            // are spread evenly across that span.
            double w = Math.Max(30, s.TitleText.Length * s.TitleSize * 0.62);
            c.Justify(s.TitleText, cx - w / 2, cx + w / 2, 14, Font(s, "宋体", s.TitleSize, true));
            if (!s.ShowUnderline) return;
            c.Line(cx - w / 2 - 3, 19.2, cx + w / 2 + 3, 19.2, 0.3);
            c.Line(cx - w / 2 - 3, 20.0, cx + w / 2 + 3, 20.0, 0.3);
        }

        /// <summary>各行上边线：基础行高 = 表格高度 / 行数，再加各行微调；返回 n + 1 个 y 值。</summary>
        static double[] RowTops(double y0, double height, double[] extra, int n)
        {
            var top = new double[n + 1];
            top[0] = y0;
            // A missing or short extra array adds nothing to the remaining rows. For example,
            // height 88, n 6 and extra[3] = 2 give rows of about 14.67 mm with row 3 at 16.67 mm.
            // Then top[6] is y0 + 90, and a frame drawn to top[n] grows by 2 mm.
            for (int i = 0; i < n; i++) top[i + 1] = top[i] + height / n + (extra != null && i < extra.Length ? extra[i] : 0);
            return top;
        }

        static void Signatures(Canvas c, FormStyle s, double x0, double x1, string[] labels)
        {
            if (!s.ShowSignatures) return;
            var f = Font(s, "宋体", s.SignSize);
            // The width is split into equal slots, one per label. Each underline starts 1 mm after
            // the label's measured width and stops 4 mm before the end of its slot, capped at x1.
            double step = (x1 - x0) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                double x = x0 + i * step;
                c.TextAt(labels[i], x, 126.5, f);
                double lx = x + c.Measure(labels[i], f) / c.S + 1;
                c.Line(lx, 129.2, Math.Min(x + step - 4, x1), 129.2, 0.2);
            }
        }

        // ------------------------------ 付款申请单 ------------------------------
        static void Payment(Canvas c, PaymentLayout L, DocData d)
        {
            FormStyle s = L.Style;
            var lab = Font(s, "宋体", s.LabelSize);
            var val = Font(s, "楷体", s.ValueSize);
            var small = Font(s, "宋体", s.LabelSize * 0.72);
            double x0 = L.TableLeft, x1 = L.TableLeft + L.TableWidth, y0 = L.TableTop;
            double cx = (x0 + x1) / 2;
            Header(c, s, cx, d);
            if (L.ShowPayerHeader && !string.IsNullOrWhiteSpace(d.Payer)) c.TextAt(L.PayerHeaderPrefix + d.Payer, x0, 25.5, lab);
            if (L.ShowSerialNo) c.TextRight("字 号：" + (string.IsNullOrEmpty(d.FormNo) ? "　　　　" : d.FormNo), x1, 25.5, lab);

            double[] top = RowTops(y0, L.TableHeight, L.RowExtra, 6);
            double[] h = top.Skip(1).Select((y, i) => y - top[i]).ToArray();
            double y1 = top[6];
            double vx = x0 + L.LabelColW, rx = x1 - L.RightColW;

            // An empty CompanyMark falls back to the application-wide text from AppConfig. The
            // mark is written vertically 6 mm left of the table.
            string mark = string.IsNullOrWhiteSpace(L.CompanyMark) ? AppConfig.Current.LeftMarkText : L.CompanyMark;
            if (L.ShowCompanyMark && !string.IsNullOrWhiteSpace(mark)) c.Vertical(mark.Trim(), x0 - 6, y0 + 4, y1 - 4, lab);

            if (L.ShowAmountShade) c.HatchRect(vx, top[3], rx - vx, h[3], c.Shade);
            c.Rect(x0, y0, x1 - x0, y1 - y0, s.LineWidth);
            double thin = s.LineWidth * 0.7;
            c.Line(vx, y0, vx, y1, thin);
            c.Line(rx, y0, rx, y1, thin);
            // Row lines stop at rx, leaving the right column as one tall cell that only the
            // approval divider splits.
            for (int i = 1; i < 6; i++) c.Line(x0, top[i], rx, top[i], thin);
            double ad = y0 + L.ApprovalDivider;
            c.Line(rx, ad, x1, ad, thin);

            string[] names = { "收款单位", "账　　号", "开 户 行", "金　　额", "附　　件", "付款方式" };
            for (int i = 0; i < 6; i++) c.Justify(names[i], x0 + 2.5, x0 + L.LabelColW - 2.5, top[i] + h[i] / 2, lab);
            c.TextAt(d.Payee, vx + 3, top[0] + h[0] / 2, val);
            c.TextAt(d.Account, vx + 3, top[1] + h[1] / 2, val);
            c.TextAt(d.Bank, vx + 3, top[2] + h[2] / 2, val);
            AmountRow(c, L, d, vx, rx, top[3], h[3], val, small);

            // 附件：张数 | 小写金额
            double axd = x0 + L.AttachDivider;
            c.Line(axd, top[4], axd, top[5], thin);
            c.TextRight((d.AttachCount > 0 ? d.AttachCount.ToString() : "") + "  张", axd - 4, top[4] + h[4] / 2, val);
            // The lower-case amount goes in the attachment row only in words mode, because the
            // digits and both modes already show the amount in the position grid. A zero or
            // negative amount leaves it out.
            if (L.ShowAmountDigits && L.AmountRowMode != "digits" && L.AmountRowMode != "both" && d.AmountCents > 0)
                c.TextAt("小写：￥" + AmountText.LowerAmount(d.AmountCents), axd + 3, top[4] + h[4] / 2, val);

            // 付款方式：复选框，可多选
            double my = top[5] + h[5] / 2;
            if (L.ShowCheckBoxes)
            {
                double mx = vx + 3;
                foreach (string m in L.Methods ?? new string[0])
                {
                    c.CheckBox(mx, my - 1.5, 3, d.HasMethod(m));
                    c.TextAt(m, mx + 4, my, lab);
                    // Each option takes a 3 mm box, a 1 mm gap, the label width and 3.5 mm of
                    // spacing before the next box. A null Methods list draws no boxes.
                    mx += 4 + c.Measure(m, lab) / c.S + 3.5;
                }
            }
            else c.TextAt((d.Method ?? "").Replace("|", "、"), vx + 3, my, val);

            // 右栏：付款原因 / 审批意见
            c.TextAt("付款原因：", rx + 2, y0 + 4, lab);
            c.TextBox(d.Reason, rx + 2, y0 + 7.5, L.RightColW - 4, ad - y0 - 9, val, StringAlignment.Near, StringAlignment.Near, null, true);
            c.TextAt("审批意见：", rx + 2, ad + 4, lab);

            Signatures(c, s, x0, x1, new[] { "审批：", "财务：", "出纳：", "经办人：" });
        }

        static void AmountRow(Canvas c, PaymentLayout L, DocData d, double vx, double rx, double y, double h, FontSpec val, FontSpec small)
        {
            string mode = L.AmountRowMode == "digits" || L.AmountRowMode == "both" ? L.AmountRowMode : "words";
            string words = (L.AmountWordsPrefix ?? "") + (d.AmountCents > 0 ? AmountText.ToChinese(d.AmountCents) : "");
            if (mode == "words") { c.TextAt(words, vx + 3, y + h / 2, val); return; }
            double digitsTop = y;
            if (mode == "both")
            {
                c.TextAt(words, vx + 3, y + h * 0.25, val);
                // In both mode the words take the upper part of the row and the grid starts 45% of
                // the way down. In digits mode the grid fills the whole row height.
                digitsTop = y + h * 0.45;
            }
            else c.TextAt("人民币", vx + 3, y + h / 2, val);
            // 分位格：仟佰拾万仟佰拾元角分，空金额时留空格子
            string units = "仟佰拾万仟佰拾元角分";
            // For an empty amount, a fresh char array holds only '\0', so the grid is drawn with
            // empty cells. The loop reads ten entries in either case.
            char[] dg = d.AmountCents > 0 ? AmountText.PositionDigits(d.AmountCents, true) : new char[10];
            double p = L.AmountLabelPitch, gx = vx + L.AmountLabelStart, gh = y + h - digitsTop;
            // Eleven lines bound ten cells. With the defaults vx is 54, so the grid spans 82 to
            // 162 mm and ends 4 mm short of the right column at 166.
            for (int i = 0; i <= 10; i++) c.Line(gx + i * p, digitsTop + 1, gx + i * p, y + h - 1, 0.15);
            for (int i = 0; i < 10; i++)
            {
                c.Text(units[i].ToString(), gx + i * p + p / 2, digitsTop + gh * 0.25, small);
                if (dg[i] != '\0') c.Text(dg[i].ToString(), gx + i * p + p / 2, digitsTop + gh * 0.68, val);
            }
        }

        // ------------------------------ 费用报销单 ------------------------------
        static void Reimburse(Canvas c, ReimburseLayout L, DocData d)
        {
            FormStyle s = L.Style;
            var lab = Font(s, "宋体", s.LabelSize);
            var val = Font(s, "楷体", s.ValueSize);
            var small = Font(s, "宋体", s.LabelSize * 0.78);
            double x0 = L.TableLeft, x1 = L.TableLeft + L.TableWidth, y0 = L.TableTop;
            double cx = (x0 + x1) / 2;
            Header(c, s, cx, d);
            c.TextAt("报销部门：" + d.Dept, x0, 25.5, lab);
            if (L.ShowSerialNoPages) c.TextRight("单据及附件共 " + (d.Pages > 0 ? d.Pages.ToString() : "　") + " 页", x1, 25.5, lab);

            double[] top = RowTops(y0, L.TableHeight, L.RowExtra, 7);
            double[] h = top.Skip(1).Select((y, i) => y - top[i]).ToArray();
            double y1 = top[7], yTotal = top[6];
            double xUse = x0 + L.ColUseW, xAmt = xUse + L.ColAmountW, xNote = xAmt + L.ColNoteW;
            // Column edges are accumulated from the left. With the defaults they fall at 104, 134,
            // 146, 184 and 192 mm, leaving 36 mm for the approval column up to 228.
            double xRev = xNote + L.ColReviewW, xLead = xRev + L.ColLeaderLabelW;

            if (L.ShowBindLine)
            {
                c.DashLine(x0 - 10, y0, x0 - 10, y1);
                c.VerticalOnLine("装订线", x0 - 10, y0 + 20, y1 - 20, small);
            }
            c.Rect(x0, y0, x1 - x0, y1 - y0, s.LineWidth);
            double thin = s.LineWidth * 0.7;
            // Detail row lines cross only the use and amount columns. The note and review columns
            // are single tall cells under a line at top[1], and the approval column has no header
            // line because its label runs vertically.
            for (int i = 1; i < 6; i++) c.Line(x0, top[i], xAmt, top[i], thin);
            c.Line(xAmt, top[1], xRev, top[1], thin);
            c.Line(x0, yTotal, x1, yTotal, thin);
            foreach (double x in new[] { xUse, xAmt })
                c.Line(x, y0, x, y1, thin);
            foreach (double x in new[] { xNote, xRev, xLead })
                c.Line(x, y0, x, yTotal, thin);

            double hy = top[0] + h[0] / 2;
            c.Text("用　　途", (x0 + xUse) / 2, hy, lab);
            c.Text("金额（元）", (xUse + xAmt) / 2, hy, lab);
            c.Text("备注", (xAmt + xNote) / 2, hy, lab);
            c.Text("部门审核", (xNote + xRev) / 2, hy, lab);
            c.Vertical("领导审批", (xRev + xLead) / 2, y0 + 4, yTotal - 4, lab);

            // Only the first five items are drawn, but any further items still count in the total.
            // Items of zero cents show no amount.
            for (int i = 0; i < 5 && i < d.Items.Count; i++)
            {
                double cy = top[i + 1] + h[i + 1] / 2;
                c.TextAt(d.Items[i].Text, x0 + 2, cy, val);
                if (d.Items[i].Cents != 0) c.TextRight(AmountText.LowerAmount(d.Items[i].Cents), xAmt - 2, cy, val);
            }
            c.TextBox(d.Remark, xAmt + 0.5, top[1] + 1, L.ColNoteW - 1, yTotal - top[1] - 2, small, StringAlignment.Center, StringAlignment.Near, null, true);

            // 部门审核栏：审核意见 + 原借款 / 应退余款
            if (L.ShowReviewText) c.TextAt("审核意见：", xNote + 2, top[1] + 4, small);
            c.TextAt("原借款：" + (d.LoanCents > 0 ? AmountText.LowerAmount(d.LoanCents) : ""), xNote + 2, top[4] + h[4] / 2, small);
            c.TextAt("应退余款：" + (d.RefundCents > 0 ? AmountText.LowerAmount(d.RefundCents) : ""), xNote + 2, top[5] + h[5] / 2, small);

            // 合计行
            double ty = yTotal + h[6] / 2;
            // With detail lines the total is their sum; with none it falls back to AmountCents.
            long total = d.Items.Count > 0 ? d.ComputedAmountCents() : d.AmountCents;
            c.Text("合　　计", (x0 + xUse) / 2, ty, lab);
            if (total != 0) c.TextRight("￥" + AmountText.LowerAmount(total), xAmt - 2, ty, val);
            if (L.ShowAmountWords)
                c.TextAt("人民币（大写）" + (L.ShowPositionMarks ? PositionWords(total) : (total > 0 ? AmountText.ToChinese(total) : "")), xAmt + 3, ty, val);

            Signatures(c, s, x0, x1, new[] { "领导审批：", "财务审核：", "出纳：", "报销人：" });
        }

        /// <summary>大写分位标记：“壹 仟 柒 佰 贰 拾 陆 元 零 角 零 分”，金额为 0 时只留分位。</summary>
        static string PositionWords(long cents)
        {
            const string units = "仟佰拾万仟佰拾元角分", caps = "零壹贰叁肆伍陆柒捌玖";
            char[] dg = AmountText.PositionDigits(cents, true);
            // For a positive amount, only positions with a digit are kept, each written as capital
            // digit, unit and a space. For zero or a negative amount, the upper four positions are
            // dropped and each remaining unit gets a full-width space in front. This gives six
            // blank marks from the lower 仟 down to 分.
            return string.Concat(Enumerable.Range(0, 10).Where(i => cents > 0 ? dg[i] != '\0' : i >= 4)
                .Select(i => (cents > 0 ? caps[dg[i] - '0'].ToString() : "　") + units[i] + " ")).TrimEnd();
        }
    }
}

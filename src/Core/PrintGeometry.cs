/*
 * Turns paper size, the printer's printable area, user margins, safe inset, rotation and offsets
 * into a PrintGeometryPlan of paper-millimetre positions, without touching a printer. Compute runs
 * fixed steps: it finds the non-printable bands, then the effective margins and content box, then
 * the ink-safe box and whether to scale. Place then centres the ink box in the content box, and
 * ApplyOffset limits the nudge and measures overflow. Place must run before ApplyOffset, which
 * adds to the origin Place sets. Every mapping goes through CreateLayoutTransform, so
 * MapLayoutRect, ApplyTransform and DrawGuides all see the same geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PiaojuPrint.Core
{
    // ════════════════════════════════════════════════════════════════════════
    //  预览/打印同源纯几何层（不碰打印机）：
    //   边距 → 内容框 → 墨迹安全框 → 等比缩放 → 居中落位 → 微调限幅。
    //  所有缩放/落位/限幅一律用纸面毫米坐标运算，
    //  只有最后一步 ApplyTransform 才按 Prepend 写进 Graphics。
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>纯几何输入。</summary>
    public sealed class PrintGeometryInput
    {
        /// <summary>打印机是否真实返回了可打印区域；false 时按整纸处理。</summary>
        public bool PrintableKnown;

        /// <summary>纸宽（毫米）。</summary>
        public double PaperWMm = 240;

        /// <summary>纸高（毫米）。</summary>
        public double PaperHMm = 140;

        /// <summary>可打印区域（纸面毫米，纸边起算）。</summary>
        public RectangleF PrintableMm = RectangleF.Empty;

        /// <summary>页边距（实际四边取 max(边距, 不可打印边距)）。</summary>
        public MarginSet UserMargins = new MarginSet(10);

        /// <summary>墨迹安全框内边距（排版层毫米，默认 10）。</summary>
        public double SafeInsetMm = 10;

        /// <summary>排版层内容偏移（毫米）。</summary>
        public double LayoutOffsetXMm;

        /// <summary>
        /// Place centres the ink box with this shift already included, so the ink box still lands
        /// centred and the rest of the layout moves the opposite way on paper.
        /// </summary>
        public double LayoutOffsetYMm;

        /// <summary>内容框塞不下墨迹安全框时是否允许等比缩小。</summary>
        public bool AllowScale = true;

        /// <summary>旋转角度（顺时针）；非 0/90/180/270 回退 0°。</summary>
        public int Rotation;

        /// <summary>微调（纸面毫米）。正值 = 整体向纸面右/下；按可打印区可用范围限制。</summary>
        public double OffsetXMm;

        public double OffsetYMm;

        public PrintGeometryInput() { }
    }

    /// <summary>几何计算产物（纯数值，毫米，纸面绝对坐标）。</summary>
    public sealed class PrintGeometryPlan
    {
        public bool PrintableKnown;
        public double PaperWMm = 240, PaperHMm = 140;

        /// <summary>可打印矩形（纸面毫米）；未知时为整纸矩形。</summary>
        public RectangleF PrintableMm = RectangleF.Empty;

        /// <summary>用户边距（已限幅）。</summary>
        public MarginSet UserMargins = new MarginSet(10);

        /// <summary>有效边距：四边 max(用户边距, 不可打印边距)，过大时按纸张尺寸等比收缩。</summary>
        public MarginSet Margins = new MarginSet(10);

        /// <summary>打印机宣称的不可打印边距。</summary>
        public MarginSet NonPrintableMargins = new MarginSet(0);

        /// <summary>墨迹安全框内边距（排版层毫米）。</summary>
        public double SafeInsetMm = 10;

        /// <summary>排版层落位原点（纸面毫米，含微调）。</summary>
        public double OriginXMm = 0, OriginYMm = 0;

        /// <summary>内部缩放比例（1=100%）。</summary>
        public double Scale = 1.0;

        public double LayoutWMm = 240, LayoutHMm = 140; // 排版层原尺寸（240×140）

        public double InkWMm, InkHMm;                   // 墨迹安全框旋转后的尺寸（未缩放）
        public double PlacedWMm, PlacedHMm;             // 排版层旋转后的尺寸（未缩放）
        public RectangleF ContentBoxMm;                 // 纸面内容矩形

        public int Rotation;
        public double LayoutOffsetXMm, LayoutOffsetYMm;

        public bool Clipped;                            // 墨迹安全框超出内容框且未缩放
        public string Note = "";

        /// <summary>
        /// These hold the caller's request beside the clamped OffsetXMm/OffsetYMm so the note can
        /// show both.
        /// </summary>
        public double RequestedOffsetXMm, RequestedOffsetYMm;
        public double OffsetXMm, OffsetYMm;
        public bool OffsetClamped;
        public string OffsetNote = "";

        /// <summary>微调限幅所用的守护框（纸面毫米）。</summary>
        public RectangleF GuardInkRectMm;

        /// <summary>墨迹安全框超出可打印区的四边量（毫米）。</summary>
        public MarginSet OverflowMm = new MarginSet(0);
        public bool OverflowsPrintable;
        public string OverflowNote = "";

        /// <summary>
        /// A scale of 0.9995 or more counts as unscaled, so float noise from the fit test does not
        /// flag the page as scaled.
        /// </summary>
        public bool Scaled { get { return Scale < 0.9995; } }
        public int ScalePercent { get { return (int)Math.Round(Scale * 100); } }

        /// <summary>排版层落位后的外框（纸面毫米）。</summary>
        public RectangleF PlacedLayoutRectMm
        {
            // The size is the rotated layout size times Scale, so at 90° with scale 0.5 the box is
            // 70×120 mm.
            get { return new RectangleF((float)OriginXMm, (float)OriginYMm, (float)(PlacedWMm * Scale), (float)(PlacedHMm * Scale)); }
        }

        /// <summary>排版层墨迹安全框（含排版偏移）。</summary>
        public RectangleF LayoutInkRect
        {
            // The same inset is applied on all four sides in layout millimetres, before rotation,
            // and each side stays at least 1 mm; inset 10 gives (10,10,220,120).
            get
            {
                double inset = SafeInsetMm;
                return new RectangleF(
                    (float)(inset + LayoutOffsetXMm), (float)(inset + LayoutOffsetYMm),
                    (float)Math.Max(1, LayoutWMm - 2 * inset), (float)Math.Max(1, LayoutHMm - 2 * inset));
            }
        }

        /// <summary>
        /// The four corners are mapped through the plan's transform, Origin included, so this box
        /// follows offset changes.
        /// </summary>
        public RectangleF InkRectMm { get { return PrintGeometry.MapLayoutRect(this, LayoutInkRect); } }

        public string MarginsText { get { return String.Format("上{0:0.#}/下{1:0.#}/左{2:0.#}/右{3:0.#}", Margins.Top, Margins.Bottom, Margins.Left, Margins.Right); } }
        public string ScaleText { get { return Scaled ? String.Format("{0:0.#}%（已缩放）", Scale * 100) : "100%（1:1）"; } }
        public string OffsetText { get { return String.Format("X {0:0.0} / Y {1:0.0} mm", OffsetXMm, OffsetYMm) + (OffsetClamped ? "（已限制）" : ""); } }

        /// <summary>
        /// The offset part is appended only when a nudge is non-zero or was limited, and the
        /// overflow warning only when the ink box overflows.
        /// </summary>
        public string Summary()
        {
            string printable = PrintableKnown
                ? String.Format("可打印 {0:0.#}×{1:0.#}", PrintableMm.Width, PrintableMm.Height)
                : "可打印区未知";
            string s = String.Format("纸张 {0:0.#}×{1:0.#}mm ｜ {2} ｜ 边距 {3} ｜ 内容框 {4:0.#}×{5:0.#} ｜ 缩放 {6}",
                PaperWMm, PaperHMm, printable, MarginsText, ContentBoxMm.Width, ContentBoxMm.Height, ScaleText);
            if (Math.Abs(OffsetXMm) > 0.01 || Math.Abs(OffsetYMm) > 0.01 || OffsetClamped)
                s += " ｜ 微调 " + OffsetText;
            if (OverflowsPrintable) s += " ｜ ⚠ " + OverflowNote;
            return s;
        }
    }

    /// <summary>
    /// 纯几何层（不渲染）：不可打印边距 → 用户边距 → 内容框 → 墨迹安全框 → 等比缩放 → 居中落位 → 微调限幅。
    /// 预览、打印与导出共用。
    /// </summary>
    public static class PrintGeometry
    {
        /// <summary>内容框基础页边距（mm）。</summary>
        public const double BaseMarginMm = 10.0;

        // 页边距可调范围（mm）。
        public const double MinMarginMm = 5.0;
        public const double MaxMarginMm = 40.0;

        /// <summary>墨迹安全框默认内边距（mm）。</summary>
        public const double DefaultSafeInsetMm = 10.0;

        /// <summary>微调守护框的内边距上限（mm）。</summary>
        public const double OffsetInkInsetMm = 8.8;

        /// <summary>
        /// Examples: -90 becomes 270, 450 becomes 90, and 45 falls back to 0.
        /// </summary>
        public static int NormalizeRotation(int rotation)
        {
            int r = ((rotation % 360) + 360) % 360;
            // 非 0/90/180/270：回退 0°
            if (r % 90 != 0) r = 0;
            return r;
        }

        /// <summary>
        /// NaN maps to min rather than passing through, so a bad margin becomes the lower bound.
        /// </summary>
        public static double Clamp(double v, double min, double max)
        {
            if (Double.IsNaN(v)) return min;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        public static double ClampMargin(double mm)
        {
            return Clamp(mm, MinMarginMm, MaxMarginMm);
        }

        public static MarginSet ClampMargins(MarginSet m)
        {
            // A null set yields the 10 mm base margin on every side.
            if (m == null) return new MarginSet(BaseMarginMm);
            MarginSet r = new MarginSet();
            r.Left = ClampMargin(m.Left);
            r.Top = ClampMargin(m.Top);
            r.Right = ClampMargin(m.Right);
            r.Bottom = ClampMargin(m.Bottom);
            return r;
        }

        /// <summary>
        /// 有效页边距：四边 max(已限幅的用户边距, 打印机自报的不可打印边距)。
        /// </summary>
        public static MarginSet EffectiveMargins(MarginSet user, MarginSet nonPrintable)
        {
            MarginSet u = ClampMargins(user);
            // A null printer set counts as zero, and negative printer values are floored to zero
            // before taking the maximum.
            MarginSet np = nonPrintable ?? new MarginSet(0);
            MarginSet r = new MarginSet();
            r.Left = Math.Max(u.Left, Math.Max(0, np.Left));
            r.Top = Math.Max(u.Top, Math.Max(0, np.Top));
            r.Right = Math.Max(u.Right, Math.Max(0, np.Right));
            r.Bottom = Math.Max(u.Bottom, Math.Max(0, np.Bottom));
            return r;
        }

        public static PrintGeometryPlan Compute(PrintGeometryInput input)
        {
            // A null input uses all defaults: 240×140 paper, 10 mm margins, unknown printable area
            // and no rotation.
            if (input == null) input = new PrintGeometryInput();

            PrintGeometryPlan p = new PrintGeometryPlan();
            // Paper sizes of 1 mm or less, and NaN, fall back to 240 or 140.
            p.PaperWMm = input.PaperWMm > 1 ? input.PaperWMm : 240;
            p.PaperHMm = input.PaperHMm > 1 ? input.PaperHMm : 140;
            p.Rotation = NormalizeRotation(input.Rotation);
            // The layout is always 240×140 mm whatever the paper; only its placement, rotation and
            // scale change.
            p.LayoutWMm = 240;
            p.LayoutHMm = 140;
            p.LayoutOffsetXMm = input.LayoutOffsetXMm;
            p.LayoutOffsetYMm = input.LayoutOffsetYMm;

            bool swap = p.Rotation % 180 != 0; // 90/270：排版框在纸面 X 方向为 140、Y 方向为 240
            p.PlacedWMm = swap ? 140 : 240;
            p.PlacedHMm = swap ? 240 : 140;

            p.UserMargins = ClampMargins(input.UserMargins);

            // --- 可打印区 ---
            RectangleF pr;
            double prL, prT, npl, npt, npr, npb;

            // The printable area is used only when flagged known and wider and taller than 1 mm;
            // otherwise the whole sheet counts as printable with zero bands.
            if (input.PrintableKnown && input.PrintableMm.Width > 1 && input.PrintableMm.Height > 1)
            {
                p.PrintableKnown = true;
                prL = Clamp(input.PrintableMm.X, 0, p.PaperWMm);
                prT = Clamp(input.PrintableMm.Y, 0, p.PaperHMm);
                double w = Clamp(input.PrintableMm.Width, 0, p.PaperWMm - prL);
                double h = Clamp(input.PrintableMm.Height, 0, p.PaperHMm - prT);
                pr = new RectangleF((float)prL, (float)prT, (float)w, (float)h);
                p.PrintableMm = pr;
                // 纸边与可打印区四边的不可打印带
                npl = prL;
                npt = prT;
                // Each band is the gap between a paper edge and the clamped printable rectangle.
                // Example: printable (4,3) sized 232×134 on 240×140 paper gives bands of 4, 3, 4
                // and 3.
                npr = Math.Max(0, p.PaperWMm - prL - w);
                npb = Math.Max(0, p.PaperHMm - prT - h);
                p.NonPrintableMargins = new MarginSet(npl, npt, npr, npb);
            }
            else
            {
                p.PrintableKnown = false;
                pr = new RectangleF(0, 0, (float)p.PaperWMm, (float)p.PaperHMm);
                p.PrintableMm = pr;
                p.NonPrintableMargins = new MarginSet(0);
            }

            // --- 有效页边距 = max(用户, 打印机自报不可打印) ---
            MarginSet eff = EffectiveMargins(p.UserMargins, p.NonPrintableMargins);
            double mL = eff.Left, mT = eff.Top, mR = eff.Right, mB = eff.Bottom;

            // 钳位：极端页边不至于把内容框挤成负值
            double maxHoriz = Math.Max(1, p.PaperWMm - 20);
            if (mL + mR > maxHoriz)
            {
                double r = maxHoriz / Math.Max(0.001, (mL + mR));
                mL *= r; mR *= r;
            }
            double maxVert = Math.Max(1, p.PaperHMm - 20);
            if (mT + mB > maxVert)
            {
                double r = maxVert / Math.Max(0.001, (mT + mB));
                mT *= r; mB *= r;
            }
            p.Margins = new MarginSet(mL, mT, mR, mB);

            // --- 纸面内容矩形 ---
            p.ContentBoxMm = new RectangleF(
                (float)mL, (float)mT,
                (float)Math.Max(1, p.PaperWMm - mL - mR),
                (float)Math.Max(1, p.PaperHMm - mT - mB));

            // --- 墨迹安全框 ---
            double safeMax = Math.Min(p.LayoutWMm, p.LayoutHMm) / 2.0 - 1;
            double inset = input.SafeInsetMm;
            if (Double.IsNaN(inset) || inset < 0) inset = DefaultSafeInsetMm;
            if (inset > safeMax) inset = safeMax;
            p.SafeInsetMm = inset;

            double inkLW = Math.Max(1, p.LayoutWMm - 2 * inset);
            double inkLH = Math.Max(1, p.LayoutHMm - 2 * inset);
            // At 90° or 270° the ink box's paper width is the layout's height; inset 10 at 90°
            // gives 120×220.
            p.InkWMm = swap ? inkLH : inkLW;
            p.InkHMm = swap ? inkLW : inkLH;

            // --- 缩放 ---
            bool fits = (p.InkWMm <= p.ContentBoxMm.Width + 0.01) && (p.InkHMm <= p.ContentBoxMm.Height + 0.01);
            // With scaling disabled the page stays 1:1 even when it does not fit, and the plan is
            // marked Clipped with a note.
            if (fits || !input.AllowScale)
            {
                p.Scale = 1.0;
                Place(p);
                if (!fits)
                {
                    p.Clipped = true;
                    p.Note = String.Format("墨迹安全框 {0:0.#}×{1:0.#}mm 超出内容框，已按 1:1 输出（关闭了自动缩放，可能裁切）", p.InkWMm, p.InkHMm);
                }
            }
            else
            {
                // The smaller ratio keeps both sides inside. Example: rotated 90° on 240×140 paper
                // with 10 mm margins, a 120×220 ink box in a 220×120 content box gives ratios
                // 1.833 and 0.545, so the scale is about 54.5%.
                double scaleX = p.ContentBoxMm.Width / Math.Max(0.001, p.InkWMm);
                double scaleY = p.ContentBoxMm.Height / Math.Max(0.001, p.InkHMm);
                double s = Math.Min(scaleX, scaleY);
                // 只缩不放；下限 0.02 防极端缩到看不清
                if (s > 1.0) s = 1.0;
                if (s < 0.02) s = 0.02;
                p.Scale = s;
                Place(p);
                p.Note = String.Format("墨迹安全框 {0:0.#}×{1:0.#}mm 超出内容框 {2:0.#}×{3:0.#}mm，已等比缩放至 {4:0.#}%",
                    p.InkWMm, p.InkHMm, p.ContentBoxMm.Width, p.ContentBoxMm.Height, s * 100);
            }

            // --- 微调：限制在可打印区内 ---
            ApplyOffset(p, input);
            return p;
        }

        /// <summary>
        /// 微调守护框（排版层毫米）：内边距取 min(OffsetInkInsetMm, SafeInsetMm)，含排版偏移。
        /// </summary>
        private static RectangleF GuardLayoutRect(PrintGeometryPlan p)
        {
            // m never exceeds the safe inset, so the guard box always contains the ink box. With
            // inset 10, m is 8.8 and the guard extends 1.2 mm beyond the ink box on each side.
            double m = Math.Min(Math.Min(OffsetInkInsetMm, p.SafeInsetMm), Math.Min(p.LayoutWMm, p.LayoutHMm) / 2.0 - 1);
            if (m < 0) m = 0;
            return new RectangleF((float)(m + p.LayoutOffsetXMm), (float)(m + p.LayoutOffsetYMm),
                (float)Math.Max(1, p.LayoutWMm - 2 * m), (float)Math.Max(1, p.LayoutHMm - 2 * m));
        }

        /// <summary>
        /// 微调（纸面毫米）：按守护框到可打印区（未知时为纸边）的距离限制偏移，
        /// 再计算墨迹安全框超出可打印区的量。
        /// </summary>
        private static void ApplyOffset(PrintGeometryPlan p, PrintGeometryInput input)
        {
            double reqX = double.IsNaN(input.OffsetXMm) ? 0.0 : input.OffsetXMm;
            double reqY = double.IsNaN(input.OffsetYMm) ? 0.0 : input.OffsetYMm;
            p.RequestedOffsetXMm = reqX;
            p.RequestedOffsetYMm = reqY;

            // With an unknown printable area the limits are the paper edges.
            double prL = p.PrintableKnown ? p.PrintableMm.Left : 0f;
            double prT = p.PrintableKnown ? p.PrintableMm.Top : 0f;
            double prR = p.PrintableKnown ? p.PrintableMm.Right : p.PaperWMm;
            double prB = p.PrintableKnown ? p.PrintableMm.Bottom : p.PaperHMm;

            // The guard is measured at the centred origin before any offset. maxRight and maxDown
            // are never negative and maxLeft and maxUp never positive, so a guard already past an
            // edge only blocks further movement that way; it is not pushed back.
            RectangleF guard = MapLayoutRect(p, GuardLayoutRect(p));
            double maxRight = Math.Max(0, prR - guard.Right);
            double maxLeft = Math.Min(0, prL - guard.Left);
            double maxDown = Math.Max(0, prB - guard.Bottom);
            double maxUp = Math.Min(0, prT - guard.Top);

            // Example with defaults and an unknown printable area: the guard spans 8.8–231.2 mm,
            // so a request of X = 12 is limited to 8.8, while X = -3 passes unchanged.
            p.OffsetXMm = (reqX >= 0) ? Math.Min(reqX, maxRight) : Math.Max(reqX, maxLeft);
            p.OffsetYMm = (reqY >= 0) ? Math.Min(reqY, maxDown) : Math.Max(reqY, maxUp);

            p.OriginXMm += p.OffsetXMm;
            p.OriginYMm += p.OffsetYMm;
            // A 0.01 mm tolerance keeps float noise from reporting a clamp.
            p.OffsetClamped = Math.Abs(p.OffsetXMm - reqX) > 0.01 || Math.Abs(p.OffsetYMm - reqY) > 0.01;
            if (p.OffsetClamped)
            {
                string basisText = p.PrintableKnown ? "可打印区" : "纸边";
                p.OffsetNote = String.Format(
                    "内容微调已限制在{0}可用范围：X {1:0.0}→{2:0.0} mm，Y {3:0.0}→{4:0.0} mm（纸面坐标，X右为正/Y下为正）",
                    basisText, p.RequestedOffsetXMm, p.OffsetXMm, p.RequestedOffsetYMm, p.OffsetYMm);
            }

            // This is recomputed after Origin moved, so it shows the guard at its final position.
            p.GuardInkRectMm = MapLayoutRect(p, GuardLayoutRect(p));

            // --- 墨迹安全框超出可打印区 ---
            RectangleF ink = p.InkRectMm;
            double ovL = Math.Max(0, prL - ink.Left);
            double ovT = Math.Max(0, prT - ink.Top);
            double ovR = Math.Max(0, ink.Right - prR);
            double ovB = Math.Max(0, ink.Bottom - prB);
            p.OverflowMm = new MarginSet(ovL, ovT, ovR, ovB);
            p.OverflowsPrintable = ovL > 0.01 || ovT > 0.01 || ovR > 0.01 || ovB > 0.01;
            if (p.OverflowsPrintable)
            {
                List<string> parts = new List<string>();
                if (ovL > 0.01) parts.Add(String.Format("左 {0:0.0}", ovL));
                if (ovT > 0.01) parts.Add(String.Format("上 {0:0.0}", ovT));
                if (ovR > 0.01) parts.Add(String.Format("右 {0:0.0}", ovR));
                if (ovB > 0.01) parts.Add(String.Format("下 {0:0.0}", ovB));
                p.OverflowNote = "内容超出可打印区（" + String.Join(" / ", parts.ToArray()) + " mm），将被裁切";
            }
        }

        private static void Place(PrintGeometryPlan p)
        {
            // Origin is zeroed first because the transform uses it. Since Origin only adds a
            // translation, the ink centre mapped at zero origin gives the exact shift that lands
            // it on the content-box centre.
            RectangleF ink = p.LayoutInkRect;
            p.OriginXMm = 0;
            p.OriginYMm = 0;
            PointF mapped = MapLayoutPoint(p, ink.X + ink.Width / 2.0, ink.Y + ink.Height / 2.0);
            p.OriginXMm = p.ContentBoxMm.X + p.ContentBoxMm.Width / 2.0 - mapped.X;
            p.OriginYMm = p.ContentBoxMm.Y + p.ContentBoxMm.Height / 2.0 - mapped.Y;
        }

        /// <summary>
        /// 排版层毫米 -> 纸面的变换（unit = 每毫米的输出单位）：
        /// 以排版中心为原点，缩放、旋转后平移到落位中心。
        /// </summary>
        private static Matrix CreateLayoutTransform(PrintGeometryPlan p, double unit)
        {
            // Steps are prepended, so a point goes through them bottom to top: the layout centre
            // moves to zero, then it is scaled, rotated, and moved to the placed box centre.
            // Translations are multiplied by unit but the scale is not, so layout drawing is
            // expected in the same output units.
            var m = new Matrix();
            // 平移到落位框中心
            m.Translate((float)((p.OriginXMm + p.PlacedWMm * p.Scale / 2.0) * unit),
                        (float)((p.OriginYMm + p.PlacedHMm * p.Scale / 2.0) * unit),
                        MatrixOrder.Prepend);
            // Positive angles turn clockwise in y-down coordinates, and the placed box's swapped
            // size at 90°/270° matches the rotated layout.
            if (p.Rotation != 0)
                m.Rotate((float)p.Rotation, MatrixOrder.Prepend);      // 顺时针 p.Rotation 度
            if (Math.Abs(p.Scale - 1.0) > 1e-6)
                m.Scale((float)p.Scale, (float)p.Scale, MatrixOrder.Prepend);  // 等比缩放
            m.Translate((float)(-p.LayoutWMm / 2.0 * unit), (float)(-p.LayoutHMm / 2.0 * unit),   // 排版层原点移到中心
                        MatrixOrder.Prepend);
            return m;
        }

        /// <summary>
        /// 排版层点 -> 纸面毫米。
        /// </summary>
        private static PointF MapLayoutPoint(PrintGeometryPlan p, double layoutX, double layoutY)
        {
            var pts = new PointF[] { new PointF((float)layoutX, (float)layoutY) };
            using (var m = CreateLayoutTransform(p, 1.0)) m.TransformPoints(pts);
            return pts[0];
        }

        /// <summary>
        /// 排版层矩形 -> 纸面毫米，返回四角变换后的轴向外接框。
        /// </summary>
        public static RectangleF MapLayoutRect(PrintGeometryPlan p, RectangleF r)
        {
            var pts = new PointF[] {
                new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
                new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
            using (var m = CreateLayoutTransform(p, 1.0))
                m.TransformPoints(pts);
            // For rotations in multiples of 90° the corners stay axis-aligned, so this box equals
            // the mapped rectangle.
            float minX = pts[0].X, minY = pts[0].Y, maxX = pts[0].X, maxY = pts[0].Y;
            for (int i = 1; i < pts.Length; i++)
            {
                if (pts[i].X < minX) minX = pts[i].X;
                if (pts[i].Y < minY) minY = pts[i].Y;
                if (pts[i].X > maxX) maxX = pts[i].X;
                if (pts[i].Y > maxY) maxY = pts[i].Y;
            }
            return new RectangleF(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// 把排版层 -> 纸面的变换按 dpi 前乘到 Graphics 上。
        /// </summary>
        public static void ApplyTransform(Graphics g, PrintGeometryPlan plan, double dpi)
        {
            if (g == null || plan == null) return;
            // unit is pixels per millimetre, about 11.81 at 300 dpi.
            double unit = Units.MmToPx(1.0, dpi);
            // Prepending keeps the transform g already has, applied after the layout mapping.
            using (var m = CreateLayoutTransform(plan, unit))
                g.MultiplyTransform(m, MatrixOrder.Prepend);
        }

        /// <summary>
        /// 预览辅助线：纸面、可打印区、内容框、墨迹安全框及说明文字。
        /// </summary>
        public static void DrawGuides(Graphics g, PrintGeometryPlan plan, double dpi, string extraText = "")
        {
            if (g == null || plan == null) return;
            double unit = Units.MmToPx(1.0, dpi);
            // Saving the state lets the page-unit change be undone in finally, even if drawing
            // throws.
            var gs = g.Save();
            try
            {
                // Everything below uses paper millimetres times unit, in pixels.
                g.PageUnit = GraphicsUnit.Pixel;

                // 纸面
                using (var pen = new Pen(Color.FromArgb(120, 120, 120), 1f))
                    g.DrawRectangle(pen, 0, 0, (float)(plan.PaperWMm * unit - 1), (float)(plan.PaperHMm * unit - 1));
                // 可打印区
                if (plan.PrintableKnown)
                {
                    using (var pen = new Pen(Color.FromArgb(140, 140, 140), 1.2f))
                    {
                        pen.DashStyle = DashStyle.Dash;
                        pen.DashPattern = new float[] { 4, 3 };
                        g.DrawRectangle(pen,
                            (float)(plan.PrintableMm.X * unit), (float)(plan.PrintableMm.Y * unit),
                            (float)(plan.PrintableMm.Width * unit), (float)(plan.PrintableMm.Height * unit));
                    }
                }
                // 内容框
                using (var pen = new Pen(Color.FromArgb(0, 112, 192), 1.6f))
                    g.DrawRectangle(pen,
                        (float)(plan.ContentBoxMm.X * unit), (float)(plan.ContentBoxMm.Y * unit),
                        (float)(plan.ContentBoxMm.Width * unit), (float)(plan.ContentBoxMm.Height * unit));
                // 墨迹安全框（超出可打印区时再叠红框）
                {
                    var ink = plan.InkRectMm;
                    using (var pen = new Pen(Color.FromArgb(46, 160, 67), 1.1f))
                    {
                        pen.DashStyle = DashStyle.Dot;
                        g.DrawRectangle(pen,
                            (float)(ink.X * unit), (float)(ink.Y * unit),
                            (float)(ink.Width * unit), (float)(ink.Height * unit));
                    }
                    // The thicker red box covers the same rectangle as the dotted green one,
                    // marking an overflowing ink box.
                    if (plan.OverflowsPrintable)
                    {
                        using (var pen = new Pen(Color.FromArgb(210, 30, 30), 2.2f))
                            g.DrawRectangle(pen,
                                (float)(ink.X * unit), (float)(ink.Y * unit),
                                (float)(ink.Width * unit), (float)(ink.Height * unit));
                    }
                }

                // 边距/内容框/缩放 说明
                string info = String.Format("边距 {0}\r\n内容框 {1:0.#}×{2:0.#}mm ｜ 缩放 {3}",
                    plan.MarginsText, plan.ContentBoxMm.Width, plan.ContentBoxMm.Height, plan.ScaleText);
                if (Math.Abs(plan.OffsetXMm) > 0.01 || Math.Abs(plan.OffsetYMm) > 0.01 || plan.OffsetClamped)
                    info += "\r\n微调 " + plan.OffsetText;
                if (plan.OverflowsPrintable) info += "\r\n⚠ " + plan.OverflowNote;
                // Caller-supplied text goes first, above the geometry lines.
                if (!String.IsNullOrEmpty(extraText)) info = extraText + "\r\n" + info;

                // Text height is 2.1 mm on paper narrower than 180 mm and 2.7 mm otherwise,
                // converted to pixels.
                float fontMm = plan.PaperWMm < 180 ? 2.1f : 2.7f;
                using (var font = new Font("Microsoft YaHei", (float)(fontMm * unit), GraphicsUnit.Pixel))
                using (var fg = new SolidBrush(plan.OverflowsPrintable
                    ? Color.FromArgb(190, 20, 20) : Color.FromArgb(0, 70, 140)))
                {
                    // Text wraps within the paper width less 4 mm and sits 2 mm from the left and
                    // 1.5 mm above the bottom, so extra lines grow upward.
                    float maxW = (float)(plan.PaperWMm * unit - 4 * unit);
                    var sz = g.MeasureString(info, font, (int)Math.Max(1, maxW));
                    float x = (float)(2 * unit);
                    float y = (float)(plan.PaperHMm * unit - sz.Height - 1.5 * unit);
                    // 衬底提高可读性
                    using (var bg = new SolidBrush(Color.FromArgb(238, 255, 255, 255)))
                        g.FillRectangle(bg, x - 1, y - 1, Math.Min(sz.Width + 2, maxW), sz.Height + 2);
                    g.DrawString(info, font, fg, new RectangleF(x, y, maxW, sz.Height + 2));
                }
            }
            finally { g.Restore(gs); }
        }
    }
}

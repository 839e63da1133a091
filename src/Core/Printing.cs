/*
 * Sends forms to a printer, a print file or a PDF, and renders them to bitmaps for preview, sized
 * for 240×140 mm paper. ResolvePaper reads the chosen printer's driver and picks a paper form, an
 * orientation, a content rotation and a printable area. PrintEngine copies those choices onto a
 * PrintDocument. On each PrintPage event it re-reads the page bounds and printable area, builds a
 * PrintGeometry plan through BuildPlan and draws one document with DrawPlan. CreateDocument has to
 * run before Print, because it fills the engine state that the page handler and the returned
 * PrintResult read. The calibration page and the bitmap renderers use the same BuildPlan and
 * DrawPlan path, and DrawPrinted sends printer drawing through a bitmap under Mono.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 打印文件发往打印机（240 × 140mm）
    ///  ── 纸张几何计算统一交给 <see cref="PrintGeometry"/>；
    ///     绘制前先平移 −printable.X、−printable.Y，使画布坐标与纸张坐标一致。
    /// </summary>
    public static class Printing
    {
        /// <summary>
        /// Lists installed printer names in the order the driver enumerates them. If enumeration
        /// throws, the error is logged and the names gathered so far are returned, so the caller
        /// gets an empty or partial list instead of an exception.
        /// </summary>
        public static List<string> PrinterNames()
        {
            var list = new List<string>();
            try { foreach (string p in PrinterSettings.InstalledPrinters) list.Add(p); }
            catch (Exception ex) { Util.Log("printer", ex.Message); }
            return list;
        }

        public static string DefaultPrinterName()
        {
            // Returns an empty string instead of null or an exception when no default printer name
            // can be read.
            try { return new PrinterSettings().PrinterName ?? ""; }
            catch { return ""; }
        }

        // 接近 240 × 140 的纸张定义（驱动注册名不固定，按尺寸匹配：横向 945 × 551，纵向 551 × 945）
        private static bool IsFormSize(int w, int h)
        {
            // Sizes are in PaperSize units, hundredths of an inch, so ±6 is about ±1.5 mm in
            // either orientation. For example, a driver form of 950×548 matches (differences 5 and
            // 3), while 960×551 does not.
            return (Math.Abs(w - 945) <= 6 && Math.Abs(h - 551) <= 6)
                || (Math.Abs(w - 551) <= 6 && Math.Abs(h - 945) <= 6);
        }

        /// <summary>打印机驱动里是否定义了接近 240 × 140 的纸张（便于界面提示）。</summary>
        public static bool SupportsFormPaper(string printerName, out string sizeName)
        {
            // sizeName is cleared first, so it is "" on every false return, including an invalid
            // printer and an exception.
            sizeName = "";
            try
            {
                var ps = new PrinterSettings();
                // A blank name keeps the settings' default printer, the same rule
                // ListPaperSources, ResolvePaper and the print entry points follow.
                if (!string.IsNullOrWhiteSpace(printerName)) ps.PrinterName = printerName;
                if (!ps.IsValid) return false;
                // Returns on the first match in driver order, which may be the tall 551×945 form
                // even when a wide one also exists. FindFormPaper differs here by always
                // preferring the wide form.
                foreach (PaperSize s in ps.PaperSizes)
                {
                    if (IsFormSize(s.Width, s.Height))
                    {
                        sizeName = s.PaperName;
                        return true;
                    }
                }
            }
            catch (Exception ex) { Util.Log("paper", ex.Message); }
            return false;
        }

        /// <summary>在驱动中查找 240 × 140 纸张；portraitDefined 表示纸张本身为 140 × 240。</summary>
        private static PaperSize FindFormPaper(PrinterSettings ps, out bool portraitDefined)
        {
            // Searches in two passes, so a wide 945×551 form wins over a tall 551×945 one whatever
            // the driver order. portraitDefined becomes true only when the tall form is the one
            // returned.
            portraitDefined = false;
            try
            {
                foreach (PaperSize s in ps.PaperSizes)
                {
                    if (Math.Abs(s.Width - 945) <= 6 && Math.Abs(s.Height - 551) <= 6) return s;
                }
                foreach (PaperSize s in ps.PaperSizes)
                {
                    if (Math.Abs(s.Width - 551) <= 6 && Math.Abs(s.Height - 945) <= 6)
                    {
                        portraitDefined = true;
                        return s;
                    }
                }
            }
            catch { }
            // Null when nothing matches or PaperSizes throws; portraitDefined stays false in both
            // cases.
            return null;
        }

        /// <summary>纸张可打印区域（毫米，坐标系原点在纸张左上角）。对话框等非渲染场景兼容用。</summary>
        public static RectangleF GetPrintableMm(string printerName, bool wantTall,
            out double paperWmm, out double paperHmm, out string paperName)
        {
            // Forces an explicit orientation so ResolvePaper skips "auto" detection. The
            // millimetre rectangle then comes from the same context that printing uses.
            var opt = new PrintOptions { Orientation = wantTall ? "tall" : "wide" };
            PaperContext ctx = ResolvePaper(printerName, opt);
            paperWmm = ctx.PaperWMm;
            paperHmm = ctx.PaperHMm;
            paperName = ctx.PaperName;
            return ctx.PrintableOrFull();
        }

        /// <summary>
        /// Each row is {SourceName, RawKind as text}. A tray whose RawKind is already listed is
        /// skipped, so the first name seen for a kind is kept. An invalid printer or an exception
        /// yields the rows gathered so far.
        /// </summary>
        public static List<string[]> ListPaperSources(string printerName)
        {
            var list = new List<string[]>();
            try
            {
                var ps = new PrinterSettings();
                if (!string.IsNullOrWhiteSpace(printerName)) ps.PrinterName = printerName;
                if (!ps.IsValid) return list;
                foreach (PaperSource src in ps.PaperSources)
                {
                    string key = src.RawKind.ToString();
                    bool dup = false;
                    foreach (string[] r in list) if (r[1] == key) { dup = true; break; }
                    if (!dup) list.Add(new[] { src.SourceName, key });
                }
            }
            catch (Exception ex) { Util.Log("paperSource", ex.Message); }
            return list;
        }

        /// <summary>
        /// Lookup by RawKind comes first when kind is positive; the case-insensitive name is tried
        /// only if no tray has that kind. For example, kind 7 with a non-matching name still
        /// returns the kind-7 tray. Returns null when neither matches or enumeration throws.
        /// </summary>
        private static PaperSource FindSource(PrinterSettings ps, int kind, string name)
        {
            try
            {
                if (kind > 0)
                    foreach (PaperSource src in ps.PaperSources)
                        if (src.RawKind == kind) return src;
                if (!string.IsNullOrWhiteSpace(name))
                    foreach (PaperSource src in ps.PaperSources)
                        if (string.Equals(src.SourceName, name, StringComparison.OrdinalIgnoreCase)) return src;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses a looser ±12 tolerance (about 3 mm) than the form search and returns the first
        /// match in driver order. Width is compared to w and height to h with no swap, so an entry
        /// defined as 1169×827 would not match 827×1169.
        /// </summary>
        private static PaperSize FindPaper(PrinterSettings ps, int w, int h)
        {
            try
            {
                foreach (PaperSize s in ps.PaperSizes)
                    if (Math.Abs(s.Width - w) <= 12 && Math.Abs(s.Height - h) <= 12) return s;
            }
            catch { }
            return null;
        }

        /// <summary>是否按竖版版式排布。
        /// 手动“横版/竖版”优先；否则只有当打印机确实提供 140 × 240 纸张时才按竖版。</summary>
        public static bool WantTall(PrintOptions opt, PrinterSettings ps)
        {
            // Null options or a null Orientation count as "auto". The value is lower-cased, so
            // "Tall" and "TALL" act like "tall".
            string o = (opt == null ? "auto" : (opt.Orientation ?? "auto")).ToLowerInvariant();
            bool tallPaper = false;
            PaperSize found = null;
            // The driver search runs before the manual checks but only matters for "auto" or an
            // unrecognised value. In that case tall layout needs a 140×240 form and no 240×140
            // one, because FindFormPaper returns the wide form first and leaves tallPaper false.
            // With ps null, auto always gives wide.
            if (ps != null) found = FindFormPaper(ps, out tallPaper);
            if (o == "tall" || o == "portrait") return true;
            if (o == "wide" || o == "landscape") return false;
            return found != null && tallPaper;
        }

        /// <summary>解析当前打印机的页面上下文（无可用打印机时按设计尺寸 240 × 140 计算）。</summary>
        public static PaperContext ResolvePaper(string printerName, PrintOptions opt)
        {
            if (opt == null) opt = new PrintOptions();
            var ctx = new PaperContext();
            // These defaults survive into the early return when DefaultPageSettings cannot be
            // read; callers then see a 240×140 printable area and a null Page.
            ctx.PrintableMm = new RectangleF(0, 0, 240f, 140f);
            ctx.Rotation = PrintGeometry.NormalizeRotation(opt.Rotation);
            ctx.PaperName = "设计纸张 240×140";
            ctx.ModeText = "纸张 240×140（设计尺寸）";

            var ps = new PrinterSettings();
            if (!string.IsNullOrWhiteSpace(printerName)) ps.PrinterName = printerName;
            ctx.Printer = ps;
            // IsValid is read once and stored. It splits the design-size path below from the
            // driver path, and callers can tell from Valid which one produced the context.
            ctx.Valid = ps.IsValid;

            if (!ctx.Valid)
            {
                // 无可用打印机：仍按 240×140 计算几何（PDF 导出/预览/校准场景）
                bool wt = string.Equals(opt.Orientation, "tall", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(opt.Orientation, "portrait", StringComparison.OrdinalIgnoreCase);
                ctx.WantTall = wt;
                ctx.PaperWMm = wt ? 140d : 240d;
                ctx.PaperHMm = wt ? 240d : 140d;
                ctx.PrintableMm = new RectangleF(0, 0, (float)ctx.PaperWMm, (float)ctx.PaperHMm);
                ctx.Rotation = PrintGeometry.NormalizeRotation(opt.Rotation);
                // A tall sheet with no manual rotation gets its content turned: 90° when
                // AutoRotateDirection is "cw", otherwise 270°. A nonzero requested rotation is
                // kept as given.
                if (ctx.Rotation == 0 && wt)
                    ctx.Rotation = string.Equals(opt.AutoRotateDirection, "cw", StringComparison.OrdinalIgnoreCase) ? 90 : 270;
                ctx.PaperName = wt ? "设计纸张 140×240" : "设计纸张 240×140";
                ctx.ModeText = wt ? "纸张 140×240（设计尺寸）" : "纸张 240×140（设计尺寸）";
                if (ctx.Rotation != 0) ctx.ModeText += " · 内容旋转 " + ctx.Rotation + "°";
                ctx.Warning = "未找到可用打印机，几何按设计纸张计算。";
                return ctx;
            }

            // An empty mode means "actual". Within this method the two A4 modes share the same
            // paper setup and differ only in ModeText.
            string mode = string.IsNullOrEmpty(opt.PaperMode) ? "actual" : opt.PaperMode.ToLowerInvariant();
            bool a4 = (mode == "a4center" || mode == "a4fit");
            ctx.A4 = a4;
            ctx.UsedA4 = a4;

            PageSettings page;
            try { page = ps.DefaultPageSettings; }
            catch (Exception ex)
            {
                Util.Log("paper", "DefaultPageSettings: " + ex.Message);
                ctx.Warning = "读取打印机页面设置失败：" + ex.Message;
                return ctx;
            }
            // 空白边距由排版内容（页边距设置）统一控制，驱动默认边距一律归零
            page.Margins = new Margins(0, 0, 0, 0);

            // A4 is set to landscape so its 297×210 mm page takes the wide design. If the driver
            // has no A4 entry, a custom 827×1169 size is sent, which is A4 in hundredths of an
            // inch.
            if (a4)
            {
                page.PaperSize = FindPaper(ps, 827, 1169) ?? new PaperSize("A4", 827, 1169);
                page.Landscape = true;
                ctx.ModeText = (mode == "a4fit") ? "A4 横向 · 缩放适应" : "A4 横向 · 居中 1:1";
                ctx.PaperName = page.PaperSize != null ? page.PaperSize.PaperName : "A4";
            }
            else
            {
                bool wantTall = WantTall(opt, ps);
                ctx.WantTall = wantTall;
                bool tallPaper;
                PaperSize form = FindFormPaper(ps, out tallPaper);
                if (form != null)
                {
                    page.PaperSize = form;
                    // Landscape flips the driver form only when the form's own shape differs from
                    // the wanted one. A 945×551 form with wantTall true gets Landscape = true and
                    // becomes 140×240 after the swap below. A 551×945 form with wantTall true
                    // stays portrait.
                    page.Landscape = (tallPaper != wantTall);
                    ctx.PaperName = form.PaperName;
                    ctx.ModeText = (wantTall ? "纸张 140×240（纵向）" : "纸张 240×140（横向）") + " · 驱动纸张：" + form.PaperName;
                }
                else
                {
                    // 驱动里没有 240 × 140 的纸张定义：按设计尺寸的自定义纸张发送，不回退为 A4；
                    // 自定义纸张已按所需方向给出宽高，故恒为纵向（Landscape = false）。
                    page.PaperSize = wantTall ? new PaperSize("140x240", 551, 945) : new PaperSize("240x140", 945, 551);
                    page.Landscape = false;
                    ctx.PaperName = "自定义 240×140";
                    ctx.ModeText = (wantTall ? "纸张 140×240（纵向·自定义）" : "纸张 240×140（横向·自定义）");
                    ctx.Warning = "驱动中没有 240×140 纸张定义，已按自定义尺寸发送；如打印异常，请在打印机属性中添加该纸张，或用“测试打印（校准页）”核对。";
                }
                // Rotation is auto-chosen only outside the A4 branch, so A4 output keeps whatever
                // rotation the options gave.
                if (ctx.Rotation == 0 && wantTall)
                    ctx.Rotation = string.Equals(opt.AutoRotateDirection, "cw", StringComparison.OrdinalIgnoreCase) ? 90 : 270;
            }
            ctx.Page = page;

            // 纸张尺寸（mm）—— 与实际 PageSettings 一致（含横向对调）
            try
            {
                // Sizes are taken from the PaperSize actually assigned and swapped when Landscape
                // is set, so 945×551 with Landscape gives 140×240 mm. If either result is 1 mm or
                // less, or the conversion throws, the fields keep PaperContext's earlier values.
                double pw = Units.DevModeToMm(page.PaperSize.Width);
                double ph = Units.DevModeToMm(page.PaperSize.Height);
                if (page.Landscape) { double t = pw; pw = ph; ph = t; }
                if (pw > 1 && ph > 1) { ctx.PaperWMm = pw; ctx.PaperHMm = ph; }
            }
            catch { }

            // 纸张可打印区域（毫米，坐标系原点在纸张左上角）
            bool known;
            // This rectangle is only the driver's report at resolve time. Printing and calibration
            // read it again from each page's own PageSettings.
            RectangleF area = ReadPrintableMm(page, ctx.PaperWMm, ctx.PaperHMm, out known);
            ctx.PrintableKnown = known;
            ctx.PrintableMm = area;

            if (ctx.Rotation != 0) ctx.ModeText += " · 内容旋转 " + ctx.Rotation + "°";
            return ctx;
        }

        /// <summary>读取纸张可打印区域（毫米）。
        /// 优先使用驱动上报的 PrintableArea，并用硬边距校正起点；驱动不上报时按硬边距推算。</summary>
        public static RectangleF ReadPrintableMm(PageSettings page, double paperW, double paperH, out bool known)
        {
            known = false;
            // Degenerate paper sizes short-circuit to a full-page rectangle of at least 1×1 mm,
            // with known left false.
            if (page == null || paperW <= 1 || paperH <= 1)
                return new RectangleF(0, 0, (float)Math.Max(1, paperW), (float)Math.Max(1, paperH));

            double hardXdev = 0, hardYdev = 0;
            // Hard margins stay 0 if the driver throws. That turns off both the start correction
            // in PrintableMmFrom and the fallback below.
            try { hardXdev = page.HardMarginX; hardYdev = page.HardMarginY; } catch { }

            // 优先读取驱动上报的可打印区域（标称相对物理页）
            try
            {
                RectangleF area = page.PrintableArea;
                // A reported area of 1 unit or less on either side counts as not reported, and the
                // code moves on to the hard-margin fallback.
                if (area.Width > 1 && area.Height > 1)
                {
                    known = true;
                    return PrintableMmFrom(area, hardXdev, hardYdev, paperW, paperH);
                }
            }
            catch { }

            // 驱动不上报可打印区域 → 用硬边距推算（纸张内缩硬边距）
            if (hardXdev > 0.01 || hardYdev > 0.01)
            {
                // Insets the paper by the hard margins on both opposite sides. For example,
                // 240×140 mm with 4 mm and 5 mm gives X 4, Y 5 and 232×130 mm. Width and height
                // never drop below 1 mm.
                double x = Math.Max(0, Units.DevModeToMm(hardXdev));
                double y = Math.Max(0, Units.DevModeToMm(hardYdev));
                double w = Math.Max(1, paperW - 2 * x);
                double h = Math.Max(1, paperH - 2 * y);
                known = true;
                return new RectangleF((float)x, (float)y, (float)w, (float)h);
            }

            // When neither source is available the whole page is returned with known false, so
            // DrawCalibrationPage draws no printable-area outline.
            return new RectangleF(0f, 0f, (float)paperW, (float)paperH);
        }

        // 将驱动返回的“可打印区域”规整为相对于物理页左上角的坐标（单位：mm）。
        // 驱动上报的起点为 0 而硬边距不为 0 时，改用硬边距作为起点，并相应收缩宽高；
        // 最后把区域限制在纸张之内。
        private static RectangleF PrintableMmFrom(RectangleF areaDev, double hardXDev, double hardYDev, double paperW, double paperH)
        {
            // For example, on 240 mm paper a report of X 0 and width 945 (240 mm) with a 4.3 mm
            // hard margin becomes X 4.3 and width 240 − 8.6 = 231.4. A width already below 239 mm
            // keeps its reported value and only its start moves.
            double x = Units.DevModeToMm(areaDev.X);
            double y = Units.DevModeToMm(areaDev.Y);
            double w = Units.DevModeToMm(areaDev.Width);
            double h = Units.DevModeToMm(areaDev.Height);
            double hardX = Math.Max(0, Units.DevModeToMm(hardXDev));
            double hardY = Math.Max(0, Units.DevModeToMm(hardYDev));

            if (x < 0.05 && hardX > 0.05)
            {
                x = hardX;
                if (w >= paperW - 1 && paperW - 2 * hardX > 1) w = paperW - 2 * hardX;
            }
            if (y < 0.05 && hardY > 0.05)
            {
                y = hardY;
                if (h >= paperH - 1 && paperH - 2 * hardY > 1) h = paperH - 2 * hardY;
            }

            // The final clamp keeps the rectangle inside the paper. Negative starts become 0 and
            // widths are cut at the paper edge, so X 10 with width 235 on 240 mm paper becomes
            // 230. If either side ends below 1 mm, the whole page is returned instead.
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            if (x + w > paperW) w = Math.Max(0, paperW - x);
            if (y + h > paperH) h = Math.Max(0, paperH - y);
            if (w < 1 || h < 1) return new RectangleF(0f, 0f, (float)paperW, (float)paperH);
            return new RectangleF((float)x, (float)y, (float)w, (float)h);
        }

        /// <summary>构建几何计划。</summary>
        public static PrintGeometryPlan BuildPlan(object layout, PrintOptions opt, double paperW, double paperH,
            RectangleF printable, bool printableKnown, int rotation)
        {
            // The style comes from the layout; the calibration page passes null. Without a style
            // the safe inset falls back to 10 mm and the layout offsets to 0.
            FormStyle style = PageRender.GetStyle(layout);
            // Without options the plan gets a MarginSet of 10, allows scaling and uses no user
            // offset. With options, FitToPrintable alone decides whether scaling is allowed.
            return PrintGeometry.Compute(new PrintGeometryInput
            {
                PaperWMm = paperW,
                PaperHMm = paperH,
                PrintableMm = printable,
                PrintableKnown = printableKnown,
                Rotation = rotation,
                UserMargins = (opt != null ? opt.Margins() : new MarginSet(10d)),
                SafeInsetMm = SafeInset(style),
                AllowScale = (opt == null || opt.FitToPrintable),
                OffsetXMm = (opt != null ? opt.OffsetX : 0),
                OffsetYMm = (opt != null ? opt.OffsetY : 0),
                LayoutOffsetXMm = (style != null ? style.OffsetX : 0),
                LayoutOffsetYMm = (style != null ? style.OffsetY : 0)
            });
        }

        private static double SafeInset(FormStyle style)
        {
            double v = (style != null ? style.SafeInsetMm : 0);
            // Accepts 5 to 14 mm; NaN or any value outside that range falls back to 10. For
            // example, 4 gives 10, 14 stays 14 and 15 gives 10.
            if (double.IsNaN(v) || v < 5 || v > 14) v = 10;
            return v;
        }

        /// <summary>打印一组单据到打印机。</summary>
        public static PrintResult Print(List<DocData> docs, Func<DocData, object> layoutOf, PrintOptions opt)
        {
            var r = new PrintResult();
            // A null or empty list returns a result with Ok false and a message, without touching
            // the printer.
            if (docs == null || docs.Count == 0) { r.Message = "没有可打印的单据。"; return r; }
            if (opt == null) opt = new PrintOptions();

            try
            {
                var ps = new PrinterSettings();
                if (!string.IsNullOrWhiteSpace(opt.PrinterName)) ps.PrinterName = opt.PrinterName;
                // An invalid printer is reported as a message instead of thrown, as in the other
                // entry points.
                if (!ps.IsValid)
                {
                    r.Message = "未找到可用打印机，请先在“系统设置 → 打印”中选择打印机。";
                    return r;
                }

                // CreateDocument must run before Print. It resolves paper, rotation and tray, and
                // fills the engine's text fields that the result copies below.
                var engine = new PrintEngine(docs, layoutOf, opt, ps);
                PrintDocument pd = engine.CreateDocument();
                // Copies is clamped to 1 through 99 before the short cast, so 0 becomes 1 and 250
                // becomes 99.
                pd.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(99, opt.Copies));
                // The engine's PrintPage handler produces the pages, one per document, in list
                // order.
                pd.Print();

                r.Ok = true;
                // Pages is the document count. Scale, MarginsText and Geometry come from the first
                // page's plan only.
                r.Pages = docs.Count;
                r.UsedA4Fallback = engine.UsedA4;
                r.Mode = engine.ModeText;
                r.Warning = engine.Warning;
                r.Scale = engine.Scale;
                r.MarginsText = engine.MarginsText;
                r.Geometry = engine.Geometry;
                r.Message = "已发送到打印机：" + ps.PrinterName + "（" + engine.ModeText + "；进纸盘：" + engine.SourceText + "）";
                return r;
            }
            catch (Exception ex)
            {
                // Any exception from the settings, the engine setup or Print is logged in full and
                // returned as a failed result, not rethrown.
                Util.Log("print", ex.ToString());
                r.Message = "打印失败：" + ex.Message;
                return r;
            }
        }

        /// <summary>把打印输出写到文件（PDF 或打印机文件）。</summary>
        public static PrintResult PrintToFile(List<DocData> docs, Func<DocData, object> layoutOf, PrintOptions opt, string file)
        {
            var r = new PrintResult();
            if (docs == null || docs.Count == 0) { r.Message = "没有可打印的单据。"; return r; }
            if (opt == null) opt = new PrintOptions();
            try
            {
                var ps = new PrinterSettings();
                if (!string.IsNullOrWhiteSpace(opt.PrinterName)) ps.PrinterName = opt.PrinterName;
                if (!ps.IsValid) { r.Message = "未找到可用打印机。"; return r; }

                var engine = new PrintEngine(docs, layoutOf, opt, ps);
                PrintDocument pd = engine.CreateDocument();
                pd.PrinterSettings.PrintToFile = true;
                pd.PrinterSettings.PrintFileName = file;
                // StandardPrintController is set for file output whatever the Silent option says.
                pd.PrintController = new StandardPrintController();
                // A file left by an earlier run is removed first, so only this print can make it.
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                pd.Print();

                // Ok depends only on the file being present after Print returns; no other driver
                // result is checked.
                r.Ok = System.IO.File.Exists(file);
                r.Pages = docs.Count;
                r.Mode = engine.ModeText;
                r.Warning = engine.Warning;
                r.Scale = engine.Scale;
                r.MarginsText = engine.MarginsText;
                r.Geometry = engine.Geometry;
                r.Message = (r.Ok ? "已生成：" : "生成失败：") + file;
                return r;
            }
            catch (Exception ex)
            {
                Util.Log("printfile", ex.ToString());
                r.Message = "打印到文件失败：" + ex.Message;
                return r;
            }
        }

        /// <summary>导出 PDF（240 × 140mm，300 dpi）。</summary>
        public static PrintResult ExportPdf(string path, List<DocData> docs, Func<DocData, object> layoutOf)
        {
            var r = new PrintResult();
            try
            {
                if (docs == null || docs.Count == 0) { r.Message = "没有可导出的单据。"; return r; }
                // PDF output uses neither a printer nor a resolved paper context. The page size is
                // PdfExport's own, shown in the message, and 300 is passed as the dpi.
                PdfExport.Write(path, docs, layoutOf, 300);
                r.Ok = System.IO.File.Exists(path);
                r.Pages = docs.Count;
                r.Mode = "240×140mm（设计版式）";
                r.Message = r.Ok ? "已导出 PDF（页面 " + PdfExport.PageWMm + "×" + PdfExport.PageHMm + "mm，设计版式 1:1）：" + path : "PDF 导出失败。";
                return r;
            }
            catch (Exception ex)
            {
                Util.Log("pdf", ex.ToString());
                r.Message = "PDF 导出失败：" + ex.Message;
                return r;
            }
        }

        /// <summary>打印校准页（240 × 140mm）：画出物理页尺寸、可打印区、内容框（含坐标刻度）。</summary>
        public static PrintResult PrintCalibration(string printerName, PrintOptions opt)
        {
            var r = new PrintResult();
            opt = opt ?? new PrintOptions();
            try
            {
                var ps = new PrinterSettings();
                if (!string.IsNullOrWhiteSpace(printerName)) ps.PrinterName = printerName;
                // Here ps only checks the name and supplies it to the document. The paper choice
                // comes from ResolvePaper, the same context real printing uses.
                if (!ps.IsValid) { r.Message = "未找到可用打印机。"; return r; }

                // 校准页使用与真实打印相同的页面上下文（含 A4 / 纸张修正），几何用 PrintGeometry
                PaperContext ctx = ResolvePaper(printerName, opt);

                var pd = new PrintDocument();
                pd.DocumentName = "打印校准页";
                pd.PrintController = new StandardPrintController();
                pd.PrinterSettings.PrinterName = ps.PrinterName;
                // The calibration page copies paper size and orientation from the resolved
                // context. Without a Page it sends 945×551, the wide 240×140 form, in the
                // document's default orientation.
                PageSettings page = pd.DefaultPageSettings;
                page.Margins = new Margins(0, 0, 0, 0);
                page.PaperSize = (ctx.Page != null && ctx.Page.PaperSize != null)
                    ? ctx.Page.PaperSize : new PaperSize("240x140", 945, 551);
                if (ctx.Page != null) page.Landscape = ctx.Page.Landscape;

                // The handler writes last and the code after Print returns reads it, so the result
                // reports the plan of the printed page. If no page was rendered it stays null and
                // the result uses defaults.
                PrintGeometryPlan last = null;
                pd.PrintPage += (s, e) =>
                {
                    Graphics g = e.Graphics;
                    // A reported DpiX of 1 or less is replaced by 600, so the millimetre-to-pixel
                    // factor stays usable.
                    double dpi = g.DpiX > 1 ? g.DpiX : 600;
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

                    // 校准页按几何入口计算（与真实打印一致），减去可打印区起点再画
                    double paperWmm = e.PageBounds.Width > 0 ? Units.DevModeToMm(e.PageBounds.Width) : ctx.PaperWMm;
                    double paperHmm = e.PageBounds.Height > 0 ? Units.DevModeToMm(e.PageBounds.Height) : ctx.PaperHMm;
                    bool known;
                    RectangleF printable = ReadPrintableMm(e.PageSettings, paperWmm, paperHmm, out known);
                    PrintGeometryPlan plan = BuildPlan(null, opt, paperWmm, paperHmm, printable, known, ctx.Rotation);
                    last = plan;

                    double px = Units.MmToPx(1, dpi);
                    // The shift is applied before DrawPrinted, so under Mono the bitmap is placed
                    // with the same offset as direct drawing.
                    g.TranslateTransform((float)(-printable.X * px), (float)(-printable.Y * px));
                    DrawPrinted(g, paperWmm, paperHmm, dpi, pg => DrawCalibrationPage(pg, plan, dpi, ps.PrinterName, ctx, opt));
                    // Each calibration job has exactly one page.
                    e.HasMorePages = false;
                };

                pd.Print();
                r.Ok = true;
                r.Scale = (last != null ? last.Scale : 1);
                r.MarginsText = (last != null ? last.MarginsText : "");
                r.Geometry = (last != null ? last.Summary() : "");
                r.Message = "校准页已发送到打印机。" + (last != null ? " " + last.Summary() : "");
                return r;
            }
            catch (Exception ex)
            {
                Util.Log("calibration", ex.ToString());
                r.Message = "打印校准页失败：" + ex.Message;
                return r;
            }
        }

        /// <summary>
        /// Packs the loose arguments into PrintOptions; margins, offsets and tray keep PrintOptions
        /// defaults.
        /// </summary>
        public static PrintResult PrintCalibration(string printerName, string paperMode, int rotation, string orientation = "auto")
        {
            return PrintCalibration(printerName, new PrintOptions { PaperMode = paperMode, Rotation = rotation, Orientation = orientation });
        }

        private static void DrawCalibrationPage(Graphics g, PrintGeometryPlan plan, double dpi, string printerName,
            PaperContext ctx, PrintOptions opt)
        {
            // Every coordinate below is millimetres times px, in the paper coordinates set up by
            // the caller's translation.
            double px = Units.MmToPx(1, dpi);
            // The outer frame is drawn 1 px short of the paper size so its 1 px stroke stays on
            // the sheet and does not run past the right and bottom edges.
            double pw = plan.PaperWMm, ph = plan.PaperHMm;

            // 纸张外框
            using (var pen = new Pen(Color.FromArgb(90, 90, 90), 1f))
                g.DrawRectangle(pen, 0, 0, (float)((pw * px) - 1), (float)((ph * px) - 1));

            // 可打印区（虚线）
            if (plan.PrintableKnown)
            {
                // Pen widths have a pixel floor so strokes stay visible at low dpi. The dashed
                // printable outline is max(1, 0.25 mm in pixels) wide.
                using (var pen = new Pen(Color.FromArgb(120, 120, 120), (float)Math.Max(1, 0.25 * px)))
                {
                    pen.DashStyle = DashStyle.Dash;
                    pen.DashPattern = new float[] { 6f, 4f };
                    g.DrawRectangle(pen,
                        (float)(plan.PrintableMm.X * px), (float)(plan.PrintableMm.Y * px),
                        (float)(plan.PrintableMm.Width * px), (float)(plan.PrintableMm.Height * px));
                }
            }

            // 内容框（蓝色粗框）
            using (var pen = new Pen(Color.FromArgb(0, 112, 192), (float)Math.Max(1.2, 0.35 * px)))
                g.DrawRectangle(pen,
                    (float)(plan.ContentBoxMm.X * px), (float)(plan.ContentBoxMm.Y * px),
                    (float)(plan.ContentBoxMm.Width * px), (float)(plan.ContentBoxMm.Height * px));

            // 墨迹包围盒（绿色点线；超出可打印区时另加红框）
            RectangleF ink = plan.InkRectMm;
            // The ink box is always drawn as a green dotted line. When the plan reports overflow,
            // a thicker red frame is drawn over the same rectangle.
            using (var pen = new Pen(Color.FromArgb(46, 160, 67), 1.2f))
            {
                pen.DashStyle = DashStyle.Dot;
                g.DrawRectangle(pen,
                    (float)(ink.X * px), (float)(ink.Y * px),
                    (float)(ink.Width * px), (float)(ink.Height * px));
            }
            if (plan.OverflowsPrintable)
            {
                using (var pen = new Pen(Color.FromArgb(210, 30, 30), 2.2f))
                    g.DrawRectangle(pen, (float)(ink.X * px), (float)(ink.Y * px), (float)(ink.Width * px), (float)(ink.Height * px));
            }

            // 旋转后的版面包围盒（灰色虚线）
            RectangleF rot = plan.PlacedLayoutRectMm;
            using (var pen = new Pen(Color.FromArgb(150, 150, 150), 1f))
            {
                pen.DashStyle = DashStyle.Dash;
                pen.DashPattern = new float[] { 3f, 3f };
                g.DrawRectangle(pen,
                    (float)(rot.X * px), (float)(rot.Y * px),
                    (float)(rot.Width * px), (float)(rot.Height * px));
            }

            // 坐标刻度（每 10mm 一个刻度，每 50mm 标注数字）
            using (var grid = new Pen(Color.FromArgb(70, 70, 70), 1f))
            using (var font = new Font("Microsoft YaHei", (float)Units.MmToPx(2.6, dpi), GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(Color.FromArgb(60, 60, 60)))
            {
                // Draws ticks every 10 mm up to the floored paper size, with longer, labelled
                // ticks every 50 mm. On 240 mm paper x runs 0, 10, … 240, giving 25 ticks and
                // labels 0, 50, … 200.
                for (int x = 0; x <= (int)Math.Floor(pw); x += 10)
                {
                    float fx = (float)(x * px);
                    float len = (float)((x % 50 == 0 ? 3.2 : 1.8) * px);
                    g.DrawLine(grid, fx, 0, fx, len);
                    if (x % 50 == 0) g.DrawString(x.ToString(), font, brush, fx + 1, (float)(3.6 * px));
                }
                for (int y = 0; y <= (int)Math.Floor(ph); y += 10)
                {
                    float fy = (float)(y * px);
                    float len = (float)((y % 50 == 0 ? 3.2 : 1.8) * px);
                    g.DrawLine(grid, 0, fy, len, fy);
                    if (y % 50 == 0) g.DrawString(y.ToString(), font, brush, (float)(3.6 * px), fy + 1);
                }

                // The text block prints the plan's numbers so a measured sheet can be compared
                // against them. The printable area reads "未知（按整页）" when the driver reported none.
                string info = string.Format(
                    "打印校准页  {0}\r\n打印机：{1}\r\n纸张：{2:0.0}×{3:0.0} mm（{4}，{5}）\r\n可打印区：{6}\r\n生效边距：{7} mm（用户 {8}；不可打印 {9}）\r\n内容框：X {10:0.0}  Y {11:0.0}  {12:0.0}×{13:0.0} mm\r\n内容旋转：{14}°    缩放：{15}\r\n说明：虚线=可打印区  蓝线=内容框  绿点线=墨迹安全框  灰虚线=旋转后版面\r\n请用直尺核对 10mm 刻度；若刻度准确但内容偏移，调整该打印机的页边距预设。",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    printerName,
                    plan.PaperWMm, plan.PaperHMm,
                    (ctx != null ? ctx.ModeText : ""), (ctx != null && ctx.Page != null && ctx.Page.Landscape ? "横向" : "纵向"),
                    plan.PrintableKnown
                        ? string.Format("X {0:0.0} Y {1:0.0} {2:0.0}×{3:0.0} mm", plan.PrintableMm.X, plan.PrintableMm.Y, plan.PrintableMm.Width, plan.PrintableMm.Height)
                        : "未知（按整页）",
                    plan.MarginsText, plan.UserMargins.Text, plan.NonPrintableMargins.Text,
                    plan.ContentBoxMm.X, plan.ContentBoxMm.Y, plan.ContentBoxMm.Width, plan.ContentBoxMm.Height,
                    plan.Rotation, plan.ScaleText);

                // Both the requested and the effective offsets are shown, with a note when the
                // plan clamped them.
                info += string.Format("\r\n微调：请求 X {0:0.0} / Y {1:0.0} → 生效 X {2:0.0} / Y {3:0.0} mm{4}",
                    plan.RequestedOffsetXMm, plan.RequestedOffsetYMm, plan.OffsetXMm, plan.OffsetYMm,
                    plan.OffsetClamped ? "（已限制在可用范围）" : "");
                if (!string.IsNullOrEmpty(plan.OverflowNote)) info += "\r\n⚠ " + plan.OverflowNote;

                // The white backing has alpha 238 and is sized from the measured text. It is
                // capped at the paper edges, and the string is laid out in a rectangle with the
                // same limits, so neither runs past the sheet.
                using (var bg = new SolidBrush(Color.FromArgb(238, 255, 255, 255)))
                {
                    SizeF sz = g.MeasureString(info, font);
                    float px0 = (float)(6 * px), py0 = (float)(8 * px);
                    g.FillRectangle(bg, px0 - 2, py0 - 2, Math.Min(sz.Width + 4, (float)(pw * px - px0 - 2)),
                        Math.Min(sz.Height + 4, (float)(ph * px - py0 - 2)));
                    g.DrawString(info, font, brush, new RectangleF(px0, py0,
                        (float)(pw * px - px0 - 4), (float)(ph * px - py0 - 4)));
                }

                // The label sits 5 mm above the bottom edge, under the info block.
                g.DrawString("↑ 纸张左上角（0,0）", font, brush, (float)(4 * px), (float)(ph * px - 5 * px));
            }
        }

        /// <summary>绘制一张票据（几何入口；标尺/安全框等辅助图形由调用方另行绘制）。</summary>
        public static void DrawPlan(Graphics g, PrintGeometryPlan plan, object layout, DocData d, double dpi)
        {
            // A null Graphics or plan draws nothing.
            if (g == null || plan == null) return;
            double px = Units.MmToPx(1, dpi);
            // The state is saved and restored in finally, so the plan's transform does not leak
            // into what the caller draws next, such as the guides in RenderOnPaperPlan, even when
            // a renderer throws.
            GraphicsState saved = g.Save();
            try
            {
                PrintGeometry.ApplyTransform(g, plan, dpi);
                using (var c = new Canvas(g, px))
                {
                    // The layout style's offset is applied to the canvas inside the plan
                    // transform, before the page renderer draws the document for d.Kind.
                    PageRender.ApplyOffset(c, PageRender.GetStyle(layout));
                    Renderers.DrawPage(c, d.Kind, layout, d);
                }
            }
            finally { g.Restore(saved); }
        }

        /// <summary>按可打印区坐标与选项参数绘制一张票据。</summary>
        public static void DrawSheet(Graphics g, double dpi, double paperW, double paperH,
            double printX, double printY, double printW, double printH,
            int rotation, bool fitToPrintable, object layout, DocData d,
            double offsetXmm = 0, double offsetYmm = 0)
        {
            // A printable width or height of 1 mm or less counts as unknown and is replaced by the
            // whole paper. Margins here are PrintOptions defaults.
            bool known = (printW > 1 && printH > 1);
            RectangleF area = known ? new RectangleF((float)printX, (float)printY, (float)printW, (float)printH)
                                    : new RectangleF(0f, 0f, (float)paperW, (float)paperH);
            var opt = new PrintOptions { FitToPrintable = fitToPrintable, OffsetX = offsetXmm, OffsetY = offsetYmm };
            PrintGeometryPlan plan = BuildPlan(layout, opt, paperW, paperH, area, known, rotation);
            DrawPlan(g, plan, layout, d, dpi);
        }

        /// <summary>渲染完整一纸（背景 + 内容 + 可选辅助线），供图片导出/预览使用。</summary>
        public static Bitmap RenderOnPaper(object layout, DocData d, double paperWmm, double paperHmm, double dpi,
            int rotation, bool fitToPrintable, Color background = default(Color),
            double offsetXmm = 0, double offsetYmm = 0,
            double printableX = 0, double printableY = 0, double printableW = 0, double printableH = 0,
            double marginTop = 10, double marginRight = 10, double marginBottom = 10, double marginLeft = 10,
            bool drawGuides = false)
        {
            var opt = new PrintOptions
            {
                FitToPrintable = fitToPrintable,
                OffsetX = offsetXmm, OffsetY = offsetYmm,
                MarginTop = marginTop, MarginRight = marginRight, MarginBottom = marginBottom, MarginLeft = marginLeft
            };
            // Uses the same unknown-printable rule as DrawSheet. Unlike DrawSheet, the four
            // margins are passed through, each defaulting to 10 mm.
            bool known = (printableW > 1 && printableH > 1);
            RectangleF area = known ? new RectangleF((float)printableX, (float)printableY, (float)printableW, (float)printableH)
                                    : new RectangleF(0f, 0f, (float)paperWmm, (float)paperHmm);
            PrintGeometryPlan plan;
            return RenderOnPaperPlan(layout, d, paperWmm, paperHmm, dpi, rotation, opt, area, known, background, drawGuides, out plan);
        }

        /// <summary>渲染完整一纸（几何入口版本）。</summary>
        public static Bitmap RenderOnPaperPlan(object layout, DocData d, double paperWmm, double paperHmm, double dpi,
            int rotation, PrintOptions opt, RectangleF printable, bool printableKnown, Color background, bool drawGuides, out PrintGeometryPlan plan)
        {
            plan = BuildPlan(layout, opt, paperWmm, paperHmm, printable, printableKnown, rotation);
            double px = Units.MmToPx(1, dpi);
            // The bitmap covers the whole paper at the given dpi and is at least 1×1 pixel. Its
            // resolution is set to dpi so the image keeps its physical size when saved.
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(paperWmm * px)), Math.Max(1, (int)Math.Round(paperHmm * px)));
            bmp.SetResolution((float)dpi, (float)dpi);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // default(Color) is empty and means white.
                g.Clear(background.IsEmpty ? Color.White : background);
                g.PageUnit = GraphicsUnit.Pixel;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                DrawPlan(g, plan, layout, d, dpi);
                // Guides are drawn after DrawPlan has restored the graphics state, so they use
                // plain paper pixel coordinates.
                if (drawGuides) PrintGeometry.DrawGuides(g, plan, dpi, "");
            }
            return bmp;
        }

        /// <summary>
        /// Draws one printed page. Under Mono the printer Graphics (libgdiplus over cairo) places
        /// DrawString text in points and ignores the world transform, so there the page is drawn
        /// on a bitmap at the printer's dpi first and that bitmap is printed 1:1.
        /// </summary>
        private static void DrawPrinted(Graphics g, double paperWmm, double paperHmm, double dpi, Action<Graphics> draw)
        {
            // Type.GetType("Mono.Runtime") is non-null only under Mono; everywhere else the
            // callback draws straight onto the printer Graphics.
            if (Type.GetType("Mono.Runtime") == null) { draw(g); return; }
            double px = Units.MmToPx(1, dpi);
            int w = Math.Max(1, (int)Math.Round(paperWmm * px)), h = Math.Max(1, (int)Math.Round(paperHmm * px));
            using (var bmp = new Bitmap(w, h))
            {
                bmp.SetResolution((float)dpi, (float)dpi);
                using (Graphics bg = Graphics.FromImage(bmp))
                {
                    bg.Clear(Color.White);
                    bg.PageUnit = GraphicsUnit.Pixel;
                    bg.SmoothingMode = SmoothingMode.HighQuality;
                    bg.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    draw(bg);
                }
                // The bitmap is drawn at its pixel size under the caller's Pixel page unit and
                // current translation, so it lands 1:1 at the paper origin.
                g.DrawImage(bmp, new RectangleF(0, 0, w, h));
            }
        }

        // ============================================================
        //                         打印引擎
        // ============================================================
        private sealed class PrintEngine
        {
            private readonly List<DocData> _docs;
            private readonly Func<DocData, object> _layoutOf;
            private readonly PrintOptions _opt;
            private readonly PrinterSettings _ps;
            /// <summary>
            /// Index of the next document to print. It advances once per PrintPage event and is
            /// never set back, so an engine prints its list a single time.
            /// </summary>
            private int _index;

            // 打印结果信息
            public bool UsedA4;
            /// <summary>
            /// The result fields are filled by CreateDocument and by the first PrintPage event; the
            /// entry points copy them into PrintResult after Print returns.
            /// </summary>
            public string SourceText = "";
            public string ModeText = "";
            public string Warning = "";
            public double Scale = 1.0;
            public string MarginsText = "";
            public string Geometry = "";

            // 旋转角度：先取打印选项，创建文档时改用页面上下文解析的结果
            private int _rotation;
            /// <summary>
            /// Taken from ResolvePaper. It picks the fallback page size and the expected shape in
            /// the first-page mismatch check.
            /// </summary>
            private bool _wantTall;

            public PrintEngine(List<DocData> docs, Func<DocData, object> layoutOf, PrintOptions opt, PrinterSettings ps)
            {
                _docs = docs;
                _layoutOf = layoutOf;
                _opt = opt;
                _ps = ps;
                // The rotation from the options is only a starting value. CreateDocument replaces
                // it with the context's rotation, which may be auto-chosen for tall paper.
                _rotation = PrintGeometry.NormalizeRotation(opt.Rotation);
            }

            public PrintDocument CreateDocument()
            {
                var pd = new PrintDocument();
                pd.DocumentName = "票小印";
                // Silent mode replaces the default controller, which suppresses the printing
                // status dialog.
                if (_opt.Silent) pd.PrintController = new StandardPrintController();
                // Setting the printer name can throw. The document then keeps its default printer,
                // while ResolvePaper still uses _ps.PrinterName.
                try { pd.PrinterSettings.PrinterName = _ps.PrinterName; } catch { }

                // 先解析页面上下文，确定横/纵向与纸张
                PaperContext ctx = Printing.ResolvePaper(_ps.PrinterName, _opt);
                // Context values are copied before any page prints. Scale is reset to 1 because
                // only the first page sets it.
                UsedA4 = ctx.UsedA4;
                _wantTall = ctx.WantTall;
                _rotation = ctx.Rotation;
                ModeText = ctx.ModeText;
                Warning = ctx.Warning;
                Scale = 1.0;
                PageSettings page = pd.DefaultPageSettings;
                page.Margins = new Margins(0, 0, 0, 0); // 空白边距由排版内容统一控制
                // Without a resolved Page, a custom design-sized form is sent, already shaped for
                // the wanted orientation, so Landscape stays false.
                if (ctx.Page != null && ctx.Page.PaperSize != null)
                {
                    page.PaperSize = ctx.Page.PaperSize;
                    page.Landscape = ctx.Page.Landscape;
                }
                else
                {
                    page.PaperSize = _wantTall ? new PaperSize("140x240", 551, 945) : new PaperSize("240x140", 945, 551);
                    page.Landscape = false;
                }

                // 指定进纸盘
                try
                {
                    // The tray lookup uses the document's own settings. When nothing matches, the
                    // driver's tray is left in place and the text reads "驱动默认".
                    PaperSource src = Printing.FindSource(pd.PrinterSettings, _opt.PaperSourceKind, _opt.PaperSourceName);
                    if (src != null)
                    {
                        page.PaperSource = src;
                        SourceText = src.SourceName + "（DMBIN " + src.RawKind + "）";
                    }
                    else SourceText = "驱动默认";
                }
                catch (Exception ex) { Util.Log("paperSource", ex.Message); SourceText = "驱动默认"; }

                // Pages are produced on demand through the handler; the returned document has
                // printed nothing yet.
                pd.PrintPage += OnPrintPage;
                return pd;
            }

            private void OnPrintPage(object sender, PrintPageEventArgs e)
            {
                // Guards against an extra PrintPage event after the list is exhausted.
                if (_index >= _docs.Count) { e.HasMorePages = false; return; }

                DocData d = _docs[_index];
                // The layout is resolved per document, so one batch may mix document kinds and
                // layouts.
                object layout = _layoutOf(d);
                Graphics g = e.Graphics;
                double dpi = (g.DpiX > 1) ? g.DpiX : 600;
                // 以像素为单位绘制
                g.PageUnit = GraphicsUnit.Pixel;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

                // 打印边界（设备单位）→ 可打印区域（毫米）
                double pw = (e.PageBounds.Width > 0) ? Units.DevModeToMm(e.PageBounds.Width) : (_wantTall ? 140d : 240d);
                double ph = (e.PageBounds.Height > 0) ? Units.DevModeToMm(e.PageBounds.Height) : (_wantTall ? 240d : 140d);
                bool known;
                RectangleF printable = Printing.ReadPrintableMm(e.PageSettings, pw, ph, out known);

                // A plan is built for every page, so each document uses its own layout's style;
                // only the first page's plan is reported.
                PrintGeometryPlan plan = Printing.BuildPlan(layout, _opt, pw, ph, printable, known, _rotation);
                // Summary values, log lines and warnings come from the first page only, so they
                // describe the whole job once.
                if (_index == 0)
                {
                    Scale = plan.Scale;
                    MarginsText = plan.MarginsText;
                    Geometry = plan.Summary();
                    Util.Log("print", string.Format(
                        "geometry paper={0:0.0}x{1:0.0} printable={2:0.0}x{3:0.0}@{4:0.0},{5:0.0} margins={6} box={7:0.0}x{8:0.0} rot={9} scale={10:0.####} origin={11:0.0},{12:0.0} offset={13:0.0},{14:0.0}",
                        pw, ph, printable.Width, printable.Height, printable.X, printable.Y,
                        plan.MarginsText, plan.ContentBoxMm.Width, plan.ContentBoxMm.Height, _rotation,
                        plan.Scale, plan.OriginXMm, plan.OriginYMm, plan.OffsetXMm, plan.OffsetYMm));

                    // 安全检查（用页面上下文判断，仅记录/提示，绝不拦截）
                    if (!string.IsNullOrEmpty(plan.Note)) Util.Log("print", plan.Note);
                    string shapeNote = "";
                    {
                        // The shape check runs outside the A4 modes with a 2 mm tolerance. For
                        // example, 240.5×139.7 passes, while a driver reporting 210×297 in actual
                        // mode adds a note.
                        string mode = string.IsNullOrEmpty(_opt.PaperMode) ? "actual" : _opt.PaperMode;
                        double wantW = _wantTall ? 140d : 240d, wantH = _wantTall ? 240d : 140d;
                        if (!string.Equals(mode, "a4center", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(mode, "a4fit", StringComparison.OrdinalIgnoreCase)
                            && (Math.Abs(pw - wantW) > 2 || Math.Abs(ph - wantH) > 2))
                        {
                            shapeNote = string.Format("打印机报告的页面为 {0:0.0}×{1:0.0}mm，与目标（{2:0}×{3:0}mm）不一致。", pw, ph, wantW, wantH);
                        }
                    }
                    // Warnings build up in a fixed order, joined by spaces: the context warning,
                    // then scaling or clipping (never both), then shape mismatch, offset note and
                    // overflow note. None of them stops printing.
                    if (plan.Scaled)
                    {
                        string n = string.Format("内容墨迹超出边距可容纳范围，已等比缩放至 {0:0.#}%（内容框 {1:0.#}×{2:0.#}mm）。如需 1:1，请减小页边距。",
                            plan.Scale * 100, plan.ContentBoxMm.Width, plan.ContentBoxMm.Height);
                        Warning = string.IsNullOrEmpty(Warning) ? n : (Warning + " " + n);
                    }
                    else if (plan.Clipped)
                    {
                        string n = "内容墨迹超出内容框，已按 1:1 输出，可能裁切；请减小页边距或开启自动缩放。";
                        Warning = string.IsNullOrEmpty(Warning) ? n : (Warning + " " + n);
                    }
                    if (!string.IsNullOrEmpty(shapeNote)) Warning = string.IsNullOrEmpty(Warning) ? shapeNote : (Warning + " " + shapeNote);
                    if (!string.IsNullOrEmpty(plan.OffsetNote))
                    {
                        Util.Log("print", plan.OffsetNote);
                        Warning = string.IsNullOrEmpty(Warning) ? plan.OffsetNote : (Warning + " " + plan.OffsetNote);
                    }
                    if (!string.IsNullOrEmpty(plan.OverflowNote))
                    {
                        Util.Log("print", plan.OverflowNote);
                        Warning = string.IsNullOrEmpty(Warning) ? plan.OverflowNote : (Warning + " " + plan.OverflowNote);
                    }
                }

                // 画布原点位于可打印区域左上角，平移 -(printable.X, printable.Y) 后与纸张坐标一致
                double pxF = Units.MmToPx(1, dpi);
                g.TranslateTransform((float)(-printable.X * pxF), (float)(-printable.Y * pxF));
                // Under Mono, DrawPrinted renders to a bitmap at the printer dpi; the translation
                // just applied still positions that bitmap.
                Printing.DrawPrinted(g, pw, ph, dpi, pg => Printing.DrawPlan(pg, plan, layout, d, dpi));
                _index++;
                // HasMorePages asks for the next PrintPage event; false after the last document
                // ends the job.
                e.HasMorePages = (_index < _docs.Count);
            }
        }
    }
}

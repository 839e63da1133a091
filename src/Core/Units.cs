/*
 * Converts between millimetres, inches, points, pixels at a given dpi, and printer units of 1/100
 * inch, always going through the inch. MarginSet carries the four-side millimetre margins that the
 * geometry code clamps and combines.
 */
using System;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 单位换算。打印机页面单位：1 英寸 = 100 个单位。
    /// 位图 / PDF / 预览：像素 = 英寸 × DPI，点 = 英寸 × 72。
    /// 排版仍以毫米为单位；输出层在绘制时按 DPI 换算。
    /// </summary>
    public static class Units
    {
        public const double MmPerInch = 25.4;
        public const double PtPerInch = 72.0;
        public const double DevModePerInch = 100.0;

        /// <summary>
        /// Example: 240 mm → 944.88 printer units, and 100 units → 25.4 mm.
        /// </summary>
        public static double MmToDevMode(double mm) { return mm / MmPerInch * DevModePerInch; }
        public static double DevModeToMm(double v) { return v / DevModePerInch * MmPerInch; }
        /// <summary>
        /// Example: 240 mm → 680.31 pt.
        /// </summary>
        public static double MmToPt(double mm) { return mm / MmPerInch * PtPerInch; }
        public static double PtToMm(double pt) { return pt / PtPerInch * MmPerInch; }
        /// <summary>
        /// Example: 25.4 mm at 300 dpi → 300 px, and 1 mm → about 11.81 px.
        /// </summary>
        public static double MmToPx(double mm, double dpi) { return mm / MmPerInch * dpi; }
        public static double PxToMm(double px, double dpi) { return px / dpi * MmPerInch; }
        public static double MmToInch(double mm) { return mm / MmPerInch; }
        public static double InchToMm(double inch) { return inch * MmPerInch; }
        public static double PxPerMm(double dpi) { return dpi / MmPerInch; }
        public static double PtToPx(double pt, double dpi) { return pt / PtPerInch * dpi; }
    }

    /// <summary>四边距（毫米）。</summary>
    public sealed class MarginSet
    {
        /// <summary>
        /// No range is enforced here; PrintGeometry.ClampMargins limits values to 5–40 mm.
        /// </summary>
        public double Left, Top, Right, Bottom;

        public MarginSet() { }
        public MarginSet(double all) { Left = Top = Right = Bottom = all; }
        /// <summary>
        /// Arguments run left, top, right, bottom, while Text lists top, bottom, left, right.
        /// </summary>
        public MarginSet(double left, double top, double right, double bottom)
        { Left = left; Top = top; Right = right; Bottom = bottom; }

        /// <summary>复制一份。</summary>
        public MarginSet Clone() { return new MarginSet(Left, Top, Right, Bottom); }

        /// <summary>说明文本：上/下/左/右。</summary>
        public string Text
        {
            get { return String.Format("上{0:0.#}/下{1:0.#}/左{2:0.#}/右{3:0.#}", Top, Bottom, Left, Right); }
        }
    }
}

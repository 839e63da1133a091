/*
 * Turns bill amounts into text and draws bill content. AmountText gives Chinese uppercase words,
 * per-position digits for a boxed amount grid, or a grouped decimal string. Canvas draws lines,
 * boxes and text on a Graphics in millimetre coordinates scaled by S pixels per millimetre,
 * turning each FontSpec into a pixel-sized Font through FontPicker, which loads the installed
 * families once and substitutes a known fallback for a missing family. Each Canvas caches fonts
 * and text widths, places text by measuring it and aligning a padded rectangle, and disposes its
 * cached fonts in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace PiaojuPrint.Core
{
    // ---------------------------------------------------------------
    // AmountText — 金额的数字、大写、票据分位三种表达
    // ---------------------------------------------------------------
    public static class AmountText
    {
        /// <summary>
        /// Dig is indexed by digit value, Pos by place inside a four-digit group (units to
        /// thousands), GroupUnit by group index counting from the lowest.
        /// </summary>
        private static readonly string[] Dig = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
        private static readonly string[] Pos = { "", "拾", "佰", "仟" };
        private static readonly string[] GroupUnit = { "", "万", "亿", "万亿" };

        // 人民币大写
        // 例：1234.56 -> 壹仟贰佰叁拾肆元伍角陆分
        public static string ToChinese(decimal amount)
        {
            // Negative amounts are converted by magnitude with a leading 负.
            if (amount < 0) return "负" + ToChinese(-amount);

            // Rounds to whole fen, half away from zero: 1234.565 gives 123457 fen, so yuan 1234,
            // jiao 5, fen 7. An amount whose fen count exceeds the long range makes the cast throw
            // OverflowException.
            long fen = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
            long yuan = fen / 100;
            int jiao = (int)((fen / 10) % 10);
            int fenPart = (int)(fen % 10);

            var sb = new StringBuilder();
            sb.Append(IntToChinese(yuan));
            sb.Append("元");
            
            // Suffix rules: no jiao and no fen gives 元整, jiao alone gives …角整, jiao and fen give
            // …角…分, and fen with zero jiao inserts 零, so 10.05 becomes 壹拾元零伍分.
            if (jiao == 0 && fenPart == 0)
            {
                sb.Append("整");
            }
            else
            {
                if (jiao > 0) sb.Append(Dig[jiao]).Append("角");
                if (fenPart > 0)
                {
                    if (jiao == 0) sb.Append("零");  // 元后角为 0 但有分，补「零」
                    sb.Append(Dig[fenPart]).Append("分");
                }
                else
                {
                    sb.Append("整");
                }
            }
            return sb.ToString();
        }

        // 以分为单位的金额转大写
        public static string ToChinese(long cents)
        {
            // The cent count is scaled back to yuan, so 123456 becomes 1234.56, then formatted by
            // the decimal overload.
            return ToChinese((decimal)cents / 100m);
        }

        /// <summary>
        /// Splits n into four-digit groups, lowest first, then writes them from the highest. A 零
        /// goes before a group when an all-zero group was skipped or the group has fewer than four
        /// digits, and trailing zero groups add nothing. Example: 100200300 gives groups 300, 20, 1
        /// and reads 壹亿零贰拾万零叁佰; 100000001 reads 壹亿零壹; 10000 reads 壹万.
        /// </summary>
        private static string IntToChinese(long n)
        {
            if (n == 0) return "零";

            var groups = new List<int>();
            for (long r = n; r > 0; r /= 10000) groups.Add((int)(r % 10000));

            var sb = new StringBuilder();
            bool pendingZero = false;
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                int g = groups[i];
                if (g == 0)
                {
                    if (sb.Length > 0) pendingZero = true;
                    continue;
                }
                if (sb.Length > 0)
                {
                    if (pendingZero || g < 1000) sb.Append("零");
                }
                pendingZero = false;
                sb.Append(GroupToChinese(g));
                if (i < GroupUnit.Length) sb.Append(GroupUnit[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one group from thousands to units: zeros before the first non-zero digit and
        /// after the last are dropped, and a run of inner zeros becomes one 零, so 1005 gives 壹仟零伍
        /// and 1050 gives 壹仟零伍拾.
        /// </summary>
        private static string GroupToChinese(int g)
        {
            var sb = new StringBuilder();
            bool pendingZero = false;
            int div = 1000;
            for (int p = 3; p >= 0; p--)
            {
                int d = (g / div) % 10;
                if (d == 0)
                {
                    if (sb.Length > 0) pendingZero = true;
                }
                else
                {
                    if (pendingZero) { sb.Append("零"); pendingZero = false; }
                    sb.Append(Dig[d]).Append(Pos[p]);
                }
                div /= 10;
            }
            return sb.ToString();
        }

        // 票据专用「仟佰拾万仟佰拾元角分」分位数组
        // 返回 char[10]，'\0' 表示该位留空（高位的前导零）
        public static char[] PositionDigits(long cents, bool blankLeading = true)
        {
            if (cents < 0) cents = -cents;
            // Index 0 to 9 map to 仟万 through 分, so index 7 is 元. Only the lowest ten digits are
            // kept; higher digits of a larger amount are dropped.
            var a = new char[10];
            long fen = cents;
            // 从右往左取 10 位
            for (int i = 9; i >= 0; i--)
            {
                a[i] = (char)('0' + (int)(fen % 10));
                fen /= 10;
            }
            if (blankLeading)
            {
                // Blanks leading zeros in indices 0 to 7 only, so 角 and 分 always show a digit
                // while 元 may be blank: 123456 fen gives four blanks then 1 2 3 4 5 6, and 5 fen
                // gives eight blanks then 0 5.
                int leadLen = 0;
                for (; leadLen < 8; leadLen++)
                {
                    if (a[leadLen] == '0') a[leadLen] = '\0';
                    else break;
                }
            }
            return a;
        }

        // 小写金额（带千位分隔）
        public static string LowerAmount(long cents)
        {
            // Invariant culture fixes the separators: 123456 gives 1,234.56 and -5 gives -0.05.
            return ((decimal)cents / 100m).ToString("#,##0.00", CultureInfo.InvariantCulture);
        }
    }

    // ---------------------------------------------------------------
    // FontPicker — 按「本机实装字体」在 已知票据字体 中兜底
    // ---------------------------------------------------------------
    public sealed class FontSpec
    {
        /// <summary>
        /// A requested family name; Canvas.GetFont runs it through FontPicker.Resolve before
        /// creating a Font.
        /// </summary>
        public string Family;
        public double SizePt;
        public bool Bold;
        public bool Italic;
        public FontSpec(string family, double sizePt, bool bold = false, bool italic = false)
        {
            Family = family; SizePt = sizePt; Bold = bold; Italic = italic;
        }
        public FontSpec With(double sizePt) { return new FontSpec(Family, sizePt, Bold, Italic); }
    }

    public static class FontPicker
    {
        /// <summary>
        /// Case-insensitive, so Exists and Resolve match installed names regardless of letter case.
        /// </summary>
        private static readonly HashSet<string> Installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool loaded;

        public static void Load()
        {
            // Runs once: if enumerating fonts throws, the error is ignored and the set keeps what
            // was added so far, yet loaded is still set, so later calls do not retry.
            if (loaded) return;
            try
            {
                using (var col = new InstalledFontCollection())
                {
                    foreach (var f in col.Families)
                    {
                        Installed.Add(f.Name);
                    }
                }
            }
            catch { }
            loaded = true;
        }

        public static bool Exists(string name)
        {
            Load();
            if (string.IsNullOrWhiteSpace(name)) return false;
            return Installed.Contains(name.Trim());
        }

        public static string Resolve(string name)
        {
            Load();
            // An installed name is returned trimmed and in the caller's casing, since the lookup
            // ignores case.
            if (!string.IsNullOrWhiteSpace(name) && Installed.Contains(name.Trim()))
                return name.Trim();

            string[] fallbacks;
            // The lowercased name picks a fallback list tried in order, with the family of
            // SystemFonts.DefaultFont as the last resort; for example a missing 仿宋 tries 仿宋,
            // FangSong, 宋体, then SimSun.
            string key = (name ?? "").Trim().ToLowerInvariant();
            switch (key)
            {
                case "楷体": case "kaiti": case "楷体_gb2312":
                    fallbacks = new[] { "楷体", "KaiTi", "楷体_GB2312", "宋体", "SimSun", "Microsoft YaHei" };
                    break;
                case "宋体": case "simsun":
                    fallbacks = new[] { "宋体", "SimSun", "Microsoft YaHei", "微软雅黑" };
                    break;
                case "黑体": case "simhei":
                    fallbacks = new[] { "黑体", "SimHei", "Microsoft YaHei", "微软雅黑" };
                    break;
                case "仿宋": case "fangsong":
                    fallbacks = new[] { "仿宋", "FangSong", "宋体", "SimSun" };
                    break;
                default:
                    fallbacks = new[] { "宋体", "SimSun", "Microsoft YaHei", "微软雅黑", "Arial" };
                    break;
            }

            foreach (string f in fallbacks)
                if (Installed.Contains(f)) return f;

            return SystemFonts.DefaultFont.FontFamily.Name;
        }
    }

    // ---------------------------------------------------------------
    // Canvas — 自行绘制的画布：坐标与尺寸一律用毫米
    // ---------------------------------------------------------------
    public sealed class Canvas : IDisposable
    {
        /// <summary>
        /// Not disposed by Canvas; whoever created the Graphics keeps ownership of it.
        /// </summary>
        public Graphics G;
        /// <summary>
        /// At 300 dpi this is 300 / 25.4, about 11.81.
        /// </summary>
        public double S;                      // px / mm
        public Color Ink = Color.Black;
        public Color SoftInk = Color.FromArgb(120, 120, 120);
        public Color Shade = Color.FromArgb(228, 228, 228);

        private readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();
        private readonly Dictionary<string, float> _widths = new Dictionary<string, float>();

        public Canvas(Graphics g, double pxPerMm)
        {
            G = g;
            S = pxPerMm;
            // Every later drawing call inherits these quality settings, so they are set once here.
            G.SmoothingMode = SmoothingMode.AntiAlias;
            G.PixelOffsetMode = PixelOffsetMode.HighQuality;
            G.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            G.InterpolationMode = InterpolationMode.HighQualityBicubic;
        }

        public float Px(double mm) { return (float)(mm * S); }

        public Font GetFont(FontSpec spec)
        {
            string fam = FontPicker.Resolve(spec.Family);
            int hash = 0;
            unchecked
            {
                // The key also carries the full family, size, bold and italic values, so two specs
                // share a Font only when they agree on all of them; returned fonts stay owned by
                // the cache and are disposed in Dispose.
                hash = (fam.GetHashCode() * 397) ^ (int)(spec.SizePt * 100) ^ (spec.Bold ? 1 : 0) << 24 ^ (spec.Italic ? 1 : 0) << 25;
            }
            string key = hash + "|" + fam + "|" + spec.SizePt.ToString("0.##") + "|" + spec.Bold + "|" + spec.Italic;
            Font f;
            if (_fonts.TryGetValue(key, out f)) return f;
            // S * MmPerInch is the pixels per inch. At 300 dpi a 10 pt font is 10 / 72 * 300,
            // about 41.7 px.
            float size = (float)Units.PtToPx(spec.SizePt, S * Units.MmPerInch);
            // Sizes under one pixel are raised to 1, so tiny point sizes or scales still create a
            // valid Font.
            if (size < 1f) size = 1f;
            var st = FontStyle.Regular;
            if (spec.Bold) st |= FontStyle.Bold;
            if (spec.Italic) st |= FontStyle.Italic;
            f = new Font(fam, size, st, GraphicsUnit.Pixel);
            _fonts[key] = f;
            return f;
        }

        /// <summary>
        /// Returns the width in pixels, not millimetres. Callers divide by S. Widths are cached by
        /// text, font name, size and style.
        /// </summary>
        public float Measure(string text, FontSpec spec)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var f = GetFont(spec);
            string key = text + "|" + f.Name + "|" + f.SizeInPoints.ToString("0.##") + "|" + f.Style;
            float w;
            if (_widths.TryGetValue(key, out w)) return w;
            using (var sf = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip))
            {
                w = G.MeasureString(text, f, new PointF(0, 0), sf).Width;
            }
            _widths[key] = w;
            return w;
        }

        public void Line(double x1, double y1, double x2, double y2, double width = 0.25)
        {
            // Pen width never drops below 1 px: 0.25 mm is about 2.95 px at S 11.81, but about
            // 0.94 px at S 3.78, which is raised to 1.
            using (var p = new Pen(Ink, Math.Max(1, Px(width))))
                G.DrawLine(p, Px(x1), Px(y1), Px(x2), Px(y2));
        }
        public void DashLine(double x1, double y1, double x2, double y2, double width = 0.2, float[] dash = null)
        {
            using (var p = new Pen(Ink, Math.Max(1, Px(width))))
            {
                // DashPattern entries are multiples of the pen width; the default alternates a
                // long dash and a dot.
                p.DashPattern = dash ?? new[] { 4f, 2f, 1f, 2f };
                G.DrawLine(p, Px(x1), Px(y1), Px(x2), Px(y2));
            }
        }
        public void Rect(double x, double y, double w, double h, double lineWidth = 0.25)
        {
            using (var p = new Pen(Ink, Math.Max(1, Px(lineWidth))))
                G.DrawRectangle(p, Px(x), Px(y), Px(w), Px(h));
        }
        public void FillRect(double x, double y, double w, double h, Color c)
        {
            using (var b = new SolidBrush(c)) G.FillRectangle(b, Px(x), Px(y), Px(w), Px(h));
        }
        public void HatchRect(double x, double y, double w, double h, Color c, double gapMm = 0.45, double lineW = 0.1)
        {
            using (var p = new Pen(c, Math.Max(1, Px(lineW))))
            {
                // Draws horizontal lines every gapMm from y to y + h inclusive, inset 0.3 mm from
                // each side; h 2 with the default gap gives lines at offsets 0, 0.45, 0.9, 1.35
                // and 1.8.
                for (double yy = y; yy <= y + h; yy += gapMm)
                    G.DrawLine(p, Px(x + 0.3), Px(yy), Px(x + w - 0.3), Px(yy));
            }
        }
        // 居中绘制：cx/cy 为文字中心的 mm 坐标
        public void Text(string text, double cx, double cy, FontSpec spec, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            var f = GetFont(spec);
            float tw = Measure(text, spec);
            // The box is centered on cx with 2 px of padding each side and spans one font height
            // above and below cy; center alignment with NoClip puts the text's middle on the given
            // point.
            var r = new RectangleF(Px(cx) - tw / 2f - 2f, Px(cy) - f.Height, tw + 4f, f.Height * 2f);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                sf.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                using (var b = new SolidBrush(color ?? Ink))
                    G.DrawString(text, f, b, r, sf);
            }
        }

        // 文本左对齐：x 是文本左侧位置
        public void TextAt(string text, double x, double cy, FontSpec spec, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            var f = GetFont(spec);
            float tw = Measure(text, spec);
            // 绘制区域从 x 到 text 右侧 + 边距
            var r = new RectangleF(Px(x) - 1f, Px(cy) - f.Height, tw + 6f, f.Height * 2f);
            
            using (var sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Near;
                sf.LineAlignment = StringAlignment.Center;
                sf.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                using (var b = new SolidBrush(color ?? Ink))
                    G.DrawString(text, f, b, r, sf);
            }
        }

        // 文本右对齐：rightX 是文本右侧位置
        public void TextRight(string text, double rightX, double cy, FontSpec spec, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            var f = GetFont(spec);
            float tw = Measure(text, spec);
            // The box's right edge sits 4 px right of rightX, and Far alignment puts the end of
            // the text against that edge.
            var r = new RectangleF(Px(rightX) - tw - 4f, Px(cy) - f.Height, tw + 8f, f.Height * 2f);
            using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                sf.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                using (var b = new SolidBrush(color ?? Ink))
                    G.DrawString(text, f, b, r, sf);
            }
        }

        // 自由格式框（ha/va 由调用方决定，默认 中心）
        public void TextBox(string text, double x, double y, double w, double h, FontSpec spec,
                            StringAlignment ha = StringAlignment.Center,
                            StringAlignment va = StringAlignment.Center,
                            Color? color = null, bool wrap = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            var f = GetFont(spec);
            // NoClip is always set, so text may spill past the box; NoWrap is added unless wrap is
            // requested, keeping the text on one line.
            var flags = StringFormatFlags.NoClip;
            if (!wrap) flags |= StringFormatFlags.NoWrap;
            using (var sf = new StringFormat { Alignment = ha, LineAlignment = va, FormatFlags = flags, Trimming = StringTrimming.EllipsisCharacter })
            using (var b = new SolidBrush(color ?? Ink))
                G.DrawString(text, f, b, new RectangleF(Px(x), Px(y), Px(w), Px(h)), sf);
        }

        // 均匀分开：字间距等分，使字符串恰好落在 [x0,x1] 之间
        public void Justify(string text, double x0, double x1, double cy,
                            FontSpec spec, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // A single character is centered in the span, which also avoids dividing by zero in
            // the step below.
            if (text.Length == 1) { Text(text, (x0 + x1) / 2, cy, spec, color); return; }
            // Uses the first character's width for all of them: the first center is x0 + w0 / 2
            // and the last lands at x1 - w0 / 2. Example: two characters with x0 10, x1 30 and w0
            // 4 give step 16 and centers 12 and 28.
            double w0 = Measure(text.Substring(0, 1), spec) / S;
            double step = (x1 - x0 - w0) / (text.Length - 1);
            double x = x0 + w0 / 2;
            foreach (char c in text)
            {
                Text(c.ToString(), x, cy, spec, color);
                x += step;
            }
        }

        // 竖排 (上下对齐)
        public void Vertical(string text, double cx, double y0, double y1,
                             FontSpec spec, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Takes the first character's measured width as each character's height. Example: y0
            // 10, y1 40, h0 4 and four characters give span 26 / 3, about 8.67, and centers 12,
            // about 20.67, 29.33 and 38; one character gives span 0 and sits at y0 + h0 / 2.
            double h0 = Measure(text.Substring(0, 1), spec) / S;
            double step = (y1 - y0) - h0;
            double span = text.Length > 1 ? step / (text.Length - 1) : 0;
            double y = y0 + h0 / 2;
            foreach (char c in text)
            {
                Text(c.ToString(), cx, y, spec, color);
                y += span;
            }
        }

        // 竖排，每个字先铺白底再绘制
        public void VerticalOnLine(string text, double cx, double y0, double y1,
                                   FontSpec spec, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            double h0 = Measure(text.Substring(0, 1), spec) / S;
            double step = (y1 - y0) - h0;
            double span = text.Length > 1 ? step / (text.Length - 1) : 0;
            double y = y0 + h0 / 2;
            foreach (char c in text)
            {
                // A fixed 4.6 by 4.2 mm white patch under each character hides any line beneath
                // it, whatever the font size.
                FillRect(cx - 2.3, y - 2.1, 4.6, 4.2, Color.White);
                Text(c.ToString(), cx, y, spec, color);
                y += span;
            }
        }
        // 复选框
        public void CheckBox(double x, double y, double size = 3, bool filled = false)
        {
            float left = Px(x), top = Px(y), s = Px(size);
            using (var p = new Pen(Ink, Math.Max(1, Px(0.25))))
                G.DrawRectangle(p, left, top, s, s);
            if (filled)
            {
                // The tick is two strokes placed by fractions of the box size, drawn with a pen of
                // at least 1.2 px.
                using (var tick = new Pen(Ink, (float)Math.Max(1.2, Px(0.45))))
                {
                    G.DrawLine(tick,
                               left + s * 0.15f, top + s * 0.55f,
                               left + s * 0.42f, top + s * 0.82f);
                    G.DrawLine(tick,
                               left + s * 0.42f, top + s * 0.82f,
                               left + s * 0.88f, top + s * 0.18f);
                }
            }
        }

        // 文字旋转后绘制
        public void TextRotated(string text, double cx, double cy, FontSpec spec, float angleDegrees, Color? color = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Saving and restoring the Graphics state keeps the translate and rotate from reaching
            // later drawing, even if drawing throws.
            var st = G.Save();
            try
            {
                // Translating first makes the rotation pivot on (cx, cy); the text box is then
                // centered on the new origin.
                G.TranslateTransform(Px(cx), Px(cy));
                G.RotateTransform(angleDegrees);
                var f = GetFont(spec);
                float tw = Measure(text, spec);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var b = new SolidBrush(color ?? Ink))
                    G.DrawString(text, f, b, new RectangleF(-tw / 2 - 2, -(float)f.Height, tw + 4, f.Height * 2), sf);
            }
            finally { G.Restore(st); }
        }

        public void Dispose()
        {
            // Only the cached fonts are released; G is not disposed and the width cache is kept.
            foreach (var f in _fonts.Values) { try { f.Dispose(); } catch { } }
            _fonts.Clear();
        }
    }
}

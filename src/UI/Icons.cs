/*
 * Draws a fixed set of line icons defined as coordinates on a 24 by 24 grid, either onto any
 * Graphics or into a new square bitmap. Draw fits the largest centred square into the target box,
 * scales the grid to it, sets anti-aliasing and a round-capped pen, and dispatches on the Kind to
 * one shape routine, then restores the Graphics state. Render draws at four times the requested
 * size and shrinks the result with bicubic interpolation. A string overload parses the icon name
 * and falls back to Receipt.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PiaojuPrint.UI {
    /// <summary>极简线条图标：随 DPI 缩放清晰</summary>
    internal static class Icons {
        /// <summary>
        /// Draw's switch has a case for each member; a value with no case leaves the icon blank.
        /// </summary>
        public enum Kind {
            Receipt, Heart, Building, Mail, Globe, Copyright, Copy,
            Close, Scan, CloudOff, Database, Shield, EyeOff
        }

        // 全部图标的目录
        public static readonly Kind[] Catalog = new[] {
            Kind.Receipt, Kind.Heart, Kind.Building, Kind.Mail, Kind.Globe, Kind.Copyright, Kind.Copy,
            Kind.Close, Kind.Scan, Kind.CloudOff, Kind.Database, Kind.Shield, Kind.EyeOff
        };

        public static Bitmap Render(Kind kind, int px, Color color) {
            // Sizes below 4 pixels are raised to 4.
            if (px < 4) px = 4;
            Bitmap bmp = null;
            try {
                // 4倍超采样 + HighQualityBicubic 缩小 = 抗锯齿
                using (var big = new Bitmap(px * 4, px * 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                    using (var gb = Graphics.FromImage(big)) {
                        // The background is the icon colour at alpha 0, so the work bitmap starts
                        // fully transparent.
                        gb.Clear(Color.FromArgb(0, color));
                        Draw(gb, kind, new RectangleF(0, 0, big.Width, big.Height), color);
                    }
                    bmp = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp)) {
                        g.Clear(Color.FromArgb(0, color));
                        // SourceCopy writes the scaled pixels, alpha included, directly into the
                        // target instead of blending them over the cleared background.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.DrawImage(big, new Rectangle(0, 0, px, px));
                    }
                }
                // The caller receives a new bitmap; Render keeps no reference to it.
                return bmp;
            } catch {
                // On any failure it returns the partly drawn bitmap if it was already created, or
                // otherwise a new blank one, so a completed call never returns null.
                if (bmp == null) bmp = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                return bmp;
            }
        }

        public static Bitmap Render(string kind, int px, Color color) {
            Kind k;
            // Matching ignores case, and an unknown or null name gives Receipt; a numeric string
            // is read as the enum value, so "3" gives Mail.
            if (!Enum.TryParse(kind, true, out k)) k = Kind.Receipt;
            return Render(k, px, color);
        }

        /// <summary>统一 24×24 视口，描边 1.7px</summary>
        public static void Draw(Graphics g, Kind kind, RectangleF box, Color color) {
            // Only the shorter side is used, so icons stay square; a box with a zero or negative
            // side draws nothing.
            float s = Math.Min(box.Width, box.Height);
            if (s <= 0) return;
            // Save is paired with Restore in finally, so the caller's transform and quality
            // settings come back even if a shape routine throws.
            var state = g.Save();
            try {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // Example: a 100×60 box gives s = 60, an offset of (20, 0) and a scale of 2.5, so
                // grid point (12, 12) lands at (50, 30).
                g.TranslateTransform(box.X + (box.Width - s) / 2f, box.Y + (box.Height - s) / 2f);
                g.ScaleTransform(s / 24f, s / 24f);
                // The width of 1.7 is in grid units and is scaled by the transform along with the
                // shapes; round caps and joins soften line ends and corners.
                using (var pen = new Pen(color, 1.7f)) {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    switch (kind) {
                        case Kind.Receipt: Receipt(g, pen); break;
                        case Kind.Heart: Heart(g, pen); break;
                        // Building and Scan also get the colour because they fill small squares as
                        // well as stroking lines.
                        case Kind.Building: Building(g, pen, color); break;
                        case Kind.Mail: Mail(g, pen); break;
                        case Kind.Globe: Globe(g, pen); break;
                        case Kind.Copyright: Copyright(g, pen); break;
                        case Kind.Copy: Copy(g, pen); break;
                        case Kind.Close: Close(g, pen); break;
                        case Kind.Scan: Scan(g, pen, color); break;
                        case Kind.CloudOff: CloudOff(g, pen); break;
                        case Kind.Database: Database(g, pen); break;
                        case Kind.Shield: Shield(g, pen); break;
                        case Kind.EyeOff: EyeOff(g, pen); break;
                    }
                }
            } finally {
                g.Restore(state);
            }
        }

        // ---------- 图标绘制（以线条为主） ----------

        private static void Rounded(GraphicsPath p, float x, float y, float w, float h, float r) {
            // The corner diameter is twice the radius but never more than the shorter side; e.g.
            // radius 2.2 on a 17×11.5 rectangle gives 4.4.
            float rd = Math.Min(r * 2, Math.Min(w, h));
            // The arcs run clockwise from the top-left corner; GraphicsPath links each arc to the
            // previous one with a straight edge, and CloseFigure adds the last left edge.
            p.AddArc(x, y, rd, rd, 180, 90);
            p.AddArc(x + w - rd, y, rd, rd, 270, 90);
            p.AddArc(x + w - rd, y + h - rd, rd, rd, 0, 90);
            p.AddArc(x, y + h - rd, rd, rd, 90, 90);
            p.CloseFigure();
        }

        private static void Receipt(Graphics g, Pen pen) {
            using (var p = new GraphicsPath()) {
                p.StartFigure();
                // Outline of a slip from x 6 to 18 whose bottom edge zigzags between y 19 and
                // 20.4, closed back up the left side.
                p.AddLine(6, 4, 18, 4);
                p.AddLine(18, 4, 18, 19);
                p.AddLine(18, 19, 16, 20.4f);
                p.AddLine(16, 20.4f, 14, 19);
                p.AddLine(14, 19, 12, 20.4f);
                p.AddLine(12, 20.4f, 10, 19);
                p.AddLine(10, 19, 8, 20.4f);
                p.AddLine(8, 20.4f, 6, 19);
                p.AddLine(6, 19, 6, 4);
                p.CloseFigure();
                g.DrawPath(pen, p);
            }
            // Three text lines inside the slip, the last one shorter.
            g.DrawLine(pen, 8.7f, 8.4f, 15.3f, 8.4f);
            g.DrawLine(pen, 8.7f, 12.2f, 15.3f, 12.2f);
            g.DrawLine(pen, 8.7f, 15.6f, 12.9f, 15.6f);
        }

        private static void Heart(Graphics g, Pen pen) {
            using (var p = new GraphicsPath()) {
                p.StartFigure();
                // Six Bezier segments run from the bottom tip (12, 20.2) up the left lobe to the
                // notch at (12, 6.7) and down the right lobe; the two halves are mirrored about x
                // = 12.
                p.AddBezier(12, 20.2f, 5.4f, 15.9f, 3.4f, 12.7f, 3.4f, 9.2f);
                p.AddBezier(3.4f, 9.2f, 3.4f, 6.4f, 5.5f, 4.3f, 8.2f, 4.3f);
                p.AddBezier(8.2f, 4.3f, 10f, 4.3f, 11.4f, 5.3f, 12, 6.7f);
                p.AddBezier(12, 6.7f, 12.6f, 5.3f, 14, 4.3f, 15.8f, 4.3f);
                p.AddBezier(15.8f, 4.3f, 18.5f, 4.3f, 20.6f, 6.4f, 20.6f, 9.2f);
                p.AddBezier(20.6f, 9.2f, 20.6f, 12.7f, 18.6f, 15.9f, 12, 20.2f);
                p.CloseFigure();
                g.DrawPath(pen, p);
            }
        }

        private static void Building(Graphics g, Pen pen, Color color) {
            // Body spans x 6 to 18 and y 3.5 to 20.5; four filled 1.9-unit squares make the
            // windows.
            g.DrawRectangle(pen, 6, 3.5f, 12, 17);
            using (var b = new SolidBrush(color)) {
                g.FillRectangle(b, 8.3f, 6.8f, 1.9f, 1.9f);
                g.FillRectangle(b, 13.8f, 6.8f, 1.9f, 1.9f);
                g.FillRectangle(b, 8.3f, 10.5f, 1.9f, 1.9f);
                g.FillRectangle(b, 13.8f, 10.5f, 1.9f, 1.9f);
            }
            // The door is an open three-sided line that starts and ends on the bottom edge.
            g.DrawLines(pen, new[] {
                new PointF(10.4f, 20.5f), new PointF(10.4f, 15.7f),
                new PointF(13.6f, 15.7f), new PointF(13.6f, 20.5f)
            });
        }

        private static void Mail(Graphics g, Pen pen) {
            using (var p = new GraphicsPath()) {
                Rounded(p, 3.5f, 6.5f, 17, 11.5f, 2.2f);
                g.DrawPath(pen, p);
            }
            // The flap is a V from near the two top corners down to (12, 13.3).
            g.DrawLines(pen, new[] { new PointF(4.4f, 7.5f), new PointF(12, 13.3f), new PointF(19.6f, 7.5f) });
        }

        private static void Globe(Graphics g, Pen pen) {
            g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
            // A narrow 7.4-wide ellipse centred on x = 12 forms the meridian, and the line at y =
            // 12 is the equator.
            g.DrawEllipse(pen, 8.3f, 3.5f, 7.4f, 17);
            g.DrawLine(pen, 3.5f, 12, 20.5f, 12);
        }

        private static void Copyright(Graphics g, Pen pen) {
            g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
            using (var p = new GraphicsPath()) {
                // The inner arc is centred at (12, 12) and runs 270° clockwise from 45°, so the
                // gap faces right.
                p.AddArc(7.7f, 7.7f, 8.6f, 8.6f, 45, 270);
                g.DrawPath(pen, p);
            }
        }

        private static void Copy(Graphics g, Pen pen) {
            // Only the visible part of the back sheet is drawn, as a polyline with clipped corners
            // that starts and ends on the front sheet's top and right edges.
            g.DrawLines(pen, new[] {
                new PointF(9, 8.2f), new PointF(9, 5.1f), new PointF(11.1f, 3),
                new PointF(19.2f, 3), new PointF(21, 4.8f), new PointF(21, 13.7f),
                new PointF(19.2f, 15.5f), new PointF(16, 15.5f)
            });
            using (var p = new GraphicsPath()) {
                // The front sheet is a rounded square spanning x 3.5 to 16 and y 8 to 20.5.
                Rounded(p, 3.5f, 8, 12.5f, 12.5f, 2.2f);
                g.DrawPath(pen, p);
            }
        }

        private static void Close(Graphics g, Pen pen) {
            // Two diagonals crossing at the grid centre (12, 12).
            g.DrawLine(pen, 6.6f, 6.6f, 17.4f, 17.4f);
            g.DrawLine(pen, 17.4f, 6.6f, 6.6f, 17.4f);
        }

        private static void Scan(Graphics g, Pen pen, Color color) {
            // Four corner brackets with clipped corners frame the grid, each leg 4.6 units long.
            g.DrawLines(pen, new[] { new PointF(4, 8.6f), new PointF(4, 5.8f), new PointF(5.8f, 4), new PointF(8.6f, 4) });
            g.DrawLines(pen, new[] { new PointF(15.4f, 4), new PointF(18.2f, 4), new PointF(20, 5.8f), new PointF(20, 8.6f) });
            g.DrawLines(pen, new[] { new PointF(20, 15.4f), new PointF(20, 18.2f), new PointF(18.2f, 20), new PointF(15.4f, 20) });
            g.DrawLines(pen, new[] { new PointF(8.6f, 20), new PointF(5.8f, 20), new PointF(4, 18.2f), new PointF(4, 15.4f) });
            using (var p = new GraphicsPath()) {
                // The centre square spans 9.2 to 14.8 and the filled dot 11.1 to 12.9, so both are
                // centred on (12, 12).
                Rounded(p, 9.2f, 9.2f, 5.6f, 5.6f, 1.2f);
                g.DrawPath(pen, p);
            }
            using (var b = new SolidBrush(color))
                g.FillRectangle(b, 11.1f, 11.1f, 1.8f, 1.8f);
        }

        private static void CloudOff(Graphics g, Pen pen) {
            using (var p = new GraphicsPath()) {
                p.StartFigure();
                // Six Beziers trace the cloud from its bottom-left around to its bottom-right;
                // CloseFigure draws the flat base at y = 18.
                p.AddBezier(6.8f, 18, 4.4f, 18, 2.8f, 16.1f, 2.8f, 14.1f);
                p.AddBezier(2.8f, 14.1f, 2.8f, 12.2f, 4.2f, 10.7f, 6.1f, 10.5f);
                p.AddBezier(6.1f, 10.5f, 6.6f, 7.3f, 8.9f, 5, 12, 5);
                p.AddBezier(12, 5, 14.9f, 5, 17.2f, 6.9f, 17.8f, 9.6f);
                p.AddBezier(17.8f, 9.6f, 19.7f, 10, 21.1f, 11.6f, 21.1f, 13.5f);
                p.AddBezier(21.1f, 13.5f, 21.1f, 15.8f, 19.3f, 18, 16.8f, 18);
                p.CloseFigure();
                g.DrawPath(pen, p);
            }
            // The slash runs from the lower left to the upper right across the cloud.
            g.DrawLine(pen, 4.6f, 20.2f, 19.6f, 4.6f);
        }

        private static void Database(Graphics g, Pen pen) {
            // The top rim is a full ellipse from y 3.5 to 8.5, and the sides start at its middle
            // height, y = 6.
            g.DrawEllipse(pen, 5, 3.5f, 14, 5);
            g.DrawLine(pen, 5, 6, 5, 17.5f);
            g.DrawLine(pen, 19, 6, 19, 17.5f);
            using (var p = new GraphicsPath()) {
                // A 0 to 180 sweep draws only the lower half of an ellipse; the bottom arc's
                // middle height, 15 + 2.5 = 17.5, meets the ends of the side lines.
                p.AddArc(5, 15, 14, 5, 0, 180);
                g.DrawPath(pen, p);
            }
            using (var p = new GraphicsPath()) {
                p.AddArc(5, 9.5f, 14, 5, 0, 180);
                g.DrawPath(pen, p);
            }
        }

        private static void Shield(Graphics g, Pen pen) {
            using (var p = new GraphicsPath()) {
                p.StartFigure();
                // From the top point (12, 3.5) the outline slopes to the right shoulder, runs down
                // to y 11.5 and curves to the bottom point (12, 20.8); CloseFigure joins the left
                // shoulder back to the top.
                p.AddLine(12, 3.5f, 19.5f, 6.5f);
                p.AddLine(19.5f, 6.5f, 19.5f, 11.5f);
                p.AddBezier(19.5f, 11.5f, 19.5f, 16.2f, 16.2f, 19.5f, 12, 20.8f);
                p.AddBezier(12, 20.8f, 7.8f, 19.5f, 4.5f, 16.2f, 4.5f, 11.5f);
                p.AddLine(4.5f, 11.5f, 4.5f, 6.5f);
                p.CloseFigure();
                g.DrawPath(pen, p);
            }
            // A check mark inside the shield, short stroke first.
            g.DrawLines(pen, new[] { new PointF(8.6f, 11.8f), new PointF(11, 14.2f), new PointF(15.6f, 9.6f) });
        }

        private static void EyeOff(Graphics g, Pen pen) {
            using (var p = new GraphicsPath()) {
                p.StartFigure();
                // Four Beziers form an almond that is pointed at (3.2, 12) and (20.8, 12) and
                // symmetric about both axes.
                p.AddBezier(3.2f, 12, 5.4f, 8.2f, 8.5f, 6.2f, 12, 6.2f);
                p.AddBezier(12, 6.2f, 15.5f, 6.2f, 18.6f, 8.2f, 20.8f, 12);
                p.AddBezier(20.8f, 12, 18.6f, 15.8f, 15.5f, 17.8f, 12, 17.8f);
                p.AddBezier(12, 17.8f, 8.5f, 17.8f, 5.4f, 15.8f, 3.2f, 12);
                p.CloseFigure();
                g.DrawPath(pen, p);
            }
            // The pupil is a circle of radius 2.4 centred on (12, 12), with a diagonal slash
            // across the whole eye.
            g.DrawEllipse(pen, 9.6f, 9.6f, 4.8f, 4.8f);
            g.DrawLine(pen, 4.6f, 19.6f, 19.4f, 4.4f);
        }
    }
}

/*
 * Builds the program icon at run time: a ruled, slip-like drawing on a 64×64 bitmap with a dark
 * glyph on top. The result is cached in a static field, so after the first successful call the
 * same Icon is returned.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PiaojuPrint.UI
{
    /// <summary>
    /// 程序图标：运行时绘制一个票据样式的图标，只生成一次。
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// This stays null until AppIcon first completes. It holds the shared icon for every later
        /// call.
        /// </summary>
        private static Icon _icon;

        public static Icon AppIcon()
        {
            if (_icon != null) return _icon;
            using (Bitmap bmp = new Bitmap(64, 64))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.White);
                    // A solid accent band 12 pixels high across the top, inside the frame.
                    using (SolidBrush band = new SolidBrush(Ui.Accent)) g.FillRectangle(band, 4, 4, 56, 12);
                    using (Pen pen = new Pen(Ui.Accent, 2f))
                    {
                        g.DrawRectangle(pen, 4, 4, 55, 55);
                        // For i from 1 to 4, this draws rules at y 16, 28, 40 and 52 inside the
                        // frame, which spans 4 to 59.
                        for (int i = 1; i <= 4; i++) g.DrawLine(pen, 4, 4 + i * 12, 59, 4 + i * 12);
                    }
                    using (SolidBrush ink = new SolidBrush(Ui.Ink))
                    using (Font font = new Font("Microsoft YaHei", 28f, FontStyle.Bold))
                    {
                        StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        // The dark glyph is drawn over the ruled grid on the white ground and
                        // centred in a rectangle from y 18 to 62.
                        g.DrawString("票", font, ink, new RectangleF(8f, 18f, 48f, 44f), sf);
                    }
                }
                // The icon is created from the bitmap's handle inside the using block, before the
                // bitmap is disposed.
                _icon = Icon.FromHandle(bmp.GetHicon());
            }
            return _icon;
        }
    }
}

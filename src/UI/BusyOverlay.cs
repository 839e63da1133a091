/*
 * Shows a white card with a busy message and a fixed hint line below it, sized and centred inside
 * whatever control it is added to. The constructor stores the message in a hidden label. When the
 * panel gets a parent, OnParentChanged calls Place, which sets the size and position. OnPaint then
 * draws the border, a top accent strip and both text lines itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PiaojuPrint.UI {
    // 忙碌状态的遮罩：在窗口中间显示一张白色卡片，提示"正在处理"。
    // 它会挡住底下的控件不让误操作。
    internal sealed class BusyOverlay : Panel {
        private readonly Label _main, _sub;

        public BusyOverlay(string text) {
            // With UserPaint, AllPaintingInWmPaint and double buffering, every pixel is drawn
            // off-screen in OnPaint, and ResizeRedraw repaints the whole card whenever its size
            // changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Card;
            Size = Ui.SS(300, 92);
            // The label is invisible and zero-sized, so it only holds the text that OnPaint draws;
            // a null or empty argument falls back to the default message.
            _main = new Label {
                Text = string.IsNullOrEmpty(text) ? "正在处理…" : text,
                Visible = false,
                AutoSize = false,
                Width = 0,
                Height = 0
            };
            Controls.Add(_main);
        }

        // 添加到父窗口之后，让它居中显示
        protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); Place(); }

        private void Place() {
            try {
                if (Parent == null) return;
                Width = Ui.S(300);
                Height = Ui.S(92);
                // Centring is clamped at zero, so in a parent smaller than the card it sticks to
                // the top-left instead of going negative; e.g. a 300-wide card in an 800-wide
                // parent gets Left = 250.
                Left = Math.Max(0, (Parent.ClientSize.Width - Width) / 2);
                Top = Math.Max(0, (Parent.ClientSize.Height - Height) / 2);
            } catch { }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            try {
                var g = e.Graphics;
                // Width - 1 and Height - 1 keep the one-pixel border's right and bottom edges
                // inside the client area, since DrawRectangle covers one pixel more than the size
                // given.
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (var border = new Pen(Color.FromArgb(203, 212, 226)))
                    g.DrawRectangle(border, r);
                using (var acc = new SolidBrush(Ui.Accent))
                    g.FillRectangle(acc, 0, 0, Width, Ui.S(3));
                // 主文字
                using (var f = new Font(Ui.F10.FontFamily, 10f, FontStyle.Bold))
                using (var b = new SolidBrush(Ui.Ink))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                    // The main text is centred in the area above the bottom Ui.S(18) strip,
                    // leaving room for the hint line, which sits in a Ui.S(20) band starting
                    // Ui.S(28) above the bottom.
                    g.DrawString(_main.Text, f, b, new RectangleF(0, 0, Width, Height - Ui.S(18)), sf);
                }
                // 副文字
                using (var b = new SolidBrush(Ui.Sub))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                    g.DrawString("请稍候，界面正在刷新", Ui.F8, b, new RectangleF(0, Height - Ui.S(28), Width, Ui.S(20)), sf);
                }
            } catch { }
        }
    }
}

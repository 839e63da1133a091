/*
 * A toolbar docked to the top that holds a wrapping FlowLayoutPanel and grows its own height to
 * fit however many rows the controls need. Add and AddGap put controls or fixed-width spacers into
 * the flow. Relayout runs on every resize: it gives the flow the panel width minus side padding,
 * asks for its preferred height at that width, and sets the panel height to that plus top and
 * bottom padding. OnPaint draws a divider along the bottom.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PiaojuPrint.UI {
    // 按钮自动换行工具栏：如果一行放不下，会自动分成多行显示。
    // 用法：WrapBar.Add(控件) 来加入按钮，窗口大小变化时会自动重新排列。
    internal sealed class WrapBar : Panel {
        public readonly FlowLayoutPanel Flow;   // 内部排按钮的布局器
        private readonly int _padX, _padY;      // 上下左右留白（已缩放）

        public WrapBar() : this(12, 10) { }
        public WrapBar(int padX, int padY) {
            _padX = Ui.S(padX);
            _padY = Ui.S(padY);
            Dock = DockStyle.Top;
            BackColor = Ui.Card;       // 纯色背景
            Flow = new FlowLayoutPanel {
                AutoSize = false,
                WrapContents = true,   // 该换行就换行
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Height = Ui.S(32)      // 最小高度，实际高度按换行后的需要重新计算
            };
            Controls.Add(Flow);
        }

        // 往工具栏里加一个控件（统一设置右侧和下方间距）
        public void Add(Control c) {
            // Overwrites the control's own margin; the bottom gap separates wrapped rows and the
            // right gap separates neighbours.
            c.Margin = new Padding(0, 0, Ui.S(8), Ui.S(6));
            Flow.Controls.Add(c);
        }

        // 加一段留白
        public void AddGap(int width) {
            // The spacer is one pixel high with no margin, so only its width takes up room in the
            // row.
            Flow.Controls.Add(new Panel { Width = Ui.S(width), Height = 1, Margin = new Padding(0) });
        }

        // 重新排列按钮（窗口大小改变时调用）
        public void Relayout() {
            try {
                // The flow is never given less than Ui.S(120), even when the panel is narrower.
                int availW = Math.Max(Ui.S(120), ClientSize.Width - _padX * 2);
                Flow.SetBounds(_padX, _padY, availW, Flow.Height);
                // 按当前可用宽度算出需要几行
                int natural = Flow.GetPreferredSize(new Size(availW, 0)).Height;
                Flow.Height = Math.Max(natural, Ui.S(32));
                int want = _padY * 2 + Flow.Height;
                // Setting Height raises OnResize, which runs Relayout again; that second pass
                // computes the same height, so the guard stops the loop.
                if (Height != want) Height = want;
                Invalidate();
            } catch { }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            try {
                using (var pen = new Pen(Ui.Line))
                    e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            } catch { }
        }
    }
}

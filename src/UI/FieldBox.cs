/*
 * Wraps a borderless TextBox in a panel that draws its own frame, so focus, disabled and read-only
 * states show as different frame and background colours. Focus and text events of the inner box
 * are re-raised as the panel's own Enter, Leave and TextChanged, and each focus change invalidates
 * so OnPaint redraws the frame. ApplyVisual recolours whenever Enabled or ReadOnly changes, and
 * OnLayout places the inner box inside the padding. In single-line mode the Enter key moves to the
 * next control the way Tab does.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PiaojuPrint.UI {
    // 带焦点边框的输入框：平时是柔灰色线框，获得焦点变蓝，让使用者能看出现在在填哪一栏。
    internal sealed class FieldBox : Panel {
        public readonly TextBox Box;
        private readonly bool _multiline;
        private bool _readOnly;

        public FieldBox(bool multiline) {
            _multiline = multiline;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Card;
            Height = multiline ? Ui.S(78) : Ui.S(26);
            Padding = Ui.SP(8, 0, 8, 0);
            Box = new TextBox {
                BorderStyle = BorderStyle.None,
                Font = Ui.F10,
                BackColor = Ui.Card,
                ForeColor = Ui.Ink,
                Multiline = multiline,
                WordWrap = multiline,
                TabIndex = 0
            };
            // A single-line TextBox with AutoSize on keeps a font-based height, so AutoSize is
            // turned off to let OnLayout set the height; multiline boxes get a vertical scrollbar
            // instead.
            if (multiline) Box.ScrollBars = ScrollBars.Vertical; else Box.AutoSize = false;
            Controls.Add(Box);

            // Invalidate makes OnPaint switch between the focus and normal frame, and
            // OnEnter/OnLeave let listeners on the FieldBox see focus entering and leaving the
            // inner box.
            Box.GotFocus += (s, e) => { Invalidate(); OnEnter(EventArgs.Empty); };
            Box.LostFocus += (s, e) => { Invalidate(); OnLeave(EventArgs.Empty); };
            // Any exception thrown by a TextChanged handler is swallowed here, so it never reaches
            // the TextBox's own text update.
            Box.TextChanged += (s, e) => { try { OnTextChanged(EventArgs.Empty); } catch { } };

            // 点击框体其他地方也把光标放进去
            Click += (s, e) => { try { Box.Focus(); } catch { } };

            // 单行输入框里按回车，和按Tab一样跳到下一栏
            Box.KeyDown += (s, e) => {
                // SuppressKeyPress keeps the Enter key from reaching the TextBox.
                // SelectNextControl moves forward from the inner box to the next tab stop,
                // including nested controls, and wraps from the last one to the first.
                if (!_multiline && e.KeyCode == Keys.Return) {
                    e.SuppressKeyPress = true;
                    try {
                        var f = FindForm() as ContainerControl;
                        if (f != null) f.SelectNextControl(Box, true, true, true, true);
                    } catch { }
                }
            };
        }

        public override string Text {
            get { return Box.Text; }
            // Assigning null stores an empty string, so Text never returns null.
            set { Box.Text = value ?? ""; }
        }
        // 里面的输入框文字对齐方式（比如数字靠右）
        public HorizontalAlignment TextAlign {
            get { return Box.TextAlign; }
            set { Box.TextAlign = value; }
        }
        public bool ReadOnly {
            get { return _readOnly; }
            // The flag is kept in the panel as well because OnPaint and ApplyVisual read it to
            // choose the read-only look.
            set { _readOnly = value; Box.ReadOnly = value; ApplyVisual(); }
        }
        public bool Multiline { get { return _multiline; } }
        public TextBox Inner { get { return Box; } }
        public int MaxLength { get { return Box.MaxLength; } set { Box.MaxLength = value; } }
        public void SelectAll() { Box.SelectAll(); }
        public int SelectionStart { get { return Box.SelectionStart; } set { Box.SelectionStart = value; } }
        public int SelectionLength { get { return Box.SelectionLength; } set { Box.SelectionLength = value; } }
        /// <summary>
        /// Declared with new, so only calls made through a FieldBox-typed reference reach the inner
        /// box; any exception is turned into false.
        /// </summary>
        public new bool Focus() { try { return Box.Focus(); } catch { return false; } }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); ApplyVisual(); }

        private void ApplyVisual() {
            // 颜色的含义：
            //   停用(Enabled=false) → 浅灰（没有资格操作，与"无法修改"区分开）
            //   只读(ReadOnly) → 微灰
            //   可编辑 → 干净白
            Color bg = !Enabled ? Ui.DisabledBg : (_readOnly ? Ui.ReadOnlyBg : Ui.Card);
            BackColor = bg;
            Box.BackColor = bg;
            Box.ForeColor = Enabled ? Ui.Ink : Ui.Sub;
            Invalidate();
        }

        // 把里面的文字框摆在正中间，只留一点上下空隙
        protected override void OnLayout(LayoutEventArgs levent) {
            base.OnLayout(levent);
            try {
                Padding p = Padding;
                // Width is the client width minus left and right padding, never below 1.
                int w = Math.Max(1, ClientSize.Width - p.Horizontal);
                int h;
                if (_multiline) {
                    // 多行输入框：高度等于整格减去上下边距，让它从顶部填到底部
                    h = Math.Max(Ui.S(30), ClientSize.Height - p.Vertical);
                } else {
                    // Single-line keeps the box's current height, or its preferred height when
                    // that is zero, then clamps it to the space left inside the padding.
                    h = Box.Height > 0 ? Box.Height : Box.PreferredSize.Height;
                    if (h > ClientSize.Height - p.Vertical) h = Math.Max(1, ClientSize.Height - p.Vertical);
                }
                // 多行输入框从顶部开始（它自己负责处理文字行距）；
                // 单行输入框始终保持在格子正中间，上下留白相等。
                int y = _multiline ? p.Top : Math.Max(0, (ClientSize.Height - h) / 2);
                // SetBounds runs only when at least one edge differs from the computed layout.
                if (Box.Left != p.Left || Box.Top != y || Box.Width != w || Box.Height != h)
                    Box.SetBounds(p.Left, y, w, h);
            } catch { }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            try {
                var g = e.Graphics;
                Rectangle r = ClientRectangle;
                // A read-only box draws only the grey left bar and returns early, so it gets
                // neither a frame nor a focus highlight.
                if (_readOnly) {
                    // 只读框：左侧细灰条，表示"不可改"
                    using (var acc = new SolidBrush(Color.FromArgb(226, 230, 237)))
                        g.FillRectangle(acc, 0, 0, Math.Max(1, Ui.S(2)), r.Height);
                    return;
                }
                bool f = Box.Focused;
                // Colour priority is disabled first, then focused, then the normal field border.
                Color border = !Enabled ? Ui.LineSoft : (f ? Ui.Accent : Ui.FieldBorder);
                int bw = Math.Max(1, Ui.S(1));
                using (var pen = new Pen(border, bw)) {
                    int half = bw / 2;
                    // A pen is centred on its line, so moving the rectangle by half the width and
                    // shrinking it by the full width keeps the stroke inside; with bw = 1 this is
                    // 0,0,W-1,H-1.
                    g.DrawRectangle(pen, half, half, r.Width - bw, r.Height - bw);
                }
                if (f) {
                    // When focused, a second rectangle with alpha 70 is drawn just inside the
                    // border; with bw = 2 the inset is 3 and the size is W-6 by H-6.
                    using (var glow = new Pen(Color.FromArgb(70, Ui.Accent), bw)) {
                        int inset = bw + bw / 2;
                        g.DrawRectangle(glow, inset, inset, r.Width - bw * 3, r.Height - bw * 3);
                    }
                }
            } catch { }
        }
    }
}

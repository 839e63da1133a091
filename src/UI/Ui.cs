/*
 * Gives the WinForms screens one shared look: a colour palette, a display scale factor, lazily
 * created fonts, and factory methods for buttons, labels, inputs, layout panels, grid styling and
 * a busy overlay. InitDpi sets the one shared scale that S, SF, SS and SP apply, so controls built
 * before it runs keep unscaled sizes. Every button factory goes through Make, which sizes the
 * button from its measured text, wires the hover, pressed and disabled colours, and wraps the
 * click handler in an exception guard. The layout helpers come in pairs: CardPanel with its body,
 * FormGrid with AddRow, and Stack with StackAdd.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    // 票据助手 · 统一外观：色板、DPI 缩放、字体缓存与常用控件工厂。
    // DPI 感知：运行时按系统显示倍率（96 基准像素计量）把“逻辑尺寸”换算为真实像素
    // （100%=原尺寸；125%=×1.25；150%=×1.5）。
    internal static class Ui
    {
        // -------------------- 色板（全程序录一份，外观统一） --------------------
        public static readonly Color Bg        = Color.FromArgb(243, 245, 248);   // 主界面底
        public static readonly Color Card      = Color.White;                     // 卡片 / 输入框底
        public static readonly Color Ink       = Color.FromArgb(33, 41, 54);      // 主文字
        public static readonly Color Sub       = Color.FromArgb(107, 117, 133);   // 次文字 / 标签
        public static readonly Color Accent    = Color.FromArgb(41, 98, 214);     // 主按钮底
        public static readonly Color AccentDark= Color.FromArgb(30, 74, 165);     // 主按钮 Hover
        public static readonly Color AccentDeep= Color.FromArgb(20, 56, 132);     // 主按钮 Pressed
        public static readonly Color AccentSoft= Color.FromArgb(235, 241, 253);   // 卡片强调底
        public static readonly Color Line      = Color.FromArgb(222, 227, 235);    // 边框
        public static readonly Color LineSoft  = Color.FromArgb(238, 241, 246);    // 浅分隔
        public static readonly Color Side      = Color.FromArgb(37, 48, 68);       // 侧栏底
        public static readonly Color SideSel   = Color.FromArgb(52, 68, 94);       // 侧栏选中
        public static readonly Color SideHover = Color.FromArgb(45, 58, 80);       // 侧栏悬停
        public static readonly Color Ok        = Color.FromArgb(28, 143, 96);      // 成功
        public static readonly Color Warn      = Color.FromArgb(196, 120, 24);     // 警告
        public static readonly Color Err       = Color.FromArgb(200, 55, 55);      // 危险
        public static readonly Color ReadOnlyBg= Color.FromArgb(240, 242, 246);    // 只读输入底
        public static readonly Color DisabledBg= Color.FromArgb(246, 247, 250);    // 禁用按钮底
        public static readonly Color FieldBorder=Color.FromArgb(208, 215, 225);    // 输入框边框
        public static readonly Color HoverBg   =Color.FromArgb(241, 245, 251);     // 次按钮/列表 Hover
        public static readonly Color PressBg   =Color.FromArgb(228, 236, 248);     // 次按钮/列表 Pressed
        public static readonly Color ZebraBg   =Color.FromArgb(250, 251, 253);     // 列表斑马纹

        /// <summary>
        /// Starts at 1, so every scaling helper returns its input unchanged until InitDpi runs;
        /// only InitDpi writes it.
        /// </summary>
        private static float _scale = 1f;            // 当前显示倍率，由 InitDpi 设置

        /// <summary>
        /// Backing fields for the font properties below; each stays null until its property is
        /// first read, and that one instance is then shared by every control that uses it.
        /// </summary>
        private static Font _f8, _f9, _f10, _f9b, _f10b, _f12b, _fTitle, _fNav, _fNavB, _fNavTip, _fKpi, _fMono;

        /// <summary>
        /// Read-only view of the scale that InitDpi set.
        /// </summary>
        public static float Factor { get { return _scale; } }

        // 按屏幕 DPI 计算一次倍率；应用启动时调一次。
        public static void InitDpi()
        {
            // Measures horizontal DPI through a Graphics for the desktop handle (IntPtr.Zero); 120
            // DPI gives 1.25 and 144 DPI gives 1.5, and any failure falls back to 1.
            float s = 1f;
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { s = g.DpiX / 96f; } }
            catch { s = 1f; }
            // Values outside 0.5 to 4, or NaN, reset to 1; 48 DPI keeps 0.5, while 400 DPI (about
            // 4.17) becomes 1.
            if (s < 0.5f || s > 4f || float.IsNaN(s)) s = 1f;
            _scale = s;
        }

        // 逻辑尺寸（96 基准）按当前显示倍率换算，乘后取最近整数像素
        public static int S(int v) { return (int)Math.Round(v * _scale, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Same factor as S but without rounding: S rounds halves away from zero, so S(10) at 1.25
        /// gives 12.5 and then 13, while SF(10) stays 12.5.
        /// </summary>
        public static float SF(float v) { return v * _scale; }

        /// <summary>
        /// Width and height are each scaled and rounded separately through S.
        /// </summary>
        public static Size SS(int w, int h) { return new Size(S(w), S(h)); }

        /// <summary>
        /// One value scaled once and applied to all four sides.
        /// </summary>
        public static Padding SP(int all) { return new Padding(S(all)); }
        /// <summary>
        /// Each side is scaled and rounded on its own, so SP(15, 0, 0, 0) at 1.25 gives a left
        /// padding of 19.
        /// </summary>
        public static Padding SP(int l, int t, int r, int b) { return new Padding(S(l), S(t), S(r), S(b)); }

        // 字体缓存池（只读，禁止外部 Dispose）
        public static Font F8 { get { return _f8  ?? (_f8  = new Font("Microsoft YaHei", 8)); } }
        /// <summary>
        /// Font sizes are in points and are not passed through S; F9 is also the font FitWidth
        /// measures with, so measured widths match the button text.
        /// </summary>
        public static Font F9 { get { return _f9  ?? (_f9  = new Font("Microsoft YaHei", 9)); } }
        public static Font F10{ get { return _f10 ?? (_f10 = new Font("Microsoft YaHei", 10)); } }
        public static Font F9B{ get { return _f9b ?? (_f9b = new Font("Microsoft YaHei", 9, FontStyle.Bold)); } }
        /// <summary>
        /// The name says 10 but the size is 10.5 pt.
        /// </summary>
        public static Font F10B{ get { return _f10b ?? (_f10b = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold)); } }
        public static Font F12B{ get { return _f12b ?? (_f12b = new Font("Microsoft YaHei", 12, FontStyle.Bold)); } }
        public static Font FTitle{ get { return _fTitle ?? (_fTitle = new Font("Microsoft YaHei", 15, FontStyle.Bold)); } }
        public static Font FNav { get { return _fNav ?? (_fNav = new Font("Microsoft YaHei", 10)); } }
        public static Font FNavB{ get { return _fNavB ?? (_fNavB = new Font("Microsoft YaHei", 10, FontStyle.Bold)); } }
        public static Font FNavTip{ get { return _fNavTip ?? (_fNavTip = new Font("Microsoft YaHei", 7.5f)); } }
        public static Font FKpi{ get { return _fKpi ?? (_fKpi = new Font("Microsoft YaHei", 17, FontStyle.Bold)); } }
        /// <summary>
        /// The only cached font not in Microsoft YaHei.
        /// </summary>
        public static Font FMono{ get { return _fMono ?? (_fMono = new Font("Consolas", 9)); } }

        // 按钮事件统一挂一层异常兜底。
        private static EventHandler Wrap(EventHandler h, string name)
        {
            // A null handler gives null; Make only calls Wrap when a handler exists.
            if (h == null) return null;
            // Runs the real handler and catches anything it throws. The exception is handed to
            // Crash.Guard inside a delegate that rethrows it, under a label built from the button
            // text, so it does not escape the Click event.
            return delegate(object s, EventArgs e) {
                try { h(s, e); }
                catch (Exception ex) { Crash.Guard(delegate { throw ex; }, "按钮["+name+"]", null); }
            };
        }

        // 按钮宽度：文字宽度加两侧内边距，不小于最小宽；长文字则自动撑开。
        private static int FitWidth(string text, int minLogical)
        {
            try {
                // Null text is measured as an empty string, so the result falls to the minimum
                // width.
                Size ts = TextRenderer.MeasureText(text ?? "", F9);
                int w = ts.Width + S(26);                       // ≈ 每边 13px 左右内边距
                // At scale 1 with a minimum of 96, text 40 px wide gives 66 and the button stays
                // at 96, while text 120 px wide gives 146. At 1.25 the minimum becomes 120; if
                // measuring throws, the scaled minimum is used.
                return Math.Max(S(minLogical), w);
            } catch { return S(minLogical); }
        }

        private static Button Make(string text, EventHandler onClick, int width, bool primary, Color? forceColor = null)
        {
            // The caller's width is only a lower bound; long text widens the button.
            int fitted = FitWidth(text, width);   // width 为最小宽度
            // The chosen text colour is captured so the EnabledChanged handler can restore it on
            // re-enable; Danger relies on this to get its red text back.
            Color fg = forceColor.HasValue ? forceColor.Value : (primary ? Color.White : Ink);
            Button b = new Button();
            // Every factory button has the same fixed height of 32 logical pixels.
            b.Text = text; b.Width = fitted; b.Height = S(32);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = primary ? Accent : Card;
            b.ForeColor = fg;
            b.Font = F9;
            b.Cursor = Cursors.Hand;
            // Must be false, or the visual style paints over the BackColor set just above.
            b.UseVisualStyleBackColor = false;
            b.TabStop = true;
            b.Margin = new Padding(0);
            // Primary buttons have no border; secondary and danger buttons get a 1 px Line border.
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = Line;
            // 明确的状态底色；禁用时灰底灰字
            b.FlatAppearance.MouseOverBackColor  = primary ? AccentDark : HoverBg;
            b.FlatAppearance.MouseDownBackColor = primary ? AccentDeep : PressBg;
            // Colours are switched only when Enabled changes. The handler captures b, primary and
            // fg, so a re-enabled button goes back to exactly the colours it had at creation.
            b.EnabledChanged += delegate(object s, EventArgs e) {
                if (primary) {
                    b.BackColor = b.Enabled ? Accent : Color.FromArgb(196, 207, 226);
                    b.ForeColor = b.Enabled ? Color.White : Color.FromArgb(246, 248, 251);
                } else {
                    b.BackColor = b.Enabled ? Card : DisabledBg;
                    b.ForeColor = b.Enabled ? fg : Color.FromArgb(160, 168, 180);
                }
            };
            // The button text becomes the label Crash.Guard receives for errors from this handler.
            if (onClick != null) b.Click += Wrap(onClick, text);
            return b;
        }

        /// <summary>
        /// Primary and Secondary differ only in the flag passed to Make; 96 is the logical minimum
        /// width.
        /// </summary>
        public static Button Primary(string text, EventHandler onClick, int width = 96) { return Make(text, onClick, width, true); }
        public static Button Secondary(string text, EventHandler onClick, int width = 96) { return Make(text, onClick, width, false); }
        public static Button Danger(string text, EventHandler onClick, int width = 88)
        {
            // Built as a secondary button with the text colour forced to Err. The three lines
            // after it replace the border, hover and pressed colours Make just set.
            Button db = Make(text, onClick, width, false, Err);
            db.FlatAppearance.BorderColor = Color.FromArgb(233, 196, 196);
            db.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 242, 242);
            db.FlatAppearance.MouseDownBackColor  = Color.FromArgb(250, 227, 227);
            return db;
        }

        /// <summary>
        /// Small secondary-colour text (F8, Sub) that sizes itself to its content.
        /// </summary>
        public static Label Hint(string text)
        {
            Label l = new Label(); l.Text = text; l.AutoSize = true; l.Font = F8; l.ForeColor = Sub;
            l.BackColor = Color.Transparent;
            l.Margin = new Padding(0); return l;
        }

        /// <summary>
        /// Bold labels use Ink with F9B; normal labels use Sub with F9.
        /// </summary>
        public static Label Label(string text, bool bold = false)
        {
            Label l = new Label(); l.Text = text; l.AutoSize = true; l.Font = bold ? F9B : F9; l.ForeColor = bold ? Ink : Sub;
            l.BackColor = Color.Transparent;
            l.Margin = new Padding(0); return l;
        }

        // 统一的表单字段标签：固定宽、固定高，文字靠右垂直居中，和右侧控件同一行基线
        public static Label FieldLabel(string text, int width = 92)
        {
            Label l = new Label();
            // Fixed size, not auto-sized, so labels in one column line up; the width defaults to
            // 92 logical pixels.
            l.Text = text; l.AutoSize = false; l.Width = S(width); l.Height = S(30);
            l.TextAlign = ContentAlignment.MiddleRight; l.ForeColor = Sub; l.Font = F9;
            // The 10-pixel right padding keeps the right-aligned text off the control in the next
            // column.
            l.Padding = SP(0, 0, 10, 0);
            l.BackColor = Color.Transparent;
            l.Margin = new Padding(0);
            return l;
        }

        // 区块标题：加粗文字，用于界面区分功能分组
        public static Label SectionTitle(string text)
        {
            Label l = new Label();
            // Only the height is fixed; the width comes from the container, and AddRow docks such
            // non-auto-size labels to Fill.
            l.Text = text; l.AutoSize = false; l.Height = S(28);
            l.Font = F9B; l.ForeColor = Ink;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Padding = SP(10, 0, 0, 0);
            l.BackColor = Color.Transparent;
            l.Margin = new Padding(0); return l;
        }

        // 输入框（统一外观的 FieldBox）
        public static FieldBox Text(int width, string text = "")
        {
            FieldBox tb = new FieldBox(false);
            // The width is scaled, and a null text becomes an empty string.
            tb.Width = S(width); tb.Text = text ?? "";
            return tb;
        }

        public static FieldBox TextArea(int height, string text = "")
        {
            FieldBox tb = new FieldBox(true);
            // Only the height is set, so the width stays at whatever FieldBox uses by default.
            tb.Height = S(height); tb.Text = text ?? "";
            return tb;
        }

        public static FieldBox ReadOnlyText(int width = 0, string text = "")
        {
            // 只读显示框（本机码、版本等）
            FieldBox tb = new FieldBox(false);
            // With the default width of 0, S(0) is 0, so callers are expected to pass a width or
            // let layout size the box.
            tb.Width = S(width); tb.ReadOnly = true; tb.Text = text ?? "";
            return tb;
        }

        public static ComboBox Combo(int width, bool editable = true)
        {
            ComboBox c = new ComboBox();
            c.Width = S(width); c.Font = F10; c.FlatStyle = FlatStyle.Standard;
            // Editable combos accept free text and suggest-append from their own items;
            // non-editable ones use DropDownList, which allows only list items.
            c.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            c.BackColor = Card;
            if (editable) { c.AutoCompleteMode = AutoCompleteMode.SuggestAppend; c.AutoCompleteSource = AutoCompleteSource.ListItems; }
            return c;
        }

        public static NumericUpDown Number(int width, int min = 0, int max = 99999, int value = 0)
        {
            // Value is clamped into [min, max] before it is assigned, because NumericUpDown throws
            // on out-of-range values; Number(60, 1, 10, 0) starts at 1.
            return new NumericUpDown {
                Width = S(width),
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)),
                Font = F10, BorderStyle = BorderStyle.FixedSingle, BackColor = Card
            };
        }

        public static CheckBox Check(string text, bool value = false)
        {
            CheckBox c = new CheckBox();
            c.Text = text; c.Checked = value; c.AutoSize = true;
            c.Font = F9; c.ForeColor = Ink;
            c.BackColor = Color.Transparent;
            // A 14 logical pixel right margin spaces checkboxes placed side by side.
            c.Margin = new Padding(0, 0, S(14), 0); return c;
        }

        public static DateTimePicker Date(DateTime value, int width = 130)
        {
            // Shows dates as yyyy-MM-dd; the given value is used as is.
            return new DateTimePicker {
                Width = S(width), Font = F10,
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Value = value
            };
        }

        // -------------------- 控件壳 --------------------
        // 把控件装进一个单元格：水平填满(stretch)或按原宽左对齐，垂直居中；壳背景透明。
        public static Panel Cell(Control c, bool stretch = true) { return Cell(c, stretch, 0); }

        // maxWidth: 控件宽度上限(逻辑像素)，<=0 不限制。
        private static Panel Cell(Control c, bool stretch, int maxWidth)
        {
            // The wrapper panel fills its table cell and never takes focus; it does the sizing
            // itself in its Layout handler.
            Panel p = new Panel(); p.BackColor = Color.Transparent; p.Margin = new Padding(0); p.Dock = DockStyle.Fill;
            p.TabStop = false;
            // The control's size is captured here, so later changes to it are not seen by the
            // layout handler.
            int desiredW = c.Width, desiredH = c.Height;
            // Docking and anchoring are reset so the explicit SetBounds below is not overridden.
            c.Dock = DockStyle.None;
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            p.Controls.Add(c);
            // On each layout the height is the captured height, else the preferred height, else
            // the panel height, capped at the panel height. The width fills the panel when
            // stretching, or keeps the captured width clipped to the panel; it is then capped at
            // S(maxWidth). In a 300×40 panel, a 200×24 control without stretch gets width 200,
            // height 24 and y 8.
            p.Layout += delegate(object s, LayoutEventArgs e) {
                if (c.IsDisposed) return;
                int h = desiredH > 0 ? desiredH : c.PreferredSize.Height;
                if (h <= 0) h = p.ClientSize.Height;
                if (h > p.ClientSize.Height) h = p.ClientSize.Height;
                int w = stretch ? p.ClientSize.Width : Math.Min(desiredW, p.ClientSize.Width);
                if (maxWidth > 0) w = Math.Min(w, S(maxWidth));   // 宽度上限
                int y = Math.Max(0, (p.ClientSize.Height - h) / 2);   // 垂直居中
                // The width is held at 1 or more so a zero-width panel never yields an empty
                // rectangle.
                Rectangle rn = new Rectangle(0, y, Math.Max(1, w), h);
                // Bounds are set only when they differ, which avoids re-triggering layout with the
                // same values.
                if (c.Bounds != rn) c.SetBounds(rn.X, rn.Y, rn.Width, rn.Height);
            };
            return p;
        }
        public static Panel CellFill(Control c)
        {
            // 控件直接填满单元格，无边距
            Panel p = new Panel(); p.BackColor = Color.Transparent; p.Margin = new Padding(0); p.Dock = DockStyle.Fill;
            p.TabStop = false;
            c.Dock = DockStyle.Fill; c.Margin = new Padding(0);
            p.Controls.Add(c);
            return p;
        }
        public static Panel CellLeft(Control c) { return Cell(c, false); }                               // 左对齐固定宽，右侧留空
        public static Panel CellMax(Control c, int maxWidth) { return Cell(c, true, maxWidth); }          // 填满，但限宽

        // 单列块堆叠面板：每个块独占一行，行高贴合控件自身高度
        public static TableLayoutPanel Stack()
        {
            // A single 100% column with no rows yet; it grows and shrinks with its content and
            // docks to the top.
            return new TableLayoutPanel { ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, BackColor = Color.Transparent, Margin = new Padding(0), Padding = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) }
            };
        }

        public static void StackAdd(TableLayoutPanel stack, Control c)
        {
            int row = stack.RowStyles.Count;   // 以实际行样式数量为准，否则紧接的块仍在同一行叠压
            // RowCount follows the row-style count, so each call adds exactly one row.
            stack.RowCount = row + 1;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Each block fills its row and gets a 12 logical pixel bottom margin as the gap to the
            // next block.
            c.Dock = DockStyle.Fill;
            c.Margin = SP(0, 0, 0, 12);   // 相邻大块之间的垂直间距(逻辑像素 12)
            stack.Controls.Add(c, 0, row);
        }

        // 内容区白卡片：顶栏标题条 + 本体，一张卡装一组控件
        public static TableLayoutPanel CardPanel(string title, string hint)
        {
            // Two rows: a fixed 46 logical pixel header and an auto-sized body. The 1 px padding
            // leaves room for the border drawn in Paint.
            TableLayoutPanel card = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Card, Padding = SP(1), Margin = SP(0, 0, 0, 12), Dock = DockStyle.Fill };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.Paint += delegate(object s, PaintEventArgs e) {
                // The rectangle is inset by 1 so its right and bottom edges fall inside the client
                // area; paint errors are ignored.
                try { using (Pen p1 = new Pen(Line)) e.Graphics.DrawRectangle(p1, 0, 0, card.Width - 1, card.Height - 1); } catch { }
            };

            Panel head = new Panel(); head.Dock = DockStyle.Fill; head.BackColor = Card; head.Margin = new Padding(0);
            head.Paint += delegate(object s, PaintEventArgs e) {
                // A light line along the bottom edge separates the header from the body.
                try { using (Pen p1 = new Pen(LineSoft)) e.Graphics.DrawLine(p1, 0, head.Height - 1, head.Width, head.Height - 1); } catch { }
            };
            // The title fills the header with a 15 logical pixel left inset and is vertically
            // centred.
            Label left = new Label { Text = title, Dock = DockStyle.Fill, AutoSize = false,
                                       TextAlign = ContentAlignment.MiddleLeft, Font = F10B, ForeColor = Ink, BackColor = Color.Transparent,
                                       Padding = SP(15, 0, 0, 0) };
            head.Controls.Add(left);
            // The hint label is created only for non-empty text and is placed by hand rather than
            // docked.
            if (!string.IsNullOrEmpty(hint)) {
                Label right = new Label { Text = hint, AutoSize = true, Font = F8, ForeColor = Sub, BackColor = Color.Transparent,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right };
                head.Controls.Add(right);
                // 右侧辅文靠右并在顶栏内垂直居中
                EventHandler hintDock = delegate(object s, EventArgs e) {
                    try { right.Left = head.Width - right.Width - S(16); right.Top = (head.Height - right.Height) / 2; } catch { }
                };
                // Re-run on resize, on handle creation and when the hint's visibility changes,
                // because the header's final size is known only after layout.
                head.Resize += hintDock;
                head.HandleCreated += hintDock;
                right.VisibleChanged += hintDock;
            }

            // The body has one 100% column and one auto-sized row, with 16/2/16/14 logical
            // padding; callers reach it through the out overload.
            TableLayoutPanel body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                BackColor = Card, Padding = SP(16, 2, 16, 14), Margin = new Padding(0) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.RowCount = 1;
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The header goes in row 0 and the body in row 1; the out overload looks the body up
            // by that position.
            card.Controls.Add(head, 0, 0);
            card.Controls.Add(body, 0, 1);
            return card;
        }

        public static TableLayoutPanel CardPanel(string title, string hint, out TableLayoutPanel body)
        {
            TableLayoutPanel card = CardPanel(title, hint);
            // Reads the body from cell (0, 1). If that fails, it takes the first TableLayoutPanel
            // among the card's children; the header is a plain Panel, so that is the body.
            body = card.GetControlFromPosition(0, 1) as TableLayoutPanel;
            if (body == null) {
                foreach (object ctrl in card.Controls) {
                    TableLayoutPanel t = ctrl as TableLayoutPanel;
                    if (t != null) { body = t; break; }
                }
            }
            return card;
        }

        // 表单网格：每个字段占「标签列(固定宽) + 控件列(按权重)」两列
        public static TableLayoutPanel FormGrid(int labelW, params int[] fieldWeights)
        {
            // Two columns per field: a fixed label column and a percent column. FormGrid(92, 2, 1)
            // gives 92, 2%, 92 and 1%, so the two control columns share the leftover width 2:1.
            // Weights below 1 count as 1, and no weights give no columns.
            TableLayoutPanel t = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, BackColor = Card,
                ColumnCount = fieldWeights.Length * 2, RowCount = 0 };
            for (int i = 0; i < fieldWeights.Length; i++) {
                t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(labelW)));
                t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, Math.Max(1, fieldWeights[i])));
            }
            return t;
        }

        public static void AddRow(TableLayoutPanel t, int row, int height, params Control[] cells)
        {
            // Row styles are appended while RowCount is taken from row, so callers pass rows in
            // order from 0, once each.
            t.RowCount = row + 1;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, S(height)));
            // Cells past the column count are ignored, and a null entry leaves its column empty.
            // Fixed-size labels such as FieldLabel are docked to Fill so their alignment applies
            // to the whole cell.
            for (int i = 0; i < cells.Length && i < t.ColumnCount; i++) {
                if (cells[i] == null) continue;
                Label lb = cells[i] as Label;
                if (lb != null && !lb.AutoSize) lb.Dock = DockStyle.Fill;
                t.Controls.Add(cells[i], i, row);
            }
        }

        // 分隔距离在容器足够大时才生效；否则等到句柄创建/尺寸变化后再设
        public static void SafeSplit(SplitContainer sc, int dist)
        {
            // The distance is scaled once; the handler below compares against this scaled value.
            dist = S(dist);
            EventHandler apply = null;
            apply = delegate(object s, EventArgs e) {
                try {
                    // The extent along the split axis: width for a vertical splitter, height
                    // otherwise.
                    int total = sc.Orientation == Orientation.Vertical ? sc.Width : sc.Height;
                    // Applied only once the container exceeds the distance by 80 logical pixels.
                    // The handler then unsubscribes itself, so later resizes or user drags are not
                    // overridden. With 260 at scale 1 it applies once the extent passes 340.
                    if (total > dist + S(80)) {
                        sc.SplitterDistance = dist;
                        sc.HandleCreated -= apply;
                        sc.SizeChanged -= apply;
                    }
                } catch { }
            };
            // The immediate attempt can throw while the container is still too small; the event
            // handlers retry later.
            try { sc.SplitterDistance = dist; } catch { }
            sc.HandleCreated += apply;
            sc.SizeChanged += apply;
        }

        public static void StyleGrid(DataGridView g)
        {
            g.BorderStyle = BorderStyle.None; g.BackgroundColor = Card;
            g.GridColor = LineSoft;
            // Must be off, or the header colours set below are ignored in favour of the visual
            // style.
            g.EnableHeadersVisualStyles = false;

            DataGridViewCellStyle hs = g.ColumnHeadersDefaultCellStyle;
            hs.BackColor = Color.FromArgb(246, 248, 251); hs.ForeColor = Sub; hs.Font = F9B;
            hs.Padding = SP(6, 0, 6, 0);
            // Header selection colours match the normal ones, so selecting cells does not
            // highlight the headers.
            hs.SelectionBackColor = Color.FromArgb(246, 248, 251);
            hs.SelectionForeColor = Sub;
            // Fixed 34 logical pixel headers that the user cannot resize.
            g.ColumnHeadersHeight = S(34); g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

            g.DefaultCellStyle.Font = F9; g.DefaultCellStyle.ForeColor = Ink;
            g.DefaultCellStyle.BackColor = Card;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(228, 237, 252);
            g.DefaultCellStyle.SelectionForeColor = Ink;
            g.DefaultCellStyle.Padding = SP(6, 0, 6, 0);
            g.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            g.RowTemplate.Height = S(32);

            g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false; g.AllowUserToResizeRows = false;
            // Whole-row multi-select with no row headers; the Fill mode on the next line spreads
            // the columns across the grid width.
            g.MultiSelect = true; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.RowHeadersVisible = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // Odd rows use ZebraBg but share the same selection colour, so a selected row looks
            // the same whichever it is.
            g.AlternatingRowsDefaultCellStyle.BackColor = ZebraBg;
            g.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(228, 237, 252);
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

            // Only a vertical scrollbar, since Fill-mode columns always fit the width.
            g.ScrollBars = ScrollBars.Vertical;
        }

        public static Panel Group(string label, Control c)
        {
            // 以 TextRenderer 量测标签宽度，标签与控件按行高垂直居中。
            int gap = S(6);
            Label l = new Label(); l.Text = label; l.AutoSize = true; l.Font = F9; l.ForeColor = Sub;
            l.BackColor = Color.Transparent;

            int lw = 0;
            // If measuring fails, the width is estimated at 14 logical pixels per character.
            try { lw = TextRenderer.MeasureText(label, F9).Width; } catch { lw = label.Length * S(14); }
            // The row height is the largest of the control height, 30 logical pixels and the
            // label's preferred height. At scale 1, a 50 px label and a 120×24 control give a
            // 176×30 panel with the control at y 3.
            int th = Math.Max(Math.Max(c.Height, S(30)), l.PreferredHeight);
            Panel pnl = new Panel { Size = new Size(lw + gap + c.Width, th), Margin = new Padding(0), BackColor = Color.Transparent };
            l.Location = new Point(0, (th - l.PreferredHeight) / 2);
            c.Location = new Point(lw + gap, (th - c.Height) / 2);
            pnl.Controls.Add(l); pnl.Controls.Add(c);
            return pnl;
        }

        public static Panel FormSection(string title)
        {
            // A 38 logical pixel top-docked strip with the bold title placed 11 pixels down.
            Panel p = new Panel { Height = S(38), Dock = DockStyle.Top, BackColor = Card, Margin = new Padding(0) };
            p.Controls.Add(new Label { Text = title, AutoSize = true, Left = 0, Top = S(11), Font = F9B, ForeColor = Ink, BackColor = Color.Transparent });
            p.Paint += delegate(object s, PaintEventArgs e) {
                try {
                    // Draws a light bottom line and a 3×14 accent bar 13 pixels from the top at
                    // the left edge.
                    int y = p.Height - 1;
                    using (Pen p1 = new Pen(LineSoft))
                        e.Graphics.DrawLine(p1, 0, y, p.Width, y);
                    using (SolidBrush accent = new SolidBrush(Accent))
                        e.Graphics.FillRectangle(accent, 0, S(13), S(3), S(14));
                } catch { }
            };
            return p;
        }

        public static Label EmptyOverlay(Control host, string text)
        {
            // Fills the host but starts hidden; callers toggle Visible to show the empty-state
            // text.
            Label l = new Label { Text = text, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Sub, Font = F9, BackColor = Card, Visible = false };
            host.Controls.Add(l);
            // On top of the content added before it, which it would otherwise sit under.
            l.BringToFront();
            return l;
        }

        // -------------------- 忙碌态 / 弹窗 --------------------
        // 在 host 上罩一层忙碌遮罩并显示等待光标，Dispose 时移除并恢复光标
        public static IDisposable Busy(Control host, string text)
        {
            // With a null host, nothing is shown and the cursor is unchanged, but a token is still
            // returned so callers can always dispose it.
            BusyOverlay ov = null; Cursor oldCur = null;
            try {
                if (host != null) {
                    ov = new BusyOverlay(text);
                    host.Controls.Add(ov);
                    ov.BringToFront();
                    // The previous cursor is saved before the wait cursor is set; the token puts
                    // it back on Dispose.
                    oldCur = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
                    // Forces an immediate repaint so the overlay shows before the caller's
                    // blocking work begins.
                    host.Update();   // 先画一帧
                }
            } catch { }
            return new BusyToken(host, ov, oldCur);
        }

        /// <summary>
        /// Holds what Busy set up and undoes it on Dispose; it is meant for a using block around
        /// the work.
        /// </summary>
        private sealed class BusyToken : IDisposable
        {
            private readonly Control _host; private readonly BusyOverlay _ov; private readonly Cursor _old;
            public BusyToken(Control host, BusyOverlay ov, Cursor old) { _host = host; _ov = ov; _old = old; }
            public void Dispose()
            {
                try {
                    // The overlay is removed from the host before it is disposed; each step is
                    // skipped when Busy never created it.
                    if (_ov != null) { _host.Controls.Remove(_ov); _ov.Dispose(); }
                    if (_old != null) Cursor.Current = _old;
                    if (_host != null) _host.Update();
                } catch { }
            }
        }

        // 安全的消息框：异常一律吞掉
        public static void Info(string text, IWin32Window owner = null)
        {
            // A null owner is passed through; the caption comes from Util.AppTitle, and any
            // failure to show the box is dropped.
            try { MessageBox.Show(owner, text, Util.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch { }
        }

        // -------------------- 字形素材 --------------------
        public static PictureBox GlyphBox(Icons.Kind kind, int logicalSize, Color color, Color back)
        {
            // The glyph is rendered at the final pixel size, at least 4, and shown in a square
            // box.
            int s = Math.Max(4, S(logicalSize));
            return new PictureBox {
                Size = new Size(s, s),
                Image = Icons.Render(kind, s, color), SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = back, TabStop = false,
                                            };
        }

        public static Button GlyphButton(Button b, Icons.Kind kind, int logicalSize = 14)
        {
            try {
                // A null button is returned unchanged.
                if (b == null) return b;
                // The icon is rendered once in the button's current ForeColor, at no less than 8
                // pixels. The EnabledChanged handler from Make changes only BackColor and
                // ForeColor, so it leaves this image as it is.
                b.Image = Icons.Render(kind, Math.Max(8, S(logicalSize)), b.ForeColor);
                b.TextImageRelation = TextImageRelation.ImageBeforeText;
                b.ImageAlign = ContentAlignment.MiddleCenter; b.TextAlign = ContentAlignment.MiddleCenter; b.Padding = new Padding(S(6), 0, S(6), 0);
                // Adds 18 logical pixels for the icon each time it is called, so it is meant to be
                // applied once per button.
                b.Width += S(18);   // 为图标留出宽度
            }
            catch { }
            return b;
        }
    }
}

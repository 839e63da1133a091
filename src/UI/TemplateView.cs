/*
 * Runs the template editor for the payment and reimbursement forms. It keeps one in-memory layout
 * for each form and lets the user tune it through generated input rows, with a rendered preview
 * beside them. The selector decides which layout the rows bind to. BuildParams tears down and
 * rebuilds the whole row table; each row reads its value once through a getter and writes back
 * through a setter on every change. Each write calls Touch, which marks the status unsaved and
 * restarts a short timer, so the preview redraws once after a burst of edits. Save, reset, export
 * and import go through TemplateStore.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>
    /// Template editor: a single scrolling parameter stack on the LEFT and a live preview on the
    /// RIGHT. Which form is edited is decided by the "which" selector.
    /// </summary>
    public class TemplateView : UserControl
    {
        private readonly AppConfig _cfg;
        private ComboBox _which;
        private PictureBox _preview;
        private CheckBox _blank;
        private Panel _paramHost;
        /// <summary>
        /// Debounce timer: Touch restarts it on every edit and the Tick handler stops it before
        /// redrawing, so one preview render follows the last change in a burst.
        /// </summary>
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Both layouts stay loaded for the life of the control, so switching the selector back and
        /// forth keeps unsaved edits to either form in memory.
        /// </summary>
        private PaymentLayout _pay;
        private ReimburseLayout _rei;
        private Label _status;

        /// <summary>
        /// Raised by SaveTemplate, and by ResetDefault when both defaults were written, only after
        /// the store write succeeded; Import reaches it through SaveTemplate.
        /// </summary>
        public event EventHandler TemplateSaved;

        public TemplateView(AppConfig cfg)
        {
            _cfg = cfg;
            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;
            Font = Ui.F9;
            AutoScaleMode = AutoScaleMode.None;

            // Both layouts are loaded before BuildParams runs, because every row getter reads
            // through them.
            _pay = TemplateStore.LoadPayment();
            _rei = TemplateStore.LoadReimburse();

            var root = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = Ui.Bg,
                SplitterWidth = Ui.S(8),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(root);
            Ui.SafeSplit(root, 440);

            _paramHost = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Ui.Bg, Padding = Ui.SP(14, 12, 14, 14)
            };
            root.Panel1.Controls.Add(_paramHost);

            var right = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Ui.Bg,
                Padding = Ui.SP(4, 12, 14, 14)
            };
            root.Panel2.Controls.Add(right);

            var preBg = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = Ui.SP(8) };
            // Draws a one-pixel frame inside the white preview background; the width and height
            // minus one keep the right and bottom edges on screen, and any drawing exception is
            // swallowed so painting never throws.
            preBg.Paint += (s, e) =>
            {
                try { using (var pen = new Pen(Ui.Line)) e.Graphics.DrawRectangle(pen, 0, 0, preBg.Width - 1, preBg.Height - 1); } catch { }
            };
            _preview = new PictureBox
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            preBg.Controls.Add(_preview);
            right.Controls.Add(preBg);

            BuildTopBar();

            _timer = new System.Windows.Forms.Timer { Interval = 220 };
            // Stopping first makes the timer one-shot: without it the preview would re-render
            // every 220 ms while nothing changes.
            _timer.Tick += (s, e) => { _timer.Stop(); RefreshPreview(); };

            // BuildParams is called last because it reads _which from the top bar and ends with
            // RefreshPreview, which needs _preview and _blank to exist.
            BuildParams();
        }

        private void BuildTopBar()
        {
            var bar = new WrapBar();
            _which = Ui.Combo(140, false);
            _which.Items.AddRange(new object[] { "付款申请单", "费用报销单" });
            _which.SelectedIndex = 0;
            // Switching forms rebuilds every row, since the two forms expose different parameters
            // and the existing rows are bound to the other layout.
            _which.SelectedIndexChanged += (s, e) => BuildParams();
            bar.Add(Ui.Group("模板", _which));

            var save = Ui.Primary("保存模板", (s, e) => SaveTemplate(), 92);
            var reset = Ui.Secondary("恢复默认", (s, e) => ResetDefault(), 92);
            var export = Ui.Secondary("导出模板", (s, e) => Export(), 92);
            var import = Ui.Secondary("导入模板", (s, e) => Import(), 92);
            foreach (Control c in new Control[] { save, reset, export, import }) bar.Add(c);

            _blank = Ui.Check("预览空白模板", false);
            _blank.Margin = new Padding(0, Ui.S(8), Ui.S(16), 0);
            // The blank toggle only changes the sample data, not the template, so it redraws at
            // once and does not call Touch or mark anything unsaved.
            _blank.CheckedChanged += (s, e) => RefreshPreview();
            bar.Add(_blank);

            _status = new Label
            {
                Text = "实时生效，右侧为预览", AutoSize = true, ForeColor = Ui.Sub,
                Font = Ui.F8, Margin = new Padding(0, Ui.S(10), 0, 0),
                BackColor = Color.Transparent
            };
            bar.Add(_status);

            Controls.Add(bar);
        }

        /// <summary>
        /// Called by every row's change handler. It flags the status as unsaved and restarts the
        /// debounce timer; several keystrokes within 220 ms of each other therefore cost a single
        /// render.
        /// </summary>
        private void Touch()
        {
            _status.Text = "修改未保存　·　右侧为预览";
            _status.ForeColor = Ui.Warn;
            _timer.Stop(); _timer.Start();
        }

        // ---------- data ----------
        private PaymentLayout Pay { get { return _pay; } }
        private ReimburseLayout Rei { get { return _rei; } }
        /// <summary>
        /// Everything that depends on the chosen form reads this at call time, so row lambdas and
        /// the preview always follow the current selector and the current _pay/_rei objects, even
        /// after those are replaced.
        /// </summary>
        private bool IsPay { get { return _which.SelectedIndex == 0; } }
        private FormStyle Style { get { return IsPay ? _pay.Style : _rei.Style; } }

        // ---------- parameter stack ----------
        private void BuildParams()
        {
            // Layout is suspended while dozens of rows are added and resumed in the finally block,
            // so a failure part way through still leaves the panel able to lay out.
            _paramHost.SuspendLayout();
            try
            {
                // Everything is rebuilt on a form switch because each form has a different set of
                // rows. The old controls are removed and disposed, so their window handles do not
                // pile up with each rebuild.
                var old = new Control[_paramHost.Controls.Count];
                _paramHost.Controls.CopyTo(old, 0);
                _paramHost.Controls.Clear();
                foreach (var c in old) c.Dispose();

                var stack = Ui.Stack();
                _paramHost.Controls.Add(stack);

                TableLayoutPanel card;
                var shell = Ui.CardPanel("版面参数", IsPay ? "付款申请单" : "费用报销单", out card);

                var g = new TableLayoutPanel
                {
                    ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Dock = DockStyle.Top, BackColor = Color.White
                };
                // The first column's fixed width matches the 148 passed to Ui.FieldLabel in
                // AddPair, so labels fill their column exactly.
                g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(148)));
                g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                card.Controls.Add(g, 0, 0);

                // Row cursor threaded through every Add helper: each call places its control at
                // row r and returns r + 1, so the order of calls below is the on-screen order.
                int r = 0;

                r = AddGroup(g, r, "整体（相对 240×140 设计页）", "版面在页面内微调，保存后立即用于预览与打印");
                // Arguments after the label are minimum, maximum, step and decimal places; for
                // example this offset accepts -20 to 20 mm in 0.5 mm steps shown with one decimal.
                r = AddNum(g, r, "版面内水平微调(mm)", -20, 20, 0.5m, 1,
                    () => Style.OffsetX, v => Style.OffsetX = v);
                r = AddNum(g, r, "版面内垂直微调(mm)", -20, 20, 0.5m, 1,
                    () => Style.OffsetY, v => Style.OffsetY = v);
                r = AddNum(g, r, "线条粗细(mm)", 0.1m, 1.2m, 0.05m, 2,
                    () => Style.LineWidth, v => Style.LineWidth = v);
                r = AddNum(g, r, "字体缩放", 0.7m, 1.5m, 0.02m, 2,
                    () => Style.FontScale, v => Style.FontScale = v);

                r = AddGroup(g, r, "打印页边距（统一到打印机预设）", "请在“系统设置 → 打印设置”为每台打印机单独设置");
                r = AddInfo(g, r, "模板不再保存页边距。默认基准 10mm，单边最小 5mm、最大 40mm；生效值 = max(用户值, 驱动不可打印区)。");
                r = AddMarginHint(g, r);

                r = AddGroup(g, r, "字体字号(pt)", "调整后可在右侧预览中查看效果");
                r = AddNum(g, r, "标题", 10, 40, 0.5m, 1, () => Style.TitleSize, v => Style.TitleSize = v);
                r = AddNum(g, r, "标签", 6, 20, 0.5m, 1, () => Style.LabelSize, v => Style.LabelSize = v);
                r = AddNum(g, r, "内容", 6, 20, 0.5m, 1, () => Style.ValueSize, v => Style.ValueSize = v);
                r = AddNum(g, r, "签字栏", 6, 20, 0.5m, 1, () => Style.SignSize, v => Style.SignSize = v);

                r = AddGroup(g, r, "表格版面(mm)", null);
                if (IsPay) r = PaymentParams(g, r); else r = ReimburseParams(g, r);

                r = AddGroup(g, r, "行高微调(mm)", "负值压缩行高，正值增加行高");
                // The row-height helpers take r by ref instead of returning it, but advance it the
                // same way.
                if (IsPay) PaymentRowParams(g, ref r); else ReimburseRowParams(g, ref r);

                r = AddGroup(g, r, "显示开关", null);
                r = AddToggle(g, r, "显示标题", () => Style.ShowTitle, v => Style.ShowTitle = v);
                r = AddToggle(g, r, "标题双下划线", () => Style.ShowUnderline, v => Style.ShowUnderline = v);
                r = AddToggle(g, r, "签字栏", () => Style.ShowSignatures, v => Style.ShowSignatures = v);
                r = AddToggle(g, r, "日期", () => Style.ShowDate, v => Style.ShowDate = v);
                if (IsPay)
                {
                    r = AddToggle(g, r, "金额底纹", () => Pay.ShowAmountShade, v => Pay.ShowAmountShade = v);
                    r = AddToggle(g, r, "分位数字", () => Pay.ShowAmountDigits, v => Pay.ShowAmountDigits = v);
                    r = AddToggle(g, r, "字号栏", () => Pay.ShowSerialNo, v => Pay.ShowSerialNo = v);
                    r = AddToggle(g, r, "左上角显示付款单位（本单位）", () => Pay.ShowPayerHeader, v => Pay.ShowPayerHeader = v);
                    r = AddText(g, r, "抬头前缀", () => Pay.PayerHeaderPrefix, v => Pay.PayerHeaderPrefix = v);
                    r = AddToggle(g, r, "付款方式复选框", () => Pay.ShowCheckBoxes, v => Pay.ShowCheckBoxes = v);
                    r = AddToggle(g, r, "左侧竖排单位标识", () => Pay.ShowCompanyMark, v => Pay.ShowCompanyMark = v);
                }
                else
                {
                    r = AddToggle(g, r, "装订线", () => Rei.ShowBindLine, v => Rei.ShowBindLine = v);
                    r = AddToggle(g, r, "大写金额", () => Rei.ShowAmountWords, v => Rei.ShowAmountWords = v);
                    r = AddToggle(g, r, "大写分位标记", () => Rei.ShowPositionMarks, v => Rei.ShowPositionMarks = v);
                    r = AddToggle(g, r, "页数（单据及附件共 N 页）", () => Rei.ShowSerialNoPages, v => Rei.ShowSerialNoPages = v);
                    r = AddToggle(g, r, "审核意见文字", () => Rei.ShowReviewText, v => Rei.ShowReviewText = v);
                }

                r = AddGroup(g, r, "文字", null);
                r = AddText(g, r, "标题文字", () => Style.TitleText, v => Style.TitleText = v);
                if (IsPay) r = AddText(g, r, "左侧标识文字", () => Pay.CompanyMark, v => Pay.CompanyMark = v);

                Ui.StackAdd(stack, shell);
                // Renders once with the freshly bound values; building the rows itself does not
                // call Touch because each control gets its value before its handler is attached.
                RefreshPreview();
            }
            finally
            {
                _paramHost.ResumeLayout();
            }
        }

        private int PaymentParams(TableLayoutPanel g, int r)
        {
            r = AddNum(g, r, "表格左边距", 0, 80, 0.5m, 1, () => Pay.TableLeft, v => Pay.TableLeft = v);
            r = AddNum(g, r, "表格上边距", 10, 80, 0.5m, 1, () => Pay.TableTop, v => Pay.TableTop = v);
            r = AddNum(g, r, "表格宽度", 150, 240, 0.5m, 1, () => Pay.TableWidth, v => Pay.TableWidth = v);
            r = AddNum(g, r, "表格高度", 50, 100, 0.5m, 1, () => Pay.TableHeight, v => Pay.TableHeight = v);
            r = AddNum(g, r, "标签列宽", 18, 45, 0.5m, 1, () => Pay.LabelColW, v => Pay.LabelColW = v);
            r = AddNum(g, r, "附件分隔线", 40, 100, 0.5m, 1, () => Pay.AttachDivider, v => Pay.AttachDivider = v);
            r = AddNum(g, r, "审批分隔线", 40, 110, 0.5m, 1, () => Pay.ApprovalDivider, v => Pay.ApprovalDivider = v);
            r = AddNum(g, r, "右侧原因栏宽", 40, 110, 0.5m, 1, () => Pay.RightColW, v => Pay.RightColW = v);
            r = AddNum(g, r, "分位起点", 20, 70, 0.5m, 1, () => Pay.AmountLabelStart, v => Pay.AmountLabelStart = v);
            r = AddNum(g, r, "分位间距", 6, 14, 0.2m, 2, () => Pay.AmountLabelPitch, v => Pay.AmountLabelPitch = v);
            // Maps the stored mode string to an index: "digits" is 1, "both" is 2, and "words" or
            // any other value shows as 0. Writing maps back the same way, so an unknown stored
            // string is replaced with "words" only once the user changes the choice.
            r = AddCombo(g, r, "金额行显示", new[] { "大写金额（推荐）", "分位数字", "大写 + 分位" },
                () => Pay.AmountRowMode == "digits" ? 1 : (Pay.AmountRowMode == "both" ? 2 : 0),
                v => Pay.AmountRowMode = v == 2 ? "both" : (v == 1 ? "digits" : "words"));
            r = AddText(g, r, "大写前缀", () => Pay.AmountWordsPrefix, v => Pay.AmountWordsPrefix = v);
            return r;
        }

        private int ReimburseParams(TableLayoutPanel g, int r)
        {
            r = AddNum(g, r, "表格左边距", 0, 80, 0.5m, 1, () => Rei.TableLeft, v => Rei.TableLeft = v);
            r = AddNum(g, r, "表格上边距", 10, 80, 0.5m, 1, () => Rei.TableTop, v => Rei.TableTop = v);
            r = AddNum(g, r, "表格宽度", 150, 240, 0.5m, 1, () => Rei.TableWidth, v => Rei.TableWidth = v);
            r = AddNum(g, r, "表格高度", 50, 110, 0.5m, 1, () => Rei.TableHeight, v => Rei.TableHeight = v);
            r = AddNum(g, r, "用途列宽", 40, 100, 0.5m, 1, () => Rei.ColUseW, v => Rei.ColUseW = v);
            r = AddNum(g, r, "金额列宽", 18, 50, 0.5m, 1, () => Rei.ColAmountW, v => Rei.ColAmountW = v);
            r = AddNum(g, r, "备注列宽", 6, 20, 0.5m, 1, () => Rei.ColNoteW, v => Rei.ColNoteW = v);
            r = AddNum(g, r, "部门审核宽", 20, 60, 0.5m, 1, () => Rei.ColReviewW, v => Rei.ColReviewW = v);
            r = AddNum(g, r, "领导审批标签宽", 6, 20, 0.5m, 1, () => Rei.ColLeaderLabelW, v => Rei.ColLeaderLabelW = v);
            return r;
        }

        private void PaymentRowParams(TableLayoutPanel g, ref int r)
        {
            string[] names = { "收款单位行", "账号行", "开户行行", "金额行", "附件行", "付款方式行" };
            for (int i = 0; i < 6; i++)
            {
                // A fresh copy per iteration is needed because the for-loop variable is shared by
                // all closures; capturing i directly would leave every row reading RowExtra[6],
                // past the last index of the six names.
                int idx = i;
                r = AddNum(g, r, names[i], -3, 5, 0.2m, 1, () => Pay.RowExtra[idx], v => Pay.RowExtra[idx] = v);
            }
        }

        private void ReimburseRowParams(TableLayoutPanel g, ref int r)
        {
            string[] names = { "表头行", "明细1", "明细2", "明细3", "明细4", "明细5", "合计行" };
            for (int i = 0; i < 7; i++)
            {
                int idx = i;
                // Seven rows, one per header, detail and total line, each bound to the matching
                // RowExtra slot through the copied index.
                r = AddNum(g, r, names[i], -3, 5, 0.2m, 1, () => Rei.RowExtra[idx], v => Rei.RowExtra[idx] = v);
            }
        }

        /// <summary>
        /// Adds a section heading that spans both columns; the hint, when present, sits below the
        /// title and the row grows from 34 to 46 scaled units to fit it.
        /// </summary>
        private int AddGroup(TableLayoutPanel g, int row, string title, string hint)
        {
            var head = new Panel
            {
                Height = Ui.S(40),
                Dock = DockStyle.Fill, Margin = new Padding(0)
            };
            var titleLabel = new Label
            {
                Text = title, AutoSize = true, Left = Ui.S(3), Top = Ui.S(12),
                Font = Ui.F9B, ForeColor = Ui.Ink, BackColor = Color.Transparent
            };
            head.Controls.Add(titleLabel);
            if (!string.IsNullOrEmpty(hint))
                head.Controls.Add(new Label
                {
                    Text = hint, AutoSize = true, Left = Ui.S(3), Top = Ui.S(28),
                    Font = Ui.F8, ForeColor = Ui.Sub, BackColor = Color.Transparent
                });
            // Paints a 3-unit accent bar beside the title and a soft line along the bottom edge;
            // drawing errors are ignored so they cannot break painting.
            head.Paint += (s, e) =>
            {
                try
                {
                    using (var brush = new SolidBrush(Ui.Accent))
                        e.Graphics.FillRectangle(brush, 0, Ui.S(14), Ui.S(3), Ui.S(14));
                    using (var pen = new Pen(Ui.LineSoft))
                        e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
                }
                catch { }
            };
            // TableLayoutPanel rows are added one by one: RowCount grows to include the new row
            // and exactly one RowStyle is appended per row, keeping styles aligned with row
            // indexes.
            g.RowCount = row + 1;
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(string.IsNullOrEmpty(hint) ? 34 : 46)));
            g.Controls.Add(head, 0, row);
            g.SetColumnSpan(head, 2);
            return row + 1;
        }

        /// <summary>
        /// Adds a labelled spin box bound to a double property through decimal. The stored value is
        /// shown but not written back until the user changes it.
        /// </summary>
        private int AddNum(TableLayoutPanel g, int row, string label,
            decimal min, decimal max, decimal inc, int dec, Func<double> get, Action<double> set)
        {
            var num = new NumericUpDown
            {
                Width = Ui.S(120), DecimalPlaces = dec, Minimum = min, Maximum = max,
                Increment = inc, Font = Ui.F10, BorderStyle = BorderStyle.FixedSingle
            };
            try
            {
                // The cast throws for NaN, infinity or values outside the decimal range; that case
                // shows the minimum instead. In-range values are clamped, so a stored 25 with a
                // maximum of 20 displays 20 while the layout still holds 25.
                decimal v = (decimal)get();
                if (v < min) v = min; if (v > max) v = max;
                num.Value = v;
            }
            catch { num.Value = min; }
            // The handler is attached after the initial Value is set, so loading a row does not
            // mark the template as unsaved.
            num.ValueChanged += (s, e) => { set((double)num.Value); Touch(); };
            AddPair(g, row, label, num);
            return row + 1;
        }

        private int AddCombo(TableLayoutPanel g, int row, string label, string[] items, Func<int> get, Action<int> set)
        {
            var cb = Ui.Combo(220, false);
            cb.Items.AddRange(items);
            // Clamps a stored index into the item range, so -1 selects the first item and an index
            // past the end selects the last.
            int i = get(); if (i < 0) i = 0; if (i >= items.Length) i = items.Length - 1;
            cb.SelectedIndex = i;
            cb.SelectedIndexChanged += (s, e) => { set(cb.SelectedIndex); Touch(); };
            AddPair(g, row, label, cb);
            return row + 1;
        }

        private int AddToggle(TableLayoutPanel g, int row, string label, Func<bool> get, Action<bool> set)
        {
            // Checked is set in the initializer before CheckedChanged is hooked up, so building
            // the row does not fire the setter or Touch.
            var cb = new CheckBox
            {
                Text = label, AutoSize = true, Checked = get(), ForeColor = Ui.Ink,
                Font = Ui.F9, BackColor = Color.Transparent, Margin = new Padding(0)
            };
            cb.CheckedChanged += (s, e) => { set(cb.Checked); Touch(); };
            g.RowCount = row + 1;
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(32)));
            Panel cell = Ui.Cell(cb, false);
            g.Controls.Add(cell, 0, row);
            g.SetColumnSpan(cell, 2);
            return row + 1;
        }

        private int AddText(TableLayoutPanel g, int row, string label, Func<string> get, Action<string> set)
        {
            // A null stored string is shown as empty. Every keystroke writes the full text back
            // and restarts the debounce timer.
            var tb = Ui.Text(240, get() ?? "");
            tb.TextChanged += (s, e) => { set(tb.Text); Touch(); };
            AddPair(g, row, label, tb);
            return row + 1;
        }

        private int AddInfo(TableLayoutPanel g, int row, string text)
        {
            var lab = new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(Ui.S(300), 0),
                ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, Ui.S(6))
            };
            g.RowCount = row + 1;
            g.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            g.Controls.Add(lab, 0, row);
            g.SetColumnSpan(lab, 2);
            return row + 1;
        }

        /// <summary>
        /// Shows the smallest margins the target printer can print, as read-only information; any
        /// failure while reading them leaves the "未能读取" text in place.
        /// </summary>
        private int AddMarginHint(TableLayoutPanel g, int row)
        {
            string hint = "打印机最小边距：未能读取";
            try
            {
                // Uses the configured printer when one is set, otherwise the system default
                // printer.
                string name = string.IsNullOrWhiteSpace(_cfg.DefaultPrinter) ? Printing.DefaultPrinterName() : _cfg.DefaultPrinter;
                bool wantTall;
                try
                {
                    var ps = new PrinterSettings { PrinterName = name };
                    // Orientation comes from Printing.WantTall for that printer; if creating the
                    // settings or the call throws, it falls back to treating the configured value
                    // "tall" as portrait.
                    wantTall = Printing.WantTall(new PrintOptions { Orientation = _cfg.PaperOrientation }, ps);
                }
                catch { wantTall = _cfg.PaperOrientation == "tall"; }
                double sheetW, sheetH; string pn;
                var area = Printing.GetPrintableMm(name, wantTall, out sheetW, out sheetH, out pn);
                // GetPrintableMm returns the printable rectangle, so top and left margins are its
                // Y and X, while right and bottom are what remains of the sheet. For example, a
                // 210 mm sheet with area.Right at 205.8 gives 4.2 mm; negative remainders are
                // clamped to 0.
                double right = Math.Max(0, sheetW - area.Right);
                double bottom = Math.Max(0, sheetH - area.Bottom);
                hint = string.Format("打印机最小边距：上 {0:0.0} / 下 {1:0.0} / 左 {2:0.0} / 右 {3:0.0} mm", area.Y, bottom, area.X, right);
            }
            catch { }
            var lab = new Label
            {
                Text = hint, AutoSize = true, ForeColor = Ui.Ok,
                Font = Ui.F8, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Ui.S(8))
            };
            g.RowCount = row + 1;
            g.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            g.Controls.Add(lab, 0, row);
            g.SetColumnSpan(lab, 2);
            return row + 1;
        }

        /// <summary>
        /// Two-column row: the label fills the fixed left column and the input, wrapped in a cell
        /// panel, goes in the stretching right column.
        /// </summary>
        private void AddPair(TableLayoutPanel g, int row, string label, Control c)
        {
            g.RowCount = row + 1;
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(36)));
            var lab = Ui.FieldLabel(label, 148);
            lab.Dock = DockStyle.Fill;
            g.Controls.Add(lab, 0, row);
            g.Controls.Add(Ui.Cell(c, false), 1, row);
        }

        // ---------- preview ----------
        private void RefreshPreview()
        {
            try
            {
                // The blank option renders an empty DocData, so only the printed frame of the
                // template appears.
                DocData doc = _blank.Checked ? new DocData() : SampleDoc();
                int w = Math.Max(240, _preview.ClientSize.Width);
                int h = Math.Max(160, _preview.ClientSize.Height);
                // Picks the largest dots-per-inch that fits the 240 x 140 mm design page into the
                // picture box with 10 pixels to spare. For example, 800 x 500 pixels gives 790 /
                // 9.45 ≈ 83.6 and 490 / 5.51 ≈ 88.9, so 83.6 is used.
                double dpi = Math.Min((w - 10) / Units.MmToInch(240d),
                                      (h - 10) / Units.MmToInch(140d));
                // The result is held between 70 and 220 dpi, and the width and height floors of
                // 240 and 160 pixels keep tiny or collapsed panes from producing a zero or
                // negative value.
                dpi = Math.Max(70, Math.Min(220, dpi));
                // The new image is assigned before the previous one is disposed, so the picture
                // box never holds a disposed image. If rendering throws, the old image stays and
                // the error is only logged.
                Image old = _preview.Image;
                _preview.Image = PageRender.Render(
                    IsPay ? "payment" : "reimburse",
                    IsPay ? (object)_pay : _rei, doc, dpi);
                if (old != null) old.Dispose();
            }
            catch (Exception ex) { Util.Log("tpl-preview", ex.Message); }
        }

        /// <summary>
        /// Fixed sample data for the preview; amounts are in cents, so 12856050 shows as 128,560.50
        /// and the four reimbursement items total 164000 cents.
        /// </summary>
        private DocData SampleDoc()
        {
            if (IsPay)
                return new DocData
                {
                    Kind = "payment", DocDate = DateTime.Today, FormNo = "0088",
                    Payee = "苏州华辰精密机械有限公司", Account = "3205 0123 4567 8901 234",
                    Bank = "中国银行苏州工业园区支行", AmountCents = 12856050, AttachCount = 3,
                    Method = "电汇", Reason = "采购数控刀具一批，合同 HC-2026-118，验收合格后按合同约定付款。"
                };
            DocData d = new DocData
            {
                Kind = "reimburse", DocDate = DateTime.Today, Dept = "生产部", Pages = 2,
                LoanCents = 200000, RefundCents = 4580, Remark = "已核验发票与行程单。"
            };
            d.Items.Add(new DocItem("差旅费（苏州—上海 高铁）", 13600));
            d.Items.Add(new DocItem("住宿费（2 晚）", 75600));
            d.Items.Add(new DocItem("业务招待费", 42800));
            d.Items.Add(new DocItem("办公用品采购", 32000));
            return d;
        }

        /// <summary>Rebuilds the parameter stack and the preview from the current data.</summary>
        public void RefreshData()
        {
            BuildParams();
        }

        /// <summary>
        /// Writes only the form currently selected; edits made to the other form stay in memory
        /// unsaved. On failure the error is shown and the status keeps its unsaved text.
        /// </summary>
        public void SaveTemplate()
        {
            try
            {
                if (IsPay) TemplateStore.Save(_pay); else TemplateStore.Save(_rei);
                _status.Text = "已保存 " + DateTime.Now.ToString("HH:mm:ss");
                _status.ForeColor = Ui.Ok;
                if (TemplateSaved != null) TemplateSaved(this, EventArgs.Empty);
            }
            catch (Exception ex) { Util.Error("保存模板失败：" + ex.Message); }
        }

        private void ResetDefault()
        {
            if (!Util.Confirm("恢复两种单据的全部模板参数为默认值（版面、字号、行高、开关等）？当前微调将丢失。\n\n打印页边距属于打印机预设，不会在此恢复。")) return;
            // Both forms are reset, not just the one on screen, and the confirmation text says so.
            _pay = TemplateStore.ScreenDefaultPayment();
            _rei = TemplateStore.ScreenDefaultReimburse();
            // A save failure is shown and leaves the status as unsaved; the screen shows the
            // defaults, and listeners are not told.
            try { TemplateStore.Save(_pay); TemplateStore.Save(_rei); }
            catch (Exception ex) { Util.Log("template", ex.Message); Util.Error("恢复默认失败：" + ex.Message); BuildParams(); Touch(); return; }
            // The rows are rebuilt because the existing row closures would otherwise show values
            // from before the reset.
            BuildParams();
            _status.Text = "已恢复默认参数 " + DateTime.Now.ToString("HH:mm:ss");
            _status.ForeColor = Ui.Ok;
            if (TemplateSaved != null) TemplateSaved(this, EventArgs.Empty);
        }

        /// <summary>
        /// Exports by first saving the current form to its store path and then copying that file
        /// over the chosen target, so the exported file holds the on-screen edits. The direct store
        /// call leaves the status text unchanged and does not raise TemplateSaved.
        /// </summary>
        private void Export()
        {
            using (var dlg = new SaveFileDialog { Filter = "模板文件 (*.json)|*.json" })
            {
                dlg.FileName = (IsPay ? "payment-template" : "reimburse-template") + ".json";
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    if (IsPay) TemplateStore.Save(_pay); else TemplateStore.Save(_rei);
                    File.Copy(IsPay ? TemplateStore.Path(_pay) : TemplateStore.Path(_rei), dlg.FileName, true);
                    Util.Info("模板已导出：" + dlg.FileName);
                }
                catch (Exception ex) { Util.Error("导出失败：" + ex.Message); }
            }
        }

        private void Import()
        {
            using (var dlg = new OpenFileDialog { Filter = "模板文件 (*.json)|*.json", Title = "选择模板文件" })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    // The file is read as UTF-8 and parsed into a key/value dictionary; a null
                    // result is turned into an exception so the catch below reports it.
                    var dict = Json.ParseObject(File.ReadAllText(dlg.FileName, Encoding.UTF8));
                    if (dict == null) throw new InvalidDataException("模板文件格式不正确。");
                    // The version is read from the "Style" object, defaulting to "1.0" when
                    // absent, and must equal the version of a freshly constructed FormStyle for
                    // the file to be accepted.
                    string ver = Json.Str(Json.Obj(dict, "Style"), "Version", "1.0");
                    if (ver != new FormStyle().Version)
                    {
                        Util.Warn("该模板是旧版（" + ver + "），旧版页边距已迁移到打印机预设，不能直接导入。\n\n已恢复默认版面；请重新调整后保存。");
                        // A mismatched file is not merged at all. The current form is replaced by
                        // defaults and saved at once through SaveTemplate, which tells the
                        // listeners; the unsaved edits for this form are lost.
                        if (IsPay) { _pay = TemplateStore.ScreenDefaultPayment(); SaveTemplate(); }
                        else { _rei = TemplateStore.ScreenDefaultReimburse(); SaveTemplate(); }
                        BuildParams();
                        return;
                    }
                    // The parsed values go into whichever form is selected, whatever kind of form
                    // the file came from. Top-level keys bind onto the layout and the "Style"
                    // object onto its Style, both in place.
                    if (IsPay)
                    {
                        JsonBinder.FromDict(_pay, dict);
                        JsonBinder.FromDict(_pay.Style, Json.Obj(dict, "Style"));
                    }
                    else
                    {
                        JsonBinder.FromDict(_rei, dict);
                        JsonBinder.FromDict(_rei.Style, Json.Obj(dict, "Style"));
                    }
                    // The imported values are saved and announced through SaveTemplate, then the
                    // rows are rebuilt to show them.
                    SaveTemplate();
                    BuildParams();
                }
                catch (Exception ex) { Util.Error("导入模板失败：" + ex.Message); }
            }
        }
    }
}

/*
 * Builds a scrolling two-column settings page of cards, loads it from the shared AppConfig and
 * from per-printer presets, and writes control values back when the user saves. The left column
 * holds print setup, alignment and data/backup cards; the right column holds document defaults,
 * payer/payee maintenance and the about card. Every card's body row is frozen at an absolute
 * height measured from its preferred size. Resizes and text changes start a debounced timer that
 * thaws the rows, relays out and freezes again. Changing the printer rebuilds the tray list,
 * applies that printer's preset and re-checks paper support, while toolbar actions run backup,
 * restore, clear, demo seeding, template generation and help.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>
    /// 设置页（单页版）：默认值录入、打印、数据、关于。
    /// 布局为左右两栏，每张卡片的内容区随列宽变化；说明文字按内容区宽度换行。
    /// </summary>
    public class SettingsView : UserControl
    {
        /// <summary>
        /// Shared configuration: Save and SaveProfile copy control values into it, but only Save
        /// persists it through _cfg.Save.
        /// </summary>
        readonly AppConfig _cfg;
        /// <summary>
        /// Database used for document counts, backups, the payer list, demo seeding and clearing;
        /// Restore disposes it before overwriting its file.
        /// </summary>
        readonly AppDb _db;

        // --- 打印 ---
        ComboBox _printer, _paper;
        /// <summary>
        /// _orient index 0/1/2 maps to "auto"/"wide"/"tall"; _rotate index times 90 gives the
        /// rotation in degrees.
        /// </summary>
        ComboBox _orient, _rotate;
        /// <summary>
        /// Index 1 stores "cw"; every other index stores "ccw".
        /// </summary>
        ComboBox _rotDir;
        /// <summary>
        /// Item 0 is the driver-default entry; every other item reads "name  [DMBIN n]", which
        /// ParseSource splits back into name and number.
        /// </summary>
        ComboBox _source;
        /// <summary>
        /// Offsets allow -30 to 30 mm in 0.5 steps; margins allow whole millimetres from 5 to 40.
        /// </summary>
        NumericUpDown _offX, _offY, _mTop, _mBottom, _mLeft, _mRight;
        CheckBox _fitPrint;
        /// <summary>
        /// Text and colour come from DetectPaper.
        /// </summary>
        Label _paperInfo;
        /// <summary>
        /// Text and colour come from UpdateProfileInfo and show the selected printer's saved
        /// preset.
        /// </summary>
        Label _profileInfo;
        NumericUpDown _copies;

        // --- 默认值 ---
        NumericUpDown _pAttach;
        /// <summary>
        /// Text comes from RefreshPayerHint and lists the current payer names.
        /// </summary>
        Label _payerHint;
        /// <summary>
        /// Checked is the inverse of AppConfig.HideAds, both on load and on save.
        /// </summary>
        CheckBox _showAds;
        FieldBox _leftMark;
        /// <summary>
        /// Default values for a new payment request; all are trimmed when saved.
        /// </summary>
        FieldBox _pPayee, _pAccount, _pBank, _pReason, _pMadeBy;
        /// <summary>
        /// _purposes holds the common purposes list, joined with "、" for display and split again by
        /// SplitList on save.
        /// </summary>
        FieldBox _rApplicant, _rRemark, _purposes;
        /// <summary>
        /// Department list in the same joined form as _purposes.
        /// </summary>
        FieldBox _depts;
        /// <summary>
        /// Editable combo: its Text, not its selection, is saved, so a department missing from the
        /// list is still kept.
        /// </summary>
        ComboBox _rDept;

        // --- 数据 ---
        Label _status;
        /// <summary>
        /// Read-only displays of the data folder and of the database path, size, document count and
        /// last backup time.
        /// </summary>
        FieldBox _dbInfo, _dirInfo;

        // 左右两栏容器（强制横向布局）
        TableLayoutPanel _leftStack;
        /// <summary>
        /// _leftStack gets print and data cards; _rightStack gets defaults, payer/payee and about
        /// cards.
        /// </summary>
        TableLayoutPanel _rightStack;

        // 变高卡片缓存与尺寸冻结（尺寸变化后重算，以规避 AutoSize 环路）
        readonly List<TableLayoutPanel> _cards = new List<TableLayoutPanel>();
        /// <summary>
        /// Parallel to _cards: Card adds a card and its body together, so index i in both lists
        /// belongs to the same card, which Freeze relies on.
        /// </summary>
        readonly List<TableLayoutPanel> _bodies = new List<TableLayoutPanel>();

        /// <summary>
        /// Debounce timer; each restart pushes the reflow back another 180 ms.
        /// </summary>
        Timer _reflow;
        /// <summary>
        /// True once Freeze has fixed every body row to an absolute height; Thaw clears it and
        /// VisibleChanged freezes only when it is false.
        /// </summary>
        bool _frozen;

        public SettingsView(AppConfig cfg, AppDb db)
        {
            _cfg = cfg;
            _db = db;

            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;
            Font = Ui.F9;

            // Turns off form-level automatic scaling; sizes in this control are passed through
            // Ui.S instead.
            AutoScaleMode = AutoScaleMode.None;

            // 唯一的外层滚动/内距容器
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = Ui.SP(14, 12, 14, 14)
            };
            Controls.Add(scroll);

            // 左右两栏
            var cols = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            // 58% / 42% split between the left and right columns.
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            // An AutoSize row lets the table grow to the taller column; docked to the top of the
            // AutoScroll panel, overflow is scrolled by that panel.
            cols.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _leftStack = Ui.Stack();
            _rightStack = Ui.Stack();
            // Left margin on the right column only, giving the gap between the two columns.
            _rightStack.Margin = new Padding(Ui.S(12), 0, 0, 0);

            cols.Controls.Add(_leftStack, 0, 0);
            cols.Controls.Add(_rightStack, 1, 0);
            scroll.Controls.Add(cols);

            // BuildToolbar runs first because it creates _status, which Save writes to.
            BuildToolbar();
            // 左栏：打印
            BuildPrintCards();
            // 右栏：默认值、付款/收款单位
            BuildDefaultCards();
            // 左栏：数据备份；右栏：关于
            BuildDataCard();

            RefreshPayerHint();
            // At this point no tray is selected, so FillSources picks item 0; SelectSource then
            // picks the tray stored in config.
            FillSources();
            SelectSource(_cfg.PrintSourceKind);
            UpdateProfileInfo();
            // Checks the printer chosen from config, or the system default when the placeholder is
            // selected.
            DetectPaper();
            UpdateDbInfo();

            _reflow = new Timer { Interval = 180 };
            // Stopping first makes each burst of restarts produce a single Reflow call.
            _reflow.Tick += delegate
            {
                _reflow.Stop();
                Reflow();
            };
            // Every resize restarts the countdown, so dragging a window edge gives one reflow
            // about 180 ms after the last resize.
            Resize += delegate
            {
                if (_reflow != null) { _reflow.Stop(); _reflow.Start(); }
            };
            VisibleChanged += delegate
            {
                // BeginInvoke runs Freeze after the messages already queued, so layout caused by
                // becoming visible happens first; Freeze itself returns early without a handle.
                if (Visible && !_frozen) BeginInvoke(new Action(Freeze));
            };
        }

        /// <summary>
        /// Restarts the debounce only while visible; the _reflow null check covers calls made
        /// during construction.
        /// </summary>
        void ScheduleReflow()
        {
            try
            {
                if (_reflow != null && Visible) { _reflow.Stop(); _reflow.Start(); }
            }
            catch { /* 容器未就绪可忽略 */ }
        }

        /// <summary>
        /// Thaw must come before PerformLayout, because rows still held at an absolute height
        /// cannot report a new natural height.
        /// </summary>
        void Reflow()
        {
            try
            {
                Thaw();
                PerformLayout();
                Freeze();
            }
            catch { /* 容器未就绪可忽略 */ }
        }

        /// <summary>
        /// Treats row 1 of each card as its body row, as Freeze does, and puts it back to AutoSize;
        /// cards with fewer than two row styles are skipped.
        /// </summary>
        void Thaw()
        {
            _frozen = false;
            for (int i = 0; i < _cards.Count; i++)
            {
                try
                {
                    if (_cards[i].RowStyles.Count > 1)
                        _cards[i].RowStyles[1] = new RowStyle(SizeType.AutoSize);
                }
                catch { /* 卡片可能已析构 */ }
            }
        }

        /// <summary>
        /// For each card, sets the wrapping width of AutoSize labels, lays out the body and fixes
        /// card row 1 at the body's preferred height plus Ui.S(6). With a body client width of 400,
        /// labels get a maximum width of 396 (at least Ui.S(120)), and a preferred height of 200
        /// becomes a 206 row before scaling. Any exception leaves _frozen false so a later reflow
        /// retries.
        /// </summary>
        void Freeze()
        {
            if (_frozen || !IsHandleCreated) return;
            try
            {
                SuspendLayout();
                for (int i = 0; i < _cards.Count; i++)
                {
                    var body = _bodies[i];
                    // Bodies not yet laid out (width 0) keep their current row style.
                    if (body == null || body.Width <= 0) continue;
                    // 先把说明标签的 MaximumSize 换算成当前宽度，再取首选高度，避免按旧宽度过度报高。
                    foreach (Control c in body.Controls)
                    {
                        var lbl = c as Label;
                        if (lbl != null && lbl.AutoSize)
                        {
                            lbl.MaximumSize = new Size(Math.Max(Ui.S(120), body.ClientSize.Width - Ui.S(4)), 0);
                        }
                    }
                    body.PerformLayout();
                    // A zero height in the proposed size constrains only the width, so the result
                    // is the height needed at this width.
                    int natural = body.GetPreferredSize(new Size(body.Width, 0)).Height + Ui.S(6);
                    // A non-positive height leaves the row as it is instead of collapsing it.
                    if (natural > 0)
                        _cards[i].RowStyles[1] = new RowStyle(SizeType.Absolute, natural);
                }
                // Resuming with true applies the new row heights in one layout pass.
                ResumeLayout(true);
                _frozen = true;
            }
            catch { _frozen = false; }
        }

        void BuildToolbar()
        {
            // Toolbar buttons run immediately; only Save reports into _status, which shows the
            // save time in green.
            var wrap = new WrapBar();
            var save = Ui.Primary("保存设置", delegate { Save(); }, 96);
            var open = Ui.Secondary("打开数据目录", delegate { Util.OpenFolder(Util.AppRoot); }, 112);
            var backup = Ui.Secondary("立即备份", delegate { Backup(); }, 92);
            var tpl = Ui.Secondary("生成导入模板", delegate { Templates(); }, 112);
            var help = Ui.Secondary("查看使用说明", delegate { Help(); }, 112);
            var demo = Ui.Secondary("导入试用数据", delegate { SeedDemo(); }, 112);
            var wipe = Ui.Danger("清空全部数据", delegate { ClearAll(); }, 112);
            // The order of this array is the order of the buttons in the bar.
            foreach (Control c in new Control[] { save, open, backup, tpl, help, demo, wipe }) wrap.Add(c);
            _status = new Label { Text = "", AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8,
                                  Margin = new Padding(0, Ui.S(10), 0, 0), BackColor = Color.Transparent };
            wrap.Add(_status);
            Controls.Add(wrap);
        }

        // ------------------------- 卡片工厂 -------------------------

        TableLayoutPanel Card(TableLayoutPanel stack, string title, string hint, out TableLayoutPanel body)
        {
            // Ui.CardPanel returns the card and hands back its body through the out parameter;
            // both go into the freeze lists, and the returned value is that same body.
            TableLayoutPanel card = Ui.CardPanel(title, hint, out body);
            Ui.StackAdd(stack, card);
            _cards.Add(card);
            _bodies.Add(body);
            return body;
        }

        /// <summary>
        /// Adds a control as a new full-width AutoSize row under the rows already in the body. The
        /// row index is the current RowStyles count; for a body holding only the grid in row 0 with
        /// one style, the extra goes into row 1.
        /// </summary>
        void AddExtra(TableLayoutPanel body, Control c)
        {
            int row = body.RowStyles.Count;
            body.RowCount = row + 1;
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(0, Ui.S(2), 0, Ui.S(6));
            body.Controls.Add(c, 0, row);

            // 说明标签AutoSize 且 Dock=Fill 会形成环路；绑定 body 宽度定宽化
            var lbl = c as Label;
            // AutoSize labels get a maximum width that follows the body's width, so text wraps at
            // the card width; height 0 leaves height unbounded. The formula matches the one in
            // Freeze.
            if (lbl != null && lbl.AutoSize)
            {
                EventHandler bind = delegate
                {
                    try
                    {
                        lbl.MaximumSize = new Size(
                            Math.Max(Ui.S(120), body.ClientSize.Width - Ui.S(4)), 0);
                    }
                    catch { /* 布局未就绪可忽略 */ }
                };
                // The handler stays attached for the body's lifetime and runs on every body
                // resize.
                body.Resize += bind;
                // Applies the width once at once, before any resize happens.
                bind(null, EventArgs.Empty);
            }
        }

        // 两列网格：col0=标签, col1=控件
        void Row(TableLayoutPanel g, int row, string label, Control c)
        {
            // 控件列按自身首选宽度并封顶 460
            Ui.AddRow(g, row, 38, Ui.FieldLabel(label, 100), Ui.CellMax(c, 460));
        }

        // 数值等窄控件不拉伸
        void RowFixed(TableLayoutPanel g, int row, string label, Control c)
        {
            // Same 38 row height and 100 label width as Row, but the control cell comes from
            // Ui.Cell(c, false) rather than being capped at 460.
            Ui.AddRow(g, row, 38, Ui.FieldLabel(label, 100), Ui.Cell(c, false));
        }

        // ------------------------- 左栏：打印 -------------------------

        void BuildPrintCards()
        {
            // Each card below assigns body both through the out parameter and from Card's return
            // value; both are the same panel.
            TableLayoutPanel body;

            // 1) 打印设置
            body = Card(_leftStack, "打印设置", "对每台打印机分别记忆", out body);
            var g1 = Ui.FormGrid(100, 100);
            body.Controls.Add(g1, 0, 0);
            int r1 = 0;

            // Index 0 is the placeholder for the system default printer, so real printers start at
            // index 1 and index 0 is saved as an empty name.
            _printer = Ui.Combo(320);
            _printer.Items.Add("（使用系统默认打印机）");
            foreach (string p in Printing.PrinterNames()) _printer.Items.Add(p);
            _printer.SelectedIndex = 0;
            // IndexOf returns -1 for a name not in the list, and pi > 0 also rejects the
            // placeholder, so both keep index 0.
            int pi = _printer.Items.IndexOf(_cfg.DefaultPrinter);
            if (pi > 0) _printer.SelectedIndex = pi;
            Row(g1, r1++, "打印机", _printer);
            // Attached after the initial selection, so setting SelectedIndex during construction
            // does not load a preset.
            _printer.SelectedIndexChanged += delegate { LoadPrinterProfile(); };

            // Items are filled later by FillSources for the selected printer.
            _source = Ui.Combo(300, true);
            Row(g1, r1++, "进纸盘", _source);

            _paper = Ui.Combo(320);
            // Item order must match PaperIndex and PaperMode: 0 actual, 1 custom, 2 a4center, 3
            // a4fit.
            _paper.Items.AddRange(new object[]
            {
                "240×140 实际尺寸（推荐，纸张固定为该尺寸）",
                "240×140 自定义尺寸（驱动无该纸张时强制）",
                "A4 横向 · 居中 1:1（不缩放）",
                "A4 横向 · 缩放适应"
            });
            _paper.SelectedIndex = PaperIndex(_cfg.PaperMode);
            Row(g1, r1++, "纸张模式", _paper);

            // Allows 1–99 copies; a stored 0 or negative count shows as 1.
            _copies = Ui.Number(90, 1, 99, Math.Max(1, _cfg.Copies));
            RowFixed(g1, r1++, "打印份数", _copies);

            _orient = Ui.Combo(240);
            _orient.Items.AddRange(new object[]
            {
                "自动（按驱动纸张形态）",
                "横向 240×140（宽 240 · 高 140）",
                "纵向 140×240（宽 140 · 高 240）"
            });
            // Any stored value other than "wide" or "tall" shows as automatic.
            _orient.SelectedIndex = _cfg.PaperOrientation == "wide" ? 1
                                  : (_cfg.PaperOrientation == "tall" ? 2 : 0);
            Row(g1, r1++, "纸张方向", _orient);

            _rotDir = Ui.Combo(240);
            _rotDir.Items.AddRange(new object[]
            {
                "逆时针 90°（页面竖放时默认）",
                "顺时针 90°"
            });
            _rotDir.SelectedIndex = _cfg.AutoRotateDirection == "cw" ? 1 : 0;
            Row(g1, r1++, "自动旋转方向", _rotDir);

            _rotate = Ui.Combo(200);
            _rotate.Items.AddRange(new object[] { "0°（正常）", "90°（顺时针）", "180°（倒置）", "270°（逆时针）" });
            // Stored degrees become an index, for example 270 gives 3 and 450 gives 5 % 4 = 1.
            _rotate.SelectedIndex = ((_cfg.PrintRotation / 90) % 4);
            Row(g1, r1++, "内容旋转", _rotate);

            // 2) 对位与页边距
            body = Card(_leftStack, "对位与页边距", "1:1 优先，只有放不下才缩小", out body);
            var g2 = Ui.FormGrid(100, 100);
            body.Controls.Add(g2, 0, 0);
            int r2 = 0;

            // 微调范围 ±30mm
            _offX = new NumericUpDown
            {
                Width = Ui.S(120), DecimalPlaces = 1, Minimum = -30, Maximum = 30, Increment = 0.5M,
                Font = Ui.F10, BorderStyle = BorderStyle.FixedSingle,
                Value = (decimal)Math.Max(-30.0, Math.Min(30.0, _cfg.PrintOffsetX))
            };
            RowFixed(g2, r2++, "微调 X(右+)", _offX);
            // Stored offsets are clamped to ±30 before assignment because NumericUpDown throws for
            // a Value outside its Minimum and Maximum; 45.0 shows as 30.0.
            _offY = new NumericUpDown
            {
                Width = Ui.S(120), DecimalPlaces = 1, Minimum = -30, Maximum = 30, Increment = 0.5M,
                Font = Ui.F10, BorderStyle = BorderStyle.FixedSingle,
                Value = (decimal)Math.Max(-30.0, Math.Min(30.0, _cfg.PrintOffsetY))
            };
            RowFixed(g2, r2++, "微调 Y(下+)", _offY);

            // Each margin passes through PrintGeometry.ClampMargin before it is shown.
            _mTop = MarginNum(_cfg.MarginTop);
            RowFixed(g2, r2++, "上边距(mm)", _mTop);
            _mBottom = MarginNum(_cfg.MarginBottom);
            RowFixed(g2, r2++, "下边距(mm)", _mBottom);
            _mLeft = MarginNum(_cfg.MarginLeft);
            RowFixed(g2, r2++, "左边距(mm)", _mLeft);
            _mRight = MarginNum(_cfg.MarginRight);
            RowFixed(g2, r2++, "右边距(mm)", _mRight);

            // Explanation text goes into a row below the grid and wraps through AddExtra's width
            // binding.
            AddExtra(body, new Label
            {
                Text = "页边距基准 10mm，单边最小 5mm、最大 40mm；实际生效 = max(用户值, 驱动不可打印区)。默认 10mm 时内容 1:1，不因边距缩小。\r\n内容微调按纸面坐标（X 右为正 / Y 下为正），会被限制在可打印区可用余量内；越界时预览/打印会提示。",
                AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            });

            _profileInfo = new Label
            {
                Text = "", AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            };
            AddExtra(body, _profileInfo);

            // Fixed height with AutoSize off, so the AutoSize row AddExtra gives it settles at
            // that height.
            var bar = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = false,
                Height = Ui.S(34), BackColor = Color.Transparent
            };
            // Saves the current control values as a preset for the selected printer without
            // pressing the main save button.
            var save = Ui.Secondary("保存为本机预设", delegate { SaveProfile(); }, 116);
            save.Margin = new Padding(0, 0, Ui.S(8), 0);
            var clear = Ui.Secondary("清除本机预设", delegate { ClearProfile(); }, 106);
            bar.Controls.Add(save);
            bar.Controls.Add(clear);
            AddExtra(body, bar);

            // Stored as FitToPrintable by Save and passed to the calibration print.
            _fitPrint = new CheckBox
            {
                Text = "自动等比缩小（仅在墨迹放不下内容框时；默认 1:1 优先）",
                AutoSize = true, Checked = _cfg.FitToPrintable,
                ForeColor = Ui.Ink, Font = Ui.F9, BackColor = Color.Transparent
            };
            AddExtra(body, _fitPrint);

            // Checked shows the entry; Save stores the inverse into HideAds.
            _showAds = new CheckBox
            {
                Text = "显示左侧菜单下方的赞助入口（关闭后本机不再显示，可随时重新开启）",
                AutoSize = true, Checked = !_cfg.HideAds,
                ForeColor = Ui.Ink, Font = Ui.F9, BackColor = Color.Transparent
            };
            AddExtra(body, _showAds);

            _paperInfo = new Label
            {
                Text = "", AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            };
            AddExtra(body, _paperInfo);

            var bar2 = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = false,
                Height = Ui.S(34), BackColor = Color.Transparent
            };
            // Calibrate prints with the values currently in the controls, saved or not.
            var cal = Ui.Secondary("测试打印（校准页）", delegate { Calibrate(); }, 142);
            cal.Margin = new Padding(0, 0, Ui.S(8), 0);
            var det = Ui.Secondary("检测纸张支持", delegate { DetectPaper(); }, 122);
            bar2.Controls.Add(cal);
            bar2.Controls.Add(det);
            AddExtra(body, bar2);
        }

        // ------------------------- 右栏：默认值 -------------------------

        void BuildDefaultCards()
        {
            TableLayoutPanel body;

            // 付款申请单默认值
            body = Card(_rightStack, "付款申请单 · 默认值", "新建时自动带入", out body);
            var gp = Ui.FormGrid(100, 100);
            body.Controls.Add(gp, 0, 0);
            int rp = 0;
            // Each default comes from config and is written back trimmed by Save.
            _pPayee = Ui.Text(320, _cfg.PayeePayee);
            Row(gp, rp++, "收款单位", _pPayee);
            _pAccount = Ui.Text(320, _cfg.PayeeAccount);
            Row(gp, rp++, "账号", _pAccount);
            _pBank = Ui.Text(320, _cfg.PayeeBank);
            Row(gp, rp++, "开户行", _pBank);
            _pReason = Ui.Text(320, _cfg.PayeeReason);
            Row(gp, rp++, "付款原因", _pReason);
            _pMadeBy = Ui.Text(160, _cfg.PayeeMadeBy);
            Row(gp, rp++, "制单人", _pMadeBy);
            // Attachment count limited to 0–999.
            _pAttach = Ui.Number(90, 0, 999, _cfg.PayeeAttach);
            RowFixed(gp, rp++, "附件张数", _pAttach);

            // 费用报销单默认值
            body = Card(_rightStack, "费用报销单 · 默认值", "新建时自动带入", out body);
            var gr = Ui.FormGrid(100, 100);
            body.Controls.Add(gr, 0, 0);
            int rr = 0;
            _rDept = Ui.Combo(200, true);
            _rDept.Items.AddRange(_cfg.DeptList());
            // Text is set after the items, so a stored department not in DeptList still shows.
            _rDept.Text = _cfg.ReimburseDept;
            Row(gr, rr++, "报销部门", _rDept);
            _rApplicant = Ui.Text(160, _cfg.ReimburseApplicant);
            Row(gr, rr++, "报销人", _rApplicant);
            _rRemark = Ui.Text(320, _cfg.ReimburseRemark);
            Row(gr, rr++, "备注", _rRemark);
            // Joined with "、" for display; SplitList accepts this and several other separators
            // when saving.
            _depts = Ui.Text(320, string.Join("、", _cfg.Depts));
            Row(gr, rr++, "常用部门", _depts);
            _purposes = Ui.Text(320, string.Join("、", _cfg.Purposes));
            Row(gr, rr++, "常用用途", _purposes);

            AddExtra(body, new Label
            {
                Text = "多个值用“、”或逗号分隔；常用用途会在报销单“用途”下拉中出现。",
                AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            });

            // 付款单位表 + 收款单位表
            body = Card(_rightStack, "付款单位与收款单位", "开单时下拉选择", out body);
            var gu = Ui.FormGrid(100, 100);
            body.Controls.Add(gu, 0, 0);
            int ru = 0;

            // The payer list may change in the dialog, so the hint is refreshed after it closes.
            var managePayer = Ui.Secondary("维护付款单位", delegate
            {
                using (var f = new PayerManagerForm(_db)) { f.ShowDialog(this); }
                RefreshPayerHint();
            }, 116);
            // Empty label text leaves the label column blank beside the button.
            RowFixed(gu, ru++, "", managePayer);
            _payerHint = new Label
            {
                AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            };
            AddExtra(body, _payerHint);

            var managePayee = Ui.Secondary("维护收款单位表", delegate
            {
                // Nothing on this page shows the payee table, so no refresh follows this dialog.
                using (var f = new PayeeManagerForm(_db)) { f.ShowDialog(this); }
            }, 122);
            // AddExtra docks what it adds to fill the row; wrapping the button in a fixed-height
            // panel keeps the button at its own size.
            var managePayeeHost = new Panel
            {
                Height = Ui.S(38), BackColor = Color.Transparent
            };
            managePayee.Left = Ui.S(0);
            managePayee.Top = Ui.S(3);
            managePayeeHost.Controls.Add(managePayee);
            AddExtra(body, managePayeeHost);
            AddExtra(body, new Label
            {
                Text = "预录入后开单可直接下拉选择；首次录入的新单位保存后自动进表。",
                AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            });

            // Goes into the card's grid at row 1, so it shows directly under the payer button and
            // above the extra rows added to the body.
            _leftMark = Ui.Text(320, _cfg.LeftMarkText);
            Row(gu, ru++, "左侧竖排标识", _leftMark);

        }

        // ------------------------- 数据与关于 -------------------------

        void BuildDataCard()
        {
            TableLayoutPanel body;
            // Data card goes in the left column, below the print cards.
            body = Card(_leftStack, "数据与备份", "数据保存在本机用户目录", out body);
            var gd = Ui.FormGrid(100, 100);
            body.Controls.Add(gd, 0, 0);
            int rd = 0;
            _dirInfo = Ui.ReadOnlyText(0, Util.AppRoot);
            Row(gd, rd++, "数据目录", _dirInfo);
            // Filled by UpdateDbInfo.
            _dbInfo = Ui.ReadOnlyText(0, "");
            Row(gd, rd++, "数据库", _dbInfo);
            var barData = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = false,
                Height = Ui.S(34), BackColor = Color.Transparent
            };
            var res = Ui.Secondary("从备份恢复…", delegate { Restore(); }, 116);
            res.Margin = new Padding(0, 0, Ui.S(8), 0);
            barData.Controls.Add(res);
            AddExtra(body, barData);

            // The card hint and the label both show Program.AppVersion.
            body = Card(_rightStack, "关于", "v" + Program.AppVersion, out body);
            AddExtra(body, new Label
            {
                Text = "票小印 v" + Program.AppVersion + "\r\n支持：付款申请单（240×140mm）、费用报销单（240×140mm）、xlsx 导入、批量打印、\r\n档案查询、统计报表、模板微调。\r\n.NET Framework 4.8 · SQLite（Windows 内置 winsqlite3）· 免安装运行\r\n数据与配置保存在用户目录，不含任何第三方原生组件。",
                AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.Transparent
            });
            var aboutBtn = Ui.Secondary("关于本软件", delegate
            {
                using (var f = new AboutForm()) { f.ShowDialog(this); }
            }, 106);
            var aboutHost = new Panel
            {
                Height = Ui.S(38), BackColor = Color.Transparent
            };
            aboutBtn.Top = Ui.S(3);
            aboutBtn.Left = 0;
            aboutHost.Controls.Add(aboutBtn);
            AddExtra(body, aboutHost);
        }

        /// <summary>
        /// Shows the database path, its file size (0 when the file is missing), the number of rows
        /// in doc and the last backup time. On any failure only the path is shown, and a failure
        /// there is ignored as well.
        /// </summary>
        void UpdateDbInfo()
        {
            try
            {
                var fi = new FileInfo(Util.DbPath);
                object c = _db.Raw.Scalar("SELECT COUNT(*) FROM doc");
                _dbInfo.Text = Util.DbPath + "（" + Util.SizeText(fi.Exists ? fi.Length : 0) +  "，" + c + " 张单据）　最后备份：" + LastBackup();
            }
            catch
            {
                try { _dbInfo.Text = Util.DbPath; } catch { /* widget not ready */ }
            }
        }

        /// <summary>
        /// Clamps through PrintGeometry.ClampMargin and then builds a whole-millimetre box limited
        /// to 5–40.
        /// </summary>
        static NumericUpDown MarginNum(double mm)
        {
            double v = PrintGeometry.ClampMargin(mm);
            return new NumericUpDown
            {
                Width = Ui.S(120), DecimalPlaces = 0, Minimum = 5, Maximum = 40, Increment = 1,
                Font = Ui.F10, BorderStyle = BorderStyle.FixedSingle, Value = (decimal)v
            };
        }

        /// <summary>
        /// Case-insensitive; null counts as empty, and empty or unknown modes map to 0, the
        /// actual-size item.
        /// </summary>
        static int PaperIndex(string mode)
        {
            switch ((mode ?? "").ToLowerInvariant())
            {
                case "custom": return 1;
                case "actual": return 0;
                case "a4center": return 2;
                case "a4fit": return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// Inverse of PaperIndex; an out-of-range index such as -1 (no selection) gives "actual".
        /// </summary>
        static string PaperMode(int index)
        {
            switch (index)
            {
                case 1: return "custom";
                case 0: return "actual";
                case 2: return "a4center";
                case 3: return "a4fit";
                default: return "actual";
            }
        }

        string DbInfo()
        {
            // Returns "" when the label has not been created yet.
            return _dbInfo == null ? "" : _dbInfo.Text;
        }

        /// <summary>
        /// Takes the backup file whose name sorts last, not the newest by time, and formats its
        /// last write time; a missing folder, no match or any error gives "无".
        /// </summary>
        static string LastBackup()
        {
            try
            {
                if (!Directory.Exists(Util.BackupDir)) return "无";
                string last = Directory.GetFiles(Util.BackupDir, "piaoju-*.db")
                    .OrderByDescending(x => x).FirstOrDefault();
                return last == null ? "无" : File.GetLastWriteTime(last).ToString("yyyy-MM-dd HH:mm");
            }
            catch { return "无"; }
        }

        // ------------------------- 设置读写 -------------------------

        /// <summary>保存当前设置。</summary>
        public void SaveSettings() { Save(); }

        /// <summary>刷新数据库相关控件显示。</summary>
        public void RefreshData()
        {
            // Runs each refresh in turn; the first exception stops the rest and is logged under
            // "settings-refresh" instead of being shown.
            try
            {
                UpdateDbInfo();
                FillSources();
                UpdateProfileInfo();
                DetectPaper();
                RefreshPayerHint();
            }
            catch (Exception ex) { Util.Log("settings-refresh", ex.Message); }
        }

        /// <summary>
        /// Copies every control into _cfg, persists it, then stores the alignment settings as the
        /// selected printer's preset. An exception shows an error and leaves _status unchanged,
        /// while fields already copied stay changed in memory.
        /// </summary>
        void Save()
        {
            try
            {
                _cfg.LeftMarkText = _leftMark.Text.Trim();
                // The placeholder at index 0 is saved as an empty name.
                _cfg.DefaultPrinter = _printer.SelectedIndex <= 0 ? "" : Convert.ToString(_printer.SelectedItem);
                _cfg.PaperMode = PaperMode(_paper.SelectedIndex);
                // Math.Max turns no selection (-1) into 0 degrees.
                _cfg.PrintRotation = Math.Max(0, _rotate.SelectedIndex) * 90;
                _cfg.PaperOrientation = _orient.SelectedIndex == 1 ? "wide"
                                      : (_orient.SelectedIndex == 2 ? "tall" : "auto");
                _cfg.AutoRotateDirection = _rotDir.SelectedIndex == 1 ? "cw" : "ccw";
                _cfg.PrintOffsetX = (double)_offX.Value;
                _cfg.PrintOffsetY = (double)_offY.Value;
                _cfg.MarginTop = (double)_mTop.Value;
                _cfg.MarginBottom = (double)_mBottom.Value;
                _cfg.MarginLeft = (double)_mLeft.Value;
                _cfg.MarginRight = (double)_mRight.Value;
                _cfg.FitToPrintable = _fitPrint.Checked;
                // The driver-default item and no selection both parse as kind 0 with an empty
                // name.
                var src = ParseSource(_source.SelectedIndex <= 0 ? "" : Convert.ToString(_source.SelectedItem));
                _cfg.PrintSourceKind = src.Item1;
                _cfg.PrintSourceName = src.Item2;
                // _showAds can only be null if Save runs before the print cards are built.
                if (_showAds != null) _cfg.HideAds = !_showAds.Checked;

                _cfg.Copies = (int)_copies.Value;

                _cfg.PayeePayee = _pPayee.Text.Trim();
                _cfg.PayeeAccount = _pAccount.Text.Trim();
                _cfg.PayeeBank = _pBank.Text.Trim();
                _cfg.PayeeReason = _pReason.Text.Trim();
                _cfg.PayeeMadeBy = _pMadeBy.Text.Trim();
                _cfg.PayeeAttach = (int)_pAttach.Value;

                _cfg.ReimburseDept = _rDept.Text.Trim();
                _cfg.ReimburseApplicant = _rApplicant.Text.Trim();
                _cfg.ReimburseRemark = _rRemark.Text.Trim();
                // Both lists are rebuilt from the text boxes through SplitList.
                _cfg.Depts = SplitList(_depts.Text);
                _cfg.Purposes = SplitList(_purposes.Text);

                _cfg.Save();

                // 同步当前打印机的对位预设（与基础配置保持一致，按打印机独立记忆）
                try
                {
                    string pn = _printer.SelectedIndex <= 0 ? "" : Convert.ToString(_printer.SelectedItem);
                    // A preset is written only for a named printer, never for the system default;
                    // failures here are ignored so the main save still reports success.
                    if (!string.IsNullOrWhiteSpace(pn)) PrintProfiles.SaveFromConfig(_cfg, pn);
                }
                catch { /* profile quick save is best-effort */ }

                // Refreshes the preset summary so it shows the values just saved.
                UpdateProfileInfo();
                _status.Text = "设置已保存 " + DateTime.Now.ToString("HH:mm:ss");
                _status.ForeColor = Ui.Ok;
            }
            catch (Exception ex)
            {
                Util.Error("保存失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Splits on 、 , ， ; ； | and space, trims, drops blanks and keeps the first copy of each
        /// value. "财务、行政, 财务" gives ["财务", "行政"]; because space is a separator, a name containing a
        /// space becomes two entries.
        /// </summary>
        static string[] SplitList(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return new string[0];
            return s.Split(new[] { '、', ',', '，', ';', '；', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToArray();
        }

        // ------------------------- 备份 / 恢复 / 清空 / 示例 -------------------------

        void Backup()
        {
            // The busy indicator covers only the backup call; the info line is refreshed
            // afterwards so the new backup time shows.
            try
            {
                using (Ui.Busy(FindForm(), "正在备份数据库…")) { _db.BackupNow(); }
                UpdateDbInfo();
                Util.Info("备份完成：" + Util.BackupDir);
            }
            catch (Exception ex) { Util.Error("备份失败：" + ex.Message); }
        }

        void Restore()
        {
            // Opens in the backup folder and lists only .db files.
            using (var dlg = new OpenFileDialog
            {
                Filter = "数据库备份 (*.db)|*.db", InitialDirectory = Util.BackupDir,
                Title = "选择要恢复的备份文件"
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                if (!Util.Confirm("恢复将覆盖当前数据库，确定继续吗？\n建议先“立即备份”当前数据。")) return;
                try
                {
                    // The current database is backed up, then closed before File.Copy overwrites
                    // its file; a successful restore always exits the program.
                    _db.BackupNow();
                    _db.Dispose();
                    File.Copy(dlg.FileName, Util.DbPath, true);
                    Util.Info("已恢复备份。为确保数据一致，程序将退出，请重新启动。");
                    Application.Exit();
                }
                catch (Exception ex)
                {
                    // Once the database is closed the program cannot go on with it, so a failed
                    // copy exits as a restore does.
                    bool closed = _db.Raw.Handle == IntPtr.Zero;
                    Util.Error("恢复失败：" + ex.Message + (closed ? "\n程序将退出，请重新启动。" : ""));
                    if (closed) Application.Exit();
                }
            }
        }

        void SeedDemo()
        {
            // The 18 in the prompt matches the count passed to SeedDemo; the message reports the
            // number it returns.
            if (!Util.Confirm("将导入 18 张示例单据用于试用，确认继续？")) return;
            try
            {
                int n;
                using (Ui.Busy(FindForm(), "正在生成示例数据…")) { n = Seed.SeedDemo(_db, 18); }
                UpdateDbInfo();
                Util.Info("已导入 " + n + " 张示例单据。");
            }
            catch (Exception ex) { Util.Error("导入失败：" + ex.Message); }
        }

        void ClearAll()
        {
            // Two separate confirmations must both pass before anything is deleted.
            if (!Util.Confirm("警告：将删除全部单据、明细与打印记录（不可恢复，建议先“立即备份”）。\n\n确定要继续吗？")) return;
            if (!Util.Confirm("请再次确认：真的要清空全部单据数据吗？")) return;
            try
            {
                int deleted;
                using (Ui.Busy(FindForm(), "正在清空数据…"))
                {
                    // 清空前先备份
                    _db.BackupNow();
                    deleted = Seed.ClearAll(_db);
                }
                // Counts doc again after clearing; a null result counts as 0.
                long remain = Convert.ToInt64(_db.Raw.Scalar("SELECT COUNT(*) FROM doc") ?? 0L);
                // Rows left over are reported with the database path, and the main views are not
                // refreshed.
                if (remain > 0)
                {
                    Util.Warn("清空未完成：仍有 " + remain + " 张单据。请关闭其它窗口后重试，或检查数据文件是否被占用：\n" + Util.DbPath);
                    UpdateDbInfo();
                    return;
                }
                UpdateDbInfo();
                // Refreshes the main window's data views only when this page is hosted in
                // MainForm; a failure is logged without stopping the success message.
                try { if (FindForm() is MainForm main) main.RefreshDataViews(); } catch (Exception refEx) { Util.Log("clearrefresh", refEx.Message); }
                Util.Info("已清空 " + deleted + " 张单据（清空前已自动备份）。");
            }
            catch (Exception ex) { Util.Error("清空失败：" + ex.Message); }
        }

        // ------------------------- 打印相关 -------------------------

        static Tuple<int, string> ParseSource(string text)
        {
            // Splits a tray item back into number and name. "Tray 2  [DMBIN 15]" finds "DMBIN "
            // and trims " [" from the left part to get "Tray 2", and "15]" is trimmed to 15. Text
            // without the marker keeps its full text with kind 0, and a number that fails to parse
            // also gives 0.
            if (string.IsNullOrWhiteSpace(text)) return Tuple.Create(0, "");
            int i = text.LastIndexOf("DMBIN ", StringComparison.OrdinalIgnoreCase);
            string name = text;
            int kind = 0;
            if (i >= 0)
            {
                name = text.Substring(0, i).TrimEnd(' ', '[', '（', '(').Trim();
                int.TryParse(text.Substring(i + 6).Trim().TrimEnd(']', ' ', '）', ')'), out kind);
            }
            return Tuple.Create(kind, name);
        }

        // ------------------------- 付款单位 -------------------------

        void RefreshPayerHint()
        {
            try
            {
                // An empty list shows a prompt to add payers; otherwise the names are joined with
                // "、".
                var list = _db.Payers();
                _payerHint.Text = list.Count == 0
                    ? "尚未维护付款单位（可先在此添加公司简称）" : "当前：" + string.Join("、", list.ToArray());
            }
            catch { /* 数据库尚未就绪时静默 */ }
            // Outside the try so the card is re-measured even when the database read fails.
            ScheduleReflow();
        }

        // ------------------------- 进纸盘 / 对位预设 -------------------------

        string CurrentPrinterName()
        {
            // Empty for the placeholder or no selection, which callers treat as the system default
            // printer.
            return _printer.SelectedIndex > 0 ? Convert.ToString(_printer.SelectedItem) : "";
        }

        /// <summary>
        /// Selects the tray whose text contains "DMBIN k]"; the closing bracket stops kind 1
        /// matching "DMBIN 15]". Kind 0 or below, or no match, selects the driver default; an empty
        /// list is left alone.
        /// </summary>
        void SelectSource(int kind)
        {
            try
            {
                if (_source.Items.Count == 0) return;
                if (kind <= 0) { _source.SelectedIndex = 0; return; }
                for (int i = 1; i < _source.Items.Count; i++)
                {
                    string t = Convert.ToString(_source.Items[i]);
                    if (t.IndexOf("DMBIN " + kind + "]", StringComparison.OrdinalIgnoreCase) >= 0)
                    { _source.SelectedIndex = i; return; }
                }
                _source.SelectedIndex = 0;
            }
            catch { /* 忽略 */ }
        }

        /// <summary>
        /// Rebuilds the tray list for the current printer and reselects the entry whose text starts
        /// with the previously selected text, falling back to the driver default. Errors are
        /// logged, and a list cleared before the error stays partly filled.
        /// </summary>
        void FillSources()
        {
            try
            {
                string prev = _source.SelectedIndex <= 0 ? "" : Convert.ToString(_source.SelectedItem);
                _source.Items.Clear();
                _source.Items.Add("驱动默认（自动选纸盘）");
                foreach (var it in Printing.ListPaperSources(CurrentPrinterName()))
                    _source.Items.Add(it[0] + "  [DMBIN " + it[1] + "]");
                int sel = 0;
                if (!string.IsNullOrEmpty(prev))
                {
                    for (int i = 1; i < _source.Items.Count; i++)
                        if (Convert.ToString(_source.Items[i]).StartsWith(prev, StringComparison.OrdinalIgnoreCase))
                        { sel = i; break; }
                }
                _source.SelectedIndex = sel;
            }
            catch (Exception ex) { Util.Log("paperSource", ex.Message); }
        }

        void LoadPrinterProfile()
        {
            try
            {
                // With no preset for this printer the controls keep their current values; only the
                // tray list, summary and paper check are refreshed.
                PrintProfile p = PrintProfiles.Get(CurrentPrinterName());
                // The tray list is rebuilt for this printer first, so the preset's tray is chosen
                // from its own list.
                FillSources();
                if (p != null)
                {
                    _paper.SelectedIndex = PaperIndex(p.Mode);
                    _orient.SelectedIndex = p.Orientation == "wide" ? 1 : (p.Orientation == "tall" ? 2 : 0);
                    _rotDir.SelectedIndex = p.RotateDirection == "cw" ? 1 : 0;
                    // Normalises any degree value into 0–359 before dividing, so -90 becomes 270
                    // and index 3.
                    _rotate.SelectedIndex = ((p.Rotation % 360 + 360) % 360) / 90;
                    // Offsets and margins are clamped before assignment, the same way as at
                    // construction, so a preset's out-of-range value cannot throw.
                    _offX.Value = (decimal)Math.Max(-30.0, Math.Min(30.0, p.OffsetX));
                    _offY.Value = (decimal)Math.Max(-30.0, Math.Min(30.0, p.OffsetY));
                    SelectSource(p.SourceKind);
                    _mTop.Value = (decimal)PrintGeometry.ClampMargin(p.MarginTop);
                    _mBottom.Value = (decimal)PrintGeometry.ClampMargin(p.MarginBottom);
                    _mLeft.Value = (decimal)PrintGeometry.ClampMargin(p.MarginLeft);
                    _mRight.Value = (decimal)PrintGeometry.ClampMargin(p.MarginRight);
                }
                UpdateProfileInfo();
                DetectPaper();
            }
            catch (Exception ex) { Util.Log("profile", ex.Message); }
        }

        /// <summary>
        /// Returns early if the label is not built yet; the reflow is scheduled first because the
        /// summary text can change the card height.
        /// </summary>
        void UpdateProfileInfo()
        {
            if (_profileInfo == null) return;
            ScheduleReflow();
            try
            {
                PrintProfile p = PrintProfiles.Get(CurrentPrinterName());
                // Without a preset the label prompts to save one in grey; with one it shows
                // margins, offsets, rotation and save time in green.
                _profileInfo.Text = p == null
                    ? "本机预设：未保存（点“保存为本机预设”记住该打印机的对位参数）"
                    : string.Format("本机预设：边距 {0} mm　微调 X {1:0.0} / Y {2:0.0} mm（受可打印区约束）　旋转 {3}°　保存于 {4}",
                        p.Margins().Text, p.OffsetX, p.OffsetY, p.Rotation, p.SavedAt);
                _profileInfo.ForeColor = p == null ? Ui.Sub : Ui.Ok;
            }
            catch { /* 控件已释放时忽略 */ }
        }

        /// <summary>
        /// Copies the print-related controls into _cfg and saves them as the current printer's
        /// preset without calling _cfg.Save, so the main config file is unchanged until Save runs.
        /// The system default printer cannot hold a preset and gets a warning.
        /// </summary>
        void SaveProfile()
        {
            try
            {
                string name = CurrentPrinterName();
                if (string.IsNullOrWhiteSpace(name))
                { Util.Warn("请先选择打印机。"); return; }
                _cfg.PaperMode = PaperMode(_paper.SelectedIndex);
                _cfg.PaperOrientation = _orient.SelectedIndex == 1 ? "wide" : (_orient.SelectedIndex == 2 ? "tall" : "auto");
                _cfg.AutoRotateDirection = _rotDir.SelectedIndex == 1 ? "cw" : "ccw";
                _cfg.PrintRotation = Math.Max(0, _rotate.SelectedIndex) * 90;
                _cfg.PrintOffsetX = (double)_offX.Value;
                _cfg.PrintOffsetY = (double)_offY.Value;
                _cfg.MarginTop = (double)_mTop.Value;
                _cfg.MarginBottom = (double)_mBottom.Value;
                _cfg.MarginLeft = (double)_mLeft.Value;
                _cfg.MarginRight = (double)_mRight.Value;
                var src = ParseSource(_source.SelectedIndex <= 0 ? "" : Convert.ToString(_source.SelectedItem));
                _cfg.PrintSourceKind = src.Item1;
                _cfg.PrintSourceName = src.Item2;
                PrintProfiles.SaveFromConfig(_cfg, name);
                UpdateProfileInfo();
                Util.Info("已保存该打印机的打印预设。");
            }
            catch (Exception ex) { Util.Error("保存预设失败：" + ex.Message); }
        }

        /// <summary>
        /// Does nothing for the system default printer; otherwise asks for confirmation before
        /// removing the preset.
        /// </summary>
        void ClearProfile()
        {
            try
            {
                string name = CurrentPrinterName();
                if (string.IsNullOrWhiteSpace(name)) return;
                if (!Util.Confirm("清除该打印机已保存的打印预设？")) return;
                PrintProfiles.Remove(name);
                UpdateProfileInfo();
            }
            catch (Exception ex) { Util.Error("清除失败：" + ex.Message); }
        }

        /// <summary>
        /// Asks whether the current printer offers the 240×140 form and reports the paper name or
        /// the custom-size fallback, coloured OK or warning; failures put the exception message
        /// into the label.
        /// </summary>
        void DetectPaper()
        {
            try
            {
                string sizeName;
                bool ok = Printing.SupportsFormPaper(CurrentPrinterName(), out sizeName);
                if (_paperInfo != null)
                {
                    _paperInfo.Text = ok
                        ? "检测结果：该打印机提供 240×140 纸张（" + sizeName + "），可按实际尺寸 1:1 打印。"
                        : "检测结果：该打印机未提供 240×140 纸张，将按自定义 240×140 发送；若驱动忽略该尺寸，请先在打印机属性中添加纸张（或改用 A4 模式）。";
                    _paperInfo.ForeColor = ok ? Ui.Ok : Ui.Warn;
                    ScheduleReflow();
                }
            }
            catch (Exception ex) { if (_paperInfo != null) _paperInfo.Text = "检测失败：" + ex.Message; }
        }

        /// <summary>
        /// Builds PrintOptions from the live control values and prints a calibration page; a result
        /// that is not Ok shows its message as a warning, otherwise extra instructions follow the
        /// message.
        /// </summary>
        void Calibrate()
        {
            try
            {
                string name = CurrentPrinterName();
                var opt = new PrintOptions
                {
                    PrinterName = name, PaperMode = PaperMode(_paper.SelectedIndex),
                    Orientation = _orient.SelectedIndex == 1 ? "wide" : (_orient.SelectedIndex == 2 ? "tall" : "auto"),
                    AutoRotateDirection = _rotDir.SelectedIndex == 1 ? "cw" : "ccw",
                    Rotation = Math.Max(0, _rotate.SelectedIndex) * 90,
                    OffsetX = (double)_offX.Value, OffsetY = (double)_offY.Value,
                    MarginTop = (double)_mTop.Value,
                    MarginBottom = (double)_mBottom.Value, MarginLeft = (double)_mLeft.Value,
                    MarginRight = (double)_mRight.Value, FitToPrintable = _fitPrint.Checked
                };
                var r = Printing.PrintCalibration(name, opt);
                if (!r.Ok) Util.Warn(r.Message);
                else Util.Info(r.Message + "\n\n校准页显示 10mm 刻度尺、可打印区虚线、内容框实线、生效边距与缩放比例；\n微调按纸面坐标（X右+/Y下+），越界会被限制并在校准页显示请求→生效值。\n若刻度准确但内容偏移，请调整该打印机的页边距预设。\n若方向差 90°，请把“内容旋转”改为 90° 或 270° 后再测。");
            }
            catch (Exception ex) { Util.Error("测试打印失败：" + ex.Message); }
        }

        // ------------------------- 模板与说明 -------------------------

        void Templates()
        {
            try
            {
                // Templates go to a "templates-import" folder under the data root, which is opened
                // once EnsureTemplates has run.
                string dir = Path.Combine(Util.AppRoot, "templates-import");
                ImportService.EnsureTemplates(dir);
                Util.OpenFolder(dir);
            }
            catch (Exception ex) { Util.Error("生成模板失败：" + ex.Message); }
        }

        /// <summary>
        /// Written to disk only by Help and only when the file is missing, so edits to this text do
        /// not reach an existing help file.
        /// </summary>
        public const string HelpText =
            "票小印 使用说明\r\n"
          + "========================================\r\n"
          + "一、开单录入\r\n"
          + "  1. 左侧选择“付款申请单”或“费用报销单”页签。\r\n"
          + "  2. 新建单据时自动带入“系统设置”中的默认值；收款单位支持历史选择，选中后自动带出账号与开户行。\r\n"
          + "  3. 金额输入后自动显示人民币大写；报销单合计自动计算。\r\n"
          + "  4. 右侧为实时预览，所见即所得（240×140mm，白纸打印）。\r\n"
          + "  5. Ctrl+S 保存；Ctrl+Shift+P 打印预览；Ctrl+P 打印。\r\n"
          + "  6. Alt+1…5 切换主菜单；F1 打开本说明；F5 刷新当前页面。\r\n\r\n"
          + "二、批量导入\r\n"
          + "  1. “系统设置 → 生成导入模板”，得到两张 xlsx 模板。\r\n"
          + "  2. 按模板填写数据（表头不可删除），保存后点击“导入 XLSX”。\r\n"
          + "  3. 导入预览会逐行校验，红色为错误行，可选择只导入正确行。\r\n\r\n"
          + "三、数据档案\r\n"
          + "  按类型/日期/状态/关键字查询，双击查看修改；支持批量打印、导出 Excel、打印空白单据。\r\n\r\n"
          + "四、报表统计\r\n"
          + "  按月份/部门/收款单位/付款方式汇总，含柱状图，可导出 Excel。\r\n\r\n"
          + "五、模板微调\r\n"
          + "  可调整表格位置、宽高、列宽、行高、字号、线宽与各元素显示开关；保存后立即生效。\r\n"
          + "  页边距不在模板里设置，统一放在“打印设置”的每打印机预设中。\r\n\r\n"
          + "六、打印与纸张\r\n"
          + "  单据设计尺寸为 240×140mm。页边距默认基准 10mm，单边最小 5mm、最大 40mm；\r\n"
          + "  实际生效边距 = max(用户边距, 驱动不可打印区)。打印时 1:1 优先：\r\n"
          + "  只要版面墨迹（约四周留白 10mm）能放进内容框，就不缩放；只有放不下才等比缩小。\r\n"
          + "  纸张可横向 240×140 或纵向 140×240（内容自动旋转 90°/270°）。\r\n"
          + "  “按纸张预览”与真实打印使用同一套几何；校准页可打印 10mm 刻度尺、\r\n"
          + "  可打印区虚线、内容框实线及生效边距/缩放比例。\r\n"
          + "  内容微调按纸面坐标（X 右为正 / Y 下为正），会被限制在可打印区可用余量内；\r\n"
          + "  越界时预览/打印会提示“已限制在可用范围”或“超出可打印区，将被裁切”。\r\n"
          + "  PDF 为 240×140mm 设计版式（1:1，不套用打印机边距），与“设计版式预览”一致。\r\n\r\n"
          + "七、数据位置\r\n"
          + "  数据目录：%LOCALAPPDATA%\\PiaoXiaoYin，包含 data（数据库）、backup（备份）、templates（模板）等。\r\n"
          + "  程序本身可在“系统设置 → 打开数据目录”中查看与备份。\r\n";

        /// <summary>
        /// Writes the help text as UTF-8 into the install folder the first time, then opens it in
        /// Notepad.
        /// </summary>
        void Help()
        {
            // 说明文件放在安装目录，不存在时生成
            try
            {
                string path = Path.Combine(Util.InstallDir, "使用说明.txt");
                if (!File.Exists(path)) File.WriteAllText(path, HelpText, System.Text.Encoding.UTF8);
                // The path is quoted so a folder with spaces reaches Notepad as one argument.
                System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex) { Util.Error("无法打开说明：" + ex.Message); }
        }
    }
}

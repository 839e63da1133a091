/*
 * Builds the data-entry screen for two kinds of document, payment requests and expense
 * reimbursements, with a tabbed form above and a live rendered preview below in a draggable split.
 * Any edit calls MarkPayDirty or MarkReiDirty, which flags unsaved changes and restarts a one-shot
 * timer. When the timer fires, UpdatePreview collects the selected tab through Collect and renders
 * it with the matching layout. LoadDoc pushes a DocData into the controls under the _suppress flag
 * so the fill does not count as an edit, and Collect reads the controls back into a clone of the
 * last loaded or saved document. Saving, printing, copying and importing all act on the selected
 * tab, where index 0 means payment and 1 means reimburse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>填写录入视图：上下布局（上表单 + 下实时预览）</summary>
    public class EntryView : UserControl
    {
        /// <summary>
        /// Configuration supplies defaults, printer settings and list entries; the database backs
        /// saving, lookups and the drop-down suggestions.
        /// </summary>
        readonly AppConfig _cfg;
        readonly AppDb _db;
        /// <summary>
        /// Layouts used by the live preview, the print preview and printing; ReloadTemplates copies
        /// new values into these same instances instead of replacing them.
        /// </summary>
        readonly PaymentLayout _payLayout;
        readonly ReimburseLayout _reiLayout;

        TabControl _tabs = null!;
        PictureBox _preview = null!;
        /// <summary>
        /// _status is the shared header label that edits, loads, saves and refreshes all rewrite;
        /// _previewInfo shows the rendered document's kind and date.
        /// </summary>
        Label _status = null!;
        Label _rTotal = null!;
        Label _rTotalWords = null!;
        Label _previewInfo = null!;
        SplitContainer _split = null!;
        /// <summary>
        /// One-shot debounce timer: each Tick stops it before rendering, and SchedulePreview
        /// restarts it on every edit.
        /// </summary>
        System.Windows.Forms.Timer? _timer;
        /// <summary>
        /// True while code, not the user, writes into the controls; the dirty handlers and
        /// FillPayeeInfo return early while it is set, so programmatic fills neither mark the form
        /// dirty nor trigger lookups.
        /// </summary>
        bool _suppress;
        /// <summary>
        /// Unsaved-change flags are kept per tab, set by MarkPayDirty and MarkReiDirty and cleared
        /// by LoadDoc and a successful SaveCurrent; HasUnsaved reports only the selected tab's
        /// flag.
        /// </summary>
        bool _payDirty, _reiDirty;
        /// <summary>
        /// When false, SchedulePreview and UpdatePreview do nothing, so a view that is switched off
        /// does not render.
        /// </summary>
        bool _previewActive = true;

        /// <summary>
        /// Raised after a successful save and after an import that the import preview dialog
        /// confirms with OK.
        /// </summary>
        public event EventHandler? DataChanged;

        /// <summary>
        /// Turning preview on restarts the timer and schedules a render, so edits made while it was
        /// off show up; turning it off only stops the timer and leaves the last image in place.
        /// </summary>
        public void SetPreviewActive(bool active) { _previewActive=active; if (_timer!=null){ if(active){_timer.Start(); SchedulePreview();} else { _timer.Stop(); } } }

        // ---- 付款单字段 ----
        DocData _payDoc = new DocData { Kind = "payment" };
        DateTimePicker? _pDate;
        /// <summary>
        /// Text fields of the payment form; _pAmountWordsBox is not edited directly and is refilled
        /// by UpdateAmountWords from the amount box.
        /// </summary>
        FieldBox? _pFormNo, _pAccount, _pBank, _pAmount, _pReason, _pMadeBy, _pAmountWordsBox;
        ComboBox? _pPayer, _pPayee, _pStatus;
        NumericUpDown? _pAttach;
        /// <summary>
        /// One check box per payment method in the payment layout; Collect joins the checked
        /// captions with '|' and LoadDoc ticks the ones the document has.
        /// </summary>
        FlowLayoutPanel? _pMethods;

        // ---- 报销单字段 ----
        DocData _reiDoc = new DocData { Kind = "reimburse" };
        DateTimePicker? _rDate;
        ComboBox? _rDept;
        FieldBox? _rApplicant, _rRemark, _rLoan, _rRefund, _rDocNo;
        NumericUpDown? _rPages;
        ComboBox? _rStatus;
        /// <summary>
        /// Five fixed expense rows. Index i of both arrays is the same on-screen row, and Collect,
        /// UpdateReiTotal and ScreenRow all walk exactly these five.
        /// </summary>
        readonly ComboBox?[] _itemText = new ComboBox?[5];
        readonly FieldBox?[] _itemAmount = new FieldBox?[5];

        public EntryView(AppConfig cfg, AppDb db)
        {
            _cfg = cfg; _db = db;
            // Templates are loaded once here. Both form grids are built before the toolbar and the
            // timer, so every control exists before LoadDefaults fills them.
            _payLayout = TemplateStore.LoadPayment();
            _reiLayout = TemplateStore.LoadReimburse();
            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;
            Font = Ui.F9;
            AutoScaleMode = AutoScaleMode.None;

            // —— 可拖动上下分隔，避免预览区被表单撑出滚动条 ——
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                BackColor = Ui.Bg,
                SplitterWidth = Ui.S(8),
                BorderStyle = BorderStyle.None,
            };
            // The Fill split is added before the Top-docked toolbar bar that BuildToolbar adds
            // later, the order WinForms docking needs for the bar to keep its own strip.
            Controls.Add(_split);

            // 上半：表单区（Tab + 工具栏）
            Panel formHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = Ui.SP(0) };
            _split.Panel1.Controls.Add(formHost);

            _tabs = new TabControl { Dock = DockStyle.Fill, Font = Ui.F9, Padding = new Point(Ui.S(18), Ui.S(6)) };
            _tabs.TabPages.Add(BuildTab("付款申请单", BuildPaymentPanel()));
            _tabs.TabPages.Add(BuildTab("费用报销单", BuildReimbursePanel()));
            // Switching tabs re-renders, so the preview follows the selected document kind.
            _tabs.SelectedIndexChanged += (s, e) => { try { SchedulePreview(); } catch (Exception ex) { Util.Log("tab", ex.Message); } };
            formHost.Controls.Add(_tabs);

            // 预览区（实时，始终可见）
            Panel previewHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = new Padding(0) };
            _split.Panel2.Controls.Add(previewHost);
            BuildPreviewPanel(previewHost);

            BuildToolbar();

            _timer = new System.Windows.Forms.Timer { Interval = 260 };
            // Stopping first makes each tick render once; exceptions are logged so a failing
            // render does not escape the timer event.
            _timer.Tick += (s, e) => { _timer.Stop(); try { UpdatePreview(); } catch (Exception ex) { Util.Log("preview-tick", ex.ToString()); } };
            _timer.Start();

            // Each LoadDefaults call selects its own tab through LoadDoc, so after the reimburse
            // defaults the payment tab has to be reselected explicitly.
            LoadDefaults("payment");
            LoadDefaults("reimburse");
            _tabs.SelectedIndex = 0;

            // Split sizing and the first render wait for Load, when real control sizes are known.
            Load += (s, e) => { FitSplit(); UpdatePreview(); };
            // Resizing the preview pane renders right away instead of going through the debounce,
            // so the rendered resolution tracks the new size.
            _split.Panel2.Resize += (s, e) => { if (Visible) UpdatePreview(); };
            Resize += (s, e) => FitSplit();
            _split.SizeChanged += (s, e) => FitSplit();
        }

        /// <summary>
        /// 两区按比例分配：上方表单区约占总高的 62%（限定在 392~480px 之间），
        /// 并为下方预览区至少保留 210px。极窄时不调整。
        /// </summary>
        int _lastSplitH = -1;
        void FitSplit()
        {
            try
            {
                int h = _split.Height;
                // Heights at or below Ui.S(300) are left alone. Remembering the last height stops
                // the Resize and SizeChanged handlers from repeating the same work.
                if (h <= Ui.S(300) || h == _lastSplitH) return;
                _lastSplitH = h;
                // 上方表单区目标占比 62%，限定在 392~480px 之间
                int target = Math.Min(Ui.S(480), Math.Max(Ui.S(392), (int)(h * 0.62)));
                // 给下方预览留最少 210px
                target = Math.Min(target, h - Ui.S(210));
                // Example, if the Ui.S values came out as 392, 480, 210 and 200: at a height of
                // 700, 62% is 434, which is in range and below 700-210=490, so the target is 434.
                // At 560, 62% is 347, raised to 392, then capped to 350. A target below the last
                // bound keeps the current splitter.
                if (target < Ui.S(200)) return;
                // A difference within Ui.S(6) is ignored, so small size jitter does not move the
                // splitter.
                if (Math.Abs(_split.SplitterDistance - target) > Ui.S(6))
                    _split.SplitterDistance = target;
            } catch { }
        }

        static TabPage BuildTab(string text, Control content)
        {
            TabPage tp = new TabPage(text) { BackColor = Ui.Card, Padding = new Padding(0) };
            // The content fills the page, so the content panel's own AutoScroll handles overflow.
            content.Dock = DockStyle.Fill;
            tp.Controls.Add(content);
            return tp;
        }

        void BuildToolbar()
        {
            // The bar is docked at the top of the whole view, above the split, not inside the form
            // tab.
            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = Ui.S(56),
                BackColor = Color.White,
                Padding = Ui.SP(12, 12, 12, 12),
            };
            // Draws a one-pixel separator along the bar's bottom edge.
            bar.Paint += (s, e) => // 底部分隔线
            {
                try
                {
                    using (Pen pen = new Pen(Ui.Line))
                        e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
                catch { }
            };

            FlowLayoutPanel lp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, BackColor = Color.Transparent,
                Padding = new Padding(0), Margin = new Padding(0),
            };

            // Each button routes to one action on the selected tab: NewDoc, SaveCurrent,
            // SaveAndPrint, ShowPreview, ImportXlsx or CopyLast.
            Button bNew = Ui.Secondary("新建", (s, e) => NewDoc(), 64);
            Button bSave = Ui.Primary("保存", (s, e) => SaveCurrent(false), 76);
            Button bPrint = Ui.Primary("保存并打印", (s, e) => SaveAndPrint(), 100);
            Button bPreview = Ui.Secondary("打印预览", (s, e) => ShowPreview(), 84);
            Button bImport = Ui.Secondary("导入 XLSX", (s, e) => ImportXlsx(), 90);
            Button bCopy = Ui.Secondary("复制上一张", (s, e) => CopyLast(), 90);

            ToolTip tip = new ToolTip();
            foreach (Control c in new Control[] { bNew, bSave, bPrint, bPreview, bImport, bCopy })
            {
                c.Margin = Ui.SP(0, 0, 8, 0);
                lp.Controls.Add(c);
            }
            tip.SetToolTip(bNew, "新建单据（Ctrl+N）");
            tip.SetToolTip(bSave, "保存当前单据（Ctrl+S）");
            tip.SetToolTip(bPrint, "保存并发送到打印机（Ctrl+P）");
            tip.SetToolTip(bPreview, "打印预览（Ctrl+Shift+P）");
            tip.SetToolTip(bImport, "从 Excel 工作簿批量导入");
            tip.SetToolTip(bCopy, "复制最近一张单据的内容");

            bar.Controls.Add(lp);

            // 右侧维护收款单位表和付款单位：
            // - 收款单位（Payee）：已保存的收款方，用于自动填充账号/银行
            // - 付款单位（Payer）：单位内已建立的付款方名称，用于快速下拉选择
            Panel right = new Panel { Dock = DockStyle.Right, Width = Ui.S(216), BackColor = Color.Transparent };
            // After the manager dialog closes, the matching drop-down is rebuilt, so added or
            // renamed entries appear at once.
            Button bPayeeMgr = Ui.Secondary("收款单位表", (s2, e2) =>
            {
                using (PayeeManagerForm dlg = new PayeeManagerForm(_db))
                    dlg.ShowDialog(this);
                FillPayeeList(); // 维护后立即刷新下拉
            }, 100);
            // The two manager buttons are placed by hand inside a fixed-width panel docked right,
            // the second offset by Ui.S(108).
            bPayeeMgr.Left = Ui.S(0); bPayeeMgr.Top = Ui.S(0);
            Button bPayerMgr = Ui.Secondary("付款单位", (s2, e2) =>
            {
                using (PayerManagerForm dlg = new PayerManagerForm(_db))
                    dlg.ShowDialog(this);
                FillPayerList(); // 维护后立即刷新下拉
            }, 92);
            bPayerMgr.Left = Ui.S(108); bPayerMgr.Top = Ui.S(0);
            right.Controls.Add(bPayeeMgr);
            right.Controls.Add(bPayerMgr);
            bar.Controls.Add(right);

            Controls.Add(bar);
        }

        void BuildPreviewPanel(Panel host)
        {
            // The header row holds the title, the status text filling the middle column and the
            // kind-and-date info in a fixed-width column.
            Panel header = new Panel { Dock = DockStyle.Top, Height = Ui.S(42), BackColor = Ui.Bg };
            TableLayoutPanel hBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
                BackColor = Color.Transparent, Padding = Ui.SP(14, 0, 10, 0), Margin = new Padding(0),
            };
            hBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            hBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            hBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(230)));
            hBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            hBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label ttl = new Label
            {
                Text = "实时预览", AutoSize = false, Width = Ui.S(82), Height = Ui.S(40),
                Font = Ui.F9B, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent, Anchor = AnchorStyles.Left, Margin = new Padding(0),
            };
            Label inf = new Label
            {
                Text = "240×140mm", AutoSize = false, Width = Ui.S(100), Height = Ui.S(40),
                Font = Ui.F8, ForeColor = Ui.Sub, TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent, Anchor = AnchorStyles.Left, Margin = new Padding(0),
            };
            _previewInfo = new Label
            {
                Text = "", AutoSize = false, Height = Ui.S(40),
                Font = Ui.F8, ForeColor = Ui.Sub, TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent, Dock = DockStyle.Fill, AutoEllipsis = true,
                Margin = Ui.SP(0, 0, 12, 0),
            };
            _status = new Label
            {
                Text = "", AutoSize = false, Height = Ui.S(40),
                Font = Ui.F9, ForeColor = Ui.Sub, TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent, Dock = DockStyle.Fill, AutoEllipsis = true,
                Margin = new Padding(0),
            };

            hBar.Controls.Add(ttl, 0, 0);
            hBar.Controls.Add(_status, 1, 0);
            hBar.Controls.Add(_previewInfo, 2, 0);
            header.Controls.Add(hBar);

            // 独立“全屏预览”按钮
            Button bFull = Ui.Secondary("全屏预览", (s, e) => ShowPreview(), 88);
            bFull.Height = Ui.S(28);
            bFull.Anchor = AnchorStyles.Right;
            Panel rightBtn = new Panel { Dock = DockStyle.Right, Width = Ui.S(100), BackColor = Color.Transparent };
            bFull.Top = Ui.S(7); bFull.Left = Ui.S(0);
            rightBtn.Controls.Add(bFull);
            header.Controls.Add(rightBtn);

            // 预览区：统一 14px/12px 边距
            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = Ui.SP(14, 0, 14, 12) };
            // Zoom keeps the page's aspect ratio inside the box; UpdatePreview replaces the image
            // on each render.
            _preview = new PictureBox
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle,
            };
            body.Controls.Add(_preview);

            // The Fill body is added before the Top header, the same docking order used for the
            // toolbar.
            host.Controls.Add(body);
            host.Controls.Add(header);
        }

        /// <summary>预览防抖：停止输入 260ms 后才真正刷新，避免输入时反复渲染</summary>
        void SchedulePreview()
        {
            // Stop followed by Start restarts the countdown from zero; with no timer, or with
            // preview off, nothing is queued.
            if (_timer == null || !_previewActive) return;
            _timer.Stop();
            _timer.Start();
        }

        /// <summary>
        /// Both the collected document and the layout are chosen by tab index; the layout is typed
        /// as object because one Render parameter takes either kind.
        /// </summary>
        DocData CurrentDoc => Collect(_tabs.SelectedIndex == 0 ? "payment" : "reimburse");
        object CurrentLayout => _tabs.SelectedIndex == 0 ? _payLayout : (object)_reiLayout;

        /// <summary>
        /// 刷新预览图（240:140 横向，Zoom 居中完整显示）。
        /// 按预览区 ClientSize 计算渲染分辨率，限定在 110~150 之间。
        /// </summary>
        public void UpdatePreview()
        {
            if (!_previewActive) return;
            try
            {
                DocData d = CurrentDoc;
                // Client sizes are floored at 240×160, so a collapsed pane still renders. fit is
                // the pixels per inch at which the 240×140 mm page fits with 8 pixels to spare.
                int clientW = Math.Max(240, _preview.ClientSize.Width);
                int clientH = Math.Max(160, _preview.ClientSize.Height);
                double fit = Math.Min((clientW - 8) / Units.MmToInch(240), (clientH - 8) / Units.MmToInch(140));
                // Example: a 1000×600 pane, with 240 mm about 9.45 in and 140 mm about 5.51 in,
                // gives 992/9.45 ≈ 105 and 592/5.51 ≈ 107, so fit ≈ 105. Times 1.4 that is about
                // 147, inside the clamp. A small pane stays at 110.
                double pixelPerInch = Math.Max(110, Math.Min(150, fit * 1.4));
                // The old image is disposed only after the new one is assigned, so the box never
                // holds a disposed image.
                Image? old = _preview.Image;
                _preview.Image = PageRender.Render(d.Kind, CurrentLayout, d, pixelPerInch);
                old?.Dispose();
                _previewInfo.Text = $"{DocKind.Name(d.Kind)}\u3000{d.DocDate:yyyy-MM-dd}";
            }
            catch (Exception ex) { Util.Log("entrypreview", ex.ToString()); }
        }

        // ════════════════ 付款单表单 ════════════════

        Panel BuildPaymentPanel()
        {
            // Creates the payment controls, lays them out row by row, then wires every editable
            // control to MarkPayDirty.
            Panel host = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Ui.Card, Padding = Ui.SP(18, 10, 18, 10),
            };
            TableLayoutPanel tbl = Ui.FormGrid(92, 56, 44);

            _pDate = Ui.Date(DateTime.Today, 150);
            _pFormNo = Ui.Text(0);
            _pPayer = Ui.Combo(300, editable: true);
            _pPayee = Ui.Combo(330, editable: true);
            _pAccount = Ui.Text(0);
            _pBank = Ui.Text(0);
            _pAmount = Ui.Text(0); _pAmount.TextAlign = HorizontalAlignment.Right;
            _pAttach = Ui.Number(80, 0, 999, 0);
            _pMadeBy = Ui.Text(0);
            _pReason = Ui.TextArea(72);
            _pStatus = Ui.Combo(130);
            // Status items follow DocStatus.All in order, so SelectedIndex doubles as the index
            // into DocStatus.All in LoadDoc and Collect.
            foreach (string st in DocStatus.All) _pStatus.Items.Add(DocStatus.Name(st));
            _pStatus.SelectedIndex = 0;

            _pMethods = new FlowLayoutPanel
            {
                AutoSize = false, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, Height = Ui.S(30), Margin = new Padding(0),
                BackColor = Ui.Card,
            };
            // Method check boxes are built once, from the layout's Methods at construction time.
            foreach (string m in _payLayout.Methods)
            {
                CheckBox cb = Ui.Check(m);
                cb.Margin = new Padding(0, 0, Ui.S(18), 0);
                _pMethods.Controls.Add(cb);
            }

            // r counts grid rows. Each row helper must get the next row in sequence, because
            // AddFull sets RowCount to row+1.
            int r = 0;
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("日期", 92), Ui.Cell(_pDate),
                                       Ui.FieldLabel("字号", 92), Ui.CellMax(_pFormNo, 260));
            AddFull(tbl, r++, 36, "付款单位", Ui.CellMax(_pPayer!, 520));
            AddFull(tbl, r++, 36, "收款单位", Ui.CellMax(_pPayee!, 520));
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("账号", 92), Ui.CellMax(_pAccount, 420),
                                       Ui.FieldLabel("开户行", 92), Ui.CellMax(_pBank, 420));
            // 金额 + 附件张数（并排）
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("金额(元)", 92), Ui.CellMax(_pAmount, 300),
                                       Ui.FieldLabel("附件张数", 92), Ui.Cell(_pAttach));
            // 金额大写（单列）
            AddFull(tbl, r++, 34, "金额大写", Ui.CellMax(_pAmountWordsBox = ReadOnlyWords(), 620));
            // 付款方式（单列）
            AddFull(tbl, r++, 36, "付款方式", Ui.CellMax(_pMethods, 720));
            // 付款原因（单列）
            AddFull(tbl, r++, 84, "付款原因", Ui.CellFill(_pReason));
            // 制单人 + 单据状态
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("制单人", 92), Ui.CellMax(_pMadeBy, 320),
                                       Ui.FieldLabel("单据状态", 92), Ui.Cell(_pStatus));

            tbl.Dock = DockStyle.Top;
            host.Controls.Add(tbl);

            // 事件：即时预览
            _pPayee.TextChanged += (s, e) => MarkPayDirty();
            // Leaving the payee box fills blank bank and account fields from the payee table;
            // entering either combo rebuilds its drop-down first.
            _pPayee.Leave += (s, e) => FillPayeeInfo();
            _pPayer.Enter += (s, e) => FillPayerList();
            _pPayee.Enter += (s, e) => FillPayeeList();
            // The amount box marks dirty and redraws the uppercase words at once; on leaving it is
            // reformatted, which raises TextChanged again.
            _pAmount.TextChanged += (s, e) => { MarkPayDirty(); UpdateAmountWords(); };
            _pAmount.Leave += (s, e) => NormalizeAmountBox(_pAmount);
            foreach (FieldBox b in new[] { _pFormNo, _pAccount, _pBank, _pReason, _pMadeBy })
                b.TextChanged += (s, e) => MarkPayDirty();
            _pDate.ValueChanged += (s, e) => MarkPayDirty();
            _pAttach.ValueChanged += (s, e) => MarkPayDirty();
            _pStatus.SelectedIndexChanged += (s, e) => MarkPayDirty();
            AttachMethodHandlers();
            return host;
        }

        FieldBox ReadOnlyWords()
        {
            FieldBox b = Ui.ReadOnlyText();
            b.Height = Ui.S(30);
            return b;
        }

        /// <summary>
        /// Adds one labelled row whose cell spans the three columns right of the label. Setting
        /// RowCount to row+1 before adding the style assumes rows arrive in order from 0.
        /// </summary>
        void AddFull(TableLayoutPanel t, int row, int height, string label, Control cell)
        {
            t.RowCount = row + 1;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(height)));
            Label l = Ui.FieldLabel(label, 92); l.Dock = DockStyle.Fill;
            t.Controls.Add(l, 0, row);
            t.Controls.Add(cell, 1, row);
            t.SetColumnSpan(cell, 3);
        }

        // ----- 付款单位下拉 -----

        /// <summary>
        /// 按已建立的付款单位刷新“付款单位”下拉。
        /// 说明：直接清空再重建，会把手输到一半的文字冲掉，进而触发 TextChanged 再刷新，
        /// 表现就是“输着输着字符被吃掉/蹦回去”。因此保存用户当前输入、
        /// 在 EndUpdate 后恢复文字与光标，期间屏蔽 TextChanged。
        /// </summary>
        void FillPayerList()
        {
            try
            {
                // No rebuild happens while the list is dropped down.
                if (_pPayer.DroppedDown) return;
                List<string> list = _db.Payers();
                // An empty payer table leaves the current items untouched rather than clearing
                // them.
                if (list.Count == 0) return;
                // 与当前下拉项一致则跳过重建，避免不必要的 UI 闪烁
                if (_pPayer.Items.Count == list.Count)
                {
                    bool same = true;
                    // Ordinal, item-by-item comparison: any difference in count, order or text
                    // causes a full rebuild.
                    for (int i=0;i<list.Count;i++) if (!string.Equals(Convert.ToString(_pPayer.Items[i]), list[i], StringComparison.Ordinal)) { same=false; break; }
                    if (same) return;
                }
                string cur = _pPayer.Text ?? "";
                _pPayer.BeginUpdate();
                _pPayer.Items.Clear();
                _pPayer.Items.AddRange(list.ToArray());
                _pPayer.EndUpdate();
                // 恢复用户原来输入的文字与光标（不强制覆盖）
                if (!string.Equals(_pPayer.Text ?? "", cur, StringComparison.Ordinal))
                {
                    _suppress = true;
                    try
                    {
                        // The text is written back under _suppress, and setting SelectionStart to
                        // its length puts the caret after the restored text.
                        _pPayer.Text = cur;
                        _pPayer.SelectionStart = cur.Length;
                    }
                    catch { }
                    _suppress = false;
                }
            }
            catch (Exception ex) { Util.Log("payer", ex.Message); }
        }

        /// <summary>
        /// Default payer for new payment documents: the first name the payer table returns, or else
        /// the configured company name, or else an empty string. A database error falls through to
        /// the configured name.
        /// </summary>
        string FirstPayer()
        {
            try
            {
                List<string> list = _db.Payers();
                if (list.Count>0) return list[0];
            }
            catch { }
            return _cfg.CompanyName ?? "";
        }

        /// <summary>
        /// Must run after the check boxes exist; boxes added later would not be hooked.
        /// </summary>
        void AttachMethodHandlers()
        {
            foreach (Control c in _pMethods.Controls)
                if (c is CheckBox cb) cb.CheckedChanged += (s, e) => MarkPayDirty();
        }

        // ════════════════ 报销单表单 ════════════════

        Panel BuildReimbursePanel()
        {
            // Builds the reimbursement grid: header fields, a five-row expense table with its own
            // column headings, a total row, remark, and loan/refund amounts.
            Panel host = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Ui.Card, Padding = Ui.SP(18, 10, 18, 10),
            };
            TableLayoutPanel tbl = Ui.FormGrid(92, 56, 44);

            _rDate = Ui.Date(DateTime.Today, 150);
            _rDept = Ui.Combo(150, editable: true);
            _rApplicant = Ui.Text(0);
            _rRemark = Ui.TextArea(56);
            _rLoan = Ui.Text(0); _rLoan.TextAlign = HorizontalAlignment.Right;
            _rRefund = Ui.Text(0); _rRefund.TextAlign = HorizontalAlignment.Right;
            _rPages = Ui.Number(80, 1, 999, 1);
            _rDocNo = Ui.ReadOnlyText();
            _rStatus = Ui.Combo(130);
            // Same ordering rule as the payment status combo: the index maps straight into
            // DocStatus.All.
            foreach (string st in DocStatus.All) _rStatus.Items.Add(DocStatus.Name(st));
            _rStatus.SelectedIndex = 0;
            _rTotal = new Label
            {
                Text = "合计：0.00 元", AutoSize = true, Font = Ui.F10B, ForeColor = Ui.Accent,
                BackColor = Color.Transparent, Margin = Ui.SP(0, 3, 20, 0),
            };
            _rTotalWords = new Label
            {
                Text = "", AutoSize = true, Font = Ui.F9, ForeColor = Ui.Sub,
                BackColor = Color.Transparent, Margin = Ui.SP(0, 5, 0, 0),
            };

            int r = 0;
            // 日期 + 报销部门
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("日期", 92), Ui.Cell(_rDate),
                                       Ui.FieldLabel("报销部门", 92), Ui.CellMax(_rDept, 320));
            // 报销人 + 页数
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("报销人", 92), Ui.CellMax(_rApplicant, 400),
                                       Ui.FieldLabel("页数", 92), Ui.Cell(_rPages));
            // 单号 + 单据状态
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("单号", 92), Ui.CellMax(_rDocNo, 420),
                                       Ui.FieldLabel("单据状态", 92), Ui.Cell(_rStatus));

            // 费用明细表头 + 5 行
            TableLayoutPanel itbl = new TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 5, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, BackColor = Ui.Card, Margin = new Padding(0),
            };
            itbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(92)));
            itbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(420)));
            itbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(220)));
            itbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each row i gets a purpose combo and an amount box. Amount edits also recompute the
            // total, and entering the purpose combo refills its suggestions.
            for (int i = 0; i < 5; i++)
            {
                itbl.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(32)));
                _itemText[i] = Ui.Combo(330, editable: true);
                _itemAmount[i] = Ui.Text(0);
                _itemAmount[i].Height = Ui.S(30);
                _itemAmount[i].TextAlign = HorizontalAlignment.Right;
                _itemText[i].Tag = i; _itemAmount[i].Tag = i;
                _itemText[i].TextChanged += (s, e) => MarkReiDirty();
                _itemAmount[i].TextChanged += (s, e) => { MarkReiDirty(); UpdateReiTotal(); };
                // The sender is cast back to the box that fired, so one handler serves any row.
                _itemAmount[i].Leave += (s, e) => { NormalizeAmountBox((FieldBox)s!); };
                _itemText[i].Enter += (s, e) => FillPurposeList((ComboBox)s!);
                Label lb = Ui.FieldLabel("用途 " + (i + 1), 92);
                itbl.Controls.Add(lb, 0, i);
                itbl.Controls.Add(Ui.Cell(_itemText[i]!, true), 1, i);
                itbl.Controls.Add(Ui.Cell(_itemAmount[i]!, true), 2, i);
            }

            // 表头行：用一个独立的 TableLayoutPanel 对齐到同一列宽（用途|金额|右侧余量），
            // 这样“费用项目/金额（元）”能与下方五行的两列宽度严格一致。
            TableLayoutPanel itblWrap = new TableLayoutPanel
            {
                ColumnCount = 1, RowCount = 2, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                BackColor = Ui.Card, Margin = new Padding(0),
            };
            // The column headings sit in a fixed-height first row above the item table.
            itblWrap.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(20)));
            itblWrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // 顶部小标题（用途列宽、金额列略窄）
            TableLayoutPanel head = new TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 1, Dock = DockStyle.Fill,
                BackColor = Ui.Card, Margin = new Padding(0), AutoSize = false,
                Height = Ui.S(20),
            };
            // These column widths match the item table's, so the two headings line up over the
            // purpose and amount columns.
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(92)));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(420)));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(220)));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            head.Controls.Add(new Label { Text = "", Width = 1 }, 0, 0);
            head.Controls.Add(new Label { Text = "费用项目", AutoSize = true, Font = Ui.F8, ForeColor = Ui.Sub, Margin = Ui.SP(0, 2, 0, 0) }, 1, 0);
            head.Controls.Add(new Label { Text = "金额（元）", AutoSize = true, Font = Ui.F8, ForeColor = Ui.Sub, TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Right, Margin = Ui.SP(0, 2, 8, 0) }, 2, 0);
            itblWrap.Controls.Add(head, 0, 0);
            itblWrap.Controls.Add(itbl, 0, 1);

            // The expense table row autosizes to its content, unlike the fixed-height rows around
            // it.
            tbl.RowCount = r + 1;
            tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tbl.Controls.Add(Ui.FieldLabel("费用明细", 92), 0, r);
            tbl.Controls.Add(itblWrap, 1, r);
            tbl.SetColumnSpan(itblWrap, 3);
            r++;

            // 合计行（单独一行，横跨三列）
            tbl.RowCount = r + 1;
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.S(32)));
            // The total label and its uppercase words share one cell spanning three columns;
            // UpdateReiTotal rewrites both.
            var sumCell = Ui.Cell(new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoSize = false, Height = Ui.S(30), BackColor = Ui.Card,
                Margin = new Padding(0),
                Controls = { _rTotal, _rTotalWords },
            }, true);
            tbl.Controls.Add(Ui.FieldLabel("合计", 92), 0, r);
            tbl.Controls.Add(sumCell, 1, r);
            tbl.SetColumnSpan(sumCell, 3);
            r++;
            // 备注（单列）
            AddFull(tbl, r++, 72, "备注", Ui.CellFill(_rRemark));
            // 原借款 + 应退余款
            Ui.AddRow(tbl, r++, 36, Ui.FieldLabel("原借款(元)", 92), Ui.CellMax(_rLoan, 260),
                                       Ui.FieldLabel("应退余款(元)", 92), Ui.CellMax(_rRefund, 260));

            tbl.Dock = DockStyle.Top;
            host.Controls.Add(tbl);

            // Department suggestions are rebuilt each time the combo is entered.
            _rDept.Enter += (s, e) => FillDeptList();
            _rDept.TextChanged += (s, e) => MarkReiDirty();
            // Each lambda captures its own b from the foreach. Loan and refund edits also rerun
            // UpdateReiTotal, though the total it shows comes only from the five item boxes.
            foreach (FieldBox b in new[] { _rApplicant!, _rRemark!, _rLoan!, _rRefund! })
                b.TextChanged += (s, e) => { MarkReiDirty(); if (b == _rLoan || b == _rRefund) UpdateReiTotal(); };
            _rDate.ValueChanged += (s, e) => MarkReiDirty();
            _rPages.ValueChanged += (s, e) => MarkReiDirty();
            _rStatus.SelectedIndexChanged += (s, e) => MarkReiDirty();
            return host;
        }

        // ════════════════ 填充 / 采集 / 保存 ════════════════

        /// <summary>新建单据的默认值</summary>
        public void LoadDefaults(string kind)
        {
            // Defaults come from config, with the payer taken from FirstPayer; any kind other than
            // "payment" yields a reimbursement. Id stays 0, so LoadDoc shows the unsaved status.
            if (kind == "payment")
            {
                DocData d = new DocData
                {
                    Kind = "payment", DocDate = DateTime.Today,
                    Payer = FirstPayer(),
                    Payee = _cfg.PayeePayee, Account = _cfg.PayeeAccount, Bank = _cfg.PayeeBank,
                    Method = "", Reason = _cfg.PayeeReason, MadeBy = _cfg.PayeeMadeBy,
                    AttachCount = _cfg.PayeeAttach, Status = "draft",
                };
                LoadDoc(d);
            }
            else
            {
                DocData d = new DocData
                {
                    Kind = "reimburse", DocDate = DateTime.Today,
                    Dept = _cfg.ReimburseDept, Applicant = _cfg.ReimburseApplicant,
                    Remark = _cfg.ReimburseRemark,
                    MadeBy = _cfg.ReimburseMadeBy, Pages = 1,
                    Status = "draft",
                };
                LoadDoc(d);
            }
        }

        public void LoadDoc(DocData d)
        {
            // The whole fill runs under _suppress, released in finally even if a control throws,
            // so the handlers raised by each assignment neither mark dirty nor look up the payee.
            // One preview is scheduled after the fill.
            _suppress = true;
            try
            {
                if (d.Kind == "payment")
                {
                    // The document is kept as the base that Collect clones, so Id, DocNo and any
                    // other field without a control carry into the next save.
                    _payDoc = d;
                    _pDate!.Value = d.DocDate;
                    _pFormNo!.Text = d.FormNo;
                    _pPayer!.Text = d.Payer;
                    _pPayee!.Text = d.Payee;
                    _pAccount!.Text = d.Account;
                    _pBank!.Text = d.Bank;
                    // Zero or negative amounts show as an empty box rather than 0.00.
                    _pAmount!.Text = d.AmountCents > 0 ? Util.Yuan(d.AmountCents) : "";
                    // Clamped to 0–999 before assignment to the numeric control.
                    _pAttach!.Value = Math.Max(0, Math.Min(999, d.AttachCount));
                    _pReason!.Text = d.Reason;
                    _pMadeBy!.Text = d.MadeBy;
                    // An unknown or missing status falls back to the first entry of DocStatus.All.
                    int si = Array.IndexOf(DocStatus.All, d.Status);
                    _pStatus!.SelectedIndex = si >= 0 ? si : 0;
                    foreach (Control c in _pMethods!.Controls)
                        if (c is CheckBox cb) cb.Checked = d.HasMethod(cb.Text);
                    _payDirty = false;
                    // Loading switches to the payment tab, then refreshes the uppercase amount.
                    _tabs.SelectedIndex = 0;
                    UpdateAmountWords();
                }
                else
                {
                    _reiDoc = d;
                    _rDate!.Value = d.DocDate;
                    _rDept!.Text = d.Dept;
                    _rApplicant!.Text = d.Applicant;
                    _rRemark!.Text = d.Remark;
                    _rPages!.Value = Math.Max(1, Math.Min(999, d.Pages));
                    _rLoan!.Text = d.LoanCents > 0 ? Util.Yuan(d.LoanCents) : "";
                    _rRefund!.Text = d.RefundCents > 0 ? Util.Yuan(d.RefundCents) : "";
                    _rDocNo!.Text = d.DocNo;
                    int si = Array.IndexOf(DocStatus.All, d.Status);
                    _rStatus!.SelectedIndex = si >= 0 ? si : 0;
                    // Only the first five items are shown; unused rows are blanked, and zero
                    // amounts show empty.
                    for (int i = 0; i < 5; i++)
                    {
                        _itemText[i]!.Text = i < d.Items.Count ? d.Items[i].Text : "";
                        _itemAmount[i]!.Text = i < d.Items.Count && d.Items[i].Cents > 0
                            ? Util.Yuan(d.Items[i].Cents) : "";
                    }
                    _reiDirty = false;
                    _tabs.SelectedIndex = 1;
                    UpdateReiTotal();
                }
                // A positive Id means the document is already stored, so the status shows its
                // DocNo; otherwise it reads as new.
                _status.Text = d.Id > 0 ? "已保存\u3000单号 " + d.DocNo : "新单据（未保存）";
                _status.ForeColor = d.Id > 0 ? Ui.Ok : Ui.Sub;
            }
            finally { _suppress = false; }
            SchedulePreview();
        }

        /// <summary>从界面采集当前单据数据（不做业务校验）</summary>
        public DocData Collect(string kind)
        {
            // Starts from a clone of the stored base document, so fields not on screen survive,
            // then overwrites every field the form shows. Text is trimmed, and amounts go through
            // ParseYuan then ToCents.
            if (kind == "payment")
            {
                DocData d = _payDoc.Clone();
                d.Kind = "payment";
                d.DocDate = _pDate!.Value.Date;
                d.FormNo = _pFormNo!.Text.Trim();
                d.Payer = _pPayer!.Text.Trim();
                d.Payee = _pPayee!.Text.Trim();
                d.Account = _pAccount!.Text.Trim();
                d.Bank = _pBank!.Text.Trim();
                d.AmountCents = Util.ToCents(Util.ParseYuan(_pAmount!.Text));
                d.AttachCount = (int)_pAttach!.Value;
                d.Reason = _pReason!.Text.Trim();
                d.MadeBy = _pMadeBy!.Text.Trim();
                // Max(0, …) maps a missing selection (-1) to the first status.
                d.Status = DocStatus.All[Math.Max(0, _pStatus!.SelectedIndex)];
                List<string> methods = new List<string>();
                foreach (Control c in _pMethods!.Controls)
                    if (c is CheckBox cb && cb.Checked) methods.Add(cb.Text);
                // Checked captions are joined in control order; ticking the first and third boxes
                // gives "first|third".
                d.Method = string.Join("|", methods.ToArray());
                return d;
            }
            else
            {
                DocData d = _reiDoc.Clone();
                d.Kind = "reimburse";
                d.DocDate = _rDate!.Value.Date;
                d.Dept = _rDept!.Text.Trim();
                d.Applicant = _rApplicant!.Text.Trim();
                d.Remark = _rRemark!.Text.Trim();
                d.Pages = (int)_rPages!.Value;
                d.LoanCents = Util.ToCents(Util.ParseYuan(_rLoan!.Text));
                d.RefundCents = Util.ToCents(Util.ParseYuan(_rRefund!.Text));
                d.Status = DocStatus.All[Math.Max(0, _rStatus!.SelectedIndex)];
                // Items are rebuilt from scratch. A row is kept when it has text or a non-zero
                // amount, so blank rows vanish and later rows shift up: with rows 1 and 3 filled,
                // they become items 0 and 1.
                d.Items.Clear();
                for (int i = 0; i < 5; i++)
                {
                    string t = _itemText[i]!.Text.Trim();
                    long amt = Util.ToCents(Util.ParseYuan(_itemAmount[i]!.Text));
                    if (t.Length > 0 || amt != 0) d.Items.Add(new DocItem(t, amt));
                }
                // The document amount is the sum of the kept items; loan and refund are not part
                // of it.
                d.AmountCents = d.Items.Sum(x => x.Cents);
                return d;
            }
        }

        // ---- 实时预览触发 & 金额大写/合计 ----
        void MarkPayDirty()
        {
            // Skipped under _suppress. Otherwise it flags the payment tab, shows the unsaved
            // warning and queues a render.
            if (_suppress) return;
            _payDirty = true;
            _status.Text = "修改未保存";
            _status.ForeColor = Ui.Warn;
            SchedulePreview();
        }
        void MarkReiDirty()
        {
            // Same as MarkPayDirty for the reimbursement tab; the status label is shared, so it
            // shows whichever tab was edited last.
            if (_suppress) return;
            _reiDirty = true;
            _status.Text = "修改未保存";
            _status.ForeColor = Ui.Warn;
            SchedulePreview();
        }

        void UpdateAmountWords()
        {
            // Only a positive amount gets words; a zero, blank or negative amount clears the box.
            long c = Util.ToCents(Util.ParseYuan(_pAmount!.Text));
            if (_pAmountWordsBox != null)
                _pAmountWordsBox.Text = c > 0 ? "人民币（大写）：" + AmountText.ToChinese(c) : "";
        }

        void UpdateReiTotal()
        {
            // Sums the five item boxes in cents. For example, 100 and 25.5 give 12,550 cents,
            // shown in yuan with uppercase words; a zero total clears the words.
            long sum = 0;
            for (int i = 0; i < 5; i++)
                sum += Util.ToCents(Util.ParseYuan(_itemAmount[i]!.Text));
            _rTotal!.Text = "合计：" + Util.Yuan(sum) + " 元";
            _rTotalWords!.Text = sum > 0 ? "大写：" + AmountText.ToChinese(sum) : "";
        }

        /// <summary>金额框失焦时规范化为 #,##0.00 并带千分位，便于核对</summary>
        static void NormalizeAmountBox(FieldBox box)
        {
            // A zero result, which includes a blank box, empties the box; 1234.5 becomes
            // "1,234.50". Writing Text raises TextChanged, so the dirty flag and totals update
            // again.
            if (box == null) return;
            decimal v = Util.ParseYuan(box.Text);
            box.Text = v == 0m ? "" : v.ToString("#,##0.00");
        }

        /// <summary>收款单位输入框失焦时，从收款单位表回填其开户行/账号（只填空白项）</summary>
        void FillPayeeInfo()
        {
            // Runs on leaving the payee box; it is ignored during programmatic fills and for blank
            // names.
            if (_suppress) return;
            string name = _pPayee!.Text.Trim();
            if (name.Length == 0) return;
            try
            {
                // 取该收款单位在收款单位表中的开户行 / 账号
                var rows = _db.Raw.Select(
                    "SELECT bank,account FROM payee WHERE name=? LIMIT 1", name);
                // Only the first matching payee row is used, with column 0 as bank and column 1 as
                // account; a bank or account the user already typed is never overwritten.
                if (rows.Count > 0)
                {
                    string bank = Convert.ToString(rows[0][0]);
                    string acct = Convert.ToString(rows[0][1]);
                    // Filling under _suppress keeps MarkPayDirty from running for these writes.
                    _suppress = true;
                    if (!string.IsNullOrWhiteSpace(bank) && string.IsNullOrWhiteSpace(_pBank!.Text)) _pBank!.Text = bank;
                    if (!string.IsNullOrWhiteSpace(acct) && string.IsNullOrWhiteSpace(_pAccount!.Text)) _pAccount!.Text = acct;
                    _suppress = false;
                    // The filled boxes still reach the preview.
                    SchedulePreview();
                }
            }
            catch (Exception ex) { Util.Log("payee", ex.Message); }
        }

        /// <summary>按收款单位表刷新“收款单位”下拉，保留当前输入与光标</summary>
        void FillPayeeList()
        {
            try
            {
                // Unlike FillPayerList, this rebuilds whenever names exist, with no sameness
                // check.
                if (_pPayee.DroppedDown) return;
                // Names are the first column of up to 500 payee rows, with blank entries dropped;
                // an empty result keeps the current items.
                string[] list = _db.Payees(500).Select(x => x[0]).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                if (list.Length == 0) return;
                // 保存当前输入与光标，重建后恢复（避免 TextChanged 冲掉半截输入）
                string cur = _pPayee.Text ?? "";
                _pPayee.BeginUpdate();
                _pPayee.Items.Clear();
                _pPayee.Items.AddRange(list);
                _pPayee.EndUpdate();
                // The user's text is restored with the caret at its end, under _suppress.
                if (!string.Equals(_pPayee.Text ?? "", cur, StringComparison.Ordinal))
                {
                    _suppress = true;
                    try
                    {
                        _pPayee.Text = cur;
                        _pPayee.SelectionStart = cur.Length;
                    }
                    catch { }
                    _suppress = false;
                }
            }
            catch (Exception ex) { Util.Log("payee", ex.Message); }
        }

        void FillPurposeList(ComboBox? box)
        {
            try
            {
                // Suggestions are the reimbursement snippets from the database first (up to 300),
                // then configured purposes not already present; duplicates among the snippets are
                // kept as returned.
                if (box == null || box.DroppedDown) return;
                List<string> items = new List<string>();
                foreach (string x in _db.Snippets("reimburse", 300)) items.Add(x);
                if (_cfg.Purposes != null) foreach (string x in _cfg.Purposes) if (!items.Contains(x)) items.Add(x);
                if (items.Count == 0) return;
                string cur = box.Text ?? "";
                box.BeginUpdate();
                box.Items.Clear();
                box.Items.AddRange(items.ToArray());
                box.EndUpdate();
                if (!string.Equals(box.Text ?? "", cur, StringComparison.Ordinal))
                {
                    _suppress = true;
                    // The text is restored without moving the caret, unlike the payee and payer
                    // lists.
                    try { box.Text = cur; } catch { }
                    _suppress = false;
                }
            }
            catch (Exception ex) { Util.Log("purpose", ex.Message); }
        }

        void FillDeptList()
        {
            try
            {
                if (_rDept.DroppedDown) return;
                List<string> items = new List<string>();
                string cur = _rDept.Text;
                // Configured departments come first, then up to 60 distinct non-empty departments
                // from saved documents, ordered by dept and skipping any already listed.
                foreach (string x in _cfg.DeptList()) items.Add(x);
                foreach (object[] r in _db.Raw.Select("SELECT DISTINCT dept FROM doc WHERE dept<>'' ORDER BY dept LIMIT 60"))
                {
                    string v = Convert.ToString(r[0]);
                    if (!string.IsNullOrWhiteSpace(v) && !items.Contains(v)) items.Add(v);
                }
                // Unlike the other lists, this rebuilds even when nothing was found, leaving the
                // drop-down empty.
                _rDept.BeginUpdate();
                _rDept.Items.Clear();
                _rDept.Items.AddRange(items.ToArray());
                _rDept.EndUpdate();
                if (!string.Equals(_rDept.Text ?? "", cur ?? "", StringComparison.Ordinal))
                {
                    _suppress = true;
                    try { _rDept.Text = cur; } catch { }
                    _suppress = false;
                }
            }
            catch (Exception ex) { Util.Log("dept", ex.Message); }
        }

        /// <summary>新建单据（清空当前 tab 表单）</summary>
        public void NewDoc()
        {
            // Resets only the selected tab to defaults, then focuses the first field to fill: the
            // payee for payments, the first purpose row for reimbursements.
            string kind = _tabs.SelectedIndex == 0 ? "payment" : "reimburse";
            LoadDefaults(kind);
            if (kind == "payment") _pPayee!.Focus();
            else _itemText[0]!.Focus();
        }

        /// <summary>保存当前 tab 的单据</summary>
        public bool SaveCurrent(bool silent)
        {
            string kind = _tabs.SelectedIndex == 0 ? "payment" : "reimburse";
            DocData d = Collect(kind);
            string? err = Validate(d);
            // A validation failure shows a warning and returns false before the database is
            // touched.
            if (err != null) { Util.Warn(err); return false; }
            try
            {
                _db.SaveDoc(d);
                // 保存成功 → 刷新收款单位/付款单位下拉，把本次登记的单位纳入候选，
                // 后续录入可直接下拉选择，无需重复手输
                try { FillPayerList(); FillPayeeList(); } catch (Exception ex) { Util.Log("refill", ex.Message); }
                // Reloads the stored row by d.Id and uses it when found, so what the database
                // holds, such as DocNo, becomes the base for later Collect calls.
                DocData? fresh = _db.GetDoc(d.Id);
                if (fresh != null) d = fresh;
                // _suppress is raised while the document number box is written, so the write does
                // not count as an edit.
                _suppress = true;
                if (kind == "payment") { _payDoc = d; _payDirty = false; }
                else { _reiDoc = d; _reiDirty = false; _rDocNo!.Text = d.DocNo; }
                _status.Text = "已保存\u3000" + d.DocNo + "\u3000" + DateTime.Now.ToString("HH:mm:ss");
                _status.ForeColor = Ui.Ok;
                _suppress = false;
                SchedulePreview();
                // The return value lets SaveAndPrint stop when saving fails; an exception is
                // logged and reported, and returns false.
                DataChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex) { Util.Log("save", ex.ToString()); Util.Error("保存失败：" + ex.Message); return false; }
        }

        string? Validate(DocData d)
        {
            // Returns the first message that applies, or null when the document may be saved.
            // Checks run in the order written, so an empty payee is reported before a bad amount.
            if (d.Kind == "payment")
            {
                if (string.IsNullOrWhiteSpace(d.Payee)) return "请填写“收款单位”。";
                if (d.AmountCents <= 0) return "请填写“金额”，且金额必须大于 0。";
                // The limit is in cents: 100,000,000.00 yuan is 10,000,000,000 cents, which is
                // rejected.
                if (d.AmountCents > 9999999999L) return "金额超出单据格式上限（￥99,999,999.99）。";
                // Either a bank or an account alone is enough.
                if (string.IsNullOrWhiteSpace(d.Bank) && string.IsNullOrWhiteSpace(d.Account)) return "“开户行”与“账号”至少填写一项。";
                if (string.IsNullOrWhiteSpace(d.Reason)) return "请填写“付款原因”。";
            }
            else
            {
                if (string.IsNullOrWhiteSpace(d.Dept)) return "请填写“报销部门”。";
                // The item count comes from Collect, which drops blank rows, so an all-blank table
                // fails here.
                if (d.Items.Count == 0) return "请至少填写一行“用途”和“金额”。";
                if (d.Items.Count > 5) return "一张报销单最多 5 行明细。";
                foreach (DocItem it in d.Items)
                {
                    // The row named is the one on screen, counted past the blank rows that
                    // Collect drops.
                    if (string.IsNullOrWhiteSpace(it.Text)) return "第 " + ScreenRow(d.Items.IndexOf(it)) + " 行缺少“用途”。";
                    if (it.Cents <= 0) return "第 " + ScreenRow(d.Items.IndexOf(it)) + " 行金额必须大于 0。";
                }
            }
            return null;
        }

        /// <summary>
        /// The on-screen row (1-based) of item k: Collect keeps only the rows with text or an
        /// amount, so item k is the k-th of those rows.
        /// </summary>
        int ScreenRow(int k)
        {
            // Repeats Collect's keep rule over the five rows. With rows 2 and 4 filled, item 1 is
            // the second kept row and maps to screen row 4. If fewer than k+1 rows qualify, k+1 is
            // returned.
            int kept = 0;
            for (int i = 0; i < 5; i++)
                if (_itemText[i]!.Text.Trim().Length > 0 || Util.ToCents(Util.ParseYuan(_itemAmount[i]!.Text)) != 0)
                    if (kept++ == k) return i + 1;
            return k + 1;
        }

        /// <summary>
        /// Public entry point for printing from outside the view; it takes the same path as the
        /// toolbar button.
        /// </summary>
        public void PrintCurrent() { SaveAndPrint(); }

        void SaveAndPrint()
        {
            // Printing only follows a successful save. The document is then collected again, and
            // because SaveCurrent replaced the stored base with the saved copy, it carries the
            // saved Id.
            if (!SaveCurrent(false)) return;
            DocData d = Collect(_tabs.SelectedIndex == 0 ? "payment" : "reimburse");
            try
            {
                using (Ui.Busy(FindForm(), "正在发送到打印机…"))
                {
                    // The print is logged against that Id, with the configured printer and copies,
                    // before the job is sent.
                    _db.LogPrint(d.Id, _cfg.DefaultPrinter, _cfg.Copies, false);
                    // An empty configured printer falls back to the system default printer name.
                    string printer = string.IsNullOrWhiteSpace(_cfg.DefaultPrinter)
                        ? Printing.DefaultPrinterName() : _cfg.DefaultPrinter;
                    PrintOptions opts = PrintProfiles.MakeOptions(_cfg, printer, _cfg.Copies);
                    // Printing takes a list and a selector that picks each document's layout by
                    // kind, the same selector ShowPreview uses.
                    PrintResult res = Printing.Print(new List<DocData> { d },
                        doc => doc.Kind == "reimburse" ? (object)_reiLayout : _payLayout, opts);
                    // A failed result shows its message as a warning. Success adds the A4 notice
                    // and any warning text to the message.
                    if (!res.Ok) { Util.Warn(res.Message); return; }
                    string msg = res.Message;
                    if (res.UsedA4Fallback)
                        msg += "\n\n提示：当前为 A4 横向模式，240×140mm 版面已在 A4 上居中 1:1 输出。";
                    if (!string.IsNullOrEmpty(res.Warning)) msg += "\n\n提示：" + res.Warning;
                    Util.Info(msg);
                }
            }
            catch (Exception ex) { Util.Error("打印失败：" + ex.Message); }
        }

        public void ShowPreview()
        {
            // Collects without validating or saving, so unsaved and incomplete forms can be
            // previewed.
            DocData d = Collect(_tabs.SelectedIndex == 0 ? "payment" : "reimburse");
            List<DocData> docs = new List<DocData> { d };
            using (PreviewForm pf = new PreviewForm(docs,
                doc => doc.Kind == "reimburse" ? (object)_reiLayout : _payLayout, _cfg, "打印预览"))
                pf.ShowDialog(FindForm());
        }

        public void RefreshData()
        {
            try
            {
                // Rebuilds both unit drop-downs and renders immediately instead of through the
                // timer; errors are only logged.
                FillPayerList();
                FillPayeeList();
                UpdatePreview();
                _status.Text = "已刷新 " + DateTime.Now.ToString("HH:mm:ss");
                _status.ForeColor = Ui.Sub;
            }
            catch (Exception ex) { Util.Log("entry-refresh", ex.Message); }
        }

        void ImportXlsx()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*",
                Title = "选择要导入的 xlsx 文件",
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    ImportResult res;
                    // The parser is chosen by the selected tab. Parsing runs inside the busy
                    // scope, and the preview dialog decides what gets stored.
                    bool isPayment = _tabs.SelectedIndex == 0;
                    using (Ui.Busy(FindForm(), "正在解析 Excel…"))
                    {
                        res = isPayment
                            ? ImportService.ParsePayment(dlg.FileName, _cfg)
                            : ImportService.ParseReimburse(dlg.FileName, _cfg);
                    }
                    using (ImportPreviewForm pv = new ImportPreviewForm(res, isPayment, _db))
                    {
                        // Only an OK result raises DataChanged and reports the dialog's imported
                        // count; the form on screen is left unchanged.
                        if (pv.ShowDialog(FindForm()) == DialogResult.OK)
                        {
                            DataChanged?.Invoke(this, EventArgs.Empty);
                            Util.Info("已导入 " + pv.ImportedCount + " 张单据。可在“数据档案”中查看或批量打印。");
                        }
                    }
                }
                catch (Exception ex) { Util.Log("import", ex.ToString()); Util.Error("导入失败：" + ex.Message); }
            }
        }

        void CopyLast()
        {
            string kind = _tabs.SelectedIndex == 0 ? "payment" : "reimburse";
            try
            {
                // Copies the one document ListDocs returns for this kind with Limit 1.
                List<DocData> last = _db.ListDocs(new DocFilter { Kind = kind, Limit = 1 });
                if (last.Count == 0) { Util.Info("暂无可复制的历史单据。"); return; }
                DocData d = _db.GetDoc(last[0].Id);
                // Clearing Id and DocNo makes the copy a new unsaved document. The date, status,
                // print history and timestamps are reset, so only the content carries over.
                d.Id = 0; d.DocNo = ""; d.DocDate = DateTime.Today;
                d.Status = "draft"; d.PrintCount = 0; d.LastPrintedAt = "";
                d.CreatedAt = ""; d.UpdatedAt = "";
                // LoadDoc switches to the copy's tab and clears the dirty flag.
                LoadDoc(d);
            }
            catch (Exception ex) { Util.Error("复制失败：" + ex.Message); }
        }

        /// <summary>
        /// Same tab-to-kind mapping as the rest of the view: index 0 is payment, anything else is
        /// reimburse.
        /// </summary>
        public string ActiveKind => _tabs.SelectedIndex == 0 ? "payment" : "reimburse";

        /// <summary>重新加载模板（模板分栏保存后刷新预览底版）</summary>
        public void ReloadTemplates()
        {
            PaymentLayout pay = TemplateStore.LoadPayment();
            ReimburseLayout rei = TemplateStore.LoadReimburse();
            // New layouts are copied into the existing objects because the fields are readonly;
            // any code holding those instances sees the new values.
            CopyLayout(_payLayout, pay);
            CopyLayout(_reiLayout, rei);
            SchedulePreview();
        }

        static void CopyLayout(PaymentLayout dst, PaymentLayout src)
        {
            // Copies every public field by reflection except Style and Methods. Style is copied
            // field by field into the destination's own FormStyle object, while Methods is
            // assigned by reference, so dst and src then share it. The check boxes built in
            // BuildPaymentPanel are not rebuilt here.
            foreach (var f in typeof(PaymentLayout).GetFields())
            {
                if (f.Name == "Style" || f.Name == "Methods") continue;
                f.SetValue(dst, f.GetValue(src));
            }
            foreach (var f in typeof(FormStyle).GetFields()) f.SetValue(dst.Style, f.GetValue(src.Style));
            dst.Methods = src.Methods;
        }
        static void CopyLayout(ReimburseLayout dst, ReimburseLayout src)
        {
            // Same copy for reimbursement layouts, with only Style handled separately.
            foreach (var f in typeof(ReimburseLayout).GetFields())
            {
                if (f.Name == "Style") continue;
                f.SetValue(dst, f.GetValue(src));
            }
            foreach (var f in typeof(FormStyle).GetFields()) f.SetValue(dst.Style, f.GetValue(src.Style));
        }

        /// <summary>当前 tab 是否有未保存修改</summary>
        public bool HasUnsaved => _tabs.SelectedIndex == 0 ? _payDirty : _reiDirty;

        /// <summary>在对应 tab 载入一张已有单据（用于批量修改场景）</summary>
        public void OpenDoc(DocData d)
        {
            if (d == null) return;
            // Reads the latest stored copy by Id and falls back to the passed object when the
            // database returns none; null input is ignored.
            DocData? fresh = _db.GetDoc(d.Id);
            LoadDoc(fresh ?? d);
        }
    }
}

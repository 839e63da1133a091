/*
 * Builds the document archive screen: a filter bar and an action bar above a horizontal split,
 * with the document list in the upper panel and a preview of the selected document in the lower
 * one. Query turns the filter controls into a DocFilter and loads the rows from AppDb into _rows
 * and the grid; each grid row's Tag holds its DocData. Every action reads its targets back from
 * those Tags or, for the whole result, from _rows. Previews, printing and PDF export reload each
 * document by id through GetDoc and pair it with the payment or reimbursement layout from
 * TemplateStore according to its Kind. Actions that change the database end by calling Query
 * again, so the grid, the totals and the preview reflect the change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>单据档案：按时间 / 类型 / 关键字查询、预览、进入编辑打印、批量打印、删除、导出 Excel。</summary>
    public class ArchiveView : UserControl
    {
        /// <summary>
        /// Supplies the default printer, the copy count and the print options for direct printing,
        /// and is passed to PreviewForm.
        /// </summary>
        private readonly AppConfig _cfg;
        private readonly AppDb _db;
        private ComboBox _kind;
        private ComboBox _status;
        private DateTimePicker _from, _to;
        private FieldBox _kw;
        private DataGridView _grid;
        private PictureBox _preview;
        private Label _count;
        private Label _empty, _previewEmpty;
        private SplitContainer _split;
        /// <summary>
        /// Rows of the last successful Query, in grid order. Batch print and PDF export fall back
        /// to this list when nothing is selected, and Excel export always uses it.
        /// </summary>
        private List<DocData> _rows = new List<DocData>();

        /// <summary>
        /// Raised with the id of the first selected document when the user asks to view or edit it.
        /// This control opens no editor itself, so a subscriber has to handle it.
        /// </summary>
        public event Action<long> OpenRequested;

        public ArchiveView(AppConfig cfg, AppDb db)
        {
            _cfg = cfg; _db = db;
            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;
            Font = Ui.F9;
            AutoScaleMode = AutoScaleMode.None;

            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Ui.Bg, SplitterWidth = Ui.S(8), BorderStyle = BorderStyle.None };
            Controls.Add(_split);
            // The panels are built before the bars, and all four builders run before Query at the
            // end of the constructor, because Query touches the grid, the preview, the count label
            // and every filter control.
            BuildPreviewPanel();
            BuildGridPanel();

            BuildActionBar();
            BuildFilterBar();

            // 保证列表在主要工作区（约 50%），避免内容区过矮。
            _split.SizeChanged += (s, e) => FitSplit();
            // FitSplit also runs on load and on resizes of the whole control, not only when the
            // split itself changes size. Its height cache turns repeated calls for the same height
            // into an early return.
            Load += (s, e) => FitSplit();
            Resize += (s, e) => FitSplit();

            // Replaces the three-month default set in BuildFilterBar, so the first query starts
            // from January 1 of the current year, the same start ResetFilter uses.
            _from.Value = new DateTime(DateTime.Today.Year, 1, 1);
            Query();
        }

        /// <summary>
        /// Last split height that FitSplit acted on; -1 lets the first eligible height through. It
        /// is stored before the distance checks, so a height whose computed distance is rejected is
        /// not tried again until the height changes.
        /// </summary>
        private int _lastSplitH = -1;

        /// <summary>
        /// Places the splitter at about half the height, giving the list at least S(220) and at
        /// most S(360) while leaving the preview at least S(160).
        /// </summary>
        private void FitSplit()
        {
            // Any exception here is swallowed. Setting SplitterDistance can throw when the value
            // conflicts with the panels' size limits during layout.
            try
            {
                int h = _split.Height;
                // Splits of S(260) or less are left alone.
                if (h <= Ui.S(260)) return;
                if (h == _lastSplitH) return;
                _lastSplitH = h;

                // 上列表下预览：列表至少 Ui.S(220)，预览尽量不少于 Ui.S(160)
                int dist = Math.Max(Ui.S(220), Math.Min(Ui.S(360), (int)(h * 0.50)));
                // With Ui.S(x) taken as x, h = 600 gives min(360, 300) = 300, raised to at least
                // 220 and capped at 600 - 160 = 440, so 300. h = 1000 gives 360. h = 300 gives
                // 220, capped to 140, which fails the next check.
                dist = Math.Min(dist, h - Ui.S(160));
                if (dist < Ui.S(160)) return;
                // A change of S(6) or less is skipped, so small resizes do not move the splitter.
                if (Math.Abs(_split.SplitterDistance - dist) <= Ui.S(6)) return;
                _split.SplitterDistance = dist;
            }
            catch { /* ignore */ }
        }

        private void BuildFilterBar()
        {
            WrapBar bar = new WrapBar();
            _kind = Ui.Combo(118, false);
            // The item order matters: Query maps index 1 to payment, index 2 to reimburse, and
            // index 0 to no kind filter.
            _kind.Items.AddRange(new object[] { "全部", "付款申请单", "费用报销单" });
            _kind.SelectedIndex = 0;
            bar.Add(Ui.Group("类型", _kind));
            _from = Ui.Date(DateTime.Today.AddMonths(-3), 126);
            bar.Add(Ui.Group("日期", _from));
            Label tilde = new Label { Text = "至", AutoSize = true, ForeColor = Ui.Sub };
            tilde.Margin = new Padding(Ui.S(-2), Ui.S(9), Ui.S(8), 0);
            bar.Add(tilde);
            _to = Ui.Date(DateTime.Today, 126);
            bar.Add(Ui.Group("", _to));
            _status = Ui.Combo(110, false);
            _status.Items.Add("全部");
            // The status items follow DocStatus.All after the leading 全部 entry, which is why Query
            // subtracts one from the selected index.
            foreach (string s in DocStatus.All) _status.Items.Add(DocStatus.Name(s));
            _status.SelectedIndex = 0;
            bar.Add(Ui.Group("状态", _status));
            _kw = Ui.Text(220, "");
            // Enter in the keyword box runs the query. SuppressKeyPress keeps the key from
            // reaching the text box.
            _kw.Inner.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Query(); } };
            bar.Add(Ui.Group("关键字", _kw));
            Button query = Ui.Primary("查询", delegate { Query(); }, 76);
            query.Margin = new Padding(0, 0, Ui.S(8), Ui.S(6));
            bar.Add(query);
            // ResetFilter does not query by itself, so the reset button runs Query afterwards.
            Button reset = Ui.Secondary("重置", delegate { ResetFilter(); Query(); }, 68);
            bar.Add(reset);
            Controls.Add(bar);
        }

        private void BuildActionBar()
        {
            WrapBar bar = new WrapBar();
            Button open = Ui.Secondary("查看/修改", delegate { OpenSelected(); }, 96);
            Button del = Ui.Danger("删除", delegate { DeleteSelected(); }, 66);
            Button stat = Ui.Secondary("改状态", delegate { ChangeStatus(); }, 78);
            Button printb = Ui.Primary("批量打印", delegate { BatchPrint(); }, 96);
            Button pv = Ui.Secondary("打印预览", delegate { PreviewPrint(); }, 88);
            Button exp = Ui.Secondary("导出 Excel", delegate { ExportExcel(); }, 96);
            Button blank = Ui.Secondary("空白单据打印", delegate { PrintBlank(); }, 108);
            Button pdf = Ui.Secondary("导出 PDF", delegate { ExportPdf(); }, 88);
            Button fill = Ui.Secondary("填充测试数据", delegate { FillTestData(); }, 108);
            // Each button gets the same right and bottom margin, so the WrapBar spaces them evenly
            // when it wraps.
            foreach (Control c in new Control[] { open, del, stat, printb, pv, exp, blank, pdf, fill })
            {
                c.Margin = new Padding(0, 0, Ui.S(8), Ui.S(6));
                bar.Add(c);
            }
            // Filled by Query with the row count and the summed amount of the current result.
            _count = new Label { Text = "", AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F9, Margin = new Padding(Ui.S(2), Ui.S(9), 0, 0), BackColor = Color.Transparent };
            bar.Add(_count);
            Controls.Add(bar);
        }

        private void BuildGridPanel()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = Ui.SP(14, 12, 14, 4) };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Card, Padding = Ui.SP(1) };
            // Draws a one-pixel border just inside the card; subtracting one from the width and
            // height keeps the right and bottom edges visible. Errors while painting are ignored.
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); } catch { }
            };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            Ui.StyleGrid(_grid);
            // Columns are defined by hand, and Query fills each row as an object array in exactly
            // this column order.
            _grid.AutoGenerateColumns = false;
            _grid.Columns.Add(Col("date", "日期", 92, 9, DataGridViewContentAlignment.MiddleCenter));
            _grid.Columns.Add(Col("kind", "类型", 60, 7, DataGridViewContentAlignment.MiddleCenter));
            _grid.Columns.Add(Col("no", "单号", 124, 15, DataGridViewContentAlignment.MiddleLeft));
            _grid.Columns.Add(Col("payee", "收款单位 / 部门", 132, 19, DataGridViewContentAlignment.MiddleLeft));
            _grid.Columns.Add(Col("summary", "摘要", 132, 21, DataGridViewContentAlignment.MiddleLeft));
            _grid.Columns.Add(Col("amount", "金额", 96, 11, DataGridViewContentAlignment.MiddleRight));
            _grid.Columns.Add(Col("status", "状态", 62, 7, DataGridViewContentAlignment.MiddleCenter));
            _grid.Columns.Add(Col("prints", "打印", 52, 4, DataGridViewContentAlignment.MiddleCenter));
            // Header double-clicks report RowIndex -1 and are ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenSelected(); };
            // Every selection change re-renders the preview, including the selections that happen
            // while Query adds rows.
            _grid.SelectionChanged += delegate { ShowSelectedPreview(); };
            card.Controls.Add(_grid);
            _empty = Ui.EmptyOverlay(card, "当前条件下没有单据。\r\n可放宽日期范围，或点“填充测试数据”体验示例。");
            host.Controls.Add(card);
            _split.Panel1.Controls.Add(host);
        }

        private void BuildPreviewPanel()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Padding = Ui.SP(14, 8, 14, 14) };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Card, Padding = Ui.SP(10) };
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); } catch { }
            };
            // Zoom scales the rendered page to fit the box while keeping its aspect ratio.
            _preview = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom };
            card.Controls.Add(_preview);
            _previewEmpty = Ui.EmptyOverlay(card, "选择上方单据即可在此查看版面预览");
            host.Controls.Add(card);
            _split.Panel2.Controls.Add(host);
        }

        /// <summary>
        /// Creates a read-only, unsortable text column whose width and minimum width are both the
        /// scaled w, so it cannot be dragged narrower than its starting width. fillW sets its share
        /// of the width when the grid fills horizontally.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string name, string head, int w, int fillW, DataGridViewContentAlignment align)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = head,
                Width = Ui.S(w),
                MinimumWidth = Ui.S(w),
                FillWeight = fillW,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = align },
            };
        }

        /// <summary>
        /// Returns every filter to its startup state; the caller has to run Query to apply it.
        /// </summary>
        private void ResetFilter()
        {
            _kind.SelectedIndex = 0; _status.SelectedIndex = 0; _kw.Text = "";
            _from.Value = new DateTime(DateTime.Today.Year, 1, 1); _to.Value = DateTime.Today;
        }

        public void Query()
        {
            // Dates are passed without their time part, the keyword is trimmed, and at most 3000
            // rows are requested.
            DocFilter f = new DocFilter { From = _from.Value.Date, To = _to.Value.Date, Keyword = _kw.Text.Trim(), Limit = 3000 };
            if (_kind.SelectedIndex == 1) f.Kind = "payment";
            else if (_kind.SelectedIndex == 2) f.Kind = "reimburse";
            // Example: selected index 2 picks DocStatus.All[1], because index 0 is 全部.
            if (_status.SelectedIndex > 0) f.Status = DocStatus.All[_status.SelectedIndex - 1];
            try
            {
                // _rows is replaced only when ListDocs returns. If it throws, the grid and _rows
                // keep the previous result.
                _rows = _db.ListDocs(f);
                _grid.SuspendLayout();
                _grid.Rows.Clear();
                foreach (DocData d in _rows)
                {
                    // Payment rows show the payee and the reason; other kinds show the department
                    // and the first four item texts. Both summaries are cut by Util.Elide at 40.
                    int i = _grid.Rows.Add(new object[]
                    {
                        d.DocDate.ToString("yyyy-MM-dd"), DocKind.ShortName(d.Kind), d.DocNo,
                        d.Kind == "payment" ? d.Payee : d.Dept,
                        d.Kind == "payment" ? Util.Elide(d.Reason, 40) : Util.Elide(JoinItems(d), 40),
                        Util.Yuan(d.AmountCents), DocStatus.Name(d.Status), d.PrintCount
                    });
                    // Every action and the preview read the document back from this Tag, so it
                    // must be set for each row.
                    _grid.Rows[i].Tag = d;
                }
                _grid.ResumeLayout();
                // Sums AmountCents over all rows. Rows of 12,345 and 5,000 cents pass 17,345 to
                // Util.Yuan.
                _count.Text = "共 " + _rows.Count + " 张，合计 " + Util.Yuan(_rows.Sum(r => r.AmountCents)) + " 元";
                // The first row is selected as it is added, before its Tag is set, so its
                // preview is rendered here through ShowSelectedPreview.
                if (_grid.Rows.Count > 0) { _grid.Rows[0].Selected = true; ShowSelectedPreview(); }
                else
                {
                    ClearPreview();
                }
                // The overlays are null-checked because they come from Ui.EmptyOverlay; the list
                // hint shows only when no row was returned.
                if (_empty != null) _empty.Visible = _grid.Rows.Count == 0;
                if (_previewEmpty != null) _previewEmpty.Visible = _grid.SelectedRows.Count == 0;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log; the user sees only its message.
                Util.Log("archive", ex.ToString());
                Util.Error("查询失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Joins the texts of at most the first four items with 、; an empty item list gives an
        /// empty string.
        /// </summary>
        private static string JoinItems(DocData d)
        {
            return string.Join("、", d.Items.Select(i => i.Text).Take(4).ToArray());
        }

        /// <summary>
        /// Renders the first selected row's document into the preview box, sizing the resolution to
        /// the box.
        /// </summary>
        private void ShowSelectedPreview()
        {
            if (_grid.SelectedRows.Count == 0)
            {
                ClearPreview();
                return;
            }
            DocData d = _grid.SelectedRows[0].Tag as DocData;
            // A row without a Tag, such as the first row at the moment it is added, leaves the
            // current preview as it is.
            if (d == null) return;
            try
            {
                if (_previewEmpty != null) _previewEmpty.Visible = false;
                // Reloads the full document by id; if GetDoc returns null, the list row's own data
                // is rendered instead.
                DocData full = _db.GetDoc(d.Id) ?? d;
                // The box size is floored at 200 by 120 pixels, so a collapsed panel still yields
                // a usable resolution.
                int w = Math.Max(200, _preview.ClientSize.Width);
                int hpx = Math.Max(120, _preview.ClientSize.Height);
                // Takes the smaller of the two ratios so that a 240 by 140 mm page fits both ways
                // inside the box less 12 pixels, then clamps the result to 70–200 dpi.
                double dpi = Math.Min((w - 12) / Units.MmToInch(240), (hpx - 12) / Units.MmToInch(140));
                dpi = Math.Max(70, Math.Min(200, dpi));
                // The new image is assigned before the old one is disposed, so the box never holds
                // a disposed image.
                Image prev = _preview.Image;
                _preview.Image = PageRender.Render(full.Kind, LayoutOf(full.Kind), full, dpi);
                if (prev != null) prev.Dispose();
            }
            // A page that cannot be drawn leaves no earlier page standing in for it.
            catch (Exception ex) { Util.Log("archive-preview", ex.Message); ClearPreview(); }
        }

        /// <summary>Empties the preview, releasing the page shown, and shows the hint.</summary>
        private void ClearPreview()
        {
            // Follows the same order as the preview: detach the image first, then dispose it.
            Image prev = _preview.Image;
            _preview.Image = null;
            if (prev != null) prev.Dispose();
            if (_previewEmpty != null) _previewEmpty.Visible = true;
        }

        /// <summary>
        /// Any kind other than reimburse gets the payment layout. Both layouts are returned as
        /// object, the type PageRender and the print resolvers take.
        /// </summary>
        private object LayoutOf(string kind)
        {
            return kind == "reimburse" ? (object)TemplateStore.LoadReimburse() : TemplateStore.LoadPayment();
        }

        /// <summary>
        /// Collects the DocData from the selected rows' Tags, skipping rows without one, in
        /// SelectedRows order.
        /// </summary>
        private List<DocData> SelectedDocs()
        {
            List<DocData> list = new List<DocData>();
            foreach (DataGridViewRow r in _grid.SelectedRows) if (r.Tag is DocData) list.Add((DocData)r.Tag);
            return list;
        }

        /// <summary>
        /// Sets one status on the selected documents or, when none are selected, on every listed
        /// document, after the user picks it in StatusPickForm.
        /// </summary>
        private void ChangeStatus()
        {
            try
            {
                List<long> ids = new List<long>();
                foreach (DataGridViewRow r in _grid.SelectedRows)
                {
                    DocData d = r.Tag as DocData;
                    if (d != null) ids.Add(d.Id);
                }

                bool scoped = ids.Count > 0;
                // With nothing selected, every row in the grid becomes a target, which is at most
                // the 3000 rows Query loaded.
                if (!scoped)
                {
                    foreach (DataGridViewRow r in _grid.Rows)
                    {
                        DocData d = r.Tag as DocData;
                        if (d != null) ids.Add(d.Id);
                    }
                }

                if (ids.Count == 0)
                {
                    Util.Warn("当前列表没有单据。");
                    return;
                }

                // The dialog is told how many documents it will change.
                using (StatusPickForm dlg = new StatusPickForm(ids.Count))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // The message reports the count SetStatus returns, not ids.Count.
                    int n = _db.SetStatus(ids, dlg.SelectedStatus);
                    // Requeried before the message, so the grid already shows the new statuses.
                    Query();
                    Util.Info("已更新 " + n + " 张单据的状态为：" + DocStatus.Name(dlg.SelectedStatus));
                }
            }
            catch (Exception ex)
            {
                Util.Error("修改状态失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Only the first selected row is opened, even when several are selected.
        /// </summary>
        private void OpenSelected()
        {
            if (_grid.SelectedRows.Count == 0) return;
            DocData d = _grid.SelectedRows[0].Tag as DocData;
            if (d != null && OpenRequested != null) OpenRequested.Invoke(d.Id);
        }

        /// <summary>
        /// Deletes the selected documents after a confirmation that gives their count; it does
        /// nothing without a selection.
        /// </summary>
        private void DeleteSelected()
        {
            List<DocData> sel = SelectedDocs();
            if (sel.Count == 0) { Util.Warn("请先选择要删除的单据。"); return; }
            if (!Util.Confirm("确定删除选中的 " + sel.Count + " 张单据吗？\n删除后不可恢复（可在 backup 目录中找回历史备份）。")) return;
            try
            {
                // The busy indicator covers only the delete, and Query runs after it closes.
                using (Ui.Busy(FindForm(), "正在删除…"))
                    _db.DeleteDocs(sel.Select(d => d.Id));
                Query();
            }
            catch (Exception ex) { Util.Error("删除失败：" + ex.Message); }
        }

        /// <summary>
        /// Reloads each document by id and drops any id for which GetDoc returns null, so the
        /// result can be shorter than src.
        /// </summary>
        private List<DocData> LoadFull(List<DocData> src)
        {
            List<DocData> full = new List<DocData>();
            foreach (DocData d in src)
            {
                DocData f = _db.GetDoc(d.Id);
                if (f != null) full.Add(f);
            }
            return full;
        }

        /// <summary>
        /// Prints the selection or, after a confirmation, the whole current result, either through
        /// a preview or straight to the printer.
        /// </summary>
        public void BatchPrint()
        {
            List<DocData> sel = SelectedDocs();
            if (sel.Count == 0)
            {
                if (_rows.Count == 0) { Util.Warn("当前没有可打印的单据。"); return; }
                if (!Util.Confirm("未选择单据，是否打印当前查询结果的全部 " + _rows.Count + " 张？")) return;
                // sel now refers to the _rows list itself.
                sel = _rows;
            }
            // More than 100 documents need a second confirmation.
            if (sel.Count > 100 && !Util.Confirm("即将连续打印 " + sel.Count + " 张单据，确认继续？")) return;

            List<DocData> docs;
            using (Ui.Busy(FindForm(), "正在准备打印数据…")) docs = LoadFull(sel);
            // The layouts are loaded once here and picked per document by resolve.
            PaymentLayout pay = TemplateStore.LoadPayment();
            ReimburseLayout rei = TemplateStore.LoadReimburse();
            Func<DocData, object> resolve = delegate(DocData d) { return d.Kind == "reimburse" ? (object)rei : pay; };

            // A single document goes straight to the preview without asking. For several, Yes
            // previews and No prints directly. The preview path returns without logging prints or
            // requerying here.
            if (sel.Count == 1 || Util.Confirm("是否先预览？\n\n是：先预览再打印\n否：直接发送到打印机"))
            {
                using (PreviewForm pv = new PreviewForm(docs, resolve, _cfg, "批量打印预览 (" + docs.Count + " 张)"))
                    pv.ShowDialog(FindForm());
                return;
            }

            // A blank configured printer falls back to the system default printer.
            string printer = string.IsNullOrWhiteSpace(_cfg.DefaultPrinter) ? Printing.DefaultPrinterName() : _cfg.DefaultPrinter;
            // The copy count comes from the configuration.
            PrintOptions opt = PrintProfiles.MakeOptions(_cfg, printer, _cfg.Copies);
            PrintResult r;
            using (Ui.Busy(FindForm(), "正在发送到打印机…")) r = Printing.Print(docs, resolve, opt);
            if (!r.Ok) { Util.Warn(r.Message); return; }
            // Prints are logged only after Print reports success, one entry per loaded document.
            // Query then refreshes the grid, including its print column.
            foreach (DocData d in docs) _db.LogPrint(d.Id, opt.PrinterName, opt.Copies, true);
            Query();
            string msg = "已发送 " + docs.Count + " 张单据到打印机：" + opt.PrinterName;
            if (!string.IsNullOrEmpty(r.Warning)) msg += "\n\n提示：" + r.Warning;
            Util.Info(msg);
        }

        /// <summary>
        /// Unlike batch print, it needs an explicit selection and never falls back to the whole
        /// result.
        /// </summary>
        public void PreviewPrint()
        {
            List<DocData> sel = SelectedDocs();
            if (sel.Count == 0) { Util.Warn("请先选择单据。"); return; }
            List<DocData> docs = LoadFull(sel);
            PaymentLayout pay = TemplateStore.LoadPayment();
            ReimburseLayout rei = TemplateStore.LoadReimburse();
            using (PreviewForm pv = new PreviewForm(docs, delegate(DocData d) { return d.Kind == "reimburse" ? (object)rei : pay; }, _cfg, "打印预览"))
                pv.ShowDialog(FindForm());
        }

        /// <summary>
        /// Asks for a blank form type and a count in a modal dialog, then prints that many empty
        /// documents.
        /// </summary>
        private void PrintBlank()
        {
            using Form dlg = new Form
            {
                Text = "打印空白单据",
                Width = Ui.S(400), Height = Ui.S(232),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = Color.White, Font = Ui.F9, ShowInTaskbar = false
            };
            // rb1 starts checked, so payment is the default; afterwards only rb2 is inspected.
            RadioButton rb1 = new RadioButton { Text = "付款申请单（空白）", Left = Ui.S(24), Top = Ui.S(20), AutoSize = true, Checked = true, Font = Ui.F9 };
            RadioButton rb2 = new RadioButton { Text = "费用报销单（空白）", Left = Ui.S(24), Top = Ui.S(52), AutoSize = true, Font = Ui.F9 };
            Label cl = new Label { Text = "打印份数", Left = Ui.S(24), Top = Ui.S(92), AutoSize = true, ForeColor = Ui.Sub };
            // The count is limited to 1–99.
            NumericUpDown cnt = new NumericUpDown
            {
                Left = Ui.S(110), Top = Ui.S(88), Width = Ui.S(80),
                Minimum = 1, Maximum = 99, Value = 1, Font = Ui.F10,
                BorderStyle = BorderStyle.FixedSingle,
            };
            dlg.Controls.Add(rb1); dlg.Controls.Add(rb2); dlg.Controls.Add(cl); dlg.Controls.Add(cnt);
            // Setting DialogResult before Close is what makes ShowDialog return OK.
            Button ok = Ui.Primary("打印", delegate { dlg.DialogResult = DialogResult.OK; dlg.Close(); }, 88);
            ok.Left = Ui.S(196); ok.Top = Ui.S(140);
            dlg.Controls.Add(ok);
            Button cancel = Ui.Secondary("取消", delegate { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); }, 88);
            cancel.Left = Ui.S(292); cancel.Top = Ui.S(140);
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

            string kind = rb2.Checked ? "reimburse" : "payment";
            List<DocData> docs = new List<DocData>();
            // Copies are made as that many blank DocData pages, each dated today with status
            // draft, while the print options below ask for one copy.
            for (int i = 0; i < (int)cnt.Value; i++) docs.Add(new DocData { Kind = kind, DocDate = DateTime.Today, Status = "draft" });
            PaymentLayout pay = TemplateStore.LoadPayment();
            ReimburseLayout rei = TemplateStore.LoadReimburse();
            string printer = string.IsNullOrWhiteSpace(_cfg.DefaultPrinter) ? Printing.DefaultPrinterName() : _cfg.DefaultPrinter;
            PrintOptions opt = PrintProfiles.MakeOptions(_cfg, printer, 1);
            PrintResult r;
            using (Ui.Busy(FindForm(), "正在发送空白单据…"))
                r = Printing.Print(docs, delegate(DocData d) { return d.Kind == "reimburse" ? (object)rei : pay; }, opt);
            // The blank documents are never stored, so nothing is logged and Query is not run
            // again.
            if (!r.Ok) { Util.Warn(r.Message); return; }
            string msg = "已发送空白单据到打印机。";
            if (!string.IsNullOrEmpty(r.Warning)) msg += "\n\n提示：" + r.Warning;
            Util.Info(msg);
        }

        /// <summary>
        /// Asks for confirmation, writes 48 demo documents through Seed.SeedDemo, then requeries
        /// and reports the count it returns.
        /// </summary>
        private void FillTestData()
        {
            if (!Util.Confirm("将向数据库写入约 48 张测试单据（付款申请单 / 费用报销单，跨近 12 个月），用于试用与报表演示。\n\n确认导入吗？")) return;
            try
            {
                int n;
                using (Ui.Busy(FindForm(), "正在生成测试数据…"))
                    n = Seed.SeedDemo(_db, 48);
                Query();
                Util.Info("已生成 " + n + " 张测试单据。");
            }
            catch (Exception ex) { Util.Error("生成测试数据失败：" + ex.Message); }
        }

        private void ExportPdf()
        {
            List<DocData> sel = SelectedDocs();
            if (sel.Count == 0) sel = _rows;   // 未选则导出当前查询结果全部（与"批量打印"保持一致）
            if (sel.Count == 0) { Util.Warn("没有可导出的单据。"); return; }
            List<DocData> docs = LoadFull(sel);
            // If no document could be reloaded, the list rows themselves are exported.
            if (docs.Count == 0) { docs = sel; }

            // The default file name carries the current date and time down to the minute.
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "PDF 文件 (*.pdf)|*.pdf",
                FileName = "单据-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".pdf",
                InitialDirectory = Util.ExportDir,
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    PaymentLayout pay = TemplateStore.LoadPayment();
                    ReimburseLayout rei = TemplateStore.LoadReimburse();
                    PrintResult r;
                    using (Ui.Busy(FindForm(), "正在导出 PDF…"))
                        r = Printing.ExportPdf(dlg.FileName, docs, delegate(DocData d) { return d.Kind == "reimburse" ? (object)rei : pay; });
                    if (!r.Ok) { Util.Warn(r.Message); return; }
                    // Offers to open the exported file; declining only skips opening it.
                    if (Util.Confirm(r.Message + "\n\n是否打开文件所在目录？")) Util.TryOpenFile(dlg.FileName);
                }
                catch (Exception ex) { Util.Error("导出 PDF 失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Exports the whole current result in _rows, ignoring the selection, as a detail sheet and
        /// a summary sheet.
        /// </summary>
        private void ExportExcel()
        {
            if (_rows.Count == 0) { Util.Warn("没有可导出的数据。"); return; }
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "单据档案-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xlsx",
                InitialDirectory = Util.ExportDir,
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    using (Ui.Busy(FindForm(), "正在导出 Excel…"))
                    {
                        // Headers, Widths and each row array are all 18 entries long and must stay
                        // aligned.
                        XlsxWriter.Sheet s = new XlsxWriter.Sheet { Name = "单据明细", Headers = new List<string> { "日期", "类型", "单号", "字号", "收款单位/部门", "账号", "开户行", "付款方式", "摘要/用途", "金额", "附件", "页数", "原借款", "应退余款", "状态", "制单", "打印次数", "最后打印" }, Widths = new[] { 12, 12, 16, 8, 30, 24, 24, 12, 36, 12, 8, 8, 12, 12, 10, 10, 10, 18 } };
                        // Amounts are converted from cents to yuan as decimals rounded to two
                        // places, so 123456 cents becomes 1234.56. The | separators in the payment
                        // method are replaced with 、.
                        foreach (DocData d in _rows)
                            s.Rows.Add(new object[] {
                            d.DocDate, DocKind.Name(d.Kind), d.DocNo, d.FormNo, d.Kind == "payment" ? d.Payee : d.Dept,
                            d.Account, d.Bank, d.Method.Replace("|", "、"), d.Kind == "payment" ? d.Reason : JoinItems(d),
                            Math.Round((decimal)d.AmountCents / 100m, 2), d.AttachCount, d.Pages,
                            Math.Round((decimal)d.LoanCents / 100m, 2), Math.Round((decimal)d.RefundCents / 100m, 2),
                            DocStatus.Name(d.Status), d.MadeBy, d.PrintCount, d.LastPrintedAt });
                        // One summary row per Kind, in the order GroupBy first meets each kind in
                        // _rows.
                        XlsxWriter.Sheet sum = new XlsxWriter.Sheet { Name = "汇总", Headers = new List<string> { "类型", "张数", "金额合计" }, Widths = new[] { 18, 10, 16 } };
                        foreach (var g in _rows.GroupBy(r => r.Kind))
                            sum.Rows.Add(new object[] { DocKind.Name(g.Key), g.Count(), Math.Round((decimal)g.Sum(x => x.AmountCents) / 100m, 2) });
                        // The closing total row counts and sums every row, so it equals the sum of
                        // the kind rows above.
                        sum.Rows.Add(new object[] { "合计", _rows.Count, Math.Round((decimal)_rows.Sum(x => x.AmountCents) / 100m, 2) });
                        XlsxWriter.Write(dlg.FileName, new[] { s, sum });
                    }
                    Util.Info("已导出：" + dlg.FileName);
                    // The file is opened only after a successful write; a failure goes to the
                    // catch below instead.
                    Util.TryOpenFile(dlg.FileName);
                }
                catch (Exception ex) { Util.Error("导出失败：" + ex.Message); }
            }
        }
    }
}

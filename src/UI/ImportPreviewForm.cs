/*
 * Shows the rows parsed from an import as a checkable grid and saves only the rows the user leaves
 * ticked. The constructor builds a header with counts, the grid and a button bar, then FillGrid
 * adds one grid row per ImportRow and stores that ImportRow in the row's Tag. SetAll and DoImport
 * read the Tag back, so ticking and saving only act on rows whose ImportRow reports Ok. A
 * successful DoImport saves each chosen document through AppDb, sets ImportedCount and closes with
 * DialogResult.OK. OpenTemplate ensures the template workbooks exist and opens the one for this
 * form's kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    public class ImportPreviewForm : Form
    {
        private readonly ImportResult _result;
        private readonly AppDb _db;
        private readonly bool _isPay;
        private DataGridView _grid;
        private Label _summary;

        /// <summary>
        /// Set only by a successful DoImport to the number of documents saved; it stays 0 after
        /// Cancel or a failed save.
        /// </summary>
        public int ImportedCount { get; private set; }

        public ImportPreviewForm(ImportResult result, bool isPay, AppDb db)
        {
            _result = result;
            _isPay = isPay;
            _db = db;
            Text = "导入预览 - " + (isPay ? "付款申请单" : "费用报销单");
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Clamps the work area minus a margin into the range S(800) to S(1000): in S units, a
            // 900-wide work area gives Max(800, 840) = 840, then Min(1000, 840) = 840.
            Width = Math.Min(Ui.S(1000), Math.Max(Ui.S(800), wa.Width - Ui.S(60)));
            Height = Math.Min(Ui.S(640), Math.Max(Ui.S(520), wa.Height - Ui.S(60)));
            MinimumSize = Ui.SS(800, 520);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg;
            Font = Ui.F9;
            // Every size here is already computed through Ui.S, so automatic scaling is turned off
            // to keep those values as set.
            AutoScaleMode = AutoScaleMode.None;
            // A failure to load the icon is ignored, so the form still opens without one.
            try { Icon = Resource.AppIcon(); } catch { }

            // 标题
            Panel head = new Panel { Dock = DockStyle.Top, Height = Ui.S(64), BackColor = Color.White, Padding = Ui.SP(18, 12, 18, 8) };
            // Draws a one-pixel divider along the header's bottom edge; drawing errors are
            // swallowed so painting never throws.
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1); }
                catch { }
            };
            head.Controls.Add(new Label { Text = "导入预览", Font = Ui.F12B, ForeColor = Ui.Ink, AutoSize = true, Left = Ui.S(18), Top = Ui.S(10), BackColor = Color.Transparent });
            _summary = new Label
            {
                AutoSize = true,
                Left = Ui.S(130), Top = Ui.S(16),
                Font = Ui.F9,
                Text = string.Format("共 {0} 行，可导入 {1} 行，错误 {2} 行", _result.Rows.Count, _result.OkCount, _result.ErrorCount),
                ForeColor = _result.ErrorCount > 0 ? Ui.Warn : Ui.Ok,
                BackColor = Color.Transparent,
            };
            head.Controls.Add(_summary);
            head.Controls.Add(new Label
            {
                Text = "红色行为校验未通过，导入时自动跳过；可点“查看导入模板”核对表头。",
                AutoSize = true, Left = Ui.S(18), Top = Ui.S(38), Font = Ui.F8, ForeColor = Ui.Sub, BackColor = Color.Transparent,
            });

            Panel c = new Panel { Dock = DockStyle.Fill, Padding = Ui.SP(16, 12, 16, 8), BackColor = Ui.Bg };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = Ui.SP(1) };
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); }
                catch { }
            };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            Ui.StyleGrid(_grid);
            _grid.AutoGenerateColumns = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // This is the only editable column; FillGrid seeds it from row.Ok, so valid rows start
            // ticked and error rows start unticked.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sel", HeaderText = "导入", Width = Ui.S(52), FillWeight = 8 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "row", HeaderText = "行号", Width = Ui.S(56), FillWeight = 8, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "date", HeaderText = "日期", Width = Ui.S(92), FillWeight = 12, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "desc", HeaderText = "内容摘要", Width = Ui.S(300), FillWeight = 38, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "amount", HeaderText = "金额", Width = Ui.S(100), FillWeight = 12, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "state", HeaderText = "状态", Width = Ui.S(70), FillWeight = 8, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "err", HeaderText = "错误说明", Width = Ui.S(240), FillWeight = 30, ReadOnly = true });
            card.Controls.Add(_grid);
            c.Controls.Add(card);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(64), BackColor = Color.White, Padding = Ui.SP(16, 16, 16, 16) };
            bottom.Paint += delegate(object s, PaintEventArgs e)
            {
                try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, bottom.Width, 0); }
                catch { }
            };
            var bTpl = Ui.Secondary("查看导入模板", delegate { OpenTemplate(); }, 116);
            var bAll = Ui.Secondary("全选可导入行", delegate { SelectAll(); }, 118);
            var bNone = Ui.Secondary("全不选", delegate { SetAll(false); }, 84);
            var bCancel = Ui.Secondary("取消", delegate { DialogResult = DialogResult.Cancel; Close(); }, 84);
            var bOk = Ui.Primary("导入选中行", delegate { DoImport(); }, 116);
            int x = Ui.S(16);
            // The three helper buttons sit left to right from S(16), each S(8) after the previous
            // one's right edge.
            foreach (Control item in new Control[] { bTpl, bAll, bNone })
            {
                item.Left = x; item.Top = Ui.S(16);
                bottom.Controls.Add(item);
                x += item.Width + Ui.S(8);
            }
            bOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bottom.Controls.Add(bOk);
            bottom.Controls.Add(bCancel);
            // OK and Cancel are placed only here: Cancel sits S(16) from the right edge and OK
            // sits S(8) to its left, and both move whenever the panel is resized.
            bottom.Resize += delegate
            {
                bCancel.Left = bottom.Width - bCancel.Width - Ui.S(16);
                bOk.Left = bCancel.Left - bOk.Width - Ui.S(8);
            };

            // Docked controls are laid out from the last added, so head takes the top, bottom
            // takes the bottom, and the fill panel c gets what remains.
            Controls.Add(c);
            Controls.Add(bottom);
            Controls.Add(head);
            // Enter runs the import and Esc cancels.
            AcceptButton = bOk;
            CancelButton = bCancel;

            FillGrid();
        }

        private void FillGrid()
        {
            foreach (ImportRow row in _result.Rows)
            {
                // Values are positional and must follow the order in which the columns were added
                // above; errors are joined with a full-width semicolon.
                int i = _grid.Rows.Add(
                    row.Ok,
                    row.RowNo,
                    row.Doc.DocDate.ToString("yyyy-MM-dd"),
                    row.ShortDesc,
                    Util.Yuan(row.Doc.AmountCents),
                    row.Ok ? "可导入" : "有错误",
                    string.Join("；", row.Errors.ToArray()));
                DataGridViewRow gr = _grid.Rows[i];
                // The Tag keeps the source ImportRow, so selection and saving use its Ok flag and
                // Doc instead of reading cell text.
                gr.Tag = row;
                if (!row.Ok)
                {
                    gr.Cells["state"].Style.ForeColor = Ui.Err;
                    gr.Cells["err"].Style.ForeColor = Ui.Err;
                    // Error rows are tinted pale red across the whole row, and their status and
                    // error text are shown in the error colour.
                    gr.DefaultCellStyle.BackColor = Color.FromArgb(253, 246, 246);
                }
                else
                {
                    gr.Cells["state"].Style.ForeColor = Ui.Ok;
                }
            }
        }

        /// <summary>
        /// Changes only rows whose ImportRow is Ok, so "select all" never ticks an error row and
        /// "select none" leaves error rows as they are.
        /// </summary>
        private void SetAll(bool v)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                ImportRow ir = row.Tag as ImportRow;
                if (ir != null && ir.Ok) row.Cells["sel"].Value = v;
            }
        }

        private void SelectAll()
        {
            SetAll(true);
        }

        private void DoImport()
        {
            List<DocData> docs = new List<DocData>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                ImportRow ir = row.Tag as ImportRow;
                // Error rows are skipped even if the user ticked them by hand.
                if (ir == null || !ir.Ok) continue;
                // Only a cell holding a real true bool counts; null or any other value is treated
                // as unticked.
                if (!(row.Cells["sel"].Value is bool) || !((bool)row.Cells["sel"].Value)) continue;
                docs.Add(ir.Doc);
            }
            // When nothing is selected, a warning is shown and the dialog stays open.
            if (docs.Count == 0)
            {
                Util.Warn("请先勾选要导入的行。");
                return;
            }
            try
            {
                using (Ui.Busy(this, "正在导入…"))
                {
                    // Documents are saved one at a time in grid order; the first exception ends
                    // the loop, skips ImportedCount and closing, and the dialog stays open.
                    foreach (DocData doc in docs) _db.SaveDoc(doc);
                }
                ImportedCount = docs.Count;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and the user sees only its message.
                Util.Log("import-save", ex.ToString());
                Util.Error("导入保存失败：" + ex.Message);
            }
        }

        private void OpenTemplate()
        {
            try
            {
                string dir = Path.Combine(Util.AppRoot, "templates-import");
                // EnsureTemplates runs before the open, so the file should exist even on first
                // use; any failure, including from opening, is shown as an error.
                ImportService.EnsureTemplates(dir);
                string name = _isPay ? "付款申请单-导入模板.xlsx" : "费用报销单-导入模板.xlsx";
                Util.TryOpenFile(Path.Combine(dir, name));
            }
            catch (Exception ex)
            {
                Util.Error("无法打开模板：" + ex.Message);
            }
        }
    }
}

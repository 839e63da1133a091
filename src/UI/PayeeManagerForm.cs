/*
 * A dialog for keeping the payee list, with a list view of stored rows on the left and four edit
 * boxes on the right. Selecting a row copies its four columns into the boxes. Saving sends the
 * trimmed box values to the database and reloads the list. Deleting removes the selected row's
 * name after a confirmation and also reloads. The list is first filled when the dialog is shown,
 * and every reload rebuilds it entirely from the database rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>
    /// 收款单位预录表：提前录好收款单位名称、开户行、账号和默认用途。
    /// 开单时在“收款单位”下拉里选；
    /// 新填的单位也会在保存单据后自动补进这张表。
    /// </summary>
    public class PayeeManagerForm : Form
    {
        /// <summary>
        /// Supplied by the caller. Every read and write of payee rows in this dialog goes through
        /// this object.
        /// </summary>
        private readonly AppDb _db;
        /// <summary>
        /// Its columns are name, bank, account and default purpose, in that order. FillForm and
        /// Delete read them by position 0 to 3.
        /// </summary>
        private ListView _list;
        private FieldBox _name;
        private FieldBox _bank;
        private FieldBox _account;
        private FieldBox _reason;
        private Label _hint;

        public PayeeManagerForm(AppDb db)
        {
            _db = db;
            Text = "收款单位表";
            Width = Ui.S(900); Height = Ui.S(600);
            MinimumSize = Ui.SS(760, 500);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg; Font = Ui.F9; AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false; MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            try { Icon = Resource.AppIcon(); } catch { }
            KeyPreview = true;
            // Because KeyPreview is set, the form sees Escape even while an edit box has focus, so
            // Escape closes the dialog from anywhere in it.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            Panel head = new Panel { Dock = DockStyle.Top, Height = Ui.S(64), BackColor = Color.White };
            // Draws a one-pixel rule along the bottom edge of the header. Any drawing error is
            // swallowed so that painting cannot throw.
            head.Paint += delegate(object s, PaintEventArgs e) { try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1); } catch { } };
            head.Controls.Add(new Label { Text = "收款单位表", Font = Ui.F12B, ForeColor = Ui.Ink, Left = Ui.S(18), Top = Ui.S(12), AutoSize = true, BackColor = Color.Transparent });
            head.Controls.Add(new Label { Text = "预录入后，开单时在“收款单位”下拉即可选择；首次输入的新单位保存单据后自动进入本表。", Font = Ui.F8, ForeColor = Ui.Sub, Left = Ui.S(140), Top = Ui.S(20), AutoSize = true, BackColor = Color.Transparent });

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = Ui.SP(16, 12, 16, 16), BackColor = Ui.Bg };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = Ui.SP(1) };
            card.Paint += delegate(object s, PaintEventArgs e) { try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); } catch { } };

            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false,
                Font = Ui.F9, BorderStyle = BorderStyle.None, OwnerDraw = false };
            _list.Columns.Add("收款单位", Ui.S(240));
            _list.Columns.Add("开户行", Ui.S(190));
            _list.Columns.Add("账号", Ui.S(180));
            _list.Columns.Add("默认用途", Ui.S(160));
            // This also fires when the selection is cleared. FillForm returns early in that case,
            // so the boxes keep their text.
            _list.SelectedIndexChanged += delegate { FillForm(); };
            card.Controls.Add(_list);

            Panel side = new Panel { Dock = DockStyle.Right, Width = Ui.S(340), BackColor = Color.White, Padding = Ui.SP(18, 14, 18, 14) };
            // Vertical cursor for the side panel. Each field advances it by a fixed step, and the
            // buttons sit where the cursor stops after the fourth field.
            int y = Ui.S(6);
            _name = Field(side, y, "收款单位"); y += Ui.S(58);
            _bank = Field(side, y, "开户行"); y += Ui.S(58);
            _account = Field(side, y, "账号"); y += Ui.S(58);
            _reason = Field(side, y, "默认用途"); y += Ui.S(58);
            Button save = Ui.Primary("新增 / 保存", delegate { Save(); }, 116); save.Left = Ui.S(18); save.Top = y; side.Controls.Add(save);
            Button del = Ui.Danger("删除", delegate { Delete(); }, 76); del.Left = Ui.S(142); del.Top = y; side.Controls.Add(del);
            // Clearing the selection raises SelectedIndexChanged, but FillForm returns early when
            // nothing is selected, so the emptied boxes stay empty.
            Button clear = Ui.Secondary("清空输入", delegate { _name.Text = _bank.Text = _account.Text = _reason.Text = ""; _list.SelectedItems.Clear(); }, 92);
            clear.Left = Ui.S(226); clear.Top = y; side.Controls.Add(clear);
            _hint = new Label { Left = Ui.S(18), Top = y + Ui.S(44), Width = Ui.S(300), Height = Ui.S(60), ForeColor = Ui.Sub, Font = Ui.F8,
                Text = "提示：同名单位会被覆盖更新；删除只影响本表，不影响已保存单据。" };
            side.Controls.Add(_hint);

            // WinForms docks controls starting from the last one added. So side takes the right
            // edge first and card fills the rest; in the same way, head takes the top before body
            // fills the form.
            body.Controls.Add(card);
            body.Controls.Add(side);
            Controls.Add(body);
            Controls.Add(head);

            // The first fill happens only once the dialog is on screen. After that, the list is
            // refilled after each save or delete.
            Shown += delegate { Reload(); };
        }

        /// <summary>
        /// Adds a caption at y and a box 22 units below it. For example, the constructor's y values
        /// of 6, 64, 122 and 180 put the boxes at 28, 86, 144 and 202.
        /// </summary>
        private FieldBox Field(Panel host, int y, string label)
        {
            host.Controls.Add(new Label { Text = label, Left = Ui.S(18), Top = y, AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F9, BackColor = Color.Transparent });
            FieldBox box = Ui.Text(300, "");
            box.Left = Ui.S(18); box.Top = y + Ui.S(22); box.Width = Ui.S(300);
            host.Controls.Add(box);
            return box;
        }

        private void Reload()
        {
            try
            {
                // BeginUpdate stops a repaint for every added row. EndUpdate runs in finally, so
                // the list repaints again after a failure too.
                _list.BeginUpdate();
                _list.Items.Clear();
                // Each row must hold at least four strings: name, bank, account and default
                // purpose. They become the item text and its three sub-items.
                foreach (string[] row in _db.Payees(500))
                {
                    ListViewItem it = new ListViewItem(row[0]);
                    it.SubItems.Add(row[1]);
                    it.SubItems.Add(row[2]);
                    it.SubItems.Add(row[3]);
                    _list.Items.Add(it);
                }
            }
            catch (Exception ex) { Util.Log("payeemgr", ex.ToString()); }
            finally { _list.EndUpdate(); }
        }

        private void FillForm()
        {
            if (_list.SelectedItems.Count == 0) return;
            ListViewItem it = _list.SelectedItems[0];
            _name.Text = it.Text;
            _bank.Text = it.SubItems[1].Text;
            _account.Text = it.SubItems[2].Text;
            _reason.Text = it.SubItems[3].Text;
        }

        private void Save()
        {
            try
            {
                // Only the name is required. If it is empty after trimming, a warning is shown and
                // nothing reaches the database; the other three fields may be empty.
                string n = _name.Text.Trim();
                if (n.Length == 0) { Util.Warn("请填写收款单位名称。"); return; }
                _db.UpsertPayee(n, _bank.Text.Trim(), _account.Text.Trim(), _reason.Text.Trim());
                // Reloading clears the items, which also drops the current selection, so no row is
                // selected after a save.
                Reload();
                Util.Info("已保存：" + n);
            }
            catch (Exception ex) { Util.Error("保存失败：" + ex.Message); }
        }

        private void Delete()
        {
            // Delete acts on the selected row, not on the name box, so a name typed without
            // selecting a row is not deleted.
            if (_list.SelectedItems.Count == 0) { Util.Warn("请先选择一行。"); return; }
            string n = _list.SelectedItems[0].Text;
            if (!Util.Confirm("确定从收款单位表中删除“" + n + "”？")) return;
            // Only the name is passed, so the removal is keyed by the payee name alone.
            _db.RemovePayee(n);
            Reload();
        }
    }
}

/*
 * A dialog for the list of payer short names: one owner-drawn list box filled from the database,
 * with an input box and add and delete buttons below it. Selecting an entry copies it into the
 * input box. Add stores the trimmed text, reloads the list and selects the new entry. Delete
 * removes the selected entry after confirmation, empties the box and reloads. Reload restores the
 * previous selection when that string is still in the list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>
    /// 付款单位（本公司简称）维护。
    /// 可维护多个，开单时在下拉里选，打印在票据表头左侧。
    /// </summary>
    public class PayerManagerForm : Form
    {
        private readonly AppDb _db;
        private ListBox _list;
        private FieldBox _input;

        public PayerManagerForm(AppDb db)
        {
            _db = db;
            Text = "付款单位";
            Width = Ui.S(500); Height = Ui.S(480);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg; Font = Ui.F9; AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false; MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            try { Icon = Resource.AppIcon(); } catch { }
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            Panel head = new Panel { Dock = DockStyle.Top, Height = Ui.S(64), BackColor = Color.White };
            head.Paint += delegate(object s, PaintEventArgs e) { try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1); } catch { } };
            head.Controls.Add(new Label { Text = "付款单位（本公司简称）", Font = Ui.F10B, ForeColor = Ui.Ink, Left = Ui.S(18), Top = Ui.S(10), AutoSize = true, BackColor = Color.Transparent });
            head.Controls.Add(new Label { Text = "可维护多个，开单时下拉选择；打印在表头左侧。", Font = Ui.F8, ForeColor = Ui.Sub, Left = Ui.S(18), Top = Ui.S(36), AutoSize = true, BackColor = Color.Transparent });

            // With OwnerDrawFixed, every row gets the fixed ItemHeight and is painted by the
            // DrawItem handler below. IntegralHeight set to false lets the list fill its panel
            // without snapping to whole rows.
            _list = new ListBox { Dock = DockStyle.Fill, Font = Ui.F10, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = Color.White, ItemHeight = Ui.S(28), DrawMode = DrawMode.OwnerDrawFixed };
            _list.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                try
                {
                    e.DrawBackground();
                    // An index of -1 occurs when the list has no items. In that case only the
                    // default background is drawn.
                    if (e.Index < 0) return;
                    // Selected rows get a pale blue fill and all other rows white. This fill
                    // covers the default highlight drawn just above.
                    Color bg = (e.State & DrawItemState.Selected) == DrawItemState.Selected ? Color.FromArgb(228, 237, 252) : Color.White;
                    using (SolidBrush b = new SolidBrush(bg)) e.Graphics.FillRectangle(b, e.Bounds);
                    // The text is inset 18 units from the left and centred vertically in the row.
                    TextRenderer.DrawText(e.Graphics, Convert.ToString(_list.Items[e.Index]), Ui.F10, new Rectangle(e.Bounds.Left + Ui.S(18), e.Bounds.Top, e.Bounds.Width - Ui.S(24), e.Bounds.Height), Ui.Ink, TextFormatFlags.VerticalCenter);
                    // A soft separator runs along the bottom pixel of each row, inset 12 units
                    // from both sides.
                    using (Pen p = new Pen(Ui.LineSoft)) e.Graphics.DrawLine(p, e.Bounds.Left + Ui.S(12), e.Bounds.Bottom - 1, e.Bounds.Right - Ui.S(12), e.Bounds.Bottom - 1);
                }
                catch { }
            };
            // The copy happens only when an item is selected, so clearing the selection leaves the
            // input text unchanged.
            _list.SelectedIndexChanged += delegate { if (_list.SelectedItem != null) _input.Text = Convert.ToString(_list.SelectedItem); };

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = Ui.SP(1) };
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(64), BackColor = Color.White, Padding = Ui.SP(16, 14, 16, 14) };
            bar.Paint += delegate(object s, PaintEventArgs e) { try { using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, bar.Width, 0); } catch { } };
            _input = Ui.Text(210, ""); _input.Left = Ui.S(16); _input.Top = Ui.S(16); _input.Width = Ui.S(210);
            bar.Controls.Add(_input);
            Button add = Ui.Primary("添加 / 保存", delegate { Add(); }, 106); add.Left = Ui.S(238); add.Top = Ui.S(15); bar.Controls.Add(add);
            Button del = Ui.Danger("删除", delegate { Delete(); }, 72); del.Left = Ui.S(354); del.Top = Ui.S(15); bar.Controls.Add(del);

            body.Controls.Add(_list);
            Controls.Add(body);
            // Docking starts from the last control added, so head takes the top, bar takes the
            // bottom, and body fills what is left.
            Controls.Add(bar);
            Controls.Add(head);

            // Focus moves to the list after the first fill, so the keyboard works on the list
            // straight away.
            Shown += delegate { Reload(); _list.Focus(); };
        }

        private void Reload()
        {
            try
            {
                // The selected text is saved before Items.Clear, because clearing the items drops
                // the selection.
                string cur = _list.SelectedItem == null ? "" : Convert.ToString(_list.SelectedItem);
                _list.Items.Clear();
                foreach (string p in _db.Payers()) _list.Items.Add(p);
                if (cur.Length > 0) _list.SelectedItem = cur;
            }
            catch (Exception ex) { Util.Log("payermgr", ex.ToString()); }
        }

        private void Add()
        {
            // A null text is treated as empty. An empty value after trimming is refused with a
            // warning before any database call.
            string v = (_input.Text ?? "").Trim();
            if (v.Length == 0) { Util.Warn("请输入单位简称。"); return; }
            _db.AddPayer(v);
            Reload();
            // Selecting the new entry raises SelectedIndexChanged, which copies the entry back
            // into the input box.
            _list.SelectedItem = v;
        }

        private void Delete()
        {
            if (_list.SelectedItem == null) { Util.Warn("请先选择一个单位。"); return; }
            string v = Convert.ToString(_list.SelectedItem);
            if (!Util.Confirm("确定删除付款单位“" + v + "”？")) return;
            _db.RemovePayer(v);
            // The input is emptied because selecting the row had copied the deleted name into it.
            _input.Text = "";
            Reload();
        }
    }
}

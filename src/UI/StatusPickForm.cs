/*
 * Modal dialog for choosing one status to apply to a number of selected documents. The list shows
 * display names, and the accepted code is taken from DocStatus.All at the same index. Enter, the
 * OK button and a double-click all go through Accept.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>选状态（原生对话框）。</summary>
    public class StatusPickForm : Form
    {
        private readonly ListBox _list;
        /// <summary>
        /// Keeps "archived" until Accept replaces it, so callers should read it only when
        /// DialogResult is OK.
        /// </summary>
        public string SelectedStatus = "archived";

        public StatusPickForm(int count)
        {
            Text = "修改单据状态";
            Width = Ui.S(400); Height = Ui.S(340);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Color.White; Font = Ui.F9; AutoScaleMode = AutoScaleMode.None; KeyPreview = true;
            try { Icon = Resource.AppIcon(); } catch { }

            var lab = new Label { Text = "将选中的 " + count + " 张单据改为：", Left = Ui.S(20), Top = Ui.S(18), AutoSize = true, ForeColor = Ui.Sub };
            Controls.Add(lab);
            _list = new ListBox { Left = Ui.S(20), Top = Ui.S(46), Width = Ui.S(358), Height = Ui.S(190), Font = Ui.F10, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            foreach (string s in DocStatus.All) _list.Items.Add(DocStatus.Name(s));
            // If "archived" is not in DocStatus.All, IndexOf returns −1 and no item starts
            // selected.
            _list.SelectedIndex = Array.IndexOf(DocStatus.All, "archived");
            _list.DoubleClick += (s, e) => Accept();
            Controls.Add(_list);

            var ok = Ui.Primary("确定", (s, e) => Accept(), 92); ok.Left = Ui.S(192); ok.Top = Ui.S(252);
            var cancel = Ui.Secondary("取消", (s, e) => { DialogResult = DialogResult.Cancel; Close(); }, 92); cancel.Left = Ui.S(292); cancel.Top = Ui.S(252);
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>
        /// With no selection this returns without closing the dialog.
        /// </summary>
        private void Accept()
        {
            if (_list.SelectedIndex < 0) return;
            SelectedStatus = DocStatus.All[_list.SelectedIndex];
            DialogResult = DialogResult.OK; Close();
        }
    }
}

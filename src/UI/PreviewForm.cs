/*
 * Shows a print preview of a list of documents one page at a time and lets the user shift, rotate,
 * calibrate, export and print them. Each offset or rotation change is written to the shared
 * AppConfig and to the printer's profile. Render then redraws the current page from that same
 * config through PrintProfiles.MakeOptions, so the preview is built from the options printing
 * uses. In paper mode Render asks Printing for an image on the resolved paper and keeps the
 * returned geometry plan, which Nudge and the labels read. In design mode it draws the bare layout
 * and clears the plan. Page changes go through ShowPage, which keeps the index and button states
 * in range before rendering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI {
    /// <summary>
    /// The form edits _cfg in place and saves it on each adjustment, so the caller's config object
    /// carries the changes after the form closes.
    /// </summary>
    public class PreviewForm : Form {
        readonly List<DocData> _docs;
        /// <summary>
        /// Called per document to get the layout object handed to the renderers, to export and to
        /// printing; the form never looks inside it.
        /// </summary>
        readonly Func<DocData, object> _layoutOf;
        readonly AppConfig _cfg;
        PictureBox _pic;
        Label _info, _posInfo;
        Label _pageInfo;
        CheckBox _paperChk;
        Button _btnPrev, _btnNext;
        /// <summary>
        /// Index into _docs of the page on screen; ShowPage keeps it within 0 to Count-1.
        /// </summary>
        int _page = 0;
        /// <summary>
        /// Manual zoom factor, kept between 0.3 and 3.0 by the ×1.2 and ÷1.2 steps; it is read only
        /// while _fit is false.
        /// </summary>
        double _zoom = 1.0;
        /// <summary>
        /// Any zoom step clears this flag and the fit button sets it again; while it is set,
        /// resizing the picture box re-renders the page.
        /// </summary>
        bool _fit = true;
        /// <summary>
        /// Cached by GetPaperContext together with _paperCtxKey, the key it was built for.
        /// </summary>
        PaperContext _paperCtx;
        /// <summary>
        /// Geometry of the last paper-mode render. A design-layout render sets it to null, and
        /// Nudge and the labels then fall back to the config offsets.
        /// </summary>
        PrintGeometryPlan _lastPlan;
        /// <summary>
        /// The configured default printer, or the system default when that is blank; used for paper
        /// resolution, profiles, calibration and printing.
        /// </summary>
        string _printer = "";
        string _paperCtxKey = "";
        public PreviewForm(List<DocData> docs, Func<DocData, object> layoutOf, AppConfig cfg, string title = "打印预览") {
            _docs = docs ?? new List<DocData>();
            _layoutOf = layoutOf;
            _cfg = cfg;
            _printer = string.IsNullOrWhiteSpace(_cfg.DefaultPrinter) ? Printing.DefaultPrinterName() : _cfg.DefaultPrinter;
            // Loads the printer's saved profile into _cfg before anything reads it; if that
            // throws, the config is left as it was.
            try { PrintProfiles.ApplyTo(_cfg, _printer); } catch { }
            Text = title;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Aims for the working area less a scaled 60, kept between the scaled 900 and 1180;
            // the height below works the same way between 620 and 800.
            Width = Math.Min(Ui.S(1180), Math.Max(Ui.S(900), wa.Width - Ui.S(60)));
            Height = Math.Min(Ui.S(800), Math.Max(Ui.S(620), wa.Height - Ui.S(60)));
            MinimumSize = Ui.SS(900, 620); StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg; Font = Ui.F9; AutoScaleMode = AutoScaleMode.None; KeyPreview = true;
            try { Icon = Resource.AppIcon(); } catch { }
            // CenterImage shows the bitmap at its own pixel size, so the DPI chosen in Render
            // decides how large the page appears.
            _pic = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(224, 228, 234), SizeMode = PictureBoxSizeMode.CenterImage };
            Controls.Add(_pic);
            BuildInfoPanel();
            BuildAdjustBar();
            BuildNavBar();
            // KeyPreview routes these keys to the form before the focused control, and
            // ProcessDialogKey hands on the arrows a button would take; arrows nudge by 0.5 mm,
            // matching the adjust bar.
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Left) { Nudge(-0.5, 0); return; }
                if (e.KeyCode == Keys.Right) { Nudge(0.5, 0); return; }
                if (e.KeyCode == Keys.Up) { Nudge(0, -0.5); return; }
                if (e.KeyCode == Keys.Down) { Nudge(0, 0.5); return; }
                if (e.KeyCode == Keys.Escape) { Close(); return; }
                if (e.KeyCode == Keys.PageDown && _page < _docs.Count - 1) { _page++; ShowPage(); return; }
                if (e.KeyCode == Keys.PageUp && _page > 0) { _page--; ShowPage(); return; }
                // Example: from 1.0, two presses give 1.2 and then 1.44; further presses stop at
                // 3.0.
                if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) { _fit = false; _zoom = Math.Min(3.0, _zoom * 1.2); Render(); return; }
                if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus) { _fit = false; _zoom = Math.Max(0.3, _zoom / 1.2); Render(); }
            };
            // The first render waits for Shown, when the picture box has its final size for the
            // fit calculation.
            Shown += (s, e) => ShowPage();
            // Re-fits only in fit mode and only once the box is wider than 100 px, so a very
            // narrow box does not trigger a render.
            _pic.Resize += (s, e) => { if (_fit && _pic.ClientSize.Width > 100) Render(); };
        }
        void BuildNavBar() {
            var fp = new WrapBar(12, 8);
            _btnPrev = Ui.Secondary("◀ 上一页", (s, e) => { if (_page > 0) { _page--; ShowPage(); } }, 84);
            _btnNext = Ui.Secondary("下一页 ▶", (s, e) => { if (_page < _docs.Count - 1) { _page++; ShowPage(); } }, 84);
            var zin = Ui.Secondary("放大", (s, e) => { _fit = false; _zoom = Math.Min(3.0, _zoom * 1.2); Render(); }, 58);
            var zout = Ui.Secondary("缩小", (s, e) => { _fit = false; _zoom = Math.Max(0.3, _zoom / 1.2); Render(); }, 58);
            var fit = Ui.Secondary("适应窗口", (s, e) => { _fit = true; Render(); }, 82);
            foreach (var c in new Control[] { _btnPrev, _btnNext, zin, zout, fit }) fp.Add(c);
            _pageInfo = new Label { Text = "", AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8, Margin = new Padding(Ui.S(6), Ui.S(10), Ui.S(10), 0), BackColor = Color.Transparent };
            fp.Add(_pageInfo);
            var btnClose = Ui.Secondary("关闭 (Esc)", (s, e) => { Close(); }, 92);
            fp.Add(btnClose);
            Controls.Add(fp);
        }
        void BuildAdjustBar() {
            var fp = new WrapBar(12, 8);
            var lb = new Label { Text = "纸面微调", AutoSize = true, ForeColor = Ui.Sub, Margin = new Padding(0, Ui.S(10), Ui.S(6), 0), BackColor = Color.Transparent };
            fp.Add(lb);
            var left = Ui.Secondary("←", (s, e) => { Nudge(-0.5, 0); }, 34);
            var right = Ui.Secondary("→", (s, e) => { Nudge(0.5, 0); }, 34);
            var up = Ui.Secondary("↑", (s, e) => { Nudge(0, -0.5); }, 34);
            var down = Ui.Secondary("↓", (s, e) => { Nudge(0, 0.5); }, 34);
            // Resets both offsets to zero, saves them to the config and the printer profile, and
            // redraws.
            var zero = Ui.Secondary("归零", (s, e) => { _cfg.PrintOffsetX = 0; _cfg.PrintOffsetY = 0; _cfg.Save(); try { PrintProfiles.SaveFromConfig(_cfg, _printer); } catch { } Render(); }, 56);
            foreach (var c in new Control[] { left, right, up, down, zero }) fp.Add(c);
            _paperChk = Ui.Check("按纸张预览", true);
            _paperChk.Margin = new Padding(Ui.S(8), Ui.S(8), Ui.S(12), 0);
            // Toggling switches Render between drawing on the resolved paper and drawing the fixed
            // design layout.
            _paperChk.CheckedChanged += (s, e) => Render();
            fp.Add(_paperChk);
            var rot = Ui.Secondary("旋转 90°", (s, e) => { Rotate90(); }, 86);
            fp.Add(rot);
            var cal = Ui.Secondary("校准页", (s, e) => { Calibrate(); }, 76);
            fp.Add(cal);
            var pdf = Ui.Secondary("导出 PDF", (s, e) => { ExportPdf(); }, 86);
            fp.Add(pdf);
            var print = Ui.Primary("打印", (s, e) => { DoPrint(); }, 92);
            fp.Add(print);
            Controls.Add(fp);
        }
        void BuildInfoPanel() {
            var bar = new Panel { Dock = DockStyle.Top, Height = Ui.S(50), BackColor = Ui.Bg, Padding = Ui.SP(14, 4, 14, 4) };
            _info = new Label { Text = "", AutoSize = false, Dock = DockStyle.Top, Height = Ui.S(22), ForeColor = Ui.Ink, Font = Ui.F9, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            _posInfo = new Label { Text = "", AutoSize = false, Dock = DockStyle.Bottom, Height = Ui.S(22), ForeColor = Ui.Sub, Font = Ui.F8, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            bar.Controls.Add(_posInfo);
            bar.Controls.Add(_info);
            Controls.Add(bar);
        }
        /// <summary>
        /// Starts from the offsets the last plan actually applied, which may be clamped below the
        /// stored request. The sum is then limited to ±30 mm and rounded to 0.1. Example: an
        /// applied X of 29.8 plus 0.5 gives 30.3, which is stored as 30.0.
        /// </summary>
        void Nudge(double dx, double dy) {
            double x0 = _lastPlan != null ? _lastPlan.OffsetXMm : _cfg.PrintOffsetX;
            double y0 = _lastPlan != null ? _lastPlan.OffsetYMm : _cfg.PrintOffsetY;
            _cfg.PrintOffsetX = Math.Round(Math.Max(-30, Math.Min(30, x0 + dx)), 1);
            _cfg.PrintOffsetY = Math.Round(Math.Max(-30, Math.Min(30, y0 + dy)), 1);
            _cfg.Save();
            try { PrintProfiles.SaveFromConfig(_cfg, _printer); } catch { }
            Render();
        }
        void Rotate90() {
            // Steps 0, 90, 180, 270 and wraps: 270 + 90 gives 0.
            _cfg.PrintRotation = (_cfg.PrintRotation + 90) % 360;
            _cfg.Save();
            try { PrintProfiles.SaveFromConfig(_cfg, _printer); } catch { }
            Render();
        }
        PaperContext GetPaperContext(PrintOptions opt) {
            // Offsets and copies are not part of the key, so nudges reuse the cached context,
            // while a rotation change makes it resolve the paper again.
            string key = _printer + "|" + opt.PaperMode + "|" + opt.Orientation + "|" + opt.AutoRotateDirection + "|" + opt.Rotation;
            if (_paperCtx == null || !string.Equals(key, _paperCtxKey, StringComparison.Ordinal)) {
                _paperCtx = Printing.ResolvePaper(_printer, opt);
                _paperCtxKey = key;
            }
            return _paperCtx;
        }
        void ShowPage() {
            // With no documents there is nothing to preview, so the form closes.
            if (_docs.Count == 0) { Close(); return; }
            if (_page < 0) _page = 0;
            if (_page >= _docs.Count) _page = _docs.Count - 1;
            if (_btnPrev != null) _btnPrev.Enabled = _page > 0;
            if (_btnNext != null) _btnNext.Enabled = _page < _docs.Count - 1;
            Render();
        }
        void Render() {
            if (_docs.Count == 0) return;
            var doc = _docs[_page];
            // Leaves a 40 px margin around the image, with floors of 200×140 so a small box still
            // gives a positive target size.
            int maxW = Math.Max(200, _pic.ClientSize.Width - 40), maxH = Math.Max(140, _pic.ClientSize.Height - 40);
            // 使用与“开始打印”相同的 AppConfig 打印层数据；GDI 预览与 PDF/打印共用几何规划。
            var opt = PrintProfiles.MakeOptions(_cfg, _printer, _cfg.Copies);
            // Paper mode is assumed while the checkbox does not exist yet.
            bool usePaper = _paperChk == null || _paperChk.Checked;
            // Used as the sheet size when paper mode is off.
            double paperWMm = 240, paperHMm = 140;
            int rotation = opt.Rotation;
            string infoText = "", posText = "";
            try {
                if (usePaper) {
                    var pc = GetPaperContext(opt);
                    paperWMm = pc.PaperWMm; paperHMm = pc.PaperHMm; rotation = pc.Rotation;
                    // Takes the smaller of the width and height ratios so the whole sheet fits,
                    // limited to 60–300 DPI. Manual zoom instead gives 96×zoom×1.6, e.g. 153.6 at
                    // zoom 1.0 and 460.8 at 3.0.
                    double fit = Math.Min(maxW / Units.MmToInch(paperWMm), maxH / Units.MmToInch(paperHMm));
                    double dpi = _fit ? Math.Max(60, Math.Min(300, fit)) : 96.0 * _zoom * 1.6;
                    PrintGeometryPlan plan;
                    // The old image is disposed only after the new one is assigned, so the box
                    // never shows a disposed bitmap.
                    var oldImg = _pic.Image;
                    _pic.Image = Printing.RenderOnPaperPlan(_layoutOf(doc), doc, paperWMm, paperHMm, dpi, rotation,
                        opt, pc.PrintableOrFull(), pc.PrintableKnown, Color.White, true, out plan);
                    _lastPlan = plan;
                    if (oldImg != null) oldImg.Dispose();
                    infoText = "共 " + _docs.Count + " 页　第 " + (_page + 1) + " 页　" + DocKind.Name(doc.Kind) + "　" + doc.DocDate.ToString("yyyy-MM-dd")
                        + "　纸张 " + paperWMm.ToString("0.#") + "×" + paperHMm.ToString("0.#") + "mm"
                        + (rotation != 0 ? " · 旋转 " + rotation.ToString() + "°" : "");
                    // An overflow warning takes the place of the clamp note; only one of them is
                    // shown.
                    if (plan.OverflowsPrintable) infoText += "　⚠ 超出可打印区，将被裁切";
                    else if (plan.OffsetClamped) infoText += "　· 微调已限制在可用范围";
                    posText = "内容框 " + plan.ContentBoxMm.Width.ToString("0.#") + "×" + plan.ContentBoxMm.Height.ToString("0.#")
                        + (plan.PrintableKnown ? " ｜ 可打印 " + plan.PrintableMm.Width.ToString("0.#") + "×" + plan.PrintableMm.Height.ToString("0.#") : " ｜ 可打印区未知")
                        + " ｜ 缩放 " + plan.ScaleText;
                } else {
                    // Same DPI rule as paper mode, but against the fixed 240×140 design size.
                    double fit = Math.Min(maxW / Units.MmToInch(240), maxH / Units.MmToInch(140));
                    double dpi = _fit ? Math.Max(60, Math.Min(300, fit)) : 96.0 * _zoom * 1.6;
                    var oldImg = _pic.Image;
                    _pic.Image = PageRender.Render(doc.Kind, _layoutOf(doc), doc, dpi);
                    _lastPlan = null;
                    if (oldImg != null) oldImg.Dispose();
                    infoText = "共 " + _docs.Count + " 页　第 " + (_page + 1) + " 页　" + DocKind.Name(doc.Kind) + "　" + doc.DocDate.ToString("yyyy-MM-dd")
                        + "　设计版式 240×140mm（与 PDF 一致）";
                    posText = "设计版式 1:1；打印页边距/可打印区请在“按纸张预览”查看。";
                }
            } catch (Exception ex) { Util.Log("preview", ex.ToString()); }
            if (_pageInfo != null) _pageInfo.Text = "第 " + (_page + 1) + " / " + Math.Max(1, _docs.Count) + " 页";
            // Turns red when the plan reports content beyond the printable area.
            if (_info != null) { _info.Text = infoText; _info.ForeColor = _lastPlan != null && _lastPlan.OverflowsPrintable ? Color.Firebrick : Ui.Ink; }
            if (_posInfo != null) {
                string touch = _lastPlan != null
                    ? "纸面微调(X右+/Y下+) X" + _lastPlan.OffsetXMm.ToString("0.0") + "/Y" + _lastPlan.OffsetYMm.ToString("0.0")
                    : "版面微调 X " + _cfg.PrintOffsetX.ToString("0.0") + " / Y " + _cfg.PrintOffsetY.ToString("0.0") + " mm";
                // When the plan clamped the offset, the requested values are shown beside the
                // applied ones.
                if (_lastPlan != null && _lastPlan.OffsetClamped) touch += "（请求 X" + _lastPlan.RequestedOffsetXMm.ToString("0.0") + "/Y" + _lastPlan.RequestedOffsetYMm.ToString("0.0") + "，已限制在可用范围）";
                _posInfo.Text = touch + "　" + posText;
                _posInfo.ForeColor = _lastPlan != null && _lastPlan.OverflowsPrintable ? Color.Firebrick : Ui.Sub;
            }
        }
        /// <summary>
        /// Prints a calibration page with the same options as real printing; a failed result
        /// becomes a warning, and a thrown exception an error.
        /// </summary>
        void Calibrate() {
            try {
                var opt = PrintProfiles.MakeOptions(_cfg, _printer, _cfg.Copies);
                var r = Printing.PrintCalibration(_printer, opt);
                if (!r.Ok) Util.Warn(r.Message);
                else Util.Info(r.Message);
            } catch (Exception ex) { Util.Error("校准页打印失败：" + ex.Message); }
        }
        void ExportPdf() {
            // The default name is stamped to the minute and placed in Util.ExportDir.
            using (var sd = new SaveFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", FileName = DateTime.Now.ToString("yyyyMMdd-HHmm") + "-单据.pdf", InitialDirectory = Util.ExportDir }) {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try {
                    PrintResult r;
                    // Exports every document in the list, not just the current page; the busy
                    // indicator is disposed whether the export returns or throws.
                    using (Ui.Busy(this, "正在导出 PDF…")) r = Printing.ExportPdf(sd.FileName, _docs, _layoutOf);
                    if (!r.Ok) {
                        Util.Warn(r.Message);
                        return;
                    }
                    // After a successful export the user may open the saved file.
                    if (Util.Confirm(r.Message + "\n\n是否打开文件所在目录？"))
                        Util.TryOpenFile(sd.FileName);
                } catch (Exception ex) { Util.Error("导出 PDF 失败：" + ex.Message); }
            }
        }
        /// <summary>
        /// Sends every document with options rebuilt from the current config, so offsets and
        /// rotation set here apply. A warning on a successful print is appended to the message.
        /// </summary>
        void DoPrint() {
            try {
                var opt = PrintProfiles.MakeOptions(_cfg, _printer, _cfg.Copies);
                PrintResult r;
                using (Ui.Busy(this, "正在发送到打印机…")) r = Printing.Print(_docs, _layoutOf, opt);
                if (!r.Ok) Util.Warn(r.Message);
                else {
                    string msg = r.Message;
                    if (!string.IsNullOrEmpty(r.Warning)) msg = msg + "\n\n提示：" + r.Warning;
                    Util.Info(msg);
                }
            } catch (Exception ex) { Util.Error("打印失败：" + ex.Message); }
        }
        /// <summary>
        /// A focused button takes the arrow keys as dialog keys that move the focus, and they never
        /// reach KeyDown; here they are handed to KeyDown, so they nudge as with any focus.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) {
            // Returning true marks the key as handled, so the base class does not move the focus.
            if (keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down) { OnKeyDown(new KeyEventArgs(keyData)); return true; }
            return base.ProcessDialogKey(keyData);
        }
        /// <summary>The last rendered page is released with the form.</summary>
        protected override void Dispose(bool disposing) {
            // The image is detached before it is disposed, so the picture box holds no disposed
            // bitmap while it is torn down.
            if (disposing && _pic != null && _pic.Image != null) { var img = _pic.Image; _pic.Image = null; img.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

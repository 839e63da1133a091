/*
 * Builds a fixed-size sponsorship dialog with a colored header, a text column that fills the free
 * space, a QR card column docked right and a footer row of three buttons. The constructor creates
 * every control once through BuildText, BuildCard and BuildFooter. Controls in the text column get
 * their positions later from Relayout, which walks the section records the builders filled.
 * Relayout runs again whenever the text host resizes and when the form is first shown. Drawing,
 * loading and clipboard steps swallow their exceptions, so a failure in one of them leaves the
 * dialog usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>
    /// 赞助支持对话框（DPI 感知 + 三栏均衡）。
    ///
    /// 关键：本窗体是 AutoScaleMode=None 的定宽对话框（MinimizeBox/MaximizeBox=false），一旦
    /// 内部坐标因 X 用 96 DPI 基准（结果单位未换算）、Y 用 Form.DeviceDpi 单位错配
    /// （例如 DPI≥140% 的高分屏调用 DeviceDpi 会把 Y 放大到 1.5–2 倍），任何定宽控件在 DPI≥140%
    /// 内容高度突破高度上限、原生对话框无法滚动，控件跌出窗体边界外。
    /// 因此所有水平尺寸统一用 96 DPI 基准 + Ui.S 换算（不用 DeviceDpi），
    /// 所有纵向尺寸（控件高度 / 行距 / 标题块）同样用 96 DPI 基准 + Ui.S 换算，
    /// 保证横向纵向单位严格一致、不发生错配，如此得到的布局在 100%–200% 任意 DPI 下不溢出。
    /// 中文无空格，自动换行无效（Label.AutoSize=false 也不会按字符断行），因此所有文本统一用
    /// “AutoSize=true + MaximumSize=Size(宽,0) + 行高对齐”实现软换行：Height=0 表示无限高，
    /// PreferredSize.Height 即为按该宽度换行后的真实高度。
    /// </summary>
    public class SponsorForm : Form
    {
        // ---- 逻辑单位基准（96 DPI 基准，均会按 Ui.S 缩放，保证水平/纵向同基准；Y 不再用 DeviceDpi）----
        private const int WinWidth = 1000;
        private const int WinHeight = 760;
        private const int HeadHeight = 76;
        /// <summary>
        /// Applied as the body panel's Padding, so the docked text, card and footer panels all sit
        /// inside this margin.
        /// </summary>
        private const int PadL = 32, PadT = 20, PadR = 32, PadB = 20;
        private const int TextWidth = 620;          // 文本最大宽度；文本区宽不足时收缩，绝不定宽溢出
        private const int CardWidth = 240;          // 二维码名片
        private const int CardPad = 16;
        private const int QrWidth = 200, QrHeight = 272;   // 二维码图片
        private const int CardHeight = 304;         // 名片高度 = 图片 16+272 + 余量
        private const int TitleBlock = 30;           // 标题块高度
        private const int BodyLine = 24;             // 正文/项目符号行距
        private const int SectionGap = 20;           // 段间距
        private const int EmblemX = 32;              // eyebrow 图块 X
        /// <summary>
        /// This evaluates to 76 logical units and is the left edge shared by both header labels.
        /// </summary>
        private const int TextX = 32 + 28 + 16;      // 标题文字 X

        /// <summary>
        /// The client width of _textHost is the only input Relayout uses to decide how wide the
        /// text may wrap.
        /// </summary>
        private readonly Panel _textHost;
        private readonly Panel _cardHost;
        private readonly Panel _footer;

        // 文本段：每段一个色条 + 标题 + 若干行，文本用 MaximumSize 软换行
        private readonly List<Section> _sections = new List<Section>();

        /// <summary>
        /// Groups the controls of one titled block for Relayout, although every control is added
        /// directly to _textHost. Relayout places Bar and Title first and then each row in
        /// insertion order.
        /// </summary>
        private sealed class Section
        {
            public Panel Bar;               // 色条
            public Label Title;
            public readonly List<Row> Rows = new List<Row>();
        }

        /// <summary>
        /// Lead is the dot label for a bullet or the glyph box for a field row. Relayout uses Field
        /// to choose the indent, lead size and vertical offset.
        /// </summary>
        private sealed class Row
        {
            public Control Lead;
            public Label Text;
            public bool Field;              // 字段行（图标 + 可点击文本）
            public bool Glyph;              // 字段行：头部为图标盒
        }

        /// <summary>
        /// WinForms docks the most recently added sibling first. So the footer takes the full
        /// bottom width, the card column sits to the right above it, and the text host fills the
        /// rest. The header is added after body, so it claims the top before body fills the
        /// remainder.
        /// </summary>
        public SponsorForm()
        {
            Text = "赞助支持 · " + Util.AppTitle;
            Width = Ui.S(WinWidth);
            Height = Ui.S(WinHeight);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; KeyPreview = true;
            BackColor = Color.White; Font = Ui.F9;
            AutoScaleMode = AutoScaleMode.None;
            // If the icon fails to load, the form keeps its default icon.
            try { Icon = Resource.AppIcon(); } catch { }

            var header = new Panel { Dock = DockStyle.Top, Height = Ui.S(HeadHeight), BackColor = Ui.Side };
            var hi = Ui.GlyphBox(Icons.Kind.Heart, 32, Color.White, Ui.Side);
            hi.Left = Ui.S(EmblemX); hi.Top = Ui.S(11);
            header.Controls.Add(hi);
            header.Controls.Add(new Label { Text = "赞助支持", Left = Ui.S(TextX), Top = Ui.S(11), AutoSize = true, Font = Ui.FTitle, ForeColor = Color.White, BackColor = Color.Transparent });
            header.Controls.Add(new Label { Text = "本软件免费使用。你的赞助将用于它的持续维护与改进。", Left = Ui.S(TextX), Top = Ui.S(47), AutoSize = true, Font = Ui.F8, ForeColor = Color.FromArgb(190, 200, 218), BackColor = Color.Transparent });

            var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Ui.S(PadL), Ui.S(PadT), Ui.S(PadR), Ui.S(PadB)) };
            _textHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            _cardHost = new Panel { Dock = DockStyle.Right, Width = Ui.S(CardWidth), BackColor = Color.White };
            _footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(48), BackColor = Color.White };
            // Draws a single separator line along the top edge of the footer.
            _footer.Paint += (s, e) => { try { using (var pen = new Pen(Ui.Line)) e.Graphics.DrawLine(pen, 0, 0, _footer.Width, 0); } catch { } };
            body.Controls.Add(_textHost); body.Controls.Add(_cardHost); body.Controls.Add(_footer);

            // The builders need the host panels to exist already, because they add their controls
            // into _textHost, _cardHost and _footer.
            BuildText();
            BuildCard();
            // BuildFooter returns the close button, which is later assigned as CancelButton.
            var close = BuildFooter();
            Controls.Add(body);
            Controls.Add(header);

            // 文本区布局依赖可用宽度：尺寸变化时必须重排
            _textHost.SizeChanged += (s, e) => Relayout();
            Shown += (s, e) => Relayout();

            // KeyPreview lets the form-level KeyDown see Escape even when a child control has
            // focus.
            CancelButton = close;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        // ---- 文本区：每段色条 + 标题 + 独立 Label ----
        private void BuildText()
        {
            // The order of these calls is the display order, because Relayout walks _sections and
            // their Rows in insertion order.
            var s1 = NewSection("赞助者权益");
            Bullet(s1, "全部功能免费使用，赞助不解锁、也不限制任何功能；");
            Bullet(s1, "问题邮件优先回复（工作日 1 个工作日内）；");
            Bullet(s1, "新版发布优先通知，可提前试用；");
            Bullet(s1, "功能需求可提交，评估后排期。");

            var s2 = NewSection("赞助用在哪里");
            Bullet(s2, "持续适配 Windows 更新与新版打印机驱动，避免升级后打不出来；");
            Bullet(s2, "修复现场问题、跟进新机型与纸张校准；");
            Bullet(s2, "开发新功能（导入模板、批量打印、报表与导出）；");
            Bullet(s2, "维护说明文档与示例数据，让工具能长期更新，而不是停在某个版本。");

            var s3 = NewSection("声明与约定");
            Bullet(s3, "赞助为自愿赠与，不构成购买服务、不构成对价；");
            Bullet(s3, "如需合同、发票或采购定制服务，请通过邮箱联系，走企业渠道办理；");
            Bullet(s3, "如误操作多付，请在 7 日内邮件联系，核实后退回；");
            Bullet(s3, "程序不读取、不上传任何支付信息，扫码支付由微信支付处理并适用其规则；");
            Bullet(s3, "未成年人请在监护人同意下操作；赞助不改变《最终用户许可协议》任何条款（v1.4）。");

            var s4 = NewSection("联系方式");
            // The two flags choose the click action: the first row copies to the clipboard and the
            // second opens the site.
            Field(s4, Icons.Kind.Mail, "sponsor@contact.example", true, false);
            Field(s4, Icons.Kind.Globe, "https://homepage.example/index.html", false, true);
        }

        private Section NewSection(string title)
        {
            var s = new Section();
            // New controls start at 0,0; only Relayout gives them their real positions.
            s.Bar = new Panel { BackColor = Ui.Accent, Size = Ui.SS(3, 16) };
            s.Title = new Label { Text = title, AutoSize = true, Font = Ui.F10B, ForeColor = Ui.Ink, BackColor = Color.Transparent };
            _textHost.Controls.Add(s.Bar);
            _textHost.Controls.Add(s.Title);
            _sections.Add(s);
            return s;
        }

        private void Bullet(Section sec, string text)
        {
            // The dot has a fixed size with AutoSize off, so only the text label's height changes
            // when the text wraps.
            var dot = new Label { Text = "·", AutoSize = false, Size = Ui.SS(12, 21), ForeColor = Ui.Sub, Font = Ui.F9, BackColor = Color.Transparent, TextAlign = ContentAlignment.TopLeft };
            // AutoSize here only produces wrapping after Relayout sets a MaximumSize width on this
            // label.
            var lbl = new Label { Text = text, AutoSize = true, Font = Ui.F9, ForeColor = Ui.Ink, BackColor = Color.Transparent };
            _textHost.Controls.Add(dot); _textHost.Controls.Add(lbl);
            sec.Rows.Add(new Row { Lead = dot, Text = lbl, Field = false });
        }

        private void Field(Section sec, Icons.Kind icon, string value, bool isMail, bool isSite)
        {
            // The glyph box and the label receive the same handler, so clicking either one
            // triggers the action.
            var gi = Ui.GlyphBox(icon, 16, Ui.Sub, Color.White);
            gi.Cursor = Cursors.Hand;
            var lbl = new Label { Text = value, AutoSize = true, Font = Ui.F9, ForeColor = Ui.Accent, BackColor = Color.Transparent, Cursor = Cursors.Hand };
            lbl.MouseEnter += (s, e) => lbl.ForeColor = Ui.AccentDark;
            lbl.MouseLeave += (s, e) => lbl.ForeColor = Ui.Accent;
            // The handler captures isMail and isSite. When both are false, a click does nothing.
            EventHandler handler = (s, e) =>
            {
                if (isMail)
                {
                    // A clipboard failure is ignored, and in that case no confirmation is shown.
                    try { Clipboard.SetText("sponsor@contact.example"); Util.Info("已复制：sponsor@contact.example"); } catch { }
                }
                else if (isSite) Open("https://homepage.example/index.html");
            };
            lbl.Click += handler; gi.Click += handler;
            _textHost.Controls.Add(gi); _textHost.Controls.Add(lbl);
            sec.Rows.Add(new Row { Lead = gi, Text = lbl, Field = true, Glyph = true });
        }

        /// <summary>
        /// Stacks the sections downward with a running y. Each title adds TitleBlock, each row adds
        /// at least BodyLine or its wrapped height, and SectionGap is added between sections but
        /// not after the last one. Example with unscaled units and one-line rows: the first
        /// section's four bullets take 30 + 4×24 = 126, plus a gap of 20, so the second title sits
        /// at y = 146.
        /// </summary>
        private void Relayout()
        {
            try
            {
                int w = _textHost.ClientSize.Width;
                // Nothing is placed until the host has a width; a later SizeChanged or Shown event
                // triggers the call again.
                if (w <= 0) return;
                // 文本最大宽度：可用宽度内收缩，绝不定宽溢出
                int tw = Math.Min(Ui.S(TextWidth), w);
                int y = 0;
                for (int i = 0; i < _sections.Count; i++)
                {
                    var sec = _sections[i];
                    sec.Bar.Left = 0; sec.Bar.Top = y + Ui.S(4); sec.Bar.Size = Ui.SS(3, 16);
                    sec.Title.Left = Ui.S(11); sec.Title.Top = y;
                    y += Ui.S(TitleBlock);
                    foreach (var row in sec.Rows)
                    {
                        if (row.Field)
                        {
                            int icon = Ui.S(16);
                            row.Lead.Left = icon;
                            row.Lead.Top = y + Ui.S(4);
                            row.Lead.Size = Ui.SS(16, 16);
                            // The text starts BodyLine past the icon's left edge, which is 16 + 24
                            // = 40 in unscaled units.
                            int tx = icon + Ui.S(BodyLine);
                            // The floor of 100 keeps the wrap width positive on a very narrow
                            // host, even though the text can then extend past tw.
                            int available = Math.Max(Ui.S(100), tw - tx);
                            row.Text.MaximumSize = new Size(available, 0);
                            row.Text.Left = tx;
                            row.Text.Top = y;
                            // PreferredSize is read after MaximumSize is set, so it reflects the
                            // wrapped height. A row is never shorter than BodyLine, which keeps
                            // one-line rows evenly spaced.
                            y += Math.Max(Ui.S(BodyLine), row.Text.PreferredSize.Height);
                        }
                        else
                        {
                            row.Lead.Left = Ui.S(2);
                            row.Lead.Top = y;
                            row.Lead.Size = Ui.SS(12, 21);
                            // Bullet text is indented 16 units, so its wrap width is tw minus that
                            // indent, with the same floor of 100.
                            int available = Math.Max(Ui.S(100), tw - Ui.S(16));
                            row.Text.MaximumSize = new Size(available, 0);
                            row.Text.Left = Ui.S(16);
                            row.Text.Top = y;
                            y += Math.Max(Ui.S(BodyLine), row.Text.PreferredSize.Height);
                        }
                    }
                    // Adding the gap only between sections keeps the final y equal to the bottom
                    // of the last row.
                    if (i < _sections.Count - 1) y += Ui.S(SectionGap);
                }
            }
            catch { }
        }

        // ---- 二维码名片 ----
        private void BuildCard()
        {
            // The card sits at the top-left of _cardHost. The caption and the note below it use
            // fixed tops of 313 and 339 measured from the same origin.
            var card = new Panel { Left = 0, Top = 0, Size = Ui.SS(CardWidth, CardHeight), BackColor = Color.White };
            card.Paint += (s, e) =>
            {
                try
                {
                    // The border width scales with the form but never drops below 1 pixel.
                    int bw = Math.Max(1, Ui.S(1)); // 边框宽度随 DPI 缩放，至少 1px
                    using (var pen = new Pen(Ui.Line, bw))
                    {
                        // The pen stroke is centered on the rectangle's outline, so insetting by
                        // half the width keeps the border inside the panel. For example, bw = 2
                        // gives inset 1 and a rectangle of width card.Width − 2.
                        int inset = bw / 2;
                        e.Graphics.DrawRectangle(pen, inset, inset, card.Width - bw, card.Height - bw);
                    }
                }
                catch { }
            };
            var qr = new PictureBox { Left = Ui.S(20), Top = Ui.S(CardPad), Size = Ui.SS(QrWidth, QrHeight), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            bool loaded = false;
            // QrWechat is treated as a file path. When it is null or empty, loading is skipped and
            // the placeholder is shown.
            string wx = Sponsor.QrWechat;
            if (!string.IsNullOrEmpty(wx))
            {
                // Copying into a new Bitmap lets the stream and source image be disposed right
                // away. An image made by Image.FromStream otherwise needs its stream to stay open.
                try { using (var s = File.OpenRead(wx)) using (var img = Image.FromStream(s)) { qr.Image = new Bitmap(img); loaded = qr.Image != null; } }
                catch { }
            }
            // Any failure, such as a missing or unreadable file, leaves loaded false and shows the
            // placeholder label instead.
            if (loaded) card.Controls.Add(qr);
            else card.Controls.Add(new Label { Text = "（未配置收款二维码）", Left = Ui.S(CardPad), Top = Ui.S(141), Width = Ui.S(208), Height = Ui.S(22), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Sub, Font = Ui.F9, BackColor = Color.White });
            _cardHost.Controls.Add(card);

            var cap = new Panel { Left = 0, Top = Ui.S(313), Width = Ui.S(CardWidth), Height = Ui.S(24), BackColor = Color.White };
            var sgi = Ui.GlyphBox(Icons.Kind.Scan, 14, Ui.Sub, Color.White);
            var st = new Label { Text = "微信扫码 · 自愿赞助", AutoSize = true, Font = Ui.F9, ForeColor = Ui.Ink, BackColor = Color.White };
            // The icon, a 6-unit gap and the text are centered as one group. Example: a caption
            // 240 wide with 150 of content starts the group at 45. The start is clamped to 0 when
            // the content is wider than the caption.
            int sw = Math.Max(0, st.PreferredSize.Width);
            int capContentW = sgi.Width + Ui.S(6) + sw;
            int capStart = Math.Max(0, (cap.Width - capContentW) / 2);
            sgi.Left = capStart;
            sgi.Top = (cap.Height - sgi.Height) / 2;
            st.Left = capStart + sgi.Width + Ui.S(6);
            // Centers the text vertically using its preferred height; the clamp keeps it from
            // moving above the caption top.
            st.Top = Math.Max(0, (cap.Height - st.PreferredSize.Height) / 2);
            cap.Controls.Add(sgi); cap.Controls.Add(st);
            _cardHost.Controls.Add(cap);

            // This note is centered across the full card width at a fixed top below the caption.
            _cardHost.Controls.Add(new Label { Text = "支持信用卡 / 零钱支付", Left = 0, Top = Ui.S(339), Width = Ui.S(CardWidth), Height = Ui.S(20), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Sub, Font = Ui.F8, BackColor = Color.White });
        }

        // ---- 底部三按钮（图标 + 字号 9）----
        private Button BuildFooter()
        {
            // Each button is created with width 100 and then wrapped with a glyph. The third
            // button must stay the close button, because its index is returned below.
            var btns = new[]
            {
                Ui.GlyphButton(Ui.Primary("复制邮箱", (s, e) => { try { Clipboard.SetText("sponsor@contact.example"); Util.Info("已复制：sponsor@contact.example"); } catch { } }, 100), Icons.Kind.Copy, 14),
                Ui.GlyphButton(Ui.Secondary("打开官网", (s, e) => Open("https://homepage.example/index.html"), 100), Icons.Kind.Globe, 14),
                Ui.GlyphButton(Ui.Secondary("关闭 (Esc)", (s, e) => Close(), 100), Icons.Kind.Close, 14)
            };
            int x = 0;
            // x advances by each button's actual width plus 8, so buttons that end up wider than
            // 100 still do not overlap.
            foreach (var b in btns) { b.Left = x; b.Top = Ui.S(16); _footer.Controls.Add(b); x += b.Width + Ui.S(8); }
            return btns[2];
        }

        /// <summary>
        /// UseShellExecute lets the system's default handler open the URL. Any failure is reported
        /// to the user as a warning that includes the exception message.
        /// </summary>
        private static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { Util.Warn("无法打开网址：" + ex.Message); }
        }
    }
}

/*
 * Shows a fixed-size About dialog with a colored header, a content panel of titled sections, and a
 * footer with three buttons. BuildContent fills the sections through NewSection, Field, Para,
 * Bullet and GlyphBullet. Each of these adds controls to _content and records them as a Row in its
 * Section without placing them. Relayout later positions everything top-down from those lists
 * whenever _content changes size and when the form is shown. Field values that have an action open
 * a web page or copy the mail address on click, and Open reports failures through Util.Warn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    /// <summary>「关于」：显示著作权与联系、许可方式、安全与隐私、赞助说明。</summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// _content holds every section control and is positioned only by Relayout; _footer holds
        /// the buttons.
        /// </summary>
        readonly Panel _content;
        readonly Panel _footer;

        /// <summary>
        /// These are unscaled layout values, each passed through Ui.S before use. FieldWidth spans
        /// a field row from its icon's left edge to its value's left edge, and TextX puts the
        /// header text to the right of the logo at EmblemX.
        /// </summary>
        const int WinWidth = 640;
        const int WinHeight = 706;
        const int HeadHeight = 72;
        const int PadL = 32, PadT = 16, PadR = 32, PadB = 16;
        const int FooterHeight = 48;
        const int TitleBlock = 28;
        const int RowHeight = 22;
        const int SectionGap = 14;
        const int FieldWidth = 80;
        const int BulletIndent = 20;
        const int EmblemX = 32;
        const int TextX = 76;

        /// <summary>
        /// Sections are kept in display order. _seps gets one panel for each section after the
        /// first, so it has one entry fewer than _sections, and Relayout places separator k after
        /// section k.
        /// </summary>
        readonly List<Section> _sections = new List<Section>();
        readonly List<Panel> _seps = new List<Panel>();

        sealed class Section { public Panel Bar; public Label Title; public readonly List<Row> Rows = new List<Row>(); }
        /// <summary>
        /// Relayout picks a row's layout from these flags. Field gives the three-column icon, name
        /// and value row. Otherwise a non-null Lead makes a bullet, and Glyph chooses the 16-square
        /// icon over the dot label. A null Lead means a paragraph. Name is set only on field rows.
        /// </summary>
        sealed class Row { public Control Lead; public Label Name; public Label Text; public bool Field; public bool Glyph; }

        public AboutForm()
        {
            Text = "关于 " + Util.AppTitle;
            Width = Ui.S(WinWidth);
            Height = Ui.S(WinHeight);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            KeyPreview = true;             // Esc 关闭
            BackColor = Color.White; Font = Ui.F9;
            // Sizes are set explicitly through Ui.S, so the form must not rescale them itself.
            AutoScaleMode = AutoScaleMode.None;
            // If the icon cannot be loaded, the form keeps the default icon.
            try { Icon = Resource.AppIcon(); } catch { }

            // ---------- 标题头 ----------
            Panel head = new Panel { Dock = DockStyle.Top, Height = Ui.S(HeadHeight), BackColor = Ui.Side };
            PictureBox logo = Ui.GlyphBox(Icons.Kind.Receipt, 32, Color.White, Ui.Side);
            logo.Left = Ui.S(EmblemX); logo.Top = Ui.S(8);
            head.Controls.Add(logo);
            head.Controls.Add(new Label
            {
                Text = Util.AppTitle, Left = Ui.S(TextX), Top = Ui.S(8),
                AutoSize = true, Font = Ui.FTitle, ForeColor = Color.White, BackColor = Color.Transparent,
            });
            head.Controls.Add(new Label
            {
                Text = "版本 v" + Program.AppVersion + "　·　付款申请单 / 费用报销单，240×140mm",
                Left = Ui.S(TextX), Top = Ui.S(44), AutoSize = true,
                Font = Ui.F8, ForeColor = Color.FromArgb(190, 200, 218), BackColor = Color.Transparent,
            });

            // ---------- 容器 ----------
            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            content.Padding = new Padding(Ui.S(PadL), Ui.S(PadT), Ui.S(PadR), Ui.S(PadB));
            _content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            _footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(FooterHeight), BackColor = Color.White };
            // Draws a one-line top border along the footer to separate it from the content; any
            // paint error is ignored.
            _footer.Paint += (s, e) =>
            {
                try
                {
                    using (Pen pen = new Pen(Ui.Line))
                        e.Graphics.DrawLine(pen, 0, 0, _footer.Width, 0);
                }
                catch { }
            };
            // WinForms docks controls in reverse z-order, so the control added last claims its
            // edge first. _footer takes the bottom before _content fills the rest, and head, added
            // after content below, takes the top in the same way.
            content.Controls.Add(_content);
            content.Controls.Add(_footer);

            // Controls are built before the resize handlers are attached; nothing is positioned
            // until Relayout runs.
            BuildContent();
            Button btnClose = BuildFooter();

            Controls.Add(content);
            Controls.Add(head);

            // Relayout repeats on every resize and runs once on Shown, when the panel has its real
            // width.
            _content.SizeChanged += (s, e) => Relayout();
            Shown += (s, e) => Relayout();

            // Enter and Esc both close the form through this button. The Esc KeyDown handler works
            // as well, because KeyPreview lets the form see keys first.
            AcceptButton = btnClose;
            CancelButton = btnClose;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        // ---------- 构建内容区 ----------
        void BuildContent()
        {
            // 著作权与联系
            Section contactSection = NewSection("著作权与联系");
            Field(contactSection, Icons.Kind.Building, "著作权人", "示例软件有限公司", Ui.Accent, "company");
            Field(contactSection, Icons.Kind.Mail, "联系邮箱", "contact@vendor.example", Ui.Accent, "mail");
            Field(contactSection, Icons.Kind.Globe, "官方网站", "https://vendor.example/index.html", Ui.Accent, "site");
            Field(contactSection, Icons.Kind.Copyright, "版权声明", "Copyright © 2026 示例软件有限公司 保留所有权利", Ui.Sub, null, Ui.F8);
            Field(contactSection, Icons.Kind.Shield, "备案号", "粤ICP备00000000号-1", Ui.Sub, "icp", Ui.F8);
            // 许可方式
            Section licenseModeSection = NewSection("许可方式");
            Para(licenseModeSection, "免费使用，界面无商业广告，所有功能不受限制。");
            Para(licenseModeSection, "安装或使用即表示同意《最终用户许可协议》（EULA v1.4，2026-11-29）。");
            // 安全与隐私
            Section privacySection = NewSection("安全与隐私");
            GlyphBullet(privacySection, Icons.Kind.CloudOff, "单机离线运行，不联网、不自动升级（升级用离线安装包）。");
            GlyphBullet(privacySection, Icons.Kind.Database, "全部数据只存在本机 %LOCALAPPDATA%\\PiaoXiaoYin，可备份 / 迁移。");
            GlyphBullet(privacySection, Icons.Kind.Shield, "不含任何第三方广告或统计 SDK（0 个 NuGet 包）。");
            GlyphBullet(privacySection, Icons.Kind.EyeOff, "无遥测、无崩溃上报，崩溃日志只写本地。");
            GlyphBullet(privacySection, Icons.Kind.Globe, "只有点击“官网”才会打开系统浏览器。");
            // 赞助说明
            Section sponsorSection = NewSection("赞助说明");
            Bullet(sponsorSection, "左侧菜单的「赞助支持」入口可在设置中隐藏，随时重新开启。");
            Bullet(sponsorSection, "收款二维码仅使用本机图片，不联网、不上传。");
        }

        /// <summary>
        /// Adds the accent bar and the title to _content. A separator is created only when a
        /// section already exists, so none appears above the first section.
        /// </summary>
        Section NewSection(string title)
        {
            Section s = new Section();
            s.Bar = new Panel { BackColor = Ui.Accent, Size = Ui.SS(3, 16) };
            s.Title = new Label
            {
                Text = title, AutoSize = true, Font = Ui.F10B, ForeColor = Ui.Ink, BackColor = Color.Transparent,
            };
            _content.Controls.Add(s.Bar);
            _content.Controls.Add(s.Title);
            if (_sections.Count > 0)
            {
                Panel sep = new Panel { BackColor = Ui.LineSoft, Height = Math.Max(1, Ui.S(1)) };
                _content.Controls.Add(sep);
                _seps.Add(sep);
            }
            _sections.Add(s);
            return s;
        }

        void Field(Section sec, Icons.Kind icon, string name, string value, Color color, string action, Font font = null)
        {
            PictureBox pb = Ui.GlyphBox(icon, 16, Ui.Sub, Color.White);
            Label lname = new Label
            {
                Text = name, AutoSize = false, Size = Ui.SS(58, RowHeight),
                ForeColor = Ui.Sub, Font = Ui.F9, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
            };
            // The width given here is replaced by Relayout, which sizes the value to the rest of
            // the row width.
            Label lvalue = new Label
            {
                Text = value, AutoSize = false, Size = Ui.SS(10, RowHeight),
                ForeColor = color, Font = font ?? Ui.F9, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
            };
            if (action != null)
            {
                lvalue.Cursor = Cursors.Hand;
                lvalue.MouseEnter += (s, e) => { lvalue.ForeColor = Ui.AccentDark; };
                lvalue.MouseLeave += (s, e) => { lvalue.ForeColor = color; };
                if (action == "mail")
                    lvalue.Click += (s, e) => { try { Clipboard.SetText("contact@vendor.example"); Util.Info("已复制：contact@vendor.example"); } catch { } };
                else
                    lvalue.Click += (s, e) =>
                    {
                        if (action == "site") Open("https://vendor.example/index.html");
                        else if (action == "company") Open("https://www.vendor.example");
                        else if (action == "icp") Open("https://beian.miit.gov.cn/");
                    };
            }
            _content.Controls.Add(pb);
            _content.Controls.Add(lname);
            _content.Controls.Add(lvalue);
            sec.Rows.Add(new Row { Lead = pb, Name = lname, Text = lvalue, Field = true, Glyph = true });
        }

        void Para(Section sec, string text)
        {
            Label l = new Label
            {
                Text = text, AutoSize = true, Font = Ui.F9, ForeColor = Ui.Ink, BackColor = Color.Transparent,
            };
            _content.Controls.Add(l);
            // With no Lead, Relayout lays this row out as a paragraph.
            sec.Rows.Add(new Row { Text = l, Field = false });
        }

        void Bullet(Section sec, string text)
        {
            Label sq = new Label
            {
                Text = "·", AutoSize = false, Size = Ui.SS(12, 21),
                ForeColor = Ui.Sub, Font = Ui.F9, BackColor = Color.Transparent, TextAlign = ContentAlignment.TopLeft,
            };
            Label l = new Label
            {
                Text = text, AutoSize = true, Font = Ui.F9, ForeColor = Ui.Ink, BackColor = Color.Transparent,
            };
            _content.Controls.Add(sq);
            _content.Controls.Add(l);
            // Glyph stays false, so Relayout uses the dot's own size and position.
            sec.Rows.Add(new Row { Lead = sq, Text = l, Field = false });
        }

        void GlyphBullet(Section sec, Icons.Kind icon, string text)
        {
            PictureBox pb = Ui.GlyphBox(icon, 16, Ui.Sub, Color.White);
            Label l = new Label
            {
                Text = text, AutoSize = true, Font = Ui.F9, ForeColor = Ui.Ink, BackColor = Color.Transparent,
            };
            _content.Controls.Add(pb);
            _content.Controls.Add(l);
            sec.Rows.Add(new Row { Lead = pb, Text = l, Field = false, Glyph = true });
        }

        // ---------- 布局计算 ----------
        // 按区段顺序自上而下排：标题条 / 标题，再逐行排字段、要点、段落，区段之间加分隔线。
        void Relayout()
        {
            try
            {
                int viewW = _content.ClientSize.Width;
                // 面板还没测出宽度（构造早期）—— 跳过，下一次 SizeChanged 会重排
                if (viewW <= 0) return;
                int yy = 0;
                int sepIdx = 0;

                for (int si = 0; si < _sections.Count; si++)
                {
                    Section s = _sections[si];

                    // The 16-high bar sits 4 below the title's top, beside the title, and each
                    // title takes a TitleBlock of 28 before its first row.
                    s.Bar.Left = 0;
                    s.Bar.Top = yy + Ui.S(4);
                    s.Bar.Size = Ui.SS(3, 16);
                    s.Title.Left = Ui.S(11);
                    s.Title.Top = yy;
                    yy += Ui.S(TitleBlock);

                    foreach (Row r in s.Rows)
                    {
                        // Field row example, taking each Ui.S result as equal to its input, with
                        // viewW 560. The icon is at 16. The name is at 16 + 22 = 38, with width
                        // max(40, 80 − 22) = 58. The value is at 16 + 80 = 96, with width max(80,
                        // 560 − 96) = 464. The row then advances by 22.
                        if (r.Field)
                        {
                            const int leadW = 16;
                            int nameW = Ui.S(FieldWidth);
                            r.Lead.Left = Ui.S(leadW);
                            r.Lead.Top = yy + Ui.S(3);
                            r.Lead.Size = Ui.SS(16, 16);
                            r.Name.Left = Ui.S(leadW) + Ui.S(RowHeight);
                            r.Name.Top = yy;
                            r.Name.Width = Math.Max(Ui.S(40), nameW - Ui.S(RowHeight));
                            r.Name.Height = Ui.S(RowHeight);
                            r.Text.Left = Ui.S(leadW) + nameW;
                            r.Text.Top = yy;
                            r.Text.Width = Math.Max(Ui.S(FieldWidth), viewW - Ui.S(leadW) - nameW);
                            r.Text.Height = Ui.S(RowHeight);
                            yy += Ui.S(RowHeight);
                        }
                        else if (r.Lead != null)      // 带圆点的要点行
                        {
                            if (r.Glyph)
                            {
                                r.Lead.Left = 0;
                                r.Lead.Top = yy + Ui.S(3);
                                r.Lead.Size = Ui.SS(16, 16);
                            }
                            else                            // 普通文本圆点
                            {
                                r.Lead.Left = Ui.S(2);
                                r.Lead.Top = yy;
                                r.Lead.Size = Ui.SS(12, 21);
                            }
                            int textW = Math.Max(Ui.S(120), viewW - Ui.S(BulletIndent));
                            // A MaximumSize with this width and height 0 makes the auto-sized
                            // label wrap at textW and grow downward. The row advances by the
                            // larger of its preferred height and RowHeight, so a two-line bullet
                            // pushes the next row down. For example, viewW 560 gives textW 540.
                            r.Text.MaximumSize = new Size(textW, 0);
                            r.Text.Left = Ui.S(BulletIndent);
                            r.Text.Top = yy;
                            yy += Math.Max(Ui.S(RowHeight), r.Text.PreferredSize.Height);
                        }
                        else // 段落（普通说明文字）
                        {
                            // Paragraphs wrap the same way, indented 16.
                            int textW = Math.Max(Ui.S(120), viewW - Ui.S(16));
                            r.Text.MaximumSize = new Size(textW, 0);
                            r.Text.Left = Ui.S(16);
                            r.Text.Top = yy;
                            yy += Math.Max(Ui.S(RowHeight), r.Text.PreferredSize.Height);
                        }
                    }
                    // A separator goes after every section but the last, 6 below its last row, and
                    // the next title starts SectionGap (14) below. The index check stops at the
                    // end of _seps.
                    if (si < _sections.Count - 1)
                    {
                        if (sepIdx < _seps.Count)
                        {
                            Panel sep = _seps[sepIdx];
                            sep.Left = 0;
                            sep.Top = yy + Ui.S(6);
                            sep.Width = viewW;
                            sep.Height = Math.Max(1, Ui.S(1));
                        }
                        sepIdx++;
                        yy += Ui.S(SectionGap);
                    }
                }
            }
            catch { /* 窗体构造/正在关闭时的重排出错，整体吞掉（关于是一次性界面） */ }
        }

        // ---------- Footer ----------
        // 底部按钮：打开官网 / 复制邮箱 / 关闭。返回「关闭」按钮。
        Button BuildFooter()
        {
            Button btnWeb = Ui.GlyphButton(Ui.Secondary("打开官网", (s, e) => Open("https://vendor.example/index.html"), 100), Icons.Kind.Globe, 14);
            Button btnCopy = Ui.GlyphButton(Ui.Secondary("复制邮箱", (s, e) =>
            {
                try { Clipboard.SetText("contact@vendor.example"); Util.Info("已复制：contact@vendor.example"); } catch { }
            }, 100), Icons.Kind.Copy, 14);
            Button btnClose = Ui.GlyphButton(Ui.Primary("关闭 (Esc)", (s, e) => Close(), 100), Icons.Kind.Close, 14);

            // Buttons are laid out left to right from x = 0, each starting 8 after the previous
            // button's right edge, using the width each button already has.
            int bx = 0;
            foreach (Button btn in new[] { btnWeb, btnCopy, btnClose })
            {
                btn.Left = bx;
                btn.Top = Ui.S(8);
                _footer.Controls.Add(btn);
                bx += btn.Width + Ui.S(8);
            }
            // Returned so the constructor can make it both AcceptButton and CancelButton.
            return btnClose;
        }

        /// <summary>
        /// UseShellExecute = true hands the URL to the shell, which opens it with the default
        /// handler; without it, Process.Start would try to run the URL as a program. Any failure is
        /// shown as a warning with its message.
        /// </summary>
        static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Util.Warn("无法打开网址：" + ex.Message); }
        }
    }
}

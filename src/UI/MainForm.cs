/*
 * Builds and runs the application's main window: a left sidebar of five page buttons, a content
 * panel that holds one page view at a time, and a bottom status bar. The constructor loads the
 * config, opens the database (falling back to a data folder under the install directory), builds
 * the layout, shows the entry page, and offers demo data once the window is first shown. Page
 * views are created lazily by Show and kept for reuse. The archive and report views re-query only
 * when the database revision has changed since their last load. Keyboard shortcuts route to
 * whichever page is current. Closing saves the window size and may take a backup before disposing
 * the database.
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
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and passed to every page view; changes such as window
        /// size and the first-run flag are written back through Save.
        /// </summary>
        private readonly AppConfig _cfg;
        /// <summary>
        /// Stays null when both database locations fail to open; Show and FirstRunPrompt then
        /// return early, so the window runs with no pages.
        /// </summary>
        private AppDb _db;
        private Panel _content;
        private Panel _statusBar;
        private Label _statusLeft;
        private Label _statusRight;
        /// <summary>
        /// Each page view starts null and is created on the first Show of its key, then hidden
        /// rather than destroyed on later switches.
        /// </summary>
        private EntryView _entry;
        private ArchiveView _archive;
        private ReportView _report;
        private TemplateView _tpl;
        private SettingsView _settings;
        private Label _footInfo;
        private Panel _sponsorBox;
        // 仅在数据版本号变化时刷新对应视图（避免切换时重复全量加载）
        private long _revArchive;
        /// <summary>
        /// Compared with _db.Revision in Show; RefreshDataViews sets both to -1 so the next
        /// comparison differs, as long as the database revision is not -1.
        /// </summary>
        private long _revReport;
        /// <summary>
        /// Filled in page order by BuildSidebar; UpdateFoot walks it to mark the button whose Key
        /// matches _current.
        /// </summary>
        private readonly List<NavButton> _navs = new List<NavButton>();
        /// <summary>
        /// Key of the page now shown; starts empty so the first Show call never takes the same-page
        /// early return.
        /// </summary>
        private string _current = "";

        public MainForm()
        {
            // Directories and config come before the database, because the fallback path and error
            // message below read Util paths and _cfg.
            Util.EnsureDirs();
            _cfg = AppConfig.Load();
            _cfg.SeedDefaultsIfNeeded();
            try
            {
                // On failure the exception is logged and a second location is tried; only if that
                // also fails does the form continue without a database.
                _db = AppDb.OpenDefault();
            }
            catch (Exception ex)
            {
                Util.Log("db", ex.ToString());
                // 尝试回退到“程序同目录/data”（ProgramData / Program Files 下常无写权限）
                string first = Util.DbPath;
                try
                {
                    // Fallback location is InstallDir\data\piaoju.db; its folder is created first,
                    // and the user is warned with both the failed path and the reason.
                    string fb = Path.Combine(Util.InstallDir, "data", "piaoju.db");
                    Directory.CreateDirectory(Path.GetDirectoryName(fb));
                    _db = AppDb.Open(fb);
                    Util.Warn("数据目录不可用（" + first + "），已回退到：\n" + fb + "\n\n原因：" + ex.Message);
                }
                catch (Exception ex2)
                {
                    // Second failure is written to a crash report whose location is included in
                    // the error box, together with things to check.
                    string crash = Crash.Report(ex2, "打开数据库");
                    MessageBox.Show("无法打开数据库，程序将以“仅界面”模式运行（无法保存/查询）。\n\n" + ex2.Message +
                        "\n\n日志：" + crash +
                        "\n\n建议检查：\n1) 数据目录是否有写权限：" + Util.AppRoot + "\n2) 系统是否缺少 winsqlite3.dll（Windows 10 及以上自带）\n3) 是否被安全软件拦截",
                        Util.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            Text = Util.AppTitle + "  v" + Program.AppVersion + "　" + Util.AppSubTitle;
            Font = Ui.F9; AutoScaleMode = AutoScaleMode.None; BackColor = Ui.Bg;
            DoubleBuffered = true;          // 开启双缓冲，减少工具栏/表格重绘闪烁
            StartPosition = FormStartPosition.CenterScreen;
            // A missing or bad icon resource is ignored so the window still opens.
            try { Icon = Resource.AppIcon(); } catch { }
            MinimumSize = Ui.SS(1024, 680);
            // Runs after MinimumSize is set, and before any controls are added.
            ApplyInitialSize();

            // The content panel sits inside body, so the status bar can be docked at the bottom of
            // body rather than across the sidebar.
            _content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            body.Controls.Add(_content);
            BuildStatusBar(body);
            Controls.Add(body);
            BuildSidebar();          // 在 Content 之后 Dock，避免左侧栏被内容区盖住
            // With no database this call returns at once and the content area stays empty.
            Show("entry");

            FormClosing += OnClosing;
            // The prompt waits for Shown so the message box appears over a visible window; any
            // exception in it is logged instead of escaping the event.
            Shown += (s, e) => { try { FirstRunPrompt(); } catch (Exception ex) { Util.Log("firstrun", ex.ToString()); } };
        }

        // === 初始窗口尺寸（首次运行 / 无“记住上次大小”时采用的默认值） ===
        private void ApplyInitialSize()
        {
            // Sizes here are unscaled units; the final Width and Height go through Ui.S.
            float f = Ui.Factor;
            Rectangle r = Screen.PrimaryScreen.WorkingArea;
            // 首次运行默认约 1496 x 852；可用 PIAOJU_UI_SIZE=WxH 覆盖
            int defW = 1496, defH = 852, minW = 1024, minH = 680;
            // A saved size from an earlier session wins over the default; zero or negative values
            // mean none was saved.
            int w = _cfg.WindowW > 0 ? _cfg.WindowW : defW, h = _cfg.WindowH > 0 ? _cfg.WindowH : defH;
            // Set only when the environment variable gives a valid size; a pinned size skips the
            // fit-to-screen shrink.
            bool pinned = false;
            try
            {
                string dbg = Environment.GetEnvironmentVariable("PIAOJU_UI_SIZE");   // 校准/截图用
                if (!string.IsNullOrWhiteSpace(dbg))
                {
                    // Case is folded so both 1600x900 and 1600X900 parse; a value like 800x600 is
                    // rejected because it is below the 1024x680 minimum, and the saved or default
                    // size stays in force.
                    var p = dbg.ToLowerInvariant().Split('x');
                    int pw, ph;
                    if (p.Length == 2 && int.TryParse(p[0], out pw) && int.TryParse(p[1], out ph) && pw >= minW && ph >= minH) { w = pw; h = ph; pinned = true; }
                }
            }
            catch { }
            if (!pinned)
            {
                // 只按工作区收缩，不按显示缩放比放大窗口。
                // 否则 1536x864 分辨率在 125% DPI 下会被误判为可容纳 1920x1080。
                int availW = Math.Max(minW, (int)(r.Width / f) - 16);
                // Example: a 1536x824 working area at factor 1.25 gives availW = max(1024, 1228 -
                // 16) = 1212 and availH = max(680, 659 - 16) = 680, so the 1496x852 default
                // becomes 1212x680.
                int availH = Math.Max(minH, (int)(r.Height / f) - 16);
                w = Math.Min(w, availW);
                h = Math.Min(h, availH);
            }
            // Final clamp keeps a saved size smaller than the minimum from producing a window
            // below it.
            w = Math.Max(minW, w); h = Math.Max(minH, h);
            Width = Ui.S(w); Height = Ui.S(h);
        }

        // === 状态栏（当前页面提示 + 快捷键） ===
        private void BuildStatusBar(Control host)
        {
            // Draws a one-pixel line in Ui.Line along the top edge to separate the status bar from
            // the page.
            _statusBar = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(28), BackColor = Color.White };
            _statusBar.Paint += delegate(object s, PaintEventArgs e)
            {
                try { using (Pen p = new Pen(Ui.Line)) { e.Graphics.DrawLine(p, 0, 0, _statusBar.Width, 0); } }
                catch { }
            };
            _statusLeft = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Ui.F8, ForeColor = Ui.Sub, BackColor = Color.Transparent, Padding = Ui.SP(16, 0, 0, 0) };
            // Auto-sized, so its width follows the text and the layout handler below can
            // right-align it.
            _statusRight = new Label { AutoSize = true, Font = Ui.F8, ForeColor = Color.FromArgb(150, 160, 175), BackColor = Color.Transparent, Text = "Alt+1…5 切换菜单　F1 帮助　Ctrl+N 新建" };
            _statusBar.Controls.Add(_statusLeft);
            _statusBar.Controls.Add(_statusRight);
            // 右侧提示置于顶层，否则铺满的左侧标签会盖住它
            _statusRight.BringToFront();
            // 右侧快捷键提示紧贴面板右边缘（尺寸变化或句柄创建后重新计算）
            EventHandler layout = delegate(object s, EventArgs e)
            {
                try
                {
                    // Example: with a bar 800 wide, a label 300 wide and Ui.S(16) equal to 16,
                    // Left becomes 484; Top centres the label vertically.
                    _statusRight.Left = _statusBar.Width - _statusRight.Width - Ui.S(16);
                    _statusRight.Top = (_statusBar.Height - _statusRight.Height) / 2;
                }
                catch { }
            };
            _statusBar.Resize += layout;
            _statusBar.HandleCreated += layout;
            // Controls[0] is _statusLeft, the first control added, so the layout also runs when
            // that label gets its handle.
            _statusBar.Controls[0].HandleCreated += layout;
            host.Controls.Add(_statusBar);
            // Assigned after docking; Dock Fill then sets the label's actual size.
            _statusLeft.Height = Ui.S(28);
        }

        /// <summary>
        /// Called once after the window is shown; asks whether to load demo documents only when the
        /// doc table is empty and the first-run flag is still set.
        /// </summary>
        private void FirstRunPrompt()
        {
            if (Program.SuppressFirstRun) return;           // 仅刷新界面（设置/切换）时不再重复弹窗
            if (_db == null) return;                        // 数据库未打开，不再弹初始化窗（避免叠加）
            // COUNT(*) may come back as a 64-bit value, so it goes through Convert.ToInt64; a null
            // result counts as zero.
            object countObj = _db.Raw.Scalar("SELECT COUNT(*) FROM doc");
            int docCount = countObj == null ? 0 : (int)Convert.ToInt64(countObj);
            // Any existing documents clear the first-run flag, so a database filled elsewhere
            // never triggers the prompt.
            if (docCount > 0) { _cfg.FirstRun = false; _cfg.Save(); return; }
            // An empty database whose first-run flag was already cleared, for example after
            // clearing all data, is not prompted again.
            if (!_cfg.FirstRun) return;
            if (MessageBox.Show("数据库目前是空的。\n\n是否载入约 48 张示例单据（付款申请单 / 费用报销单，跨近 12 个月），\n以便快速体验录入、查询、批量打印与统计报表？\n\n示例数据可随时在“系统设置 → 清空全部数据”中删除。", "首次使用", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // Asks for 48 demo documents; n is whatever count the seeder reports inserting.
                int n = Seed.SeedDemo(_db, 48);
                // At first run only the entry view usually exists, so the archive is queried only
                // if it has already been created.
                if (_archive != null) _archive.Query();
                Util.Info("已载入 " + n + " 张示例单据。");
            }
            // Reached on both Yes and No, so declining also ends the prompt for good.
            _cfg.FirstRun = false; _cfg.Save();
        }

        private void BuildSidebar()
        {
            // Docked left and added after body; the nav buttons, sponsor box and footer labels are
            // positioned by hand inside it.
            var side = new Panel { Dock = DockStyle.Left, Width = Ui.S(196), BackColor = Ui.Side };
            Controls.Add(side);
            // 品牌区
            var brandTitle = new Label
            {
                Text = "票小印",
                Left = Ui.S(22),
                Top = Ui.S(22),
                Width = Ui.S(170),
                Height = Ui.S(34),
                Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent
            };
            side.Controls.Add(brandTitle);
            var brandByline = new Label
            {
                Text = "付款申请单 · 费用报销单",
                Left = Ui.S(23),
                Top = Ui.S(58),
                Width = Ui.S(170),
                Height = Ui.S(20),
                Font = Ui.F8,
                ForeColor = Color.FromArgb(150, 165, 190),
                BackColor = Color.Transparent
            };
            side.Controls.Add(brandByline);
            var items = new[] { "录入与打印", "查询与批量打印", "汇总与图表", "版面微调", "默认值与备份" };
            int top = Ui.S(102);
            // Uses PageKeys and PageNames in parallel with items, so all three arrays must keep
            // the same order and length; the 1-based index feeds the Alt+n badge.
            for (int i = 0; i < PageKeys.Length; i++)
            {
                string key = PageKeys[i];
                var b = new NavButton(key, PageNames[i], items[i], i + 1);
                b.Left = Ui.S(8); b.Top = top; b.Width = Ui.S(180); b.Height = Ui.S(56);
                // Reads the key from the sender rather than the loop variable, so each button
                // opens its own page.
                b.Click += delegate(object s, EventArgs e) { Show(((NavButton)s).Key); };
                side.Controls.Add(b); _navs.Add(b);
                // Buttons are 56 high on a 62 step, leaving a 6-unit gap between them.
                top += Ui.S(62);
            }
            // 赞助支持
            BuildAdSlot(side);
            _footInfo = new Label
            {
                Text = "",
                Left = Ui.S(22), Width = Ui.S(160), Height = Ui.S(20),
                Top = side.Height - Ui.S(66),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Font = Ui.F8, ForeColor = Color.FromArgb(140, 155, 180),
                Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            // The version footer and the label below both open the same About dialog; failures are
            // only logged.
            _footInfo.Click += delegate { try { using (var f = new AboutForm()) f.ShowDialog(this); } catch (Exception ex) { Util.Log("about", ex.Message); } };
            side.Controls.Add(_footInfo);
            // 关于 / 联系方式
            var about = new Label
            {
                Text = "关于 / 联系方式",
                Left = Ui.S(22), Width = Ui.S(160), Height = Ui.S(20),
                Top = side.Height - Ui.S(42),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Font = Ui.F8, ForeColor = Color.FromArgb(168, 182, 205),
                Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            about.Click += delegate { try { using (var f = new AboutForm()) f.ShowDialog(this); } catch (Exception ex) { Util.Log("about", ex.Message); } };
            side.Controls.Add(about);
            // 版权行
            var brandCopyright = new Label
            {
                Text = "© 2026 示例软件工作室",
                Left = Ui.S(22), Width = Ui.S(160), Height = Ui.S(18),
                Top = side.Height - Ui.S(24),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Font = Ui.F8, ForeColor = Color.FromArgb(120, 135, 160),
                BackColor = Color.Transparent
            };
            side.Controls.Add(brandCopyright);
            // Bottom-anchored labels are also re-placed from the sidebar height on every resize,
            // keeping them 66, 42 and 24 units above the bottom edge.
            side.Resize += delegate { _footInfo.Top = side.Height - Ui.S(66); about.Top = side.Height - Ui.S(42); brandCopyright.Top = side.Height - Ui.S(24); };
        }

        // 底部赞助入口：点击打开赞助说明窗口
        private void BuildAdSlot(Panel side)
        {
            try
            {
                // When the sponsor entry is hidden in config, no box is created and the sidebar
                // keeps only its nav buttons and footer.
                if (_cfg.HideAds) return;                 // 赞助入口已关闭
                var box = new Panel
                {
                    Width = side.Width - Ui.S(24), Height = Ui.S(86),
                    Left = Ui.S(12), Top = 0,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                    BackColor = Color.FromArgb(30, 41, 59), Cursor = Cursors.Hand
                };
                box.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (Pen p = new Pen(Color.FromArgb(58, 72, 100))) e.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1);
                };
                box.Click += delegate { OpenSponsor(); };
                var heading = new Label { Text = "♥ 赞助支持", AutoSize = true, Left = Ui.S(10), Top = Ui.S(10), ForeColor = Color.White, Font = Ui.F9B, Cursor = Cursors.Hand, BackColor = Color.Transparent };
                heading.Click += delegate { OpenSponsor(); };
                box.Controls.Add(heading);
                var slogan = new Label { Text = "免费使用 · 欢迎自愿赞助", AutoSize = false, Left = Ui.S(10), Top = Ui.S(34), Width = box.Width - Ui.S(20), Height = Ui.S(20), ForeColor = Color.FromArgb(176, 190, 212), Font = Ui.F8, Cursor = Cursors.Hand, BackColor = Color.Transparent };
                slogan.Click += delegate { OpenSponsor(); };
                box.Controls.Add(slogan);
                var more = new Label { Text = "查看权益与声明 ›", AutoSize = false, Left = Ui.S(10), Top = Ui.S(56), Width = box.Width - Ui.S(20), Height = Ui.S(20), ForeColor = Color.FromArgb(120, 200, 255), Font = Ui.F8, Cursor = Cursors.Hand, BackColor = Color.Transparent };
                more.Click += delegate { OpenSponsor(); };
                box.Controls.Add(more);
                side.Controls.Add(box);
                _sponsorBox = box;
                // Keeps the box above the footer labels but never higher than Ui.S(140); example
                // at factor 1: a 900-high sidebar gives Top 688, a 300-high one gives 140.
                Action place = delegate
                {
                    try
                    {
                        box.Left = Ui.S(12); box.Width = side.Width - Ui.S(24); box.Top = Math.Max(Ui.S(140), side.Height - Ui.S(212));
                    }
                    catch { }
                };
                place();
                side.Resize += delegate { place(); };
                // Placed again on Shown because the sidebar height is final only once the window
                // is laid out.
                Shown += delegate { place(); };
            }
            catch (Exception ex) { Util.Log("sponsorbox", ex.Message); }
        }

        /// <summary>
        /// All four click targets in the sponsor box call this, so clicking anywhere on the box
        /// opens the same dialog.
        /// </summary>
        private void OpenSponsor()
        {
            try { using (var f = new SponsorForm()) f.ShowDialog(this); }
            catch (Exception ex) { Util.Log("sponsor", ex.Message); }
        }

        private void UpdateFoot()
        {
            _footInfo.Text = "v" + Program.AppVersion + "　·　本机数据";
            // Highlights exactly the button whose key matches the current page; NavButton repaints
            // only when its state changes.
            foreach (var n in _navs) n.Active = (n.Key == _current);
        }

        /// <summary>
        /// Replaces a leading LocalApplicationData path with %LOCALAPPDATA%, ignoring case; any
        /// other path, or an exception such as from a null argument, returns the input unchanged.
        /// </summary>
        private static string ShortPath(string p)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (p.StartsWith(appData, StringComparison.OrdinalIgnoreCase))
                    return "%LOCALAPPDATA%" + p.Substring(appData.Length);
            }
            catch { }
            return p;
        }

        // 修改类操作后调用：强制让「数据档案 / 报表统计」下次切入时重新统计
        public void RefreshDataViews()
        {
            // Queries both views now if they exist, and the -1 marks also force a query on the
            // next switch; each view's failure is logged separately so one cannot block the other.
            _revArchive = -1; _revReport = -1;
            try { if (_archive != null) _archive.Query(); } catch (Exception ex) { Util.Log("refresh", ex.Message); }
            try { if (_report != null) _report.Query(); } catch (Exception ex) { Util.Log("refresh", ex.Message); }
        }

        /// <summary>
        /// Switches the content area to the page named by key; any key other than the four listed
        /// falls through to the settings page.
        /// </summary>
        public void Show(string key)
        {
            if (_db == null) return;
            Control visible = null;
            // The same-page shortcut needs a visible view; otherwise calling Show with the current
            // key after all views were hidden would leave the area blank.
            foreach (Control c in _content.Controls) if (c.Visible) { visible = c; break; }
            if (key == _current && visible != null) return;
            try
            {
                _content.SuspendLayout();
                // The entry preview is switched off before every switch, including a switch back
                // to entry, where it is switched on again below.
                if (_entry != null) _entry.SetPreviewActive(false);   // 离开录入：让预览定稿，避免重复刷新
                foreach (Control c in _content.Controls) c.Visible = false;
                if (key == "entry")
                {
                    if (_entry == null)
                    {
                        _entry = new EntryView(_cfg, _db) { Dock = DockStyle.Fill };
                        // Wired once, at creation; entry saves re-query the archive only while it
                        // is visible, and a hidden archive relies on the revision check instead.
                        _entry.DataChanged += delegate { if (_archive != null && _archive.Visible) _archive.Query(); };
                        _content.Controls.Add(_entry);
                    }
                    // 进入录入时无论是否刚刷新都要把预览拉回最新（防止从其它页回来时仍是旧纸）
                    _entry.SetPreviewActive(true);
                    _entry.Visible = true; _entry.BringToFront();
                }
                else if (key == "archive")
                {
                    if (_archive == null)
                    {
                        _archive = new ArchiveView(_cfg, _db) { Dock = DockStyle.Fill };
                        // Show("entry") creates the entry view if needed, so _entry is not null by
                        // the time OpenDoc runs.
                        _archive.OpenRequested += delegate(long id) { Show("entry"); _entry.OpenDoc(_db.GetDoc(id)); };
                        _content.Controls.Add(_archive);
                    }
                    _archive.Visible = true; _archive.BringToFront();
                    // The stored revision is updated before Query, so a query that throws is not
                    // retried on the next switch unless the revision changes again.
                    if (_db.Revision != _revArchive) { _revArchive = _db.Revision; _archive.Query(); }
                }
                else if (key == "report")
                {
                    if (_report == null)
                    {
                        _report = new ReportView(_cfg, _db) { Dock = DockStyle.Fill };
                        _content.Controls.Add(_report);
                    }
                    _report.Visible = true; _report.BringToFront();
                    if (_db.Revision != _revReport) { _revReport = _db.Revision; _report.Query(); }
                }
                else if (key == "template")
                {
                    if (_tpl == null)
                    {
                        _tpl = new TemplateView(_cfg) { Dock = DockStyle.Fill };
                        // Saving a template reloads templates in the entry view only if it has
                        // been created; a later-created entry view loads them itself.
                        _tpl.TemplateSaved += delegate { if (_entry != null) _entry.ReloadTemplates(); };
                        _content.Controls.Add(_tpl);
                    }
                    _tpl.Visible = true; _tpl.BringToFront();
                }
                else
                {
                    if (_settings == null)
                    {
                        _settings = new SettingsView(_cfg, _db) { Dock = DockStyle.Fill };
                        _content.Controls.Add(_settings);
                    }
                    _settings.Visible = true; _settings.BringToFront();
                }
                // Set only after the new view is shown, so UpdateFoot and UpdateChrome read the
                // page just opened.
                _current = key;
                UpdateFoot();
                UpdateChrome();
            }
            finally { _content.ResumeLayout(); }
        }

        private void UpdateChrome()
        {
            // A key not in PageKeys gives an empty page name and leaves the status text unchanged.
            int idx = Array.IndexOf(PageKeys, _current);
            string page = idx >= 0 ? PageNames[idx] : "";
            Text = Util.AppTitle + "  v" + Program.AppVersion + (page.Length > 0 ? "　—　" + page : "");
            // Also restores the page hint after SetStatusTip has replaced it.
            if (_statusLeft != null && idx >= 0) _statusLeft.Text = page + "　·　" + PageHints[idx];
        }

        // 全局快捷键
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Modifiers are matched exactly, so Ctrl+Shift+P reaches only the preview branch and
            // Ctrl+P only print.
            Keys key = keyData & Keys.KeyCode, mod = keyData & Keys.Modifiers;
            if (mod == Keys.Control && key == Keys.N) { NewDoc(); return true; }
            if (mod == Keys.Control && key == Keys.S) { SaveCurrent(); return true; }
            if (mod == (Keys.Control | Keys.Shift) && key == Keys.P) { PreviewCurrent(); return true; }
            if (mod == Keys.Control && key == Keys.P) { PrintCurrent(); return true; }
            if (mod == Keys.None && key == Keys.F5) { RefreshCurrent(); return true; }
            if (mod == Keys.None && key == Keys.F1) { ShowHelp(); return true; }
            // Alt+1 to Alt+5 pick pages in PageKeys order; Alt+6 has no page and opens the About
            // dialog instead.
            if (mod == Keys.Alt && key >= Keys.D1 && key <= Keys.D6)
            {
                // Keys.D1 to D6 are consecutive values, so subtracting D1 gives 0 to 5.
                int idx = key - Keys.D1;
                if (idx >= 0 && idx < PageKeys.Length) { Show(PageKeys[idx]); return true; }
                if (idx == 5)
                {
                    try { using (var f = new AboutForm()) f.ShowDialog(this); }
                    catch (Exception ex) { Util.Log("about", ex.Message); }
                    return true;
                }
            }
            // Keys not handled here go on to the focused control.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void NewDoc()
        {
            // Switches to the entry page first so the new document is visible, even when started
            // from another page.
            try { Show("entry"); if (_entry != null) _entry.NewDoc(); }
            catch (Exception ex) { Util.Error("新建失败：" + ex.Message); }
        }
        private void SaveCurrent()
        {
            try
            {
                // Each page that can save does so; the archive and report pages only get a
                // status-bar tip.
                if (_current == "entry" && _entry != null) { _entry.SaveCurrent(false); return; }
                if (_current == "template" && _tpl != null) { _tpl.SaveTemplate(); return; }
                if (_current == "settings" && _settings != null) { _settings.SaveSettings(); return; }
                SetStatusTip("当前页面没有可保存的内容。");
            }
            catch (Exception ex) { Util.Error("保存失败：" + ex.Message); }
        }
        private void PrintCurrent()
        {
            try
            {
                // On the archive page Ctrl+P means batch printing of the archive's documents
                // rather than a single document.
                if (_current == "entry" && _entry != null) { _entry.PrintCurrent(); return; }
                if (_current == "archive" && _archive != null) { _archive.BatchPrint(); return; }
                SetStatusTip("当前页面没有可直接打印的内容。");
            }
            catch (Exception ex) { Util.Error("打印失败：" + ex.Message); }
        }
        private void PreviewCurrent()
        {
            try
            {
                if (_current == "entry" && _entry != null) { _entry.ShowPreview(); return; }
                if (_current == "archive" && _archive != null) { _archive.PreviewPrint(); return; }
                SetStatusTip("当前页面没有可预览的内容。");
            }
            catch (Exception ex) { Util.Error("预览失败：" + ex.Message); }
        }
        private void RefreshCurrent()
        {
            try
            {
                // Each view refreshes by its own method; the archive and report re-query directly,
                // bypassing the revision check.
                if (_current == "entry" && _entry != null) _entry.RefreshData();
                else if (_current == "archive" && _archive != null) _archive.Query();
                else if (_current == "report" && _report != null) _report.Query();
                else if (_current == "template" && _tpl != null) _tpl.RefreshData();
                else if (_current == "settings" && _settings != null) _settings.RefreshData();
            }
            catch (Exception ex) { Util.Error("刷新失败：" + ex.Message); }
        }

        // 说明文件不存在时写入默认内容到程序目录，再用记事本打开
        private void ShowHelp()
        {
            try
            {
                // The help file lives beside the program, so writing it needs write access to the
                // install directory; any failure is reported through Util.Error.
                string p = Path.Combine(Util.InstallDir, "使用说明.txt");
                // An existing file is never overwritten, so a user-edited copy is kept.
                if (!File.Exists(p))
                {
                    // Encoding.UTF8 writes a byte-order mark, which lets Notepad read the Chinese
                    // text correctly.
                    File.WriteAllText(p,
@"票小印 使用说明
========================================
一、开单录入
  1. 左侧选择“付款申请单”或“费用报销单”页签。
  2. 新建单据时自动带入“系统设置”中的默认值；收款单位支持历史选择，选中后自动带出账号与开户行。
  3. 金额输入后自动显示人民币大写；报销单合计自动计算。
  4. 右侧为实时预览，所见即所得（240×140mm，白纸打印）。
  5. Ctrl+S 保存；Ctrl+Shift+P 打印预览；Ctrl+P 打印。
  6. Alt+1…5 切换主菜单；F1 打开本说明；F5 刷新当前页面。

二、批量导入
  1. “系统设置 → 生成导入模板”，得到两张 xlsx 模板。
  2. 按模板填写数据（表头不可删除），保存后点击“导入 XLSX”。
  3. 导入预览会逐行校验，红色为错误行，可选择只导入正确行。

三、数据档案
  按类型/日期/状态/关键字查询，双击查看修改；支持批量打印、导出 Excel、打印空白单据。

四、报表统计
  按月份/部门/收款单位/付款方式汇总，含柱状图，可导出 Excel。

五、模板微调
  可调整表格位置、宽高、列宽、行高、字号、线宽与各元素显示开关；保存后立即生效。
  页边距不在模板里设置，统一放在“打印设置”的每打印机预设中。

六、打印与纸张
  单据设计尺寸为 240×140mm。页边距默认基准 10mm，单边最小 5mm、最大 40mm；
  实际生效边距 = max(用户边距, 驱动不可打印区)。打印时 1:1 优先：
  只要版面墨迹（约四周留白 10mm）能放进内容框，就不缩放；只有放不下才等比缩小。
  纸张可横向 240×140 或纵向 140×240（内容自动旋转 90°/270°）。
  “按纸张预览”与真实打印使用同一套几何；校准页可打印 10mm 刻度尺、
  可打印区虚线、内容框实线及生效边距/缩放比例。
  内容微调按纸面坐标（X 右为正 / Y 下为正），会被限制在可打印区可用余量内；
  越界时预览/打印会提示“已限制在可用范围”或“超出可打印区，将被裁切”。
  PDF 为 240×140mm 设计版式（1:1，不套用打印机边距），与“设计版式预览”一致。

七、数据位置
  数据目录：%LOCALAPPDATA%\PiaoXiaoYin，包含 data（数据库）、backup（备份）、templates（模板）等。
  程序本身可在“系统设置 → 打开数据目录”中查看与备份。
", System.Text.Encoding.UTF8);
                }
                // The path is quoted so a folder name containing spaces is passed as one argument.
                System.Diagnostics.Process.Start("notepad.exe", "\"" + p + "\"");
            }
            catch (Exception ex) { Util.Error("无法打开说明：" + ex.Message); }
        }

        /// <summary>
        /// The tip replaces the page hint until the next page switch rewrites it in UpdateChrome.
        /// </summary>
        private void SetStatusTip(string text)
        {
            if (_statusLeft != null) _statusLeft.Text = text;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Only the entry view's unsaved state is checked; Cancel is the default button,
                // and choosing it aborts the close before anything is saved.
                if (_entry != null && _entry.HasUnsaved)
                {
                    if (MessageBox.Show("当前单据还有未保存的修改，确定退出吗？", Util.AppTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                    { e.Cancel = true; return; }
                }
                // 记住窗口尺寸（按“无缩放”尺寸保存，下次启动按当前缩放比换算）
                _cfg.WindowW = Math.Max(1, (int)Math.Round(Width / Ui.Factor));
                // Example: a window 1500 wide at factor 1.25 is stored as 1200, which
                // ApplyInitialSize later scales back up.
                _cfg.WindowH = Math.Max(1, (int)Math.Round(Height / Ui.Factor));
                _cfg.FirstRun = false;
                _cfg.Save();
                // 只有最近 20 小时内已有备份时才跳过；否则自动补一次
                if (_cfg.AutoBackup)
                {
                    // A backup is taken unless the newest file matching piaoju-*.db was written
                    // less than 20 hours ago; errors while checking leave needBackup true.
                    bool needBackup = true;
                    try
                    {
                        if (Directory.Exists(Util.BackupDir))
                        {
                            // Picks the newest file by name order, then uses that file's
                            // last-write time for the age check.
                            string lastBk = Directory.GetFiles(Util.BackupDir, "piaoju-*.db").OrderByDescending(x => x).FirstOrDefault();
                            if (lastBk != null && (DateTime.Now - File.GetLastWriteTime(lastBk)).TotalHours < 20)
                                needBackup = false;
                        }
                    }
                    catch { }
                    // Runs only with an open database; with no database there is nothing to back
                    // up.
                    if (needBackup && _db != null) _db.BackupNow();
                }
                // Disposed last, after the backup; the field is cleared so later calls see no
                // database.
                if (_db != null) { _db.Dispose(); _db = null; }
            }
            catch (Exception ex) { Util.Log("closing", ex.ToString()); }
        }

        /// <summary>
        /// Parallel to PageKeys and PageHints: the same index is the same page everywhere in this
        /// form.
        /// </summary>
        private static readonly string[] PageNames = { "开单录入", "数据档案", "报表统计", "模板微调", "系统设置" };
        private static readonly string[] PageHints = { "填写后 Ctrl+S 保存；Ctrl+Shift+P 预览，Ctrl+P 打印", "双击行可查看/修改；选中多行可批量打印或删除", "选择期间与汇总维度后点“统计”；可导出 Excel", "调整后点“保存模板”立即生效；右侧为实时预览", "修改后点 Ctrl+S 保存；打印参数按打印机分别记忆" };
        private static readonly string[] PageKeys = { "entry", "archive", "report", "template", "settings" };

        /// <summary>
        /// Owner-drawn sidebar entry showing a title, a short description and an Alt+n badge, with
        /// separate colours for normal, hover and active.
        /// </summary>
        private sealed class NavButton : Control
        {
            /// <summary>
            /// Page key passed to Show when the button is clicked.
            /// </summary>
            public string Key;
            private readonly string _title;
            private readonly string _tip;
            private readonly int _index; // 1-based
            private bool _hover;
            private bool _active;
            public NavButton(string key, string title, string tip, int index)
            {
                Key = key; _title = title; _tip = tip; _index = index;
                Cursor = Cursors.Hand;
                // UserPaint with double buffering and resize redraw lets OnPaint draw the whole
                // button without flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Each button creates its own ToolTip showing the title, shortcut and description.
                var tt = new ToolTip();
                tt.SetToolTip(this, title + "（Alt+" + index + "）\n" + tip);
            }
            /// <summary>
            /// Invalidates only on a real change, so calling UpdateFoot on every page switch
            /// repaints just the two buttons involved.
            /// </summary>
            public bool Active { get { return _active; } set { if (_active != value) { _active = value; Invalidate(); } } }
            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                // Active takes precedence over hover for the background colour.
                using (var bb = new SolidBrush(_active ? Ui.SideSel : (_hover ? Ui.SideHover : Ui.Side)))
                    g.FillRectangle(bb, ClientRectangle);
                // The active button also gets a 3-unit accent bar on its left edge, inset 10 units
                // top and bottom.
                if (_active) using (var ab = new SolidBrush(Ui.Accent)) g.FillRectangle(ab, 0, Ui.S(10), Ui.S(3), Height - Ui.S(20));
                Font tf = _active ? Ui.FNavB : Ui.FNav;
                Color tc = _active ? Color.White : Color.FromArgb(206, 214, 228);
                // The title and tip rectangles stop Ui.S(44) short of the right edge, leaving room
                // for the shortcut badge drawn in the top-right corner.
                TextRenderer.DrawText(g, _title, tf, new Rectangle(Ui.S(20), Ui.S(8), Width - Ui.S(44), Ui.S(26)), tc, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, _tip, Ui.FNavTip, new Rectangle(Ui.S(21), Ui.S(30), Width - Ui.S(44), Ui.S(18)), Color.FromArgb(140, 155, 180), TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                // 快捷键角标（右上角）
                TextRenderer.DrawText(g, "Alt+" + _index, Ui.FNavTip, new Rectangle(Width - Ui.S(44), Ui.S(8), Ui.S(34), Ui.S(26)), _active ? Color.FromArgb(190, 205, 235) : Color.FromArgb(104, 120, 146), TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

/*
 * Shows document statistics for a chosen period and type as four total cards, plus a bar chart and
 * a breakdown grid side by side in a split container, and exports the same figures to a
 * three-sheet workbook. Query ties it together: it reads the date pickers and the type and
 * grouping combos, pulls counts and cent sums from AppDb, fills the cards and grid, and hands the
 * same row and month lists to the nested ChartPanel, which repaints from them. Results stay in
 * fields, so Export writes the figures of the last query. The combo item orders also act as codes
 * for the type filter, the grouping key and the chart mode, so they must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using PiaojuPrint.Core;

namespace PiaojuPrint.UI
{
    // 统计报表：顶部汇总卡片 + 纯 GDI+ 柱图 + 分项明细表 + 一键导出 Excel
    public class ReportView : UserControl
    {
        readonly AppConfig _cfg;
        readonly AppDb _db;
        DateTimePicker _from, _to;
        ComboBox _kind, _group;
        /// <summary>
        /// Value labels returned by AddCard; only Query writes their text.
        /// </summary>
        Label _lblCount, _lblPay, _lblRei, _lblTotal;
        DataGridView _grid;
        ChartPanel _chart;
        Label _empty;

        /// <summary>
        /// Money is held in cents as long and only turned into yuan for display or export, so the
        /// sums stay exact integers.
        /// </summary>
        long _paySum, _reiSum;
        int _count;
        // The period of the last query, which the export names.
        DateTime _queriedFrom, _queriedTo;
        /// <summary>
        /// Rows of the current breakdown in display order; the chart is handed this same list
        /// instance, so Query clears and refills it and then calls SetData again.
        /// </summary>
        List<StatRow> _stats = new List<StatRow>();
        /// <summary>
        /// Per-month figures, fetched on every query whatever the grouping, because the month
        /// grouping, the trend chart and the export's monthly sheet all read them.
        /// </summary>
        List<MonthStat> _months = new List<MonthStat>();

        public ReportView(AppConfig cfg, AppDb db)
        {
            _cfg = cfg; _db = db;
            Dock = DockStyle.Fill; BackColor = Ui.Bg; Font = Ui.F9;
            AutoScaleMode = AutoScaleMode.None;
            // The split must exist before BuildChart and BuildGrid, because both add into its
            // panels. It is added before the bar and the cards, so docking lays it out below them.
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                BackColor = Ui.Bg, SplitterWidth = Ui.S(8),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(_split);
            BuildTopBar();
            BuildCards();
            BuildChart();
            BuildGrid();
            // Refits whenever the split's own size changes.
            _split.SizeChanged += (s, e) => FitSplit();
            // The control's Resize refits only when the width changes; _lastWidth starts at -1, so
            // the first resize always counts.
            Resize += (s, e) => { if (Width != _lastWidth) { _lastWidth = Width; FitSplit(); } };
            // Load refits once more after the control has its real size.
            Load += (s, e) => FitSplit();
            // Initial query with the default period (first day of this year to today), all types
            // and monthly grouping, so the view is filled on first show.
            Query();
        }

        void BuildTopBar()
        {
            var bar = new WrapBar();

            // The default start matches what the 本年 preset sets.
            _from = Ui.Date(new DateTime(DateTime.Today.Year, 1, 1), 126);
            bar.Add(Ui.Group("期间", _from));
            var lab = new Label
            {
                Text = "至", AutoSize = true, ForeColor = Ui.Sub,
                Margin = new Padding(Ui.S(-2), Ui.S(9), Ui.S(8), 0)
            };
            bar.Add(lab);
            _to = Ui.Date(DateTime.Today, 126);
            bar.Add(Ui.Group("", _to));

            // Each preset passes its case number to Preset, which sets both pickers and
            // re-queries.
            var bMonth = Ui.Secondary("本月", (s, e) => Preset(0), 58);
            var bPrev = Ui.Secondary("上月", (s, e) => Preset(1), 58);
            var bQuarter = Ui.Secondary("本季", (s, e) => Preset(2), 58);
            var bYear = Ui.Secondary("本年", (s, e) => Preset(3), 58);
            foreach (var b in new[] { bMonth, bPrev, bQuarter, bYear }) bar.Add(b);

            // KindFilter reads the item order as 0 all, 1 payment, 2 reimburse; the combo has no
            // change handler, so a new type applies only on the next 统计 click or preset.
            _kind = Ui.Combo(120, false);
            _kind.Items.AddRange(new object[] { "全部", "付款申请单", "费用报销单" });
            _kind.SelectedIndex = 0;
            bar.Add(Ui.Group("类型", _kind));

            _group = Ui.Combo(130, false);
            _group.Items.AddRange(new object[] { "按月份", "按部门", "按收款单位", "按付款方式", "按状态" });
            // SelectedIndex is set before the handler is attached, so no query runs while the
            // cards and grid do not exist yet; after that, switching grouping re-queries at once,
            // and indexes 1 to 4 select dept, payee, method and status.
            _group.SelectedIndex = 0;
            _group.SelectedIndexChanged += (s, e) => Query();
            bar.Add(Ui.Group("汇总", _group));

            var bStat = Ui.Primary("统计", (s, e) => Query(), 70);
            bar.Add(bStat);
            var bExp = Ui.Secondary("导出 Excel", (s, e) => Export(), 96);
            bar.Add(bExp);

            Controls.Add(bar);
        }

        void BuildCards()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = Ui.S(96), ColumnCount = 4,
                Padding = Ui.SP(14, 12, 14, 0), BackColor = Ui.Bg
            };
            // Four equal 25% columns, one per card.
            for (int i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            grid.RowCount = 1;
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _lblCount = AddCard(grid, 0, "单据张数", Ui.Ink);
            _lblPay = AddCard(grid, 1, "付款合计（元）", Ui.Accent);
            _lblRei = AddCard(grid, 2, "报销合计（元）", Color.FromArgb(124, 82, 214));
            _lblTotal = AddCard(grid, 3, "金额总计（元）", Ui.Ok);

            Controls.Add(grid);
        }

        Label AddCard(TableLayoutPanel host, int col, string caption, Color color)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                Margin = new Padding(0, 0, Ui.S(10), Ui.S(10))
            };
            // Draws a one-pixel border and an S(3)-wide stripe in the card's color on the left
            // edge; drawing errors are swallowed and leave the card unframed.
            card.Paint += (s, e) =>
            {
                try
                {
                    using (var p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                    using (var b = new SolidBrush(color)) e.Graphics.FillRectangle(b, 0, 0, Ui.S(3), card.Height);
                }
                catch { }
            };
            var cap = new Label
            {
                Text = caption, AutoSize = true, ForeColor = Ui.Sub, Font = Ui.F8,
                Left = Ui.S(16), Top = Ui.S(12), BackColor = Color.Transparent
            };
            card.Controls.Add(cap);
            var val = new Label
            {
                Text = "0", AutoSize = false, ForeColor = color, Font = Ui.FKpi,
                Left = Ui.S(16), Top = Ui.S(32), Height = Ui.S(40), Width = Ui.S(220),
                AutoEllipsis = true, BackColor = Color.Transparent,
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
            };
            // Keeps the value label S(24) narrower than the card, with a floor of S(60), so long
            // amounts elide instead of overflowing.
            card.Resize += (s, e) => val.Width = Math.Max(Ui.S(60), card.Width - Ui.S(24));
            card.Controls.Add(val);
            host.Controls.Add(card, col, 0);
            return val;
        }

        void BuildChart()
        {
            // The right padding of 4 faces the splitter, matching the grid host's left padding;
            // the card's Padding of 1 keeps the chart inside the border that Paint draws.
            var host = new Panel { Dock = DockStyle.Fill, Padding = Ui.SP(14, 10, 4, 14), BackColor = Ui.Bg };
            var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = Ui.SP(1) };
            card.Paint += (s, e) =>
            {
                try
                {
                    using (var p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                }
                catch { }
            };
            _chart = new ChartPanel { Dock = DockStyle.Fill };
            card.Controls.Add(_chart);
            host.Controls.Add(card);
            // The chart goes into the left pane, and the grid into the right.
            _split.Panel1.Controls.Add(host);
        }

        void BuildGrid()
        {
            var host = new Panel { Dock = DockStyle.Fill, Padding = Ui.SP(4, 10, 14, 14), BackColor = Ui.Bg };
            var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = Ui.SP(1) };
            card.Paint += (s, e) =>
            {
                try
                {
                    using (var p = new Pen(Ui.Line)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                }
                catch { }
            };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            Ui.StyleGrid(_grid);
            // Columns are not generated, because Query adds rows as object arrays whose order must
            // match the four columns below: item, count, amount, share.
            _grid.AutoGenerateColumns = false;
            _grid.ReadOnly = true;
            _grid.Columns.Add(new DataGridViewTextBoxColumn()
            { Name = "k", HeaderText = "项目", FillWeight = 40, MinimumWidth = Ui.S(80), ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "c", HeaderText = "张数", FillWeight = 12, MinimumWidth = Ui.S(44), ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "a", HeaderText = "金额（元）", FillWeight = 26, MinimumWidth = Ui.S(88), ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "p", HeaderText = "占比", FillWeight = 20, MinimumWidth = Ui.S(50), ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            card.Controls.Add(_grid);
            // Query shows this overlay whenever the grid ends up with no rows.
            _empty = Ui.EmptyOverlay(card, "所选期间没有统计数据\r\n可调整期间或类型后重新统计");
            host.Controls.Add(card);
            _split.Panel2.Controls.Add(host);
        }

        SplitContainer _split;
        /// <summary>
        /// Starts at -1 so any real first width differs from it.
        /// </summary>
        int _lastWidth = -1;

        // 拖动条放在约 68% 处：上限按总宽自适应，永不被挤没
        void FitSplit()
        {
            try
            {
                // Widths below S(480) leave the splitter where it is.
                int total = _split.Width;
                if (total < Ui.S(480)) return;
                int pref = (int)(total * 0.68);
                // The right pane keeps at least S(320); if that leaves the left under S(280), only
                // S(240) is reserved. In S units: total 800 gives pref 544, capped to 480; total
                // 500 gives maxLeft 180, relaxed to 260, so pref 340 drops to 260; total 480 ends
                // at 240, below the 260 floor, so nothing changes.
                int maxLeft = total - Ui.S(320);
                if (maxLeft < Ui.S(280)) maxLeft = total - Ui.S(240);
                if (pref > maxLeft) pref = maxLeft;
                if (pref < Ui.S(260)) return;
                // Changes of S(6) or less are skipped, so repeated size events do not nudge the
                // splitter back and forth.
                if (Math.Abs(_split.SplitterDistance - pref) <= Ui.S(6)) return;
                _split.SplitterDistance = pref;
            }
            catch { }
        }

        void Preset(int which)
        {
            DateTime now = DateTime.Today;
            switch (which)
            {
                case 0:
                    _from.Value = new DateTime(now.Year, now.Month, 1);
                    _to.Value = now;
                    break;
                case 1:
                    // In January, AddMonths(-1) also rolls the year back, and DaysInMonth gives
                    // the true last day, including a leap February.
                    DateTime prev = now.AddMonths(-1);
                    _from.Value = new DateTime(prev.Year, prev.Month, 1);
                    _to.Value = new DateTime(prev.Year, prev.Month, DateTime.DaysInMonth(prev.Year, prev.Month));
                    break;
                case 2:
                    // Quarter index 0 to 3 by integer division; month 8 gives q = 2 and a start in
                    // month 7.
                    int q = (now.Month - 1) / 3;
                    _from.Value = new DateTime(now.Year, q * 3 + 1, 1);
                    _to.Value = now;
                    break;
                default:
                    _from.Value = new DateTime(now.Year, 1, 1);
                    _to.Value = now;
                    break;
            }
            Query();
        }

        string KindFilter
        {
            // Index 0 (or no selection) gives the empty filter, which Query treats as both kinds.
            get { return _kind.SelectedIndex == 1 ? "payment" : (_kind.SelectedIndex == 2 ? "reimburse" : ""); }
        }

        public void Query()
        {
            try
            {
                // Strips any time of day from the picker values before they are used and stored.
                DateTime f = _from.Value.Date, t = _to.Value.Date;
                string kind = KindFilter;
                _queriedFrom = f; _queriedTo = t;
                _count = _db.CountInRange(kind, f, t);
                // Each sum is fetched for its own kind, and a kind the filter excludes is set to 0
                // without a query; with the all filter both are fetched, and the total card is
                // their sum.
                _paySum = kind == "reimburse" ? 0 : _db.SumCents("payment", f, t);
                _reiSum = kind == "payment" ? 0 : _db.SumCents("reimburse", f, t);
                _lblCount.Text = _count.ToString();
                _lblPay.Text = Util.Yuan(_paySum);
                _lblRei.Text = Util.Yuan(_reiSum);
                _lblTotal.Text = Util.Yuan(_paySum + _reiSum);

                _months = _db.Monthly(f, t, kind);

                _stats.Clear();
                _grid.Rows.Clear();
                int idx = _group.SelectedIndex;
                // Month grouping reuses _months, turning each month into a StatRow with its
                // combined total.
                if (idx == 0)
                {
                    foreach (var m in _months)
                        _stats.Add(new StatRow { Key = m.Month, Count = m.Count, Cents = m.Total });
                }
                else
                {
                    string g = idx == 1 ? "dept" : (idx == 2 ? "payee" : (idx == 3 ? "method" : "status"));
                    foreach (var s in _db.GroupBy(g, kind, f, t))
                    {
                        // Pipe separators in method keys are shown as " + "; status codes are
                        // replaced by their display names.
                        if (g == "method") s.Key = s.Key.Replace("|", " + ");
                        if (g == "status") s.Key = DocStatus.Name(s.Key);
                        _stats.Add(s);
                    }
                }
                // Each row's share is its cents × 100 / total to one decimal, e.g. 2500 of 10000
                // cents gives "25.0%"; a zero total shows "-" instead of dividing. Shares are
                // rounded one by one, so they need not add up exactly to the fixed 100.0% of the
                // total row.
                long total = _stats.Sum(s => s.Cents);
                foreach (var s in _stats)
                {
                    _grid.Rows.Add(new object[]
                    {
                        s.Key, s.Count, Util.Yuan(s.Cents),
                        total > 0 ? (s.Cents * 100.0 / total).ToString("0.0") + "%" : "-"
                    });
                }
                // The total row is added only when there is data, so an empty result leaves zero
                // rows and the overlay appears.
                if (_stats.Count > 0)
                {
                    int ri = _grid.Rows.Add(new object[] { "合计", _stats.Sum(s => s.Count), Util.Yuan(total), "100.0%" });
                    _grid.Rows[ri].DefaultCellStyle.Font = Ui.F9B;
                    _grid.Rows[ri].DefaultCellStyle.BackColor = Color.FromArgb(246, 248, 252);
                }
                if (_empty != null) _empty.Visible = _grid.Rows.Count == 0;
                // The chart mode is the grouping index, which ChartPanel uses to choose between
                // the trend and distribution layouts.
                _chart.SetData(_group.SelectedIndex, _stats, _months);
            }
            catch (Exception ex)
            {
                // Failures are logged in full and shown as a message; any fields already set keep
                // their new values.
                Util.Log("report", ex.ToString());
                Util.Error("统计失败：" + ex.Message);
            }
        }

        void Export()
        {
            // Exports only the last query's rows, and refuses when there are none.
            if (_stats.Count == 0) { Util.Warn("没有可导出的统计数据。"); return; }
            // The default file name carries the current time to the minute, inside the configured
            // export folder.
            using (var dlg = new SaveFileDialog
            {
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "统计报表-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xlsx",
                InitialDirectory = Util.ExportDir
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    // The busy scope is disposed once the file is written, before the result
                    // message appears.
                    using (Ui.Busy(FindForm(), "正在导出 Excel…"))
                    {
                        // Reads the current grouping name; changing grouping re-queries at once,
                        // so it matches the rows in _stats. The first header drops 按, e.g. 按部门
                        // becomes 部门.
                        string gname = Convert.ToString(_group.SelectedItem);
                        var sheet = new XlsxWriter.Sheet
                        {
                            Name = gname,
                            Headers = new List<string> { gname.Replace("按", ""), "张数", "金额（元）", "占比" },
                            Widths = new[] { 30, 12, 18, 12 }
                        };
                        long ttl = _stats.Sum(s => s.Cents);
                        // Amounts are written as decimal yuan rounded to cents; the share is
                        // rounded to one decimal as a percent and then written as a fraction, e.g.
                        // 25.0 becomes 0.25, and the total row writes 1.
                        foreach (var s in _stats)
                            sheet.Rows.Add(new object[]
                            {
                                s.Key, s.Count, Math.Round(s.Cents / 100.0m, 2),
                                ttl > 0 ? Math.Round(s.Cents * 100.0 / ttl, 1) / 100.0 : 0.0
                            });
                        sheet.Rows.Add(new object[] { "合计", _stats.Sum(s => s.Count), Math.Round(ttl / 100.0m, 2), 1 });

                        var sheet2 = new XlsxWriter.Sheet
                        {
                            Name = "汇总",
                            Headers = new List<string> { "项目", "数值" },
                            Widths = new[] { 24, 20 }
                        };
                        // The summary sheet uses the stored period and the card figures of the
                        // last query, not the current picker values.
                        sheet2.Rows.Add(new object[] { "统计期间", _queriedFrom.ToString("yyyy-MM-dd") + " 至 " + _queriedTo.ToString("yyyy-MM-dd") });
                        sheet2.Rows.Add(new object[] { "单据张数", _count });
                        sheet2.Rows.Add(new object[] { "付款合计（元）", Math.Round(_paySum / 100.0m, 2) });
                        sheet2.Rows.Add(new object[] { "报销合计（元）", Math.Round(_reiSum / 100.0m, 2) });
                        sheet2.Rows.Add(new object[] { "金额总计（元）", Math.Round((_paySum + _reiSum) / 100.0m, 2) });

                        var sheet3 = new XlsxWriter.Sheet
                        {
                            Name = "按月",
                            Headers = new List<string> { "月份", "张数", "付款（元）", "报销（元）", "合计（元）" },
                            Widths = new[] { 12, 10, 16, 16, 16 }
                        };
                        // One row per month, with payment, reimbursement and combined totals
                        // converted from cents.
                        foreach (var m in _months)
                            sheet3.Rows.Add(new object[]
                            {
                                m.Month, m.Count,
                                Math.Round(m.PayCents / 100.0m, 2), Math.Round(m.ReimbCents / 100.0m, 2), Math.Round(m.Total / 100.0m, 2)
                            });

                        // Sheets are written in the order summary, breakdown, monthly.
                        XlsxWriter.Write(dlg.FileName, new[] { sheet2, sheet, sheet3 });
                    }
                    Util.Info("已导出：" + dlg.FileName);
                    // After the confirmation, tries to open the written file.
                    Util.TryOpenFile(dlg.FileName);
                }
                catch (Exception ex) { Util.Error("导出失败：" + ex.Message); }
            }
        }

        // ---------------------------- 柱图 ----------------------------
        class ChartPanel : Panel
        {
            /// <summary>
            /// Values 1 to 4 also pick the subtitle text in OnPaint.
            /// </summary>
            int _mode; // 0=月份趋势，其它=分布
            List<StatRow> _rows = new List<StatRow>();
            List<MonthStat> _months = new List<MonthStat>();

            public ChartPanel()
            {
                // Every coordinate in OnPaint comes from Width and Height, so each resize forces a
                // full repaint; double buffering keeps that smooth.
                DoubleBuffered = true;
                BackColor = Color.White;
                Resize += (s, e) => Invalidate();
            }

            public void SetData(int mode, List<StatRow> rows, List<MonthStat> months)
            {
                _mode = mode;
                // Null arguments become empty lists, so OnPaint never has to check for null.
                _rows = rows ?? new List<StatRow>();
                _months = months ?? new List<MonthStat>();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // A drawing error is logged with its message only, and the rest of the chart is
                // left undrawn.
                try
                {
                    string title = _mode == 0 ? "月度金额趋势" : "金额分布";
                    string subtitle = _mode == 0 ? "按月份统计付款与报销合计（元）" : "按" + (_mode == 1 ? "部门" : (_mode == 2 ? "收款单位" : (_mode == 3 ? "付款方式" : "状态"))) + "统计（元）";
                    // The top margin S(74) clears the title at S(14) and the subtitle at S(34);
                    // the bottom margin S(48) holds the x labels.
                    int pad = Ui.S(16), pr = Ui.S(18), top = Ui.S(74), bottom = Ui.S(48);
                    using (var titleFont = new Font(Ui.F9B.FontFamily, 10f, FontStyle.Bold))
                    using (var ink = new SolidBrush(Ui.Ink)) using (var sub2 = new SolidBrush(Ui.Sub))
                    {
                        g.DrawString(title, titleFont, ink, pad, Ui.S(14));
                        g.DrawString(subtitle, Ui.F8, sub2, pad, Ui.S(34));
                    }
                    using (var f8 = new Font(Ui.F9.FontFamily, 8f))
                    using (var ink = new SolidBrush(Ui.Ink))
                    using (var sub = new SolidBrush(Ui.Sub))
                    using (var blue = new SolidBrush(Ui.Accent))
                    using (var lv = new SolidBrush(Color.FromArgb(124, 82, 214)))
                    using (var line = new Pen(Ui.LineSoft))
                    using (var zero = new Pen(Color.FromArgb(214, 221, 231)))
                    {
                        if (_mode == 0)
                        {
                            var data = _months;
                            // An extra S(46) on the left holds the value labels that DrawAxis
                            // draws; width and height are floored at S(60).
                            var area = new Rectangle(pad + Ui.S(46), top, Math.Max(Ui.S(60), Width - pad - pr - Ui.S(46)), Math.Max(Ui.S(60), Height - top - bottom));
                            if (data.Count == 0) { DrawEmpty(g, area, sub, f8); return; }
                            // A maximum of at least 1 keeps the scale division valid when all
                            // totals are zero; such months still get S(2) bars.
                            long max = Math.Max(1, data.Max(m => m.Total));
                            DrawAxis(g, area, max, f8, sub, line, zero);
                            // Each month gets an equal slot, and its bar fills the middle 56% with
                            // 22% on each side; 600 wide with 12 months gives slot 50, a 28-wide
                            // bar, starting 11 in.
                            float slot = area.Width / (float)Math.Max(1, data.Count);
                            for (int i = 0; i < data.Count; i++)
                            {
                                float x = area.X + i * slot + slot * 0.22f;
                                float w = Math.Max(Ui.S(4), slot * 0.56f);
                                float h = Math.Max(Ui.S(2), area.Height * (float)(data[i].Total / (double)max));
                                var r = new RectangleF(x, area.Bottom - h, w, h);
                                // The gradient rectangle is grown by one pixel and floored at 1,
                                // because LinearGradientBrush rejects an empty rectangle.
                                using (var br = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, Math.Max(1, r.Width), Math.Max(1, r.Height + 1)),
                                    Color.FromArgb(74, 126, 226), Ui.Accent, LinearGradientMode.Vertical))
                                    g.FillRectangle(br, r);
                                // Per-bar value and month labels are drawn only when a slot is
                                // wider than S(52).
                                if (slot > Ui.S(52))
                                {
                                    string val = ShortAmount(data[i].Total);
                                    SizeF vs = g.MeasureString(val, f8);
                                    // A bar shorter than the text height plus S(10) gets its value
                                    // to the right, level with its top; taller bars get it
                                    // centered above.
                                    if (h < vs.Height + Ui.S(10)) g.DrawString(val, f8, sub, x + w + Ui.S(4), r.Y - vs.Height / 2f);
                                    else g.DrawString(val, f8, sub, x + (w - vs.Width) / 2f, r.Y - vs.Height - Ui.S(2));
                                    // The month label keeps the key's text from index 5 onward,
                                    // with 月 added.
                                    string lab = data[i].Month.Substring(5) + "月";
                                    SizeF size = g.MeasureString(lab, f8);
                                    g.DrawString(lab, f8, sub, x + (w - size.Width) / 2f, area.Bottom + Ui.S(8));
                                }
                            }
                            if (slot <= Ui.S(52))
                            {
                                // Narrow slots get thinned full-key labels: stride is count / 8,
                                // so 24 months label every third one (8 labels), and under 16
                                // months every one.
                                int stride = Math.Max(1, data.Count / 8);
                                for (int i = 0; i < data.Count; i += stride)
                                {
                                    float x = area.X + i * slot;
                                    g.DrawString(data[i].Month, f8, sub, x, area.Bottom + Ui.S(8));
                                }
                            }
                        }
                        else
                        {
                            // The distribution shows only the first ten rows of _stats, in their
                            // existing order.
                            var data = _rows.Take(10).ToList();
                            if (data.Count == 0) { DrawEmpty(g, new Rectangle(pad, top, Math.Max(Ui.S(60), Width - pad - pr), Math.Max(Ui.S(60), Height - top - bottom)), sub, f8); return; }
                            float labW = 0;
                            // The label column is as wide as the widest elided key, capped at
                            // S(150); the bar area starts S(12) after it.
                            foreach (var row in data) labW = Math.Max(labW, g.MeasureString(Util.Elide(row.Key, 12), f8).Width);
                            labW = Math.Min(labW, Ui.S(150));
                            var area = new Rectangle(pad + (int)labW + Ui.S(12), top, Math.Max(Ui.S(60), Width - pad - pr - (int)labW - Ui.S(12)), Math.Max(Ui.S(60), Height - top - bottom));
                            long max = Math.Max(1, data.Max(r => r.Cents));
                            DrawAxis(g, area, max, f8, sub, line, zero);
                            float bh = area.Height / (float)Math.Max(1, data.Count);
                            for (int i = 0; i < data.Count; i++)
                            {
                                float y = area.Y + i * bh + bh * 0.18f;
                                // Each row gets an equal band, with its bar starting 18% down and
                                // taking 64% of the band, capped at S(26) and at least S(6).
                                float h = Math.Max(Ui.S(6), Math.Min(bh * 0.64f, Ui.S(26)));
                                float w = Math.Max(Ui.S(2), area.Width * (float)(data[i].Cents / (double)max));
                                // Bar colors alternate by row parity.
                                using (var br = new LinearGradientBrush(new RectangleF(area.X, y, Math.Max(1, w), Math.Max(1, h)),
                                    i % 2 == 0 ? Ui.Accent : Color.FromArgb(124, 82, 214), i % 2 == 0 ? Color.FromArgb(74, 126, 226) : Color.FromArgb(158, 124, 226),
                                    LinearGradientMode.Horizontal))
                                    g.FillRectangle(br, new RectangleF(area.X, y, w, h));
                                // An empty key is labelled （空）.
                                string label = Util.Elide(data[i].Key.Length == 0 ? "（空）" : data[i].Key, 12);
                                g.DrawString(label, f8, sub, pad, y + h / 2f - g.MeasureString(label, f8).Height / 2f);
                                string val = Util.Yuan(data[i].Cents);
                                SizeF vs = g.MeasureString(val, f8);
                                // The value is drawn in white inside the bar when the bar is wider
                                // than the text plus S(16), otherwise in grey to the right of the
                                // bar.
                                if (w > vs.Width + Ui.S(16)) g.DrawString(val, f8, Brushes.White, area.X + Ui.S(8), y + h / 2f - vs.Height / 2f);
                                else g.DrawString(val, f8, sub, area.X + w + Ui.S(8), y + h / 2f - vs.Height / 2f);
                            }
                        }
                    }
                }
                catch (Exception ex) { Util.Log("chart", ex.Message); }
            }

            static void DrawEmpty(Graphics g, Rectangle area, Brush sub, Font f)
            {
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // Centers the message both ways inside the plot area.
                g.DrawString("所选期间没有数据\r\n调整期间或类型后重新统计", f, sub, area, sf);
            }

            static string ShortAmount(long cents)
            {
                // Amounts of 10,000 yuan or more show in 万 with at most one decimal, e.g.
                // 1,234,500 cents → 12,345 yuan → "1.2万"; smaller ones are whole yuan with
                // separators, e.g. 987,640 cents → "9,876".
                double yuan = cents / 100.0;
                if (yuan >= 10000) return (yuan / 10000.0).ToString("0.#") + "万";
                return yuan.ToString("#,##0");
            }

            static void DrawAxis(Graphics g, Rectangle area, long max, Font f, Brush sub, Pen line, Pen zero)
            {
                // Five grid lines at quarters of the height; the baseline (i = 0) uses the zero
                // pen and gets no label.
                for (int i = 0; i <= 4; i++)
                {
                    int y = area.Bottom - (int)(area.Height * i / 4.0);
                    g.DrawLine(i == 0 ? zero : line, area.X, y, area.Right, y);
                    if (i != 0)
                    {
                        // The label value is in cents, using integer division; from 10,000,000
                        // cents (100,000 yuan) it shows in 万, e.g. 25,000,000 / 10000 = 2500, /
                        // 100 = "25万", otherwise whole yuan, e.g. 4,000,000 cents → "40,000".
                        long v = max * i / 4;
                        string label = v >= 10000000 ? (v / 10000 / 100.0).ToString("0.#") + "万" : (v / 100.0).ToString("#,##0");
                        SizeF s = g.MeasureString(label, f);
                        // Labels are right-aligned S(8) left of the plot area and centered on
                        // their line.
                        g.DrawString(label, f, sub, area.X - s.Width - Ui.S(8), y - s.Height / 2f);
                    }
                }
            }
        }
    }
}

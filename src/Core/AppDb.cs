/*
 * Stores documents with their line items, print records, payee and payer lists and frequently used
 * item texts in a SQLite file, calling the system winsqlite3 library directly through P/Invoke.
 * Sqlite declares the native entry points. SqlRaw owns the connection handle and runs every
 * statement in one call: prepare, bind each value as a positional ? parameter, step, finalize.
 * AppDb opens the file, creates any missing tables, and builds its queries and writes on top of
 * SqlRaw, wrapping multi-statement writes in an immediate transaction. Write methods increment
 * Revision so the interface can tell whether to reload; after Dispose zeroes the handle, any
 * SqlRaw call throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PiaojuPrint.Core
{
    /// <summary>Windows 自带的 winsqlite3.dll（Windows 10 起随系统提供），不依赖第三方组件。</summary>
    internal static class Sqlite
    {
        const string Dll = "winsqlite3.dll";
        /// <summary>
        /// Step and prepare result codes: Run ends its loop on DONE, reads a row on ROW, and turns
        /// anything else into an exception through Check.
        /// </summary>
        public const int OK = 0, ROW = 100, DONE = 101;
        /// <summary>
        /// Storage classes returned by sqlite3_column_type; Run maps INTEGER, FLOAT and NULL
        /// directly and reads every other class as text.
        /// </summary>
        public const int INTEGER = 1, FLOAT = 2, TEXT = 3, BLOB = 4, NULL = 5;
        /// <summary>
        /// Passing -1 as the destructor tells SQLite to copy bound text at once, which is needed
        /// because the marshalled string buffer is freed when the P/Invoke call returns.
        /// </summary>
        public static readonly IntPtr Transient = new IntPtr(-1);

        [DllImport(Dll)] public static extern IntPtr sqlite3_libversion();
        /// <summary>
        /// The file name goes in as a byte array because open_v2 expects a UTF-8 C string; Open
        /// appends the terminating zero itself.
        /// </summary>
        [DllImport(Dll)] public static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Dll)] public static extern int sqlite3_close_v2(IntPtr db);
        [DllImport(Dll)] public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Dll)] public static extern IntPtr sqlite3_errmsg16(IntPtr db);
        /// <summary>
        /// The UTF-16 variant takes the C# string as is; passing -1 for nBytes makes SQLite read up
        /// to the terminator, and only the first statement in the text is compiled.
        /// </summary>
        [DllImport(Dll)] public static extern int sqlite3_prepare16_v2(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql, int nBytes, out IntPtr stmt, IntPtr tail);
        [DllImport(Dll)] public static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Dll)] public static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Dll)] public static extern int sqlite3_bind_null(IntPtr stmt, int i);
        [DllImport(Dll)] public static extern int sqlite3_bind_int64(IntPtr stmt, int i, long v);
        [DllImport(Dll)] public static extern int sqlite3_bind_double(IntPtr stmt, int i, double v);
        [DllImport(Dll)] public static extern int sqlite3_bind_text16(IntPtr stmt, int i, [MarshalAs(UnmanagedType.LPWStr)] string v, int nBytes, IntPtr destructor);
        [DllImport(Dll)] public static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport(Dll)] public static extern int sqlite3_column_type(IntPtr stmt, int i);
        [DllImport(Dll)] public static extern long sqlite3_column_int64(IntPtr stmt, int i);
        [DllImport(Dll)] public static extern double sqlite3_column_double(IntPtr stmt, int i);
        [DllImport(Dll)] public static extern IntPtr sqlite3_column_text16(IntPtr stmt, int i);
        [DllImport(Dll)] public static extern long sqlite3_last_insert_rowid(IntPtr db);
        [DllImport(Dll)] public static extern int sqlite3_changes(IntPtr db);
    }

    /// <summary>SQL 直通：值一律按“?”参数绑定。</summary>
    public sealed class SqlRaw
    {
        /// <summary>
        /// Native connection handle, set by AppDb.Open and zeroed by AppDb.Dispose; zero means
        /// closed and makes Run throw.
        /// </summary>
        internal IntPtr Handle;

        /// <summary>
        /// Returns sqlite3_changes, the row count of the most recently completed INSERT, UPDATE or
        /// DELETE on this connection. DeleteDocs adds these counts up to report how many documents
        /// went.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            Run(sql, args, null);
            return Sqlite.sqlite3_changes(Handle);
        }

        /// <summary>
        /// Reads the whole result and returns the first column of the first row, or null when there
        /// are no rows or that value is SQL NULL; SaveDoc uses the null case to decide between
        /// update and insert.
        /// </summary>
        public object Scalar(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            Run(sql, args, rows);
            return rows.Count > 0 && rows[0].Length > 0 ? rows[0][0] : null;
        }

        /// <summary>行以 object[] 返回：整数为 long，小数为 double，文本为 string，NULL 为 null。</summary>
        public List<object[]> Select(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            Run(sql, args, rows);
            return rows;
        }

        /// <summary>
        /// IMMEDIATE takes the write lock when the transaction starts, so a competing writer waits
        /// (up to the busy timeout) or fails here rather than partway through the writes.
        /// </summary>
        public void Begin() { Execute("BEGIN IMMEDIATE"); }
        public void Commit() { Execute("COMMIT"); }
        public void Rollback() { Execute("ROLLBACK"); }

        /// <summary>
        /// Rowid of the last successful insert on this connection; SaveDoc reads it right after the
        /// doc insert, before the item inserts change it.
        /// </summary>
        internal long LastId { get { return Sqlite.sqlite3_last_insert_rowid(Handle); } }

        void Check(int rc)
        {
            // The message is read from the connection, so it describes the call that just failed
            // only if nothing else has used the connection in between.
            if (rc != Sqlite.OK) throw new InvalidOperationException("SQLite 错误 " + rc + "：" + Marshal.PtrToStringUni(Sqlite.sqlite3_errmsg16(Handle)));
        }

        /// <summary>
        /// With rows null the results are stepped through and discarded, which is how Execute runs
        /// statements; otherwise each row is appended to rows.
        /// </summary>
        void Run(string sql, object[] args, List<object[]> rows)
        {
            if (Handle == IntPtr.Zero) throw new ObjectDisposedException("AppDb");
            IntPtr st;
            Check(Sqlite.sqlite3_prepare16_v2(Handle, sql, -1, out st, IntPtr.Zero));
            try
            {
                // SQLite parameters are numbered from 1, hence i + 1. Booleans become 0 or 1,
                // integer types become int64, float, double and decimal become double, and any
                // other value, including a DateTime, byte or uint, is bound as its
                // invariant-culture text.
                for (int i = 0; args != null && i < args.Length; i++)
                {
                    object v = args[i];
                    int rc;
                    if (v == null) rc = Sqlite.sqlite3_bind_null(st, i + 1);
                    else if (v is bool) rc = Sqlite.sqlite3_bind_int64(st, i + 1, (bool)v ? 1 : 0);
                    else if (v is int || v is long || v is short) rc = Sqlite.sqlite3_bind_int64(st, i + 1, Convert.ToInt64(v));
                    else if (v is double || v is float || v is decimal) rc = Sqlite.sqlite3_bind_double(st, i + 1, Convert.ToDouble(v));
                    else rc = Sqlite.sqlite3_bind_text16(st, i + 1, Convert.ToString(v, CultureInfo.InvariantCulture), -1, Sqlite.Transient);
                    Check(rc);
                }
                // A SQLITE_BUSY left over after the busy timeout, or a constraint error, surfaces
                // here and is thrown by Check, after which the finally block still finalizes the
                // statement.
                while (true)
                {
                    int rc = Sqlite.sqlite3_step(st);
                    if (rc == Sqlite.DONE) break;
                    if (rc != Sqlite.ROW) Check(rc);
                    if (rows == null) continue;
                    int n = Sqlite.sqlite3_column_count(st);
                    var row = new object[n];
                    for (int c = 0; c < n; c++)
                    {
                        switch (Sqlite.sqlite3_column_type(st, c))
                        {
                            case Sqlite.INTEGER: row[c] = Sqlite.sqlite3_column_int64(st, c); break;
                            case Sqlite.FLOAT: row[c] = Sqlite.sqlite3_column_double(st, c); break;
                            case Sqlite.NULL: row[c] = null; break;
                            // Covers TEXT and anything else, including BLOB, which is read back as
                            // UTF-16 text.
                            default: row[c] = Marshal.PtrToStringUni(Sqlite.sqlite3_column_text16(st, c)); break;
                        }
                    }
                    rows.Add(row);
                }
            }
            finally { Sqlite.sqlite3_finalize(st); }
        }
    }

    /// <summary>
    /// 单据库（SQLite）：单据、明细、打印记录、收款单位表、付款单位、常用摘要。
    /// 表结构随程序提供，缺失时自动创建。
    /// </summary>
    public sealed class AppDb : IDisposable
    {
        /// <summary>
        /// Open splits this text on ';' and runs each piece separately, so no statement may contain
        /// a semicolon inside it. IF NOT EXISTS lets it run on every open without touching existing
        /// tables. Money is kept as integer cents throughout.
        /// </summary>
        const string Schema = @"
CREATE TABLE IF NOT EXISTS doc (
  id INTEGER PRIMARY KEY AUTOINCREMENT, kind TEXT NOT NULL, doc_no TEXT NOT NULL DEFAULT '', doc_date TEXT NOT NULL,
  status TEXT NOT NULL DEFAULT 'draft', form_no TEXT DEFAULT '', payer TEXT DEFAULT '', payee TEXT DEFAULT '',
  account TEXT DEFAULT '', bank TEXT DEFAULT '', amount_cents INTEGER NOT NULL DEFAULT 0, method TEXT DEFAULT '',
  reason TEXT DEFAULT '', attach_count INTEGER DEFAULT 0, dept TEXT DEFAULT '', applicant TEXT DEFAULT '',
  pages INTEGER DEFAULT 1, loan_cents INTEGER DEFAULT 0, refund_cents INTEGER DEFAULT 0, remark TEXT DEFAULT '',
  summary TEXT DEFAULT '', made_by TEXT DEFAULT '', created_at TEXT DEFAULT '', updated_at TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_doc_date ON doc(doc_date);
CREATE TABLE IF NOT EXISTS doc_item (
  id INTEGER PRIMARY KEY AUTOINCREMENT, doc_id INTEGER NOT NULL, seq INTEGER NOT NULL, text TEXT DEFAULT '', cents INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_item_doc ON doc_item(doc_id);
CREATE TABLE IF NOT EXISTS print_log (
  id INTEGER PRIMARY KEY AUTOINCREMENT, doc_id INTEGER NOT NULL, printer TEXT DEFAULT '', copies INTEGER DEFAULT 1,
  batch INTEGER DEFAULT 0, printed_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_print_doc ON print_log(doc_id);
CREATE TABLE IF NOT EXISTS payee (
  id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, bank TEXT DEFAULT '', account TEXT DEFAULT '',
  note TEXT DEFAULT '', updated_at TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS payer (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS snippet (
  id INTEGER PRIMARY KEY AUTOINCREMENT, kind TEXT NOT NULL, text TEXT NOT NULL, uses INTEGER DEFAULT 1, UNIQUE(kind, text));";

        // 打印次数与最后打印时间由 print_log 汇总得出
        const string DocCols = "d.id,d.kind,d.doc_no,d.doc_date,d.status,d.form_no,d.payer,d.payee,d.account,d.bank,d.amount_cents,d.method," +
            "d.reason,d.attach_count,d.dept,d.applicant,d.pages,d.loan_cents,d.refund_cents,d.remark,d.summary,d.made_by,d.created_at,d.updated_at," +
            "(SELECT COUNT(*) FROM print_log p WHERE p.doc_id=d.id),(SELECT IFNULL(MAX(printed_at),'') FROM print_log p WHERE p.doc_id=d.id)";

        /// <summary>
        /// Exposed for callers that need SQL not covered by the methods below; it shares this
        /// instance's connection.
        /// </summary>
        public SqlRaw Raw { get; private set; }
        /// <summary>
        /// File path kept only so BackupNow can copy the database file.
        /// </summary>
        string _path;

        /// <summary>数据版本号：每次写入都会变化，界面据此决定是否刷新。</summary>
        public long Revision { get; private set; }

        /// <summary>
        /// Private so that instances come only from Open, which sets the handle and creates the
        /// schema.
        /// </summary>
        AppDb() { Raw = new SqlRaw(); Revision = 1; }

        public static AppDb Open(string path)
        {
            var db = new AppDb { _path = path };
            IntPtr h;
            // 0x06 = READWRITE | CREATE
            int rc = Sqlite.sqlite3_open_v2(Encoding.UTF8.GetBytes(path + "\0"), out h, 0x06, IntPtr.Zero);
            // The handle is stored even when opening fails, because SQLite can hand back a
            // connection in that case, and Dispose must close it.
            db.Raw.Handle = h;
            if (rc != Sqlite.OK)
            {
                // The error text is read before Dispose zeroes the handle; with no handle the
                // message is left empty.
                string msg = h == IntPtr.Zero ? "" : Marshal.PtrToStringUni(Sqlite.sqlite3_errmsg16(h));
                db.Dispose();
                throw new IOException("无法打开数据库（" + rc + "）：" + path + " " + msg);
            }
            // Lock waits of up to 5000 ms are retried inside SQLite before SQLITE_BUSY is
            // returned.
            Sqlite.sqlite3_busy_timeout(h, 5000);
            foreach (string sql in Schema.Split(';'))
                if (sql.Trim().Length > 0) db.Raw.Execute(sql);
            return db;
        }

        public static AppDb OpenDefault()
        {
            // Makes sure the data directories exist before SQLite tries to create the file in
            // them.
            Util.EnsureDirs();
            return Open(Util.DbPath);
        }

        public void Dispose()
        {
            // Safe to call twice: the second call finds a zero handle and does nothing.
            if (Raw.Handle != IntPtr.Zero) Sqlite.sqlite3_close_v2(Raw.Handle);
            Raw.Handle = IntPtr.Zero;
        }

        public void BumpRevision() { Revision++; }

        /// <summary>
        /// Local time as sortable text; used for created_at, updated_at and printed_at.
        /// </summary>
        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        /// <summary>
        /// doc_date is stored as yyyy-MM-dd, so the plain text comparisons in the range filters
        /// order the same way as the dates.
        /// </summary>
        static string Day(DateTime d) { return d.ToString("yyyy-MM-dd"); }
        /// <summary>
        /// Turns SQL NULL into an empty string; L turns it into 0.
        /// </summary>
        static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        static long L(object o) { return o == null ? 0 : Convert.ToInt64(o); }

        // ---------------------- 单据 ----------------------
        /// <summary>下一个单号：前缀 + yyyyMMdd + "-" + 当日该类单据序号（三位）。</summary>
        public string NextDocNo(string kind, DateTime date)
        {
            // Example: with head "X" + 8-digit date + "-", existing numbers ending in -001 and
            // -007 give next = 8 and the result ends in "-008". A suffix that does not parse as a
            // number is ignored. The highest number plus one is taken, so numbers freed by
            // deletion are not reused, and past 999 the suffix simply grows to four digits.
            string head = DocKind.Prefix(kind) + date.ToString("yyyyMMdd") + "-";
            int next = 1;
            foreach (object[] r in Raw.Select("SELECT doc_no FROM doc WHERE kind=? AND doc_no LIKE ?", kind, head + "%"))
            {
                int n;
                if (int.TryParse(S(r[0]).Substring(head.Length), out n) && n >= next) next = n + 1;
            }
            return head + next.ToString("000");
        }

        /// <summary>新增或更新一张单据及其明细，返回 Id。报销单金额取明细合计。</summary>
        public long SaveDoc(DocData d)
        {
            // Reimbursement totals are always recomputed from the items, overriding whatever
            // amount the caller set.
            if (d.Kind == "reimburse") d.AmountCents = d.ComputedAmountCents();
            // The number is chosen before the transaction starts.
            if (string.IsNullOrEmpty(d.DocNo)) d.DocNo = NextDocNo(d.Kind, d.DocDate);
            string now = Now();
            // CreatedAt is stamped only on the first save, so an update keeps the original time.
            if (string.IsNullOrEmpty(d.CreatedAt)) d.CreatedAt = now;
            d.UpdatedAt = now;
            // Order matches the column lists of both the UPDATE and the INSERT below; the UPDATE
            // appends Id for its WHERE clause.
            object[] v =
            {
                d.Kind, d.DocNo, Day(d.DocDate), d.Status ?? "draft", d.FormNo ?? "", d.Payer ?? "", d.Payee ?? "", d.Account ?? "", d.Bank ?? "",
                d.AmountCents, d.Method ?? "", d.Reason ?? "", d.AttachCount, d.Dept ?? "", d.Applicant ?? "", d.Pages, d.LoanCents, d.RefundCents,
                d.Remark ?? "", d.Summary ?? "", d.MadeBy ?? "", d.CreatedAt, d.UpdatedAt
            };
            Raw.Begin();
            try
            {
                // An Id that is set but no longer in the table falls through to the insert, which
                // replaces d.Id with the new rowid.
                if (d.Id > 0 && Raw.Scalar("SELECT id FROM doc WHERE id=?", d.Id) != null)
                {
                    Raw.Execute("UPDATE doc SET kind=?,doc_no=?,doc_date=?,status=?,form_no=?,payer=?,payee=?,account=?,bank=?,amount_cents=?,method=?," +
                        "reason=?,attach_count=?,dept=?,applicant=?,pages=?,loan_cents=?,refund_cents=?,remark=?,summary=?,made_by=?,created_at=?,updated_at=? WHERE id=?",
                        v.Concat(new object[] { d.Id }).ToArray());
                    // Items are rewritten from scratch, so seq always runs 1..n in the current
                    // order of d.Items.
                    Raw.Execute("DELETE FROM doc_item WHERE doc_id=?", d.Id);
                }
                else
                {
                    Raw.Execute("INSERT INTO doc(kind,doc_no,doc_date,status,form_no,payer,payee,account,bank,amount_cents,method,reason,attach_count," +
                        "dept,applicant,pages,loan_cents,refund_cents,remark,summary,made_by,created_at,updated_at) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)", v);
                    d.Id = Raw.LastId;
                }
                for (int i = 0; i < d.Items.Count; i++)
                {
                    Raw.Execute("INSERT INTO doc_item(doc_id,seq,text,cents) VALUES(?,?,?,?)", d.Id, i + 1, d.Items[i].Text ?? "", d.Items[i].Cents);
                    if (!string.IsNullOrWhiteSpace(d.Items[i].Text))
                        Raw.Execute("INSERT INTO snippet(kind,text) VALUES(?,?) ON CONFLICT(kind,text) DO UPDATE SET uses=uses+1", d.Kind, d.Items[i].Text.Trim());
                }
                // 付款单的收款单位自动记入收款单位表（空的开户行/账号不覆盖已有值）
                if (d.Kind == "payment" && !string.IsNullOrWhiteSpace(d.Payee))
                    UpsertPayeeCore(d.Payee.Trim(), d.Bank ?? "", d.Account ?? "", null);
                Raw.Commit();
            }
            catch { Raw.Rollback(); throw; }
            BumpRevision();
            return d.Id;
        }

        public DocData GetDoc(long id)
        {
            // Returns null when the id is absent; items are appended in seq order.
            var rows = Raw.Select("SELECT " + DocCols + " FROM doc d WHERE d.id=?", id);
            if (rows.Count == 0) return null;
            DocData d = ToDoc(rows[0]);
            foreach (object[] r in Raw.Select("SELECT text,cents FROM doc_item WHERE doc_id=? ORDER BY seq", id))
                d.Items.Add(new DocItem(S(r[0]), L(r[1])));
            return d;
        }

        static DocData ToDoc(object[] r)
        {
            return new DocData
            {
                Id = L(r[0]), Kind = S(r[1]), DocNo = S(r[2]), DocDate = Util.ParseDate(S(r[3]), DateTime.Today), Status = S(r[4]),
                FormNo = S(r[5]), Payer = S(r[6]), Payee = S(r[7]), Account = S(r[8]), Bank = S(r[9]), AmountCents = L(r[10]),
                Method = S(r[11]), Reason = S(r[12]), AttachCount = (int)L(r[13]), Dept = S(r[14]), Applicant = S(r[15]),
                Pages = (int)L(r[16]), LoanCents = L(r[17]), RefundCents = L(r[18]), Remark = S(r[19]), Summary = S(r[20]),
                MadeBy = S(r[21]), CreatedAt = S(r[22]), UpdatedAt = S(r[23]), PrintCount = (int)L(r[24]), LastPrintedAt = S(r[25])
            };
        }

        /// <summary>按条件查询单据（含明细），按日期、Id 倒序。</summary>
        public List<DocData> ListDocs(DocFilter f)
        {
            // A null filter lists all documents; each set condition is joined with AND.
            f = f ?? new DocFilter();
            var where = new List<string>();
            var args = new List<object>();
            if (!string.IsNullOrEmpty(f.Kind)) { where.Add("d.kind=?"); args.Add(f.Kind); }
            if (f.From.HasValue) { where.Add("d.doc_date>=?"); args.Add(Day(f.From.Value)); }
            if (f.To.HasValue) { where.Add("d.doc_date<=?"); args.Add(Day(f.To.Value)); }
            if (!string.IsNullOrEmpty(f.Status)) { where.Add("d.status=?"); args.Add(f.Status); }
            if (!string.IsNullOrWhiteSpace(f.Keyword))
            {
                where.Add("(d.doc_no LIKE ? OR d.form_no LIKE ? OR d.payer LIKE ? OR d.payee LIKE ? OR d.reason LIKE ? OR d.dept LIKE ?" +
                          " OR d.applicant LIKE ? OR d.remark LIKE ? OR EXISTS(SELECT 1 FROM doc_item i WHERE i.doc_id=d.id AND i.text LIKE ?))");
                // Nine copies because the keyword condition has nine placeholders; the trimmed
                // keyword is matched as a substring of each field or of any item text.
                for (int i = 0; i < 9; i++) args.Add("%" + f.Keyword.Trim() + "%");
            }
            string sql = "SELECT " + DocCols + " FROM doc d" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                       + " ORDER BY d.doc_date DESC, d.id DESC" + (f.Limit > 0 ? " LIMIT " + f.Limit : "");
            var list = Raw.Select(sql, args.ToArray()).Select(ToDoc).ToList();
            // Ids are primary keys, so the dictionary never sees a duplicate; items for every
            // listed document come back in one query, ordered so each document's items arrive in
            // seq order.
            var byId = list.ToDictionary(x => x.Id);
            if (list.Count > 0)
                foreach (object[] r in Raw.Select("SELECT doc_id,text,cents FROM doc_item WHERE doc_id IN (" + string.Join(",", byId.Keys) + ") ORDER BY doc_id,seq"))
                    byId[L(r[0])].Items.Add(new DocItem(S(r[1]), L(r[2])));
            return list;
        }

        public int DeleteDocs(IEnumerable<long> ids)
        {
            // Counts only rows deleted from doc, so ids not present add 0; items and print records
            // go first, all inside one transaction.
            int n = 0;
            Raw.Begin();
            try
            {
                foreach (long id in ids)
                {
                    Raw.Execute("DELETE FROM doc_item WHERE doc_id=?", id);
                    Raw.Execute("DELETE FROM print_log WHERE doc_id=?", id);
                    n += Raw.Execute("DELETE FROM doc WHERE id=?", id);
                }
                Raw.Commit();
            }
            catch { Raw.Rollback(); throw; }
            BumpRevision();
            return n;
        }

        public int SetStatus(IEnumerable<long> ids, string status)
        {
            int n = 0;
            // Each update runs as its own statement without a transaction; Revision is bumped even
            // when nothing matched.
            foreach (long id in ids) n += Raw.Execute("UPDATE doc SET status=?,updated_at=? WHERE id=?", status, Now(), id);
            BumpRevision();
            return n;
        }

        /// <summary>记一次打印（batch：批量打印）。</summary>
        public void LogPrint(long docId, string printer, int copies, bool batch)
        {
            // batch is bound as 0 or 1 by Run's bool handling.
            Raw.Execute("INSERT INTO print_log(doc_id,printer,copies,batch,printed_at) VALUES(?,?,?,?,?)", docId, printer ?? "", copies, batch, Now());
            BumpRevision();
        }

        // ---------------------- 统计 ----------------------
        static string KindCond(string kind, List<object> args)
        {
            // Adds its argument to the shared list after the two dates, keeping the placeholders
            // in order; an empty kind adds no filter.
            if (string.IsNullOrEmpty(kind)) return "";
            args.Add(kind);
            return " AND kind=?";
        }

        public long SumCents(string kind, DateTime from, DateTime to)
        {
            var args = new List<object> { Day(from), Day(to) };
            // Both dates are inclusive; IFNULL makes an empty range return 0 instead of NULL.
            return L(Raw.Scalar("SELECT IFNULL(SUM(amount_cents),0) FROM doc WHERE doc_date>=? AND doc_date<=?" + KindCond(kind, args), args.ToArray()));
        }

        public int CountInRange(string kind, DateTime from, DateTime to)
        {
            var args = new List<object> { Day(from), Day(to) };
            return (int)L(Raw.Scalar("SELECT COUNT(*) FROM doc WHERE doc_date>=? AND doc_date<=?" + KindCond(kind, args), args.ToArray()));
        }

        /// <summary>按月汇总；kind 为空时两种单据都算。</summary>
        public List<MonthStat> Monthly(DateTime from, DateTime to, string kind = null)
        {
            var args = new List<object> { Day(from), Day(to) };
            // substr(doc_date,1,7) gives the yyyy-MM month key. Only months that have documents
            // appear, and with a kind filter one of the two sums is always 0.
            return Raw.Select("SELECT substr(doc_date,1,7) m, COUNT(*), SUM(CASE WHEN kind='payment' THEN amount_cents ELSE 0 END)," +
                              " SUM(CASE WHEN kind='reimburse' THEN amount_cents ELSE 0 END) FROM doc WHERE doc_date>=? AND doc_date<=?" + KindCond(kind, args) + " GROUP BY m ORDER BY m",
                              args.ToArray())
                .Select(r => new MonthStat { Month = S(r[0]), Count = (int)L(r[1]), PayCents = L(r[2]), ReimbCents = L(r[3]) }).ToList();
        }

        /// <summary>按部门 / 收款单位 / 付款方式 / 状态分组汇总，金额大的在前。</summary>
        public List<StatRow> GroupBy(string key, string kind, DateTime from, DateTime to)
        {
            string col;
            // Only these four fixed column names can reach the SQL text; any other key throws
            // before a query is built.
            switch (key)
            {
                case "dept": col = "dept"; break;
                case "payee": col = "payee"; break;
                case "method": col = "method"; break;
                case "status": col = "status"; break;
                default: throw new ArgumentException("不支持的分组：" + key);
            }
            var args = new List<object> { Day(from), Day(to) };
            // NULL values join the '' group, and the groups come out with the largest total first.
            string sql = "SELECT IFNULL(" + col + ",'') g, COUNT(*), SUM(amount_cents) FROM doc WHERE doc_date>=? AND doc_date<=?" + KindCond(kind, args)
                       + " GROUP BY g ORDER BY SUM(amount_cents) DESC";
            return Raw.Select(sql, args.ToArray()).Select(r => new StatRow { Key = S(r[0]), Count = (int)L(r[1]), Cents = L(r[2]) }).ToList();
        }

        // ---------------------- 收款单位 / 付款单位 / 常用摘要 ----------------------
        /// <summary>收款单位表：每行 name, bank, account, note。</summary>
        public List<string[]> Payees(int limit)
        {
            // Most recently updated payees first, then by name.
            return Raw.Select("SELECT name,bank,account,note FROM payee ORDER BY updated_at DESC, name LIMIT ?", limit)
                .Select(r => new[] { S(r[0]), S(r[1]), S(r[2]), S(r[3]) }).ToList();
        }

        public void UpsertPayee(string name, string bank, string account, string note)
        {
            UpsertPayeeCore(name, bank, account, note);
            BumpRevision();
        }

        void UpsertPayeeCore(string name, string bank, string account, string note)
        {
            // excluded.* holds the values of the attempted insert, so an empty bank or account
            // keeps the stored one. The sixth placeholder is the raw note: null keeps the existing
            // note (a new row gets ''), while '' clears it.
            Raw.Execute("INSERT INTO payee(name,bank,account,note,updated_at) VALUES(?,?,?,?,?) ON CONFLICT(name) DO UPDATE SET " +
                        "bank=CASE WHEN excluded.bank<>'' THEN excluded.bank ELSE bank END," +
                        "account=CASE WHEN excluded.account<>'' THEN excluded.account ELSE account END," +
                        "note=CASE WHEN ? IS NULL THEN note ELSE excluded.note END, updated_at=excluded.updated_at",
                        name, bank ?? "", account ?? "", note ?? "", Now(), note);
        }

        public void RemovePayee(string name)
        {
            Raw.Execute("DELETE FROM payee WHERE name=?", name);
            BumpRevision();
        }

        public List<string> Payers()
        {
            return Raw.Select("SELECT name FROM payer ORDER BY id").Select(r => S(r[0])).ToList();
        }

        public void AddPayer(string name)
        {
            // Blank names are ignored without bumping Revision; UNIQUE plus INSERT OR IGNORE drops
            // duplicates of the trimmed name.
            if (string.IsNullOrWhiteSpace(name)) return;
            Raw.Execute("INSERT OR IGNORE INTO payer(name) VALUES(?)", name.Trim());
            BumpRevision();
        }

        public void RemovePayer(string name)
        {
            // Matches the exact name with no trimming, as does RemovePayee.
            Raw.Execute("DELETE FROM payer WHERE name=?", name);
            BumpRevision();
        }

        /// <summary>某类单据的常用明细摘要，用得多的在前。</summary>
        public List<string> Snippets(string kind, int limit)
        {
            // Ties on use count are broken by insertion order.
            return Raw.Select("SELECT text FROM snippet WHERE kind=? ORDER BY uses DESC, id LIMIT ?", kind, limit).Select(r => S(r[0])).ToList();
        }

        // ---------------------- 备份 ----------------------
        /// <summary>把数据库复制为 BackupDir\piaoju-yyyyMMdd-HHmmss.db，并删除超过保留天数的旧备份。返回备份路径。</summary>
        public string BackupNow()
        {
            Directory.CreateDirectory(Util.BackupDir);
            // Names carry the time to the second; a second backup in the same second overwrites
            // the first because Copy is told to overwrite.
            string file = System.IO.Path.Combine(Util.BackupDir, "piaoju-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db");
            File.Copy(_path, file, true);
            // The copy keeps the database's modified time; it gets the time it was made, which the
            // retention below, 最后备份 and the daily backup check read.
            File.SetLastWriteTime(file, DateTime.Now);
            // A backup whose write time is more than keep days before now is deleted; a file that
            // cannot be deleted is logged and the loop goes on.
            int keep = AppConfig.Current.BackupKeepDays;
            foreach (string old in Directory.GetFiles(Util.BackupDir, "piaoju-*.db"))
            {
                try { if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-keep)) File.Delete(old); }
                catch (Exception ex) { Util.Log("backup", ex.Message); }
            }
            return file;
        }
    }
}

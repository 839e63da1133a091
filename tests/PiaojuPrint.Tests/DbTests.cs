/*
 * Opens an AppDb on a file t.db under the directory TestHome.NewDir returns, once per test because
 * xUnit builds a new instance of the class for each test, and disposes it afterwards. The Pay and
 * Rei helpers build payment and reimbursement documents. The tests save them, read them back and
 * check numbering, filtering, sums, payee and payer lists, print logging, deletion, seeding and
 * backups. db.Raw queries inspect table contents directly where the public methods do not expose
 * them.
 */
using System;
using System.IO;
using System.Linq;
using PiaojuPrint.Core;
using Xunit;

namespace PiaojuPrint.Tests
{
    /// <summary>AppDb through winsqlite3 (libsqlite3 under Mono), on a fresh database per test.</summary>
    public class DbTests : IDisposable
    {
        readonly string DbFile = Path.Combine(TestHome.NewDir(), "t.db");
        readonly AppDb db;
        public DbTests() { db = AppDb.Open(DbFile); }
        public void Dispose() { db.Dispose(); }

        /// <summary>
        /// The bank and account are fixed, so only payee, amount, date and method vary between test
        /// payments.
        /// </summary>
        static DocData Pay(string payee, long cents, DateTime date, string method = "电汇") =>
            new DocData { Kind = "payment", DocDate = date, Payee = payee, Bank = "中国银行", Account = "1234", AmountCents = cents, Method = method };

        /// <summary>
        /// AmountCents starts at 1, and the tests expect SaveDoc to replace it with the item sum,
        /// for example 13600+75600=89200. Each item is named 差旅费 plus its cents, which lets a
        /// keyword search find a document by an item name.
        /// </summary>
        static DocData Rei(string dept, DateTime date, params long[] items)
        {
            var d = new DocData { Kind = "reimburse", DocDate = date, Dept = dept, AmountCents = 1 };
            foreach (long c in items) d.Items.Add(new DocItem("差旅费" + c, c));
            return d;
        }

        [Fact]
        public void SaveAndReadBackWithItemsAndTotals()
        {
            long id = db.SaveDoc(Rei("生产部", new DateTime(2026, 11, 28), 13600, 75600));
            var back = db.GetDoc(id);
            Assert.Equal(89200, back.AmountCents);
            Assert.Equal(new[] { 13600L, 75600L }, back.Items.Select(i => i.Cents));
            // The document number must start with BX followed by the document date as yyyyMMdd.
            Assert.StartsWith("BX20261128-", back.DocNo);
            // Removing the first item and saving the same document again must update it in place:
            // the total drops to 75600, and the list still holds one document.
            back.Items.RemoveAt(0);
            db.SaveDoc(back);
            Assert.Equal(75600, db.GetDoc(id).AmountCents);
            Assert.Single(db.ListDocs(new DocFilter()));
        }

        [Fact]
        public void NumbersRunPerKindAndDay()
        {
            var day = new DateTime(2026, 11, 29);
            db.SaveDoc(Pay("甲", 100, day));
            db.SaveDoc(Pay("乙", 100, day));
            db.SaveDoc(Rei("生产部", day, 100));
            // Two payments on the day make the next payment number 003, and one reimbursement
            // makes the next 002; a new day starts again at 001.
            Assert.Equal("FK20261129-003", db.NextDocNo("payment", day));
            Assert.Equal("BX20261129-002", db.NextDocNo("reimburse", day));
            Assert.Equal("FK20261130-001", db.NextDocNo("payment", day.AddDays(1)));
        }

        [Fact]
        public void FilterByKindDateStatusAndKeyword()
        {
            long a = db.SaveDoc(Pay("苏州华辰", 100, new DateTime(2026, 1, 5)));
            db.SaveDoc(Pay("无锡恒泰", 200, new DateTime(2026, 3, 5)));
            long r = db.SaveDoc(Rei("行政部", new DateTime(2026, 3, 6), 300));
            // Only a is marked paid, so the status filter must return just a.
            db.SetStatus(new[] { a }, "paid");
            Assert.Equal(2, db.ListDocs(new DocFilter { Kind = "payment" }).Count);
            // The March range holds the second payment and the reimbursement, two documents.
            Assert.Equal(2, db.ListDocs(new DocFilter { From = new DateTime(2026, 3, 1), To = new DateTime(2026, 3, 31) }).Count);
            Assert.Equal(a, db.ListDocs(new DocFilter { Status = "paid" }).Single().Id);
            Assert.Equal(a, db.ListDocs(new DocFilter { Keyword = "华辰" }).Single().Id);
            // Keyword search must also match item names, finding r by its item 差旅费300.
            Assert.Equal(r, db.ListDocs(new DocFilter { Keyword = "差旅费300" }).Single().Id);
            // With Limit 1, the single row expected is r, the last saved and latest-dated
            // document.
            Assert.Equal(r, db.ListDocs(new DocFilter { Limit = 1 }).Single().Id);
        }

        [Fact]
        public void MonthlyAndGroupedSums()
        {
            // The combined method text must come back as its own group key below.
            db.SaveDoc(Pay("甲", 1000, new DateTime(2026, 1, 5), "电汇|支票"));
            db.SaveDoc(Pay("甲", 2000, new DateTime(2026, 2, 5)));
            db.SaveDoc(Rei("行政部", new DateTime(2026, 2, 6), 300, 400));
            db.SaveDoc(Pay("乙", 5000, new DateTime(2027, 1, 1)));
            // The 2027 payment lies outside the range: the total is 1000+2000+700=3700, of which
            // payments are 3000.
            DateTime f = new DateTime(2026, 1, 1), t = new DateTime(2026, 12, 31);
            Assert.Equal(3700, db.SumCents(null, f, t));
            Assert.Equal(3000, db.SumCents("payment", f, t));
            Assert.Equal(1, db.CountInRange("reimburse", f, t));
            // Only months that have documents appear; February holds 2000 in payments and
            // 300+400=700 in reimbursements, 2700 in all.
            var m = db.Monthly(f, t);
            Assert.Equal(new[] { "2026-01", "2026-02" }, m.Select(x => x.Month));
            Assert.Equal(2000, m[1].PayCents);
            Assert.Equal(700, m[1].ReimbCents);
            Assert.Equal(2700, m[1].Total);
            var byPayee = db.GroupBy("payee", "payment", f, t);
            Assert.Equal("甲", byPayee.Single().Key);
            Assert.Equal(2, byPayee[0].Count);
            Assert.Equal(new[] { "电汇", "电汇|支票" }, db.GroupBy("method", "payment", f, t).Select(x => x.Key).OrderBy(x => x));
            // Grouping by status with an empty kind covers every kind, so the groups must still
            // add up to 3700.
            Assert.Equal(3700, db.GroupBy("status", "", f, t).Sum(x => x.Cents));
        }

        [Fact]
        public void PayeeUpsertKeepsOneRowAndPayersList()
        {
            db.SaveDoc(Pay("测试供应商", 100, DateTime.Today));
            // A second document for the same payee must not add a second payee row.
            db.SaveDoc(new DocData { Kind = "payment", Payee = "测试供应商", AmountCents = 5 });
            // An upsert with an empty bank must keep the stored bank 中国银行 while replacing the
            // account with 9999.
            db.UpsertPayee("测试供应商", "", "9999", "采购");
            var p = db.Payees(500).Single();
            Assert.Equal(new[] { "测试供应商", "中国银行", "9999", "采购" }, p);
            db.RemovePayee("测试供应商");
            Assert.Empty(db.Payees(500));
            // Adding the same payer twice must leave one entry, so two payers are expected.
            db.AddPayer("示范商行"); db.AddPayer("示范商行"); db.AddPayer("样例工业");
            Assert.Equal(2, db.Payers().Count);
            db.RemovePayer("样例工业");
            Assert.Equal(new[] { "示范商行" }, db.Payers());
        }

        [Fact]
        public void RevisionBumpsOnClearAndPrintLogCounts()
        {
            long id = db.SaveDoc(Pay("甲", 100, DateTime.Today));
            long rev = db.Revision;
            // Both print calls count whatever the last flag, giving PrintCount 2, and logging must
            // change Revision.
            db.LogPrint(id, "PDF", 1, false);
            db.LogPrint(id, "PDF", 1, true);
            var d = db.GetDoc(id);
            Assert.Equal(2, d.PrintCount);
            Assert.NotEqual("", d.LastPrintedAt);
            Assert.NotEqual(rev, db.Revision);
            rev = db.Revision;
            // ClearAll must return the number of documents removed, one here, and empty print_log
            // as well.
            Assert.Equal(1, Seed.ClearAll(db));
            Assert.NotEqual(rev, db.Revision);
            Assert.Equal(0L, db.Raw.Scalar("SELECT COUNT(*) FROM print_log"));
            // After clearing, a new document must get id 1, so ids are expected to restart.
            Assert.StartsWith("FK", db.GetDoc(db.SaveDoc(Pay("乙", 1, DateTime.Today))).DocNo);
            Assert.Equal(1L, db.Raw.Scalar("SELECT MAX(id) FROM doc"));
        }

        [Fact]
        public void ParametersBindTextWithQuotes()
        {
            // The quotes, semicolon and comment marker must be stored and matched as plain text.
            string tricky = "O'Brien \"公司\"; DROP TABLE doc; --";
            long id = db.SaveDoc(Pay(tricky, 100, DateTime.Today));
            Assert.Equal(tricky, db.GetDoc(id).Payee);
            // Raw.Select binds the value to the ? placeholder, so the exact text must find the
            // row.
            Assert.Equal(tricky, db.Raw.Select("SELECT payee FROM doc WHERE payee=?", tricky)[0][0]);
            Assert.Single(db.ListDocs(new DocFilter { Keyword = "O'Brien" }));
        }

        [Fact]
        public void DeleteRemovesItemsAndLogs()
        {
            long a = db.SaveDoc(Rei("行政部", DateTime.Today, 100, 200));
            long b = db.SaveDoc(Pay("甲", 100, DateTime.Today));
            db.LogPrint(a, "PDF", 1, false);
            // Deleting a must remove its items and print-log rows and leave b untouched.
            db.DeleteDocs(new[] { a });
            Assert.Null(db.GetDoc(a));
            Assert.NotNull(db.GetDoc(b));
            Assert.Equal(0L, db.Raw.Scalar("SELECT COUNT(*) FROM doc_item"));
            Assert.Equal(0L, db.Raw.Scalar("SELECT COUNT(*) FROM print_log"));
        }

        [Fact]
        public void SeedDemoAndBackup()
        {
            // Seeding 12 must give 8 payments, and the remaining reimbursements must have totals
            // equal to their item sums.
            Assert.Equal(12, Seed.SeedDemo(db, 12));
            var all = db.ListDocs(new DocFilter());
            Assert.Equal(8, all.Count(d => d.Kind == "payment"));
            Assert.All(all.Where(d => d.Kind == "reimburse"), d => Assert.Equal(d.Items.Sum(i => i.Cents), d.AmountCents));
            Assert.NotEmpty(db.Snippets("reimburse", 300));
            // a database file last written 40 days ago: its new backup stays, an old backup goes
            Directory.CreateDirectory(Util.BackupDir);
            string stale = Path.Combine(Util.BackupDir, "piaoju-20000101-000000.db");
            File.WriteAllText(stale, "");
            File.SetLastWriteTime(stale, DateTime.Now.AddDays(-40));
            File.SetLastWriteTime(DbFile, DateTime.Now.AddDays(-40));
            // BackupNow returns the path of the backup it wrote, which must exist even though the
            // database file is dated 40 days back.
            string file = db.BackupNow();
            Assert.True(File.Exists(file));
            Assert.False(File.Exists(stale));
            // The backup must open as a database that holds all 12 documents.
            using (var copy = AppDb.Open(file)) Assert.Equal(12L, copy.Raw.Scalar("SELECT COUNT(*) FROM doc"));
        }
    }
}

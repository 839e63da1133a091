/*
 * Holds every application setting as a public field with a default and persists all of them to a
 * JSON file at Util.ConfigPath. Load starts from a fresh instance, overlays the values found in
 * the file, rewrites a few old values and clamps counts, and SaveCore writes every field back
 * under the same key names. Current loads one shared instance on first access, Save makes the
 * saved instance the shared one, and Invalidate drops it so the next Current access reads the file
 * again. Load and SaveCore catch and log every exception, so neither throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 全局配置存储（JSON 文件）。
    /// 负责读写「公司名 / 打印设置 / 最近填写内容 / 常用部门备选 / 事由备选」。
    /// 所有字段带合理默认值，确保空配置或字段增减后依然可加载。
    /// </summary>
    public class AppConfig
    {
        // --- 票据套打 ---
        public int PrintRotation = 0;
        public double PrintOffsetX = 0, PrintOffsetY = 0;
        /// <summary>
        /// Forced to 2 at the end of Load and written as 2 by SaveCore, whatever the file holds.
        /// </summary>
        public int GeometryVersion = 2;

        // --- 基本设置 ---
        public string CompanyName = "";
        public string LeftMarkText = "";
        public bool FirstRun = true;

        // --- 打印设置 ---
        public string DefaultPrinter = "";
        public string PaperMode = "actual";       // actual | a4
        public string PaperOrientation = "auto";  // auto | wide | tall | manual
        public string AutoRotateDirection = "ccw"; // cw | ccw
        public double MarginTop = 10, MarginBottom = 10, MarginLeft = 10, MarginRight = 10;
        public bool FitToPrintable = true;
        public int PrintSourceKind = 0;
        public string PrintSourceName = "";
        public int Copies = 1;
        public bool PrintBlankGuide = true;

        // --- 备份 ---
        public bool AutoBackup = true;
        public int BackupKeepDays = 30;

        // --- 界面 ---
        public bool HideAds = false;
        public int WindowW = 1400, WindowH = 900;

        // --- 最近使用 ---
        public string PayeePayee = "";
        public string PayeeAccount = "";
        public string PayeeBank = "";
        /// <summary>
        /// Load passes the same default, so a missing key and a fresh instance give the same value.
        /// </summary>
        public string PayeeMethod = "电汇";
        public string PayeeReason = "";
        public string PayeeMadeBy = "";
        public int PayeeAttach = 0;

        public string ReimburseDept = "";
        public string ReimburseApplicant = "";
        public string ReimburseMadeBy = "";
        public string ReimburseRemark = "";

        // --- 备选字典 ---
        public string[] Depts = new string[0];
        public string[] Purposes = new string[0];

        // --------- 静态加载 / 持久化 ---------
        private static string PathCfg { get { return Util.ConfigPath; } }

        /// <summary>
        /// Shared instance behind Current; null means the next Current access calls Load.
        /// </summary>
        private static AppConfig _current;
        /// <summary>
        /// Every caller gets the same object until Invalidate or Save replaces it, so edits made
        /// through Current are seen everywhere before they are saved.
        /// </summary>
        public static AppConfig Current { get { return _current ?? (_current = Load()); } }
        public static void Invalidate() { _current = null; }

        /// <summary>
        /// A missing file or a null parse result returns pure defaults; otherwise each field is
        /// overwritten from the file, with the field's default passed as the last argument of each
        /// Json accessor.
        /// </summary>
        public static AppConfig Load()
        {
            var c = new AppConfig();
            try
            {
                if (!File.Exists(PathCfg)) return c;
                var o = Json.ParseObject(File.ReadAllText(PathCfg, Encoding.UTF8));
                if (o == null) return c;
                // Read with fallback 1 here but set to 2 further down, so the loaded object always
                // reports 2.
                c.GeometryVersion = Json.Int(o, "GeometryVersion", 1);
                c.CompanyName = Json.Str(o, "CompanyName", c.CompanyName);
                c.LeftMarkText = Json.Str(o, "LeftMarkText", c.LeftMarkText);
                c.FirstRun = Json.Bool(o, "FirstRun", c.FirstRun);
                c.DefaultPrinter = Json.Str(o, "DefaultPrinter", c.DefaultPrinter);
                c.PaperMode = Json.Str(o, "PaperMode", c.PaperMode);
                c.PaperOrientation = Json.Str(o, "PaperOrientation", c.PaperOrientation);
                // Rewrites auto, landscape and portrait to actual, wide and tall, the spellings
                // listed beside the fields; any other string passes through unchanged.
                if (c.PaperMode == "auto") c.PaperMode = "actual";
                if (c.PaperOrientation == "landscape") c.PaperOrientation = "wide";
                if (c.PaperOrientation == "portrait") c.PaperOrientation = "tall";
                c.PrintRotation = Json.Int(o, "PrintRotation", 0);
                c.AutoRotateDirection = Json.Str(o, "AutoRotateDirection", "ccw");
                c.PrintOffsetX = Json.Num(o, "PrintOffsetX", 0);
                c.PrintOffsetY = Json.Num(o, "PrintOffsetY", 0);
                c.MarginTop = Json.Num(o, "MarginTop", 10);
                c.MarginBottom = Json.Num(o, "MarginBottom", 10);
                c.MarginLeft = Json.Num(o, "MarginLeft", 10);
                c.MarginRight = Json.Num(o, "MarginRight", 10);
                c.GeometryVersion = 2;
                c.FitToPrintable = Json.Bool(o, "FitToPrintable", true);
                c.HideAds = Json.Bool(o, "HideAds", false);
                c.PrintSourceKind = Json.Int(o, "PrintSourceKind", 0);
                c.PrintSourceName = Json.Str(o, "PrintSourceName", "");
                // Clamped to at least 1: a stored 0 or -3 loads as 1. BackupKeepDays below gets
                // the same floor.
                c.Copies = Math.Max(1, Json.Int(o, "Copies", 1));
                c.PrintBlankGuide = Json.Bool(o, "PrintBlankGuide", true);
                c.AutoBackup = Json.Bool(o, "AutoBackup", true);
                c.BackupKeepDays = Math.Max(1, Json.Int(o, "BackupKeepDays", 30));
                c.WindowW = Json.Int(o, "WindowW", 1400);
                c.WindowH = Json.Int(o, "WindowH", 900);
                c.PayeePayee = Json.Str(o, "PayeePayee", "");
                c.PayeeAccount = Json.Str(o, "PayeeAccount", "");
                c.PayeeBank = Json.Str(o, "PayeeBank", "");
                c.PayeeMethod = Json.Str(o, "PayeeMethod", "电汇");
                c.PayeeReason = Json.Str(o, "PayeeReason", "");
                c.PayeeMadeBy = Json.Str(o, "PayeeMadeBy", "");
                c.PayeeAttach = Json.Int(o, "PayeeAttach", 0);
                c.ReimburseDept = Json.Str(o, "ReimburseDept", "");
                c.ReimburseApplicant = Json.Str(o, "ReimburseApplicant", "");
                c.ReimburseMadeBy = Json.Str(o, "ReimburseMadeBy", "");
                c.ReimburseRemark = Json.Str(o, "ReimburseRemark", "");
                // ToArray converts each entry to a string, trims it and drops blanks.
                c.Depts = ToArray(Json.Arr(o, "Depts"));
                c.Purposes = ToArray(Json.Arr(o, "Purposes"));
            }
            catch (Exception ex)
            {
                Util.Log("config", ex.ToString());
            }
            return c;
        }

        /// <summary>
        /// Example: [" 财务部 ", "", null] becomes ["财务部"]; Convert.ToString turns null into an empty
        /// string, which the blank check then skips.
        /// </summary>
        private static string[] ToArray(List<object> l)
        {
            var res = new List<string>();
            foreach (var o in l)
            {
                var s = Convert.ToString(o);
                if (!string.IsNullOrWhiteSpace(s)) res.Add(s.Trim());
            }
            return res.ToArray();
        }

        /// <summary>
        /// SaveCore catches and logs write errors, so this instance becomes Current even when the
        /// file was not written.
        /// </summary>
        public void Save()
        {
            SaveCore();
            _current = this;
        }

        private void SaveCore()
        {
            try
            {
                // Keys match the names Load reads; PrintSourceName is written as an empty string
                // when it is null.
                var d = new Dictionary<string, object>();
                d["GeometryVersion"] = 2;
                d["CompanyName"] = CompanyName; d["LeftMarkText"] = LeftMarkText;
                d["FirstRun"] = FirstRun;
                d["DefaultPrinter"] = DefaultPrinter; d["PaperMode"] = PaperMode;
                d["PaperOrientation"] = PaperOrientation;
                d["PrintRotation"] = PrintRotation;
                d["AutoRotateDirection"] = AutoRotateDirection;
                d["PrintOffsetX"] = PrintOffsetX; d["PrintOffsetY"] = PrintOffsetY;
                d["MarginTop"] = MarginTop; d["MarginBottom"] = MarginBottom;
                d["MarginLeft"] = MarginLeft; d["MarginRight"] = MarginRight;
                d["FitToPrintable"] = FitToPrintable;
                d["HideAds"] = HideAds;
                d["PrintSourceKind"] = PrintSourceKind;
                d["PrintSourceName"] = PrintSourceName ?? "";
                d["Copies"] = Copies;
                d["PrintBlankGuide"] = PrintBlankGuide;
                d["AutoBackup"] = AutoBackup;
                d["BackupKeepDays"] = BackupKeepDays;
                d["WindowW"] = WindowW; d["WindowH"] = WindowH;
                d["PayeePayee"] = PayeePayee; d["PayeeAccount"] = PayeeAccount;
                d["PayeeBank"] = PayeeBank; d["PayeeMethod"] = PayeeMethod;
                d["PayeeReason"] = PayeeReason; d["PayeeMadeBy"] = PayeeMadeBy;
                d["PayeeAttach"] = PayeeAttach;
                d["ReimburseDept"] = ReimburseDept;
                d["ReimburseApplicant"] = ReimburseApplicant;
                d["ReimburseMadeBy"] = ReimburseMadeBy;
                d["ReimburseRemark"] = ReimburseRemark;
                d["Depts"] = ToList(Depts);
                d["Purposes"] = ToList(Purposes);
                var json = Json.Stringify(d, true);
                // UTF8Encoding(false) writes no byte-order mark; Load reads the file back as
                // UTF-8.
                File.WriteAllText(PathCfg, json, new UTF8Encoding(false));
            }
            catch (Exception ex) { Util.Log("config", "save: " + ex); }
        }

        /// <summary>
        /// A null array becomes an empty list.
        /// </summary>
        private static List<object> ToList(string[] arr)
        {
            var l = new List<object>();
            if (arr != null) foreach (var s in arr) l.Add(s);
            return l;
        }

        /// <summary>部门备选，最近使用的部门排在最前。</summary>
        public string[] DeptList()
        {
            // Example: Depts {"技术部", " 财务部 ", ""} with ReimburseDept "销售部" yields {"销售部", "技术部",
            // "财务部"}. If ReimburseDept already appears in the trimmed list it keeps its place
            // instead of moving to the front, and duplicates inside Depts are kept.
            var list = new List<string>();
            foreach (var x in Depts)
                if (!string.IsNullOrWhiteSpace(x)) list.Add(x.Trim());
            if (!string.IsNullOrWhiteSpace(ReimburseDept) && !list.Contains(ReimburseDept.Trim()))
                list.Insert(0, ReimburseDept.Trim());
            return list.ToArray();
        }

        /// <summary>
        /// Copies field by field; Depts and Purposes are assigned by reference, so both objects
        /// then share the same arrays.
        /// </summary>
        private void CopyFrom(AppConfig o)
        {
            GeometryVersion = o.GeometryVersion;
            CompanyName = o.CompanyName; LeftMarkText = o.LeftMarkText;
            FirstRun = o.FirstRun;
            DefaultPrinter = o.DefaultPrinter; PaperMode = o.PaperMode;
            PaperOrientation = o.PaperOrientation; PrintRotation = o.PrintRotation;
            AutoRotateDirection = o.AutoRotateDirection;
            PrintOffsetX = o.PrintOffsetX; PrintOffsetY = o.PrintOffsetY;
            FitToPrintable = o.FitToPrintable;
            HideAds = o.HideAds;
            PrintSourceKind = o.PrintSourceKind;
            PrintSourceName = o.PrintSourceName;
            Copies = o.Copies;
            MarginTop = o.MarginTop; MarginBottom = o.MarginBottom;
            MarginLeft = o.MarginLeft; MarginRight = o.MarginRight;
            PrintBlankGuide = o.PrintBlankGuide;
            AutoBackup = o.AutoBackup; BackupKeepDays = o.BackupKeepDays;
            WindowW = o.WindowW; WindowH = o.WindowH;
            PayeePayee = o.PayeePayee; PayeeAccount = o.PayeeAccount;
            PayeeBank = o.PayeeBank; PayeeMethod = o.PayeeMethod;
            PayeeReason = o.PayeeReason; PayeeMadeBy = o.PayeeMadeBy;
            PayeeAttach = o.PayeeAttach;
            ReimburseDept = o.ReimburseDept; ReimburseApplicant = o.ReimburseApplicant;
            ReimburseMadeBy = o.ReimburseMadeBy; ReimburseRemark = o.ReimburseRemark;
            Depts = o.Depts; Purposes = o.Purposes;
        }

        /// <summary>字典为空时塞一份默认备选。</summary>
        public void SeedDefaultsIfNeeded()
        {
            // Each list is seeded on its own and only when null or empty; nothing reaches the file
            // until Save is called.
            if (Depts == null || Depts.Length == 0)
                Depts = new[] { "生产部", "技术部", "销售部", "采购部", "行政部", "财务部", "质检部", "仓储部" };
            if (Purposes == null || Purposes.Length == 0)
                Purposes = new[] { "差旅费", "住宿费", "市内交通费", "业务招待费", "办公用品", "快递费", "通讯费", "会议费", "培训费", "零星采购" };
        }
    }
}

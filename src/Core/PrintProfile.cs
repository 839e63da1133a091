/*
 * Keeps per-printer print settings (paper mode, orientation, rotation, offsets, paper source and
 * margins) in a JSON file under the app root, keyed by trimmed printer name without regard to
 * case. Load reads the file once into a shared cache, under a lock. Get, Set and Remove work on
 * that cache, and Set and Remove write the whole cache back through Save. ApplyTo copies a
 * printer's profile into an AppConfig, MakeOptions builds PrintOptions from the config and lets
 * the profile override them, and SaveFromConfig stores the config's current values as that
 * printer's profile.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// The field defaults here are the same fallbacks Load uses for keys missing from the file, so
    /// a new profile and a sparse stored entry start alike.
    /// </summary>
    public class PrintProfile
    {
        /// <summary>
        /// Load and Set both overwrite this with CurrentGeometryVersion, and Save writes the
        /// constant, so a version read from the file is never kept.
        /// </summary>
        public int GeometryVersion = 2;
        public string Mode = "actual";
        public string Orientation = "auto";
        public string RotateDirection = "ccw";
        public int Rotation;
        public double OffsetX;
        public double OffsetY;
        public int SourceKind;
        public string SourceName = "";
        public double MarginTop = 10;
        public double MarginBottom = 10;
        public double MarginLeft = 10;
        public double MarginRight = 10;
        /// <summary>
        /// Set fills this with local time in "yyyy-MM-dd HH:mm:ss" form; Load keeps whatever string
        /// the file holds.
        /// </summary>
        public string SavedAt = "";

        /// <summary>
        /// Passes the four margins in left, top, right, bottom order.
        /// </summary>
        public MarginSet Margins() { return new MarginSet(MarginLeft, MarginTop, MarginRight, MarginBottom); }
    }

    public static class PrintProfiles
    {
        private const int CurrentGeometryVersion = 2;
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until the first Load, then is shared by every method; the ignore-case
        /// comparer makes "HP" and "hp" the same printer.
        /// </summary>
        private static Dictionary<string, PrintProfile> _cache;

        private static string FilePath
        {
            get { return Path.Combine(Util.AppRoot, "print-profiles.json"); }
        }

        private static Dictionary<string, PrintProfile> Load()
        {
            // Returns the cache without locking once it exists; the second check inside the lock
            // stops two first callers from both reading the file.
            if (_cache != null) return _cache;
            lock (_lock)
            {
                if (_cache != null) return _cache;
                // The cache is assigned before the file is read, so a missing or unreadable file
                // leaves an empty cache that is kept, and the file is not read again.
                _cache = new Dictionary<string, PrintProfile>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var d = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));
                        if (d != null)
                        {
                            foreach (var kv in d)
                            {
                                var o = kv.Value as Dictionary<string, object>;
                                // Entries whose value is not a JSON object are skipped; within an
                                // object, each missing key gets the same default as a new
                                // PrintProfile.
                                if (o == null) continue;
                                // Keys that differ only in case land in the same slot, so the
                                // later one in the file wins.
                                _cache[kv.Key] = new PrintProfile
                                {
                                    GeometryVersion = CurrentGeometryVersion,
                                    Mode = Json.Str(o, "Mode", "actual"),
                                    Orientation = Json.Str(o, "Orientation", "auto"),
                                    RotateDirection = Json.Str(o, "RotateDirection", "ccw"),
                                    Rotation = Json.Int(o, "Rotation", 0),
                                    OffsetX = Json.Num(o, "OffsetX", 0),
                                    OffsetY = Json.Num(o, "OffsetY", 0),
                                    SourceKind = Json.Int(o, "SourceKind", 0),
                                    SourceName = Json.Str(o, "SourceName", ""),
                                    MarginTop = Json.Num(o, "MarginTop", 10),
                                    MarginBottom = Json.Num(o, "MarginBottom", 10),
                                    MarginLeft = Json.Num(o, "MarginLeft", 10),
                                    MarginRight = Json.Num(o, "MarginRight", 10),
                                    SavedAt = Json.Str(o, "SavedAt", "")
                                };
                            }
                        }
                    }
                }
                catch (Exception ex) { Util.Log("profiles", ex.Message); }
                return _cache;
            }
        }

        /// <summary>
        /// Rebuilds the whole file from the cache on every call; on failure the exception is logged
        /// and the in-memory change stays in the cache.
        /// </summary>
        private static void Save()
        {
            try
            {
                var d = new Dictionary<string, object>();
                foreach (var kv in Load())
                {
                    d[kv.Key] = new Dictionary<string, object>
                    {
                        { "GeometryVersion", CurrentGeometryVersion },
                        { "Mode", kv.Value.Mode },
                        { "Orientation", kv.Value.Orientation },
                        { "RotateDirection", kv.Value.RotateDirection },
                        { "Rotation", kv.Value.Rotation },
                        { "OffsetX", kv.Value.OffsetX },
                        { "OffsetY", kv.Value.OffsetY },
                        { "SourceKind", kv.Value.SourceKind },
                        { "SourceName", kv.Value.SourceName },
                        { "MarginTop", kv.Value.MarginTop },
                        { "MarginBottom", kv.Value.MarginBottom },
                        { "MarginLeft", kv.Value.MarginLeft },
                        { "MarginRight", kv.Value.MarginRight },
                        { "SavedAt", kv.Value.SavedAt }
                    };
                }
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(FilePath, Json.Stringify(d, true), new UTF8Encoding(false));
            }
            catch (Exception ex) { Util.Log("profiles", ex.ToString()); }
        }

        public static PrintProfile Get(string printer)
        {
            // Null or blank names give null; the lookup trims, so " HP " finds the entry stored as
            // "HP".
            if (string.IsNullOrWhiteSpace(printer)) return null;
            PrintProfile p;
            // The cached instance itself is returned, so changing its fields changes the cache,
            // and those changes reach the file only at the next Save.
            return Load().TryGetValue(printer.Trim(), out p) ? p : null;
        }

        public static void Set(string printer, PrintProfile p)
        {
            // A blank printer name or a null profile is ignored and nothing is written.
            if (string.IsNullOrWhiteSpace(printer) || p == null) return;
            p.GeometryVersion = CurrentGeometryVersion;
            p.SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The profile is stored by reference and replaces any entry whose trimmed name matches
            // without regard to case.
            Load()[printer.Trim()] = p;
            Save();
        }

        public static void Remove(string printer)
        {
            if (string.IsNullOrWhiteSpace(printer)) return;
            // The file is rewritten only when an entry was actually removed.
            if (Load().Remove(printer.Trim())) Save();
        }

        /// <summary>
        /// Returns false and leaves cfg untouched when the printer has no profile. Empty string
        /// fields keep the cfg value, while numeric fields always overwrite it. Paper source is
        /// copied too, so a later save from cfg keeps this printer's tray.
        /// </summary>
        public static bool ApplyTo(AppConfig cfg, string printer)
        {
            var p = Get(printer);
            if (p == null) return false;
            cfg.PaperMode = string.IsNullOrEmpty(p.Mode) ? cfg.PaperMode : p.Mode;
            cfg.PaperOrientation = string.IsNullOrEmpty(p.Orientation) ? cfg.PaperOrientation : p.Orientation;
            cfg.AutoRotateDirection = string.IsNullOrEmpty(p.RotateDirection) ? cfg.AutoRotateDirection : p.RotateDirection;
            // Numeric fields are copied even when zero, so a stored Rotation of 0 clears a nonzero
            // rotation in cfg.
            cfg.PrintRotation = p.Rotation;
            cfg.PrintOffsetX = p.OffsetX;
            cfg.PrintOffsetY = p.OffsetY;
            cfg.PrintSourceKind = p.SourceKind;
            cfg.PrintSourceName = p.SourceName ?? "";
            cfg.MarginTop = p.MarginTop;
            cfg.MarginBottom = p.MarginBottom;
            cfg.MarginLeft = p.MarginLeft;
            cfg.MarginRight = p.MarginRight;
            return true;
        }

        /// <summary>
        /// Starts from cfg, then lets the printer's profile override it field by field;
        /// FitToPrintable comes only from cfg, and Silent is always true.
        /// </summary>
        public static PrintOptions MakeOptions(AppConfig cfg, string printer, int copies)
        {
            var opt = new PrintOptions
            {
                PrinterName = printer,
                PaperMode = cfg.PaperMode,
                Orientation = cfg.PaperOrientation,
                AutoRotateDirection = cfg.AutoRotateDirection,
                Rotation = cfg.PrintRotation,
                OffsetX = cfg.PrintOffsetX,
                OffsetY = cfg.PrintOffsetY,
                PaperSourceKind = cfg.PrintSourceKind,
                PaperSourceName = cfg.PrintSourceName ?? "",
                MarginTop = cfg.MarginTop,
                MarginBottom = cfg.MarginBottom,
                MarginLeft = cfg.MarginLeft,
                MarginRight = cfg.MarginRight,
                Copies = Math.Max(1, copies),
                FitToPrintable = cfg.FitToPrintable,
                Silent = true
            };
            // The same rule as ApplyTo applies here: empty profile strings keep the cfg value, and
            // every numeric field and the paper source take the profile's value.
            var p = Get(printer);
            if (p != null)
            {
                if (!string.IsNullOrEmpty(p.Mode)) opt.PaperMode = p.Mode;
                if (!string.IsNullOrEmpty(p.Orientation)) opt.Orientation = p.Orientation;
                if (!string.IsNullOrEmpty(p.RotateDirection)) opt.AutoRotateDirection = p.RotateDirection;
                opt.Rotation = p.Rotation;
                opt.OffsetX = p.OffsetX;
                opt.OffsetY = p.OffsetY;
                opt.PaperSourceKind = p.SourceKind;
                opt.PaperSourceName = p.SourceName ?? "";
                opt.MarginTop = p.MarginTop;
                opt.MarginBottom = p.MarginBottom;
                opt.MarginLeft = p.MarginLeft;
                opt.MarginRight = p.MarginRight;
            }
            return opt;
        }

        /// <summary>
        /// The new profile takes cfg's paper source too, since MakeOptions uses the profile's
        /// source for this printer.
        /// </summary>
        public static void SaveFromConfig(AppConfig cfg, string printer)
        {
            // A blank name returns before any profile is built; Set then stamps GeometryVersion
            // and SavedAt and writes the file.
            if (string.IsNullOrWhiteSpace(printer)) return;
            Set(printer, new PrintProfile
            {
                Mode = cfg.PaperMode,
                Orientation = cfg.PaperOrientation,
                RotateDirection = cfg.AutoRotateDirection,
                Rotation = cfg.PrintRotation,
                OffsetX = cfg.PrintOffsetX,
                OffsetY = cfg.PrintOffsetY,
                SourceKind = cfg.PrintSourceKind,
                SourceName = cfg.PrintSourceName ?? "",
                MarginTop = cfg.MarginTop,
                MarginBottom = cfg.MarginBottom,
                MarginLeft = cfg.MarginLeft,
                MarginRight = cfg.MarginRight
            });
        }
    }
}

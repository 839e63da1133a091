/*
 * Reads and writes JSON without a library and copies parsed values into an object's public fields.
 * Parsing walks the text with one index passed by ref: ParseValue dispatches on the first
 * non-space character to object, array, string, literal or number parsing, each moving the index
 * past what it consumed, and ParseObject rejects anything left over. Stringify writes nulls,
 * strings, booleans, numbers, dictionaries, other sequences and the public instance fields of any
 * other object. The typed getters read a parsed object leniently, falling back to a default, and
 * JsonBinder uses them to fill same-named fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 最小 JSON 读写：对象为 Dictionary&lt;string, object&gt;，数组为 List&lt;object&gt;，
    /// 数字为 double，另有 string / bool / null。其它对象按公共字段写出。
    /// </summary>
    public static class Json
    {
        /// <summary>解析 JSON 文本；顶层不是对象时返回 null，语法错误抛 FormatException。</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            int i = 0;
            object v = ParseValue(text ?? "", ref i);
            SkipWs(text, ref i);
            if (i < text.Length) throw new FormatException("JSON 末尾有多余内容，位置 " + i);
            // A valid top-level array, string or number parses without error but returns null
            // here.
            return v as Dictionary<string, object>;
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON 意外结束");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; SkipWs(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    SkipWs(s, ref i);
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key keeps its last value.
                    d[key] = ParseValue(s, ref i);
                    SkipWs(s, ref i);
                    // After a comma the loop expects another key, so a trailing comma before '}'
                    // fails in ParseString; in arrays a trailing comma reaches the number branch
                    // with nothing to read and fails there.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; SkipWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(ParseValue(s, ref i));
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double n;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw new FormatException("JSON 无法识别的值，位置 " + start);
            return n;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON 缺少 '" + c + "'，位置 " + i);
            i++;
        }

        static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }

        // ---------- 写出 ----------
        public static string Stringify(object value, bool indent)
        {
            var sb = new StringBuilder();
            Write(sb, value, indent, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v, bool indent, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { WriteString(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // Every number type goes through double with "R" formatting, which gives the shortest
            // text that parses back to the same value: 3 becomes "3", 0.1 becomes "0.1".
            if (v is double || v is float || v is decimal || v is int || v is long || v is short)
            {
                sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            var pairs = new List<KeyValuePair<string, object>>();
            var dict = v as IDictionary;
            // Dictionaries are checked before other sequences because they are enumerable too;
            // strings never reach this point because they were written above.
            if (dict != null)
            {
                foreach (DictionaryEntry e in dict) pairs.Add(new KeyValuePair<string, object>(Convert.ToString(e.Key), e.Value));
            }
            else if (v is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Array elements are always written without indentation, so objects inside
                    // arrays stay on one line.
                    Write(sb, o, false, depth + 1);
                }
                sb.Append(']');
                return;
            }
            else
            {
                foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    pairs.Add(new KeyValuePair<string, object>(f.Name, f.GetValue(v)));
            }
            sb.Append('{');
            for (int k = 0; k < pairs.Count; k++)
            {
                if (k > 0) sb.Append(',');
                // Each member goes on its own line, indented two spaces per level.
                if (indent) sb.Append('\n').Append(' ', (depth + 1) * 2);
                WriteString(sb, pairs[k].Key);
                sb.Append(indent ? ": " : ":");
                Write(sb, pairs[k].Value, indent, depth + 1);
            }
            // The closing brace gets its own line only when the object has members, so an empty
            // object stays "{}".
            if (indent && pairs.Count > 0) sb.Append('\n').Append(' ', depth * 2);
            sb.Append('}');
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------- 按类型读取（缺失或类型不符时取默认值） ----------
        static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            // Null covers a missing key, a null object, a null key and a JSON null alike.
            return o != null && key != null && o.TryGetValue(key, out v) ? v : null;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
        {
            return Get(o, key) as Dictionary<string, object>;
        }

        /// <summary>缺失时返回空列表，便于直接遍历。</summary>
        public static List<object> Arr(Dictionary<string, object> o, string key)
        {
            return Get(o, key) as List<object> ?? new List<object>();
        }

        public static string Str(Dictionary<string, object> o, string key, string def)
        {
            object v = Get(o, key);
            // Objects and arrays give the default; other values are converted with the invariant
            // culture, for example 2.0 gives "2".
            return v == null || v is Dictionary<string, object> || v is List<object> ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double Num(Dictionary<string, object> o, string key, double def)
        {
            object v = Get(o, key);
            if (v is double) return (double)v;
            double d;
            // Numeric strings are accepted as well, so "1.5" gives 1.5.
            return v is string && double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
        }

        public static int Int(Dictionary<string, object> o, string key, int def)
        {
            // NaN serves as the marker for missing, so any value that Num cannot read returns def.
            // Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
            double d = Num(o, key, double.NaN);
            return double.IsNaN(d) ? def : (int)Math.Round(d);
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool def)
        {
            object v = Get(o, key);
            if (v is bool) return (bool)v;
            // Non-zero numbers count as true; strings go through bool.TryParse, which accepts
            // "true" and "false" in any letter case.
            if (v is double) return (double)v != 0;
            if (v is string) { bool b; if (bool.TryParse((string)v, out b)) return b; }
            return def;
        }
    }

    /// <summary>
    /// 把解析出的 JSON 对象写回目标对象的同名公共字段（数字、布尔、字符串及其数组）；
    /// 嵌套对象字段不处理，由调用方单独绑定。
    /// </summary>
    public static class JsonBinder
    {
        public static void FromDict(object target, Dictionary<string, object> d)
        {
            if (target == null || d == null) return;
            foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v;
                // Missing keys and JSON nulls leave the field unchanged; for the simple types the
                // field's current value is the default, so a value of the wrong type also leaves
                // the field as it was.
                if (!d.TryGetValue(f.Name, out v) || v == null) continue;
                Type t = f.FieldType;
                if (t == typeof(double)) f.SetValue(target, Json.Num(d, f.Name, (double)f.GetValue(target)));
                else if (t == typeof(int)) f.SetValue(target, Json.Int(d, f.Name, (int)f.GetValue(target)));
                else if (t == typeof(bool)) f.SetValue(target, Json.Bool(d, f.Name, (bool)f.GetValue(target)));
                else if (t == typeof(string)) f.SetValue(target, Json.Str(d, f.Name, (string)f.GetValue(target)));
                else if (t.IsArray && v is List<object>)
                {
                    var list = (List<object>)v;
                    Type et = t.GetElementType();
                    // Only arrays of double or string are filled; other element types, and any
                    // field type not listed above, are skipped.
                    if (et != typeof(double) && et != typeof(string)) continue;
                    Array arr = Array.CreateInstance(et, list.Count);
                    for (int k = 0; k < list.Count; k++)
                        arr.SetValue(et == typeof(double) ? (object)Convert.ToDouble(list[k], CultureInfo.InvariantCulture) : Convert.ToString(list[k], CultureInfo.InvariantCulture), k);
                    f.SetValue(target, arr);
                }
            }
        }
    }
}

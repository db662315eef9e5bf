/*
 * Converts between JSON text and plain .NET values. Parse moves one shared index through the text:
 * Value skips whitespace, picks a reader by the first character and recurses for object and array
 * members, and Text reads quoted strings for both keys and values. Stringify walks a value tree
 * back through Write and Quote into one StringBuilder. Parsed objects are Dictionary<string,
 * object> with ordinal keys, arrays are List<object> and numbers are double. Get, Obj, Arr, Str,
 * Num and Bool read that shape and fall back to null or a default when a key is missing or holds
 * another type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Chiri
{
    /// <summary>
    /// 够用的 JSON：对象是 Dictionary，数组是 List，数字一律 double。
    /// </summary>
    public static class Json
    {
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            // Value stops right after the first complete value, so trailing whitespace is skipped
            // and anything else left over, as in "1 2", fails the whole parse.
            Space(text, ref i);
            if (i != text.Length) throw new FormatException("JSON 后面多了东西");
            return v;
        }

        public static string Stringify(object o)
        {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }

        public static object Get(Dictionary<string, object> d, string key)
        {
            // A null dictionary, a missing key and a key holding JSON null all give null here.
            return d != null && d.TryGetValue(key, out object v) ? v : null;
        }
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        public static List<object> Arr(object o) { return o as List<object>; }
        public static string Str(Dictionary<string, object> d, string key, string def = "") { return Get(d, key) as string ?? def; }
        /// <summary>
        /// Only a boxed double counts, which is what Parse produces; an int put into a dictionary
        /// by code gives def, just as Str gives def for the number 5 rather than "5".
        /// </summary>
        public static double Num(Dictionary<string, object> d, string key, double def = 0) { return Get(d, key) is double n ? n : def; }
        public static bool Bool(Dictionary<string, object> d, string key, bool def = false) { return Get(d, key) is bool b ? b : def; }

        // ---------- 读 ----------

        static void Space(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Reads the value that starts at i, after any whitespace, and leaves i just past it;
        /// reaching the end of the text first throws.
        /// </summary>
        static object Value(string s, ref int i)
        {
            Space(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON 不完整");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                i++;
                Space(s, ref i);
                // The empty object is handled before the loop because the loop needs a quoted key
                // first; for the same reason a trailing comma, as in {"a":1,}, throws at the key
                // check, and a repeated key keeps its last value.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("JSON 键要用引号");
                    string k = Text(s, ref i);
                    Space(s, ref i);
                    Expect(s, ref i, ':');
                    d[k] = Value(s, ref i);
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                Space(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    // A trailing comma, as in [1,], sends ']' here, which no reader accepts, so
                    // the number branch throws.
                    l.Add(Value(s, ref i));
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return n;
            throw new FormatException("JSON 看不懂：位置 " + start);
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON 这里应该是 " + c);
            i++;
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON 字符串没有结束");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("JSON 字符串没有结束");
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("JSON 转义不完整");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Escaped quote, backslash and slash come out as themselves, and any other
                    // escaped character is kept too, so \q gives q.
                    default: sb.Append(e); break;
                }
            }
        }

        // ---------- 写 ----------

        static void Write(StringBuilder sb, object o)
        {
            // Case order matters: string must precede IEnumerable because a string is a sequence
            // of chars, and IDictionary<string, object> must precede it because a dictionary is a
            // sequence of pairs.
            switch (o)
            {
                case null: sb.Append("null"); break;
                case RawJson raw: sb.Append(raw.Text); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                // NaN and infinities become null, as JSON has no literal for them; "R" with the
                // invariant culture writes round-trip text with a point whatever the system
                // locale, e.g. 2.5 rather than 2,5.
                case double d: sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture)); break;
                case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case long n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case IDictionary<string, object> d:
                    sb.Append('{');
                    bool first = true;
                    foreach (var kv in d)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Quote(sb, kv.Key);
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                case IEnumerable l:
                    sb.Append('[');
                    bool head = true;
                    foreach (var x in l)
                    {
                        if (!head) sb.Append(',');
                        head = false;
                        Write(sb, x);
                    }
                    sb.Append(']');
                    break;
                // Any other type, such as float, decimal or an enum, is written as a quoted string
                // of its invariant text, so 1.5f becomes "1.5" with quotes.
                default: Quote(sb, Convert.ToString(o, CultureInfo.InvariantCulture)); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                // U+2028/2029 are escaped too, because the text is also pasted into page scripts.
                else if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}

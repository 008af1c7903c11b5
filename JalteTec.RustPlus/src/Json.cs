using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalteTec.RustPlus
{
    /// <summary>Общие настройки HTTP-клиентов библиотеки.</summary>
    public static class Http
    {
        public static string UserAgent = "JalteTec.RustPlus/1.0";
    }

    /// <summary>
    /// Небольшой JSON: объект — Dictionary&lt;string, object&gt;, массив — List&lt;object&gt;, число — double,
    /// строка, bool, null. Неверный текст — FormatException.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Whitespace before and after the value is allowed. Any other trailing text is rejected,
        /// so "1 2" throws.
        /// </summary>
        public static object Parse(string text)
        {
            // Null text throws the same FormatException as malformed text.
            if (text == null) throw new FormatException("JSON: пустой текст");
            int pos = 0;
            object v = Value(text, ref pos);
            SkipWs(text, ref pos);
            if (pos != text.Length) throw new FormatException("JSON: лишний текст в позиции " + pos);
            return v;
        }

        public static Dictionary<string, object> ParseObject(string text)
        {
            // A valid array or scalar also fails here, since only an object passes the cast.
            Dictionary<string, object> d = Parse(text) as Dictionary<string, object>;
            if (d == null) throw new FormatException("JSON: ожидался объект");
            return d;
        }

        public static string GetString(Dictionary<string, object> d, string key)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o)) return null;
            // A key holding a number, bool or nested value gives null, just like a missing key.
            return o as string;
        }

        public static Dictionary<string, object> GetObject(Dictionary<string, object> d, string key)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o)) return null;
            return o as Dictionary<string, object>;
        }

        public static string Quote(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? string.Empty)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// string is tested before IEnumerable, and dictionaries before IEnumerable, or both would
        /// be written as arrays. Other numeric types such as float or decimal match no branch and
        /// throw. Doubles use the round-trip format, so they parse back to the same value.
        /// </summary>
        static void Write(StringBuilder sb, object v)
        {
            if (v == null) sb.Append("null");
            else if (v is string) sb.Append(Quote((string)v));
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is int || v is long) sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
            else if (v is double) sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary<string, object>)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in (IDictionary<string, object>)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Quote(kv.Key)).Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, x);
                }
                sb.Append(']');
            }
            else throw new ArgumentException("JSON: тип не поддерживается: " + v.GetType().Name);
        }

        /// <summary>
        /// Only the four JSON whitespace characters count; any other Unicode space makes the parse
        /// fail.
        /// </summary>
        static void SkipWs(string s, ref int p)
        {
            while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\n' || s[p] == '\r')) p++;
        }

        static object Value(string s, ref int p)
        {
            SkipWs(s, ref p);
            if (p >= s.Length) throw new FormatException("JSON: неожиданный конец");
            char c = s[p];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
                p++;
                SkipWs(s, ref p);
                // The empty object is handled here because the loop insists on a key, so a
                // trailing comma as in {"a":1,} fails.
                if (p < s.Length && s[p] == '}') { p++; return d; }
                while (true)
                {
                    SkipWs(s, ref p);
                    if (p >= s.Length || s[p] != '"') throw new FormatException("JSON: ожидался ключ в позиции " + p);
                    string key = Str(s, ref p);
                    SkipWs(s, ref p);
                    Expect(s, ref p, ':');
                    // A repeated key overwrites the earlier value instead of failing.
                    d[key] = Value(s, ref p);
                    SkipWs(s, ref p);
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    Expect(s, ref p, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                p++;
                SkipWs(s, ref p);
                // The empty array is handled here. Inside the loop, a trailing comma as in [1,]
                // reaches ']' in Value and fails as a bad value.
                if (p < s.Length && s[p] == ']') { p++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref p));
                    SkipWs(s, ref p);
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    Expect(s, ref p, ']');
                    return l;
                }
            }
            if (c == '"') return Str(s, ref p);
            if (Word(s, ref p, "true")) return true;
            if (Word(s, ref p, "false")) return false;
            if (Word(s, ref p, "null")) return null;
            // Every number becomes a double, so integers above 2^53 lose precision; 17-digit ids
            // keep their exact value only when sent as strings.
            int start = p;
            if (p < s.Length && s[p] == '-') p++;
            while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.' || s[p] == 'e' || s[p] == 'E' || s[p] == '+' || s[p] == '-')) p++;
            double n;
            // The scan only collects candidate characters and leaves validation to
            // double.TryParse, so forms such as .5 or 01 are accepted as well.
            if (p == start || !double.TryParse(s.Substring(start, p - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw new FormatException("JSON: неверное значение в позиции " + start);
            return n;
        }

        static bool Word(string s, ref int p, string w)
        {
            if (string.CompareOrdinal(s, p, w, 0, w.Length) != 0) return false;
            p += w.Length;
            return true;
        }

        static void Expect(string s, ref int p, char c)
        {
            if (p >= s.Length || s[p] != c) throw new FormatException("JSON: ожидался '" + c + "' в позиции " + p);
            p++;
        }

        static string Str(string s, ref int p)
        {
            p++; // открывающая кавычка
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                if (p >= s.Length) throw new FormatException("JSON: незакрытая строка");
                char c = s[p++];
                if (c == '"') return sb.ToString();
                // Raw control characters inside a string are kept as they are, not rejected.
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= s.Length) throw new FormatException("JSON: незакрытая строка");
                char e = s[p++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (p + 4 > s.Length || !int.TryParse(s.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("JSON: неверная \\u-последовательность");
                        sb.Append((char)code);
                        p += 4;
                        break;
                    default: throw new FormatException("JSON: неверная escape-последовательность");
                }
            }
        }
    }
}

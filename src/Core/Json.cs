/*
 * A minimal JSON writer and recursive-descent reader over plain .NET collections, plus lenient
 * typed field readers and UTF-8 file helpers. Serialize and WriteFile share the private Write
 * walker, which chooses the output form from each value's runtime type. ParseObject drives a
 * single-use Parser: its cursor moves through the text, and malformed input makes it throw a
 * FormatException that gives the position. The Str, Int, Long, Bool, Arr and Obj readers never
 * throw on a missing or mistyped key; they fall back to a default or an empty collection. Callers
 * use them to read parsed documents and files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Wolf
{
    /// <summary>
    /// JSON для всего, что хранится и передаётся: объекты - Dictionary&lt;string, object&gt;,
    /// массивы - List&lt;object&gt;, числа - int, long или double.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Writes compact output with no whitespace; WriteFile with indented set gives readable
        /// files.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value, false, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value, bool indent, int depth)
        {
            // The order of checks matters. A string is caught before IEnumerable, or it would come
            // out as an array of characters, and a dictionary before IEnumerable, or it would come
            // out as an array of pairs. Doubles and floats use the round-trip "R" format; other
            // formattable values such as int and long use invariant text; anything else is written
            // as its quoted ToString.
            if (value == null) sb.Append("null");
            else if (value is string) Quote(sb, (string)value);
            else if (value is bool) sb.Append((bool)value ? "true" : "false");
            else if (value is IDictionary<string, object>)
            {
                var d = (IDictionary<string, object>)value;
                sb.Append('{');
                int i = 0;
                foreach (var kv in d)
                {
                    // A comma goes before every element except the first, and when indenting each
                    // element starts on its own line one level deeper.
                    if (i++ > 0) sb.Append(',');
                    NewLine(sb, indent, depth + 1);
                    Quote(sb, kv.Key);
                    sb.Append(indent ? ": " : ":");
                    Write(sb, kv.Value, indent, depth + 1);
                }
                // The closing brace goes on its own line at the parent depth only if something was
                // written, so an empty object stays {}.
                if (i > 0) NewLine(sb, indent, depth);
                sb.Append('}');
            }
            else if (value is IEnumerable)
            {
                sb.Append('[');
                int i = 0;
                foreach (object o in (IEnumerable)value)
                {
                    if (i++ > 0) sb.Append(',');
                    NewLine(sb, indent, depth + 1);
                    Write(sb, o, indent, depth + 1);
                }
                // Same rule as for objects: an empty list stays [].
                if (i > 0) NewLine(sb, indent, depth);
                sb.Append(']');
            }
            else if (value is double || value is float)
                sb.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
            else if (value is IFormattable)
                sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            else Quote(sb, value.ToString());
        }

        private static void NewLine(StringBuilder sb, bool indent, int depth)
        {
            // Indentation is two spaces per level, e.g. depth 2 gives a newline plus four spaces;
            // compact mode writes nothing here.
            if (indent) sb.Append('\n').Append(' ', depth * 2);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                // Quotes, backslashes and the common whitespace escapes get short forms; non-ASCII
                // characters are written unchanged.
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Верхний объект документа; null, если документ - не объект. Битый текст - FormatException.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            // Null text is parsed as empty, so it fails with an unexpected-end error rather than
            // returning null.
            var p = new Parser(text ?? "");
            object v = p.Value();
            // Only whitespace may follow the first value, so "{} x" fails.
            p.End();
            // Valid JSON whose top value is an array, string, number or literal gives null.
            return v as Dictionary<string, object>;
        }

        private sealed class Parser
        {
            private readonly string s;
            /// <summary>
            /// The cursor into s; every helper reads from it and moves it forward, so one Parser
            /// serves one parse.
            /// </summary>
            private int i;

            public Parser(string text) { s = text; }

            private FormatException Fail(string what)
            {
                return new FormatException("JSON: " + what + " в позиции " + i.ToString(CultureInfo.InvariantCulture));
            }

            private char Peek()
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                // Skips whitespace and fails at end of input, so callers never check bounds before
                // looking; it does not consume the character.
                if (i >= s.Length) throw Fail("неожиданный конец");
                return s[i];
            }

            public void End()
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i < s.Length) throw Fail("лишний текст");
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw Fail("ожидался '" + c + "'");
                // Consumes the expected character only after Peek has skipped whitespace before
                // it.
                i++;
            }

            public object Value()
            {
                char c = Peek();
                if (c == '{')
                {
                    i++;
                    var d = new Dictionary<string, object>();
                    // An empty object returns at once, so the loop below always expects a key
                    // first.
                    if (Peek() == '}') { i++; return d; }
                    while (true)
                    {
                        // Keys must be quoted strings; a trailing comma before '}' also fails
                        // here.
                        if (Peek() != '"') throw Fail("ожидался ключ");
                        string key = String();
                        Expect(':');
                        // A duplicate key keeps its last value.
                        d[key] = Value();
                        // After each value only a comma or the closer may follow.
                        if (Peek() == ',') { i++; continue; }
                        Expect('}');
                        return d;
                    }
                }
                if (c == '[')
                {
                    i++;
                    var list = new List<object>();
                    if (Peek() == ']') { i++; return list; }
                    while (true)
                    {
                        // A trailing comma such as [1,] reaches Number with empty text and fails
                        // as an unknown value.
                        list.Add(Value());
                        if (Peek() == ',') { i++; continue; }
                        Expect(']');
                        return list;
                    }
                }
                if (c == '"') return String();
                // Literals are compared ordinally, so the match is case-sensitive.
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                // Anything that is not an object, array, string or literal is tried as a number.
                return Number();
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
                i += w.Length;
                return true;
            }

            private object Number()
            {
                // Collects the longest run of sign, digit, dot and exponent characters and lets
                // the .NET parsers decide whether it is a number.
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                string t = s.Substring(start, i - start);
                long l;
                // Integers that fit an int come back as int and larger ones as long, e.g. 5 gives
                // int and 3000000000 gives long. A fraction, an exponent or a value beyond the
                // long range gives a double.
                if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                double d;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                // The cursor goes back to the start of the token, so the error position points at
                // it.
                i = start;
                throw Fail("неизвестное значение");
            }

            private string String()
            {
                // Skips the opening quote, which the caller has already checked.
                i++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Fail("незакрытая строка");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) throw Fail("незакрытая строка");
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length) throw Fail("обрезанный \\u");
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        // Any other escaped character is kept as is, which covers \", \\ and \/.
                        default: sb.Append(e); break;
                    }
                }
            }
        }

        // ------------------------------------------------------------ чтение полей

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary and a missing key both read as null, so every reader below accepts
            // either.
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static List<object> Arr(Dictionary<string, object> d, string key)
        {
            // A missing value or one that is not an array gives a fresh empty list that is not
            // stored in d.
            return Get(d, key) as List<object> ?? new List<object>();
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            object v = Get(d, key);
            // Nested objects and arrays are not turned into text and give def. Numbers use the
            // invariant culture, e.g. 1.5 gives "1.5", and booleans give "true" or "false".
            if (v == null || v is Dictionary<string, object> || v is List<object>) return def;
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> d, string key, int def)
        {
            // long.MinValue marks "not found": it lies outside the int range and so maps to def.
            // Values outside the int range, e.g. 3000000000, also give def.
            long v = Long(d, key, long.MinValue);
            return v >= int.MinValue && v <= int.MaxValue ? (int)v : def;
        }

        public static long Long(Dictionary<string, object> d, string key, long def)
        {
            object v = Get(d, key);
            if (v is int || v is long) return Convert.ToInt64(v);
            if (v is double)
            {
                double x = (double)v;
                // A double is cut toward zero, e.g. 2.9 gives 2; NaN and out-of-range values give
                // def.
                return x >= long.MinValue && x <= long.MaxValue ? (long)x : def;
            }
            long r;
            // Numeric strings are accepted after trimming, e.g. " 42 " gives 42; anything else
            // gives def.
            return v is string && long.TryParse(((string)v).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def;
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            object v = Get(d, key);
            if (v is bool) return (bool)v;
            // Any non-zero number reads as true.
            if (v is int || v is long || v is double) return Convert.ToDouble(v) != 0;
            // Strings are matched without regard to case after trimming; null and unmatched values
            // give def.
            switch ((v as string ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": return true;
                case "false": case "0": case "no": return false;
                default: return def;
            }
        }

        // ------------------------------------------------------------ файлы

        /// <summary>Объект из файла; пустой, если файла нет или он битый.</summary>
        public static Dictionary<string, object> ReadFile(string path)
        {
            // A missing file, a read error, malformed JSON and a top-level value that is not an
            // object all give an empty dictionary, so callers cannot tell them apart.
            try { return ParseObject(File.ReadAllText(path, Encoding.UTF8)) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        public static void WriteFile(string path, object value, bool indented)
        {
            // Taking the full path first means a bare file name still yields its folder; missing
            // folders are then created.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            Write(sb, value, indented, 0);
            // Written as UTF-8 without a byte-order mark, replacing any existing content.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}

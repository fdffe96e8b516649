/*
 * A recursive-descent reader: Parse moves one index, passed by ref, through Value and String, and
 * builds nested dictionaries and lists. The accessors Str, Obj, List and Num fetch a typed member
 * from an object. They return null, or the default, when the holder is not a dictionary, the key
 * is absent, or the type differs. Malformed input shows up as an exception that Parse turns into
 * null, so it cannot be told apart from a literal JSON null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Minimal JSON reader for the MediaWiki API responses, which stay inside string / number /
// bool / null / array / object. Values come back as Dictionary<string,object>, List<object>,
// string, double, bool, or null.
namespace ValheimIngameWiki
{
    public static class MiniJson
    {
        public static object Parse(string json)
        {
            int i = 0;
            try { return Value(json, ref i); }
            catch { return null; }
        }

        public static string Str(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            if (d == null || !d.TryGetValue(key, out object v)) return null;
            return v as string;
        }

        public static Dictionary<string, object> Obj(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            if (d == null || !d.TryGetValue(key, out object v)) return null;
            return v as Dictionary<string, object>;
        }

        public static List<object> List(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            if (d == null || !d.TryGetValue(key, out object v)) return null;
            return v as List<object>;
        }

        /// <summary>
        /// Every JSON number is parsed as a double, so the double test matches any number the
        /// reader produced.
        /// </summary>
        public static double Num(object o, string key, double def = 0) =>
            o is Dictionary<string, object> d && d.TryGetValue(key, out object v) && v is double n ? n : def;

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // Reading past the end throws an out-of-range exception, which Parse catches.
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = String(s, ref i);
                    // Steps over the ':' without checking it.
                    Ws(s, ref i); i++; // :
                    // If a key repeats, the later value wins.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // Any character other than '}' after a member is taken as the separator before
                    // the next key.
                    if (s[i++] == '}') break;
                }
                return d;
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true) { l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i++] == ']') break; }
                return l;
            }
            if (c == '"') return String(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // number
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        static string String(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++; // opening quote
            while (s[i] != '"')
            {
                char ch = s[i++];
                if (ch == '\\')
                {
                    ch = s[i++];
                    switch (ch)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        // The \r, \b and \f escapes add nothing to the result.
                        case 'r': break;
                        case 'b': break;
                        case 'f': break;
                        case 'u':
                            // Exactly four hex digits make one UTF-16 unit. A surrogate pair
                            // arrives as two escapes and joins into one character in the string.
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber));
                            i += 4;
                            break;
                        // Covers \", \\ and \/, which stand for the character itself.
                        default: sb.Append(ch); break;
                    }
                }
                else sb.Append(ch);
            }
            i++; // closing quote
            return sb.ToString();
        }
    }
}

/*
 * A small JSON reader and string quoter for the config file and the licence server's answers.
 * Parse turns an object into Dictionary<string, object>, an array into List<object>, a number
 * into double, true and false into bool, a string into string and null into null. Text that is
 * not well-formed JSON throws FormatException. Quote writes a JSON string literal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelteRio.Core
{
    /// <summary>
    /// The readers share one cursor, i, passed by ref. Each reader starts with i on the first
    /// character of its token and leaves i just past that token, so the caller carries on from
    /// there.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>
        /// Null input throws instead of returning null. After one value, only whitespace may
        /// follow, so text like "1 2" or "{} x" throws with the offset of the stray text.
        /// </summary>
        public static object Parse(string json)
        {
            if (json == null) throw new FormatException("no JSON text");
            int i = 0;
            object v = Value(json, ref i);
            Skip(json, ref i);
            if (i < json.Length) throw new FormatException("unexpected text at " + i);
            return v;
        }

        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in s ?? "")
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// The reader is chosen by the first non-space character. Anything that is not an object,
        /// array, string or keyword goes to Num, so a stray letter is reported there as a bad
        /// value.
        /// </summary>
        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end of JSON");
            char ch = s[i];
            if (ch == '{') return Obj(s, ref i);
            if (ch == '[') return Arr(s, ref i);
            if (ch == '"') return Str(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Num(s, ref i);
        }

        /// <summary>
        /// This matches w only as a prefix. With "truex", "true" is consumed and the leftover x is
        /// rejected later by Parse's end check.
        /// </summary>
        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        /// <summary>
        /// Entered with i on '{'. If a key repeats, the later value overwrites the earlier one. A
        /// trailing comma, as in {"a":1,}, makes the loop look for a key at '}' and throw.
        /// </summary>
        static Dictionary<string, object> Obj(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++;
            Skip(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException("expected a key at " + i);
                string k = Str(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("expected ':' at " + i);
                i++;
                d[k] = Value(s, ref i);
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw new FormatException("expected ',' or '}' at " + i);
            }
        }

        /// <summary>
        /// In [1,] the comma loops back into Value. Value sees ']', which starts no token, so Num
        /// throws "bad value".
        /// </summary>
        static List<object> Arr(string s, ref int i)
        {
            var l = new List<object>();
            i++;
            Skip(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return l; }
                throw new FormatException("expected ',' or ']' at " + i);
            }
        }

        /// <summary>
        /// Entered with i on the opening quote, returning with i past the closing one. Raw control
        /// characters inside the string are kept as they are. A backslash as the last character
        /// breaks out of the loop to the unterminated-string error.
        /// </summary>
        static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char ch = s[i++];
                if (ch == '"') return sb.ToString();
                if (ch != '\\') { sb.Append(ch); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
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
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("bad \\u escape at " + i);
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: throw new FormatException("bad escape at " + i);
                }
            }
            throw new FormatException("unterminated string");
        }

        /// <summary>
        /// Characters are gathered greedily from the number set, then parsed with the invariant
        /// culture, so '.' is the decimal mark whatever the machine locale. For example, 1.5e3
        /// gives 1500, while 1-2 is collected whole and then rejected.
        /// </summary>
        static double Num(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double d;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("bad value at " + start);
            return d;
        }
    }
}

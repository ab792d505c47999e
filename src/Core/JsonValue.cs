/*
 * Provides a small JSON tree with a strict recursive-descent parser, a writer, and a redactor that
 * masks credential values. Parse reads with one shared index that each Read method advances, and
 * every error is reported as a FormatException with its position. Objects keep their members as an
 * ordered list, and Set keeps keys unique, so a duplicate key in the text replaces the earlier
 * value but keeps its position. Redact builds new objects and arrays through the same Set and
 * ArrayValue calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Torsaren.N40Plus.Core {
    public enum JsonKind { Null, Boolean, Number, String, Array, Object }

    /// <summary>
    /// A JSON tree. Get on a missing key or a non-object gives a Null value, never a null
    /// reference, and object members keep their insertion order.
    /// </summary>
    public sealed class JsonValue {
        /// <summary>
        /// A shared read-only empty list, so members cannot be added through ObjectValue on a value
        /// that is not an object.
        /// </summary>
        private static readonly IList<KeyValuePair<string, JsonValue>> NoMembers = new List<KeyValuePair<string, JsonValue>>().AsReadOnly();
        private readonly List<KeyValuePair<string, JsonValue>> _members;
        private readonly List<JsonValue> _items;
        private readonly string _text;
        private readonly double _number;
        private readonly bool _flag;

        private JsonValue(JsonKind kind, string text, double number, bool flag) {
            Kind = kind; _text = text; _number = number; _flag = flag;
            if (kind == JsonKind.Object) _members = new List<KeyValuePair<string, JsonValue>>();
            if (kind == JsonKind.Array) _items = new List<JsonValue>();
        }

        public JsonKind Kind { get; private set; }
        public IList<KeyValuePair<string, JsonValue>> ObjectValue { get { return _members ?? NoMembers; } }
        /// <summary>
        /// On an array this is the live list, and Redact adds items through it. On any other kind
        /// it is a new list each call, so items added to it are lost.
        /// </summary>
        public List<JsonValue> ArrayValue { get { return _items ?? new List<JsonValue>(); } }
        /// <summary>
        /// Other kinds give 0, so a missing member read as a number gives 0.
        /// </summary>
        public double NumberValue { get { return Kind == JsonKind.Number ? _number : 0; } }

        public static JsonValue Object() { return new JsonValue(JsonKind.Object, null, 0, false); }
        public static JsonValue Array() { return new JsonValue(JsonKind.Array, null, 0, false); }
        public static JsonValue Null() { return new JsonValue(JsonKind.Null, null, 0, false); }
        /// <summary>
        /// A null string becomes a Null value, not a String.
        /// </summary>
        public static JsonValue From(string value) { return value == null ? Null() : new JsonValue(JsonKind.String, value, 0, false); }
        public static JsonValue From(int value) { return new JsonValue(JsonKind.Number, null, value, false); }
        public static JsonValue From(double value) { return new JsonValue(JsonKind.Number, null, value, false); }
        public static JsonValue From(bool value) { return new JsonValue(JsonKind.Boolean, null, 0, value); }

        public JsonValue Get(string key) {
            // A linear scan that returns the first match; Set keeps keys unique, so there is at
            // most one.
            if (_members != null) foreach (KeyValuePair<string, JsonValue> member in _members) if (member.Key == key) return member.Value;
            return Null();
        }

        /// <summary>Replaces an existing member in place or appends a new one; returns this object.</summary>
        public JsonValue Set(string key, JsonValue value) {
            // Get on a non-object gives Null, but Set on one throws.
            if (_members == null) throw new InvalidOperationException("Set needs a JSON object.");
            KeyValuePair<string, JsonValue> member = new KeyValuePair<string, JsonValue>(key, value ?? Null());
            for (int i = 0; i < _members.Count; i++) if (_members[i].Key == key) { _members[i] = member; return this; }
            _members.Add(member); return this;
        }

        /// <summary>Text of a string, number or boolean; the fallback for anything else.</summary>
        public string AsString(string fallback) {
            if (Kind == JsonKind.String) return _text;
            if (Kind == JsonKind.Number) return Number(_number);
            if (Kind == JsonKind.Boolean) return _flag ? "true" : "false";
            return fallback;
        }

        /// <summary>
        /// The range check comes before the cast. The cast truncates toward zero, so 2.9 gives 2
        /// and -2.9 gives -2. NaN fails both comparisons and gives the fallback.
        /// </summary>
        public int AsInt(int fallback) { return Kind == JsonKind.Number && _number >= int.MinValue && _number <= int.MaxValue ? (int)_number : fallback; }
        public bool AsBoolean(bool fallback) { return Kind == JsonKind.Boolean ? _flag : fallback; }

        public override string ToString() { StringBuilder b = new StringBuilder(); Write(b); return b.ToString(); }

        private static string Number(double value) {
            // NaN and infinities have no JSON form, so they are written as null.
            if (double.IsNaN(value) || double.IsInfinity(value)) return "null";
            // "R" round-trips the double, and the invariant culture keeps '.' as the decimal
            // point; 0.1 is written as "0.1".
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private void Write(StringBuilder b) {
            switch (Kind) {
                case JsonKind.Boolean: b.Append(_flag ? "true" : "false"); break;
                case JsonKind.Number: b.Append(Number(_number)); break;
                case JsonKind.String: Quote(b, _text); break;
                case JsonKind.Array: b.Append('['); for (int i = 0; i < _items.Count; i++) { if (i > 0) b.Append(','); _items[i].Write(b); } b.Append(']'); break;
                case JsonKind.Object: b.Append('{'); for (int i = 0; i < _members.Count; i++) { if (i > 0) b.Append(','); Quote(b, _members[i].Key); b.Append(':'); _members[i].Value.Write(b); } b.Append('}'); break;
                default: b.Append("null"); break;
            }
        }

        private static void Quote(StringBuilder b, string text) {
            b.Append('"');
            foreach (char c in text) {
                switch (c) {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c); break;
                }
            }
            b.Append('"');
        }

        /// <summary>Parses one JSON value; a FormatException for anything that is not exactly that.</summary>
        public static JsonValue Parse(string text) {
            if (text == null) throw new FormatException("No JSON text.");
            // Trailing whitespace is skipped, and then the text must end; "1 2" fails at index 2.
            int at = 0; JsonValue value = ReadValue(text, ref at); Skip(text, ref at);
            if (at != text.Length) throw new FormatException("Unexpected text after JSON at " + at + ".");
            return value;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped.
        /// </summary>
        private static void Skip(string s, ref int at) { while (at < s.Length && (s[at] == ' ' || s[at] == '\t' || s[at] == '\n' || s[at] == '\r')) at++; }

        private static JsonValue ReadValue(string s, ref int at) {
            Skip(s, ref at);
            if (at >= s.Length) throw new FormatException("Unexpected end of JSON.");
            char c = s[at];
            if (c == '{') {
                JsonValue o = Object(); at++; Skip(s, ref at);
                if (at < s.Length && s[at] == '}') { at++; return o; }
                while (true) {
                    Skip(s, ref at); if (at >= s.Length || s[at] != '"') throw new FormatException("Expected a member name at " + at + ".");
                    string key = ReadString(s, ref at); Skip(s, ref at); Expect(s, ref at, ':');
                    // Set handles duplicate keys: {"a":1,"a":2} gives a single member a with the
                    // value 2.
                    o.Set(key, ReadValue(s, ref at)); Skip(s, ref at);
                    // After a comma a member name is required, so {"a":1,} fails at '}'.
                    if (at < s.Length && s[at] == ',') { at++; continue; }
                    Expect(s, ref at, '}'); return o;
                }
            }
            if (c == '[') {
                JsonValue a = Array(); at++; Skip(s, ref at);
                if (at < s.Length && s[at] == ']') { at++; return a; }
                while (true) {
                    // After a comma a value is required; in [1,] the ']' reaches ReadNumber and
                    // fails.
                    a._items.Add(ReadValue(s, ref at)); Skip(s, ref at);
                    if (at < s.Length && s[at] == ',') { at++; continue; }
                    Expect(s, ref at, ']'); return a;
                }
            }
            if (c == '"') return From(ReadString(s, ref at));
            // The word match does not check a boundary. "truex" matches true, and then the
            // leftover "x" fails in Parse or Expect.
            if (Word(s, ref at, "true")) return From(true);
            if (Word(s, ref at, "false")) return From(false);
            if (Word(s, ref at, "null")) return Null();
            return ReadNumber(s, ref at);
        }

        private static void Expect(string s, ref int at, char c) {
            if (at >= s.Length || s[at] != c) throw new FormatException("Expected '" + c + "' at " + at + ".");
            at++;
        }

        private static bool Word(string s, ref int at, string word) {
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) return false;
            at += word.Length; return true;
        }

        private static JsonValue ReadNumber(string s, ref int at) {
            int start = at;
            if (at < s.Length && s[at] == '-') at++;
            int digits = at; while (at < s.Length && char.IsDigit(s[at])) at++;
            // The check needs at least one digit and allows no leading zero: "012" and "-" fail,
            // while "0" and "-0" pass. s[digits] is in range because at is greater than digits.
            if (at == digits || (s[digits] == '0' && at - digits > 1)) throw new FormatException("Invalid number at " + start + ".");
            if (at < s.Length && s[at] == '.') { at++; int fraction = at; while (at < s.Length && char.IsDigit(s[at])) at++; if (at == fraction) throw new FormatException("Invalid number at " + start + "."); }
            if (at < s.Length && (s[at] == 'e' || s[at] == 'E')) {
                at++; if (at < s.Length && (s[at] == '+' || s[at] == '-')) at++;
                int exponent = at; while (at < s.Length && char.IsDigit(s[at])) at++;
                if (at == exponent) throw new FormatException("Invalid number at " + start + ".");
            }
            return From(double.Parse(s.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private static string ReadString(string s, ref int at) {
            StringBuilder b = new StringBuilder(); at++;
            while (true) {
                if (at >= s.Length) throw new FormatException("Unterminated string.");
                char c = s[at++];
                if (c == '"') return b.ToString();
                // Raw control characters must be escaped inside strings.
                if (c < 0x20) throw new FormatException("Control character in string.");
                if (c != '\\') { b.Append(c); continue; }
                if (at >= s.Length) throw new FormatException("Unterminated string.");
                char e = s[at++];
                switch (e) {
                    case '"': case '\\': case '/': b.Append(e); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int code;
                        if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw new FormatException("Invalid \\u escape.");
                        b.Append((char)code); at += 4; break;
                    default: throw new FormatException("Invalid escape.");
                }
            }
        }
    }

    /// <summary>
    /// Masks credential values (tokens, passwords, secrets, cookies) in a deep copy, so stored
    /// state and data handed to the control program never carry them.
    /// </summary>
    public static class JsonRedactor {
        /// <summary>
        /// The words are matched as substrings of the lowercased key. "accessToken" and "Passwords"
        /// are masked, and so is "tokenCount".
        /// </summary>
        private static readonly string[] Secrets = { "token", "password", "passwd", "pwd", "secret", "cookie", "credential" };

        /// <summary>Scalars have no setters, so they are shared rather than copied.</summary>
        public static JsonValue Redact(JsonValue value) {
            if (value == null) return JsonValue.Null();
            // Arrays are copied item by item. Array items have no key, so only object members are
            // ever masked.
            if (value.Kind == JsonKind.Array) { JsonValue a = JsonValue.Array(); foreach (JsonValue item in value.ArrayValue) a.ArrayValue.Add(Redact(item)); return a; }
            if (value.Kind != JsonKind.Object) return value;
            JsonValue o = JsonValue.Object();
            // A secret member holding an object is replaced whole by "***". A Null value stays
            // Null, so a missing credential still shows as null.
            foreach (KeyValuePair<string, JsonValue> member in value.ObjectValue) o.Set(member.Key, Secret(member.Key) && member.Value.Kind != JsonKind.Null ? JsonValue.From("***") : Redact(member.Value));
            return o;
        }

        private static bool Secret(string key) {
            string lower = key.ToLowerInvariant();
            foreach (string word in Secrets) if (lower.Contains(word)) return true;
            return false;
        }
    }
}

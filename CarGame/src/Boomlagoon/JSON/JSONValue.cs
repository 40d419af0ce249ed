/*
 * Holds one JSON value as a tag plus one field per kind, and converts between these values and
 * JSON text. Writing starts at WriteTo, which switches on the tag and, for containers, calls
 * JSONObject.WriteTo or JSONArray.WriteTo; these call back WriteTo for each element and
 * WriteString for keys, so nested values are written by mutual recursion. Parsing is recursive
 * descent: ParseDocument calls ParseValue, which picks ParseObject, ParseArray, ParseString,
 * ParseLiteral or ParseNumber from the first character. All of them advance one position passed by
 * ref and report failure with null or false, which each caller passes straight up. The only count
 * carried down is the nesting depth, which guards the recursion.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Boomlagoon.JSON
{
    /// <summary>
    /// One JSON value: a string, number, object, array, boolean or null. Values are immutable.
    /// The accessor that does not match Type gives its default: null for Str, Obj and Array, 0 for
    /// Number and false for Boolean.
    /// </summary>
    public class JSONValue
    {
        /// <summary>
        /// Deeper nesting makes Parse return null, so hostile input cannot exhaust the stack.
        /// </summary>
        private const int MaxDepth = 512;

        /// <summary>
        /// Each constructor assigns only this tag and the one field that matches it, so every other
        /// field keeps its type default.
        /// </summary>
        private readonly JSONValueType type;
        private readonly string str;
        private readonly double number;
        private readonly bool boolean;
        private readonly JSONObject obj;
        private readonly JSONArray array;

        /// <summary>
        /// A null string gives a value of Type Null, which is also how a JSON null is stored.
        /// </summary>
        public JSONValue(string value)
        {
            type = value == null ? JSONValueType.Null : JSONValueType.String;
            str = value;
        }

        /// <summary>
        /// NaN and the infinities are stored as ordinary Number values here; they turn into null
        /// only when written out.
        /// </summary>
        public JSONValue(double value)
        {
            type = JSONValueType.Number;
            number = value;
        }

        public JSONValue(bool value)
        {
            type = JSONValueType.Boolean;
            boolean = value;
        }

        /// <summary>
        /// A null object gives a value of Type Null.
        /// </summary>
        public JSONValue(JSONObject value)
        {
            type = value == null ? JSONValueType.Null : JSONValueType.Object;
            obj = value;
        }

        /// <summary>
        /// A null array gives a value of Type Null.
        /// </summary>
        public JSONValue(JSONArray value)
        {
            type = value == null ? JSONValueType.Null : JSONValueType.Array;
            array = value;
        }

        public JSONValueType Type
        {
            get { return type; }
        }

        public string Str
        {
            get { return str; }
        }

        public double Number
        {
            get { return number; }
        }

        public bool Boolean
        {
            get { return boolean; }
        }

        public JSONObject Obj
        {
            get { return obj; }
        }

        public JSONArray Array
        {
            get { return array; }
        }

        /// <summary>
        /// A null string converts to a value of Type Null, not to a null reference.
        /// </summary>
        public static implicit operator JSONValue(string value)
        {
            return new JSONValue(value);
        }

        /// <summary>
        /// Also takes int, long and float through C#'s implicit numeric conversions. A float is
        /// widened exactly, so 0.1f is kept (and printed) as 0.10000000149011612.
        /// </summary>
        public static implicit operator JSONValue(double value)
        {
            return new JSONValue(value);
        }

        public static implicit operator JSONValue(bool value)
        {
            return new JSONValue(value);
        }

        public static implicit operator JSONValue(JSONObject value)
        {
            return new JSONValue(value);
        }

        public static implicit operator JSONValue(JSONArray value)
        {
            return new JSONValue(value);
        }

        /// <summary>
        /// The value as compact JSON text; a string value comes back quoted and escaped.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            WriteTo(builder);
            return builder.ToString();
        }

        /// <summary>
        /// Numbers use the invariant culture and round-trip format, so 42 gives 42 and 1e-7 gives
        /// 1E-07. NaN and infinities have no JSON form and are written as null.
        /// </summary>
        internal void WriteTo(StringBuilder builder)
        {
            // Null has no case of its own and falls to the default branch.
            switch (type)
            {
                case JSONValueType.String:
                    WriteString(builder, str);
                    break;
                case JSONValueType.Number:
                    // A value built from double.NaN therefore writes as null and parses back as
                    // Type Null, not Number.
                    if (double.IsNaN(number) || double.IsInfinity(number))
                    {
                        builder.Append("null");
                    }
                    else
                    {
                        // Because an exponent sign is allowed when parsing, round-trip output such
                        // as 1E+21 for 1e21 parses back to the same double.
                        builder.Append(number.ToString("R", CultureInfo.InvariantCulture));
                    }
                    break;
                case JSONValueType.Object:
                    obj.WriteTo(builder);
                    break;
                case JSONValueType.Array:
                    array.WriteTo(builder);
                    break;
                case JSONValueType.Boolean:
                    builder.Append(boolean ? "true" : "false");
                    break;
                default:
                    builder.Append("null");
                    break;
            }
        }

        /// <summary>
        /// Writes a quoted string. Quote, backslash and control characters are escaped, and so is
        /// a lone surrogate, which UTF-8 could not carry.
        /// </summary>
        internal static void WriteString(StringBuilder builder, string value)
        {
            builder.Append('"');
            // The index moves by one UTF-16 unit at a time, or by two when a surrogate pair is
            // copied below.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\f':
                        builder.Append("\\f");
                        break;
                    default:
                        if (c < ' ')
                        {
                            AppendUnicodeEscape(builder, c);
                        }
                        else if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                        {
                            // A well-formed high and low pair is copied unchanged, and i++ skips
                            // the low half so the next pass does not take it for a lone surrogate.
                            builder.Append(c);
                            builder.Append(value[i + 1]);
                            i++;
                        }
                        else if (char.IsSurrogate(c))
                        {
                            AppendUnicodeEscape(builder, c);
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }
            builder.Append('"');
        }

        /// <summary>
        /// Parses a whole JSON text. Returns null, without throwing, when the text is null, is not
        /// valid JSON, or has anything but whitespace after the value. A leading byte order mark
        /// is skipped. Only locals are used, so any number of threads may parse at once.
        /// </summary>
        internal static JSONValue ParseDocument(string text)
        {
            if (text == null)
            {
                return null;
            }
            int position = 0;
            // Only a mark at index 0 is skipped; SkipWhitespace does not treat it as whitespace,
            // so a mark after leading spaces makes the parse fail.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                position = 1;
            }
            // Depth starts at 0, and ParseValue adds one before entering each object or array, so
            // the top-level container is checked at depth 1.
            JSONValue value = ParseValue(text, ref position, 0);
            if (value == null)
            {
                return null;
            }
            SkipWhitespace(text, ref position);
            // Whitespace-only or empty text fails in ParseValue, while "[1] x" parses the array
            // but stops at x, so the position falls short of the length and the result is null.
            return position == text.Length ? value : null;
        }

        private static void AppendUnicodeEscape(StringBuilder builder, char c)
        {
            builder.Append("\\u");
            builder.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
        }

        private static void SkipWhitespace(string text, ref int position)
        {
            // Only the four JSON whitespace characters are skipped; any other space character,
            // such as a no-break space, stops here and then fails as an unexpected character.
            while (position < text.Length)
            {
                char c = text[position];
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
                {
                    return;
                }
                position++;
            }
        }

        private static JSONValue ParseValue(string text, ref int position, int depth)
        {
            // Skipping here lets ParseObject and ParseArray hand over a position just after ':' or
            // ',' without skipping first.
            SkipWhitespace(text, ref position);
            if (position >= text.Length)
            {
                return null;
            }
            char c = text[position];
            // Each branch passes the position still at this character, so the called parser
            // consumes it itself.
            switch (c)
            {
                case '{':
                    JSONObject parsedObject = ParseObject(text, ref position, depth + 1);
                    // A nested failure returns null and each enclosing level returns null in turn,
                    // so one error anywhere makes the whole document null and no partial result
                    // escapes.
                    return parsedObject == null ? null : new JSONValue(parsedObject);
                case '[':
                    JSONArray parsedArray = ParseArray(text, ref position, depth + 1);
                    return parsedArray == null ? null : new JSONValue(parsedArray);
                case '"':
                    string parsedString;
                    if (!ParseString(text, ref position, out parsedString))
                    {
                        return null;
                    }
                    return new JSONValue(parsedString);
                case 't':
                    // ParseLiteral does not look past the literal, so "truex" consumes true and
                    // then fails at x in the caller, as trailing text or as a missing separator.
                    return ParseLiteral(text, ref position, "true") ? new JSONValue(true) : null;
                case 'f':
                    return ParseLiteral(text, ref position, "false") ? new JSONValue(false) : null;
                case 'n':
                    // A JSON null is stored through the string constructor with null, which gives
                    // Type Null.
                    return ParseLiteral(text, ref position, "null") ? new JSONValue((string)null) : null;
                default:
                    // A leading plus sign or decimal point is not a number start, so "+1" and ".5"
                    // fail here.
                    if (c == '-' || (c >= '0' && c <= '9'))
                    {
                        return ParseNumber(text, ref position);
                    }
                    return null;
            }
        }

        private static bool IsTooDeep(int depth)
        {
            // The depth cap rejects 513 nested brackets: the innermost ParseArray gets depth 513.
            // The stack check also fails softly with null, not an exception, when a thread's stack
            // runs low before the cap is reached.
            return depth > MaxDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack();
        }

        private static JSONObject ParseObject(string text, ref int position, int depth)
        {
            if (IsTooDeep(depth))
            {
                return null;
            }
            // ParseValue calls this only when the current character is the opening brace, so the
            // increment steps over it.
            position++; // '{'
            JSONObject result = new JSONObject();
            SkipWhitespace(text, ref position);
            // Only an empty object returns here; past this point every round needs a key, so "{,}"
            // and a trailing comma as in {"a":1,} both fail at the quote check.
            if (position < text.Length && text[position] == '}')
            {
                position++;
                return result;
            }
            while (true)
            {
                SkipWhitespace(text, ref position);
                // Keys must be quoted strings; an unquoted key such as {a:1} fails here.
                if (position >= text.Length || text[position] != '"')
                {
                    return null;
                }
                string key;
                if (!ParseString(text, ref position, out key))
                {
                    return null;
                }
                SkipWhitespace(text, ref position);
                if (position >= text.Length || text[position] != ':')
                {
                    return null;
                }
                position++;
                // The depth is passed unchanged because ParseValue adds one itself if the value is
                // a container.
                JSONValue value = ParseValue(text, ref position, depth);
                if (value == null)
                {
                    return null;
                }
                // A repeated key keeps its first place and takes the last value.
                result.Add(key, value);
                SkipWhitespace(text, ref position);
                if (position >= text.Length)
                {
                    return null;
                }
                char c = text[position];
                // The separator is consumed before it is checked, so on the closing brace the
                // position already points past it.
                position++;
                if (c == '}')
                {
                    return result;
                }
                if (c != ',')
                {
                    // Anything but a comma, such as a missing comma in {"a":1 "b":2}, fails.
                    return null;
                }
            }
        }

        private static JSONArray ParseArray(string text, ref int position, int depth)
        {
            if (IsTooDeep(depth))
            {
                return null;
            }
            position++; // '['
            JSONArray result = new JSONArray();
            SkipWhitespace(text, ref position);
            // Only an empty array returns here; "[,1]" and a trailing comma as in "[1,]" both fail
            // because ParseValue then meets ',' or ']'.
            if (position < text.Length && text[position] == ']')
            {
                position++;
                return result;
            }
            while (true)
            {
                // No skip is needed first, since ParseValue skips leading whitespace itself.
                JSONValue value = ParseValue(text, ref position, depth);
                if (value == null)
                {
                    return null;
                }
                result.Add(value);
                SkipWhitespace(text, ref position);
                if (position >= text.Length)
                {
                    return null;
                }
                char c = text[position];
                position++;
                if (c == ']')
                {
                    return result;
                }
                if (c != ',')
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads a quoted string starting at the opening quote. Unescaped control characters are
        /// rejected. Each \uXXXX gives one UTF-16 unit, so an escaped surrogate pair gives the
        /// matching character.
        /// </summary>
        private static bool ParseString(string text, ref int position, out string value)
        {
            // The out value is set first so it is assigned on every false return.
            value = null;
            // Callers reach this only with the position at a quote, so this steps over it.
            position++; // opening quote
            StringBuilder builder = new StringBuilder();
            while (position < text.Length)
            {
                char c = text[position];
                position++;
                if (c == '"')
                {
                    value = builder.ToString();
                    return true;
                }
                // A raw control character, such as a literal line break inside the string, fails;
                // its escaped form is accepted below, and characters from space upward are copied
                // as they stand.
                if (c < ' ')
                {
                    return false;
                }
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                // A backslash as the last character of the text leaves an unfinished escape.
                if (position >= text.Length)
                {
                    return false;
                }
                char escape = text[position];
                position++;
                switch (escape)
                {
                    case '"':
                        builder.Append('"');
                        break;
                    case '\\':
                        builder.Append('\\');
                        break;
                    case '/':
                        builder.Append('/');
                        break;
                    case 'b':
                        builder.Append('\b');
                        break;
                    case 'f':
                        builder.Append('\f');
                        break;
                    case 'n':
                        builder.Append('\n');
                        break;
                    case 'r':
                        builder.Append('\r');
                        break;
                    case 't':
                        builder.Append('\t');
                        break;
                    case 'u':
                        // Four characters must remain after the u, or the string is truncated.
                        if (position + 4 > text.Length)
                        {
                            return false;
                        }
                        int code = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            int digit = HexDigitValue(text[position + i]);
                            if (digit < 0)
                            {
                                return false;
                            }
                            code = (code << 4) | digit;
                        }
                        position += 4;
                        // No pairing check is made, so an escaped lone surrogate is kept as one
                        // unpaired unit, which WriteString escapes again on output.
                        builder.Append((char)code);
                        break;
                    default:
                        // Any other escape letter, such as \x or \', makes the string fail.
                        return false;
                }
            }
            // The text ended before a closing quote, so the string is unterminated.
            return false;
        }

        private static int HexDigitValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            return -1;
        }

        private static bool ParseLiteral(string text, ref int position, string literal)
        {
            // When fewer characters remain than the literal has, the ordinal compare sees a
            // shorter string and differs, so a truncated "tru" fails too.
            if (string.CompareOrdinal(text, position, literal, 0, literal.Length) != 0)
            {
                return false;
            }
            position += literal.Length;
            return true;
        }

        /// <summary>
        /// Follows the JSON number grammar: optional minus, no leading zeros, optional fraction and
        /// exponent. Read with the invariant culture, whatever the current one is.
        /// </summary>
        private static JSONValue ParseNumber(string text, ref int position)
        {
            // The start is kept so the substring passed to TryParse includes the minus sign.
            int start = position;
            if (text[position] == '-')
            {
                position++;
            }
            // A minus sign at the end of the text has no digits after it.
            if (position >= text.Length)
            {
                return null;
            }
            // A leading zero is taken alone, so "01" reads 0 and leaves 1, which the caller
            // rejects as a missing separator or trailing text.
            if (text[position] == '0')
            {
                position++;
            }
            else if (!SkipDigits(text, ref position))
            {
                return null;
            }
            if (position < text.Length && text[position] == '.')
            {
                position++;
                // A fraction needs at least one digit, so "1." fails while "1.5" passes.
                if (!SkipDigits(text, ref position))
                {
                    return null;
                }
            }
            if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
            {
                position++;
                if (position < text.Length && (text[position] == '+' || text[position] == '-'))
                {
                    position++;
                }
                // The exponent needs digits after its optional sign, so "1e" and "1e+" fail.
                if (!SkipDigits(text, ref position))
                {
                    return null;
                }
            }
            double value;
            // The text has already matched the grammar; the invariant culture makes '.' the
            // decimal point under any current culture, and a false return fails the number and so
            // the whole document.
            if (!double.TryParse(text.Substring(start, position - start),
                                 NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                                 CultureInfo.InvariantCulture,
                                 out value))
            {
                return null;
            }
            return new JSONValue(value);
        }

        /// <summary>
        /// Skips one or more decimal digits; false when there is none.
        /// </summary>
        private static bool SkipDigits(string text, ref int position)
        {
            int start = position;
            // Only the ASCII digits 0 to 9 count; any other character ends the run.
            while (position < text.Length && text[position] >= '0' && text[position] <= '9')
            {
                position++;
            }
            return position > start;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Boomlagoon.JSON
{
    /// <summary>
    /// A JSON object whose keys keep the order in which they were first added, which is document
    /// order for a parsed object. Typed getters never throw for a missing key or a value of another
    /// type; they give "", NaN, false or null instead.
    /// </summary>
    public class JSONObject : IEnumerable<KeyValuePair<string, JSONValue>>
    {
        private readonly List<KeyValuePair<string, JSONValue>> entries = new List<KeyValuePair<string, JSONValue>>();
        private readonly Dictionary<string, int> indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        public JSONObject()
        {
        }

        /// <summary>
        /// The value, or null when the key is missing. A JSON null is a value of Type Null, not
        /// null.
        /// </summary>
        public JSONValue this[string key]
        {
            get { return GetValue(key); }
        }

        /// <summary>
        /// Parses a JSON text whose top-level value is an object. Returns null, without throwing,
        /// for null, invalid or truncated text, trailing non-whitespace, or a top-level value that
        /// is not an object. Safe to call from several threads at once.
        /// </summary>
        public static JSONObject Parse(string text)
        {
            JSONValue value = JSONValue.ParseDocument(text);
            return value != null && value.Type == JSONValueType.Object ? value.Obj : null;
        }

        /// <summary>
        /// Adding a key that is already present replaces its value and keeps its place. A null
        /// value is stored as a JSON null.
        /// </summary>
        public void Add(string key, JSONValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                value = new JSONValue((string)null);
            }
            KeyValuePair<string, JSONValue> entry = new KeyValuePair<string, JSONValue>(key, value);
            int index;
            if (indexByKey.TryGetValue(key, out index))
            {
                entries[index] = entry;
            }
            else
            {
                indexByKey.Add(key, entries.Count);
                entries.Add(entry);
            }
        }

        public bool ContainsKey(string key)
        {
            return key != null && indexByKey.ContainsKey(key);
        }

        /// <summary>
        /// The value, or null when the key is missing.
        /// </summary>
        public JSONValue GetValue(string key)
        {
            int index;
            if (key == null || !indexByKey.TryGetValue(key, out index))
            {
                return null;
            }
            return entries[index].Value;
        }

        /// <summary>
        /// The string, or "" (never null) when the key is missing or holds null or another type.
        /// </summary>
        public string GetString(string key)
        {
            JSONValue value = GetValue(key);
            return value != null && value.Type == JSONValueType.String ? value.Str : string.Empty;
        }

        /// <summary>
        /// The number, or NaN when the key is missing or holds another type; a number sent as a
        /// string is not converted.
        /// </summary>
        public double GetNumber(string key)
        {
            JSONValue value = GetValue(key);
            return value != null && value.Type == JSONValueType.Number ? value.Number : double.NaN;
        }

        /// <summary>
        /// The boolean, or false when the key is missing or holds another type.
        /// </summary>
        public bool GetBoolean(string key)
        {
            JSONValue value = GetValue(key);
            return value != null && value.Type == JSONValueType.Boolean && value.Boolean;
        }

        /// <summary>
        /// The object, or null when the key is missing or holds another type.
        /// </summary>
        public JSONObject GetObject(string key)
        {
            JSONValue value = GetValue(key);
            return value != null ? value.Obj : null;
        }

        /// <summary>
        /// The array, or null when the key is missing or holds another type.
        /// </summary>
        public JSONArray GetArray(string key)
        {
            JSONValue value = GetValue(key);
            return value != null ? value.Array : null;
        }

        /// <summary>
        /// Enumerates the entries in order.
        /// </summary>
        public IEnumerator<KeyValuePair<string, JSONValue>> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Compact JSON text, such as {"a":1,"b":"x"}.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            WriteTo(builder);
            return builder.ToString();
        }

        internal void WriteTo(StringBuilder builder)
        {
            builder.Append('{');
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(',');
                }
                JSONValue.WriteString(builder, entries[i].Key);
                builder.Append(':');
                entries[i].Value.WriteTo(builder);
            }
            builder.Append('}');
        }
    }
}

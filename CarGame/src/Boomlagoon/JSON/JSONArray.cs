using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Boomlagoon.JSON
{
    /// <summary>
    /// A JSON array; its values keep the order in which they were added.
    /// </summary>
    public class JSONArray : IEnumerable<JSONValue>
    {
        private readonly List<JSONValue> values = new List<JSONValue>();

        public JSONArray()
        {
        }

        public int Length
        {
            get { return values.Count; }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside 0 to Length - 1.
        /// </summary>
        public JSONValue this[int index]
        {
            get { return values[index]; }
        }

        /// <summary>
        /// Parses a JSON text whose top-level value is an array. Returns null, without throwing,
        /// for null, invalid or truncated text, trailing non-whitespace, or a top-level value that
        /// is not an array. Safe to call from several threads at once.
        /// </summary>
        public static JSONArray Parse(string text)
        {
            JSONValue value = JSONValue.ParseDocument(text);
            return value != null && value.Type == JSONValueType.Array ? value.Array : null;
        }

        /// <summary>
        /// A null value is stored as a JSON null.
        /// </summary>
        public void Add(JSONValue value)
        {
            values.Add(value ?? new JSONValue((string)null));
        }

        public IEnumerator<JSONValue> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Compact JSON text, such as [1,"x",null].
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            WriteTo(builder);
            return builder.ToString();
        }

        internal void WriteTo(StringBuilder builder)
        {
            builder.Append('[');
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(',');
                }
                values[i].WriteTo(builder);
            }
            builder.Append(']');
        }
    }
}

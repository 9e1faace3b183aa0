/*
 * Builds one JSON object as text through chained calls that add one field each. Nested objects and
 * arrays are written from other Json instances, and the closing brace is only added when the text
 * is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlteVex
{
    internal sealed class Json
    {
        private readonly StringBuilder _sb = new StringBuilder(128);
        /// <summary>
        /// Tracks whether a comma is needed before the next field.
        /// </summary>
        private bool _empty = true;

        public Json()
        {
            _sb.Append('{');
        }

        public Json Str(string name, string value)
        {
            Key(name);
            // A null value is written as an empty string.
            Quote(_sb, value ?? "");
            return this;
        }

        public Json Int(string name, long value)
        {
            Key(name);
            _sb.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public Json Bool(string name, bool value)
        {
            Key(name);
            _sb.Append(value ? "true" : "false");
            return this;
        }

        public Json Num(string name, float value)
        {
            Key(name);
            // Rounded to one decimal and always written with one, using a dot in every culture, so
            // 12.34 becomes 12.3 and 5 becomes 5.0.
            _sb.Append(Math.Round(value, 1).ToString("0.0", CultureInfo.InvariantCulture));
            return this;
        }

        public Json Array(string name, IEnumerable<Json> items)
        {
            Key(name);
            _sb.Append('[');
            bool first = true;
            foreach (Json item in items)
            {
                if (!first)
                {
                    _sb.Append(',');
                }
                first = false;
                // Each item is appended through its ToString, so it arrives already closed.
                _sb.Append(item);
            }
            _sb.Append(']');
            return this;
        }

        public override string ToString()
        {
            // The builder itself stays open, so more fields can still be added and the text read
            // again.
            return _sb + "}";
        }

        private void Key(string name)
        {
            if (!_empty)
            {
                _sb.Append(',');
            }
            _empty = false;
            Quote(_sb, name);
            _sb.Append(':');
        }

        private static void Quote(StringBuilder sb, string s)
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
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}

using System.Globalization;
using System.Text;

namespace ZaltaRel.Metrics
{
    /// <summary>
    /// Small compact JSON writer, for writing results and metrics records.
    ///
    /// Values are written in the invariant culture, and the writer tracks
    /// whether a comma is due so that callers do not repeat it at every place.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder(64 * 1024);
        /// <summary>
        /// True right after a complete value or closed container. Separator adds a comma only then,
        /// and BeginObject, BeginArray and Key clear it so the first member of a container gets
        /// none.
        /// </summary>
        private bool _needComma;

        public override string ToString() => _sb.ToString();

        // --- Structure ------------------------------------------------------

        public void BeginObject() { Separator(); _sb.Append('{'); _needComma = false; }
        /// <summary>
        /// Closing a container counts as finishing a value, so a following sibling is preceded by a
        /// comma.
        /// </summary>
        public void EndObject() { _sb.Append('}'); _needComma = true; }
        public void BeginArray() { Separator(); _sb.Append('['); _needComma = false; }
        public void EndArray() { _sb.Append(']'); _needComma = true; }

        /// <summary>The key of a member; follow it with a value or <see cref="BeginObject"/>.</summary>
        public void Key(string key)
        {
            Separator();
            String(key);
            _sb.Append(':');
            // Cleared after the colon so the member's value is not preceded by a comma.
            _needComma = false;
        }

        // --- Values ---------------------------------------------------------

        public void Field(string key, string value) { Key(key); Value(value); }
        public void Field(string key, int value) { Key(key); Value(value); }
        public void Field(string key, bool value) { Key(key); Value(value); }
        public void Field(string key, float value, int decimals) { Key(key); Value(value, decimals); }

        public void Value(string value)
        {
            Separator();
            // A null string becomes the JSON literal null, not an empty string.
            if (value == null) _sb.Append("null"); else String(value);
            _needComma = true;
        }

        public void Value(int value)
        {
            Separator();
            _sb.Append(value.ToString(CultureInfo.InvariantCulture));
            _needComma = true;
        }

        public void Value(bool value)
        {
            Separator();
            _sb.Append(value ? "true" : "false");
            _needComma = true;
        }

        public void Value(float value, int decimals)
        {
            // Math.Round accepts decimals only from 0 to 15 and throws otherwise. For example,
            // 3.14159 with 2 decimals is written as 3.14.
            Separator();
            // NaN and infinity have no legal JSON form: we would rather write 0
            // than produce an invalid file that nothing can read back.
            if (float.IsNaN(value) || float.IsInfinity(value)) _sb.Append('0');
            else _sb.Append(System.Math.Round(value, decimals).ToString(CultureInfo.InvariantCulture));
            _needComma = true;
        }

        /// <summary>A list of integers, written as an array.</summary>
        public void Ints(params int[] values)
        {
            BeginArray();
            foreach (int value in values) Value(value);
            EndArray();
        }

        // ---------------------------------------------------------------------

        private void Separator()
        {
            if (_needComma) _sb.Append(',');
        }

        private void String(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}

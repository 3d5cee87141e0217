using System.Globalization;
using System.Text;

namespace KSPVE.Pure
{
    /// <summary>
    /// Compact JSON text built call by call; commas are put in between members and elements.
    /// Every call returns the writer, so calls chain.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _text = new StringBuilder();
        // True once the current object or array holds something, so the next item needs a comma.
        private bool _comma;

        public JsonWriter BeginObject() { return Open('{'); }
        public JsonWriter EndObject() { return Close('}'); }
        public JsonWriter BeginArray() { return Open('['); }
        public JsonWriter EndArray() { return Close(']'); }

        /// <summary>
        /// The name of the next member; its value follows with the next call.
        /// </summary>
        public JsonWriter Name(string name)
        {
            Separate();
            Quote(name);
            _text.Append(':');
            _comma = false;
            return this;
        }

        public JsonWriter Property(string name, string value) { return Name(name).Value(value); }
        public JsonWriter Property(string name, bool value) { return Name(name).RawValue(value ? "true" : "false"); }
        public JsonWriter Property(string name, long value) { return Name(name).RawValue(value.ToString(CultureInfo.InvariantCulture)); }

        /// <summary>
        /// NaN and the infinities have no JSON number, so they are written as null.
        /// </summary>
        public JsonWriter Property(string name, double value)
        {
            return Name(name).RawValue(double.IsNaN(value) || double.IsInfinity(value)
                ? "null" : value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A string, or null for a null string.
        /// </summary>
        public JsonWriter Value(string value)
        {
            if (value == null) return RawValue("null");
            Separate();
            Quote(value);
            _comma = true;
            return this;
        }

        /// <summary>
        /// Text that is already JSON, such as another writer's output.
        /// </summary>
        public JsonWriter RawValue(string json)
        {
            Separate();
            _text.Append(json);
            _comma = true;
            return this;
        }

        public override string ToString()
        {
            return _text.ToString();
        }

        private JsonWriter Open(char c)
        {
            Separate();
            _text.Append(c);
            _comma = false;
            return this;
        }

        private JsonWriter Close(char c)
        {
            _text.Append(c);
            _comma = true;
            return this;
        }

        private void Separate()
        {
            if (_comma) _text.Append(',');
        }

        private void Quote(string s)
        {
            _text.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') _text.Append('\\').Append(c);
                else if (c == '\n') _text.Append("\\n");
                else if (c == '\r') _text.Append("\\r");
                else if (c == '\t') _text.Append("\\t");
                else if (c < ' ') _text.Append("\\u").Append(((int)c).ToString("x4"));
                else _text.Append(c);
            }
            _text.Append('"');
        }
    }
}

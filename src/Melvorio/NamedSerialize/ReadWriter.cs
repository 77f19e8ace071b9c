// The game's keyed value block: values set by name, written to one string (in the BulkSerialize text format)
// and read back by name, so fields can be added or reordered without breaking older data. A missing key reads as 0 or "".
using System.Collections.Generic;
using System.Globalization;
using Melvorio.BulkSerialize;

namespace Melvorio.NamedSerialize
{
    public class ReadWriter
    {
        /// <summary>
        /// Holds every value as text under its key. Setting a key again overwrites it, so each key
        /// appears once in the output.
        /// </summary>
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ReadWriter()
        {
        }

        /// <summary>
        /// Reads a count followed by that many key/value string pairs, which is the layout
        /// WriteString produces. Null or empty text gives an empty block. If a key repeats, the
        /// later pair wins.
        /// </summary>
        public ReadWriter(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var reader = new Reader(text);
            int count = reader.GetNextInt();
            for (int i = 0; i < count; i++)
            {
                string key = reader.GetNextString();
                values[key] = reader.GetNextString();
            }
        }

        /// <summary>
        /// Writes the pair count and then each pair in dictionary enumeration order. That order
        /// carries no meaning, because everything is read back by key.
        /// </summary>
        public string WriteString()
        {
            var writer = new Writer();
            writer.AddInt(values.Count);
            foreach (var pair in values)
            {
                writer.AddString(pair.Key);
                writer.AddString(pair.Value);
            }
            return writer.GetString();
        }

        public void SetInt(string key, int value)
        {
            values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public void SetFloat(string key, float value)
        {
            // The "R" round-trip format lets GetFloat parse the text back to the same float.
            values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        }

        public void SetString(string key, string value)
        {
            values[key] = value ?? string.Empty;
        }

        public int GetInt(string key)
        {
            string text;
            int value;
            // A missing key or unparsable text gives 0. For example, "1.5" stored by SetFloat
            // fails the Integer parse, so GetInt returns 0.
            return values.TryGetValue(key, out text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public float GetFloat(string key)
        {
            string text;
            float value;
            return values.TryGetValue(key, out text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        public string GetString(string key)
        {
            string text;
            return values.TryGetValue(key, out text) ? text : string.Empty;
        }
    }
}

// The game's moveset text reader: reads, in order, the items a Writer wrote. Reading past the end throws.
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Melvorio.BulkSerialize
{
    public class Reader
    {
        readonly string text;
        int pos;

        public Reader(string text)
        {
            this.text = text ?? string.Empty;
        }

        /// <summary>
        /// Skips whitespace, then takes characters up to whitespace or ':', the separator before
        /// string contents; at the end of the text, or directly on a ':', the token is empty and
        /// this throws.
        /// </summary>
        string NextToken()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
            int begin = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != ':')
            {
                pos++;
            }
            if (pos == begin)
            {
                throw new EndOfStreamException("Reader: no item at " + begin);
            }
            return text.Substring(begin, pos - begin);
        }

        public int GetNextInt()
        {
            return int.Parse(NextToken(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Restores pos afterwards so the next call reads the same token again; this lets a caller
        /// dispatch on a type tag before the matching reader consumes it.
        /// </summary>
        public int PeekNextInt()
        {
            int at = pos;
            int value = GetNextInt();
            pos = at;
            return value;
        }

        public float GetNextFloat()
        {
            return float.Parse(NextToken(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public string GetNextString()
        {
            // Strings are stored as a digit-only length, then ':', then exactly that many
            // characters, which may include whitespace or colons: "5:a b:c" yields "a b:c".
            int count = int.Parse(NextToken(), NumberStyles.None, CultureInfo.InvariantCulture);
            if (pos >= text.Length || text[pos] != ':' || pos + 1 + count > text.Length)
            {
                throw new InvalidDataException("Reader: bad string at " + pos);
            }
            string value = text.Substring(pos + 1, count);
            pos += 1 + count;
            return value;
        }

        public Vector3 GetNextVector3()
        {
            float x = GetNextFloat();
            float y = GetNextFloat();
            return new Vector3(x, y, GetNextFloat());
        }
    }
}

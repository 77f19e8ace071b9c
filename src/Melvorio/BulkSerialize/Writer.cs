// The game's moveset text writer: items separated by spaces; numbers culture-invariant, floats round-trip,
// strings as "<length>:<characters>" so any character (spaces, line breaks) survives. Reader reads it back.
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Melvorio.BulkSerialize
{
    public class Writer
    {
        readonly StringBuilder text = new StringBuilder();

        public void AddInt(int value)
        {
            text.Append(value.ToString(CultureInfo.InvariantCulture)).Append(' ');
        }

        public void AddFloat(float value)
        {
            text.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append(' ');
        }

        public void AddString(string value)
        {
            value = value ?? string.Empty;
            text.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append(' ');
        }

        public void AddVector3(Vector3 value)
        {
            AddFloat(value.x);
            AddFloat(value.y);
            AddFloat(value.z);
        }

        public string GetString()
        {
            return text.ToString();
        }
    }
}

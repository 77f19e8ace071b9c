// Stand-in for the MiniJSON helper (not available here): JSON text to Dictionary<string, object> / List<object> /
// long / double / string / bool / null and back, with the parsing and writing handed to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        // With nullOnError a malformed document gives null (the callers treat null as "no data"); without, it throws.
        public static object Deserialize(string json, bool nullOnError)
        {
            if (json == null)
            {
                return null;
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    return ToObject(doc.RootElement);
                }
            }
            catch (JsonException) when (nullOnError)
            {
                return null;
            }
        }

        // pretty indents the output; the callers write compact text.
        public static string Serialize(object obj, bool pretty)
        {
            var options = new JsonWriterOptions
            {
                Indented = pretty,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options))
                {
                    Write(writer, obj);
                }
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static object ToObject(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        dict[p.Name] = ToObject(p.Value);
                    }
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        list.Add(ToObject(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    return e.TryGetInt64(out long l) ? l : (object)e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        private static void Write(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case null:
                    w.WriteNullValue();
                    break;
                case string s:
                    w.WriteStringValue(s);
                    break;
                case bool b:
                    w.WriteBooleanValue(b);
                    break;
                case char c:
                    w.WriteStringValue(c.ToString());
                    break;
                case float f:
                    w.WriteNumberValue(f);
                    break;
                case double d:
                    w.WriteNumberValue(d);
                    break;
                case decimal m:
                    w.WriteNumberValue(m);
                    break;
                case ulong ul:
                    w.WriteNumberValue(ul);
                    break;
                case sbyte _:
                case byte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                    w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case IDictionary dict:
                    w.WriteStartObject();
                    foreach (DictionaryEntry entry in dict)
                    {
                        w.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        Write(w, entry.Value);
                    }
                    w.WriteEndObject();
                    break;
                case IEnumerable items:
                    w.WriteStartArray();
                    foreach (object item in items)
                    {
                        Write(w, item);
                    }
                    w.WriteEndArray();
                    break;
                default:
                    w.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }
    }
}

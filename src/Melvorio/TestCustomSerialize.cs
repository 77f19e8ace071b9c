/*
 * Exercises a round trip through Writer and Reader: a button in OnGUI writes nls_write to a
 * string, shows it, and reads it straight back into nls_read. NextLevel writes a format number, a
 * count and then each CustomSerializeMePlease element in turn, and its reader expects the same
 * order. Each element carries its own version. Version 0 writes every field by position. Version 1
 * writes only the arrays by position and packs the scalar fields by name into a ReadWriter, which
 * is appended as one Base64 string.
 */
using UnityEngine;

namespace Melvorio
{
    using BulkSerialize;
    using NamedSerialize;

    public class TestCustomSerialize : MonoBehaviour
    {
        [System.Serializable]
        public class CustomSerializeMePlease
        {
            public int version;
            public string bipp;
            public string[] groove;
            public int flaff;
            public string hdhd;
            public float snopes;
            public float[] kneet;

            public void WriteSerial(Writer writer)
            {
                // The version is clamped to 0 or 1 and written first, because ReadSerial picks its
                // field layout from it.
                if (version < 0) version = 0;
                if (version > 1) version = 1;
                writer.AddInt(version);
                // A fixed string always follows the version; ReadSerial reads it and discards it.
                writer.AddString("linebreak\ntime");

                // Under version 1 this collects bipp, flaff, hdhd and snopes by key; under version
                // 0 it stays empty and is never written.
                var rw = new ReadWriter();
                {
                    // Null strings and arrays are replaced with empty ones on the object itself,
                    // so writing changes null fields.
                    if (bipp == null) bipp = string.Empty;
                    if (version == 0)
                    {
                        writer.AddString(bipp);
                    }
                    if (version == 1)
                    {
                        rw.SetString("bipp", bipp);
                    }
                }
                {
                    // Under both versions, arrays are written as a count followed by their items.
                    if (groove == null) groove = new string[0];
                    writer.AddInt(groove.Length);
                    for (int a = 0; a < groove.Length; a++)
                    {
                        if (groove[a] == null) groove[a] = string.Empty;
                        writer.AddString(groove[a]);
                    }
                }
                {
                    if (version == 0)
                    {
                        writer.AddInt(flaff);
                    }
                    if (version == 1)
                    {
                        rw.SetInt("flaff", flaff);
                    }
                }
                {
                    if (hdhd == null) hdhd = string.Empty;
                    if (version == 0)
                    {
                        writer.AddString(hdhd);
                    }
                    if (version == 1)
                    {
                        rw.SetString("hdhd", hdhd);
                    }
                }
                {
                    if (version == 0)
                    {
                        writer.AddFloat(snopes);
                    }
                    if (version == 1)
                    {
                        rw.SetFloat("snopes", snopes);
                    }
                }
                {
                    if (kneet == null) kneet = new float[0];
                    writer.AddInt(kneet.Length);
                    for (int a = 0; a < kneet.Length; a++)
                    {
                        writer.AddFloat(kneet[a]);
                    }
                }

                // The named block goes last, after kneet, as Base64 text, which is where the
                // reader expects it.
                if (version == 1)
                {
                    writer.AddString(TextUtility.ToBase64(rw.WriteString()));
                }
            }

            public static CustomSerializeMePlease ReadSerial(Reader reader)
            {
                var N = new CustomSerializeMePlease();
                var ver = reader.GetNextInt();
                N.version = ver;
                // Discards the fixed string written after the version.
                reader.GetNextString();

                // Version 1 is read as groove, then kneet, then the Base64 block. Keys in that
                // block are looked up by name, so their order inside it does not matter.
                if (ver == 1)
                {
                    {
                        N.groove = new string[reader.GetNextInt()];
                        for (int a = 0; a < N.groove.Length; a++)
                        {
                            N.groove[a] = reader.GetNextString();
                        }
                    }
                    {
                        N.kneet = new float[reader.GetNextInt()];
                        for (int a = 0; a < N.kneet.Length; a++)
                        {
                            N.kneet[a] = reader.GetNextFloat();
                        }
                    }

                    var rw = new ReadWriter(TextUtility.FromBase64(reader.GetNextString()));
                    
                    N.bipp = rw.GetString("bipp");
                    N.hdhd = rw.GetString("hdhd");
                    N.flaff = rw.GetInt("flaff");
                    N.snopes = rw.GetFloat("snopes");
                }
                else if (ver == 0)
                {
                    N.bipp = reader.GetNextString();
                    {
                        N.groove = new string[reader.GetNextInt()];
                        for (int a = 0; a < N.groove.Length; a++)
                        {
                            N.groove[a] = reader.GetNextString();
                        }
                    }
                    N.flaff = reader.GetNextInt();
                    N.hdhd = reader.GetNextString();
                    N.snopes = reader.GetNextFloat();
                    {
                        N.kneet = new float[reader.GetNextInt()];
                        for (int a = 0; a < N.kneet.Length; a++)
                        {
                            N.kneet[a] = reader.GetNextFloat();
                        }
                    }
                }

                return N;
            }
        }
        public UnityEngine.TextAsset characterMoveset;

        [System.Serializable]
        public class NextLevel
        {
            public CustomSerializeMePlease[] owo;

            public void WriteSerial(Writer writer)
            {
                // This is the container's format number, separate from each element's own version.
                writer.AddInt(0);
                if (owo == null) owo = new CustomSerializeMePlease[0];
                writer.AddInt(owo.Length);
                for (int a = 0; a < owo.Length; a++)
                {
                    owo[a].WriteSerial(writer);
                }
            }
            public static NextLevel ReadSerial(Reader reader)
            {
                var N = new NextLevel();

                var ver = reader.GetNextInt();
                // Any other format number returns an instance with owo left null.
                if (ver == 0)
                {
                    N.owo = new CustomSerializeMePlease[reader.GetNextInt()];
                    for (int a = 0; a < N.owo.Length; a++)
                    {
                        N.owo[a] = CustomSerializeMePlease.ReadSerial(reader);
                    }
                }

                return N;
            }
        }


        public NextLevel nls_write;
        public NextLevel nls_read;

        string serial = string.Empty;

        Vector2 scroll = Vector2.zero;

        private void OnGUI()
        {
            GUILayout.BeginHorizontal();

            // Writes and immediately reads back, so nls_read can be compared with nls_write in the
            // inspector.
            if (GUILayout.Button("SERIAL TIME"))
            {
                var writer = new Writer();

                nls_write.WriteSerial(writer);
                serial = writer.GetString();

                var reader = new Reader(serial);
                nls_read = NextLevel.ReadSerial(reader);
            }

            // The serialized text is shown in a 300-pixel-wide scrolling text area.
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.TextArea(serial, GUILayout.Width(300));
            GUILayout.EndScrollView();

            GUILayout.EndHorizontal();
        }
    }
}

/*
 * Builds a dictionary from the parallel keys and values arrays and hands it to the receiving
 * agent. keys[i] pairs with values[i], so both arrays must keep the same length. The editor
 * resizes them together, and serialization writes one count for both. Prepare must run on the
 * sender before Message, so every source is ready to evaluate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A message of named values for another agent (GameAgent.MessageAgent): each value is an
    /// object source evaluated on the sender when the message is sent. No entries: nothing is sent.
    /// </summary>
    public class SAGUAMessageObject
    {
        public string[] keys = new string[0];
        public ObjectSourceContainer[] values = new ObjectSourceContainer[0];

        public void Prepare(GameAgent ga)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i].Prepare(ga);
            }
        }

        public void Message(GameAgent from, GameAgent to)
        {
            if (keys.Length == 0)
            {
                return;
            }
            var msg = new Dictionary<string, object>();
            for (int i = 0; i < keys.Length; i++)
            {
                // The sources are evaluated on from, not on to. If a key repeats, the later entry
                // overwrites the earlier one.
                msg[keys[i]] = values[i].GetValue(from);
            }
            to.MessageAgent(msg);
        }

        public void WriteSerial(BulkSerialize.Writer w)
        {
            // This leading 0 is read and skipped by ReadSerial.
            w.AddInt(0);
            w.AddInt(keys.Length);
            for (int i = 0; i < keys.Length; i++)
            {
                w.AddString(keys[i]);
                values[i].WriteSerial(w);
            }
        }

        public static SAGUAMessageObject ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            // The count read here sizes both arrays.
            int n = r.GetNextInt();
            var m = new SAGUAMessageObject { keys = new string[n], values = new ObjectSourceContainer[n] };
            for (int i = 0; i < n; i++)
            {
                m.keys[i] = r.GetNextString();
                m.values[i] = ObjectSourceContainer.ReadSerial(r);
            }
            return m;
        }

        public void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0f, r =>
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    // The index is copied so each row's lambda keeps its own k rather than the
                    // loop variable.
                    int k = i;
                    ed.Horizontal(0f, rr =>
                    {
                        keys[k] = ed.TextField(keys[k], GUILayout.MaxWidth(150f));
                        values[k].EditDraw(ed);
                    });
                }
                if (GUILayout.Button("Add message value"))
                {
                    System.Array.Resize(ref keys, keys.Length + 1);
                    System.Array.Resize(ref values, values.Length + 1);
                    keys[keys.Length - 1] = string.Empty;
                    // A new row starts with an empty key and a float source.
                    values[values.Length - 1] = new ObjectSourceContainer(new OSFloat());
                }
            });
        }
    }
}

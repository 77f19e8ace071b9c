// Stand-in for ExitGames.Client.Photon (the Photon client library is not available here): the Hashtable, EventData
// and SendOptions that the game's Photon code passes around.
using System.Collections;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        public new IEnumerator<DictionaryEntry> GetEnumerator()
        {
            foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)this)
            {
                yield return new DictionaryEntry(pair.Key, pair.Value);
            }
        }
    }

    public class EventData
    {
        public byte Code { get; internal set; }
        public int Sender { get; internal set; }
        public object CustomData { get; internal set; }
    }

    public enum DeliveryMode
    {
        Unreliable,
        Reliable,
        ReliableUnsequenced
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { DeliveryMode = DeliveryMode.Reliable, Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions();

        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;

        public bool Reliability { get; set; }
    }

    // Named by a using alias in src only.
    public enum LogLevel
    {
    }
}

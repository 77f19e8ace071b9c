using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A value of any type read from the agent. The base holds nothing and reads as 0f, like an
    /// empty ObjectSourceContainer.
    /// </summary>
    public class ObjectSource
    {
        public virtual void Prepare(GameAgent ga)
        {
        }

        public virtual object GetValue(GameAgent ga)
        {
            return 0f;
        }

        /// <summary>
        /// Type tag, version, then the payload (1 = OSFloat, 2 = OSVector2).
        /// </summary>
        public virtual void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt(0);
            w.AddInt(0);
        }

        static ObjectSource ReadSerialBase(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new ObjectSource();
        }

        public static ObjectSource ReadSerial(BulkSerialize.Reader r)
        {
            int id = r.PeekNextInt();
            switch (id)
            {
                case 0: return ReadSerialBase(r);
                case 1: return OSFloat.ReadSerial(r);
                case 2: return OSVector2.ReadSerial(r);
                default:
                    Debug.LogError("Unimplemented ObjectSource serialization for id: " + id);
                    return ReadSerialBase(r);
            }
        }

        public virtual void EditDraw(EditDrawer ed)
        {
        }
    }
}

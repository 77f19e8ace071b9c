/*
 * Defines yes/no conditions on an agent and stores them through the bulk serializer. Each kind
 * writes a type tag and a version before its payload. ReadSerial peeks at the tag without
 * consuming it and passes the reader to the matching kind, whose own reader then skips both ints.
 * CTInput compares one input value against a threshold and must be prepared before it is checked.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A yes/no test on an agent, used by SACheckThing. The base never passes.
    /// </summary>
    public class CheckThing
    {
        public enum CheckWay
        {
            Larger,
            Equal,
            NotEqual,
            EOLarger,
            EOLess,
            Less
        }

        public virtual void Prepare(GameAgent ga)
        {
        }

        public virtual bool Check(GameAgent ga)
        {
            return false;
        }

        public virtual void EditDraw(EditDrawer ed)
        {
        }

        /// <summary>
        /// Type tag, version, then the payload (1 = CTInput, 6 = CTCheckTech).
        /// </summary>
        public virtual void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt(0);
            w.AddInt(0);
        }

        static CheckThing ReadSerialBase(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new CheckThing();
        }

        public static CheckThing ReadSerial(BulkSerialize.Reader r)
        {
            // An unknown tag is logged and read as the base kind, which takes only the tag and
            // version and yields a check that never passes.
            int id = r.PeekNextInt();
            switch (id)
            {
                case 0: return ReadSerialBase(r);
                case 1: return CTInput.ReadSerial(r);
                case 6: return CTCheckTech.ReadSerial(r);
                default:
                    Debug.LogError("Unimplemented CheckThing serialization for id: " + id);
                    return ReadSerialBase(r);
            }
        }
    }

    /// <summary>
    /// Compares one input of the newest buffered frame (as FSInput reads it: buttons 1 or 0, stick
    /// axes raw) with a value. The default passes while attack is pressed.
    /// </summary>
    public class CTInput : CheckThing
    {
        public FSInput.CheckInput input = FSInput.CheckInput.attack;
        public CheckWay way = CheckWay.Larger;
        public float value;

        /// <summary>
        /// Built in Prepare from the chosen input; Check dereferences it, so Prepare must run
        /// first, and again after input changes.
        /// </summary>
        FSInput source;

        public override void Prepare(GameAgent ga)
        {
            source = new FSInput { input = input };
        }

        public override bool Check(GameAgent ga)
        {
            float a = source.GetValue(ga);
            // EOLarger and EOLess are the inclusive forms, and the default branch covers Less.
            // Equal compares floats exactly, which fits button values of 1 or 0.
            switch (way)
            {
                case CheckWay.Larger: return a > value;
                case CheckWay.Equal: return a == value;
                case CheckWay.NotEqual: return a != value;
                case CheckWay.EOLarger: return a >= value;
                case CheckWay.EOLess: return a <= value;
                default: return a < value;
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0f, r =>
            {
                input = (FSInput.CheckInput)ed.EnumPopup("Input", input, GUILayout.MaxWidth(100f));
                way = (CheckWay)ed.EnumPopup(way, GUILayout.MaxWidth(80f));
                value = ed.FloatField(value, GUILayout.MaxWidth(60f));
            });
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // Tag 1 matches its case in CheckThing.ReadSerial, and the fields after the version
            // must stay in the order ReadSerial reads them.
            w.AddInt(1);
            w.AddInt(0);
            w.AddInt((int)input);
            w.AddInt((int)way);
            w.AddFloat(value);
        }

        public static CTInput ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new CTInput
            {
                input = (FSInput.CheckInput)r.GetNextInt(),
                way = (CheckWay)r.GetNextInt(),
                value = r.GetNextFloat()
            };
        }
    }
}

using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A slot of the agent's scratch floats (GameAgentData.ScratchSize slots). An agent without data,
    /// or a slot out of range, reads 0 and ignores writes.
    /// </summary>
    public class FSScratch : FloatSource
    {
        public int index;

        public override float GetValue(GameAgent ga)
        {
            return ga.TryGetData(out GameAgentData gad) ? gad.GetScratch(index) : 0f;
        }

        public override void SetValue(float value, GameAgent ga)
        {
            if (ga.TryGetData(out GameAgentData gad))
            {
                gad.SetScratch(index, value);
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.ScratchId);
            w.AddInt(0);
            w.AddInt(index);
        }

        static public FSScratch ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSScratch { index = r.GetNextInt() };
        }

        public override void EditDraw(EditDrawer ed)
        {
            index = ed.IntField("Scratch", index, GUILayout.MaxWidth(100f));
        }
    }
}

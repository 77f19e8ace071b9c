using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// How long the agent's colour gradient with this id has run, in its in-state or permanent list.
    /// Writing sets that time. A gradient that is not running reads 0 and ignores writes.
    /// </summary>
    public class FSColors : FloatSource
    {
        public string id = string.Empty;
        public bool permanent;

        int liveid = -1;

        public override void PrepareFS(GameAgent ga)
        {
            liveid = ga.TryGetColors(out GameAgentColors gac) ? gac.GetColorId(id) : -1;
        }

        public override float GetValue(GameAgent ga)
        {
            return ga.TryGetColors(out GameAgentColors gac) ? gac.GetElapsedTime(liveid, permanent) : 0f;
        }

        public override void SetValue(float value, GameAgent ga)
        {
            if (ga.TryGetColors(out GameAgentColors gac))
            {
                gac.SetElapsedTime(liveid, permanent, value);
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.ColorsId);
            w.AddInt(0);
            w.AddString(id);
            w.AddInt(permanent ? 7 : 0);
        }

        static public FSColors ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSColors { id = r.GetNextString(), permanent = r.GetNextInt() > 0 };
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0f, rr =>
            {
                id = ed.TextFieldPick("Color", id, EditDrawer.IdDataColor, GUILayout.MaxWidth(150f));
                permanent = ed.Toggle("Permanent", permanent);
            });
        }
    }
}

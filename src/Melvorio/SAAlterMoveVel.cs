/*
 * Adds an extra velocity offset, with a per-axis falloff, to the agent's movement component each
 * time the action happens. If the clear flag is set, existing offsets are cleared first. Four
 * float sources give the X and Y offset and the X and Y falloff. PrepareAction prepares each
 * source for the agent and uses the containers without null checks, so they must already be filled
 * by the editor, WriteSerial or ReadSerial. WriteSerial writes a type tag, a zero, the flag and
 * then the four containers, and ReadSerial reads them back in the same order.
 */
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    public class SAAlterMoveVel : StateAction
    {
        public FloatSourceContainer alter_x, alter_y;
        public FloatSourceContainer falloff_x, falloff_y;
        public bool clearamv;

        /// <summary>
        /// Fills any null container with a default: the offsets get a no-argument FloatSource and
        /// the falloffs get FloatSource(1).
        /// </summary>
        void EnsureFSC()
        {
            if (alter_x == null) alter_x = new FloatSourceContainer(new FloatSource());
            if (alter_y == null) alter_y = new FloatSourceContainer(new FloatSource());
            if (falloff_x == null) falloff_x = new FloatSourceContainer(new FloatSource(1));
            if (falloff_y == null) falloff_y = new FloatSourceContainer(new FloatSource(1));
        }

        public override void PrepareAction(GameAgent ga)
        {
            alter_x.PrepareFS(ga);
            alter_y.PrepareFS(ga);
            falloff_x.PrepareFS(ga);
            falloff_y.PrepareFS(ga);
        }

        public override void Happen(GameAgent ga)
        {
            if(ga.TryGetMovement(out GameAgentMovement gam))
            {
                // The clear runs before the add, so the offset added in this call is not removed
                // by it.
                if (clearamv)
                    gam.ClearAlterMoveVel();
                gam.AddAlterMoveVel(new Vector2(alter_x.GetValue(ga), alter_y.GetValue(ga)), new Vector2(falloff_x.GetValue(ga), falloff_y.GetValue(ga)));
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            EnsureFSC();
            ed.Vertical(0, r =>
            {
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Alter X");
                    alter_x.EditDraw(ed);
                    GUILayout.Label("Y");
                    alter_y.EditDraw(ed);
                });
                ed.Horizontal(0, rr =>
                 {
                     GUILayout.Label("Falloff X");
                     falloff_x.EditDraw(ed);
                     GUILayout.Label("Y");
                     falloff_y.EditDraw(ed);
                 });
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Clear");
                    clearamv = ed.Toggle(clearamv);
                });
            });
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt((int)SAType.ALTER_MOVE_VEL);
            w.AddInt(0);
            // The flag is stored as 7 or 0, and ReadSerial treats any positive int as true.
            w.AddInt(clearamv? 7 : 0);
            // Called before writing so that four containers always follow the flag, matching the
            // four reads in ReadSerial.
            EnsureFSC();
            alter_x.WriteSerial(w);
            alter_y.WriteSerial(w);
            falloff_x.WriteSerial(w);
            falloff_y.WriteSerial(w);
        }

        public static SAAlterMoveVel ReadSerial(Melvorio.BulkSerialize.Reader r)
        {
            // These two reads skip the type tag and the zero that WriteSerial puts first.
            r.GetNextInt();
            r.GetNextInt();
            // Object initializers run in the order written, so the reads follow the write order:
            // flag, alter X, alter Y, falloff X, falloff Y.
            return new SAAlterMoveVel()
            {
                clearamv = r.GetNextInt() > 0,
                alter_x = FloatSourceContainer.ReadSerial(r),
                alter_y = FloatSourceContainer.ReadSerial(r),
                falloff_x = FloatSourceContainer.ReadSerial(r),
                falloff_y = FloatSourceContainer.ReadSerial(r)
            };
        }
    }
}

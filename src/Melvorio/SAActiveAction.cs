/*
 * When the action happens, its wrapped action is added to the agent's state machine as an active
 * action for a frame count taken from a float source. PrepareAction must run first: it prepares
 * the source and the wrapped action and registers that action with the agent. Happen then passes
 * the registration index, not the action itself. Serialization writes two leading ints before the
 * fields, and ReadSerial skips them.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Runs the wrapped action a every tick of the chosen phase for fsc frames (0 or less: until
    /// SADeactivateAction removes it by id and index).
    /// </summary>
    public class SAActiveAction : StateAction
    {
        public FloatSourceContainer fsc;
        public GameAgentStateMachine.Phase phase = GameAgentStateMachine.Phase.PreStateUpd;
        public string id = "";
        public StateAction a;

        int reg_a;

        public override void PrepareAction(GameAgent ga)
        {
            fsc.PrepareFS(ga);
            a.PrepareAction(ga);
            // The index returned here is what the state machine later uses to find the wrapped
            // action.
            reg_a = ga.RegisterStateAction(a);
        }

        public override void Happen(GameAgent ga)
        {
            // Agents without a state machine get nothing.
            if (ga.TryGetStateMachine(out GameAgentStateMachine gs))
            {
                // The frame count is evaluated each time Happen runs, not at preparation.
                gs.AddActiveAction(new GameAgentStateMachine.ActiveAction(fsc.GetValue(ga), reg_a, phase, id));
            }
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(15);
            w.AddInt(0);
            // Null fields are replaced with defaults before writing, so the stream always holds
            // the full field sequence that ReadSerial expects.
            if (fsc == null) fsc = new FloatSourceContainer(new FloatSource());
            fsc.WriteSerial(w);
            w.AddInt((int)phase);
            w.AddString(id);
            if (a == null) a = new StateAction();
            a.WriteSerial(w);
        }

        public static SAActiveAction ReadSerial(Reader r)
        {
            // The two leading ints are read and discarded.
            r.GetNextInt();
            r.GetNextInt();
            return new SAActiveAction
            {
                fsc = FloatSourceContainer.ReadSerial(r),
                phase = (GameAgentStateMachine.Phase)r.GetNextInt(),
                id = r.GetNextString(),
                a = StateAction.ReadSerial(r)
            };
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                if (fsc == null) fsc = new FloatSourceContainer(new FloatSource());
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Frames (0: until deactivated)");
                    fsc.EditDraw(ed);
                });
                phase = (GameAgentStateMachine.Phase)ed.EnumPopup("Phase", phase, GUILayout.MaxWidth(150));
                id = ed.TextField("ID", id);
                if (GUILayout.Button("Select Action"))
                {
                    // A null selection keeps the current action.
                    ed.OpenSelectActionWindow(sa => { if (sa != null) a = sa; }, "Select Active Action");
                }
                if (a == null) a = new StateAction();
                ed.DrawStateAction(a);
            });
        }
    }
}

/*
 * Schedules another state action to run after a delay taken from a float source, optionally
 * repeating, through the agent's state machine. PrepareAction prepares the source and the inner
 * action, then registers the inner action with the agent. The index returned by that registration
 * is what the timer carries. Happen only queues a timer and does nothing when the agent has no
 * state machine. Serialization writes the delay source, the repeat flag and then the nested
 * action, so the action is written recursively.
 */
using Melvorio;
using Melvorio.BulkSerialize;
using System;
using UnityEngine;

namespace Melvorio
{
    public class SATimedAction : StateAction
    {
        public FloatSourceContainer fsc;
        public bool repeat;
        public StateAction action;

        /// <summary>
        /// The index returned by RegisterStateAction for the inner action; it is set in
        /// PrepareAction, and the timers in Happen rely on it.
        /// </summary>
        int reg_a;

        public override void PrepareAction(GameAgent ga)
        {
            fsc.PrepareFS(ga);
            action.PrepareAction(ga);
            // The inner action is prepared before it is registered, and the timer refers to it by
            // the returned index instead of by the object.
            reg_a = ga.RegisterStateAction(action);
        }

        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStateMachine(out GameAgentStateMachine gas))
            {
                // The delay is evaluated each time Happen runs, so a source that depends on the
                // agent can give a different delay on each call.
                gas.AddActionTimer(new GameAgentStateMachine.ActionTimer(fsc.GetValue(ga), repeat, reg_a));
            }
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt((int)SAType.TIMED_ACTION);
            w.AddInt(0);
            // Null fields are replaced with defaults before writing, so ReadSerial always finds a
            // container and a nested action.
            if (fsc == null) fsc = new FloatSourceContainer(new FloatSource());
            fsc.WriteSerial(w);
            w.AddInt(repeat ? 7 : 0);
            if (action == null) action = new StateAction();
            action.WriteSerial(w);
        }

        public static SATimedAction ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            // The initializer reads the delay, the flag and the nested action in the order they
            // were written.
            return new SATimedAction()
            {
                fsc = FloatSourceContainer.ReadSerial(r),
                repeat = r.GetNextInt() > 0,
                action = StateAction.ReadSerial(r)
            };
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                if (fsc == null) fsc = new FloatSourceContainer(new FloatSource());
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Label("Frames");
                    fsc.EditDraw(ed);
                });
                repeat = ed.Toggle("Repeat", repeat);
                if (action == null) action = new StateAction();
                ed.Horizontal(0, rr =>
                {
                    if (GUILayout.Button("Select Action"))
                    {
                        ed.OpenSelectActionWindow(sa => { action = sa; }, "Select Action");
                    }
                    ed.Colorize(Color.green, new System.Action(() =>
                    {
                        if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100)))
                        {
                            action = ed.PasteAction();
                        }
                    }));
                    GUILayout.Space(6);
                });
                GUILayout.Space(4);
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Space(16);
                    ed.DrawStateAction(action);
                    GUILayout.Space(6);
                });
                GUILayout.Space(6);
            });
        }
    }
}

/*
 * Starts an animation at a rate that fits its frame count into a given number of state frames. It
 * optionally starts a root animation at the same rate. It then arranges three sub-actions: A and B
 * after their own frame delays, and End after the full state length. PrepareAction prepares every
 * source and sub-action and registers the sub-actions, and the returned indices are what the
 * timers carry. Serialization writes the ids, the config, the four sources and the three actions
 * in a fixed order that ReadSerial mirrors.
 */
using System;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    public class SATimingTweak : StateAction
    {
        public string animid;
        public string rootanimid;
        public FloatSourceContainer animframes;
        public FloatSourceContainer stateframes;
        public FloatSourceContainer framestoA, framestoB;
        public StateAction actA, actB, actEnd;

        /// <summary>
        /// Its rate is overwritten on every Happen, so any rate set in the editor is replaced by
        /// the computed one.
        /// </summary>
        public AnimConfig animcfg = AnimConfig.Default;

        /// <summary>
        /// The registration indices from PrepareAction that the timers in Happen use for A, B and
        /// End.
        /// </summary>
        int reg_A, reg_B, reg_End;

        /// <summary>
        /// Fills every null source with a default FloatSource and every null sub-action with a
        /// plain StateAction; this is called before editing and writing.
        /// </summary>
        void EnsureStuff()
        {
            if (animframes == null) animframes = new FloatSourceContainer(new FloatSource());
            if (stateframes == null) stateframes = new FloatSourceContainer(new FloatSource());
            if (framestoA == null) framestoA = new FloatSourceContainer(new FloatSource());
            if (framestoB == null) framestoB = new FloatSourceContainer(new FloatSource());
            if (actA == null) actA = new StateAction();
            if (actB == null) actB = new StateAction();
            if (actEnd == null) actEnd = new StateAction();
        }

        public override void PrepareAction(GameAgent ga)
        {
            animframes.PrepareFS(ga);
            stateframes.PrepareFS(ga);
            framestoA.PrepareFS(ga);
            framestoB.PrepareFS(ga);
            actA.PrepareAction(ga);
            actB.PrepareAction(ga);
            actEnd.PrepareAction(ga);
            reg_A = ga.RegisterStateAction(actA);
            reg_B = ga.RegisterStateAction(actB);
            reg_End = ga.RegisterStateAction(actEnd);
        }

        public override void Happen(GameAgent ga)
        {
            float sfs = stateframes.GetValue(ga);
            float afs = animframes.GetValue(ga);
            // The rate is animation frames divided by state frames. Example: 30 animation frames
            // over 60 state frames gives 0.5, and a state length of zero or less falls back to 1
            // to avoid dividing by it.
            float fr = sfs > 0 ? afs / sfs : 1f;
            animcfg.rate = fr;
            if(ga.TryGetAnim(out GameAgentAnimation gaa))
            {
                gaa.ganim.SetAnim(animid, animcfg, true);
                // The root animation starts only when its id is set, and it uses the same rate as
                // the main animation.
                if (!String.IsNullOrEmpty(rootanimid)) gaa.StartRootAnim(rootanimid, fr);
            }
            // Without a state machine no timer is queued, so A and B only run if their delay is
            // zero or less, and End never runs.
            bool hasSM = ga.TryGetStateMachine(out GameAgentStateMachine gsm);
            float _fra = framestoA.GetValue(ga), _frb = framestoB.GetValue(ga);
            // A delay of zero or less runs A at once; otherwise the delay is capped at the state
            // length. Example: with 60 state frames, 10 queues A at 10, while 90 queues it at 60.
            if (_fra <= 0) actA.Happen(ga);
            else if (hasSM) gsm.AddActionTimer(new GameAgentStateMachine.ActionTimer(Mathf.Min(sfs, _fra), false, reg_A));
            if (_frb <= 0) actB.Happen(ga);
            else if (hasSM) gsm.AddActionTimer(new GameAgentStateMachine.ActionTimer(Mathf.Min(sfs, _frb), false, reg_B));
            // End is always queued at the full state length and is added after A and B.
            if (hasSM) gsm.AddActionTimer(new GameAgentStateMachine.ActionTimer(sfs, false, reg_End));
        }


        public override void EditDraw(EditDrawer ed)
        {
            // Defaults are ensured before drawing so that each source and sub-action can be
            // edited.
            EnsureStuff();
            ed.Vertical(0, r =>
            {
                ed.Horizontal(0, rr =>
                {
                    ed.Vertical(200, rrr =>
                    {
                        animid = ed.TextFieldPick("Anim Id", animid, "anim");
                        animcfg = animcfg.EditDraw(ed, "Config");
                        rootanimid = ed.TextFieldPick("Root Anim Id", rootanimid, "anim");
                    });
                    ed.Vertical(0, rrr =>
                    {
                        ed.Horizontal(0, rrrr =>
                        {
                            GUILayout.Label("Anim Frames", GUILayout.Width(100));
                            animframes.EditDraw(ed);
                        });
                        ed.Horizontal(0, rrrr =>
                        {
                            GUILayout.Label("State Frames", GUILayout.Width(100));
                            stateframes.EditDraw(ed);
                        });
                        ed.Horizontal(0, rrrr =>
                        {
                            GUILayout.Label("Frames To A", GUILayout.Width(100));
                            framestoA.EditDraw(ed);
                        });
                        ed.Horizontal(0, rrrr =>
                        {
                            GUILayout.Label("Frames To B", GUILayout.Width(100));
                            framestoB.EditDraw(ed);
                        });
                    });
                });
                ed.Horizontal(0, rr =>
                {
                    if (GUILayout.Button("Select Action A"))
                    {
                        ed.OpenSelectActionWindow(sa => { actA = sa; }, "Select Action");
                    }
                    ed.Colorize(Color.green, new System.Action(() =>
                    {
                        if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100)))
                        {
                            actA = ed.PasteAction();
                        }
                    }));
                });
                GUILayout.Space(4);
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Space(16);
                    ed.DrawStateAction(actA);
                    GUILayout.Space(6);
                });
                GUILayout.Space(4);
                ed.Horizontal(0, rr =>
                {
                    if (GUILayout.Button("Select Action B"))
                    {
                        ed.OpenSelectActionWindow(sa => { actB = sa; }, "Select Action");
                    }
                    ed.Colorize(Color.green, new System.Action(() =>
                    {
                        if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100)))
                        {
                            actB = ed.PasteAction();
                        }
                    }));
                });
                GUILayout.Space(4);
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Space(16);
                    ed.DrawStateAction(actB);
                    GUILayout.Space(6);
                });
                GUILayout.Space(4);
                ed.Horizontal(0, rr =>
                {
                    if (GUILayout.Button("Select Action End"))
                    {
                        ed.OpenSelectActionWindow(sa => { actEnd = sa; }, "Select Action");
                    }
                    ed.Colorize(Color.green, new System.Action(() =>
                    {
                        if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100)))
                        {
                            actEnd = ed.PasteAction();
                        }
                    }));
                });
                GUILayout.Space(4);
                ed.Horizontal(0, rr =>
                {
                    GUILayout.Space(16);
                    ed.DrawStateAction(actEnd);
                    GUILayout.Space(6);
                });
                GUILayout.Space(6);
            });
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt((int)SAType.TIMING_TWEAK);
            w.AddInt(0);
            // EnsureStuff runs before any field is written so that no container or action is null
            // in the stream.
            EnsureStuff();
            w.AddString(animid);
            w.AddString(rootanimid);
            animcfg.WriteSerial(w);
            animframes.WriteSerial(w);
            stateframes.WriteSerial(w);
            framestoA.WriteSerial(w);
            framestoB.WriteSerial(w);
            actA.WriteSerial(w);
            actB.WriteSerial(w);
            actEnd.WriteSerial(w);
        }

        public static SATimingTweak ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            // Reads the ids, config, four sources and three actions in the exact order WriteSerial
            // writes them.
            return new SATimingTweak()
            {
                animid = r.GetNextString(),
                rootanimid = r.GetNextString(),
                animcfg = AnimConfig.ReadSerial(r),
                animframes = FloatSourceContainer.ReadSerial(r),
                stateframes = FloatSourceContainer.ReadSerial(r),
                framestoA = FloatSourceContainer.ReadSerial(r),
                framestoB = FloatSourceContainer.ReadSerial(r),
                actA = StateAction.ReadSerial(r),
                actB = StateAction.ReadSerial(r),
                actEnd = StateAction.ReadSerial(r)
            };
        }
    }
}

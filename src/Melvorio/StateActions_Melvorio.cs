/*
 * Defines StateAction subclasses that a GameAgent runs, and all of them follow one life cycle.
 * PrepareAction runs once to turn names into integer ids or to register child actions. Happen then
 * uses those cached ids each time it fires. EditDraw draws an immediate-mode GUILayout editor for
 * the fields, and WriteSerial and ReadSerial round-trip the fields through the BulkSerialize
 * Writer and Reader. The wrapper actions prepare a child StateAction, register it with the agent,
 * and pass only the returned integer to the combat or state-machine component. Each record starts
 * with two ints, a class-specific number and 0; the matching ReadSerial reads and discards them,
 * then reads the fields in the order they were written.
 */
using System.Collections.Generic;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;
using Eff = UnityEngine.GUILayout;

namespace Melvorio
{
    /// <summary>
    /// Ties a wrapped action to the agent's combat boxes. hitbox picks hitboxes or hurtboxes, and
    /// box picks one index, or every box of that kind when box is negative.
    /// </summary>
    public class SAOnHit : StateAction
    {
        public override void PrepareAction(GameAgent ga)
        {
            // The child is prepared first and then registered. reg is the handle Happen passes on,
            // so PrepareAction must run before Happen or reg keeps its default of 0. action must
            // be non-null here; EditDraw and WriteSerial replace a null action with an empty
            // StateAction.
            action.PrepareAction(ga);
            reg = ga.RegisterStateAction(action);
        }

        public override void Happen(GameAgent ga)
        {
            // Without a combat component the call does nothing.
            if (ga.TryGetCombat(out var gac))
            {
                // Example: box = -1 with hitbox = true ties reg to every hitbox and returns early.
                // box = 2 with hitbox = false ties reg only to hurtbox 2.
                if (box < 0)
                {
                    if (hitbox)
                        gac.TieActionToAllHitboxes(reg);
                    else
                        gac.TieActionToAllHurtboxes(reg);
                    return;
                }
                if (hitbox)
                    gac.TieActionToHitbox(reg, box);
                else
                    gac.TieActionToHurtbox(reg, box);
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                // Each click flips hitbox, and the button text shows the current choice.
                if (Eff.Button(hitbox ? "Tie to Hitbox" : "Tie to Hurtbox"))
                    hitbox = !hitbox;
                box = ed.IntField("Box index", box);
                if (box >= 0)
                    Eff.Label("enter a negative value to tie action to all boxes");
                else
                    Eff.Label("tied to all boxes");
                // Makes sure the nested editor always has an action to draw. Note that this
                // changes the field during a draw pass.
                action ??= new StateAction();
                ed.Horizontal(0, rr =>
                {
                    if (Eff.Button("Select OnHit Action"))
                        ed.OpenSelectActionWindow(sa => action = sa, "Select OnHit Action");
                    ed.Colorize(Color.green, () =>
                    {
                        if (Eff.Button("Paste Action", Eff.MaxWidth(100)))
                            action = ed.PasteAction();
                    });
                });
                Eff.Space(4);
                ed.Horizontal(0, rr =>
                {
                    Eff.Space(16);
                    ed.DrawStateAction(action);
                    Eff.Space(6);
                });
                Eff.Space(6);
            });
        }

        public bool hitbox = true;
        /// <summary>
        /// Negative means every box of the chosen kind, so a new instance starts tied to all boxes.
        /// </summary>
        public int box = -1;
        public StateAction action;
        /// <summary>
        /// Handle returned by RegisterStateAction. It is never serialized and is rebuilt by each
        /// PrepareAction.
        /// </summary>
        int reg;

        public override void WriteSerial(Writer w)
        {
            // Record layout: 52, 0, hitbox flag, box, then the child's own nested record.
            w.AddInt(52);
            w.AddInt(0);
            // True is written as 7 and false as 0. ReadSerial treats any value above 0 as true, so
            // 7 reads back true and 0 reads back false.
            w.AddInt(hitbox ? 7 : 0);

            w.AddInt(box);

            // A null child is replaced before writing, so a nested record is always present for
            // ReadSerial to consume.
            action ??= new();
            action.WriteSerial(w);
        }

        public static SAOnHit ReadSerial(Reader r)
        {
            // Reads the two leading ints and discards them without checking them.
            r.GetNextInt();
            r.GetNextInt();
            // Object-initializer members are evaluated in written order, which matches the write
            // order: hitbox, box, then action.
            return new()
            {
                hitbox = r.GetNextInt() > 0,

                box = r.GetNextInt(),

                action = StateAction.ReadSerial(r)
            };
        }
    }



    /// <summary>
    /// Calls ResetOnHits on the agent's combat component when there is one. The class has no
    /// fields, so its record is only 51 and 0.
    /// </summary>
    public class SAResetOnHits : StateAction
    {
        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetCombat(out var gac))
            {
                gac.ResetOnHits();
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            Eff.Label("Resets all OnHits for attack and hurtset");
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(51);
            w.AddInt(0);
        }

        public static SAResetOnHits ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new();
        }
    }




    /// <summary>
    /// Uses the same register-then-hand-off pattern as SAOnHit, but the handle goes to the state
    /// machine's SetLandAction. Without a state machine, Happen does nothing.
    /// </summary>
    public class SAOnLand : StateAction
    {
        public override void PrepareAction(GameAgent ga)
        {
            // Must run before Happen so that reg holds the registered handle. action must be
            // non-null at this point.
            action.PrepareAction(ga);
            reg = ga.RegisterStateAction(action);
        }

        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStateMachine(out var gasm))
            {
                gasm.SetLandAction(reg);
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                action ??= new StateAction();
                ed.Horizontal(0, rr =>
                {
                    if (Eff.Button("Select OnLand Action"))
                        ed.OpenSelectActionWindow(sa => action = sa, "Select OnLand Action");
                    ed.Colorize(Color.green, () =>
                    {
                        if (Eff.Button("Paste Action", Eff.MaxWidth(100)))
                            action = ed.PasteAction();
                    });
                });
                Eff.Space(4);
                ed.Horizontal(0, rr =>
                {
                    Eff.Space(16);
                    ed.DrawStateAction(action);
                    Eff.Space(6);
                });
                Eff.Space(6);
            });
        }
        public StateAction action;
        int reg;

        public override void WriteSerial(Writer w)
        {
            // Record: 21, 0, then the child's nested record, which is never skipped because a null
            // child is replaced first.
            w.AddInt(21);
            w.AddInt(0);


            action ??= new();
            action.WriteSerial(w);
        }

        public static SAOnLand ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new()
            {
                action = StateAction.ReadSerial(r)
            };
        }
    }


    /// <summary>
    /// Registers its child and hands the handle to SetLeaveEdgeAction on the state machine. The
    /// record is 19, 0, then the child's record.
    /// </summary>
    public class SAOnLeaveEdge : StateAction
    {
        public override void PrepareAction(GameAgent ga)
        {
            action.PrepareAction(ga);
            reg = ga.RegisterStateAction(action);
        }

        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStateMachine(out var gasm))
            {
                gasm.SetLeaveEdgeAction(reg);
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                action ??= new StateAction();
                ed.Horizontal(0, rr =>
                {
                    if (Eff.Button("Select OnLeaveEdge Action"))
                        ed.OpenSelectActionWindow(sa => action = sa, "Select OnLeaveEdge Action");
                    ed.Colorize(Color.green, () =>
                    {
                        if (Eff.Button("Paste Action", Eff.MaxWidth(100)))
                            action = ed.PasteAction();
                    });
                });
                Eff.Space(4);
                ed.Horizontal(0, rr =>
                {
                    Eff.Space(16);
                    ed.DrawStateAction(action);
                    Eff.Space(6);
                });
                Eff.Space(6);
            });
        }
        public StateAction action;
        int reg;

        public override void WriteSerial(Writer w)
        {
            w.AddInt(19);
            w.AddInt(0);


            action ??= new();
            action.WriteSerial(w);
        }

        public static SAOnLeaveEdge ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new()
            {
                action = StateAction.ReadSerial(r)
            };
        }
    }


    /// <summary>
    /// Registers its child and hands the handle to SetStoppedAtEdgeAction on the state machine. The
    /// record is 20, 0, then the child's record.
    /// </summary>
    public class SAOnStoppedAtEdge : StateAction
    {
        public override void PrepareAction(GameAgent ga)
        {
            action.PrepareAction(ga);
            reg = ga.RegisterStateAction(action);
        }

        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStateMachine(out var gasm))
            {
                gasm.SetStoppedAtEdgeAction(reg);
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Vertical(0, r =>
            {
                action ??= new StateAction();
                ed.Horizontal(0, rr =>
                {
                    if (Eff.Button("Select OnStoppedAtEdge Action"))
                        ed.OpenSelectActionWindow(sa => action = sa, "Select OnStoppedAtEdge Action");
                    ed.Colorize(Color.green, () =>
                    {
                        if (Eff.Button("Paste Action", Eff.MaxWidth(100)))
                            action = ed.PasteAction();
                    });
                });
                Eff.Space(4);
                ed.Horizontal(0, rr =>
                {
                    Eff.Space(16);
                    ed.DrawStateAction(action);
                    Eff.Space(6);
                });
                Eff.Space(6);
            });
        }
        public StateAction action;
        int reg;

        public override void WriteSerial(Writer w)
        {
            w.AddInt(20);
            w.AddInt(0);


            action ??= new();
            action.WriteSerial(w);
        }

        public static SAOnStoppedAtEdge ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new()
            {
                action = StateAction.ReadSerial(r)
            };
        }
    }








    /// <summary>
    /// Runs its child actions in array order and stops early once the agent's state has been
    /// canceled.
    /// </summary>
    public class SAOrderSensitive : StateAction
    {
        public StateAction[] actions;

        public override void PrepareAction(GameAgent ga)
        {
            // actions must be non-null here. EditDraw and WriteSerial replace null with an empty
            // array.
            for (int i = 0; i < actions.Length; i++)
                actions[i].PrepareAction(ga);
        }

        public override void Happen(GameAgent ga)
        {
            for (int i = 0; i < actions.Length; i++)
            {
                // The check runs before each child, so a child that changes the cancel flags stops
                // the ones after it. With [A, B, C], if A leaves StateCanceled true and
                // CurrentlyCancellingState false, B and C never run. While
                // CurrentlyCancellingState is true, the loop keeps going.
                if (ga.StateCanceled && !ga.CurrentlyCancellingState)
                    return;
                actions[i].Happen(ga);
            }
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(12);
            w.AddInt(0);

            // A null array becomes empty, so a count of 0 is written. Null entries become empty
            // StateActions, so every counted slot has a nested record.
            if (actions == null)
                actions = new StateAction[0];
            // Record: 12, 0, the count, then that many nested records.
            w.AddInt(actions.Length);
            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i] == null)
                    actions[i] = new();
                actions[i].WriteSerial(w);
            }
        }

        public static SAOrderSensitive ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();

            var sa = new SAOrderSensitive();
            // len comes from the stream, and each slot is filled by reading one nested record in
            // order.
            int len = r.GetNextInt();
            sa.actions = new StateAction[len];
            for (int i = 0; i < len; i++)
                sa.actions[i] = StateAction.ReadSerial(r);
            return sa;
        }

        /// <summary>
        /// Carried between GUI passes through DrawReorderableActionArray's in and out parameters,
        /// starting at -1.
        /// </summary>
        int askRemove = -1;
        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0, r =>
            {
                Eff.Space(4);
                if (actions == null)
                    actions = new StateAction[0];
                ed.Vertical(0, rr =>
                {
                    actions = ed.DrawReorderableActionArray(actions, askRemove, out askRemove, (sa) =>
                    {
                        // Append callback: copies the current array into a list and adds the new
                        // action last, so two actions become three. It reads the actions field at
                        // the time the callback runs.
                        List<StateAction> nextlist = new();
                        for (int i = 0; i < actions.Length; i++)
                        {
                            nextlist.Add(actions[i]);
                        }
                        nextlist.Add(sa);
                        actions = nextlist.ToArray();
                    });
                });
            });
        }
    }





    /// <summary>
    /// Runs every action of another state, named by moveId, on the same agent.
    /// </summary>
    public class SAProxyMove : StateAction
    {
        public string moveId;
        int liveid;

        public override void PrepareAction(GameAgent ga)
        {
            // Looks the string id up as an int once. liveid is -1 when the agent has no state
            // machine.
            if (ga.TryGetStateMachine(out var sm))
                liveid = sm.GetStateId(moveId);
            else
                liveid = -1;
        }

        public override void Happen(GameAgent ga)
        {
            // Uses the cached liveid, so no name lookup happens during play.
            if (ga.TryGetStateMachine(out var sm))
                sm.DoAllActionsInState(liveid);
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(13);
            w.AddInt(0);

            // Record: 13, 0, then the moveId string.
            w.AddString(moveId);
        }

        public static SAProxyMove ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();

            var sa = new SAProxyMove();

            sa.moveId = r.GetNextString();

            return sa;
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0, r =>
            {
                moveId = ed.TextFieldPick("Move Id", moveId, "stat", Eff.MaxWidth(150));
            });
        }
    }






    /// <summary>
    /// Plays a sound effect whose name is sfxid, through the agent's SFX component.
    /// </summary>
    public class SAPlaySFX : StateAction
    {
        /// <summary>
        /// Starts empty rather than null, so a new instance writes an empty string.
        /// </summary>
        public string sfxid = string.Empty;
        int livesfx;


        public override void PrepareAction(GameAgent ga)
        {
            // Looks the name up as an id once. The id is -1 without an SFX component, and Happen
            // re-checks for the component anyway.
            if (ga.TryGetSFX(out var gasfx))
                livesfx = gasfx.GetSFXId(sfxid);
            else
                livesfx = -1;
        }

        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetSFX(out var gasfx))
                gasfx.PlaySFX(livesfx);
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(38);
            w.AddInt(0);

            // Record: 38, 0, then the sfxid string.
            w.AddString(sfxid);
        }

        public static SAPlaySFX ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();

            var sa = new SAPlaySFX();

            sa.sfxid = r.GetNextString();

            return sa;
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0, r =>
            {
                sfxid = ed.TextFieldPick("Play SFX", sfxid, "sfx", Eff.MaxWidth(150));
            });
        }
    }



    /// <summary>
    /// Switches one named stage part active or inactive according to setTo.
    /// </summary>
    public class SASetStagePart : StateAction
    {
        public bool setTo;
        public string partid;

        int liveid;

        /// <summary>
        /// partid is turned into liveid only when a stage exists. Otherwise liveid keeps its
        /// previous value.
        /// </summary>
        public override void PrepareAction(GameAgent ga)
        {
            if (ga.TryGetStage(out var gas))
            {
                liveid = gas.GetPartId(partid);
            }
        }

        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStage(out var gas))
            {
                gas.SetPartActive(liveid, setTo);
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0, r =>
            {
                partid = ed.TextFieldPick("Part", partid, "stag");
                setTo = ed.Toggle("Active", setTo);
            });
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(58);
            w.AddInt(0);

            // Record: 58, 0, setTo written as 7 or 0 and read back with > 0, then partid.
            w.AddInt(setTo ? 7 : 0);

            w.AddString(partid);
        }

        public static SASetStagePart ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();

            var sa = new SASetStagePart();

            sa.setTo = r.GetNextInt() > 0;

            sa.partid = r.GetNextString();

            return sa;
        }
    }

    /// <summary>
    /// Calls SetDefaultActive on the agent's stage when present. Its record is only 59 and 0.
    /// </summary>
    public class SASetStagePartsDefault : StateAction
    {
        public override void Happen(GameAgent ga)
        {
            if (ga.TryGetStage(out var gas))
            {
                gas.SetDefaultActive();
            }
        }

        public override void EditDraw(EditDrawer ed)
        {
            Eff.Label("Sets all stage parts to their default states");
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(59);
            w.AddInt(0);

        }

        public static SASetStagePartsDefault ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();

            return new();
        }
    }



    /// <summary>
    /// Holds a FloatSourceContainer for a frame count, which is prepared against the agent and
    /// serialized with the action.
    /// </summary>
    public class SAFastForwardState : StateAction
    {
        public FloatSourceContainer frames = null;

        public override void PrepareAction(GameAgent ga)
        {
            // frames must be non-null here. EditDraw and WriteSerial create a default container,
            // and ReadSerial reads one from the stream.
            frames.PrepareFS(ga);
        }

        public override void Happen(GameAgent ga)
        {
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0, r =>
            {
                // Target-typed new builds a container around a freshly constructed inner value,
                // inferring both types.
                if (frames == null)
                    frames = new(new());
                Eff.Label("Fast Forward by frames");
                frames.EditDraw(ed);
            });
        }

        public override void WriteSerial(Writer w)
        {
            w.AddInt(53);
            w.AddInt(0);
            if (frames == null)
                frames = new(new());
            // Record: 53, 0, then the container's own nested record.
            frames.WriteSerial(w);
        }

        public static SAFastForwardState ReadSerial(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();

            return new()
            {
                frames = FloatSourceContainer.ReadSerial(r)
            };
        }
    }
}

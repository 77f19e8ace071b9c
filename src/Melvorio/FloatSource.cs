/*
 * Defines FloatSource, a script parameter that yields a float for a given GameAgent, and
 * subclasses that read that float from a frame count, agent data, timers, controller input and hit
 * results. Some subclasses also accept writes through SetValue. Every source serializes as an int
 * type id, an int version of 0 and a payload. The static ReadSerial peeks the id to choose the
 * subclass reader, which then consumes all three parts itself. FSData and FSTimer resolve their
 * names to indexes in PrepareFS, so PrepareFS must run for an agent before GetValue or SetValue on
 * those sources.
 */
using System.Linq;
using UnityEngine;

namespace Melvorio
{
    /*
     * Simply holds a value.
     * 
     * Read in various parameters from a variery of sources, such as
     * - bone locations
     * - attack variables
     * - game agent variables
     * - various sources to select from.
     */
    public class FloatSource
    {

        /// <summary>
        /// Each member is written as an int by WriteSerial and read back by ReadSerial, so its
        /// position is its stored number. Inserting or reordering members would make saved sources
        /// load as the wrong type. Vector2Mag lacks the Id suffix but is dispatched the same way.
        /// </summary>
        public enum TypeId
        {
            FloatId,
            AgentId,
            BonesId,
            AttackId,
            FrameId,
            InputId,
            FuncId,
            MovementId,
            CombatId,
            GrabsId,
            DataId,
            ScratchId,
            AnimId,
            SpeedId,
            PhysicsId,
            CollisionId,
            TimerId,
            LagId,
            EffectsId,
            ColorsId,
            OnHitId,
            RandomId,
            CameraId,
            SportsId,
            Vector2Mag,
            CPUHelpId,
            ItemId,
            ModeId,
            JumpsId,
            RootAnimId
        }
        /// <summary>
        /// Constant held by the base source and used as the frame count by FSFrame. Subclasses
        /// keyed by a name or an enum leave it at 0.
        /// </summary>
        public float val;

        public FloatSource()
        {
            this.val = 0.0f;
        }
        public FloatSource(float v)
        {
            this.val = v;
        }
        /// <summary>
        /// Hook for resolving per-agent lookups before values are read. The base source has nothing
        /// to resolve, so callers can invoke it on any source.
        /// </summary>
        public virtual void PrepareFS(GameAgent ga)
        {

        }
        /// <summary>
        /// The base source ignores the agent and returns val unchanged.
        /// </summary>
        public virtual float GetValue(GameAgent ga)
        {
            return this.val;
        }

        /// <summary>
        /// Writes are discarded unless a subclass overrides this, so assigning to a constant source
        /// leaves val untouched.
        /// </summary>
        public virtual void SetValue(float value, GameAgent ga)
        { }

        /// <summary>
        /// Every subclass writes the same id-then-version header before its payload, which lets
        /// ReadSerial dispatch on the first int.
        /// </summary>
        public virtual void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.FloatId);
            //version 0
            w.AddInt(0);
            w.AddFloat(val);
        }
        /// <summary>
        /// Consumes the id and version ints before the float payload, mirroring the base
        /// WriteSerial.
        /// </summary>
        static private FloatSource ReadSerialBase(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FloatSource { val = r.GetNextFloat() };
        }
        static public FloatSource ReadSerial(BulkSerialize.Reader r)
        {
            // PeekNextInt leaves the id in the stream, which is why each subclass reader begins by
            // skipping two ints.
            TypeId id = (TypeId)r.PeekNextInt();
            switch (id)
            {
                case TypeId.FloatId:
                    return ReadSerialBase(r);
                case TypeId.AgentId:
                    return FSAgent.ReadSerial(r);
                case TypeId.BonesId:
                    return FSBones.ReadSerial(r);
                case TypeId.AttackId:
                    return FSAttack.ReadSerial(r);
                case TypeId.FrameId:
                    return FSFrame.ReadSerial(r);
                case TypeId.InputId:
                    return FSInput.ReadSerial(r);
                case TypeId.FuncId:
                    return FSFunc.ReadSerial(r);
                case TypeId.MovementId:
                    return FSMovement.ReadSerial(r);
                case TypeId.CombatId:
                    return FSCombat.ReadSerial(r);
                case TypeId.GrabsId:
                    return FSGrabs.ReadSerial(r);
                case TypeId.DataId:
                    return FSData.ReadSerial(r);
                case TypeId.ScratchId:
                    return FSScratch.ReadSerial(r);
                case TypeId.AnimId:
                    return FSAnim.ReadSerial(r);
                case TypeId.SpeedId:
                    return FSSpeed.ReadSerial(r);
                case TypeId.PhysicsId:
                    return FSPhysics.ReadSerial(r);
                case TypeId.CollisionId:
                    return FSCollision.ReadSerial(r);
                case TypeId.TimerId:
                    return FSTimer.ReadSerial(r);
                case TypeId.LagId:
                    return FSLag.ReadSerial(r);
                case TypeId.EffectsId:
                    return FSEffects.ReadSerial(r);
                case TypeId.ColorsId:
                    return FSColors.ReadSerial(r);
                case TypeId.OnHitId:
                    return FSOnHit.ReadSerial(r);
                case TypeId.RandomId:
                    return FSRandom.ReadSerial(r);
                case TypeId.CameraId:
                    return FSCameraInfo.ReadSerial(r);
                case TypeId.SportsId:
                    return FSSports.ReadSerial(r);
                case TypeId.Vector2Mag:
                    return FSVector2Mag.ReadSerial(r);
                case TypeId.CPUHelpId:
                    return FSCPUHelp.ReadSerial(r);
                case TypeId.ItemId:
                    return FSItem.ReadSerial(r);
                case TypeId.ModeId:
                    return FSMode.ReadSerial(r);
                case TypeId.JumpsId:
                    return FSJumps.ReadSerial(r);
                case TypeId.RootAnimId:
                    return FSRootAnim.ReadSerial(r);
                // An id with no case here is logged and then read with the base layout of two ints
                // and a float.
                default:
                    Debug.LogError("Unimplemented StateAction serialization for id: " + id.ToString());
                    return ReadSerialBase(r);
            }

        }

        /// <summary>
        /// The base editor shows only a numeric field for val.
        /// </summary>
        public virtual void EditDraw(EditDrawer ed)
        {
            val = ed.FloatField(val, GUILayout.MaxWidth(100.0f));
        }

    }

    /*
     * Converts a value given in frames to seconds
     */
    public class FSFrame : FloatSource
    {
        /// <summary>
        /// Treats val as a frame count at 60 frames per second: 30 frames gives 30 × (1/60) = 0.5
        /// seconds, and 90 gives 1.5.
        /// </summary>
        public override float GetValue(GameAgent ga)
        {
            return this.val * (1.0f / 60.0f);
        }

        /// <summary>
        /// The empty body keeps the stored frame count unchanged when a script writes to this
        /// source.
        /// </summary>
        public override void SetValue(float value, GameAgent ga)
        {
        }
        public override void EditDraw(EditDrawer ed)
        {
            // Draws the frame count field and its label side by side on one row.
            ed.Horizontal(0.0f, (Rect r) =>
            {
                this.val = ed.FloatField(this.val, GUILayout.MaxWidth(100.0f));
                GUILayout.Label("Frames To Seconds");
            });
        }
        /// <summary>
        /// Matches the base layout except for the FrameId type id, so the payload is still val as a
        /// float.
        /// </summary>
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.FrameId);
            w.AddInt(0);
            w.AddFloat(val);
        }
        static public FSFrame ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSFrame { val = r.GetNextFloat() };
        }
    }

    public class FSData : FloatSource
    {
        /// <summary>
        /// Name of the agent data float chosen in the editor. The name is what gets serialized, not
        /// the resolved index.
        /// </summary>
        public string id;

        /// <summary>
        /// Index resolved from id by PrepareFS and used by GetValue and SetValue. It stays 0 until
        /// PrepareFS runs, and becomes -1 when the agent has no data component.
        /// </summary>
        int liveid = 0;

        public override void EditDraw(EditDrawer ed)
        {
            id = ed.TextFieldPick("Data", id, "data_f", GUILayout.MaxWidth(150.0f));
        }

        /// <summary>
        /// Resolving the name once here reduces GetValue and SetValue to an index lookup. Whatever
        /// GetFloatId returns for the name is stored unchanged.
        /// </summary>
        public override void PrepareFS(GameAgent ga)
        {
            GameAgentData gad;
            if (ga.TryGetData(out gad))
            {
                liveid = gad.GetFloatId(id);
            }
            else
            {
                liveid = -1;
            }
        }
        /// <summary>
        /// Reads through liveid, so a source never prepared for this agent reads index 0 rather
        /// than its named float. With no data component it returns 0.
        /// </summary>
        public override float GetValue(GameAgent ga)
        {
            GameAgentData gad;
            if (ga.TryGetData(out gad))
            {
                return gad.GetFloat(liveid);
            }
            return 0.0f;
        }

        /// <summary>
        /// Stores through the same liveid as GetValue, and does nothing when the agent has no data
        /// component.
        /// </summary>
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentData gad;
            if (ga.TryGetData(out gad))
            {
                gad.SetFloat(liveid, value);
            }
        }
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.DataId);
            w.AddInt(0);
            // Only the name is saved, so liveid must be resolved again through PrepareFS after
            // loading.
            w.AddString(id);
        }
        static public FSData ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSData { id = r.GetNextString() };
        }
    }
    /// <summary>
    /// Mirrors FSData but resolves id among the agent's timers through GetTimerId, GetTimer and
    /// SetTimer. It carries the same PrepareFS-before-use requirement and the same -1 index when
    /// there is no data component.
    /// </summary>
    public class FSTimer : FloatSource
    {
        public string id;

        int liveid = 0;

        public override void EditDraw(EditDrawer ed)
        {
            id = ed.TextFieldPick("Timer", id, "data_t", GUILayout.MaxWidth(150.0f));
        }



        public override void PrepareFS(GameAgent ga)
        {
            GameAgentData gad;
            if (ga.TryGetData(out gad))
            {
                liveid = gad.GetTimerId(id);
            }
            else
            {
                liveid = -1;
            }
        }
        public override float GetValue(GameAgent ga)
        {
            GameAgentData gad;
            if (ga.TryGetData(out gad))
            {
                return gad.GetTimer(liveid);
            }
            return 0.0f;
        }

        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentData gad;
            if (ga.TryGetData(out gad))
            {
                gad.SetTimer(liveid, value);
            }
        }
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.TimerId);
            w.AddInt(0);
            w.AddString(id);
        }
        static public FSTimer ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSTimer { id = r.GetNextString() };
        }
    }


    /* 
     * Returns 0 or 1 with various controller inputs
     */
    public class FSInput : FloatSource
    {
        /// <summary>
        /// Only the first entry of the controls' LastBuffer is read. ctrlX, ctrlXRaw and ctrlY
        /// return axis values, while each button member returns 1 or 0.
        /// </summary>
        public enum CheckInput
        {
            ctrlX,
            ctrlXRaw,
            ctrlY,
            attack,
            strong,
            special,
            jump,
            defend,
            fun,
            grabmacro
        }
        /// <summary>
        /// The selected input, saved as its enum int.
        /// </summary>
        public CheckInput input;
        public override float GetValue(GameAgent ga)
        {
            GameAgentControls gac;
            if (!ga.TryGetControls(out gac))
            {
                return 0.0f;
            }
            // An empty buffer, or an input value outside the enum, falls through to 0.
            if (gac.LastBuffer.Length > 0)
            {
                GameInputFrame gif = gac.LastBuffer[0];
                switch (input)
                {
                    case CheckInput.ctrlX:
                        GameAgentMovement gam;
                        if (!ga.TryGetMovement(out gam))
                        {
                            return 0.0f;
                        }

                        // Multiplying by ForwardDir ties the axis to the agent's facing: with
                        // Horizontal at -0.8 and ForwardDir at -1 the result is 0.8. With no
                        // movement component this case returns 0, although ctrlXRaw would still
                        // report the axis.
                        return gif.state.Horizontal * gam.ForwardDir;
                    case CheckInput.ctrlXRaw:
                        return gif.state.Horizontal;
                    case CheckInput.ctrlY:
                        return gif.state.Vertical;
                    case CheckInput.attack:
                        // A button counts while it is down or held: every state above UP.
                        if (gif.state.attack > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                    case CheckInput.strong:
                        if (gif.state.strong > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                    case CheckInput.special:
                        if (gif.state.special > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                    case CheckInput.jump:
                        if (gif.state.jump > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                    case CheckInput.defend:
                        if (gif.state.defend > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                    case CheckInput.fun:
                        if (gif.state.fun > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                    case CheckInput.grabmacro:
                        if (gif.state.grabmacro > GameInputState.btnState.UP)
                        {
                            return 1.0f;
                        }
                        return 0.0f;
                }
            }
            return 0.0f;
        }
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.InputId);
            w.AddInt(0);
            // The payload is the CheckInput value as an int, so its member order is part of the
            // saved format.
            w.AddInt((int)input);
        }
        static public FSInput ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSInput { input = (CheckInput)r.GetNextInt() };
        }
        public override void EditDraw(EditDrawer ed)
        {
            input = (CheckInput)ed.EnumPopup("Read Input", input, GUILayout.MaxWidth(100.0f));
        }
    }

    public class FSOnHit : FloatSource
    {
        /// <summary>
        /// WriteSerial stores these explicit values, so they, not the declaration order, identify
        /// each parameter in saved data. They cover 0 to 12 with no gaps or repeats.
        /// </summary>
        public enum OnHitParam
        {
            //vector3
            hitpos_x = 0,
            hitpos_y = 1,
            hitpos_z = 2,
            //bool
            hitwasinvincible = 3,
            //bool
            hitwasblock = 4,
            //bool
            hitwellblocked = 6,
            //bool
            hitperfectblocked = 7,
            //float
            hurtdamage = 5,
            //float
            hurtknockback = 12,
            //float
            hitdamage = 9,
            //bool
            hurtwellblocked = 11,
            //bool
            hurtperfectblocked = 8,
            //atktype used, treated as float representation of atk type
            hurtattacktype = 10,
        }
        /// <summary>
        /// Parameter that both GetValue and SetValue act on.
        /// </summary>
        public OnHitParam param;

        /// <summary>
        /// Bool results come back as 1 or 0, float results as stored, and hurtattacktype as the
        /// enum's integer value. An agent with no combat component yields 0.
        /// </summary>
        public override float GetValue(GameAgent ga)
        {

            GameAgentCombat gacom;
            if (!ga.TryGetCombat(out gacom))
            {
                return 0.0f;
            }
            switch (param)
            {
                case OnHitParam.hitpos_x:
                    return gacom.onhit_lastHitPositionRelativeToPos.x;
                case OnHitParam.hitpos_y:
                    return gacom.onhit_lastHitPositionRelativeToPos.y;
                case OnHitParam.hitpos_z:
                    return gacom.onhit_lastHitPositionRelativeToPos.z;
                case OnHitParam.hitwasinvincible:
                    if (!gacom.onhit_lastHitInvincible)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case OnHitParam.hitwasblock:
                    if (!gacom.onhit_lastHitBlock)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case OnHitParam.hitwellblocked:
                    if (!gacom.onhit_lastHitWellBlocked)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case OnHitParam.hitperfectblocked:
                    if (!gacom.onhit_lastHitPerfectBlocked)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case OnHitParam.hurtdamage:
                    return gacom.onhit_lastHurtDamage;
                case OnHitParam.hurtknockback:
                    return gacom.onhit_lastHurtKnockback;
                case OnHitParam.hitdamage:
                    return gacom.onhit_lastHitDamage;
                case OnHitParam.hurtwellblocked:
                    if (!gacom.onhit_lastHurtWellBlock)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case OnHitParam.hurtperfectblocked:
                    if (!gacom.onhit_lastHurtPerfectBlock)
                    {
                        return 0.0f;
                    }
                    return 1.0f;
                case OnHitParam.hurtattacktype:
                    // The int is widened to float by the return.
                    return (int)gacom.onhit_lastHurtAttackType;
            }
            return 0.0f;
        }
        /// <summary>
        /// Mirrors GetValue and does nothing without a combat component. Floats are stored
        /// directly, and bools become true only for values above 0, so 0.5 sets true while 0 or -1
        /// sets false.
        /// </summary>
        public override void SetValue(float value, GameAgent ga)
        {

            GameAgentCombat gacom;
            if (!ga.TryGetCombat(out gacom))
            {
                return;
            }
            switch (param)
            {
                case OnHitParam.hitpos_x:
                    gacom.onhit_lastHitPositionRelativeToPos.x = value;
                    break;
                case OnHitParam.hitpos_y:
                    gacom.onhit_lastHitPositionRelativeToPos.y = value;
                    break;
                case OnHitParam.hitpos_z:
                    gacom.onhit_lastHitPositionRelativeToPos.z = value;
                    break;
                case OnHitParam.hitwasinvincible:
                    gacom.onhit_lastHitInvincible = (value > 0.0f);
                    break;
                case OnHitParam.hitwasblock:
                    gacom.onhit_lastHitBlock = (value > 0.0f);
                    break;
                case OnHitParam.hitwellblocked:
                    gacom.onhit_lastHitWellBlocked = (value > 0.0f);
                    break;
                case OnHitParam.hitperfectblocked:
                    gacom.onhit_lastHitPerfectBlocked = (value > 0.0f);
                    break;
                case OnHitParam.hurtdamage:
                    gacom.onhit_lastHurtDamage = value;
                    break;
                case OnHitParam.hurtknockback:
                    gacom.onhit_lastHurtKnockback = value;
                    break;
                case OnHitParam.hitdamage:
                    gacom.onhit_lastHitDamage = value;
                    break;
                case OnHitParam.hurtwellblocked:
                    gacom.onhit_lastHurtWellBlock = (value > 0.0f);
                    break;
                case OnHitParam.hurtperfectblocked:
                    gacom.onhit_lastHurtPerfectBlock = (value > 0.0f);
                    break;
                case OnHitParam.hurtattacktype:
                    // Rounds to the nearest int before casting, so a script value of 2.6 stores
                    // attack type 3 instead of truncating to 2.
                    gacom.onhit_lastHurtAttackType = (AtkProp.AtkType)Mathf.RoundToInt(value);
                    break;
            }
            return;
        }
        /// <summary>
        /// Lays the label and the enum popup on one row.
        /// </summary>
        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0.0f, (Rect r) =>
            {
                GUILayout.Label("OnHit parameter");
                param = (OnHitParam)ed.EnumPopup(param);
            });
        }
        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.OnHitId);
            w.AddInt(0);
            // param is saved as its explicit enum number, so hurtknockback is written as 12.
            w.AddInt((int)param);
        }
        static public FSOnHit ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSOnHit { param = (OnHitParam)r.GetNextInt() };
        }
    }
}

using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// One step of a move: prepared once per agent, then run by the move's timeline or by whatever
    /// registered it. The base does nothing and is the placeholder for an empty slot.
    /// </summary>
    public class StateAction
    {
        /// <summary>
        /// Written as the second int by the actions whose format follows the shared version.
        /// </summary>
        public const int version = 0;

        public virtual void PrepareAction(GameAgent ga)
        {
        }

        public virtual void Happen(GameAgent ga)
        {
        }

        public virtual void EditDraw(EditDrawer ed)
        {
        }

        /// <summary>
        /// Record layout shared by every action: type tag, version, then the payload.
        /// </summary>
        public virtual void WriteSerial(Writer w)
        {
            w.AddInt(0);
            w.AddInt(version);
        }

        static StateAction ReadSerialBase(Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new StateAction();
        }

        /// <summary>
        /// The tag is peeked, so the chosen reader consumes it itself.
        /// </summary>
        public static StateAction ReadSerial(Reader r)
        {
            int id = r.PeekNextInt();
            switch (id)
            {
                case 0: return ReadSerialBase(r);
                case 1: return SAStateCancel.ReadSerial(r);
                case 2: return SASetFloat.ReadSerial(r);
                case 5: return SAStandardInput.ReadSerial(r);
                case 7: return SADeactivateInputAction.ReadSerial(r);
                case 8: return SAAddInputEventFromFrame.ReadSerial(r);
                case 10: return SACustomCall.ReadSerial(r);
                case 12: return SAOrderSensitive.ReadSerial(r);
                case 13: return SAProxyMove.ReadSerial(r);
                case 14: return SACheckThing.ReadSerial(r);
                case 15: return SAActiveAction.ReadSerial(r);
                case 16: return SADeactivateAction.ReadSerial(r);
                case 18: return SAOnBounce.ReadSerial(r);
                case 19: return SAOnLeaveEdge.ReadSerial(r);
                case 20: return SAOnStoppedAtEdge.ReadSerial(r);
                case 21: return SAOnLand.ReadSerial(r);
                case 22: return SAOnCancel.ReadSerial(r);
                case (int)SAType.ALTER_MOVE_VEL: return SAAlterMoveVel.ReadSerial(r);
                case (int)SAType.FIND_FLOOR: return SAFindFloor.ReadSerial(r);
                case (int)SAType.TIMED_ACTION: return SATimedAction.ReadSerial(r);
                case (int)SAType.TIMING_TWEAK: return SATimingTweak.ReadSerial(r);
                case (int)SAType.MAP_ANIMATION: return SAMapAnimation.ReadSerial(r);
                case 31: return SAManipHurtBox.ReadSerial(r);
                case 34: return SASpawnAgent.ReadSerial(r);
                case 35: return SALocalFX.ReadSerial(r);
                case 38: return SAPlaySFX.ReadSerial(r);
                case (int)StateActionSerial.SA_CONFIGHITBOX: return SAConfigHitbox.ReadSerial(r);
                case (int)StateActionSerial.SA_SETHITBOXCOUNT: return SASetHitboxCount.ReadSerial(r);
                case (int)StateActionSerial.SA_UPHITBOXES: return SAUpdateHitboxes.ReadSerial(r);
                case (int)StateActionSerial.SA_SNAPANIMWEIGHTS: return SASnapAnimWeights.ReadSerial(r);
                case (int)StateActionSerial.SA_REFRESHATTACK: return SARefreshAttack.ReadSerial(r);
                case (int)StateActionSerial.SA_SAMPLEANIM: return SASampleAnim.ReadSerial(r);
                case (int)StateActionSerial.SA_MANIPHITBOXES: return SAManipHitBox.ReadSerial(r);
                case (int)StateActionSerial.SA_ENDATTACK: return SAEndAttack.ReadSerial(r);
                case (int)StateActionSerial.SA_SETATKPROP: return SASetAtkProp.ReadSerial(r);
                case 48: return SAEventKO.ReadSerial(r);
                case 49: return SAEventKOGrabbed.ReadSerial(r);
                case 51: return SAResetOnHits.ReadSerial(r);
                case 52: return SAOnHit.ReadSerial(r);
                case 53: return SAFastForwardState.ReadSerial(r);
                case 58: return SASetStagePart.ReadSerial(r);
                case 59: return SASetStagePartsDefault.ReadSerial(r);
                case 60: return SAJump.ReadSerial(r);
                case 61: return SAStopJump.ReadSerial(r);
                case 63: return SALeaveGround.ReadSerial(r);
                case 64: return SAUnHogEdge.ReadSerial(r);
                case 68: return SACameraPunch.ReadSerial(r);
                case 69: return SASpawnAgent2.ReadSerial(r);
                case 70: return SAManipDecorChain.ReadSerial(r);
                case 73: return SAForceExtraInputCheck.ReadSerial(r);
                case (int)StateActionType.HURT_GRABBED: return SAHurtGrabbed.ReadSerial(r);
                case (int)StateActionType.LAUNCH_GRABBED: return SALaunchGrabbed.ReadSerial(r);
                case (int)StateActionType.LAUNCH_GRABBED_CUSTOM: return SALaunchGrabbedCustom.ReadSerial(r);
                case (int)StateActionType.STATE_CANCEL_GRABBED: return SAStateCancelGrabbed.ReadSerial(r);
                case (int)StateActionType.END_GRAB: return SAEndGrab.ReadSerial(r);
                case (int)StateActionType.GRAB_NOTIFY_ESCAPE: return SAGrabNotifyEscape.ReadSerial(r);
                case (int)StateActionType.IGNORE_GRABBED: return SAIgnoreGrabbed.ReadSerial(r);
                case (int)StateActionType.SET_COMMAND_GRAB: return SASetCommandGrab.ReadSerial(r);
                case (int)StateActionType.SPAWN_FX: return SASpawnFX.ReadSerial(r);
                case (int)StateActionType.SET_HITBOX_FX: return SASetHitboxFX.ReadSerial(r);
                case (int)StateActionType.SET_HITBOX_SFX: return SASetHitboxSFX.ReadSerial(r);
                case (int)StateActionType.UPDATE_HURTBOXES: return SAUpdateHurtboxes.ReadSerial(r);
                case (int)StateActionType.SETUP_HURTBOXES: return SASetupHurtboxes.ReadSerial(r);
                // An unknown tag is logged, then read as an empty action: tag and version only.
                default:
                    Debug.LogError("Unimplemented StateAction serialization for id: " + id);
                    return ReadSerialBase(r);
            }
        }
    }

    /// <summary>
    /// Tags of the hitbox and attack actions. The tags of all actions share one number space, so
    /// every value here is one that no other action writes; never renumber.
    /// </summary>
    public enum StateActionSerial
    {
        SA_CONFIGHITBOX = 39,
        SA_SETHITBOXCOUNT = 40,
        SA_UPHITBOXES = 41,
        SA_SNAPANIMWEIGHTS = 42,
        SA_REFRESHATTACK = 43,
        SA_SAMPLEANIM = 44,
        SA_MANIPHITBOXES = 45,
        SA_ENDATTACK = 46,
        SA_SETATKPROP = 47
    }

    /// <summary>
    /// Tags of the grab, effect and hurtbox actions (same number space as StateActionSerial).
    /// </summary>
    public enum StateActionType
    {
        HURT_GRABBED = 74,
        LAUNCH_GRABBED = 75,
        LAUNCH_GRABBED_CUSTOM = 76,
        STATE_CANCEL_GRABBED = 77,
        END_GRAB = 78,
        GRAB_NOTIFY_ESCAPE = 79,
        IGNORE_GRABBED = 80,
        SET_COMMAND_GRAB = 81,
        SPAWN_FX = 82,
        SET_HITBOX_FX = 83,
        SET_HITBOX_SFX = 84,
        UPDATE_HURTBOXES = 85,
        SETUP_HURTBOXES = 86
    }

    /// <summary>
    /// Tags of the movement and timing actions (same number space as StateActionSerial).
    /// </summary>
    public enum SAType
    {
        ALTER_MOVE_VEL = 23,
        FIND_FLOOR = 24,
        TIMED_ACTION = 25,
        TIMING_TWEAK = 26,
        MAP_ANIMATION = 27
    }
}

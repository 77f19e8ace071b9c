/*
 * Exposes one movement value of a GameAgent, chosen by attr, as a float that can be read and, for
 * most attributes, written. Values come from three places on the movement component: live velocity
 * and facing, the liveconfig settings, and MovementState with its config and current parent
 * (angle, solidity, order_added). GetValue and SetValue each fetch the component first; when it is
 * absent they return 0 or do nothing. Flags read as 1 or 0 and are written as value > 0. The
 * choice is saved as three ints by WriteSerial, read back by ReadSerial and picked in the editor
 * by EditDraw.
 */
using System;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    public class FSMovement : FloatSource
    {
        /// <summary>
        /// Selects the single value this instance reads and writes; it is the only state the class
        /// holds and the only thing that is saved.
        /// </summary>
        public FSMovement.Attributes attr;

        /// <summary>
        /// Reads back the record that WriteSerial produces. The two leading ints are skipped
        /// without being compared to 7 and 0, and the third is cast to Attributes, so any number
        /// without a member falls to the default cases.
        /// </summary>
        public static FSMovement ReadSerial(Reader r)
        {
            // Next of each category. Ignore category key atm
            r.GetNextInt();

            // String key
            r.GetNextInt();

            FSMovement fs = new FSMovement();
            fs.attr = (FSMovement.Attributes)r.GetNextInt();

            return fs;
        }

        public override void WriteSerial(Writer w)
        {
            // The leading 7 differs from the 3 and 8 that the attack and combat sources write, so
            // all three share one layout but not the first int.
            w.AddInt(7);
            w.AddInt(0);
            w.AddInt((int)this.attr);
        }

        public override void EditDraw(EditDrawer ed)
        {
            // The popup's result replaces attr each time this runs; the label and the 150 width
            // cap only affect how the editor shows it.
            this.attr = (FSMovement.Attributes)ed.EnumPopup("Movement", this.attr, new GUILayoutOption[]
            {
                GUILayout.MaxWidth(150f)
            });
        }

        /// <summary>
        /// A switch on attr picks one source per attribute. Cases match by enum number, so their
        /// order here does not need to follow the enum.
        /// </summary>
        public override float GetValue(GameAgent ga)
        {
            GameAgentMovement gameAgentMovement;
            // Without a movement component there is nothing to read, so every attribute, flag or
            // number, reports 0.
            if (!ga.TryGetMovement(out gameAgentMovement))
            {
                return 0f;
            }
            switch (this.attr)
            {
                // Multiplying by ForwardDir turns the stored x speed into speed along the facing.
                // With ForwardDir -1 and moveVel.x -3, this reads 3, while vel_X_raw reads -3.
                case FSMovement.Attributes.vel_X:
                    return gameAgentMovement.moveVel.x * gameAgentMovement.ForwardDir;
                // The stored x without the ForwardDir factor.
                case FSMovement.Attributes.vel_X_raw:
                    return gameAgentMovement.moveVel.x;
                // The y speed has no facing variant; it is read and written without ForwardDir.
                case FSMovement.Attributes.vel_Y:
                    return gameAgentMovement.moveVel.y;
                // Returned as it is; SetValue passes a written value to SetDirection instead of
                // storing it.
                case FSMovement.Attributes.direction:
                    return gameAgentMovement.ForwardDir;
                // Comes from MovementState rather than liveconfig, so it reflects the current
                // contact state; writing it can only clear it.
                case FSMovement.Attributes.grounded:
                    if (!gameAgentMovement.MovementState.grounded)
                    {
                        return 0f;
                    }
                    return 1f;
                // Both last_move values come from LastFrameMovement and have no SetValue case, so
                // writes to them are dropped. Unlike vel_X, there is no facing-relative X variant.
                case FSMovement.Attributes.last_move_X_raw:
                    return gameAgentMovement.LastFrameMovement.x;
                case FSMovement.Attributes.last_move_Y:
                    return gameAgentMovement.LastFrameMovement.y;
                // The cases from increaseMoveDT through disableSink read liveconfig: flags become
                // 1 or 0 and numeric settings pass through unchanged.
                case FSMovement.Attributes.increaseMoveDT:
                    return gameAgentMovement.liveconfig.increaseMoveDT;
                case FSMovement.Attributes.increaseMoveDTFalloff:
                    return gameAgentMovement.liveconfig.increaseMoveDTFalloff;
                case FSMovement.Attributes.allowCtrl:
                    return gameAgentMovement.liveconfig.allowCtrl;
                case FSMovement.Attributes.rootPosReset:
                    if (!gameAgentMovement.liveconfig.rootPosReset)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.forceNextFloorCheck:
                    if (!gameAgentMovement.liveconfig.forceNextFloorCheck)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.checkFloorFromMid:
                    if (!gameAgentMovement.liveconfig.checkFloorFromMid)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.extendFloorCheckToMid:
                    if (!gameAgentMovement.liveconfig.extendFloorCheckToMid)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.checkFloorThickness:
                    return gameAgentMovement.liveconfig.checkFloorThickness;
                // fallSpeed and fallSpeedMultiplier are separate settings, each read on its own;
                // this source never combines them.
                case FSMovement.Attributes.fallSpeed:
                    return gameAgentMovement.liveconfig.fallSpeed;
                case FSMovement.Attributes.fallSpeedMultiplier:
                    return gameAgentMovement.liveconfig.fallSpeedMultiplier;
                case FSMovement.Attributes.gravity:
                    return gameAgentMovement.liveconfig.gravity;
                case FSMovement.Attributes.antigravity:
                    return gameAgentMovement.liveconfig.antigravity;
                // Floor and air settings come in parallel sets (Friction, Acc, Dec, Brake, Speed,
                // Decay), and each is read straight from liveconfig.
                case FSMovement.Attributes.floorFriction:
                    return gameAgentMovement.liveconfig.floorFriction;
                case FSMovement.Attributes.floorAcc:
                    return gameAgentMovement.liveconfig.floorAcc;
                case FSMovement.Attributes.floorDec:
                    return gameAgentMovement.liveconfig.floorDec;
                case FSMovement.Attributes.floorBrake:
                    return gameAgentMovement.liveconfig.floorBrake;
                case FSMovement.Attributes.floorSpeed:
                    return gameAgentMovement.liveconfig.floorSpeed;
                case FSMovement.Attributes.floorDecay:
                    return gameAgentMovement.liveconfig.floorDecay;
                case FSMovement.Attributes.airFriction:
                    return gameAgentMovement.liveconfig.airFriction;
                case FSMovement.Attributes.airAcc:
                    return gameAgentMovement.liveconfig.airAcc;
                case FSMovement.Attributes.airDec:
                    return gameAgentMovement.liveconfig.airDec;
                case FSMovement.Attributes.airBrake:
                    return gameAgentMovement.liveconfig.airBrake;
                case FSMovement.Attributes.airSpeed:
                    return gameAgentMovement.liveconfig.airSpeed;
                case FSMovement.Attributes.airDecay:
                    return gameAgentMovement.liveconfig.airDecay;
                case FSMovement.Attributes.xSpeedMultiplier:
                    return gameAgentMovement.liveconfig.xSpeedMultiplier;
                // The root motion multiplier is split into separate X and Y attributes so that
                // each component fits in one float.
                case FSMovement.Attributes.rootMotionMult_X:
                    return gameAgentMovement.liveconfig.rootMotionMult.x;
                case FSMovement.Attributes.rootMotionMult_Y:
                    return gameAgentMovement.liveconfig.rootMotionMult.y;
                case FSMovement.Attributes.resizeCollision:
                    if (!gameAgentMovement.liveconfig.resizeCollision)
                    {
                        return 0f;
                    }
                    return 1f;
                // The collision size settings pass through unchanged; resizeCollision above is the
                // only flag in this group.
                case FSMovement.Attributes.minColH:
                    return gameAgentMovement.liveconfig.minColH;
                case FSMovement.Attributes.minColW:
                    return gameAgentMovement.liveconfig.minColW;
                case FSMovement.Attributes.extendBottom:
                    return gameAgentMovement.liveconfig.extendBottom;
                case FSMovement.Attributes.bottomCollisionWorldPos:
                    if (!gameAgentMovement.liveconfig.bottomCollisionWorldPos)
                    {
                        return 0f;
                    }
                    return 1f;
                // crowdPushing and crowdPushingFromLedge are flags, while the radius, weight and
                // maximum distance per frame are plain floats.
                case FSMovement.Attributes.crowdPushing:
                    if (!gameAgentMovement.liveconfig.crowdPushing)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.crowdPushRadius:
                    return gameAgentMovement.liveconfig.crowdPushRadius;
                case FSMovement.Attributes.crowdPushWeight:
                    return gameAgentMovement.liveconfig.crowdPushWeight;
                case FSMovement.Attributes.crowdPushMaxDistPerFrame:
                    return gameAgentMovement.liveconfig.crowdPushMaxDistPerFrame;
                case FSMovement.Attributes.crowdPushingFromLedge:
                    if (!gameAgentMovement.liveconfig.crowdPushingFromLedge)
                    {
                        return 0f;
                    }
                    return 1f;
                // grabEdge is a flag; its four extents are floats read as stored.
                case FSMovement.Attributes.grabEdge:
                    if (!gameAgentMovement.liveconfig.grabEdge)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.grabEdgeExtendFwd:
                    return gameAgentMovement.liveconfig.grabEdgeExtendFwd;
                case FSMovement.Attributes.grabEdgeExtendBack:
                    return gameAgentMovement.liveconfig.grabEdgeExtendBack;
                case FSMovement.Attributes.grabEdgeExtendUp:
                    return gameAgentMovement.liveconfig.grabEdgeExtendUp;
                case FSMovement.Attributes.grabEdgeExtendDown:
                    return gameAgentMovement.liveconfig.grabEdgeExtendDown;
                // The three disable settings are separate liveconfig bools, each reported as 1 or
                // 0.
                case FSMovement.Attributes.disableMovement:
                    if (!gameAgentMovement.liveconfig.disableMovement)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.disableCollision:
                    if (!gameAgentMovement.liveconfig.disableCollision)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.disableSink:
                    if (!gameAgentMovement.liveconfig.disableSink)
                    {
                        return 0f;
                    }
                    return 1f;
                // The cases from getParented through simpleRadius read MovementState.config
                // instead of liveconfig, and SetValue writes back to that same config.
                case FSMovement.Attributes.getParented:
                    if (!gameAgentMovement.MovementState.config.getParented)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.leaveEdges:
                    if (!gameAgentMovement.MovementState.config.leaveEdges)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.fallThrough:
                    if (!gameAgentMovement.MovementState.config.fallThrough)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.passThrough:
                    if (!gameAgentMovement.MovementState.config.passThrough)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.ignoreMovingStage:
                    if (!gameAgentMovement.MovementState.config.ignoreMovingStage)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.bounce:
                    if (!gameAgentMovement.MovementState.config.bounce)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.stop:
                    if (!gameAgentMovement.MovementState.config.stop)
                    {
                        return 0f;
                    }
                    return 1f;
                case FSMovement.Attributes.leaveParent:
                    if (!gameAgentMovement.MovementState.config.leaveParent)
                    {
                        return 0f;
                    }
                    return 1f;
                // inheritParentVel and leaveEdgeRestrict are floats and are returned unchanged,
                // unlike the flags around them.
                case FSMovement.Attributes.inheritParentVel:
                    return gameAgentMovement.MovementState.config.inheritParentVel;
                case FSMovement.Attributes.leaveEdgeRestrict:
                    return gameAgentMovement.MovementState.config.leaveEdgeRestrict;
                case FSMovement.Attributes.simpleFreeMovement:
                    if (!gameAgentMovement.MovementState.config.simpleFreeMovement)
                    {
                        return 0f;
                    }
                    return 1f;
                // A float in config, returned unchanged.
                case FSMovement.Attributes.simpleRadius:
                    return gameAgentMovement.MovementState.config.simpleRadius;
                // Reads the parent's angle only while the parent is Active; with no active parent
                // the tilt reads 0, so a reading of 0 does not by itself show that the agent is on
                // a parent.
                case FSMovement.Attributes.floorTilt:
                    if (!gameAgentMovement.MovementState.parent.Active)
                    {
                        return 0f;
                    }
                    return gameAgentMovement.MovementState.parent.angle;
                // Gives 1 only for an active parent whose solidity is not FALL; both no active
                // parent and a FALL parent give 0.
                case FSMovement.Attributes.solidGround:
                    if (!gameAgentMovement.MovementState.parent.Active)
                    {
                        return 0f;
                    }
                    if (gameAgentMovement.MovementState.parent.Solid == StageLine.Solidity.FALL)
                    {
                        return 0f;
                    }
                    return 1f;
                // Splits atRatio at 0.5: above gives 1, anything else gives -1. Because the test
                // is a negated comparison, exactly 0.5 and NaN both land on -1. The parent's
                // Active state is not checked here.
                case FSMovement.Attributes.closestParentEdge:
                    if (!(gameAgentMovement.MovementState.atRatio > 0.5f))
                    {
                        return -1f;
                    }
                    return 1f;
                // Read from the parent without the Active check that floorTilt and solidGround
                // use, so it returns whatever order_added holds even when the parent is not
                // active.
                case FSMovement.Attributes.parentOrderAdded:
                    return (float)gameAgentMovement.MovementState.parent.order_added;
                // Also reached by an attr read from data with no matching member.
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Writes the float into the value that attr names, using the same sources as GetValue. A
        /// flag becomes true for any value above 0, so 0.01 counts and 0 or -1 does not. The
        /// readout-only attributes (last_move_X_raw, last_move_Y, floorTilt, solidGround,
        /// closestParentEdge and parentOrderAdded) have no case here and are ignored.
        /// </summary>
        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentMovement gameAgentMovement;
            if (!ga.TryGetMovement(out gameAgentMovement))
            {
                return;
            }
            switch (this.attr)
            {
                case FSMovement.Attributes.vel_X:
                    // The inverse of the vel_X read: with ForwardDir -1, writing 3 stores -3,
                    // which reads back as 3. The round trip holds only while ForwardDir is 1 or
                    // -1, since the read gives value times ForwardDir squared.
                    gameAgentMovement.moveVel.x = value * gameAgentMovement.ForwardDir;
                    return;
                case FSMovement.Attributes.vel_X_raw:
                    gameAgentMovement.moveVel.x = value;
                    return;
                case FSMovement.Attributes.vel_Y:
                    gameAgentMovement.moveVel.y = value;
                    return;
                case FSMovement.Attributes.direction:
                    // Handed to SetDirection instead of being stored, so that method decides how
                    // the float becomes a facing; GetValue then reports ForwardDir.
                    gameAgentMovement.SetDirection(value);
                    return;
                case FSMovement.Attributes.grounded:
                    // Only ungrounding is possible: LeaveParent runs when the agent is grounded
                    // and the value is 0 or less. A positive value, or any value while the agent
                    // is not grounded, changes nothing.
                    if (gameAgentMovement.MovementState.grounded && value <= 0f)
                    {
                        gameAgentMovement.LeaveParent();
                    }
                    return;
                case FSMovement.Attributes.increaseMoveDT:
                    // The liveconfig writes below store the float as given, with no clamping, so a
                    // negative speed or friction is kept.
                    gameAgentMovement.liveconfig.increaseMoveDT = value;
                    return;
                case FSMovement.Attributes.increaseMoveDTFalloff:
                    gameAgentMovement.liveconfig.increaseMoveDTFalloff = value;
                    return;
                case FSMovement.Attributes.allowCtrl:
                    // allowCtrl is a float rather than a flag, so 0.5 is stored as 0.5 instead of
                    // becoming true.
                    gameAgentMovement.liveconfig.allowCtrl = value;
                    return;
                case FSMovement.Attributes.rootPosReset:
                    // Flag writes use value > 0, so the 1 and 0 that GetValue returns restore the
                    // flag exactly.
                    gameAgentMovement.liveconfig.rootPosReset = (value > 0f);
                    return;
                case FSMovement.Attributes.forceNextFloorCheck:
                    gameAgentMovement.liveconfig.forceNextFloorCheck = (value > 0f);
                    return;
                case FSMovement.Attributes.checkFloorFromMid:
                    gameAgentMovement.liveconfig.checkFloorFromMid = (value > 0f);
                    return;
                case FSMovement.Attributes.extendFloorCheckToMid:
                    gameAgentMovement.liveconfig.extendFloorCheckToMid = (value > 0f);
                    return;
                case FSMovement.Attributes.checkFloorThickness:
                    gameAgentMovement.liveconfig.checkFloorThickness = value;
                    return;
                case FSMovement.Attributes.fallSpeed:
                    gameAgentMovement.liveconfig.fallSpeed = value;
                    return;
                case FSMovement.Attributes.fallSpeedMultiplier:
                    gameAgentMovement.liveconfig.fallSpeedMultiplier = value;
                    return;
                case FSMovement.Attributes.gravity:
                    gameAgentMovement.liveconfig.gravity = value;
                    return;
                case FSMovement.Attributes.antigravity:
                    gameAgentMovement.liveconfig.antigravity = value;
                    return;
                case FSMovement.Attributes.floorFriction:
                    gameAgentMovement.liveconfig.floorFriction = value;
                    return;
                case FSMovement.Attributes.floorAcc:
                    gameAgentMovement.liveconfig.floorAcc = value;
                    return;
                case FSMovement.Attributes.floorDec:
                    gameAgentMovement.liveconfig.floorDec = value;
                    return;
                case FSMovement.Attributes.floorBrake:
                    gameAgentMovement.liveconfig.floorBrake = value;
                    return;
                case FSMovement.Attributes.floorSpeed:
                    gameAgentMovement.liveconfig.floorSpeed = value;
                    return;
                case FSMovement.Attributes.floorDecay:
                    gameAgentMovement.liveconfig.floorDecay = value;
                    return;
                case FSMovement.Attributes.airFriction:
                    gameAgentMovement.liveconfig.airFriction = value;
                    return;
                case FSMovement.Attributes.airAcc:
                    gameAgentMovement.liveconfig.airAcc = value;
                    return;
                case FSMovement.Attributes.airDec:
                    gameAgentMovement.liveconfig.airDec = value;
                    return;
                case FSMovement.Attributes.airBrake:
                    gameAgentMovement.liveconfig.airBrake = value;
                    return;
                case FSMovement.Attributes.airSpeed:
                    gameAgentMovement.liveconfig.airSpeed = value;
                    return;
                case FSMovement.Attributes.airDecay:
                    gameAgentMovement.liveconfig.airDecay = value;
                    return;
                case FSMovement.Attributes.xSpeedMultiplier:
                    gameAgentMovement.liveconfig.xSpeedMultiplier = value;
                    return;
                case FSMovement.Attributes.rootMotionMult_X:
                    // rootMotionMult.x is assigned in place, so the Y component is left as it was.
                    gameAgentMovement.liveconfig.rootMotionMult.x = value;
                    return;
                case FSMovement.Attributes.rootMotionMult_Y:
                    gameAgentMovement.liveconfig.rootMotionMult.y = value;
                    return;
                case FSMovement.Attributes.resizeCollision:
                    gameAgentMovement.liveconfig.resizeCollision = (value > 0f);
                    return;
                case FSMovement.Attributes.minColH:
                    // minColH and minColW take the float as given; nothing here keeps them
                    // positive.
                    gameAgentMovement.liveconfig.minColH = value;
                    return;
                case FSMovement.Attributes.minColW:
                    gameAgentMovement.liveconfig.minColW = value;
                    return;
                case FSMovement.Attributes.extendBottom:
                    gameAgentMovement.liveconfig.extendBottom = value;
                    return;
                case FSMovement.Attributes.bottomCollisionWorldPos:
                    gameAgentMovement.liveconfig.bottomCollisionWorldPos = (value > 0f);
                    return;
                case FSMovement.Attributes.crowdPushing:
                    gameAgentMovement.liveconfig.crowdPushing = (value > 0f);
                    return;
                case FSMovement.Attributes.crowdPushRadius:
                    gameAgentMovement.liveconfig.crowdPushRadius = value;
                    return;
                case FSMovement.Attributes.crowdPushWeight:
                    gameAgentMovement.liveconfig.crowdPushWeight = value;
                    return;
                case FSMovement.Attributes.crowdPushMaxDistPerFrame:
                    gameAgentMovement.liveconfig.crowdPushMaxDistPerFrame = value;
                    return;
                case FSMovement.Attributes.crowdPushingFromLedge:
                    gameAgentMovement.liveconfig.crowdPushingFromLedge = (value > 0f);
                    return;
                case FSMovement.Attributes.grabEdge:
                    gameAgentMovement.liveconfig.grabEdge = (value > 0f);
                    return;
                case FSMovement.Attributes.grabEdgeExtendFwd:
                    gameAgentMovement.liveconfig.grabEdgeExtendFwd = value;
                    return;
                case FSMovement.Attributes.grabEdgeExtendBack:
                    gameAgentMovement.liveconfig.grabEdgeExtendBack = value;
                    return;
                case FSMovement.Attributes.grabEdgeExtendUp:
                    gameAgentMovement.liveconfig.grabEdgeExtendUp = value;
                    return;
                case FSMovement.Attributes.grabEdgeExtendDown:
                    gameAgentMovement.liveconfig.grabEdgeExtendDown = value;
                    return;
                case FSMovement.Attributes.disableMovement:
                    gameAgentMovement.liveconfig.disableMovement = (value > 0f);
                    return;
                case FSMovement.Attributes.disableCollision:
                    gameAgentMovement.liveconfig.disableCollision = (value > 0f);
                    return;
                case FSMovement.Attributes.disableSink:
                    gameAgentMovement.liveconfig.disableSink = (value > 0f);
                    return;
                case FSMovement.Attributes.getParented:
                    // The same threshold applies to the MovementState.config flags below, while
                    // its float settings inheritParentVel, leaveEdgeRestrict and simpleRadius are
                    // stored unchanged.
                    gameAgentMovement.MovementState.config.getParented = (value > 0f);
                    return;
                case FSMovement.Attributes.leaveEdges:
                    gameAgentMovement.MovementState.config.leaveEdges = (value > 0f);
                    return;
                case FSMovement.Attributes.fallThrough:
                    gameAgentMovement.MovementState.config.fallThrough = (value > 0f);
                    return;
                case FSMovement.Attributes.passThrough:
                    gameAgentMovement.MovementState.config.passThrough = (value > 0f);
                    return;
                case FSMovement.Attributes.ignoreMovingStage:
                    gameAgentMovement.MovementState.config.ignoreMovingStage = (value > 0f);
                    return;
                case FSMovement.Attributes.bounce:
                    gameAgentMovement.MovementState.config.bounce = (value > 0f);
                    return;
                case FSMovement.Attributes.stop:
                    gameAgentMovement.MovementState.config.stop = (value > 0f);
                    return;
                case FSMovement.Attributes.leaveParent:
                    gameAgentMovement.MovementState.config.leaveParent = (value > 0f);
                    return;
                case FSMovement.Attributes.inheritParentVel:
                    // A float in config, so a partial value such as 0.5 is kept.
                    gameAgentMovement.MovementState.config.inheritParentVel = value;
                    return;
                case FSMovement.Attributes.leaveEdgeRestrict:
                    gameAgentMovement.MovementState.config.leaveEdgeRestrict = value;
                    return;
                case FSMovement.Attributes.simpleFreeMovement:
                    gameAgentMovement.MovementState.config.simpleFreeMovement = (value > 0f);
                    return;
                case FSMovement.Attributes.simpleRadius:
                    gameAgentMovement.MovementState.config.simpleRadius = value;
                    return;
                // Reached by the readout-only attributes and by any unknown number, which leaves
                // the agent unchanged.
                default:
                    return;
            }
        }

        /// <summary>
        /// WriteSerial saves each member by its number, so members are grouped by topic while each
        /// keeps a fixed value. The numbers 0 to 67 are all taken, so a new member needs a fresh
        /// number such as 68 for saved data to keep its meaning.
        /// </summary>
        public enum Attributes
        {
            vel_X,
            vel_X_raw,
            vel_Y,
            direction,
            /// <summary>
            /// A member without an explicit number takes the previous number plus one, so
            /// last_move_Y is 51 because last_move_X_raw is 50.
            /// </summary>
            grounded = 36,
            closestParentEdge = 60,
            last_move_X_raw = 50,
            last_move_Y,

            /// <summary>
            /// increaseMoveDT through checkFloorFromMid get 4 to 9 implicitly, so inserting a
            /// member inside such a run would renumber every later member of the run.
            /// </summary>
            increaseMoveDT = 4,
            increaseMoveDTFalloff,
            allowCtrl,
            rootPosReset,
            forceNextFloorCheck,
            checkFloorFromMid,
            extendFloorCheckToMid = 58,
            checkFloorThickness = 53,
            fallSpeed = 10,
            fallSpeedMultiplier = 44,
            gravity = 11,
            antigravity = 65,
            floorFriction = 12,
            floorAcc,
            floorDec = 61,
            floorBrake = 14,
            floorSpeed,
            floorDecay = 64,
            airFriction = 63,
            airAcc = 16,
            airDec = 62,
            airBrake = 17,
            airSpeed,
            airDecay,
            xSpeedMultiplier = 45,
            rootMotionMult_X = 20,
            rootMotionMult_Y,
            resizeCollision,
            minColH,
            minColW,
            extendBottom,
            bottomCollisionWorldPos = 57,
            crowdPushing = 37,
            crowdPushRadius,
            crowdPushWeight = 48,
            crowdPushMaxDistPerFrame = 52,
            crowdPushingFromLedge = 66,
            grabEdge = 39,
            grabEdgeExtendFwd,
            grabEdgeExtendBack,
            grabEdgeExtendUp,
            grabEdgeExtendDown,
            disableMovement = 56,
            disableCollision = 59,
            disableSink = 67,
            getParented = 26,
            leaveEdges,
            fallThrough,
            passThrough = 46,
            ignoreMovingStage = 29,
            bounce,
            stop,
            leaveParent,
            inheritParentVel,
            leaveEdgeRestrict = 47,
            simpleFreeMovement = 54,
            simpleRadius,
            /// <summary>
            /// floorTilt and solidGround are 34 and 35; together with closestParentEdge and
            /// parentOrderAdded, they describe only the current parent and can only be read.
            /// </summary>
            floorTilt = 34,
            solidGround,
            parentOrderAdded = 49
        }
    }
}

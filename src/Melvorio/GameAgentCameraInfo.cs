using System;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// added data about the agent that the camera maintains, 
    /// to not cause null refs etc when the cam is an attached
    /// agnet, and we don't want to move the game agent info 
    /// to the cam agent, cause the packets etc and sim will
    /// deal with a 4th attached agent there etc... so its a different object
    /// </summary>
    public class GameAgentCameraInfo : AttachedGameAgent
    {
        [SerializeField]
        Config baseconfig;

        [NonSerialized]
        public Config liveconfig = new Config();

        bool hasBones;
        GameAgentBones bones;

        bool hasMove;
        GameAgentMovement move;

        bool hasCombat;
        GameAgentCombat combat;

        bool hasTouchedGround = false;
        Vector2 lastPointGrounded;

        //---

        /// <summary>
        /// copy the state data for an agent
        /// which doesn't include prepare time stuff
        /// values changed from spawn/added directly in sim.spawn
        /// </summary>
        /// <param name="other"></param>
        public void CopyState(
            GameAgentCameraInfo other
        ) {
            // Only the live config and grounded tracking are copied. The cached component refs
            // stay those of this instance.
            liveconfig.CopyFrom(other.liveconfig);
            hasTouchedGround = other.hasTouchedGround;
            lastPointGrounded = other.lastPointGrounded;
        }

        //---

        /// <summary>
        /// propagte these flags
        /// to helper fn's so lookins cached
        /// </summary>
        public void Prepare()
        {
            // Looks up the components once and caches them, so GetCamExtents does not search for
            // them every frame.
            hasBones = agent.TryGetBones(out bones);
            hasMove = agent.TryGetMovement(out move);
            hasCombat = agent.TryGetCombat(out combat);

            if (hasBones) {
                // Seeds the grounded point before the first ground contact. hasTouchedGround stays
                // false until a grounded frame is seen, so this seed is not included in the box
                // yet.
                lastPointGrounded = bones.posBone.position;
            }

            // Resets to the serialized base config, so any live changes made before this are
            // dropped.
            ResetConfig();
            hasTouchedGround = false;
        }

        /// <summary>
        /// Drops the cached refs so that stale components are not read after teardown. Prepare must
        /// run again before GetCamExtents is used.
        /// </summary>
        public void DestroyCleanUp()
        {
            hasBones = false;
            bones = null;
            hasMove = false;
            move = null;
            hasCombat = false;
            combat = null;
        }

        //---

        /// <summary>
        /// set the config into live use
        /// </summary>
        public void ResetConfig()
        {
            // Copies field by field, so live edits never write back into baseconfig. A new Config
            // field has to be added to CopyFrom as well.
            liveconfig.CopyFrom(baseconfig);
        }

        public void ResetTrackLastGrounded()
        {
            if (hasBones) {
                lastPointGrounded = bones.posBone.position;
            }
            hasTouchedGround = false;
        }

        //---
        /// <summary>
        /// gets camera bounding box
        /// from what the agnet wants to show
        /// </summary>
        /// <returns></returns>
        public AABB2D GetCamExtents()
        {
            // Calling this also updates the grounded tracking state, so it has side effects and is
            // not a pure read.
            AABB2D camBox = AABB2D.Default;

            // watch the center of the character

            Vector2 agentCenter = Vector2.zero;
            // If there are no bones, the center stays at the origin and grounded tracking is
            // skipped.
            if (hasBones) {//guard the component

                agentCenter = bones.centerBone.position;

                // The grounded point is only refreshed while trackLastGrounded is on. If the
                // config turns it off, the stored point goes stale but is kept.
                if (
                    liveconfig.trackLastGrounded &&
                    hasMove &&
                    move.MovementState.grounded
                ) {
                    lastPointGrounded = bones.posBone.position;
                    hasTouchedGround = true;
                }
            }

            camBox.Include(agentCenter);
            camBox.
            Include(agentCenter
              + Vector2.one * liveconfig.centerRadius);
            camBox.
            Include(agentCenter
                + -Vector2.one * liveconfig.centerRadius);

            //now these override

            //up down left right is overestimaged to account for 
            //agent movement in many dirs etc, the gorund being lostb
            //behind the ceiling
            if (liveconfig.addUp > 0f) {
                camBox.Include(camBox.topl
                    + liveconfig.addUp * Vector2.up);
            }
            if (liveconfig.addDown > 0f) {
                camBox.Include(camBox.botr
                    + liveconfig.addDown * Vector2.down);
            }
            if (liveconfig.addRight > 0f) {
                camBox.Include(camBox.botr
                    + liveconfig.addRight * Vector2.right);
            }
            if (liveconfig.addLeft > 0f) {
                camBox.Include(camBox.topl
                    + liveconfig.addLeft * Vector2.left);
            }

            if (hasMove) {
                //if this agent moving, show extra things easier for the player
                // to see in advance of agent landing eg
                Vector2 agentMovement = move.LastFrameMovement;

                Vector2 offset = Vector2.zero;

                // The x look-ahead is assigned rather than added, so it has to come before the y
                // terms that use +=.
                if (liveconfig.addXMovement != 0f) {
                    offset = liveconfig.addXMovement *
                        agentMovement.x * Vector2.right;
                }
                if (
                    agentMovement.y > 0f &&
                    liveconfig.addYUpMovement != 0f
                ) {
                    offset += liveconfig.addYUpMovement *
                        agentMovement.y * Vector2.up;
                }
                if (
                    agentMovement.y < 0f &&
                    liveconfig.addYDownMovement != 0f
                ) {
                    if (liveconfig.clampAddYDownByFloor) {
                        Vector2 floorPoint;
                        // The floor probe casts 100 units straight down from the center. If
                        // nothing is hit, the downward offset is applied without a cap.
                        if (context.stage.CheckStage(
                            agentCenter,
                            Vector2.down * 100f,
                            StageLine.WallType.FLOOR,
                            out floorPoint,
                            StageLine.StageLayer.None
                        )) {
                            // Leaves a gap of 2 units above the floor hit, so the downward
                            // look-ahead is capped there. E.g. center y 10, floor y 3 gives v = -5,
                            // so a raw offset of -12 is clamped up to -5.
                            float v = Mathf.Min(0f, floorPoint.y +
                                2f - // not skin dud
                                agentCenter.y);
                            Vector2 toget = liveconfig.addYDownMovement *
                                agentMovement.y * Vector2.up;
                            // The offset and v are compared as signed values, so a downward offset
                            // smaller than v is raised to v. If the agent is within 2 units of the
                            // floor, v is zero.
                            if (toget.y < v) {
                                toget.y = v;
                            }
                            offset += toget;
                        } else {
                            offset += liveconfig.addYDownMovement *
                                agentMovement.y * Vector2.up;
                        }
                    } else {
                        offset += liveconfig.addYDownMovement *
                            agentMovement.y * Vector2.up;
                    }
                }

                // Shifts both corners by the same offset, so the box is stretched toward the
                // movement and keeps the span it already had.
                camBox.Include(camBox.topl + offset);
                camBox.Include(camBox.botr + offset);
            }

            if (
                liveconfig.includeLaunchDestination > 0f &&
                hasCombat
            ) {
                // includeLaunchDestination is a lerp ratio from the agent's center to the launch
                // target. 0.5 includes the midpoint, and 1 includes the target itself.
                camBox.Include(Vector2.Lerp(agent.GetCenter(),
                    combat.lastLaunchApproximateDestination,
                    liveconfig.includeLaunchDestination));
            }

            if (
                liveconfig.trackLastGrounded &&
                hasTouchedGround
            ) {
                // Holds the grounded point from the current frame or earlier, so it needs a
                // recorded touch since the last Prepare or ResetTrackLastGrounded.
                Vector2 mp = lastPointGrounded;
                // Only the height of the last ground contact is used. x follows the current
                // center, so the box only widens vertically toward the old floor.
                mp.x = agentCenter.x;
                camBox.Include(mp);
            }

            return camBox;
        }

        //---
        [System.Serializable]
        public class Config
        {
            public bool activeInclude;
            public bool dontIncludeVertical;

            public float centerRadius;

            public bool trackLastGrounded;

            // look far forward
            public float addXMovement;
            public float addYUpMovement;
            public float addYDownMovement;
            public bool clampAddYDownByFloor;

            public float addUp;
            public float addDown;

            public float addRight;
            public float addLeft;

            public bool includeRespawnPoint;
            public float includeLaunchDestination;

            public bool moveResultsCamToFixedPos;

            public void CopyFrom(Config other)
            {
                activeInclude = other.activeInclude;
                dontIncludeVertical = other.dontIncludeVertical;
                centerRadius = other.centerRadius;
                trackLastGrounded = other.trackLastGrounded;
                addXMovement = other.addXMovement;
                addYUpMovement = other.addYUpMovement;
                addYDownMovement = other.addYDownMovement;
                clampAddYDownByFloor = other.clampAddYDownByFloor;
                addUp = other.addUp;
                addDown = other.addDown;
                addRight = other.addRight;
                addLeft = other.addLeft;
                includeRespawnPoint = other.includeRespawnPoint;
                includeLaunchDestination = other.includeLaunchDestination;
                moveResultsCamToFixedPos = other.moveResultsCamToFixedPos;
            }
        }
    }
}

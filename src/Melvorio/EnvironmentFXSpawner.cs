/*
 * Decides, for each movement segment, whether it crossed into or out of a cluster of trigger
 * boxes, and then runs configurable enter or exit rules. Enabled spawners register themselves in a
 * static list that EnvironmentFXSystem reads through ActiveSpawners. UpdateBbox must run before
 * CheckAgainst so that the union box and every trigger box reflect current positions. CheckAgainst
 * first rejects segments that miss the union box, then scans each trigger to find which endpoints
 * are flagged and the nearest crossing points. Finally it asks each rule to Validate against the
 * segment direction, and a rule may hide a destructible object and count it.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace Melvorio
{
    public class EnvironmentFXSpawner : MonoBehaviour
    {
        #region static
        private static List<EnvironmentFXSpawner> activeSpawners = new List<EnvironmentFXSpawner>();
        private static EnvironmentFXSpawner[] spawnerListCache;
        private static bool dirtyCacheList = false;
        /// <summary>
        /// Returns a snapshot array that is rebuilt only after AddMe or RemoveMe has changed the
        /// list. Repeated reads in the same state allocate nothing, and an array already being
        /// iterated is not altered by later registrations.
        /// </summary>
        public static EnvironmentFXSpawner[] ActiveSpawners
        {
            get {
                if (dirtyCacheList || spawnerListCache == null)
                {
                    dirtyCacheList = false;
                    spawnerListCache = activeSpawners.ToArray();
                }
                return spawnerListCache;
            }
        }
        /// <summary>
        /// A spawner that is already registered is ignored, so enabling it twice cannot list it
        /// twice.
        /// </summary>
        private static void AddMe(EnvironmentFXSpawner efs)
        {
            if (!activeSpawners.Contains(efs))
            {
                dirtyCacheList = true;
                activeSpawners.Add(efs);
            }
        }
        /// <summary>
        /// The cache is marked dirty only when something was actually removed, so OnDisable
        /// followed by OnDestroy rebuilds the snapshot once.
        /// </summary>
        private static void RemoveMe(EnvironmentFXSpawner efs)
        {
            if (activeSpawners.Remove(efs))
            {
                dirtyCacheList = true;
            }
        }
        #endregion

        /// <summary>
        /// One enter or exit reaction. spawn acts as the rule's switch and is cleared for good once
        /// its destructible object is hidden. destructibles counts those hides and is not
        /// serialized, so it starts at zero on each load.
        /// </summary>
        [System.Serializable]
        public class SpawnRule
        {
            public Vector3 spawnDir = Vector3.forward;
            public bool spawn;
            public GameFX fx;
            public bool checkdot;
            public CheckThing.CheckWay checkdotway = CheckThing.CheckWay.Larger;
            public float checkdotvalue;
            public Vector2 checkdotagainst;
            public bool spawnCentered;
            public GameObject destructibleObject;
            [System.NonSerialized] public int destructibles;
            /// <summary>
            /// Returns true when the rule passes. Without checkdot only spawn matters. With
            /// checkdot, the dot product of the movement with checkdotagainst is compared to
            /// checkdotvalue; for example, movement (0,2) against (0,1) gives 2, which passes
            /// Larger with value 0 but fails Less.
            /// </summary>
            public bool Validate(Vector2 movement, Vector2 pos, Vector3 ownerPos, int totaldestr)
            {
                if (!spawn)
                {
                    return false;
                }
                if (!checkdot)
                {
                    if (spawnCentered)
                    {
                        pos = new Vector2(ownerPos.x, ownerPos.y);
                    }
                    return true;
                }
                float dot = Vector2.Dot(movement, checkdotagainst);
                bool valid = false;
                switch (checkdotway)
                {
                    case CheckThing.CheckWay.Equal: valid = dot == checkdotvalue; break;
                    case CheckThing.CheckWay.NotEqual: valid = dot != checkdotvalue; break;
                    case CheckThing.CheckWay.EOLarger: valid = dot >= checkdotvalue; break;
                    case CheckThing.CheckWay.EOLess: valid = dot <= checkdotvalue; break;
                    case CheckThing.CheckWay.Larger: valid = dot > checkdotvalue; break;
                    case CheckThing.CheckWay.Less: valid = dot < checkdotvalue; break;
                }
                if (!valid)
                {
                    return false;
                }
                // Hiding and counting happen before the totaldestr test. A positive count
                // therefore keeps this rule from returning true, but the rule still hides its
                // object and switches itself off.
                if (destructibleObject != null)
                {
                    destructibleObject.SetActive(false);
                    spawn = false;
                    destructibles++;
                }
                // totaldestr is the count that CheckAgainst gathered before any rule ran; in the
                // default mode it is always passed as 0.
                if (totaldestr > 0)
                {
                    return false;
                }
                if (spawnCentered)
                {
                    pos = new Vector2(ownerPos.x, ownerPos.y);
                }
                return true;
            }
        }

        public EnvironmentFXTrigger[] triggers;
        /// <summary>
        /// Union of all trigger boxes, rebuilt by UpdateBbox.
        /// </summary>
        AABB2D bbox = AABB2D.Default; //Used to broadphase

        /// <summary>
        /// When set, each rule list stops at the first rule whose Validate returns true; otherwise
        /// every rule in the list is evaluated.
        /// </summary>
        public bool breakOnFirstValidRule = false;
        /// <summary>
        /// When set, rules receive the total of destructibles across both lists, so once any
        /// destructible has been hidden, no dot-checked rule returns true again.
        /// </summary>
        public bool spawnOnlyOneDestructible = false;

        public SpawnRule[] EnterRules;
        public SpawnRule[] ExitRules;
        /// <summary>
        /// Refreshes every trigger box first, then grows the union around them; with no triggers
        /// the union stays in its reset state.
        /// </summary>
        public void UpdateBbox()
        {
            bbox.Reset();
            for(int i = 0; i < triggers.Length; i++)
            {
                triggers[i].UpdateBbox();
                bbox.Include(triggers[i].Bbox);
            }
        }

        public void CheckAgainst(LineMath.LineSegment movement)
        {
            // A segment that misses the union box cannot touch any trigger, so the per-trigger
            // tests are skipped.
            if (!bbox.IntersectsLineSegment(movement))
            {
                return;
            }
            bool hit = false;
            bool hitA = false;
            bool hitB = false;
            Vector2 APos = Vector2.zero;
            Vector2 BPos = Vector2.zero;
            // Distance from each segment endpoint to the best crossing point found so far; zero
            // means that endpoint itself was flagged by a trigger.
            float minDistP0 = float.MaxValue;
            float minDistP1 = float.MaxValue;
            for (int i = 0; i < triggers.Length; i++)
            {
                bool A, B; Vector2 hitP0, hitP1;
                // The code pairs A with the start P0 and B with the end P1; hitP0 and hitP1 are
                // the crossing points reported by this trigger's box.
                if (!triggers[i].Bbox.IntersectsLineSegment(movement, out A, out B, out hitP0, out hitP1))
                {
                    continue;
                }
                hit = true;
                // When one trigger flags both endpoints, the endpoints become the positions at
                // distance zero and the scan ends early.
                if (A && B)
                {
                    hitA = true;
                    hitB = true;
                    APos = movement.P0;
                    BPos = movement.P1;
                    minDistP0 = 0;
                    minDistP1 = 0;
                    break;
                }
                else if (A != B)
                {
                    // Only one endpoint is flagged: that endpoint is recorded at distance zero,
                    // and the other side keeps the closest crossing. For example, crossings 3 and
                    // 1 units from P1 leave BPos at the one 1 unit away.
                    if (A)
                    {
                        hitA = true;
                        APos = movement.P0;
                        minDistP0 = 0;
                        float magnit = (hitP1 - movement.P1).magnitude;
                        if (magnit < minDistP1)
                        {
                            BPos = hitP1;
                            minDistP1 = magnit;
                        }
                    }
                    else
                    {
                        hitB = true; BPos = movement.P1;
                        minDistP1 = 0;
                        float magnit = (hitP0 - movement.P0).magnitude;
                        if (magnit < minDistP0)
                        {
                            APos = hitP0;
                            minDistP0 = magnit;
                        }
                    }
                }
                else
                {
                    // Neither endpoint is flagged but the box was crossed, so each side keeps
                    // whichever crossing lies nearest its endpoint.
                    float m0 = (hitP0 - movement.P0).magnitude;
                    if (m0 < minDistP0)
                    {
                        APos = hitP0;
                        minDistP0 = m0;
                    }
                    float m1 = (hitP1 - movement.P1).magnitude;
                    if (m1 < minDistP1)
                    {
                        BPos = hitP1;
                        minDistP1 = m1;
                    }
                }
            }
            // The count is summed before any rule runs, so a destructible hidden during this call
            // only affects later calls.
            if (spawnOnlyOneDestructible)
            {
                int count = 0;
                for (int i = 0; i < EnterRules.Length; i++)
                {
                    count += EnterRules[i].destructibles;
                }
                for(int i = 0; i < ExitRules.Length; i++)
                {
                    count += ExitRules[i].destructibles;
                }
                if (hit)
                {
                    Vector2 dir = movement.P1 - movement.P0;
                    // Enter rules run only when no trigger flagged the start, and exit rules only
                    // when none flagged the end; a segment flagged at both ends runs neither.
                    if (!hitA)
                    {
                        for (int i = 0; i < EnterRules.Length; i++)
                        {
                            if (EnterRules[i].Validate(dir, APos, transform.position, count) && breakOnFirstValidRule)
                            {
                                break;
                            }
                        }
                    }
                    if (!hitB)
                    {
                        for (int i = 0; i < ExitRules.Length; i++)
                        {
                            if (ExitRules[i].Validate(dir, BPos, transform.position, count) && breakOnFirstValidRule)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                if (hit)
                {
                    Vector2 dir = movement.P1 - movement.P0;
                    if (!hitA) for (int i = 0; i < EnterRules.Length; i++)
                    {
                        if (EnterRules[i].Validate(dir, APos, transform.position, 0) && breakOnFirstValidRule)
                        {
                            break;
                        }
                    }
                    if (!hitB) for (int i = 0; i < ExitRules.Length; i++)
                    {
                        if (ExitRules[i].Validate(dir, BPos, transform.position, 0) && breakOnFirstValidRule)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registration follows the component's enabled state, so disabled spawners drop out of
        /// EnvironmentFXSystem's loop.
        /// </summary>
        private void OnEnable()
        {
            AddMe(this);
        }
        private void OnDisable()
        {
            RemoveMe(this);
        }
        private void OnDestroy()
        {
            RemoveMe(this);
        }
    }
}

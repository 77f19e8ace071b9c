/*
 * Gathers the CustomCallMB components of the configured objects into one list and maps each call
 * id string to a pair of positions. Callers resolve an id once with GetCustomCallId and later
 * invoke it with CustomMoveCall. PrepareCustomCalls builds the tables, then
 * PrepareCustomCallsPostStateMachine calls Prepare on each component with the agent. With recycled
 * set, both return at once and keep what was built before, and DestroyCleanup empties the tables.
 */
using UnityEngine;

using System.Collections.Generic;

namespace Melvorio
{
    public class GameAgentCustomCalls : AttachedGameAgent
    {
        [UnityEngine.SerializeField]
        GameObject[]        customCallObjects;

        /// <summary>
        /// cc_object is a position in ccObjs and cc_call a position in that component's id array;
        /// None uses -1 for both.
        /// </summary>
        public struct CustomCallIndex
        {
            public int      cc_object;
            public int      cc_call;

            public static CustomCallIndex None
            {
                get
                {
                    var     r = new CustomCallIndex();
                    r.cc_object = -1;
                    r.cc_call = -1;
                    return r;
                }
            }

            public CustomCallIndex(int o, int c)
            {
                cc_object = o;
                cc_call = c;
            }
        };

        List<CustomCallMB>  ccObjs = new List<CustomCallMB>();
        Dictionary<string, CustomCallIndex> ccIndex = new Dictionary<string, CustomCallIndex>();
        int ccObjCount;

        public void PrepareCustomCalls(bool recycled)
        {
            if (recycled)
                return;

            ccObjs.Clear();
            ccIndex.Clear();

            ccObjCount = 0;

            for (int i=0; i<customCallObjects.Length; i++)
            {
                var     cco = customCallObjects[i].GetComponents<CustomCallMB>();

                if (cco == null || cco.Length == 0)
                    return;

                for(int k=0; k<cco.Length; k++)
                {
                    if (cco[k] == null)
                        continue;

                    ccObjs.Add(cco[k]);

                    var     ids = cco[k].GetIdArray();

                    for(int j=0; j<ids.Length; j++)
                    {
                        // Ids share one dictionary across components, so a later component with
                        // the same id overwrites the earlier entry, e.g. x in components 0 and 1
                        // ends as (1, 0).
                        ccIndex[ids[j]] = new CustomCallIndex(ccObjCount, j);
                    }

                    // Counted only for components actually added, so cc_object values stay equal
                    // to positions in ccObjs even when null entries are skipped.
                    ccObjCount++;
                }
            }
        }

        public void PrepareCustomCallsPostStateMachine(bool recycled)
        {
            if (recycled)
                return;

            for (int i = 0; i < customCallObjects.Length; i++)
            {
                var cco = customCallObjects[i].GetComponents<CustomCallMB>();

                if (cco == null || cco.Length == 0)
                    return;

                for (int k = 0; k < cco.Length; k++)
                {
                    if (cco[k] == null)
                        continue;

                    cco[k].Prepare(agent);
                }
            }
        }

        public void DestroyCleanup()
        {
            ccObjCount = 0;
            ccObjs.Clear();
            ccIndex.Clear();
        }

        public CustomCallIndex GetCustomCallId(string id)
        {
            if (ccIndex.TryGetValue(id, out CustomCallIndex i))
                return i;

            return CustomCallIndex.None;
        }

        public void CustomMoveCall(CustomCallIndex id)
        {
            // Rejects None and any index outside the built list; cc_call is not checked here and
            // goes to CallIndex as is.
            if (id.cc_object < 0 || id.cc_object >= ccObjCount)
                return;

            ccObjs[id.cc_object].CallIndex(id.cc_call, agent, context);
        }
    }
}

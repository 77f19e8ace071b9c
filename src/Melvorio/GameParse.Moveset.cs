// The game's parsing helpers, moveset part: a moveset is read from layers of BulkSerialize text.
using System.Collections.Generic;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    public static partial class GameParse
    {
        /// <summary>
        /// Each layer holds a count, then that many IdStates. A later layer's state replaces an earlier
        /// one with the same id, in its place; new ids are appended. Blank or null layers are skipped.
        /// The cached Reader of a layer is used up by reading, so a fresh one is cached for the next
        /// agent that loads the same layer.
        /// </summary>
        public static GameAgentStateMachine.IdState[] ReadSerialMovesetPreloaded(TextAsset[] layers)
        {
            var states = new List<GameAgentStateMachine.IdState>();
            var index = new Dictionary<string, int>();
            if (layers == null)
            {
                return states.ToArray();
            }
            foreach (TextAsset ta in layers)
            {
                Reader r;
                if (ta == null || !PreloadReaders.GetOrPreload(ta, out r))
                {
                    continue;
                }
                PreloadReaders.UnPreload(ta);
                PreloadReaders.Preload(ta);
                int n = r.GetNextInt();
                for (int i = 0; i < n; i++)
                {
                    var s = new GameAgentStateMachine.IdState(r);
                    int at;
                    if (index.TryGetValue(s.id, out at))
                    {
                        states[at] = s;
                    }
                    else
                    {
                        index[s.id] = states.Count;
                        states.Add(s);
                    }
                }
            }
            return states.ToArray();
        }
    }
}

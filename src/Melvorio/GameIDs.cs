/*
 * Interns strings as sequential uint ids: the first new string gets 0, the next 1, and repeated
 * strings return their earlier id.
 */
using System.Collections.Generic;

namespace Melvorio
{
    public static class GameIDs
    {
        private static uint nextId = 0;
        private static Dictionary<string, uint> idDict = new Dictionary<string, uint>();
        public static uint GetId(string id)
        {
            uint uid;
            if (idDict.TryGetValue(id, out uid)) return uid;
            uid = nextId++;
            idDict[id] = uid;
            return uid;
        }
    }
}

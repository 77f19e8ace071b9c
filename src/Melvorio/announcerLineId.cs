/*
 * One slot of a concatenated announcement, holding alternative line ids; isOverridable is not read
 * in this class.
 */
using System;
using UnityEngine;


namespace Melvorio
{
    [Serializable]
    public class announcerLineId
    {
        public string[] announcerLinesIds;
        public bool isOverridable;
        /// <summary>
        /// Returns null for a null or empty list, and the only id for one entry. Otherwise it picks
        /// uniformly, since int Random.Range excludes its upper bound: three ids give index 0, 1 or
        /// 2.
        /// </summary>
        public string GetId() {
            if (announcerLinesIds == null || announcerLinesIds.Length == 0) return null;
            if (announcerLinesIds.Length > 1) {
                return announcerLinesIds[UnityEngine.Random.Range(0, announcerLinesIds.Length)];
            } else {
                return announcerLinesIds[0];
            }
        }
    }
}

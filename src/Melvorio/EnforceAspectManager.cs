/*
 * Keeps every registered EnforceAspect in a static list, along with the last seen window aspect
 * and its scale against 16:9, all shared by every manager instance. Awake computes the scale and
 * applies it to each EnforceAspect that Unity finds. Update reapplies it to all registered
 * enforcers only when the window aspect changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class EnforceAspectManager : MonoBehaviour
    {
        public const float targetaspect = 16.0f / 9.0f;
        private static List<EnforceAspect> enforcers = new List<EnforceAspect>();
        private static float prevWindowAspect = 0;
        /// <summary>
        /// Window aspect divided by 16/9. It is 0 until a manager's Awake runs, so an enforcer
        /// registered before then receives 0.
        /// </summary>
        private static float scaleheight = 0;

        public static void AddEnforcer(EnforceAspect e)
        {
            if (!enforcers.Contains(e))
            {
                enforcers.Add(e);
                e.Enforce(scaleheight);
            }
        }

        public static void RemoveEnforcer(EnforceAspect e)
        {
            enforcers.Remove(e);
        }

        void Awake()
        {
            //Find any gameObjects with this in an Editor
            EnforceAspect[] cams = Resources.FindObjectsOfTypeAll<EnforceAspect>();

            float windowaspect = (float)Screen.width / (float)Screen.height;
            scaleheight = windowaspect / targetaspect;
            prevWindowAspect = windowaspect;
            // Objects whose hideFlags equal HideInHierarchy are skipped. All others, inactive ones
            // included, are added once and enforced.
            for (int i = 0; i < cams.Length; i++)
            {
                if (cams[i].hideFlags != HideFlags.HideInHierarchy)
                {
                    if (!enforcers.Contains(cams[i]))
                    {
                        enforcers.Add(cams[i]);
                    }
                    cams[i].Enforce(scaleheight);
                }
            }
        }

        void Update()
        {
            float windowaspect = (float)Screen.width / (float)Screen.height;
            // Exact float comparison, so any change in the width-to-height ratio reapplies the
            // scale to every enforcer.
            if(prevWindowAspect != windowaspect)
            {
                prevWindowAspect = windowaspect;
                scaleheight = windowaspect / targetaspect;
                for (int i = 0, m = enforcers.Count; i < m; i++)
                {
                    enforcers[i].Enforce(scaleheight);
                }
            }
        }
    }
}

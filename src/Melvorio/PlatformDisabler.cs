/*
 * On Awake, switches scene objects on or off per platform. Each entry lists platform names, and
 * when the running platform's name is among them, its enable list is activated and its disable
 * list deactivated. Entries are applied in order, so a later matching entry wins for an object
 * they share. Null lists and null objects are skipped.
 */
using System;
using UnityEngine;
using SlapNetwork;

namespace Melvorio
{
    public class PlatformDisabler : MonoBehaviour
    {
        [Serializable]
        public struct Data
        {
            [NonReorderable]
            public string[] platforms;

            [NonReorderable]
            public GameObject[] enableList;
            [NonReorderable]
            public GameObject[] disableList;
        };


        [SerializeField]
        [NonReorderable]
        private Data[] _data;

        static private void SetActive(GameObject[] objs, bool active)
        {
            if (objs != null)
            {
                foreach (var obj in objs)
                {
                    if (obj != null)
                    {
                        obj.SetActive(active);
                    }
                }
            }
        }

        private void Awake()
        {
            if (_data != null)
            {
                var platform = SlapNet.GetPlatform().PlatformName;
                foreach (var d in _data)
                {
                    // The running platform's name must match a listed name exactly, as a string.
                    if (d.platforms != null && Array.IndexOf(d.platforms, platform) != -1)
                    {
                        // found platform
                        SetActive(d.enableList, true);
                        SetActive(d.disableList, false);
                    }
                }
            }
        }
    }

}

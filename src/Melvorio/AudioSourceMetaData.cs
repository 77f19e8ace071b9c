using System;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Play context for a sound. Choke ids let a later request stop this sound, but only when it
    /// comes from the same Obj.
    /// </summary>
    public struct AudioSourceMetaData
    {
        // Object that requested the play.
        public object Obj;

        // Can contain multiple choke IDs, separated by a semicolon
        string[] _chokedByIds;
        public string ChokedById {
            set {
                // A null or empty value leaves any earlier ids unchanged.
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.IndexOf(';') == -1)
                    {
                        _chokedByIds = new string[] { value };
                    }
                    else
                    {
                        _chokedByIds = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
            }
        }

        public bool IsChoking;

        public bool IsChokedBy(object obj, string str)
        {
            // If no objs, can't be choked
            if (_chokedByIds == null || _chokedByIds.Length == 0)
            {
                return false;
            }
            // If the context is different, can't be choked
            if (obj != Obj)
            {
                return false;
            }
            // Look for match
            for (int i = 0; i < _chokedByIds.Length; i++)
            {
                // Matching is by substring. An id "hit" is matched by the string "bighit2".
                if (str.Contains(_chokedByIds[i]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

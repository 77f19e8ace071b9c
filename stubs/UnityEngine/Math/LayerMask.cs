// Stand-in for UnityEngine's LayerMask (Unity is not available here): only its type is named, as a post effect parameter.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
    }
}

/*
 * Asset type holding named gradients, each with a time value that defaults to 1. The array is kept
 * out of Unity's default inspector by HideInInspector.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "AgentColorLayer", menuName = "ScriptableObjects/AgentColorLayer", order = 1)]
    public class AgentColorLayer : ScriptableObject
    {
        [HideInInspector]
        public AgentColorLayer.TimeGradient[] entries;

        [Serializable]
        public class TimeGradient
        {
            public string id;

            public Gradient gradient;

            public float time = 1f;
        }
    }
}

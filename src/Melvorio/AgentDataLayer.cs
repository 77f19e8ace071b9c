using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A layer of an agent's named data with their defaults; GameAgentData merges its layers by id.
    /// </summary>
    [CreateAssetMenu(fileName = "AgentDataLayer", menuName = "ScriptableObjects/AgentDataLayer", order = 1)]
    public class AgentDataLayer : ScriptableObject
    {
        [System.Serializable]
        public class FloatData
        {
            public string id;
            public float valueDefault;
        }

        [System.Serializable]
        public class TimerData
        {
            public string id;
            public float timerDefault;
            public float rateDefault = 1f;
        }

        [System.Serializable]
        public class StringData
        {
            public string id;
            public string stringDefault;
        }

        public FloatData[] floatData;
        public TimerData[] timerData;
        public StringData[] stringData;
    }
}

using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A layer of named attack props; GameAgentAttack merges its layers by id.
    /// </summary>
    [CreateAssetMenu(fileName = "AtkPropBank", menuName = "ScriptableObjects/AtkPropBank", order = 1)]
    public class AtkPropBank : ScriptableObject
    {
        [System.Serializable]
        public class IdProp
        {
            public string id;
            public AtkProp prop;
        }

        public IdProp[] props;
    }
}

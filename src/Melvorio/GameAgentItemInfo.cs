/*
 * A MonoBehaviour component that only holds a GameCPUInfo.ItemInfo value.
 */
using UnityEngine;

using GameCPUInfo = Melvorio.GameCPUInfo;
namespace Melvorio {
    public class GameAgentItemInfo : MonoBehaviour {
        public GameCPUInfo.ItemInfo info;
	
    }
}

/*
 * An asset, created from the editor menu, that holds one GameAgentCPU.Tactics value.
 */
using UnityEngine;

namespace Melvorio
{
	[CreateAssetMenu(fileName = "CPUTactics", menuName = "ScriptableObjects/CPUTactics")]
	public class CPUTactics : ScriptableObject
	{
		public GameAgentCPU.Tactics tactics;
	}
}

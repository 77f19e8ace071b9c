/*
 * Passes each player's per-frame input state to the shared static replay data, but only while
 * recordInput is set.
 */
using UnityEngine;

namespace Melvorio
{
	public class GameReplay 
	{
		public static ReplayData replayData = new ReplayData();
		
		public bool recordInput;
		
		public void RecordInput(int player, int frame, GameInputState.StateP2P state) {
			if (recordInput) {
				replayData.RecordInput(player, frame, state);
			}
		}
	}
}

/*
 * Picks the results music: in arcade mode the voice system's result chooses between the victory
 * and loss tracks, and every other mode raises the general results voice event and plays the
 * victory track.
 */
using UnityEngine;

namespace Melvorio
{
	public class ResultsAudioManager : MonoBehaviour
	{
		public MusicChanger musicChanger;

		public void OnResultsLoaded(GameResults gameResults, GameRunner runner)
		{
			if (gameResults.mode.mode == GameModeSetup.Mode.Arcade)
			{
				bool winner = GameVOSystem.Instance.EventsHandler.OnArcadeResults(gameResults, runner);
				
				if (winner) {
					musicChanger.StartMusic("Victory");
				} else {
					musicChanger.StartMusic("LoseV1");
				}
			}
			else
			{
				GameVOSystem.Instance.EventsHandler.OnResults(gameResults, runner);
				musicChanger.StartMusic("Victory");
			}
		}
	}
}

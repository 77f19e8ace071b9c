/*
 * Switches the menu to a named screen after recording the given loading state in the shared state
 * of the MenuSystem found in the scene.
 */
using UnityEngine;

namespace Melvorio {
	public static class ScreenLoader {
		public enum LoadingState {
			Normal = 0,

			Invite = 1,
			
			Error = 2,

			ArcadeActivity = 3,

			LocalBattleActivity = 4,

			TrainingActivity = 5,

			QuickplayActivity = 6,

			CompetitiveActivity = 7,

			LobbiesActivity = 8
		}
		
		public static void ChangeScreen(string screen, LoadingState state) {
			MenuSystem sys = Object.FindObjectOfType<MenuSystem>();

			sys.sharedState.state = state;
			sys.RequestSwitchScreen(screen);
		}
	}
}

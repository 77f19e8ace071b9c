/*
 * Closes the results screen in one of three ways chosen by the serialized mode. When results-menu
 * data sits in the shared state, it hides the current screen and hands the mode back through that
 * data. Otherwise Fallback shows the menu background, hides the results, and then either restarts
 * the game or clears the runner and switches to a named screen.
 */
using static Melvorio.MenuSystem;
using UnityEngine;

namespace Melvorio {
public class ExitResultScreen : MenuAction {

    [SerializeField] private ResultsReturnMode _mode;
    [SerializeField] private GameObject _currentScreen;
    /// <summary>
    /// Set by the first Happen and cleared only in Start, so further presses on this instance do
    /// nothing.
    /// </summary>
    bool rematchedInputLock;

	/// <summary>
	/// Mode to outcome: GoToMenu goes to "mainmenu", Rematch restarts with no screen id, anything
	/// else goes to "charselect".
	/// </summary>
	static void FallbackMode(ResultsReturnMode mode, out bool rematch, out string screenid) {
		if ( mode == ResultsReturnMode.GoToMenu ) {
		{
			rematch = false;
			screenid = "mainmenu";
		}
}
else if ( mode == ResultsReturnMode.Rematch ) {
			rematch = true;
			screenid = null;
}
else {
			rematch = false;
			screenid = "charselect";
		}
        }
		void Start(){;
			rematchedInputLock = false;
		}

        /// <summary>
        /// Used only when no results-menu data is registered.
        /// </summary>
        void Fallback(MenuSystem.UpdContext upd) {
        bool rematch;
        string screenid;
        FallbackMode(_mode, out rematch, out screenid);

        var g = upd.sharedState.retrieveGameStartScript();

        var bg = g.menuBG;
        bg.SetActive(true);

        g.results.HideResults();

		// A rematch needs no screen id, so only the non-rematch branch clears the runner and
		// switches to the id chosen by FallbackMode.
		if ( rematch ) {
			g.StartGame(upd);
		}
		else {
			upd.sharedState.runner.ClearRunner();
			upd.sys.RequestSwitchScreen(screenid, null, true, false);
		}
    }


        public override void Happen(MenuSystem.UpdContext upd) {
				if(rematchedInputLock == false){;
					rematchedInputLock = true;
					// check resultwscreendata
					var rd = upd.sharedState.GetData<ResultsMenuUpdate.Data>("resultsmenudata");
					// With results data present, that data's owner decides what follows; Fallback
					// is not run.
					if ( rd != null ) {
						_currentScreen.SetActive(false);
						rd.Return(new ResultsReturnValue(_mode));
					}
					else {
						Fallback(upd);
					}
				}
			}
        
    }
}

/*
 * Arcade game-over menu screen. When it opens, it builds results from the shared runner and hands
 * them to the results audio and an optional animation handler. It then binds the accept action to
 * Continue and the cancel action to GameOver. Continue goes straight back to the arcade screen and
 * keeps arcade data. GameOver plays a banner, waits, clears the runner and the "arcadedata" entry,
 * then returns to the arcade screen. Both paths first re-enable the menu background and hide
 * results.
 */
namespace Melvorio {

using UnityEngine;
using System.Collections;

public class ArcadeGameOverScreen : MenuUpdatable {
   
	[SerializeField] private MenuActionFunc _onAccept;
	[SerializeField] private MenuActionFunc _onCancel;
 
    [SerializeField] private Animator _banner;
	[SerializeField] private GameObject _bannerPrefab;
	[SerializeField] private float _bannerDuration = 2;

	[SerializeField] private GameObject _continueWindow;

    [Header("Results Audio")]
    [SerializeField] private ResultsAudioManager resultsAudioManager;
    [SerializeField] private GameResultsAnimationHandler resultsAnimationHandler;

    MenuSystem _currSys;
    /// <summary>
    /// This must run before either action fires, because Continue and GameOver both read the
    /// _currSys that is stored here.
    /// </summary>
    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
        _currSys = sys;
        _onAccept.Func = Continue;
        _onCancel.Func = GameOver;

        //Close any open popups
        ControllerDisconnectPopup.DestroyPopup(_currSys);
		var gmd = sharedState.gameStartScript.gmd;
        GameRunner runner = sharedState.runner;
        GameInstance game = runner.ResultsCalcGame();
        GameResults results = new GameResults(runner, game, sharedState.gameStartScript.modesetup.modeCfg,
            runner.IsOnline, false, false, 0, null);

        resultsAudioManager.OnResultsLoaded(results, runner);

        // Only the animation handler is null-checked; the audio manager above is called without a
        // check.
        if(resultsAnimationHandler != null) {
            resultsAnimationHandler.ShowResultsAnimation(results, runner);
        }
    }

    private void Continue(object context) {
        _currSys.sharedState.menuBG.SetActive(true);
        _currSys.sharedState.resultsrunner.HideResults();
        _currSys.sharedState.runner.ClearRunner();
        _currSys.RequestSwitchScreen("arcade", null, true, true);
		_continueWindow.SetActive(false);
    }

	private void GameOver(object context) {
		_continueWindow.SetActive(false);
		StartCoroutine(PlayAnimation());
	}

	/// <summary>
	/// The banner shows for _bannerDuration seconds (2 by default). Shared arcade data is cleared
	/// only after that wait ends.
	/// </summary>
	private IEnumerator PlayAnimation() {
		_banner.gameObject.SetActive(true);
		_banner.Play("Ready");

		yield return new WaitForSeconds(_bannerDuration);

		_currSys.sharedState.menuBG.SetActive(true);
        _currSys.sharedState.resultsrunner.HideResults();
        _currSys.sharedState.runner.ClearRunner();
		_currSys.sharedState.ClearData("arcadedata");

		_bannerPrefab.SetActive(false);
		_currSys.RequestSwitchScreen("arcade", null, true, true);
	}
}

}

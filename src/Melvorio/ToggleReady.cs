/*
 * Menu action that starts the game if the UI manager reports every player ready, after restoring
 * the menu background and hiding results. Otherwise it toggles the ready flag of the player whose
 * controller gave the last menu input. Offline it walks the local runner's setup and skips CPU
 * controllers; online it walks the online runner's setup.
 */
using UnityEngine;

namespace Melvorio
{
    public class ToggleReady : MenuAction
    {
        [SerializeField]
        ResultUImanager uiManager;

        public override void Happen(MenuSystem.UpdContext upd)
        {
            //Start the game if everyone's ready.
            if (uiManager.AreAllPlayersReady())
            {
                GameStartScript gameStart = upd.sharedState.retrieveGameStartScript();
                gameStart.menuBG.SetActive(true);
                gameStart.results.HideResults();
                gameStart.StartGame(upd);
                
            }
            else
            {
                if (!upd.sharedState.runner.IsOnline)
                {
                    // idx advances for every slot, inactive ones included, so the toggled index is
                    // the player's position in the setup.
                    int idx = 0;
                    upd.sharedState.runner.Setup.ForEachPlayer((GameSetup.PlayerSetting ps) =>
                    {
                        if (ps.active && (ps.controller.type != GameController.ctrlType.CPU) && (ps.controller == upd.sys.LastController))
                        {

                            uiManager.TogglePlayerReady(idx);
                            if (uiManager.AreAllPlayersReady())
                            {
                                // A toggle can make everyone ready, but the game starts only when
                                // this action runs again.
                                Debug.Log("All players ready");
                            }
                        }
                        idx++;
                    });
                }
                else
                {
                    int idx = 0;
                    upd.sharedState.gameStartScript.onlineRunner.Setup.ForEachPlayer((GameSetup.PlayerSetting ps) =>
                    {
                        // Online, only the active flag and controller match decide; no CPU check
                        // is made.
                        if (ps.active && (ps.controller == upd.sys.LastController))
                        {

                            uiManager.TogglePlayerReady(idx);
                            if (uiManager.AreAllPlayersReady())
                            {
                                Debug.Log("All players ready");
                            }
                        }
                        idx++;
                    });
                }

            }
        }
    }
}

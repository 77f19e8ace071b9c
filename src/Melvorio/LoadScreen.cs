/*
 * Shows the versus loading screen before a battle and holds it until the battle is ready. Show
 * stores the player list, switches to the loading screen, and calls Init. Init lays out the two-,
 * three- or four-player versus panel, plus the next stage number in arcade mode. A coroutine then
 * waits for the menu transition, the versus voice line, and the removal of the menu preload and
 * background. After that it frees unused assets, preloads battle items, and runs the caller's wait
 * function, whose completion closes the popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class LoadScreen : MenuUpdatable
    {
        /// <summary>
        /// Static so that Show can set it before the screen instance has been fetched.
        /// </summary>
        public static GameSetup.PlayerData[] players { get; set; }
        [SerializeField]
        private VSScreen vsScreen2;
        [SerializeField]
        private VSScreen vsScreen3;
        [SerializeField]
        private VSScreen vsScreen4;

        [SerializeField]
        private GameObject stageHolder;
        [SerializeField]
        private MenuTextContent stageText;

        [SerializeField]
        private Animator versusScreenAnimator;

        ArcadeProgressScreen.Data data;

        private Quatevik.Async.Job Init(MenuSystem sys, Func<Quatevik.Async.Job> waitFunc)
        {
            // The cast gives null when the stored data has another type. It is read only when the
            // mode is arcade.
            data = sys.sharedState.GetData("arcadedata") as ArcadeProgressScreen.Data;
            var isArcade =
                sys.sharedState.retrieveCharacterSelectMode() == CharacterSelectScreen.Mode.ArcadeBattle;
            SetupVersusScreenLayout(isArcade);

            var job = new Quatevik.Async.JobTag();
            StartCoroutine(WaitFrame(sys, job, waitFunc));
            return job.Job;
        }

        public void SetupVersusScreenLayout(bool isArcade)
        {
            // The stage label is hidden by default and shown again only in arcade mode.
            stageHolder.SetActive(false);

            if (isArcade)
            {
                stageHolder.SetActive(true);

                //+1 because we are viewing the next stage in the run
                stageText.SetString(
                    TextUtility.ReplaceStringParameterValues(
                        Localization.menu_arcade_stage,
                        $"{data.currStage + 1}"
                    )
                );
            }

            // Any other player count, including zero from Show's default, leaves the two-player
            // panel in use and plays no animation.
            var vsScreen = vsScreen2;
            vsScreen2.gameObject.SetActive(false);
            vsScreen3.gameObject.SetActive(false);
            vsScreen4.gameObject.SetActive(false);

            switch (players.Length)
            {
                case 2:
                    vsScreen = vsScreen2;
                    versusScreenAnimator.Play("VS2");
                    break;
                case 3:
                    vsScreen = vsScreen3;
                    versusScreenAnimator.Play("VS3");
                    break;
                case 4:
                    vsScreen = vsScreen4;
                    versusScreenAnimator.Play("VS4");
                    break;
            }

            vsScreen.Setup(players);
            vsScreen.gameObject.SetActive(true);
            // WaitFrame later waits until the menu preload and background are both gone.
            FindObjectOfType<MenuSystem>().DeletePreloads();
        }

        private System.Collections.IEnumerator WaitFrame(MenuSystem sys, Quatevik.Async.JobTag result, Func<Quatevik.Async.Job> waitFunc)
        {
            // The waits run in this order: slime transition, known voice-line length, that length
            // in seconds, then preload and background cleared.
            yield return new WaitUntil(() => {
                return sys.FinishedSlimeTransition;
            });

            yield return new WaitUntil(() => {
                return GameVOSystem.Instance.EventsHandler.DeterminedVersusLineDuration;
            });

            // WaitForSeconds counts scaled time.
            yield return new WaitForSeconds(GameVOSystem.Instance.EventsHandler.VersusLineDuration);

            yield return new WaitUntil(() => {
                return sys.MenuPreload == null && sys.MenuBackground == null;
            });

            // Yielding the unload operation suspends the coroutine until it completes.
            yield return Resources.UnloadUnusedAssets();
            GameVOSystem.Instance.PreloadBattleItems();

            // Errors from the caller's job are logged. The popup close is chained after that
            // handler.
            waitFunc()
                .Catch((System.Exception err) =>
                {
                    Debug.LogException(err);
                })
                .Then(() =>
                {
                    sys.RequestClosePopup();
                });

            // The job returned by Init resolves right after the wait function is started, not when
            // it finishes.
            result.Resolve();
        }

        public static Quatevik.Async.Job Show(MenuSystem sys, Func<Quatevik.Async.Job> waitFunc, GameSetup.PlayerData[] _players = null)
        {
            // A null player list becomes an empty array, which falls back to the two-player
            // layout.
            players = _players ?? new GameSetup.PlayerData[0];
            return sys.SwitchAndFetch<LoadScreen>("loading")
                .Then(ls => ls.Init(sys, waitFunc));
        }

        public enum State
        {
            Opening,
            Present,
            Closing,
            Closed
        }
    }
}

/*
 * Runs a popup where the player types a lobby code and searches for that one lobby. Show opens the
 * "onlinelobbiespassword" popup and calls Init, which stores the searcher, enables backspace
 * handling and returns a job. Text edits and the search button both pass the text to ValueEdited,
 * which trims it, switches the popup to its searching look and starts the search. The first result
 * resolves the job and closes the popup, an empty result shows the error look, and closing the
 * popup rejects any pending job as canceled. MenuStateUpdate restores the normal visuals once the
 * user changes the text.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio {
    public class OnlineSearchSpecificLobbyContent : MenuUpdatable {
        [SerializeField]
        TMPro.TMP_Text _subtitle;

        [SerializeField]
        GameObject _searchRoot;

        [SerializeField]
        GameObject _inputRoot;

        [SerializeField]
        MenuTextInput _input;

        [SerializeField]
        MenuActionFunc _search;

        [Header("Modals")]
        [SerializeField]
        Image modalImage;

        [SerializeField]
        Sprite modal;

        [SerializeField]
        Sprite modalError;

        [SerializeField]
        Sprite modalSearching;

        [Header("Input Field Holder")]
        [SerializeField]
        Image inputImage;

        [SerializeField]
        Sprite input;

        [SerializeField]
        Sprite inputError;

        OnlineLobbySearcher searcher;

        Quatevik.Async.JobTag<OnlineLobbySearcher.LobbyResult> job;

        MenuSystem currSys;

        /// <summary>
        /// Set while a result is being delivered, so the last step of the search chain doesn't
        /// reopen the input area as the popup closes.
        /// </summary>
        bool closingPopup;

        Quatevik.Async.Job<OnlineLobbySearcher.LobbyResult> Init(OnlineLobbySearcher searcher) {
            this.searcher = searcher;
            job = new Quatevik.Async.JobTag<OnlineLobbySearcher.LobbyResult>();
            KeyboardController.ToggleBackspace(true);
            return job.Job;
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
            currSys = sys;
            _inputRoot.SetActive(true);
            _searchRoot.SetActive(false);
            // ValueEdited runs on every input update, so typing alone can start a search.
            _input.OnUpdate += ValueEdited;
            _search.Func = SearchLobby;
            StartCoroutine(FocusInput());
            closingPopup = false;
            modalImage.sprite = modal;
            inputImage.sprite = input;
            _subtitle.text = Localization.online_lobbies_enter_lobby_id;
        }

        public override void MenuClose() {
            KeyboardController.ToggleBackspace(false);
            Destroy(_input.gameObject);
            _input.OnUpdate -= ValueEdited;
            closingPopup = false;
            // job is cleared before Reject; the search callback checks for null and so treats a
            // late result as canceled.
            var tmp = job;
            job = null;
            if (tmp != null) {
                tmp.Reject(new OperationCanceledException("User cancel"));
            }
        }

        string lastValue = string.Empty;

        public override void MenuStateUpdate(MenuSystem.UpdContext upd) {
            // The visuals reset when the text changes or while the prompt subtitle is shown. An
            // error or "searching" subtitle therefore stays until the text changes.
            if (!lastValue.Equals(_input.GetString()) || _subtitle.text == Localization.online_lobbies_enter_lobby_id) {
                lastValue = _input.GetString();
                modalImage.sprite = modal;
                inputImage.sprite = input;
                _subtitle.text = Localization.online_lobbies_enter_lobby_id;
            }
        }

        public void receivedText(string keyboardInput) {
            // Writes text received from the keyboard into the input.
            _input.SetString(keyboardInput);
        }

        IEnumerator FocusInput() {
            yield return new WaitForSeconds(0.3f);
            _input.OnFocus();
        }

        void SearchLobby(object s) {
            // Reads the displayed text of the input's text component and sends it down the same
            // path as an edit.
            string compName = _input.Input.textComponent.text;
            ValueEdited(compName);
        }

        void ValueEdited(string newValue) {
            if (!string.IsNullOrEmpty(newValue)) {
                // Both ends are trimmed of z, x, Z, X, spaces and zero-width spaces, and at least
                // two characters must remain. For example, " xab3Z" becomes "ab3" and is searched,
                // while "x" becomes empty and is ignored.
                newValue = newValue.Trim(new char[] { 'z', 'x', 'Z', 'X', ' ', '\u200B' });
                if (newValue.Length > 1) {
                    _searchRoot.SetActive(true);
                    _inputRoot.SetActive(false);
                    StopCoroutine(FocusInput());
                    modalImage.sprite = modalSearching;
                    _subtitle.text = Localization.online_searching;

                    searcher.SearchLobbies(OnlineLobbySearcher.SearchModeSpecific(newValue))
                        .Then(res => {
                            // Check if canceled
                            if (job == null) {
                                // job is null once MenuClose has run, so a result arriving after
                                // cancel only asks to close the popup.
                                currSys.RequestClosePopup();
                                return;
                            }

                            // No match keeps the job pending and shows the error subtitle and
                            // sprites with the input visible again.
                            if (res == null || res.Length == 0) {
                                _inputRoot.SetActive(true);
                                _subtitle.text = Localization.online_lobbies_password_error;
                                modalImage.sprite = modalError;
                                inputImage.sprite = inputError;
                                return;
                            }

                            // Clearing job before resolving keeps MenuClose, if the close request
                            // runs it, from also rejecting the job.
                            var tmp = job;
                            job = null;
                            if (tmp != null) {
                                // Send Resolve event
                                closingPopup = true;
                                currSys.RequestClosePopup();
                                tmp.Resolve(res[0]);
                            }
                        })
                        .Catch(err => {
                            // Search errors go to the shared online error handler, and the job
                            // stays pending.
                            OnlineMenuContent.HandleOnlineError(currSys, err);
                        })
                        .Then(() => {
                            // Returns the popup to input mode and refocuses the input, unless a
                            // result is closing the popup.
                            if (!closingPopup) {
                                _searchRoot.SetActive(false);
                                _inputRoot.SetActive(true);
                                StartCoroutine(FocusInput());
                            }
                        });
                }
            }
        }

        public static Quatevik.Async.Job<OnlineLobbySearcher.LobbyResult> Show(MenuSystem sys, OnlineLobbySearcher searcher) {
            return sys.PopupAndFetch<OnlineSearchSpecificLobbyContent>("onlinelobbiespassword").Then(os => os.Init(searcher));
        }
    }
}

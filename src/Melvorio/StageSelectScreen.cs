/*
 * Runs stage selection as an asynchronous job. `SelectStage` switches to the "stageselect" screen,
 * then `Init` fills the slots, records whether play is online, and returns a job. `WaitForSelect`
 * binds the done and cancel actions to resolve or reject that job. Closing the screen or receiving
 * an invite rejects a job still pending. When online, opening the screen shows match info and
 * opponent tabs built from lobby data left in shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quatevik.Async;
using UnityEngine;

namespace Melvorio
{
    public class StageSelectScreen : MenuUpdatable
    {
        /// <summary>
        /// Outcome of a finished selection, copied from the shared state's stored stage selection.
        /// </summary>
        public class Result
        {
            public string id;
            public StageMetaData stageSettings;
            public int stageIdx;

            public Result(string id, StageMetaData settings, int idx)
            {
                this.id = id;
                this.stageSettings = settings;
                this.stageIdx = idx;
            }
        }

        [SerializeField] MenuActionFunc _onDone;
        [SerializeField] MenuActionFunc _onCancel;
        [SerializeField] SetStageSlots _slots;
        [SerializeField] OnlineConnectionChecker connectionChecker;
        [SerializeField] OnlineMatchInfo _matchInfo;
        [SerializeField] GameObject onlineOpponents;
        [SerializeField] List<GameObject> onlineOpponentSlotsList;

        /// <summary>
        /// The pending job, or null once it is resolved or rejected. Every path clears it before
        /// settling, so a later close or invite does not settle the same job twice.
        /// </summary>
        JobTag<Result> currTag;
        InvitesDelegateListener.Tag invitesTag;

        /// <summary>
        /// Set by `MenuClose` and by cancel; `_onDone` resolves only while it is false.
        /// </summary>
        bool canceled;

        bool isOnline;

        /// <summary>
        /// While true, `WaitForSelect` leaves the cancel action's previous handler in place.
        /// </summary>
        bool OnlineVerifying;

        /// <summary>
        /// Blocks a second done press from acting until the screen reopens or the user cancels.
        /// </summary>
        bool stageSelected = false;

        /// <summary>
        /// The online branch reads `isOnline` as `Init` last set it. The lobby data is cleared
        /// after use, so a reopen without fresh data leaves the shown match info unchanged.
        /// </summary>
        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            if (isOnline)
            {
                var matchdata = sharedState.GetData<OnlineLobbyContent.MatchData>("online_lobbymatchdata");
                if (matchdata != null)
                {
                    _matchInfo.gameObject.SetActive(true);
                    _matchInfo.Apply(matchdata.lobby, matchdata.match);
                    _matchInfo.currMatch.LocalUser.LocalStatus = OnlineLobby.LocalStatus.StageSelect;
                    onlineOpponents.SetActive(true);
                    UpdateOnlineOpponentTabs(_matchInfo);
                    sys.sharedState.ClearData("online_lobbymatchdata");
                }
            }
            else
            {
                connectionChecker.Disable();
            }

            sys.ToggleLoadingIcon(false);
            OnlineVerifying = false;
            stageSelected = false;
            // The listener tag is cleared again in `MenuClose`.
            invitesTag = InvitesDelegateListener.Activate(gameObject, null, this.GotInvite);
        }

        /// <summary>
        /// Rejects a pending selection with `SystemCancelException`, distinct from the user-cancel
        /// `OperationCanceledException`, before joining the invite.
        /// </summary>
        void GotInvite(MainInvitesListener.Invite invite)
        {
            if (currTag != null)
            {
                // cancel tag
                var t = currTag;
                currTag = null;
                t.Reject(new SystemCancelException("Invite cancel"));
            }
            invite.Join();
        }

        /// <summary>
        /// Null `stages` keeps whatever the slots already show. The returned job stays pending
        /// until done, cancel, close or an invite settles it.
        /// </summary>
        private Job<Result> Init(MenuSystem sys, bool isOnline, StageMetaData[] stages)
        {
            var tag = new JobTag<Result>();

            if (stages != null)
            {
                _slots.Apply(stages);
            }
            
            this.isOnline = isOnline;

            if (!isOnline)
            {
                connectionChecker.Disable();
            }

            WaitForSelect(sys, tag);

            return tag.Job;
        }

        /// <summary>
        /// Both handlers capture this call's `tag`, not the `currTag` field, so each settles the
        /// job it was created for.
        /// </summary>
        void WaitForSelect(MenuSystem sys, JobTag<Result> tag)
        {
            this.currTag = tag;
            this.canceled = false;
            if (_onCancel != null && !OnlineVerifying) _onCancel.Func = _ =>
            {
                stageSelected = false;

                sys.ToggleLoadingIcon(false);

                canceled = true;

                currTag = null;

                tag.Reject(new OperationCanceledException("User cancel"));
            };

            // The chosen stage is read back through `RetrieveStageSelection` rather than passed in
            // by the action.
            _onDone.Func = _ =>
            {
                if (!stageSelected)
                {
                    stageSelected = true;
                        
                    if (isOnline && !OnlineVerifying)
                    {
                        if (!canceled)
                        {
                            currTag = null;
                            var sel = sys.sharedState.RetrieveStageSelection();
                            tag.Resolve(new Result(sel.id, sel.stageSettings, sel.idx));
                        }
                    }
                    else
                    {
                        if (!canceled)
                        {
                            currTag = null;
                            var sel = sys.sharedState.RetrieveStageSelection();
                            tag.Resolve(new Result(sel.id, sel.stageSettings, sel.idx));
                        }

                    }
                }
            };
        }

        IEnumerator PSPLusCheckWaiter(MenuSystem sys, JobTag<Result> tag)
        {
            yield return new WaitForSeconds(0.2f);
        }

        /// <summary>
        /// `canceled` is set so a done press arriving after close cannot resolve.
        /// </summary>
        public override void MenuClose()
        {
            canceled = true;
            if (currTag != null)
            {
                // cancel tag
                var t = currTag;
                currTag = null;
                t.Reject(new OperationCanceledException("User cancel"));
            }
            if (invitesTag != null)
            {
                invitesTag.Clear();
            }
        }

        /// <summary>
        /// Entry point for callers: resolves with the chosen stage, or is rejected on cancel, close
        /// or invite.
        /// </summary>
        public static Job<Result> SelectStage(MenuSystem sys, bool isOnline, StageMetaData[] stages = null)
        {
            return sys.SwitchAndFetch<StageSelectScreen>("stageselect")
                .Then(screen => screen.Init(sys, isOnline, stages));
        }

        /// <summary>
        /// Static, so it finds the scene's `StageSelectScreen` through `FindObjectOfType` and does
        /// nothing without one. All slots are hidden, then players - 1 are shown; for example, 4
        /// players shows slots 0 to 2. Tabs are cleared, and slot i is filled with the i-th
        /// non-local user, in `infoList` order, skipping null entries.
        /// </summary>
        public static void UpdateOnlineOpponentTabs(OnlineMatchInfo onlineMatchInfo)
        {
            var sss = GameObject.FindObjectOfType<StageSelectScreen>();
            if (sss != null)
            {
                foreach (var item in sss.onlineOpponentSlotsList)
                {
                    item.gameObject.SetActive(false);
                }

                for (int i = 0; i < onlineMatchInfo.currMatch.Rules.players - 1; i++)
                {
                    sss.onlineOpponentSlotsList[i].gameObject.SetActive(true);
                }

                sss.CleanOnlineOpponentTabs();

                var realUsers = new List<OnlineMatchInfoListItem>();

                foreach (var item in onlineMatchInfo.infoList)
                {
                    if (item != null && item.currUser != null && !item.currUser.IsLocal)
                    {
                        realUsers.Add(item);
                    }
                }

                for (int i = 0; i < realUsers.Count; i++)
                {
                    var currItem = realUsers[i];

                    sss.onlineOpponentSlotsList[i].GetComponentInChildren<OnlineOpponentTab>(true).Setup(currItem);
                }
            }
        }

        /// <summary>
        /// The true argument finds tabs in inactive slots too, so hidden slots are cleared as well.
        /// </summary>
        void CleanOnlineOpponentTabs()
        {
            foreach (var item in this.onlineOpponentSlotsList)
            {
                item.GetComponentInChildren<OnlineOpponentTab>(true).Clear();
            }
        }
    }
}

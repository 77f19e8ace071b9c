/*
 * Presents a lobby-creation popup and returns the chosen privacy and competitive settings as an
 * asynchronous Job. Display opens the popup screen, then Init registers the press handler and
 * creates the pending JobTag. Confirming reads both switches, clears the tag, closes the popup and
 * resolves the job through a queued action. If the popup closes while the tag is still set, the
 * job is rejected with OperationCanceledException.
 */
using Quatevik.Async;
using System;
using UnityEngine;

namespace Melvorio
{
    public class OnlineCreateLobby : MenuUpdatable
    {
        public struct Result
        {
            public bool privacy;
            public bool competitive;
            public Result(bool privacy, bool competitive)
            {
                this.privacy = privacy;
                this.competitive = competitive;
            }
        }

        [SerializeField] MenuUpdateSwitch _privacy = null;
        [SerializeField] MenuUpdateSwitch _competitive = null;
        [SerializeField] MenuActionFunc _onConfirm = null;

        private MenuSystem currSys;
        private JobTag<Result> job;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            currSys = sys;
            _onConfirm.SetFunc(ClickedButton);
        }

        public override void MenuClose()
        {
            // The field is cleared before rejecting, so a later confirm or close cannot settle the
            // same job again.
            JobTag<Result> job = this.job;
            this.job = null;
            if (job != null)
                job.Reject(new OperationCanceledException("Prompt cancelled"));
        }

        Job<Result> Init(MenuSystem sys)
        {
            // Passes null shared state, since MenuOpen here uses only the menu system.
            MenuOpen(sys, null);
            job = new JobTag<Result>();
            return job.Job;
        }

        private void ClickedButton(object state)
        {
            currSys.ToggleLoadingIcon(true);
            // A switch at index 0 means false, and any other index means true.
            bool privacy = ((_privacy.CurrentFocus == 0) ? false : true);
            bool mode = ((_competitive.CurrentFocus == 0) ? false : true);
            // Taken and cleared first, so the MenuClose caused by RequestClosePopup finds no job
            // and does not reject it.
            JobTag<Result> tag = this.job;
            this.job = null;
            if(tag != null)
            {
                currSys.RequestClosePopup();
                // Resolution is deferred through the menu system's action queue instead of
                // happening inside the click handler.
                currSys.QueueAction(() => {
                    tag.Resolve(new Result(privacy, mode));
                });
            }
        }

        public static Job<Result> Display(MenuSystem sys, string screen)
        {
            return sys.PopupAndFetch<OnlineCreateLobby>(screen)
                      .Then((prompt) => prompt.Init(sys));
        }
    }
}

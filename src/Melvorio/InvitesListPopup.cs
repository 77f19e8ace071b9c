/*
 * Popup that lists several invites and reports one choice back through a job. Show opens the
 * "inviteslist" popup. When the menu system hands back the screen, Setup keeps the job's tag and
 * maps one row component per invite. Picking a row resolves with Join and that invite, while the
 * clear and cancel actions resolve with no invite. Each path first asks the menu system to close
 * the popup. If the popup cannot be fetched, the job is rejected with that error.
 */
using Quatevik.Async;
using SlapNetwork;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class InvitesListPopup : MenuUpdatable
    {
        public enum Mode
        {
            Clear,
            Join,
            Cancel,
        }

        public struct Result
        {
            public Mode mode;
            public MainInvitesListener.Invite selected;

            public Result(Mode mode, MainInvitesListener.Invite sel)
            {
                this.mode = mode;
                selected = sel;
            }
        }

        [SerializeField] private Transform _listRoot;
        [SerializeField] private InvitesListItem _listItem;
        [SerializeField] private MenuActionFunc _onClear;
        [SerializeField] private MenuActionFunc _onCancel;

        /// <summary>
        /// Row components kept across calls and handed to ArrayUtility.MapComponentPool, together
        /// with the invites, on each Setup.
        /// </summary>
        private List<InvitesListItem> invitesList = new List<InvitesListItem>();
        private MenuSystem currSys;
        private JobTag<Result> onDone;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            currSys = sys;

            // Both actions are optional, so each callback is hooked up only when its field is
            // assigned.
            if (_onClear != null)
            {
                _onClear.Func = ClickedClear;
            }
            if (_onCancel != null)
            {
                _onCancel.Func = ClickedCancel;
            }
        }

        private void Setup(MainInvitesListener.Invite[] invites, JobTag<Result> onDone)
        {
            this.onDone = onDone;

            ArrayUtility.MapComponentPool(_listItem, invitesList, invites, (item, data) =>
            {
                item.Apply(data, ClickedInvite);
            }, _listRoot);
        }

        private void ClickedInvite(InvitesListItem item)
        {
            Resolve(new Result(Mode.Join, item.Data));
        }

        private void ClickedClear(object ctx)
        {
            Resolve(new Result(Mode.Clear, null));
        }

        private void ClickedCancel(object ctx)
        {
            Resolve(new Result(Mode.Cancel, null));
        }

        /// <summary>
        /// Shared by all three choices: the close request always comes before the job is resolved.
        /// </summary>
        private void Resolve(Result res)
        {
            currSys.RequestClosePopup();
            onDone.Resolve(res);
        }

        public static Job<Result> Show(MenuSystem sys, MainInvitesListener.Invite[] invites)
        {
            var tag = new JobTag<Result>();
            sys.PopupAndFetch<InvitesListPopup>("inviteslist").Then(scr =>
            {
                scr.Setup(invites, tag);
            }, tag.Reject);

            return tag.Job;
        }
    }
}

/*
 * Popup that asks the player to accept or reject a single invite and reports the answer through a
 * job. Show opens the "invitespopup" popup. When the screen is fetched, Setup keeps the job's tag
 * and writes the prompt text; a failed fetch rejects the job. Either button requests the popup to
 * close and then resolves the job with Accept or Reject.
 */
using Quatevik.Async;
using SlapNetwork;
using UnityEngine;

namespace Melvorio
{
    public class InvitesPopup : MenuUpdatable
    {
        public enum Result
        {
            Accept,
            Reject
        }

        [SerializeField] private MenuTextContent _text;
        [SerializeField] private MenuActionFunc _onAccept;
        [SerializeField] private MenuActionFunc _onReject;

        private JobTag<Result> onDone;
        private MenuSystem currSys;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            currSys = sys;
            _onAccept.Func = OnAccept;
            _onReject.Func = OnReject;
        }

        private void Setup(MainInvitesListener.Invite invite, JobTag<Result> onDone)
        {
            this.onDone = onDone;

            if (_text != null)
            {
                // Without an inviter name, the prompt uses a generic localized message instead of
                // one that names the sender.
                if (string.IsNullOrEmpty(invite.Data.username))
                {
                    _text.SetLocalizedString("online_unknown_invite");
                }
                else
                {
                    _text.SetLocalizedString("online_new_invite", invite.Data.username);
                }
            }
        }

        private void OnAccept(object s)
        {
            currSys.RequestClosePopup();
            onDone.Resolve(Result.Accept);
        }

        private void OnReject(object s)
        {
            currSys.RequestClosePopup();
            onDone.Resolve(Result.Reject);
        }

        public static Job<Result> Show(MenuSystem menuSys, MainInvitesListener.Invite data)
        {
            var tag = new JobTag<Result>();
            menuSys.PopupAndFetch<InvitesPopup>("invitespopup").Then(scr =>
            {
                scr.Setup(data, tag);
            }, tag.Reject);

            return tag.Job;
        }
    }
}

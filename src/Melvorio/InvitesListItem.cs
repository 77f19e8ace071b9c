/*
 * Shows one received invite as a list row. Apply stores the invite and the click callback, then
 * asks the invite's lobby for its full data. Once that request settles, DoApply fills the title
 * and info text on the Unity thread. The title comes from the lobby's "title" entry, and the info
 * line is built from the inviter's name and the invite's receive time.
 */
using Quatevik.Async;
using SlapNetwork;
using System;
using UnityEngine;

namespace Melvorio
{
    public class InvitesListItem : MonoBehaviour
    {
        [SerializeField] private MenuTextContent _title;
        [SerializeField] private MenuTextContent _info;
        [SerializeField] private MenuActionFunc _onClick;

        private Action<InvitesListItem> onClick;

        public MainInvitesListener.Invite Data { get; private set; }

        public void Apply(MainInvitesListener.Invite invite, Action<InvitesListItem> onClick)
        {
            this.Data = invite;
            this.onClick = onClick;

            _onClick.Func = Clicked;

            invite.Data.lobby.RequestFullData().Then(data =>
            {
                // On failure the error is logged and the row is still filled in, using a default
                // LobbyExtData, so the item shows either way.
                SlapNet.RunOnUnityThread(() => DoApply(invite, data));
            }, err =>
            {
                Debug.LogException(err);
                SlapNet.RunOnUnityThread(() => DoApply(invite, default(LobbyExtData)));
            });
        }

        /// <summary>
        /// Returns the value of the first pair whose key matches. Returns an empty string when the
        /// list is null or has no such key.
        /// </summary>
        private static string GetData(string key, System.Collections.Generic.List<LobbyDataPair> data)
        {
            if (data != null)
            {
                foreach(var d in data)
                {
                    if (d.key == key)
                    {
                        return d.value;
                    }
                }
            }
            return string.Empty;
        }

        private void DoApply(MainInvitesListener.Invite invite, LobbyExtData data)
        {
            _title.SetString(GetData("title", data.lobbyData));
            _info.SetLocalizedString("online_invite_info", invite.Data.username, invite.Timestamp.ToLongTimeString());
        }

        private void Clicked(object ctx)
        {
            onClick.Invoke(this);
        }
    }
}

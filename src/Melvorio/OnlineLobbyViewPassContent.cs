/*
 * Popup that shows a lobby's password read-only and, for the lobby owner, offers buttons to
 * generate a new one or clear it. Show opens the popup and calls Init once it is fetched. Both
 * buttons go through DoSetPass, which updates the text field and then writes the password into the
 * lobby settings.
 */
using Quatevik.Async;
using UnityEngine;
using SlapNetwork;

namespace Melvorio
{
    public class OnlineLobbyViewPassContent : MenuUpdatable
    {
        [SerializeField]
        MenuTextInput _input;
        [SerializeField]
        MenuActionFunc _onNewPass, _onClearPass;
        [SerializeField]
        GameObject _ownerRoot;

        OnlineLobby lobby;

        void Init(OnlineLobby lobby)
        {
            this.lobby = lobby;
            var pass = lobby.LobbySettings.pass;
            _input.SetString(pass);
            _input.Disabled = true;
            if (_ownerRoot != null)
                _ownerRoot.SetActive(lobby.IsOwner);
            // Handlers are attached only for the owner, and the owner-only controls are hidden for
            // everyone else.
            if (_onNewPass != null
                && lobby.IsOwner)
                _onNewPass.Func = SetNewPass;
            if (_onClearPass != null
                && lobby.IsOwner)
                _onClearPass.Func = ClearPass;
        }

        void PassUpdated(string pass)
        {
            var basic = lobby.LobbySettings;
            basic.pass = pass;
            lobby.SetLobbySettings(basic);
        }

        void DoSetPass(string newPass)
        {
            _input.SetString(newPass);
            PassUpdated(newPass);
        }

        void SetNewPass(object ctx)
        {
            DoSetPass(OnlineLobbiesContent.GenerateLobbyPassword());
        }

        void ClearPass(object ctx)
        {
            DoSetPass(string.Empty);
        }

        public static void Show(MenuSystem sys, OnlineLobby lobby)
        {
            // Errors from opening the popup go to the shared online error handler.
            sys.PopupAndFetch<OnlineLobbyViewPassContent>("onlinesetlobbypw")
            .Then(ol => ol.Init(lobby))
            .Catch(err => OnlineMenuContent.HandleOnlineError(sys, err));
        }
    }
}

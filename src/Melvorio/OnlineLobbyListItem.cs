/*
 * Fills one row of the online lobby list from a search result and forwards clicks on it to a
 * callback supplied by the caller. Apply must run first, since it stores the lobby that Fire
 * checks and wires up the click action.
 */
using UnityEngine;
using System;
using Quatevik.Async;

namespace Melvorio
{
    public class OnlineLobbyListItem : MonoBehaviour
    {
        [SerializeField]
        MenuActionFunc _onClick;
        [SerializeField]
        MenuTextContent _title;
        [SerializeField]
        MenuTextContent _numPlayers;
        [SerializeField]
        GameObject _competitiveIcon;
        [SerializeField]
        GameObject _casualIcon;

        Action<OnlineLobbyListItem> onClick;

        public OnlineLobbySearcher.LobbyResult Lobby { get; private set; }

        void Fire(object s)
        {
            // A reused row stays bound to Fire even after Apply gives it a closed lobby, because
            // Apply does not unbind the click action, so this check is what blocks clicks on
            // closed lobbies.
            if (Lobby.IsClosed) return;
            onClick?.Invoke(this);
        }

        public void Apply(
            OnlineLobbySearcher.LobbyResult lobby,
            Action<OnlineLobbyListItem> onClick)
        {
            Lobby = lobby;
            this.onClick = onClick;
            if (!lobby.IsClosed)
                _onClick.SetFunc(Fire);
            _title.SetFilteredString(lobby.LocalizedTitle);
            if (_numPlayers != null)
                _numPlayers.SetLocalizedString("online_lobbies_players_format",
                    lobby.CurrMembers, lobby.MaxMembers);

            // Set competitive/casual icons.
            if (lobby.IsCompetitive)
            {
                _casualIcon.SetActive(false);
                _competitiveIcon.SetActive(true);
            }
            else
            {
                _casualIcon.SetActive(true);
                _competitiveIcon.SetActive(false);
            }
        }
    }
}

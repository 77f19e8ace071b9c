/*
 * One entry of the lobby's match list, showing the match status and its players and opening the
 * match through the caller's callback. OnFocus shows this match in the match window and its rules
 * in the rules panel, so matchWindow and onlineRulesInfo must be set before the entry can take
 * focus.
 */
using System.Collections.Generic;
using UnityEngine;
using Quatevik.Async;
using System;
using SlapNetwork;

namespace Melvorio
{
    public class OnlineMatchListItem : MenuFocusable
    {
        public MenuTextContent _matchTitle;
        public MenuTextContent _status;
        public OnlinePlayerListItem _playerListItem;
        public MenuActionFunc _onClick;
        public Transform joinAsPopupPosition;
        public LobbyMatchWindow matchWindow { get; set; }
        public OnlineRulesInfo onlineRulesInfo { get; set; }

        List<OnlinePlayerListItem> playerList = new List<OnlinePlayerListItem>();
        public OnlineLobby.Match CurrentMatch { get; private set; }
        List<OnlineLobby.User> userList = new List<OnlineLobby.User>();

        public void Apply(OnlineLobby.Match match, Action<OnlineLobby.Match> onClick, OnlineLobbyContent onlineLobbyContent)
        {
            CurrentMatch = match;
            // A match with a RealMatch is treated as already playing and gets no click handler.
            // Only open matches pass themselves to onClick.
            if (match.RealMatch != null)
            {
                if (_status != null)
                    _status.SetString("playing");
                _onClick.SetFunc(null);
            }
            else
            {
                if (_status != null)
                    _status.SetString("open");
                _onClick.SetFunc(_ => onClick(match));
            }
            
            userList.Clear();
            match.GetUsers(userList);
            ArrayUtility.MapComponentPool(_playerListItem, playerList, userList,
                (item, user) => item.Apply(user), null);
        }

        public override void OnFocus()
        {
            matchWindow.UpdateMatchWindow(this);
            onlineRulesInfo.Apply(CurrentMatch.Rules);
        }

        public List<OnlineLobby.User> GetUsersList()
        {
            // Returns the list this item refills on each Apply rather than a copy, so callers see
            // later changes.
            return userList;
        }
    }
}

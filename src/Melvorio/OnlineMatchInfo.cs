/*
 * Keeps a list of per-user info rows in sync with the users of one online match. Apply subscribes
 * to the match's join and leave events, and each event rebuilds the whole list. OnDestroy removes
 * those subscriptions. Every rebuild also refreshes the opponent tabs on the setup and stage
 * select screens.
 */
using UnityEngine;
using System.Collections.Generic;
using SlapNetwork;

namespace Melvorio
{
    public class OnlineMatchInfo : MonoBehaviour
    {
        [SerializeField]
        Transform _listRoot;

        [SerializeField]
        OnlineMatchInfoListItem _listItem;

        [SerializeField]
        GameMetaData _metadata;

        List<OnlineLobby.User> userList = new List<OnlineLobby.User>();
        public List<OnlineMatchInfoListItem> infoList = new List<OnlineMatchInfoListItem>();
        List<CharacterMetaData> currentCharacterMetaDatasList = new List<CharacterMetaData>();

        public OnlineLobby currLobby { get; set; }
        public OnlineLobby.Match currMatch { get; set; }

        public void Apply(OnlineLobby lobby, OnlineLobby.Match match)
        {
            // Without an assigned root, rows are parented under this object.
            if (_listRoot == null)
                _listRoot = transform;
            currLobby = lobby;
            currMatch = match;
            match.OnUserJoined += UserJoined;
            match.OnUserLeft += UserLeft;
            RebuildList();
        }

        void OnDestroy()
        {
            if (currMatch != null)
            {
                currMatch.OnUserJoined -= UserJoined;
                currMatch.OnUserLeft -= UserLeft;
                currMatch = null;
            }
        }

        public void RebuildList()
        {
            userList.Clear();
            currMatch.GetUsers(userList);
            // MapComponentPool pairs the rows held in infoList with the freshly filled userList,
            // using _listItem as the template and _listRoot as the parent, and applies each pair
            // through the lambda.
            ArrayUtility.MapComponentPool(_listItem, infoList, userList,
                   (info, user) => info.Apply(currLobby, user, _metadata, this), _listRoot);
            SetUpGame.UpdateOnlineOpponentTabs(this);
            StageSelectScreen.UpdateOnlineOpponentTabs(this);
        }

        void UserJoined(OnlineLobby.User user)
        {
            RebuildList();
        }

        void UserLeft(OnlineLobby.User user)
        {
            RebuildList();
        }
    }
}

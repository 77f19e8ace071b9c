/*
 * Popup of per-player actions for a lobby user, with blocking wired through the given block list.
 * Show opens the popup and then calls Init to store the user and block list, which SetUserBlock
 * and MenuOpen read. Init also hides the report button and shows the gamecard button.
 */
using Quatevik.Async;
using UnityEngine;
using System;

namespace Melvorio
{
    public class OnlineManagePlayer : MenuUpdatable
    {
        [SerializeField]
        MenuActionFunc _blockUser;
        [SerializeField]
        MenuActionFunc _reportUser;
        [SerializeField]
        MenuActionFunc _seeGamecard;

        OnlineLobby.User currUser;
        OnlineBlockList currBlockList;

        void Init(OnlineLobby.User user, OnlineBlockList blockList)
        {
            currUser = user;
            currBlockList = blockList;
            _reportUser.gameObject.SetActive(false);
            _seeGamecard.gameObject.SetActive(true);
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            if (_blockUser != null)
                _blockUser.Func = SetUserBlock;

            _seeGamecard.gameObject.SetActive(false);
            if(currUser.Platform != "xbox")
            {                
                _seeGamecard.gameObject.SetActive(false);
            }
        }

        void SetUserBlock(object ctx)
        {
            currBlockList.BlockUser(currUser);
        }
        /// <summary>
        /// Resolves the user's full platform id asynchronously. The Then step passes the id through
        /// unchanged, so the job yields exactly what GetFullUserId yields.
        /// </summary>
        public static Job<string> RequestPlatformID(OnlineLobby.User user)
        {
         
                return user.Id.GetFullUserId().Then(uid =>
                {
                    return uid;
                });
        }

        public static void Show(MenuSystem sys, OnlineLobby.User user,
            OnlineBlockList blockList)
        {
            sys.PopupAndFetch<OnlineManagePlayer>("onlinemanageplayer")
            .Then(s => s.Init(user, blockList));
        }
    }
}

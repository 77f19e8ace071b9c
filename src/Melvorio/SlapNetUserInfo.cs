/*
 * Caches a nickname and avatar textures per user and hands them out to callers. The first request
 * for a user creates a cache entry and starts asynchronous username and avatar fetches, which fill
 * that entry's fields later. Until those finish, GetNickname returns null and GetAvatar falls back
 * to avatarNone. ClearAllFriendInfo empties the cache, so the next access fetches everything
 * again.
 */
using System.Collections.Generic;

using Quatevik.Async;
using SlapNetwork;
using UnityEngine;


namespace Melvorio
{
    // this class stores avatars and nicknames of users that have been requested. It basically
    // acts as a cache and interface to the client for requesting data that takes time
    public class SlapNetUserInfo
    {
        Dictionary<IUser, FriendInfo> friendInfo = new Dictionary<IUser, FriendInfo>();
        /// <summary>
        /// Shared by every null user. Its user is null, so UpdateTextures on it returns at once and
        /// its fields stay empty.
        /// </summary>
        private static FriendInfo DummyFriendInfo = new FriendInfo(null);
        public Texture2D avatarNone;

        IClient netClient;

        public class FriendInfo
        {
            IUser user;
            public string nickname;
            public Texture2D largeAvatar;
            public Texture2D mediumAvatar;
            public Texture2D smallAvatar;

            public FriendInfo(IUser user)
            {
                this.user = user;
            }

            // if the texures are null, call this
            public void UpdateTextures()
            {
                if(user == null)
                    return;

                user.GetAvatar()
                .Then((TextureData data) => {
                     // One decoded texture is assigned to all three sizes, so GetAvatar returns
                     // the same image whichever size is asked for.
                     return SlapNetwork.SlapNet.PushToUnityThread<Texture2D, TextureData>(data, (TextureData texData) => {
                        // The 16x16 size is only a placeholder, because Unity's LoadImage resizes
                        // the texture to the decoded image's dimensions.
                        Texture2D newTexture = new Texture2D(16, 16);
                        newTexture.LoadImage(texData.data);
                        largeAvatar = newTexture;
                        mediumAvatar = newTexture;
                        smallAvatar = newTexture;
                        return newTexture;
                    });
                });
            }

        }

        FriendInfo AccessInfo(IUser id)
        {
            if(id == null)
            {
                Debug.LogWarning("Attempt to access friend info for invalid user");
                return DummyFriendInfo;
            }

            if(friendInfo.ContainsKey(id))
                return friendInfo[id];

            FriendInfo info = new FriendInfo(id);
            // The nickname stays null until the username job resolves.
            id.GetUsername().Then((string d) => {return info.nickname = d;});
            info.UpdateTextures();
            friendInfo.Add(id, info);
            return info;
        }

        public string GetNickname(IUser id)
        {
            FriendInfo info = AccessInfo(id);
            return info.nickname;
        }

        public bool GetAvatar(IUser id, int size, out Texture2D tex)
        {
            FriendInfo info = AccessInfo(id);
            tex = null;
            // Sizes of 0 or below map to small and 1 maps to medium. Anything higher maps to
            // large, so a size of 5 returns largeAvatar.
            if(size <= 0)
                tex = info.smallAvatar;
            else if(size == 1)
                tex = info.mediumAvatar;
            else
                tex = info.largeAvatar;

            if(tex == null)
                tex = avatarNone;
            // Returns false only when the cached avatar and avatarNone are both null.
            return tex != null;
        }

        public void UpdateAvatarTextures(IUser id)
        {
            if(netClient.ConnectionStatus != ConnectionStatus.Connected)
                return;

            // For a user not yet cached, AccessInfo has already started an avatar fetch, so this
            // call starts a second one.
            FriendInfo info = AccessInfo(id);
            info.UpdateTextures();
        }

        public void ClearAllFriendInfo()
        {
            friendInfo.Clear();
        }

        public SlapNetUserInfo(IClient netClient)
        {
            this.netClient = netClient;
        }
    }
}

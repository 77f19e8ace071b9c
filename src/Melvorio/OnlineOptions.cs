/*
 * Runs the online options screen: a player info panel, an avatar picker, a region list and a
 * blocklist clear button, all working on the OnlineData stored in shared state under "onlinedata".
 * Avatars are listed unlocked first. Choosing an unlocked avatar stores its shop-list index as the
 * profile sprite ID, saves the options and sends the index to the server as user data. Choosing a
 * different region saves it as preferred, clears the online data and reopens the online menu. Each
 * frame, Update attaches the scroll view for whichever group has focus and resets the other
 * group's scroll position.
 */
using SlapNetwork;
using System.Collections.Generic;
using UnityEngine;
using RegionData = SlapNetwork.RegionData;

namespace Melvorio
{
    public class OnlineOptions : MenuUpdatable
    {
        private MenuSystem _currSys;
        private MenuSharedState _sharedState;
        /// <summary>
        /// Fetched in MenuOpen; every handler reads the client and the blocklist through it.
        /// </summary>
        private OnlineMenuContent.OnlineData _currData;

        [Header("Player Information")]
        [SerializeField] PlayerInformation _playerInformation = null;

        [Header("Input flow")]
        [SerializeField] MenuInputFlow _menuFlow = null;
        [SerializeField] MenuScreen _menuScreen = null;
        [SerializeField] MenuScrollView _regionScroll = null;
        [SerializeField] MenuScrollView _avatarScroll = null;

        [Header("Avatar")]
        [SerializeField] AvatarData _baseAvatar = null;
        [SerializeField] Unlocks.ShopItemList _avatarUnlocks = null;
        [SerializeField] RectTransform _avatarHolder = null;
        List<Unlocks.ShopItem> _unlockedAvatars;
        List<Unlocks.ShopItem> _lockedAvatars;
        /// <summary>
        /// A focused updatable with exactly this name is treated as an avatar entry in Update.
        /// </summary>
        string avatarButtonName = "avatar";

        [Header("Region")]
        [SerializeField] OnlineRegionListItem _baseRegion = null;
        [SerializeField] RectTransform _regionHolder = null;
        [SerializeField] OnlineConnectionChecker _connectionChecker = null;
        private List<OnlineRegionListItem> _regionList = new List<OnlineRegionListItem>();
        /// <summary>
        /// Set only when the region request returns a non-empty array.
        /// </summary>
        private SlapNetwork.RegionData[] regions;

        [Header("Clear Blocklist")]
        [SerializeField] MenuActionFunc _clearBtn = null;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            _currSys = sys;
            _sharedState = sharedState;
            _currData = sharedState.GetData<OnlineMenuContent.OnlineData>("onlinedata");

            SetUpRegions();
            SetUpAvatars();
            _clearBtn.Func = (_) => { ClearBlockList(); };

            IUser user = _currData.client.User;
            // The avatar shown comes from the locally saved profile, not from server user data.
            int profileId = OptionsSystem.Instance.Profile.SpriteId;
            string name = "";
            long rank = 0;

            // The info panel is filled right below, then refreshed as each callback delivers the
            // name or rank.
            user.GetUsername().Then(_name =>
            {
                name = _name;
                _playerInformation.SetPlayerInformation(profileId, name, rank, true, false, true, false);
            });
            _currData.GetRankings().Then(rankings =>
            {
                rank = rankings.OwnScore;
                _playerInformation.SetPlayerInformation(profileId, name, rank, true, false, true, false);
            });
            // Until either callback arrives, the panel shows an empty name and rank 0.
            _playerInformation.SetPlayerInformation(profileId, name, rank, true, false, true, false);
        }

        void ClearBlockList()
        {
            Debug.Log("Clear");
            _currData.localBlocklist.Clear();
        }

        void SetUpAvatars()
        {
            _unlockedAvatars = new List<Unlocks.ShopItem>();
            _lockedAvatars = new List<Unlocks.ShopItem>();

            // Sorted the same way as JukeboxScreen.SetupSongs: unlockAll lists everything, null or
            // keyless items are dropped, default unlocks are stored locally, and unlocked items
            // come before locked ones.
            foreach (var song in _avatarUnlocks.GetItems())
            {
                if (_sharedState.unlockAll)
                {
                    _unlockedAvatars.Add(song);
                    continue;
                }

                
                if (song == null || song.GetUnlockKeys().Length == 0)
                    continue;

                string unlockKey = song.GetUnlockKeys()[0];
                if (song.ItemInfo.defaultUnlock)
                {
                    Unlocks.LocalUnlocks.Default.Unlock(unlockKey, null);
                    _unlockedAvatars.Add(song);
                }
                else if (Unlocks.UnlocksSystem.Current.IsUnlocked(unlockKey))
                {
                    _unlockedAvatars.Add(song);
                }
                else
                {
                    _lockedAvatars.Add(song);
                }
            }

            List<Unlocks.ShopItem> _allAvatars = new List<Unlocks.ShopItem>(_unlockedAvatars);
            _allAvatars.AddRange(_lockedAvatars);

            List<AvatarData> bottomAvatars = new List<AvatarData>();
            AvatarData lastAvatar = null;
            
            for(int i = 0; i < _allAvatars.Count; i ++)
            {
                Unlocks.ShopItem badge = _allAvatars[i];
                
                lastAvatar = Instantiate(_baseAvatar, _avatarHolder, false);
                lastAvatar.Apply(badge, _sharedState.unlockAll);
                // badge is a per-iteration local, so each handler keeps its own item.
                lastAvatar.GetComponentInChildren<MenuActionFunc>().Func = (_) => { ClickedAvatar(badge); };

                // Collects the last four avatars; with 10 avatars, indexes 6 to 9 qualify.
                if (_allAvatars.Count - i <= 4)
                {
                    bottomAvatars.Add(lastAvatar);
                }
            }
            
            // Each of these gets the very last avatar as its forced down neighbour, so pressing
            // down from the final entries lands on the last one.
            foreach (var avatar in bottomAvatars)
            {
                if (lastAvatar != null)
                {
                    avatar.menuButton.ForcedDownMenuUpdatable = lastAvatar.menuButton;
                }
            }
        }

        void ClickedAvatar(Unlocks.ShopItem badge)
        {
            // Locked avatars are shown but ignore clicks unless unlockAll is set.
            if (Unlocks.UnlocksSystem.Current.IsUnlocked(badge.GetUnlockKeys()[0]) || _sharedState.unlockAll)
            {
                OptionsSystem.ProfileOptions profile = OptionsSystem.Instance.Profile;
                
                // The sprite ID is the index in the unsorted shop list, not the displayed
                // position, so a locked item moved to the end keeps its original index. Nothing
                // changes when the item is not found or is already selected.
                int id = System.Array.IndexOf(_avatarUnlocks.GetItems(), badge);
                if (id != -1 && profile.SpriteId != id)
                {
                    string path = badge.ItemInfo.imagePath;
                    
                    // An empty image path leaves the panel picture unchanged, but the ID is still
                    // saved and sent.
                    if(!path.Equals(""))
                    {
                        _playerInformation.Avatar.SetResourceTexture(path);
                    }

                    profile.SpriteId = id;
                    OptionsSystem.Instance.Flush();

                    SlapNetwork.UserData data = new SlapNetwork.UserData();
                    data.AddInt("spriteId", id);
                    _currData.client.SetUserData(data);
                }
            }
        }

        void SetUpRegions()
        {
            // Regions are stored in a callback, and the region list is built there once they
            // arrive.
            SlapNet.GetNetwork().GetAvailableRegions().Then(regs =>
            {
                // With no regions, nothing is built and the regions field stays as it was.
                if (regs == null || regs.Length == 0)
                {
                    Debug.LogWarning("No regions available");
                    return;
                }

                RegionData cur;
                _currData.client.CurrentRegion(out cur);
                
                this.regions = regs;

                List<RegionData> regionModels = new List<RegionData>();
                // A default-constructed RegionData heads the list, ahead of the fetched regions.
                regionModels.Add(new RegionData());
                regionModels.AddRange(regions);
                
                // Entries named "tr" are dropped; the loop walks this.regions rather than
                // regionModels, so removing from the list does not disturb the iteration.
                foreach (RegionData reg in this.regions)
                {
                    if (reg.name == "tr")
                    {
                        regionModels.Remove(reg);
                    }
                }
                
                // Each model is applied to an item in _regionList under _regionHolder, with
                // ClickedRegion as its click handler.
                ArrayUtility.MapComponentPool(_baseRegion, _regionList, regionModels, (item, data) =>
                {
                    item.Apply(data, ClickedRegion);
                }, _regionHolder);
                
                // The last child under the holder is made its own down neighbour, so pressing down
                // on the final region stays there.
                int lastregionIndex = _regionHolder.childCount - 1;
                
                MenuButton lastRegion = _regionHolder.GetChild(lastregionIndex).GetComponent<MenuButton>();
                lastRegion.ForcedDownMenuUpdatable = lastRegion;
            });
        }

        void ClickedRegion(RegionData data)
        {
            Debug.Log(data.name + " clicked");
            OptionsSystem.OnlineOptions online = OptionsSystem.Instance.Online;
            // Regions are compared by token, so clicking the current preferred region does
            // nothing.
            if (data.token != online.PreferredRegion.token)
            {
                _currSys.ToggleLoadingIcon(true);
                // The new region is saved before the online data and the shared "onlinedata" entry
                // are cleared, so the reopened "onlinemenu" cannot reuse the old data.
                online.PreferredRegion = data;
                OptionsSystem.Instance.Flush();
                _connectionChecker.Disable();
                _currData.Clear();
                _currSys.sharedState.ClearData("onlinedata");
                _currSys.RequestSwitchScreen("onlinemenu");
            }
        }

        private void Update()
        {
            MenuUpdatable currentUpdatable = _menuFlow.GetCurrent();
            
            if(currentUpdatable != null)
            {
                // Avatar entries match by exact name and region entries by a name containing the
                // template's name; any other focus detaches both scroll views and resets both
                // lists.
                if (currentUpdatable.name == avatarButtonName)
                {
                    // Focusing avatars snaps the region list back to the origin and swaps which
                    // scroll view is attached to the screen.
                    _regionHolder.anchoredPosition = new Vector2(0, 0);
                    _menuScreen.RemoveUpdatable(_regionScroll);
                    _menuScreen.AddUpdatable(_avatarScroll);
                }
                else if (currentUpdatable.name.Contains(_baseRegion.name))
                {
                    _avatarHolder.anchoredPosition = new Vector2(0, 0);
                    _menuScreen.RemoveUpdatable(_avatarScroll);
                    _menuScreen.AddUpdatable(_regionScroll);
                }
                else
                {
                    _regionHolder.anchoredPosition = new Vector2(0, 0);
                    _avatarHolder.anchoredPosition = new Vector2(0, 0);
                    _menuScreen.RemoveUpdatable(_regionScroll);
                    _menuScreen.RemoveUpdatable(_avatarScroll);
                }
            }
        }
    }
}

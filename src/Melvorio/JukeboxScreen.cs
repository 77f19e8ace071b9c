/*
 * Runs the jukebox menu. On open it remembers the current music ID, stops the music, and rebuilds
 * one JukeboxButton per song in the shop list, with unlocked songs first and locked ones after.
 * Pressing a button either stops its song or starts it, and starting a song resets every other
 * button to the play icon with its icons hidden. The menu "no" input restarts the remembered music
 * and switches to onBackScreen. MenuOpen must run before Update, because the back path uses the
 * music system found there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class JukeboxScreen : MenuUpdatable
    {
        [SerializeField] string onBackScreen = null;
        [SerializeField] Unlocks.ShopItemList musicUnlocks = null;
        [SerializeField] MusicMetaData musicMetaData = null;
        [SerializeField] Transform buttonsParent = null;
        [SerializeField] JukeboxButton jukeboxButtonPrefab = null;
        
        List<JukeboxButton> jukeboxButtonsList = new List<JukeboxButton>();
        /// <summary>
        /// Rebuilt on each SetupSongs; concatenated, the two lists give the on-screen order.
        /// </summary>
        List<Unlocks.ShopItem> _unlockedSongs;
        List<Unlocks.ShopItem> _lockedSongs;

        private GameInput gameInput = new GameInput();
        
        private GameMusicSystem gameMusicSystem;
        private MenuSharedState menuShared;
        private MenuSystem menuSystem;
        private string previousMusicId;
        
        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            menuSystem = sys;
            menuShared = sharedState;
            
            SetupMusicSystem();
            SetupSongs();
        }

        void OnPressedBack()
        {
            gameMusicSystem.StartMusic(previousMusicId);
            menuSystem.RequestSwitchScreen(onBackScreen);
        }

        void SetupMusicSystem()
        {
            GameMusicSystem.TryGetInstance(out gameMusicSystem);
            // The ID is read before StopMusic so OnPressedBack can resume the same track.
            previousMusicId = gameMusicSystem.CurrentMusicID;
            gameMusicSystem.StopMusic();
        }

        void SetupSongs()
        {
            _unlockedSongs = new List<Unlocks.ShopItem>();
            _lockedSongs = new List<Unlocks.ShopItem>();

            // Buttons from a previous open are destroyed first so reopening does not duplicate
            // entries; the null check skips buttons already destroyed.
            foreach (var oldButton in jukeboxButtonsList)
            {
                if (oldButton != null)
                    Destroy(oldButton.gameObject);
            }
            jukeboxButtonsList.Clear();
            
            foreach (var song in musicUnlocks.GetItems())
            {
                // With unlockAll every item is listed as unlocked, before the null and empty-key
                // checks below are reached.
                if (menuShared.unlockAll)
                {
                    _unlockedSongs.Add(song);
                    continue;
                }
                    
                // Items that are null or have no unlock keys get no button at all.
                if (song == null || song.GetUnlockKeys().Length == 0)
                    continue;

                string unlockKey = song.GetUnlockKeys()[0];
                // Default-unlock items are also written to the local unlock store while they are
                // listed.
                if (song.ItemInfo.defaultUnlock)
                {
                    Unlocks.LocalUnlocks.Default.Unlock(unlockKey, null);
                    _unlockedSongs.Add(song);
                }
                else if (Unlocks.UnlocksSystem.Current.IsUnlocked(unlockKey))
                {
                    _unlockedSongs.Add(song);
                }
                else
                {
                    _lockedSongs.Add(song);
                }
            }
            
            // Unlocked songs come first, each group keeping shop-list order; for example, items A
            // (locked), B (unlocked), C (unlocked) give B, C, A.
            List<Unlocks.ShopItem> _allSongs = new List<Unlocks.ShopItem>(_unlockedSongs);
            _allSongs.AddRange(_lockedSongs);


            foreach (var musicItem in _allSongs)
            {
                CreateButton(musicItem);
            }
        }

        void CreateButton(Unlocks.ShopItem song)
        {
            // The lookup is by the shop item's name, and a song with no matching music item gets
            // no button.
            MusicMetaData.MusicItem musicItem = musicMetaData.FindMusicItem(song.ItemInfo.name);
            
            if (musicItem != null)
            {
                JukeboxButton button = Instantiate(jukeboxButtonPrefab, buttonsParent, false);
                button.transform.localPosition = Vector3.zero;
                button.Initialize(musicItem, song, this, menuShared.unlockAll);
                
                jukeboxButtonsList.Add(button);
            }
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public Action<object> OnPressedJukeboxButton(JukeboxButton jukeboxButton)
        {
            
            // The active pause icon marks the playing button, so pressing it again stops playback
            // and flips it back to Play.
            if (jukeboxButton.IsPlaying())
            {
                jukeboxButton.SetIcon(JukeboxButton.Icon.Play);
                gameMusicSystem.StopMusic(); 
            }
            else
            {
            
                // Every button, this one included, is reset to Play with hidden icons before this
                // one is set to Pause and shown, so only one button shows Pause.
                ToggleAllButtonsIcons(JukeboxButton.Icon.Play);
                ToggleAllButtonIconsObjects(false);
                gameMusicSystem.StartMusic(jukeboxButton.MusicItem.id);
                    
                jukeboxButton.SetIcon(JukeboxButton.Icon.Pause);
                jukeboxButton.ToggleIconsObject(true);
            }

            return null;
        }

        void ToggleAllButtonsIcons(JukeboxButton.Icon icon)
        {
            foreach (var button in jukeboxButtonsList)
            {
                button.SetIcon(icon);
            }
        }

        void ToggleAllButtonIconsObjects(bool on)
        {
            foreach (var button in jukeboxButtonsList)
            {
                button.ToggleIconsObject(on);
            }
        }
        
        void CheckInputs()
        {
            // Menu input is polled into gameInput every frame, and the "no" input acts as back.
            Controllers.PollMenuWithEverything(ref gameInput);
            
            if (Controllers.MenuNo(gameInput.GetBuffer()))
            {
                OnPressedBack();
            }
        }

        private void Update()
        {
            CheckInputs();
        }
    }
}

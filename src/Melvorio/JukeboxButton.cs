/*
 * Drives one jukebox entry: a name label, a play/pause icon pair inside an icons container, and a
 * press callback into JukeboxScreen. When the song is locked, Initialize shows "???", disables
 * both icon images and leaves the press action unset. The active pause icon doubles as the playing
 * state, so IsPlaying reads it instead of keeping a flag. Gaining focus shows the icons container,
 * and losing focus hides it only when the entry is not playing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class JukeboxButton : MenuFocusable
    {
        public enum Icon
        {
            None,
            Play,
            Pause
        }

        [SerializeField] TextMeshProUGUI nameText = null;
        [SerializeField] GameObject iconsObject = null;
        [SerializeField] GameObject playIcon = null;
        [SerializeField] GameObject pauseIcon = null;
        [SerializeField] private MenuActionFunc onPressed = null;
        [HideInInspector] public MusicMetaData.MusicItem MusicItem;


        public void Initialize(MusicMetaData.MusicItem musicItem, Unlocks.ShopItem song, JukeboxScreen jukeboxScreen, bool unlockAll)
        {
            MusicItem = musicItem;
            if (unlockAll || Unlocks.UnlocksSystem.Current.IsUnlocked(song.GetUnlockKeys()[0]))
            {
                
                nameText.text = MusicItem.originalName;
                // Enabling the Image components is separate from SetIcon's GameObject toggling, so
                // a locked entry keeps invisible icons even if SetIcon activates one.
                pauseIcon.GetComponent<Image>().enabled = true;
                playIcon.GetComponent<Image>().enabled = true;
                
                onPressed.Func = (a) => { jukeboxScreen.OnPressedJukeboxButton(this); };
            }
            else
            {
                nameText.text = "???";
                pauseIcon.GetComponent<Image>().enabled = false;
                playIcon.GetComponent<Image>().enabled = false;
            }
        }

        public void SetIcon(Icon icon)
        {
            // Both icons are cleared first so at most one is active afterwards; Icon.None leaves
            // both hidden.
            playIcon.SetActive(false);
            pauseIcon.SetActive(false);

            switch (icon)
            {
                case Icon.Play:
                    playIcon.SetActive(true);
                    break;

                case Icon.Pause:
                    pauseIcon.SetActive(true);
                    break;
                
                default:
                    break;
            }
        }
        
        public bool IsPlaying()
        {
            return pauseIcon.activeSelf;
        }

        public override void OnFocus()
        {
            ToggleIconsObject(true);
        }

        public override void LostFocus()
        {
            // A playing entry keeps its pause icon visible after focus moves away.
            if (!IsPlaying())
            {
                ToggleIconsObject(false);
            }
        }

        public void ToggleIconsObject(bool on)
        {
            iconsObject.SetActive(on);
        }

    }
}

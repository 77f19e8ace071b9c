/*
 * Shows a saving indicator while the file system writes and keeps it up for at least a minimum
 * time. The file system event handler only sets flags. Update reads those flags each frame: it
 * shows the indicator when a write begins and hides it once the write has ended and the timer has
 * run out. A write that begins while the indicator is shown resets the timer and clears the done
 * flag.
 */
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class SavingPopup : MonoBehaviour
    {
        [SerializeField]
        private GameObject _iconRoot;
        [SerializeField]
        private GameObject _loadingIcon;
        [SerializeField]
        private GameObject _loadingIconDefault;
        [SerializeField]
        private GameObject _loadingIconOnly;
        [SerializeField]
        private TMP_Text _text;
        [SerializeField]
        private float _minDisplayTime = 0.5f;
        private float displayTimer = 0.0f;
        private bool gotDone = false;
        private bool gotValue = false;

        private void GotEvent(FileSystem.EventType ev)
        {
            if (ev == FileSystem.EventType.WriteBegin)
            {
                // A WriteBegin also clears the done flag, so an earlier WriteEnd cannot hide the
                // indicator during the new write.
                gotValue = true;
                gotDone = false;
            }
            else if (ev == FileSystem.EventType.WriteEnd)
            {
                gotDone = true;
            }
        }

        private void Start()
        {
            // Starts hidden, then listens for file system events until the object is destroyed.
            Hide();
            FileSystem.Filesystem.OnFilesystemEvent += GotEvent;
        }

        private void OnDestroy()
        {
            FileSystem.Filesystem.OnFilesystemEvent -= GotEvent;
        }

        /// <summary>
        /// Show turns the three loading icons off and the root on; Hide does the reverse.
        /// </summary>
        private void Show()
        {
            _text.text = Localization.save_saving;
            
            _loadingIcon.SetActive(false);
            _loadingIconDefault.SetActive(false);
            _loadingIconOnly.SetActive(false);
            _iconRoot.SetActive(true);
        }

        private void Hide()
        {
            _loadingIcon.SetActive(true);
            _loadingIconDefault.SetActive(true);
            _loadingIconOnly.SetActive(true);
            _iconRoot.SetActive(false);
        }

        private void Update()
        {
            if (gotValue)
            {
                // With the default 0.5, a write that ends after 0.1 seconds stays shown until 0.5
                // seconds have passed. A 2-second write hides on the first frame after WriteEnd.
                displayTimer = _minDisplayTime;
                gotValue = false;
                Show();
            }
            else if (_iconRoot.activeSelf)
            {
                // Unscaled time keeps the countdown running while the game's time scale is zero.
                displayTimer -= Time.unscaledDeltaTime;
                if (displayTimer <= 0.0f && gotDone)
                {
                    Hide();
                }
            }
        }
    }
}

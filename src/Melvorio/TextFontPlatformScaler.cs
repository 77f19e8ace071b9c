/*
 * Sets a TextMeshPro text's default size, auto-size flag and size range from per-platform settings
 * at Start. Four settings sets are held, and Start applies the PC one.
 */
using System;
using UnityEngine;
using TMPro;

namespace Melvorio
{
    [Serializable]
    public class PlatformTextSettings
    {
        public bool useAutoSize = true;

        public int fontSizeDefault = 50;
        public int fontSizeMin = 45;
        public int fontSizeMax = 60;
    }

    public class TextFontPlatformScaler : MonoBehaviour
    {
        public PlatformTextSettings pcSettings;
        public PlatformTextSettings switchSettings;
        public PlatformTextSettings psSettings;
        public PlatformTextSettings xboxSettings;

        public TextMeshProUGUI textToUpdate;

        void Start()
        {
            ApplyTextSettings(pcSettings);
        }

        /// <summary>
        /// Logs an error naming this object and changes nothing when no target text is assigned.
        /// </summary>
        private void ApplyTextSettings(PlatformTextSettings platformSettings)
        {
            if (textToUpdate == null)
            {
                Debug.LogError("textToUpdate variable not assigned for: " + name);
                return;
            }

            // This is the size used when auto sizing is off. With auto sizing on, TextMeshPro fits
            // the text between the min and max sizes.
            textToUpdate.fontSize = platformSettings.fontSizeDefault;
            textToUpdate.enableAutoSizing = platformSettings.useAutoSize;
            textToUpdate.fontSizeMin = platformSettings.fontSizeMin;
            textToUpdate.fontSizeMax = platformSettings.fontSizeMax;
        }
    }
}

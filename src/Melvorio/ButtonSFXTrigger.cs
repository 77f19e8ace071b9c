/*
 * Plays a UI sound on menu focus by passing soundId and both flags to the shared GameUISfxSystem;
 * a null or empty id logs an error and plays nothing.
 */
using UnityEngine;

namespace Melvorio
{
    public class ButtonSFXTrigger : MenuFocusable
    {
        public string soundId = "";

        public bool canBeInterrupted = true;

        public bool shouldStopAll;

        public override void OnFocus()
        {
            PlaySound();
        }

        public void PlaySound()
        {
            if (string.IsNullOrEmpty(soundId))
            {
                Debug.LogError("No sound id assigned");
                return;
            }
            GameUISfxSystem.Instance.PlaySound(soundId, shouldStopAll, canBeInterrupted);
        }
    }
}

/*
 * Plays a configured UI sound through the shared sound system when the object starts, when its
 * menu opens or when it closes, depending on three flags.
 */
namespace Melvorio
{
    using UnityEngine;

    public class UISoundTrigger : MenuUpdatable
    {
        public  string soundId               = "";

        [Space(15f)]
        [Header("Sound Trigger params")]
        public bool playOnStart;
        public bool playOnElementReady;
        public bool playOnHide;

        void Start()
        {
            if (playOnStart)
            {
                PlaySound();
            }
        }

        public override void MenuOpen(MenuSharedState sharedState)
        {
            if (playOnElementReady)
            {
                PlaySound();
            }
        }

        public override void MenuClose()
        {
            if (playOnHide)
            {
                PlaySound();
            }
        }

        public void PlaySound()
        {
            // An empty id is logged as an error and plays nothing.
            if(string.IsNullOrEmpty(soundId))
            {
                Debug.LogError("No sound id assigned");
                return;
            }
            // Always allows interruption and leaves other playing sounds running.
            GameUISfxSystem.Instance.PlaySound(soundId, false, true);
        }
    }
}

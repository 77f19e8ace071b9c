/*
 * Plays a timed sequence of logos, each fading in over its own background colour, holding, then
 * fading out, and then switches to nextScreenId. MenuOpen turns each logo's duration into a hold
 * time by subtracting the two fade clip lengths, then starts the coroutine. A press calls
 * UpdateLogo, which restarts the coroutine at the next logo. currentLogo is shared by the
 * coroutine and UpdateLogo and counts logos that are finished or skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;

namespace Melvorio
{
    public class LogoParade : MenuUpdatable
    {
        [Serializable]
        public struct Logo
        {
            public Sprite logoSprite;
            public Color background;
            public float duration;
        };
        public Image background;
        public Image logo;
        public Logo[] logoSprites;
        public string nextScreenId;
        public Animation anim;
        public AnimationClip fadeIn, fadeOut;
        
        private float fadeInDuration, fadeOutDuration;
        private int currentLogo = 0;
        [SerializeField] MenuActionFunc _onpress = null;
        private Coroutine coroutine;
        private MenuSystem menu;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            fadeInDuration = fadeIn.length;
            fadeOutDuration = fadeOut.length;

            float effectDurations = fadeInDuration + fadeOutDuration;

            for (int i = 0; i < logoSprites.Length; i++)
            {
                Logo l = logoSprites[i];
                // Example: fades of 0.5 s each give 1 s; a duration of 3 becomes a 2 s hold, while
                // 0.8 is raised to 1. The copy is written back because Logo is a struct.
                if (l.duration <= effectDurations)
                    l.duration = effectDurations;
                else
                    l.duration -= effectDurations;
                logoSprites[i] = l;
            }



            menu = sys;
            coroutine = StartCoroutine(StartParade(currentLogo));
            // Pressing routes to UpdateLogo, which skips the current logo.
            _onpress.Func = ( s ) => { UpdateLogo(); };
        }

        IEnumerator StartParade(int index)
        {
            for (int i = index; i < logoSprites.Length; i++)
            {
            
                Logo l = logoSprites[i];
            
                anim.Play(fadeIn.name);
                background.color = l.background;
                logo.sprite = l.logoSprite;
                logo.SetNativeSize();
            
                // Waits for the hold plus the fade-in, so each logo is visible for hold + fadeIn +
                // fadeOut in total.
                yield return new WaitForSeconds(l.duration + fadeInDuration);
            
                anim.Play(fadeOut.name);
            
                yield return new WaitForSeconds(fadeOutDuration);
                
                currentLogo++;
            }

            menu.RequestSwitchScreen(nextScreenId);
        }

        public override void MenuClose()
        {
            base.MenuClose();
        }

        public void UpdateLogo()
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
                // Skips past the logo being shown; once this passes the last index, the restarted
                // loop runs no iterations and switches screen at once.
                currentLogo++;
                coroutine = StartCoroutine(StartParade(currentLogo));
            }
        }
    }
}

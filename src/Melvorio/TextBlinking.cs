/*
 * Title-screen prompt. On open it fills the prompt text, starts a fade in/out blink loop, binds
 * the press action to switch to nextScreenId with an optional sound, and asks the menu system to
 * preload menu data, passing EventAfterLoading. The blink loop runs until stopBlinking is set.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Melvorio
{
    public class TextBlinking : MenuUpdatable
    {
        public TMP_Text text;
        public GameObject blinkingText;
        public Animation anim;
        public AnimationClip fadeIn, fadeOut;

        public UnityEvent EventAfterLoading;

        public float time;

        public bool stopBlinking;
        public string nextScreenId;

        MenuSystem menu;

        [SerializeField]
        MenuActionFunc _onpress;
        [SerializeField]
        ButtonSFXTrigger _onpressound;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            text.SetText(string.Format(Localization.titlescreen_info, " "));
            blinkingText.SetActive(true);
            float clipTime = fadeIn.length + fadeOut.length;
            // time becomes the hold after each fade: it is raised to the total clip length if no
            // longer, otherwise reduced by it; with 0.5 s clips, 3 becomes 2 and 0.8 becomes 1.
            if(time <= clipTime)
            {
                time = clipTime;
            }
            else
            {
                time -= clipTime;
            }
            menu = sys;
            StartBlinking();
            _onpress.Func = (_) => Next(_);
            menu.GetMenuDataPreload(EventAfterLoading);
        }

        void Next(object s)
        {
            menu.RequestSwitchScreen(nextScreenId);
            if(_onpressound != null)
            {
                _onpressound.PlaySound();
            }
        }

        void StartBlinking()
        {
            StartCoroutine(Blink());
        }

        IEnumerator Blink()
        {
            while (!stopBlinking)
            {
                anim.Play(fadeIn.name);
                yield return new WaitForSeconds(fadeIn.length);
                yield return new WaitForSeconds(time);
                anim.Play(fadeOut.name);
                // The hidden phase waits for the fade-out clip plus time, so one cycle lasts
                // clipTime + 2 × time.
                yield return new WaitForSeconds(fadeOut.length + time);
            }
        }

    }

}

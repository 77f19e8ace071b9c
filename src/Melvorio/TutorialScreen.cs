/*
 * Slide-show tutorial. On open it loads the slides from TutorialMetaData, starts at the first one
 * and hides the left arrow. Every frame it polls menu input: left or Opt2 steps back, right or
 * Opt3 steps forward. UpdateSlide wraps the index, sets the left arrow, plays a sound and redraws
 * through SetTutorial. SetTutorial fills image, title, body and page counter. SetText swaps button
 * tokens in the localized body for inline sprite tags.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melvorio
{
    public class TutorialScreen : MenuUpdatable
    {

        /// <summary>
        /// TextMesh Pro inline sprite tag: {0} is the sprite asset name, {1} the sprite name.
        /// </summary>
        private static string spriteBase = "<sprite=\"{0}\" name=\"{1}\">";
        private static string spritePC = "pc prompts";
        private static string spriteMicrosoft = "microsoft prompts";
        private static string spriteSony = "sony prompts";
        private static string spriteNintendo = "nintendo prompts";

        [SerializeField]
        private GameObject _leftArrow;
        [SerializeField]
        private GameObject _rightArrowText;
        [SerializeField]
        private SetSlotPortrait _slideImage;
        [SerializeField]
        private TMP_Text _slideText;
        [SerializeField]
        private TMP_Text _slideTitle;
        [SerializeField]
        private MenuIntSource _currentSlide;
        [SerializeField]
        private MenuUpdateInt _slideUpdater;
        [SerializeField]
        private TutorialMetaData _tutorialMetaData;
        [SerializeField]
        private ButtonSFXTrigger _onSlideChangeSound;

        [SerializeField]
        private TextMeshProUGUI _pageNumberText;

        private const string PAGE_NUMBER_FORMAT = "{0}/{1}";

        /// <summary>
        /// Reused input buffer that PollMenuWithEverything fills by ref each frame.
        /// </summary>
        private GameInput gameInput = new GameInput();

        private TutorialMetaData.SlideMetaData[] _tutorialSlides;

        private MenuSystem _currSys;
        private int _count;
        /// <summary>
        /// Set once the index wraps past the last slide; after that, stepping back from the first
        /// slide goes to the last and the left arrow stays visible.
        /// </summary>
        private bool _visitedLastSlide;

        private string devicePrompts;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            devicePrompts = spritePC;
            _tutorialSlides = _tutorialMetaData.slideMetaData;
            _currSys = sys;
            _count = 0;
            _leftArrow.SetActive(false);
            // There must be at least one slide, since SetTutorial reads index 0 right after this.
            _slideUpdater.SetRange(0, _tutorialSlides.Length - 1);
            SetTutorial(); //Initialize the slides in a generic way
        }


        /// <summary>
        /// Handles tutorial left and right switching based off input
        /// </summary>
        private void CheckInputs()
        {
            Controllers.PollMenuWithEverything(ref gameInput);
            BufferHelp.SlicedBuffer sBuf = gameInput.GetBuffer();
            // Back is checked first, so if both directions arrive in one frame only the step back
            // applies.
            if (Controllers.MenuOpt2(sBuf) || Controllers.MenuLeft(sBuf))
            {
                _count--;
                UpdateSlide();
            }
            else if (Controllers.MenuOpt3(sBuf) || Controllers.MenuRight(sBuf))
            {
                _count++;
                UpdateSlide();
            }


        }

        /// <summary>
        /// Handles bounds involving numbers of slides and which arrows  
        /// </summary>
        private void UpdateSlide()
        {
            // With 4 slides: forward from 3 gives 4, which wraps to 0 and marks the last slide
            // visited; back from 0 gives -1, which stays at 0 until then and afterwards wraps to
            // 3.
            if (_count >= _tutorialSlides.Length)
            {
                _count = 0;
                _visitedLastSlide = true;
            }
            else if (_count < 0)
            {
                if (_visitedLastSlide)
                {
                    _count = _tutorialSlides.Length-1;
                }
                else
                {
                    _count = 0;
                }
            }

            if (_count > 0)
            {
                _leftArrow.SetActive(true);
            }
            else
            {
                // On the first slide the arrow shows only after a wrap, since only then can back
                // reach the last slide.
                _leftArrow.SetActive(_visitedLastSlide);
            }

            // The sound plays on every step, even when back at slide 0 leaves the index unchanged.
            _onSlideChangeSound.PlaySound();

            SetTutorial();
        }

        // Update is called once per frame
        void Update()
        {
            CheckInputs();
        }

        /// <summary>
        /// Shows the current slide
        /// </summary>
        public void SetTutorial() 
        {
            TutorialMetaData.SlideMetaData current = _tutorialSlides[_count];
            // Empty fields are skipped, so the previous slide's image, body or title stays on
            // screen.
            if (!current.texturePath.Equals(""))
            {
                _slideImage.SetResourceTexture(current.texturePath);
            }
            if (!current.localizationText.Equals(""))   
            {
                SetText(current);
            }
            if (!current.localizationTitle.Equals(""))
            {
                _slideTitle.text = Localization.crumb_how_to_play + " - " + Localization.GetText(current.localizationTitle);
            }

            // The page number is one-based: index 2 of 5 slides shows "3/5".
            _pageNumberText.text = String.Format(PAGE_NUMBER_FORMAT, _count + 1, _tutorialSlides.Length);
        }

        /// <summary>
        /// Isolated SetTutorial() to handle changing controller icons
        /// </summary>
        private void SetText(TutorialMetaData.SlideMetaData current)
        {
            string text = Localization.GetText(current.localizationText); 
            // Each token is replaced wherever it appears, e.g. "Press JMP" becomes "Press
            // <sprite="pc prompts" name="jump">"; matching is case-sensitive, so the lowercase
            // tags inserted earlier never match later tokens.
            if (text.Contains("SFE")) 
            {
                string s = string.Format(spriteBase, devicePrompts, "strafe");
                text = text.Replace("SFE", s);
            }
            if (text.Contains("JMP"))
            {
                string j = string.Format(spriteBase, devicePrompts, "jump");
                text = text.Replace("JMP", j);
            }
            if (text.Contains("ATK"))
            {
                string attck = string.Format(spriteBase, devicePrompts, "attack");
                text = text.Replace("ATK", attck);
            }
            if (text.Contains("STR"))
            {
                string st = string.Format(spriteBase, devicePrompts, "strong");
                text = text.Replace("STR", st);
            }
            if (text.Contains("DEF"))
            {
                string d = string.Format(spriteBase, devicePrompts, "defend");
                text = text.Replace("DEF", d);
            }
            if (text.Contains("SPC"))
            {
                string sp = string.Format(spriteBase, devicePrompts, "special");
                text = text.Replace("SPC", sp);
            }
            if (text.Contains("TAUNT"))
            {
                string b = string.Format(spriteBase, devicePrompts, "taunt");
                text = text.Replace("TAUNT", b);
            }
            _slideText.text = text;
        }
    }
}

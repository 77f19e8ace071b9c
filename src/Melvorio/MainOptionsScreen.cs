/*
 * Runs the options menu. On open it reads the current language, sound and graphics settings from
 * OptionsSystem, pushes each one into a menu value source, and registers a change callback for it.
 * Volume, quality and anti-aliasing edits are written to OptionsSystem as soon as they happen.
 * Language, resolution and screen mode are only held in fields until the save-and-back action
 * runs. Each edit sets a shared dirty flag, and leaving a dirty screen flushes OptionsSystem. A
 * resolution or screen mode edit is applied first and then confirmed through a popup, and
 * cancelling it reverts to the values captured at setup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class MainOptionsScreen : MenuUpdatable
    {
        #region Unity_Inspector
        [Header("General")]
        [SerializeField]
        private GameObject _pcNavBar;
        [SerializeField]
        private GameObject _navBar;
        [SerializeField]
        private GameObject _pcTitle;
        [SerializeField]
        private GameObject _title;
        [SerializeField]
        private GameObject _languageButton;

        [SerializeField]
        private GameObject _graphicsHeader;
        [SerializeField]
        private GameObject _qualityButton;
        [SerializeField]
        private GameObject _resolutionButton;
        [SerializeField]
        private GameObject _antialiasingButton;
        [SerializeField]
        private GameObject _fullscreenButton;
        [SerializeField]
        private RawImage _modalImage;
        [SerializeField]
        private Texture _pcModalTexture;

        /// <summary>
        /// Played by every change handler. UpdateLanguage and AntialiasingUpdated play it even when
        /// the picked value equals the current one.
        /// </summary>
        [SerializeField]
        private ButtonSFXTrigger OnSettingChangeSound;
        /// <summary>
        /// Bound to saveAndBack in MenuOpen, so triggering this action is what saves the settings
        /// and leaves the screen.
        /// </summary>
        [SerializeField]
        private MenuActionFunc _saveBackAction;
        /// <summary>
        /// Its OnFocus is called just before each RequestBack, giving the exit its feedback sound.
        /// </summary>
        [SerializeField]
        private MenuFocusable _backSound;
        #endregion

        #region Variables
        /// <summary>
        /// Dirty flag set by every change handler. saveAndBack flushes OptionsSystem only while it
        /// is true, so leaving an untouched screen writes nothing.
        /// </summary>
        private bool _changed;

        private MenuSharedState _sharedState;
        private MenuSystem _menuSys;
        #endregion
        /// <summary>
        /// All three dirty flags are reset before setup so that edits from an earlier visit to this
        /// screen do not trigger a flush or popup now. Setup then runs for language, sound and
        /// graphics in that order.
        /// </summary>
        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            _changed = false;
            _resChanged = false;
            _langChanged = false;
            _menuSys = sys;
            _sharedState = sharedState;

            _saveBackAction.SetFunc(saveAndBack);

            SetupLanguageOptions();
            SetupSoundOptions();
            SetupGraphicOptions();
        }

        /// <summary>
        /// Handles leaving in one of three ways. With no edits it just goes back. With a pending
        /// resolution or screen mode it applies them, opens the confirmation popup and returns
        /// while the menu is still open, and the popup callbacks finish the exit. Otherwise it
        /// commits a pending language and flushes before going back.
        /// </summary>
        private void saveAndBack(object ctx)
        {
            if (_changed)
            {
                // Cleared before the popup opens; CancelExit sets it again so a later exit still
                // saves the language and the other edits.
                _changed = false;
                if (_resChanged)
                {
                    // The new mode is applied before the popup appears, so the player sees it
                    // while deciding. CancelExit reverts it if needed.
                    _graphicOptions.SetResAndFullscreen(_currResolution, _currScreenmode);
                    _menuSys.PopupAndFetch<ConfirmationPopUp>("confirmationpopup").Then(popup =>
                    {
                        popup.Initialize(Localization.gfx_res_settings, Localization.gfx_res_settings_confirm, Localization.menu_cancel, Localization.menu_confirm, 
                            _ => { ConfirmExit();   },
                            _=> { CancelExit(); }, 
                            10.0f);
                    });
                    // Leaving the screen is deferred to ConfirmExit, and the language step below
                    // is skipped on this path for the same reason.
                    return;
                }
                if (_langChanged)
                {
                    // The language is assigned only here or in ConfirmExit. The loading script's
                    // localization is then refreshed so it matches the new language.
                    _langOptions.Language = _currLanguage;
                    _sharedState.gameStartScript.UpdateLoadLocalization();
                }
                // Persists everything already assigned to OptionsSystem, including volume, quality
                // and anti-aliasing values that the handlers set earlier.
                OptionsSystem.Instance.Flush();
            }
            

            _backSound.OnFocus();
            _menuSys.RequestBack();
        }

        /// <summary>
        /// Completes the exit that saveAndBack deferred for the popup. It commits the pending
        /// language, which that path skipped, then flushes and goes back.
        /// </summary>
        private void ConfirmExit()
        {
            _resChanged = false;
            if (_langChanged)
            {
                _langChanged = false;
                _langOptions.Language = _currLanguage;
                _sharedState.gameStartScript.UpdateLoadLocalization();
            }
            OptionsSystem.Instance.Flush();
            _backSound.OnFocus();
            _menuSys.RequestBack();
        }

        /// <summary>
        /// Restores the resolution and screen mode captured at setup. It then re-runs graphics
        /// setup so the selectors and labels show the restored values and the originals are
        /// captured again. The menu stays open.
        /// </summary>
        private void CancelExit()
        {
            _graphicOptions.SetResAndFullscreen(_originalResolution, _originalScreenMode);
            SetupGraphicOptions();
            // The screen stays dirty so language, volume, quality and anti-aliasing edits made
            // before this point are still saved on exit.
            _changed = true;
            // Cleared so that the next exit skips the popup unless resolution or screen mode is
            // changed again.
            _resChanged = false;
        }
        #region Language

        [Header("Language")]
        [SerializeField]
        private MenuIntSource _selectedLanguage;
        [SerializeField]
        private MenuUpdateInt _languageUpdater;
        [SerializeField]
        private TMP_Text _languageText;

        private OptionsSystem.LangOptions _langOptions;
        private OptionsSystem.LangOptions.LangDef[] _languages;
        /// <summary>
        /// Code of the language picked in the menu. It is not applied to _langOptions until the
        /// screen is saved.
        /// </summary>
        private string _currLanguage;
        private bool _langChanged;

        /// <summary>
        /// Finds the list entry whose code equals the current language. The selector and label are
        /// set up only for that match, so if no code matches, UpdateLanguage is never registered
        /// and the label keeps its old text.
        /// </summary>
        private void SetupLanguageOptions()
        {
            _langOptions = OptionsSystem.Instance.Language;
            _languageButton.SetActive(true);
            _languages = _langOptions.GetLanguages();
            _currLanguage = _langOptions.Language;

            // The selector range spans list positions. For example, three languages give the range
            // 0 to 2.
            _languageUpdater.SetRange(0, _languages.Length - 1);
            for (int index = 0; index < _languages.Length; index++)
            {
                OptionsSystem.LangOptions.LangDef lang = _languages[index];
                if (lang.code == _currLanguage)
                {
                    _selectedLanguage.PushAndRegister(index, UpdateLanguage);

                    string ourLang = Localization.menu_header_language;
                    // The label key is built from the lowercased name. For example, the name
                    // "English" gives "language_english".
                    string otherLang = "language_" + lang.name.ToLowerInvariant();
                    string text = ourLang + ": " + Localization.GetText(otherLang);
                    _languageText.text = text;
                }
            }
        }

        /// <summary>
        /// Updates the label and marks the language as pending only when the picked code differs
        /// from the pending one. Re-selecting the same entry just plays the sound.
        /// </summary>
        private void UpdateLanguage(int value)
        {
            OptionsSystem.LangOptions.LangDef lang = _languages[value];
            if (_currLanguage != lang.code)
            {
                string ourLang = Localization.menu_header_language;
                string otherLang = "language_" + lang.name.ToLowerInvariant();
                string text = ourLang + ": " + Localization.GetText(otherLang);
                _languageText.text = text;
                _currLanguage = lang.code;
                _langChanged = true;
                _changed = true;
            }
            OnSettingChangeSound.PlaySound();
        }
        #endregion
        #region Sound
        [Header("Sound")]
        [SerializeField]
        private MenuFloatSource _masterVolume;
        [SerializeField]
        private MenuFloatSource _musicVolume;
        [SerializeField]
        private MenuFloatSource _sfxVolume;
        [SerializeField]
        private MenuFloatSource _narratorVolume;

        /// <summary>
        /// When the sound options are null, none of the volume selectors is registered, so the four
        /// handlers below are never called.
        /// </summary>
        private OptionsSystem.SoundOptions _soundOptions;
        private void SetupSoundOptions()
        {
            _soundOptions = OptionsSystem.Instance.Sound;
            if (_soundOptions != null)
            {
                _masterVolume.PushAndRegister(_soundOptions.MasterVolume, MasterChange);
                _musicVolume.PushAndRegister(_soundOptions.MusicVolume, MusicChange);
                _sfxVolume.PushAndRegister(_soundOptions.SoundVolume, SFXChange);
                _narratorVolume.PushAndRegister(_soundOptions.AnnouncerVolume, NarratorChange);
            }
        }

        /// <summary>
        /// Each volume handler assigns its value straight to the shared sound options. Only
        /// persisting it waits for Flush in saveAndBack or ConfirmExit.
        /// </summary>
        private void MasterChange(float v)
        {
            _soundOptions.MasterVolume = v;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }

        private void MusicChange(float v)
        {
            _soundOptions.MusicVolume = v;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }

        private void SFXChange(float v)
        {
            _soundOptions.SoundVolume = v;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }

        private void NarratorChange(float v)
        {
            _soundOptions.AnnouncerVolume = v;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }
        #endregion
        #region Graphics

        [Header("Graphics")]
        [SerializeField]
        private MenuIntSource _selectedQuality;
        [SerializeField]
        private MenuUpdateInt _qualityUpdater;
        [SerializeField]
        private TMP_Text _qualityText;
        /// <summary>
        /// Compared against names after CleanString, so entries must be lowercase with no
        /// whitespace to match.
        /// </summary>
        [SerializeField]
        private string[] _hideQualities;

        [SerializeField]
        private MenuIntSource _selectedResolution;
        [SerializeField]
        private MenuUpdateInt _resolutionUpdater;
        [SerializeField]
        private TMP_Text _resolutionText;

        [SerializeField]
        private MenuIntSource _selectedAntialiasing;
        [SerializeField]
        private MenuUpdateInt _antialiasingUpdater;
        [SerializeField]
        private TMP_Text _antialiasingText;

        [SerializeField]
        private MenuIntSource _selectScreenMode;
        [SerializeField]
        private MenuUpdateInt _screenModeUpdater;
        [SerializeField]
        private TMP_Text _screenModeText;

        private OptionsSystem.GraphicsOptions _graphicOptions;

        /// <summary>
        /// Pairs a cleaned display name with its index in the list from GetQualityLevels. This
        /// keeps the real level correct when hidden entries are dropped.
        /// </summary>
        struct Quality
        {
            public string name;
            public int level;

            public Quality(string name, int level)
            {
                this.name = name;
                this.level = level;
            }
        }
        /// <summary>
        /// Holds visible levels only. A selector value is a position in this list, not a quality
        /// level.
        /// </summary>
        private List<Quality> _qualityList;
        private int _currQuality;

        private Resolution[] _resolutionList;
        private Resolution _currResolution;
        /// <summary>
        /// Captured in SetupResolution so that CancelExit can restore it.
        /// </summary>
        private Resolution _originalResolution;
        
        private int _currAntialiasing;
        private List<int> _antialiasingList;

        private List<FullScreenMode> _screenModesList;
        private FullScreenMode _currScreenmode;
        /// <summary>
        /// Captured in SetupFullscreen for CancelExit to restore.
        /// </summary>
        private FullScreenMode _originalScreenMode;

        /// <summary>
        /// Set by a resolution or screen mode edit. It makes saveAndBack apply the new mode and ask
        /// for confirmation instead of leaving directly.
        /// </summary>
        private bool _resChanged;
        /// <summary>
        /// When graphics options are unavailable, this does nothing, and the graphics rows, titles
        /// and modal image are left as they are. Otherwise it switches to the PC title, nav bar and
        /// modal texture, then sets up each graphics row.
        /// </summary>
        private void SetupGraphicOptions()
        {
            _graphicOptions = OptionsSystem.Instance.Graphics;
            if (_graphicOptions.IsAvailable)
            {
                _pcTitle.SetActive(true);
                _title.SetActive(false);
                _pcNavBar.SetActive(true);
                _navBar.SetActive(false);
                _graphicsHeader.SetActive(true);

                _qualityButton.SetActive(true);
                _resolutionButton.SetActive(true);
                _antialiasingButton.SetActive(true);
                _fullscreenButton.SetActive(true);

                _modalImage.texture = _pcModalTexture;
                _modalImage.SetNativeSize();
                
                SetupQuality();
                SetupResolution();
                SetupAntialiasing();
                SetupFullscreen();
            }
        }

        /// <summary>
        /// Builds the visible quality list and selects the current level in it. For example, names
        /// ["Very Low","Low","High"] with hidden ["verylow"] give [("low",1),("high",2)]. A current
        /// level of 2 then maps to selector index 1.
        /// </summary>
        private void SetupQuality()
        {
            _qualityList = new List<Quality>();
            _currQuality = _graphicOptions.Quality;

            string[] names = _graphicOptions.GetQualityLevels();
            for (int i = 0; i < names.Length; i++)
            {
                string name = CleanString(names[i]);
                if (Array.IndexOf(_hideQualities, name) == -1)
                {
                    _qualityList.Add(new Quality(name, i));
                }
            }

            int qualityIndex = ValidIndex(_currQuality, _qualityList);
            _qualityUpdater.SetRange(0, _qualityList.Count - 1);
            _selectedQuality.PushAndRegister(qualityIndex, QualityUpdated);

            string ourLang = Localization.gfx_quality;
            string otherLang = GetQualityStrings(Localization.gfx_quality_format, _qualityList[qualityIndex]);
            string text = ourLang + ": " + otherLang;
            _qualityText.text = text;
        }

        /// <summary>
        /// Strips all whitespace and lowercases the rest. For example, "Very High" becomes
        /// "veryhigh".
        /// </summary>
        private static string CleanString(string str)
        {
            StringBuilder acc = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; i++)
            {
                if (!Char.IsWhiteSpace(str[i])) { acc.Append(Char.ToLowerInvariant(str[i])); }
            }
            return acc.ToString();
        }

        /// <summary>
        /// The cleaned name fills the format, and the result is used as a localization key, not
        /// shown directly.
        /// </summary>
        private static string GetQualityStrings(string format, Quality quality)
        {
            string text = string.Format(format, quality.name);
            return Localization.GetText(text);
        }

        /// <summary>
        /// Returns the list position of level v. When v is hidden, it warns and picks the middle
        /// entry; for example, 3 entries give 1 and an empty list gives 0.
        /// </summary>
        private static int ValidIndex(int v, List<Quality> levels)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                if (v == levels[i].level) { return i; }
            }
            Debug.LogWarning("Quality level is hidden: " + v);
            return levels.Count / 2;
        }

        /// <summary>
        /// Unlike resolution, quality is assigned to the graphics options right away. v is a list
        /// position, which is translated back to the real level.
        /// </summary>
        private void QualityUpdated(int v)
        {
            _currQuality = _qualityList[v].level;
            string ourLang = Localization.gfx_quality;
            string otherLang = GetQualityStrings(Localization.gfx_quality_format, _qualityList[v]);
            string text = ourLang + ": " + otherLang;
            _qualityText.text = text;
            _graphicOptions.Quality = _currQuality;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }

        /// <summary>
        /// With no resolutions available, the label shows the system display size and no selector
        /// is registered. In that case _originalResolution and _currResolution are left unchanged.
        /// </summary>
        private void SetupResolution()
        {
            _resolutionList = _graphicOptions.GetResolutions();
           

            string resVal;
            if (_resolutionList.Length != 0)
            {
                _originalResolution = _currResolution = _graphicOptions.Resolution;
                _resolutionUpdater.SetRange(0, _resolutionList.Length - 1);
                // The match in ValidIndex requires equal width, height and refresh rate.
                _selectedResolution.PushAndRegister(ValidIndex(_currResolution, _resolutionList), ResolutionUpdated);
                resVal = GetResStrings(Localization.gfx_res_format, _currResolution);
            }
            else
            {
                resVal = Display.main.systemWidth.ToString() + "x" + Display.main.systemHeight.ToString();
            }

            string ourLang = Localization.gfx_res;
            string otherLang = resVal;
            string text = ourLang + ": " + otherLang;
            _resolutionText.text = text;
        }

        private static string GetResStrings(string format, Resolution res)
        {
            return string.Format(format, res.width, res.height);
        }

        /// <summary>
        /// Returns the first exact match. If none matches, it warns and falls back to the middle
        /// entry; for example, 5 resolutions give 2.
        /// </summary>
        private static int ValidIndex(Resolution v, Resolution[] res)
        {
            for (int i = 0; i < res.Length; i++)
            {
                Resolution rs = res[i];
                if (rs.width == v.width && rs.height == v.height && rs.refreshRate == v.refreshRate) { return i; }
            }
            Debug.LogWarning("Current resolution is not in list of resolutions");
            return res.Length / 2;
        }

        /// <summary>
        /// Only records the pending resolution and marks it for confirmation. SetResAndFullscreen
        /// is called later, in saveAndBack.
        /// </summary>
        private void ResolutionUpdated(int v)
        {
            _currResolution = _resolutionList[v];
            string ourLang = Localization.GetText("gfx_res");
            string otherLang = GetResStrings(Localization.gfx_res_format, _currResolution);
            string text = ourLang + ": " + otherLang;
            _resolutionText.text = text;
            _resChanged = true;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }

        /// <summary>
        /// Offers a fixed set of sample counts. If the stored value is not one of them, IndexOf
        /// gives -1, and that is what the selector receives.
        /// </summary>
        private void SetupAntialiasing()
        {
            _antialiasingList = new List<int>(new int[] { 0, 2, 4, 8 });
            int v = _antialiasingList.IndexOf(_graphicOptions.Antialiasing);
            _currAntialiasing = _graphicOptions.Antialiasing;
            _antialiasingUpdater.SetRange(0, _antialiasingList.Count - 1);
            _selectedAntialiasing.PushAndRegister(v, AntialiasingUpdated);

            string ourLang = Localization.gfx_antialiasing + ": ";
            string otherLang = GetAntialiasingString(_currAntialiasing);
            string text = ourLang + otherLang;
            _antialiasingText.text = text;
        }

        /// <summary>
        /// A value of 0 shows the localized "off" text, and any other value is shown as a
        /// multiplier, such as "x4" for 4.
        /// </summary>
        private string GetAntialiasingString(int value)
        {
            string aaText = Localization.menu_off;
            if (value != 0) { aaText = string.Format("x{0}", value); }
            return aaText;
        }

        /// <summary>
        /// Applies the pick to the graphics options right away, but only when it differs from the
        /// stored value. An identical pick just plays the sound.
        /// </summary>
        private void AntialiasingUpdated(int v)
        {
            _currAntialiasing = _antialiasingList[v];
            if (_currAntialiasing != _graphicOptions.Antialiasing)
            {
                string ourLang = Localization.gfx_antialiasing + ": ";
                string otherLang = GetAntialiasingString(_currAntialiasing);
                string text = ourLang + otherLang;
                _antialiasingText.text = text;
                _graphicOptions.Antialiasing = _currAntialiasing;
                _changed = true;
            }
            OnSettingChangeSound.PlaySound();
        }

        /// <summary>
        /// A selector value is a position in this fixed list of modes, in this order: exclusive
        /// full screen, windowed, borderless window.
        /// </summary>
        private void SetupFullscreen()
        {
            _screenModesList = new List<FullScreenMode>();

            _currScreenmode = _graphicOptions.Fullscreen;
            _originalScreenMode = _graphicOptions.Fullscreen;
            _screenModesList.Add(FullScreenMode.ExclusiveFullScreen);
            _screenModesList.Add(FullScreenMode.Windowed);
            _screenModesList.Add(FullScreenMode.FullScreenWindow);
            _screenModeUpdater.SetRange(0, _screenModesList.Count - 1);
            _selectScreenMode.PushAndRegister(ValidIndex(_currScreenmode, _screenModesList), FullscreenUpdated);

            string ourLang = Localization.gfx_screen_mode;
            string otherLang = string.Empty;
            switch (_currScreenmode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    otherLang = Localization.gfx_fullscreen;
                    break;
                case FullScreenMode.FullScreenWindow:
                    otherLang = Localization.gfx_borderless;
                    break;
                case FullScreenMode.Windowed:
                    otherLang = Localization.gfx_windowed;
                    break;
            }
            string text = ourLang + ": " + otherLang;
            _screenModeText.text = text;
        }

        /// <summary>
        /// Records the pending mode only. It is applied together with the resolution in
        /// saveAndBack.
        /// </summary>
        private void FullscreenUpdated(int v)
        {
            _currScreenmode = _screenModesList[v];
            _resChanged = true;
            string ourLang = Localization.gfx_screen_mode;
            string otherLang = string.Empty;
            switch (_currScreenmode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    otherLang = Localization.gfx_fullscreen;
                    break;
                case FullScreenMode.FullScreenWindow:
                    otherLang = Localization.gfx_borderless;
                    break;
                case FullScreenMode.Windowed:
                    otherLang = Localization.gfx_windowed;
                    break;
            }
            string text = ourLang + ": " + otherLang;
            _screenModeText.text = text;
            _changed = true;
            OnSettingChangeSound.PlaySound();
        }

        /// <summary>
        /// Returns the last matching position. When v is not listed, it returns 0, which selects
        /// exclusive full screen.
        /// </summary>
        private static int ValidIndex(FullScreenMode v, List<FullScreenMode> modes)
        {
            int _val = 0;
            for (int i = 0; i < modes.Count; i++)
            {
                if (v == modes[i]) { _val = i; }
            }
            return _val;
        }
        #endregion




    }
}

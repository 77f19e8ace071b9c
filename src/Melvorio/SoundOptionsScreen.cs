/*
 * A sound settings menu screen that links volume sliders to the shared sound options. On open it
 * pushes the stored volumes into the sliders and registers callbacks that write each change
 * through SoundOptions. On close it flushes the options file, but only if one of those callbacks
 * ran.
 */
using UnityEngine;
using static Melvorio.MenuSystem;
using Melvorio;
using Text = TMPro.TextMeshProUGUI;

namespace Melvorio {
public class SoundOptionsScreen : MenuUpdatable
{
    [SerializeField] private MenuFloatSource _masterVol;
    [SerializeField] private MenuFloatSource _musicVol;
    [SerializeField] private MenuFloatSource _sfxVol;
    [SerializeField] private MenuFloatSource _voiceVol;

    /// <summary>
    /// Raised by the slider callbacks and cleared on open and on save, so closing without edits
    /// writes nothing.
    /// </summary>
    private bool changed;
    
    
    // save if changed
    public override void MenuClose()
    {
        if (changed)
        {
            changed = false;
            OptionsSystem.Instance.Flush();
        }
    }
    /// <summary>
    /// Cached by MenuOpen for use in the callbacks.
    /// </summary>
    OptionsSystem.SoundOptions sndSys;
    // initial setup, push ui value from saved settings
    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
    {
        changed = false;

        sndSys = OptionsSystem.Instance.Sound;
        // If there is no sound group, no slider is registered, so none of the callbacks can run.
        if ( sndSys != null ) {
            _masterVol.PushAndRegister(sndSys.MasterVolume, MasterChange, null);
            _musicVol.PushAndRegister(sndSys.MusicVolume, MusicChange, null);
            _sfxVol.PushAndRegister(sndSys.SoundVolume, SFXChange, null);
            if ( _voiceVol != null ) {
                _voiceVol.PushAndRegister(0.0f, VoiceChange, null);
            }
        }
    }
    
    #region Callbacks
    private void MasterChange(float v) {
        sndSys.MasterVolume = v;
        changed = true;
    }

    private void MusicChange(float v) {
        sndSys.MusicVolume = v;
        changed = true;
    }

    private void SFXChange(float v) {
        sndSys.SoundVolume = v;
        changed = true;
    }

    private void VoiceChange(float v) {
    }

    #endregion
}
}

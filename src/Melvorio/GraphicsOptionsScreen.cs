/*
 * Builds the graphics options menu from the current graphics options and writes any edits back
 * when the menu closes. MenuOpen reads the quality names, resolutions and fullscreen mode, and
 * drops quality names listed in _hideQualities. It fills two string lists and a toggle, then
 * registers a callback on each. The callbacks only record the chosen list position or toggle value
 * and raise the changed flag. MenuClose maps those positions back through the qualityLevels and
 * resolutions built at open, assigns them to the graphics options and flushes, but only if
 * something changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvorio {
    public class GraphicsOptionsScreen : MenuUpdatable {
        /// <summary>
        /// Pairs a cleaned quality name with its position in the unfiltered quality list; that
        /// position is the value assigned back to gfxSys.Quality.
        /// </summary>
        private struct Quality {
            public string name;
            public int level;

            public Quality(string name, int level) {
                this.name = name;
                this.level = level;
            }
        }

        [SerializeField]
        private MenuStringListApplier _qualityList;

        /// <summary>
        /// Compared against CleanString output, so entries only match when written in lowercase
        /// without whitespace.
        /// </summary>
        [SerializeField]
        private string[] _hideQualities;

        [SerializeField]
        private string _qualityRefStr = "gfx_quality_format";

        [SerializeField]
        private MenuStringListApplier _resolutionList;

        [SerializeField]
        private string _resRefStr = "gfx_res_format";

        [SerializeField]
        private MenuBoolSource _fullscreen;

        private List<Quality> qualityLevels;
        private Resolution[] resolutions;
        private OptionsSystem.GraphicsOptions gfxSys;

        /// <summary>
        /// A value of -1 means the control's callback has not fired since the menu opened, and
        /// MenuClose leaves that setting alone.
        /// </summary>
        private int selectedQuality = -1;
        private int selectedRes = -1;
        private bool fullscreen;
        private bool changed;

        /// <summary>
        /// Drops every whitespace character and lowercases the rest invariantly, so "Very High"
        /// becomes "veryhigh".
        /// </summary>
        private static string CleanString(string str) {
            StringBuilder sb = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; ++i) {
                if (!char.IsWhiteSpace(str[i])) {
                    sb.Append(char.ToLowerInvariant(str[i]));
                }
            }
            return sb.ToString();
        }

        private static string[] GetQualityStrings(string format, List<Quality> levels) {
            var strs = new List<string>(levels.Count);

            foreach (var l in levels) {
                // The localized format receives the cleaned name as {0} and the unfiltered level
                // index as {1}.
                strs.Add(string.Format(format, l.name, l.level));
            }

            return strs.ToArray();
        }

        private static string[] GetResStrings(string format, Resolution[] res) {
            var strs = new List<string>(res.Length);

            foreach (var r in res) {
                // The localized format receives width as {0}, height as {1} and refresh rate as
                // {2}.
                strs.Add(string.Format(format, r.width, r.height, r.refreshRate));
            }

            return strs.ToArray();
        }

        /// <summary>
        /// Maps a quality level to its position in the filtered list. If the level was hidden it
        /// logs and falls back to the middle entry, so five visible levels give position 2 and an
        /// empty list gives 0.
        /// </summary>
        private static int ValidIndex(int v, List<Quality> levels) {
            for (int i = 0; i < levels.Count; i++) {
                if (v == levels[i].level) {
                    return i;
                }
            }

            Debug.LogWarning("Quality level is hidden: " + v);
            return levels.Count / 2;
        }

        /// <summary>
        /// A resolution matches only when width, height and refresh rate are all equal; otherwise
        /// the middle entry is used, as for quality.
        /// </summary>
        private static int ValidIndex(Resolution v, Resolution[] res) {
            for (int i = 0; i < res.Length; i++) {
                var r = res[i];

                if (r.width == v.width && r.height == v.height && r.refreshRate == v.refreshRate) {
                    return i;
                }
            }

            Debug.LogWarning("Current resolution is not in list of resolutions");
            return res.Length / 2;
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
            // Reset on every open so that choices from an earlier visit are not written back on
            // the next close.
            changed = false;
            this.selectedQuality = -1;
            this.selectedRes = -1;

            gfxSys = OptionsSystem.Instance.Graphics;
            var rawLevels = gfxSys.GetQualityLevels();
            this.qualityLevels = new List<Quality>();

            for (int i = 0; i < rawLevels.Length; i++) {
                var level = CleanString(rawLevels[i]);
                // Hidden names are skipped, but i still records the unfiltered index. With raw
                // levels 0 to 5 and level 1 hidden, the stored levels are 0, 2, 3, 4, 5.
                if (Array.IndexOf(_hideQualities, level) == -1) {
                    this.qualityLevels.Add(new Quality(level, i));
                }
            }

            _qualityList.Apply(GetQualityStrings(Localization.GetText(_qualityRefStr), this.qualityLevels));
            // The pushed value is a position in the filtered list, not a quality level, so the
            // current level is translated through ValidIndex.
            _qualityList.Source.PushAndRegister(ValidIndex(gfxSys.Quality, qualityLevels), QualityUpdated);

            // Kept as a field because selectedRes is an index into this exact array when the menu
            // closes.
            this.resolutions = gfxSys.GetResolutions();
            _resolutionList.Apply(GetResStrings(Localization.GetText(_resRefStr), this.resolutions));
            _resolutionList.Source.PushAndRegister(ValidIndex(gfxSys.Resolution, resolutions), ResolutionUpdated);

            // Any mode other than exclusive full screen shows as off, and is kept unless the
            // toggle is changed.
            this.fullscreen = (gfxSys.Fullscreen == FullScreenMode.ExclusiveFullScreen) ? true : false;
            _fullscreen.PushAndRegister(this.fullscreen, FullscreenUpdated);
        }

        public override void MenuClose() {
            if (changed) {
                if (selectedQuality != -1) {
                    // selectedQuality is a filtered-list position, so the real level is read back
                    // from qualityLevels.
                    gfxSys.Quality = qualityLevels[selectedQuality].level;
                }

                if (selectedRes != -1) {
                    gfxSys.Resolution = resolutions[selectedRes];
                }

                // Compares against the current mode, so an untoggled non-exclusive mode survives.
                // For example, with borderless full screen (shown as off), toggling on and then
                // off again leaves the mode untouched.
                if (fullscreen != (gfxSys.Fullscreen == FullScreenMode.ExclusiveFullScreen)) {
                    gfxSys.Fullscreen = fullscreen ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.Windowed;
                }

                // Runs only when at least one callback fired, even if the final values equal the
                // originals.
                OptionsSystem.Instance.Flush();
            }
        }

        /// <summary>
        /// All three callbacks follow the same pattern: store the latest value and mark the screen
        /// changed; nothing is applied until MenuClose.
        /// </summary>
        private void QualityUpdated(int v) {
            this.selectedQuality = v;
            this.changed = true;
        }

        private void ResolutionUpdated(int v) {
            this.selectedRes = v;
            this.changed = true;
        }

        private void FullscreenUpdated(bool v) {
            this.fullscreen = v;
            this.changed = true;
        }
    }
}

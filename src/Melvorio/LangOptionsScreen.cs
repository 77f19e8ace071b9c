/*
 * Shows the available languages as a list of pooled LangListItem rows and applies a selection
 * immediately. MenuOpen maps the language definitions onto rows, wiring each row to SelectedLang,
 * and then gives input focus to the row whose code matches the current language. SelectedLang
 * assigns the language right away and marks the screen changed. MenuClose flushes the options only
 * when a selection happened and the language options also report changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio {
    public class LangOptionsScreen : MenuUpdatable {
        [SerializeField]
        private Transform _listRoot;

        [SerializeField]
        private LangListItem _listItem;

        [SerializeField]
        private MenuInputFlow _inputFlow;

        private OptionsSystem.LangOptions langSys;
        private List<LangListItem> listItems = new List<LangListItem>();
        private bool changed;

        /// <summary>
        /// Skips inactive rows and compares language codes exactly; returns null when no active row
        /// matches.
        /// </summary>
        private LangListItem GetSelected(string code) {
            foreach (var item in listItems) {
                if (item.gameObject.activeSelf && item.Data.code == code) {
                    return item;
                }
            }

            return null;
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
            changed = false;
            langSys = OptionsSystem.Instance.Language;

            var langs = langSys.GetLanguages();
            
            ArrayUtility.MapComponentPool(_listItem, listItems, langs, (item, data) => {
                item.Apply(data, SelectedLang);
            }, _listRoot);

            var curLang = langSys.Language;
            var selected = GetSelected(curLang);
            if (selected != null) {
                // Focus goes to the row's MenuUpdatable component, so the row object is expected
                // to carry one.
                _inputFlow.SetFocus(selected.GetComponent<MenuUpdatable>());
            } else {
                Debug.LogWarning("Selected language not found in list: " + curLang);
            }
        }

        public override void MenuClose() {
            // Both conditions must hold: changed comes from a selection on this screen, and
            // HasChanges is read from the language options.
            if (changed && langSys.HasChanges) {
                OptionsSystem.Instance.Flush();
            }
        }

        /// <summary>
        /// The language is set on selection rather than on close; closing only decides whether to
        /// flush.
        /// </summary>
        private void SelectedLang(OptionsSystem.LangOptions.LangDef lang) {
            Debug.Log("Setting language to " + lang.code);
            langSys.Language = lang.code;
            changed = true;
        }
    }
}

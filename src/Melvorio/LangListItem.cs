/*
 * Fills one row of the language list. Apply stores the language definition and binds the row's
 * action so that activating it calls onSelect with that definition. It labels the row from a
 * "language_<name>" localization key, or from the raw name when that key does not exist. It shows
 * the icon only when the language has one.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio {
    public class LangListItem : MonoBehaviour {
        [SerializeField]
        private MenuActionFunc _func;

        [SerializeField]
        private MenuTextContent _text;

        [SerializeField]
        private RawImage _icon;

        public OptionsSystem.LangOptions.LangDef Data { get; private set; }

        public void Apply(OptionsSystem.LangOptions.LangDef lang, Action<OptionsSystem.LangOptions.LangDef> onSelect) {
            this.Data = lang;
            // The language is passed as the action's context object and cast back inside the
            // callback.
            _func.SetFunc((ctx) => {
                onSelect((OptionsSystem.LangOptions.LangDef) ctx);
            }, lang);

            // The name is lowercased, so "English" looks up "language_english".
            var textKey = "language_" + lang.name.ToLowerInvariant();

            if (Localization.GetTextIndex(textKey) != -1) {
                _text.SetLocalizedString(textKey);
            } else {
                // We might have a missing translation
                _text.SetString(lang.name);
            }

            // The icon field is optional; rows without one skip icon handling entirely.
            if (_icon != null) {
                if (lang.icon != null) {
                    _icon.enabled = true;
                    _icon.texture = lang.icon;
                } else {
                    _icon.enabled = false;
                }
            }
        }
    }
}

/*
 * Menu item wrapping a TextMeshPro input field. Focusing it activates the field unless it is
 * disabled. Finished edits are forwarded to `OnUpdate` subscribers. Changed text is trimmed of
 * certain characters at both ends.
 */
using System;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class MenuTextInput : MenuUpdatable
    {
        public event Action<string> OnUpdate;

        [SerializeField] TMP_InputField _input;

        public string GetString()
        {
            return _input.text;
        }

        public void SetString(string str)
        {
            _input.text = str;
        }

        /// <summary>
        /// Disabled makes the item unselectable and stops focus from activating the field.
        /// </summary>
        public bool Disabled { get; set; }

        public TMP_InputField Input
        {
            get { return _input; }
            set { _input = value; }
        }

        public override void OnFocus()
        {
            base.OnFocus();
            ActivateInput();
        }

        public override bool IsSelectable()
        {
            return !Disabled;
        }

        private void ActivateInput()
        {
            if (!Disabled)
            {
                _input.ActivateInputField();
            }
        }

        /// <summary>
        /// Does nothing when nobody subscribes to `OnUpdate`.
        /// </summary>
        public void EditDone(string text)
        {
            if (OnUpdate != null)
            {
                OnUpdate(text);
            }
        }

        /// <summary>
        /// Trim only strips the ends: "xHello z" becomes "Hello", while "Zoom" becomes "oom" and "a
        /// x b" is unchanged. The removed set is x, z in either case, spaces, and zero-width spaces
        /// (U+200B).
        /// </summary>
        public void OnValueChanged(string text)
        {
                Input.text = text.Trim('z', 'x', 'Z', 'X', ' ', '\u200B');
            
        }
    }
}

/*
 * Fills a confirm/cancel dialog's title, message and button labels and wires its two
 * MenuActionFunc handlers, so that either button runs the caller's action and then requests a back
 * step through the MenuSystem recorded in MenuOpen. The timed overload also adds elapsed frame
 * time in MenuStateUpdate, rewrites the cancel label with the whole seconds left, and fires the
 * cancel handler once the time is up.
 */
using System;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class ConfirmationPopUp : MenuUpdatable
    {

        [SerializeField]
        MenuInputFlow menuInutFlow;

        [SerializeField]
        MenuActionFunc onPressedCancel;

        [SerializeField]
        MenuActionFunc onPressedConfirm;

        [SerializeField]
        TMP_Text _title;

        [SerializeField]
        TMP_Text _message;

        [SerializeField]
        TMP_Text _cancelText;

        [SerializeField]
        TMP_Text _confirmText;

        MenuSystem menuSys;
        static string confirmformat = "{0} ({1})";

        bool timedPopup;
        float _cancelTimer;
        float _cancelTime;
        static string cancelString;

        /// <summary>
        /// Untimed variant clears the cancel handler, so MenuOpen fills in a plain close.
        /// </summary>
        public void Initialize(string title, string message, string cancel, string confirm, Action<object> action)
        {
            _title.text = title;
            _message.text = message;
            _cancelText.text = cancel;
            _confirmText.text = confirm;
            onPressedConfirm.Func = action;
            // Appended after the caller's action, so confirming runs it first and then closes the
            // popup; menuSys is only set in MenuOpen, so confirm must not fire before the popup
            // opens.
            onPressedConfirm.Func += _ => OnPressedCancel();
            timedPopup = false;
            onPressedCancel.Func = null;
        }

        public void Initialize(string title, string message, string cancel, string confirm, Action<object> confirmAction, Action<object> cancelAction, float cancelTime)
        {
            _title.text = title;
            _message.text = message;
            _confirmText.text = confirm;
            // cancelString is static, so every ConfirmationPopUp instance shares it;
            // MenuStateUpdate reads it each frame to rebuild the label.
            cancelString = cancel;
            // Starting label, e.g. cancel "Back" with cancelTime 5 shows "Back (5)".
            _cancelText.text = string.Format(confirmformat, cancelString, cancelTime);
            onPressedConfirm.Func = confirmAction;
            onPressedConfirm.Func += _ => OnPressedCancel();
            onPressedCancel.Func = cancelAction;
            onPressedCancel.Func += _ => OnPressedCancel();
            timedPopup = true;
            _cancelTime = cancelTime;
            _cancelTimer = 0f;
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            menuSys = sys;
            if (onPressedCancel.Func == null)
                onPressedCancel.Func = _ => OnPressedCancel();
        }

        public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
            if (timedPopup)
            {
                // Remaining time is truncated, not rounded: with _cancelTime 5 and 0.3 s elapsed
                // the label shows 4, and it shows 0 during the last second.
                _cancelText.text = string.Format(confirmformat, cancelString, (int)(_cancelTime - _cancelTimer));
                _cancelTimer += Time.deltaTime;
                if (_cancelTimer >= _cancelTime)
                {
                    // Runs the caller's cancel action and then the appended back request, passing
                    // null as the argument.
                    onPressedCancel.Func(null);
                    upd.sys.RequestBack();
                }
            }
        }

        public override void MenuClose()
        {
            base.MenuClose();
        }

        /// <summary>
        /// Shared close step for both buttons; it depends on menuSys captured in MenuOpen.
        /// </summary>
        void OnPressedCancel()
        {
            menuSys.RequestBack();
        }
    }

}

/*
 * Shows error, warning or info popups with a localized message, one at a time. Display raises a
 * static level and opens the popup through the menu system's action queue. Any Display made while
 * the level is above zero is stored in a static queue instead. When the popup closes, MenuClose
 * lowers the level and starts the oldest stored display, so messages appear in the order they were
 * requested. The three helpers only choose the mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melvorio
{
    public class ErrorPopup : MenuUpdatable
    {
        [SerializeField]
        private MenuTextContent _text;
        [SerializeField]
        private PerModeData[] _modeData;

        /// <summary>
        /// Deactivates all mode roots, then activates those whose mode matches, so only the chosen
        /// mode's visuals show.
        /// </summary>
        private void Init(Mode mode, string msg, object data)
        {
            foreach (var d in _modeData)
            {
                if (d.root != null)
                {
                    d.root.SetActive(false);
                }
            }
            foreach (var d in _modeData)
            {
                if (d.mode == mode && d.root != null)
                {
                    d.root.SetActive(true);
                }
            }

            // Set text
            if (data != null)
            {
                // Passes the extra data only when some is given. Otherwise the message-only
                // overload is used.
                _text.SetLocalizedStringError(msg, data);
            }
            else
            {
                _text.SetLocalizedStringError(msg);
            }
        }

        public override void MenuClose()
        {
            // No init flag guards this method, so each close lowers the level exactly once. The
            // dequeued display raises it back to one.
            gDisplayLevel--;
            if (logQueue.Count > 0)
            {
                logQueue.Dequeue()();
            }
        }

        /// <summary>
        /// Counts popups that have been opened or queued to open and not yet closed.
        /// </summary>
        private static int gDisplayLevel = 0;
        private static Queue<Action> logQueue = new Queue<Action>();
        public enum Mode
        {
            Inform,
            Warn,
            Error
        }
        [Serializable]
        private struct PerModeData
        {
            public Mode mode;
            public GameObject root;
        }


        static void DoDisplay(MenuSystem sys, Mode mode, string msg, object data)
        {
            gDisplayLevel++;

            sys.QueueAction(() =>
            {
                sys.PopupAndFetch<ErrorPopup>("errorpopup")
                    .Then(popup =>
                    {
                        popup.Init(mode, msg, data);
                    });
            });
        }

        public static void Display(MenuSystem sys, Mode mode, string msg, object data)
        {
            // For example, if a second error arrives while the first is still shown, it is stored
            // here and opens when the first one closes.
            if (gDisplayLevel > 0)
            {
                logQueue.Enqueue(() => { DoDisplay(sys, mode, msg, data); });
            }
            else
            {
                DoDisplay(sys, mode, msg, data);
            }   
        }

        public static void DisplayError(MenuSystem sys, string msg, object data = null)
        {
            Display(sys, Mode.Error, msg, data);
        }

        public static void DisplayWarning(MenuSystem sys, string msg, object data = null)
        {
            Display(sys, Mode.Warn, msg, data);
        }

        public static void DisplayInfo(MenuSystem sys, string msg, object data = null)
        {
            Display(sys, Mode.Inform, msg, data);
        }
    }
}

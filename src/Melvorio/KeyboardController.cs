/*
 * Turns the single physical keyboard into game, menu and photo-mode input for the shared
 * controller system. StartKeyboard builds one shared instance on desktop platforms. It first loads
 * the saved choice of direction-key set, then fills the instance's bindings from the default
 * table. The static index controlKeysChosen picks one of four direction-key presets, and every
 * poll reads its direction from that preset. PollIntoState, PollMenuIntoState and
 * GetFirstRealButton ignore any key in that preset, so a key acts as direction or as button but
 * not both. Bindings map key names to actions and merge into a GameInputState by keeping the
 * higher button state.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Melvorio
{
    /// <summary>
    /// KeyboardController is a singleton (one instance sharable by several players) because
    /// there's only one keyboard to be shared, unlike joysticks.
    /// </summary>
    public class KeyboardController : GameController
    {
        /// <summary>
        /// A singleton unique instance.
        /// </summary>
        private static KeyboardController active;

        /// <summary>
        /// Holds four direction keys in the fixed order up, down, right, left; the properties below
        /// read those slots by index, so any array passed in must follow that order.
        /// </summary>
        public class KeyboardControlKeys
        {
            public KeyCode[] UDRL;

            /// <summary>
            /// The array is stored by reference, not copied. Fewer than four entries falls back to
            /// the arrow keys, and a null array throws on the Length check. Entries past the fourth
            /// are kept and still count as direction keys in the checks that scan all of UDRL.
            /// </summary>
            public KeyboardControlKeys(KeyCode[] udrl)
            {
                this.UDRL = udrl;
                if(this.UDRL.Length < 4)
                {
                    this.UDRL = new KeyCode[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.LeftArrow };
                }
            }

            public KeyCode Up => UDRL[0];
            public KeyCode Down => UDRL[1];
            public KeyCode Right => UDRL[2];
            public KeyCode Left => UDRL[3];
        }

        /// <summary>
        /// Four presets in the same up, down, right, left order; for example esdfControls uses E
        /// up, D down, F right and S left.
        /// </summary>
        public static KeyboardControlKeys arrowControls = new KeyboardControlKeys(new KeyCode[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.LeftArrow });
        public static KeyboardControlKeys wasdControls = new KeyboardControlKeys(new KeyCode[] { KeyCode.W, KeyCode.S, KeyCode.D, KeyCode.A });
        public static KeyboardControlKeys esdfControls = new KeyboardControlKeys(new KeyCode[] { KeyCode.E, KeyCode.D, KeyCode.F, KeyCode.S });
        public static KeyboardControlKeys zqsdControls = new KeyboardControlKeys(new KeyCode[] { KeyCode.Z, KeyCode.S, KeyCode.D, KeyCode.Q });

        /// <summary>
        /// Position in this array is the value saved as "kc", and GetPhotoModeInput treats indices
        /// 0 and 1 specially, so reordering changes what saved settings and photo mode mean.
        /// </summary>
        public static KeyboardControlKeys[] controlKeyOptions = new KeyboardControlKeys[] { arrowControls, wasdControls, esdfControls, zqsdControls };
        /// <summary>
        /// Static, so all players share one direction set. LoadStaticKeyboardSettings clamps it and
        /// CycleControlKeysChosen wraps it, but a direct assignment outside 0..3 would make every
        /// poll throw when indexing controlKeyOptions.
        /// </summary>
        public static int controlKeysChosen = 0;
        /// <summary>
        /// Only PollMenuIntoState reads this; true stops Backspace from counting as menuNo.
        /// StartKeyboard clears it when it first creates the instance.
        /// </summary>
        private static bool disableBackspace = false;

        /// <summary>
        /// Reused buffer for SaveStaticKeyboardSettings; only the "kc" entry is ever written to it.
        /// </summary>
        private static Dictionary<string, object> printDict = new Dictionary<string, object>();

        /// <summary>
        /// CanDisableAxes hands out this same static list object, so editing the returned list
        /// changes what every later call sees.
        /// </summary>
        private static List<string> dis_Axes = new List<string>() { "a", "b", "c", "d", "e" };
        /// <summary>
        /// Axes that you can disable our at your own risk for this purpose.
        /// </summary>
        public override List<string> CanDisableAxes => dis_Axes;

        /// <summary>
        /// Five entries, the same count as dis_Axes.
        /// </summary>
        private static List<string> dis_Axes_Names = new List<string>() { "You", "Have", "An", "Analog", "Keyboard?" };

        /// <summary>
        /// Axes names that you can disable our at your own risk for this purpose.
        /// </summary>
        public override List<string> CanDisableAxesNames => dis_Axes_Names;

        /// <summary>
        /// Adds the parsed KeyCode to a binding; slotName keeps the key's name string, and
        /// loadBinding fills both from the same dictionary key.
        /// </summary>
        public class KeyboardBinding : ControlBinding
        {
            public KeyCode kc;

            /// <summary>
            /// loadBinding sets slotName and action right after constructing each binding,
            /// replacing what is passed to the base here.
            /// </summary>
            public KeyboardBinding() : base(null, GIA.Attack)
            {

            }
        }

        /// <summary>
        /// Both arguments must be KeyboardBinding. The base call handles the inherited fields, and
        /// the KeyCode is exchanged here as well. Any other pairing logs a warning and leaves both
        /// bindings unchanged.
        /// </summary>
        public override void SwapBinding(ControlBinding bd1, ControlBinding bd2)
        {
            KeyboardBinding kbd1 = bd1 as KeyboardBinding;
            KeyboardBinding kbd2 = bd2 as KeyboardBinding;

            if(kbd1 != null && kbd2 != null)
            {
                base.SwapBinding(bd1, bd2);
                KeyCode tempKc = kbd1.kc;
                kbd1.kc = kbd2.kc;
                kbd2.kc = tempKc;
                return;
            }
            Debug.LogWarning("Invalid Control Binding Type");
        }

        /// <summary>
        /// Only the Windows editor and player, the Linux player and the macOS editor and player
        /// qualify. Elsewhere it returns active as it stands, which is null if no instance was
        /// made.
        /// </summary>
        public static KeyboardController StartKeyboard()
        {
            bool startedMode = 
                Application.platform == RuntimePlatform.WindowsEditor ||
                Application.platform == RuntimePlatform.WindowsPlayer ||
                Application.platform == RuntimePlatform.LinuxPlayer ||
                Application.platform == RuntimePlatform.OSXEditor ||
                Application.platform == RuntimePlatform.OSXPlayer;

            if (startedMode)
            {
                if (active == null)
                {
                    // Settings load before construction so the chosen direction set is in place
                    // before defaults are assigned and before the first poll.
                    LoadStaticKeyboardSettings();
                    active = new KeyboardController();

                    active.AssignDefaults();
                    disableBackspace = false;
                }

                // Runs on every qualifying call, not only on first creation, so RegisterController
                // receives the same object each time.
                Controllers.RegisterController(active);
            }

            return active;
        }

        /// <summary>
        /// Passing true makes PollMenuIntoState ignore Backspace; false restores it.
        /// </summary>
        public static void ToggleBackspace(bool value)
        {
            disableBackspace = value;
        }

        public KeyboardController() : base()
        {
            type = ctrlType.Keyboard;
        }

        public override string Name()
        {
            return "KEYBOARDCTRL";
        }

        public override string FancyName()
        {
            return "Keyboard";
        }

        /// <summary>
        /// Scans remappable in its listed order and returns the name of the first held key that is
        /// not in the current direction set, or an empty string if none. Example: with WASD chosen
        /// and W and T held, W is skipped and "T" is returned. Holding F1 as well would return
        /// "F1", since function keys come first.
        /// </summary>
        public override string GetFirstRealButton()
        {
            for (int i = 0; i < remappable.Length; i++)
            {
                if (Input.GetKey(remappable[i]))
                {
                    KeyboardControlKeys ctrlkeysutilityholder = controlKeyOptions[controlKeysChosen];
                    bool ctrlkeyswas = false;
                    // Same membership test PollIntoState uses, so a held direction key is never
                    // offered as a remap candidate.
                    for (int j = 0; j < ctrlkeysutilityholder.UDRL.Length; j++)
                    {
                        if (ctrlkeysutilityholder.UDRL[j] == remappable[i])
                        {
                            ctrlkeyswas = true;
                            break;
                        }
                    }
                    if(!ctrlkeyswas)
                        return remappable[i].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Keys checked when looking for a key to remap.
        /// </summary>
        private static KeyCode[] remappable = 
        {
            KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6,
            KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,

            KeyCode.Alpha0, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,

            KeyCode.Tab,
            KeyCode.CapsLock,
            KeyCode.LeftShift,
            KeyCode.LeftControl,
            KeyCode.LeftCommand,
            KeyCode.LeftAlt,
            KeyCode.LeftApple,
            KeyCode.Less,
            KeyCode.Space,
            KeyCode.RightAlt,
            KeyCode.RightCommand,
            KeyCode.RightApple,
            KeyCode.RightControl,
            KeyCode.RightShift,
            KeyCode.AltGr,

            KeyCode.Ampersand,
            KeyCode.Asterisk,
            KeyCode.At,
            KeyCode.BackQuote,
            KeyCode.Backslash,
            KeyCode.Backspace,
            KeyCode.Break,
            KeyCode.Caret,
            KeyCode.Clear,
            KeyCode.Colon,
            KeyCode.Comma,
            KeyCode.Delete,
            KeyCode.Dollar,
            KeyCode.DoubleQuote,
            KeyCode.End,
            KeyCode.Equals,
            KeyCode.Exclaim,
            KeyCode.Greater,
            KeyCode.Hash,
            KeyCode.Help,
            KeyCode.Home,
            KeyCode.Insert,

            KeyCode.Keypad0, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
            KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9,
            KeyCode.KeypadDivide,
            KeyCode.KeypadEquals,
            KeyCode.KeypadMinus,
            KeyCode.KeypadMultiply,
            KeyCode.KeypadPeriod,
            KeyCode.KeypadPlus,

            KeyCode.LeftBracket,
            KeyCode.LeftParen,
            KeyCode.Menu,
            KeyCode.Minus,
            KeyCode.Numlock,
            KeyCode.PageDown,
            KeyCode.PageUp,
            KeyCode.Period,
            KeyCode.Plus,
            KeyCode.Print,
            KeyCode.Question,
            KeyCode.Quote,
            KeyCode.RightBracket,
            KeyCode.RightParen,
            KeyCode.ScrollLock,
            KeyCode.Semicolon,
            KeyCode.Slash,
            KeyCode.SysReq,
            KeyCode.Underscore,

            KeyCode.Q,
            KeyCode.W,
            KeyCode.E,
            KeyCode.R,
            KeyCode.T,
            KeyCode.Y,
            KeyCode.U,
            KeyCode.I,
            KeyCode.O,
            KeyCode.P,
            KeyCode.A,
            KeyCode.S,
            KeyCode.D,
            KeyCode.F,
            KeyCode.G,
            KeyCode.H,
            KeyCode.J,
            KeyCode.K,
            KeyCode.L,
            KeyCode.Z,
            KeyCode.X,
            KeyCode.C,
            KeyCode.V,
            KeyCode.B,
            KeyCode.N,
            KeyCode.M,

            KeyCode.UpArrow,
            KeyCode.DownArrow,
            KeyCode.RightArrow,
            KeyCode.LeftArrow
        };

        /// <summary>
        /// Default key-name-to-action table with 30 entries, whose count IsDefault checks. W, A, S,
        /// D, Z, Q and E also appear in direction presets, and PollIntoState skips bindings on keys
        /// of the current set. So with WASD chosen, W, A, S and D do nothing as buttons. With the
        /// arrows chosen they act as Jump, Attack, Special and GrabMacro.
        /// </summary>
        static Dictionary<string, GIA> defaults = new Dictionary<string, GIA>()
            {
                { KeyCode.Return.ToString(), GIA.Pause },
                { KeyCode.KeypadEnter.ToString(), GIA.Pause },
                { KeyCode.Pause.ToString(), GIA.Pause },
                { KeyCode.Escape.ToString(), GIA.Pause },

                { KeyCode.Keypad0.ToString(), GIA.Jump },
                { KeyCode.Keypad1.ToString(), GIA.Attack },
                { KeyCode.Keypad2.ToString(), GIA.Special },
                { KeyCode.Keypad3.ToString(), GIA.Defend },
                { KeyCode.Keypad4.ToString(), GIA.GrabMacro },
                { KeyCode.Keypad5.ToString(), GIA.Fun },
                { KeyCode.Keypad6.ToString(), GIA.Strong },
                { KeyCode.Keypad7.ToString(), GIA.Taunt },

                { KeyCode.LeftControl.ToString(), GIA.Attack },
                { KeyCode.Tab.ToString(), GIA.Strong },
                { KeyCode.LeftShift.ToString(), GIA.Special },
                { KeyCode.LeftAlt.ToString(), GIA.Defend },
                { KeyCode.RightControl.ToString(), GIA.Fun },
                { KeyCode.RightShift.ToString(), GIA.Special },
                { KeyCode.RightAlt.ToString(), GIA.Defend },

                { KeyCode.Z.ToString(), GIA.Attack },
                { KeyCode.A.ToString(), GIA.Attack },
                { KeyCode.X.ToString(), GIA.Strong },
                { KeyCode.Q.ToString(), GIA.Strong },
                { KeyCode.S.ToString(), GIA.Special },
                { KeyCode.C.ToString(), GIA.Defend },
                { KeyCode.E.ToString(), GIA.Defend },

                { KeyCode.Space.ToString(), GIA.Jump },
                { KeyCode.W.ToString(), GIA.Jump },
                { KeyCode.D.ToString(), GIA.GrabMacro },
                { KeyCode.T.ToString(), GIA.Taunt },
            };

        /// <summary>
        /// Returns if the default bindings are loaded.
        /// </summary>
        /// <returns></returns>
        public override bool IsDefault()
        {
            // Any added or removed binding changes the length and returns false before the
            // per-slot check.
            if(bindings.Length != defaults.Count)
            {
                return false;
            }
            // Each slot must exist in the table with the same action, otherwise false; only when
            // every binding matches does the base check decide.
            for(int i = 0; i < bindings.Length; i++)
            {
                string slot = bindings[i].slotName;
                GIA action = bindings[i].action;
                if (defaults.ContainsKey(slot))
                {
                    if(action != defaults[slot])
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return base.IsDefault();
        }

        public override void loadBinding(Dictionary<string, GIA> bindingData)
        {
            // A null dictionary falls back to the defaults.
            if (bindingData == null)
            {
                AssignDefaults();
                return;
            }

            // Bindings collect in a list and are assigned only at the end, so if Enum.Parse throws
            // on a key that is not a KeyCode name, the previous bindings stay in place.
            List<KeyboardBinding> keyboardbindings = new List<KeyboardBinding>();

            foreach(KeyValuePair<string, GIA> pair in bindingData)
            {
                KeyboardBinding kbd = new KeyboardBinding();
                kbd.slotName = pair.Key;
                kbd.action = pair.Value;
                // slotName and kc come from the same string, e.g. "LeftControl" gives
                // KeyCode.LeftControl; binding order follows the dictionary's enumeration.
                kbd.kc = (KeyCode)System.Enum.Parse(typeof(KeyCode), pair.Key);
                keyboardbindings.Add(kbd);
            }
            this.bindings = keyboardbindings.ToArray();
        }

        public override void AssignDefaults()
        {
            // Builds fresh KeyboardBinding objects from the static table, so later swaps change
            // the bindings but never the table.
            loadBinding(defaults);
        }

        /// <summary>
        /// Polls the state of the keyboard.
        /// First if there's any movement,
        /// then which buttons were pressed.
        /// </summary>
        /// <param name="sis"></param>
        public override void PollIntoState(ref GameInputState sis)
        {
            // Each axis ends as -1, 0 or 1: opposite keys cancel (Up with Down gives y 0) and a
            // diagonal gives (1, 1) without normalising, a length of about 1.41.
            Vector2 dir = Vector2.zero;
            var cks = controlKeyOptions[controlKeysChosen];

            if (Input.GetKey(cks.Up)) dir.y += 1f;
            if (Input.GetKey(cks.Down)) dir.y -= 1f;

            if (Input.GetKey(cks.Right)) dir.x += 1f;
            if (Input.GetKey(cks.Left)) dir.x -= 1f;

            // With no bindings only the direction is written.
            if (bindings != null)
            {
                for (int i = 0; i < bindings.Length; i++)
                {
                    KeyboardBinding bind = bindings[i] as KeyboardBinding;
                    if (bind != null)
                    {

                        // Skips bindings on current direction keys; e.g. with ZQSD chosen, the Z
                        // Attack and Q Strong bindings are ignored.
                        bool ctrlkeyswas = false;
                        for (int j = 0; j < cks.UDRL.Length; j++)
                        {
                            if (bind.kc == cks.UDRL[j])
                            {
                                ctrlkeyswas = true;
                                break;
                            }
                        }
                        if(ctrlkeyswas)
                            continue;

                        switch (bind.action)
                        {
                            case GIA.Attack:
                                {
                                    // Each case raises its field only when the key's state
                                    // compares greater, so several keys on one action combine and
                                    // a value already in sis is never lowered.
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.attack)
                                        sis.attack = btn;
                                    break;
                                }
                            case GIA.Strong:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.strong)
                                        sis.strong = btn;
                                    break;
                                }
                            case GIA.Special:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.special)
                                        sis.special = btn;
                                    break;
                                }
                            case GIA.Jump:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.jump)
                                        sis.jump = btn;
                                    break;
                                }
                            case GIA.Defend:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.defend)
                                        sis.defend = btn;
                                    break;
                                }
                            case GIA.Fun:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.fun)
                                        sis.fun = btn;
                                    break;
                                }
                            case GIA.Pause:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.pause)
                                        sis.pause = btn;
                                    break;
                                }
                            case GIA.GrabMacro:
                                {
                                    // One key raises both attack and defend.
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if(btn > sis.attack)
                                        sis.attack = btn;
                                    if (btn > sis.defend)
                                        sis.defend = btn;
                                    break;
                                }
                            case GIA.Taunt:
                                {
                                    GameInputState.btnState btn = GetBtn(bind.kc);
                                    if (btn > sis.taunt)
                                        sis.taunt = btn;
                                    break;
                                }
                        }
                    }
                } 
            }

            // ControlDir is replaced outright, while the button fields above are only raised.
            sis.ControlDir = dir;
        }

        /// <summary>
        /// Polls the state of the keyboard.
        /// First if there's any movement,
        /// then which buttons were pressed.
        /// </summary>
        /// <param name="sis"></param>
        public override void PollMenuIntoState(ref GameInputState sis)
        {
            // Reads a fixed key set instead of the bindings; every key goes through the filtering
            // GetBtn, so one in the current direction set reads as NOT.
            Vector2 dir = Vector2.zero;
            var cks = controlKeyOptions[controlKeysChosen];

            if (Input.GetKey(cks.Up)) dir.y += 1f;
            if (Input.GetKey(cks.Down)) dir.y -= 1f;

            if (Input.GetKey(cks.Right)) dir.x += 1f;
            if (Input.GetKey(cks.Left)) dir.x -= 1f;

            sis.ControlDir = dir;

            GameInputState.btnState btn;

            // menuYes comes from LeftControl, Space or Z.
            btn = GetBtn(KeyCode.LeftControl, cks);
            if (btn > sis.menuYes)
                sis.menuYes = btn;

            btn = GetBtn(KeyCode.Space, cks);
            if (btn > sis.menuYes)
                sis.menuYes = btn;

            // Z confirms only when it is not the up key, as it is in the ZQSD preset.
            if (cks.Up != KeyCode.Z)
            {
                btn = GetBtn(KeyCode.Z, cks);
                if (btn > sis.menuYes)
                    sis.menuYes = btn;
            }

            if (!disableBackspace)
            {
                // Counts as menuNo unless ToggleBackspace(true) was called.
                btn = GetBtn(KeyCode.Backspace, cks);
                if (btn > sis.menuNo)
                    sis.menuNo = btn;
            }

            btn = GetBtn(KeyCode.X, cks);
            if (btn > sis.menuNo)
                sis.menuNo = btn;

            btn = GetBtn(KeyCode.Escape, cks);
            if (btn > sis.menuNo)
                sis.menuNo = btn;

            // Return and KeypadEnter both feed menuStart.
            btn = GetBtn(KeyCode.Return, cks);
            if (btn > sis.menuStart)
                sis.menuStart = btn;

            btn = GetBtn(KeyCode.KeypadEnter, cks);
            if (btn > sis.menuStart)
                sis.menuStart = btn;

            // Each option slot pairs a function key with a letter: F1 or C, F2 or V, F3 or B, F4
            // or N.
            btn = GetBtn(KeyCode.F1, cks);
            if (btn > sis.menuOpt0)
                sis.menuOpt0 = btn;

            btn = GetBtn(KeyCode.C, cks);
            if (btn > sis.menuOpt0)
                sis.menuOpt0 = btn;


            btn = GetBtn(KeyCode.F2, cks);
            if (btn > sis.menuOpt1)
                sis.menuOpt1 = btn;

            btn = GetBtn(KeyCode.V, cks);
            if (btn > sis.menuOpt1)
                sis.menuOpt1 = btn;


            btn = GetBtn(KeyCode.F3, cks);
            if (btn > sis.menuOpt2)
                sis.menuOpt2 = btn;

            btn = GetBtn(KeyCode.B, cks);
            if (btn > sis.menuOpt2)
                sis.menuOpt2 = btn;


            btn = GetBtn(KeyCode.F4, cks);
            if (btn > sis.menuOpt3)
                sis.menuOpt3 = btn;

            btn = GetBtn(KeyCode.N, cks);
            if (btn > sis.menuOpt3)
                sis.menuOpt3 = btn;
        }

        /// <summary>
        /// Reports on control devices from the keyboard
        /// </summary>
        public override Vector2 MenuCurrentCtrlMagnitude()
        {
            // Same direction sum as the polls, returned without touching any input state.
            Vector2 dir = Vector2.zero;
            var cks = controlKeyOptions[controlKeysChosen];

            if (Input.GetKey(cks.Up)) dir.y += 1f;
            if (Input.GetKey(cks.Down)) dir.y -= 1f;

            if (Input.GetKey(cks.Right)) dir.x += 1f;
            if (Input.GetKey(cks.Left)) dir.x -= 1f;

            return dir;
        }

        /// <summary>
        /// Helper method for getting the state of a keycode.
        /// Is it pressed? Is it held?
        /// </summary>
        /// <param name="kc">The key to test</param>
        /// <returns>The state of btnState. Not pressed, first pressed, held, or released.</returns>
        private GameInputState.btnState GetBtn(KeyCode kc)
        {
            // Returns HOLD while the key is down and NOT otherwise, with no press or release edge
            // detection.
            if (Input.GetKey(kc))
                return GameInputState.btnState.HOLD;
            return GameInputState.btnState.NOT;
        }

        private GameInputState.btnState GetBtn(KeyCode kc, KeyboardControlKeys kck)
        {
            // Any key in the given direction set returns NOT even while held, before the keyboard
            // is read.
            for(int i = 0; i < kck.UDRL.Length; i++)
            {
                if (kc == kck.UDRL[i])
                {
                    return GameInputState.btnState.NOT;
                }
            }
            if (Input.GetKey(kc))
                return GameInputState.btnState.HOLD;
            return GameInputState.btnState.NOT;
        }

        public static void LoadStaticKeyboardSettings()
        {
            object obj;
            // If the read fails or the stored object is not a string-keyed dictionary,
            // controlKeysChosen keeps its current value.
            if (SaveFile.Instance.TryReadObject("controls", "statickeyboard", out obj))
            {
                var dict = obj as Dictionary<string, object>;
                if (dict != null)
                {
                    object val;
                    if (dict.TryGetValue("kc", out val))
                    {
                        controlKeysChosen = GameParse.GetInt(val);
                    }

                    // Clamped even when "kc" is absent; with four presets a saved 7 becomes 3 and
                    // -2 becomes 0.
                    controlKeysChosen = Mathf.Clamp(controlKeysChosen, 0, controlKeyOptions.Length - 1);
                }
            }
        }

        public static void SaveStaticKeyboardSettings()
        {
            printDict["kc"] = controlKeysChosen;
            // Written and committed at once, so every cycle saves to the file.
            SaveFile.Instance.WriteObject("controls", "statickeyboard", printDict);
            SaveFile.Instance.CommitSave("controls");
        }

        public static void CycleControlKeysChosen()
        {
            // Steps 0, 1, 2, 3 then back to 0, saving after each step.
            controlKeysChosen++;
            if (controlKeysChosen >= controlKeyOptions.Length)
            {
                controlKeysChosen = 0;
            }
            SaveStaticKeyboardSettings();
        }

        public override PhotoModeControls.InputState GetPhotoModeInput()
        {
            var cks = controlKeyOptions[controlKeysChosen];

            // Indices 0 (arrows) and 1 (WASD) both drive the left stick with WASD so the arrows
            // stay free for the right stick; ESDF and ZQSD use their own keys.
            if(controlKeysChosen < 2)
            {
                cks = wasdControls;
            }

            // Stick and d-pad vectors are sums of unit vectors, so opposite keys cancel and
            // diagonals reach (±1, ±1). Triggers are 0 or 1 and buttons only HOLD or NOT. Unlike
            // the menu poll, none of these keys is filtered against the direction set.
            var ctrl = new PhotoModeControls.InputState
            {
                LeftStick = (Input.GetKey(cks.Up)? Vector2.up : Vector2.zero) + (Input.GetKey(cks.Down) ? Vector2.down : Vector2.zero) +
                            (Input.GetKey(cks.Left) ? Vector2.left : Vector2.zero) + (Input.GetKey(cks.Right) ? Vector2.right : Vector2.zero),

                RightStick = (Input.GetKey(KeyCode.UpArrow) ? Vector2.up : Vector2.zero) + (Input.GetKey(KeyCode.DownArrow) ? Vector2.down : Vector2.zero) +
                             (Input.GetKey(KeyCode.LeftArrow) ? Vector2.left : Vector2.zero) + (Input.GetKey(KeyCode.RightArrow) ? Vector2.right : Vector2.zero),

                Dpad = (Input.GetKey(KeyCode.Keypad8) ? Vector2.up : Vector2.zero) + (Input.GetKey(KeyCode.Keypad2) ? Vector2.down : Vector2.zero) +
                       (Input.GetKey(KeyCode.Keypad4) ? Vector2.left : Vector2.zero) + (Input.GetKey(KeyCode.Keypad6) ? Vector2.right : Vector2.zero),

                Confirm = Input.GetKey(KeyCode.Space)   ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                Deny    = Input.GetKey(KeyCode.Backspace) ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,

                FaceButtonSide = Input.GetKey(KeyCode.RightControl)     ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                FaceButtonTop  = Input.GetKey(KeyCode.RightShift)       ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                RightBumper    = Input.GetKey(KeyCode.Alpha3)           ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                RightTrigger   = Input.GetKey(KeyCode.Alpha4)           ? 1f : 0f,
                LeftBumper     = Input.GetKey(KeyCode.Alpha2)           ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                LeftTrigger    = Input.GetKey(KeyCode.Alpha1)           ? 1f : 0f,
                OptionRight    = Input.GetKey(KeyCode.Return)           ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                OptionLeft     = Input.GetKey(KeyCode.LeftControl)      ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                ClickStickLeft = Input.GetKey(KeyCode.LeftAlt)          ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                ClickStickRight= Input.GetKey(KeyCode.RightAlt)         ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT
            };

            return ctrl;
        }
    }
}

/*
 * Asset that maps a controller type and a requested menu button to the texture used to draw it.
 * Most controller types use a ControllerGraphics entry, which returns one of its fixed button
 * textures or looks up a named custom button. Joy-Con and keyboard requests are passed to their
 * own graphics objects. A lookup that finds nothing falls back to texDefault. Joy-Con lookups and
 * keyboard named lookups are the exception: they return their graphics object's result unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class MenuButtonGraphics : ScriptableObject
    {
        /// <summary>
        /// A named extra texture that GetSpecificButton finds by id.
        /// </summary>
        [System.Serializable]
        public struct CustomButton
        {
            public string id;
            public Texture2D tex;
        }

        [System.Serializable]
        public struct MenuButtonTextures
        {
            public Texture2D MenuDpad;
            public Texture2D MenuYes;
            public Texture2D MenuNo;
            public Texture2D MenuStart;
            public Texture2D MenuOpt0;
            public Texture2D MenuOpt1;
            public Texture2D MenuOpt2;
            public Texture2D MenuOpt3;
        }

        /// <summary>
        /// Textures for one controller family: a picture of the whole device, the fixed menu
        /// buttons, and named extras.
        /// </summary>
        [System.Serializable]
        public struct ControllerGraphics
        {
            public Texture2D controllerAppearance;
            public MenuButtonTextures menuButtons;
            public CustomButton[] allButtons;

            /// <summary>
            /// Built from allButtons on the first named lookup and reused afterwards. Callers
            /// invoke the lookup on the stored fields themselves, not on copies, so the cache
            /// persists in those fields.
            /// </summary>
            private Dictionary<string, Texture2D> customs;

            public bool GetSpecificButton(string id, out Texture2D btn)
            {
                if (customs == null)
                {
                    customs = new Dictionary<string, Texture2D>(allButtons.Length);
                    for (int i = 0; i < allButtons.Length; i++)
                    {
                        var b = allButtons[i];
                        // A repeated id overwrites the earlier entry; with two entries named "l1",
                        // the later texture wins.
                        customs[b.id] = b.tex;
                    }
                }
                return customs.TryGetValue(id, out btn);
            }
        }

        /// <summary>
        /// Buttons a caller can ask for. controller asks for the device picture. For controller
        /// types backed by ControllerGraphics, none matches no field and so yields texDefault.
        /// </summary>
        public enum RequestButton
        {
            controller,
            dpad,
            yes,
            no,
            start,
            opt0,
            opt1,
            opt2,
            opt3,
            none
        }

        public Texture2D texDefault;

        [SerializeField] private ControllerGraphics genericController;
        [SerializeField] private ControllerGraphics xinputController;
        [SerializeField] private ControllerGraphics ps4Controller;
        [SerializeField] private ControllerGraphics ps5Controller;
        [SerializeField] private MenuJoyConGraphics joyconGraphics;
        [SerializeField] private ControllerGraphics swproController;
        [SerializeField] private ControllerGraphics gamecubeController;
        [SerializeField] private MenuKeyboardGraphics keyboardGraphics;

        /// <summary>
        /// Routes by controller type. controllerSubType is used only for Joy-Con, cast to a
        /// JoyConStyle. A keyboard result of null, and any controller type without a case, reach
        /// the final return and give texDefault.
        /// </summary>
        public Texture2D GetButton(GameController.ctrlType ctrl, RequestButton btn, int controllerSubType = 0)
        {
            switch (ctrl)
            {
                case GameController.ctrlType.GenericJoyPad:
                    return GetButton(genericController, btn);
                case GameController.ctrlType.XInput:
                    return GetButton(xinputController, btn);
                case GameController.ctrlType.PlayStation4:
                    return GetButton(ps4Controller, btn);
                case GameController.ctrlType.PlayStation5:
                    return GetButton(ps5Controller, btn);
                case GameController.ctrlType.Joycon:
                    return joyconGraphics.GetButton(btn, (MenuJoyConGraphics.JoyConStyle)controllerSubType);
                case GameController.ctrlType.SwitchPro:
                    return GetButton(swproController, btn);
                case GameController.ctrlType.GameCube:
                    return GetButton(gamecubeController, btn);
                case GameController.ctrlType.Keyboard:
                {
                    var tex = keyboardGraphics.GetButton(btn);
                    if (tex != null)
                    {
                        return tex;
                    }
                }
                break;
            }

            return texDefault;
        }

        /// <summary>
        /// Picks the texture field that matches the request from a copy of the controller's
        /// graphics. An unset texture, or a request such as none, gives texDefault instead.
        /// </summary>
        Texture2D GetButton(ControllerGraphics cg, RequestButton btn)
        {
            var buttons = cg.menuButtons;
            Texture2D tex = null;
            switch (btn)
            {
                case RequestButton.controller:
                    tex = cg.controllerAppearance;
                    break;

                case RequestButton.dpad:
                    tex = buttons.MenuDpad;
                    break;

                case RequestButton.yes:
                    tex = buttons.MenuYes;
                    break;

                case RequestButton.no:
                    tex = buttons.MenuNo;
                    break;

                case RequestButton.start:
                    tex = buttons.MenuStart;
                    break;

                case RequestButton.opt0:
                    tex = buttons.MenuOpt0;
                    break;

                case RequestButton.opt1:
                    tex = buttons.MenuOpt1;
                    break;

                case RequestButton.opt2:
                    tex = buttons.MenuOpt2;
                    break;

                case RequestButton.opt3:
                    tex = buttons.MenuOpt3;
                    break;
            }

            if (tex == null)
            {
                return texDefault;
            }
            return tex;
        }

        /// <summary>
        /// Looks up a named button in the controller's custom list. A missing name, or a controller
        /// type without a case, gives texDefault, while Joy-Con and keyboard results are returned
        /// as their graphics objects give them.
        /// </summary>
        public Texture2D GetSpecificButton(GameController.ctrlType ctrl, string btn, int controllerSubType = 0)
        {
            Texture2D tex;
            switch (ctrl)
            {
                case GameController.ctrlType.GenericJoyPad:
                    if (genericController.GetSpecificButton(btn, out tex))
                    {
                        return tex;
                    }
                    break;
                case GameController.ctrlType.XInput:
                    if (xinputController.GetSpecificButton(btn, out tex))
                    {
                        return tex;
                    }
                    break;
                case GameController.ctrlType.PlayStation4:
                    if (ps4Controller.GetSpecificButton(btn, out tex))
                    {
                        return tex;
                    }
                    break;
                case GameController.ctrlType.PlayStation5:
                    if (ps5Controller.GetSpecificButton(btn, out tex))
                    {
                        return tex;
                    }
                    break;
                case GameController.ctrlType.Joycon:
                    return joyconGraphics.GetSpecificButton(btn, (MenuJoyConGraphics.JoyConStyle)controllerSubType);
                case GameController.ctrlType.SwitchPro:
                    if (swproController.GetSpecificButton(btn, out tex))
                    {
                        return tex;
                    }
                    break;
                case GameController.ctrlType.GameCube:
                    if (gamecubeController.GetSpecificButton(btn, out tex))
                    {
                        return tex;
                    }
                    break;
                case GameController.ctrlType.Keyboard:
                    return keyboardGraphics.GetSpecificButton(btn);
            }

            return texDefault;
        }

        /// <summary>
        /// Always reports the keyboard.
        /// </summary>
        public GameController.ctrlType GetDefaultControllerForConsole()
        {
            return GameController.ctrlType.Keyboard;
        }
    }
}

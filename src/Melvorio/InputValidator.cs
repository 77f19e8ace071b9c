using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Accepts a buffered input frame when one button is in the asked state. Used by input triggers
    /// and by the tech checks. The default asks for Attack pressed this frame.
    /// </summary>
    public class InputValidator
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum InputType
        {
            Attack,
            Strong,
            Special,
            Jump,
            Defend,
            Fun,
            Grabmacro,
            Taunt
        }

        /// <summary>
        /// Down: pressed this frame; Held: down or held; Up: released this frame; Not: not down.
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum ButtonCompare
        {
            Down,
            Held,
            Up,
            Not
        }

        public InputType input;
        public ButtonCompare compare;

        public static InputValidator ValidButton(InputType input, ButtonCompare compare)
        {
            return new InputValidator { input = input, compare = compare };
        }

        public void Prepare(GameAgent ga)
        {
        }

        public bool Validate(GameAgent ga, GameInputFrame gif)
        {
            GameInputState s = gif.state;
            GameInputState.btnState b;
            switch (input)
            {
                case InputType.Attack: b = s.attack; break;
                case InputType.Strong: b = s.strong; break;
                case InputType.Special: b = s.special; break;
                case InputType.Jump: b = s.jump; break;
                case InputType.Defend: b = s.defend; break;
                case InputType.Fun: b = s.fun; break;
                case InputType.Grabmacro: b = s.grabmacro; break;
                default: b = s.taunt; break;
            }
            switch (compare)
            {
                case ButtonCompare.Down: return b == GameInputState.btnState.DOWN;
                case ButtonCompare.Held: return b > GameInputState.btnState.UP;
                case ButtonCompare.Up: return b == GameInputState.btnState.UP;
                default: return b <= GameInputState.btnState.UP;
            }
        }

        public void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt(0);
            w.AddInt((int)input);
            w.AddInt((int)compare);
        }

        public static InputValidator ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            return new InputValidator { input = (InputType)r.GetNextInt(), compare = (ButtonCompare)r.GetNextInt() };
        }

        public void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0f, rr =>
            {
                input = (InputType)ed.EnumPopup("Button", input, GUILayout.MaxWidth(150f));
                compare = (ButtonCompare)ed.EnumPopup(compare, GUILayout.MaxWidth(100f));
            });
        }
    }
}

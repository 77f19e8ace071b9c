using System;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Action components are placed on GameObjects to trigger actions in response to buttons or other events
    /// </summary>
    public class MenuAction : MonoBehaviour
    {
        public enum ActionButton
        {
            Yes,
            No,
            Opt0,
            Opt1,
            Opt2,
            Opt3,
            Start,
            Right,
            Left,
            Up,
            Down,
            Any
        }

        /// <summary>
        /// Override to run the action; the base does nothing.
        /// </summary>
        public virtual void Happen(MenuSystem.UpdContext upd)
        {
        }

        /// <summary>
        /// With consume true the press is taken, so later checks this frame miss it; Peek leaves it
        /// available for others.
        /// </summary>
        public static bool CheckButton(ActionButton btn, MenuInputEvent ev, bool consume = true)
        {
            if (consume)
            {
                return ev.ConsumeButton(btn);
            }
            else
            {
                return ev.PeekButton(btn);
            }
        }
    }
}

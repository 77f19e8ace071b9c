/*
 * Turns per-frame scripted states into pad input: Set shifts the last state to prev, and
 * PollIntoState derives digital directions and button edges from the pair, so each Set should come
 * once between polls.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// The model viewer's scripted controller: ModelViewerUI sets one state per frame and the
    /// fighter polls it like a pad, a button reporting DOWN on the frame it goes on.
    /// </summary>
    public class ModelViewerController : GameController
    {
        public struct State
        {
            public Vector2 Joystick;
            public bool Attack, Strong, Special, Jump, Defend, Fun, Taunt;
        }

        State cur, prev;

        public void Set(State state)
        {
            // prev moves only here, so polling again without a new Set repeats the same edges,
            // such as DOWN.
            prev = cur;
            cur = state;
        }

        public override string Name()
        {
            return "MODELVIEWERCTRL";
        }

        static GameInputState.btnState getButtonState(bool prev, bool cur)
        {
            // Edge from two samples: off→on gives DOWN, on→on HOLD, on→off UP, off→off NOT.
            return (!prev && cur) ? GameInputState.btnState.DOWN : ((prev && cur) ? GameInputState.btnState.HOLD : ((prev && !cur) ? GameInputState.btnState.UP : GameInputState.btnState.NOT));
        }

        public override void PollIntoState(ref GameInputState sis)
        {
            // Axes snap to -1, 0 or 1 past a 0.1 dead zone: x = 0.05 gives 0, x = -0.3 gives -1.
            sis.Horizontal = cur.Joystick.x > 0.1f ? 1 : (cur.Joystick.x < -0.1f ? -1 : 0);
            sis.Vertical = cur.Joystick.y > 0.1f ? 1 : (cur.Joystick.y < -0.1f ? -1 : 0);
            sis.attack = getButtonState(prev.Attack, cur.Attack);
            sis.strong = getButtonState(prev.Strong, cur.Strong);
            sis.special = getButtonState(prev.Special, cur.Special);
            sis.jump = getButtonState(prev.Jump, cur.Jump);
            sis.defend = getButtonState(prev.Defend, cur.Defend);
            sis.fun = getButtonState(prev.Fun, cur.Fun);
            sis.taunt = getButtonState(prev.Taunt, cur.Taunt);
        }
    }
}

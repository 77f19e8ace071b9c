/*
 * Feeds scripted stick and button values into the game's input state in place of a human pad. Four
 * shared instances, one per player slot, are built once. GetCPUCtrl hands one out and rewrites its
 * settings. Set records each new state while keeping the last one, and PollIntoState turns that
 * pair into axis values and press edges.
 */
using UnityEngine;

namespace Melvorio
{
    public class ComputerController : GameController
    {
        private static ComputerController[] cpuctrls;
        public int skillLevel { get; private set; } = 5;
        public ComputerController(int idx)
        {
            type = ctrlType.CPU;
            playerIndex = idx;
        }
        public GameAgentCPU.Tactics tactics { get; private set; }
        public int playerIndex { get; private set; }
        static ComputerController()
        {
            cpuctrls = new ComputerController[4];
            for(int i=0;i<4;++i)
            {
                cpuctrls[i] = new ComputerController(i);
            }
        }
        public static ComputerController GetCPUCtrl(int player, int level, GameAgentCPU.Tactics tactics=default(GameAgentCPU.Tactics))
        {
            // Out-of-range player numbers are clamped, so -1 maps to slot 0 and 7 to slot 3; every
            // caller of a slot gets the same object, and the level and tactics written here
            // replace those of an earlier caller.
            var sctrl = cpuctrls[Mathf.Clamp(player, 0, 3)];
            sctrl.skillLevel = level;
            sctrl.tactics = tactics;
            return sctrl;
        }
        public override string Name()
        {
            return "CPUCTRL" + (this.playerIndex).ToString();
        }
        public override string FancyName()
        {
            return "Computer Controller";
        }
        public struct State
        {
            public Vector2 Joystick;
            public bool Attack, Strong, Special, Jump, Defend, Fun, Taunt;
        }
        State cur, prev;
        public void Set(State state)
        {
            // Keeps the previous state so polling below can report press and release edges.
            prev = cur;
            cur = state;
        }
        GameInputState.btnState getButtonState(bool prev, bool cur)
        {
            // DOWN when newly pressed, HOLD when pressed in both states, UP when newly released,
            // NOT when released in both.
            return (!prev && cur) ? GameInputState.btnState.DOWN : ((prev && cur) ? GameInputState.btnState.HOLD : ((prev && !cur) ? GameInputState.btnState.UP : GameInputState.btnState.NOT));
        }
        public override void PollIntoState(ref GameInputState sis)
        {
            // A 0.1 dead zone snaps each axis to -1, 0 or 1: x = 0.05 gives 0 and x = -0.3 gives
            // -1.
            if (cur.Joystick.x > 0.1f)
                sis.Horizontal = 1;
            else if (cur.Joystick.x < -0.1f)
                sis.Horizontal = -1;
            else
                sis.Horizontal = 0;


            if (cur.Joystick.y > 0.1f)
                sis.Vertical = 1;
            else if (cur.Joystick.y < -0.1f)
                sis.Vertical = -1;
            else
                sis.Vertical = 0;

            // Polling never moves cur into prev, so Set must run once between polls or a fresh
            // press keeps reporting DOWN.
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

using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// One frame of a player's input: the game buttons, two sticks zoned to -1, 0 or 1 per axis,
    /// and the menu view of them.
    /// </summary>
    public class GameInputState
    {
        /// <summary>
        /// Callers compare by order: anything above UP is held. PRESS is an analog trigger past its
        /// threshold.
        /// </summary>
        public enum btnState { NOT, UP, DOWN, HOLD, PRESS }

        public static readonly GameInputState empty = new GameInputState();

        public btnState attack, strong, special, jump, defend, fun, pause, taunt, grabmacro;
        public btnState menuUp, menuDown, menuLeft, menuRight;
        public int Horizontal, Vertical, Horizontal2nd, Vertical2nd;

        // The menu buttons are game buttons seen by the menus: a menu poll fills them, and
        // GameInput's press/hold/release pass over the game buttons turns them into DOWN, HOLD, UP.
        public btnState menuYes { get { return attack; } set { attack = value; } }
        public btnState menuNo { get { return strong; } set { strong = value; } }
        public btnState menuStart { get { return pause; } set { pause = value; } }
        public btnState menuOpt0 { get { return special; } set { special = value; } }
        public btnState menuOpt1 { get { return jump; } set { jump = value; } }
        public btnState menuOpt2 { get { return defend; } set { defend = value; } }
        public btnState menuOpt3 { get { return fun; } set { fun = value; } }

        public Vector2 ControlDir
        {
            get { return new Vector2(Horizontal, Vertical); }
            set { Horizontal = Zone(value.x); Vertical = Zone(value.y); }
        }
        public Vector2 ControlDir2nd
        {
            get { return new Vector2(Horizontal2nd, Vertical2nd); }
            set { Horizontal2nd = Zone(value.x); Vertical2nd = Zone(value.y); }
        }

        /// <summary>
        /// Direction bits of the first stick (right 1, left 2, up 4, down 8); 0 is neutral.
        /// </summary>
        public byte ctrlByte0 { get { return DirByte(Horizontal, Vertical); } }
        public byte ctrlByte3 { get { return DirByte(Horizontal2nd, Vertical2nd); } }

        public int MenuButtonMask
        {
            get
            {
                return Bit(menuYes, 0) | Bit(menuNo, 1) | Bit(menuStart, 2) | Bit(menuOpt0, 3) | Bit(menuOpt1, 4) | Bit(menuOpt2, 5) | Bit(menuOpt3, 6);
            }
        }

        static int Bit(btnState b, int bit)
        {
            return b > btnState.UP ? 1 << bit : 0;
        }

        static int Zone(float v)
        {
            return v > 0.5f ? 1 : (v < -0.5f ? -1 : 0);
        }

        static byte DirByte(int h, int v)
        {
            return (byte)((h > 0 ? 1 : 0) | (h < 0 ? 2 : 0) | (v > 0 ? 4 : 0) | (v < 0 ? 8 : 0));
        }

        static btnState Edge(byte prev, byte now, int bit)
        {
            bool p = (prev & bit) != 0, n = (now & bit) != 0;
            return n ? (p ? btnState.HOLD : btnState.DOWN) : (p ? btnState.UP : btnState.NOT);
        }

        /// <summary>
        /// Sets the menu directions from the first stick against its previous direction bits.
        /// </summary>
        public void SetDirChanged(byte prev)
        {
            byte now = ctrlByte0;
            menuRight = Edge(prev, now, 1);
            menuLeft = Edge(prev, now, 2);
            menuUp = Edge(prev, now, 4);
            menuDown = Edge(prev, now, 8);
        }

        /// <summary>
        /// Raises the menu directions with the second stick's, so either stick scrolls a menu.
        /// </summary>
        public void SetDirChanged2nd(byte prev)
        {
            byte now = ctrlByte3;
            if (Edge(prev, now, 1) > menuRight) menuRight = Edge(prev, now, 1);
            if (Edge(prev, now, 2) > menuLeft) menuLeft = Edge(prev, now, 2);
            if (Edge(prev, now, 4) > menuUp) menuUp = Edge(prev, now, 4);
            if (Edge(prev, now, 8) > menuDown) menuDown = Edge(prev, now, 8);
        }

        public bool AnyMenuDown()
        {
            return menuYes == btnState.DOWN || menuNo == btnState.DOWN || menuStart == btnState.DOWN ||
                menuOpt0 == btnState.DOWN || menuOpt1 == btnState.DOWN || menuOpt2 == btnState.DOWN || menuOpt3 == btnState.DOWN;
        }

        public void reset()
        {
            attack = strong = special = jump = defend = fun = pause = taunt = grabmacro = btnState.NOT;
            menuUp = menuDown = menuLeft = menuRight = btnState.NOT;
            Horizontal = Vertical = Horizontal2nd = Vertical2nd = 0;
        }

        public void CopyFrom(GameInputState other)
        {
            attack = other.attack; strong = other.strong; special = other.special; jump = other.jump;
            defend = other.defend; fun = other.fun; pause = other.pause; taunt = other.taunt; grabmacro = other.grabmacro;
            menuUp = other.menuUp; menuDown = other.menuDown; menuLeft = other.menuLeft; menuRight = other.menuRight;
            Horizontal = other.Horizontal; Vertical = other.Vertical;
            Horizontal2nd = other.Horizontal2nd; Vertical2nd = other.Vertical2nd;
        }

        /// <summary>
        /// Packs what a frame needs to be played again: both sticks' direction bits, and each game
        /// button as held or not (GameInput derives press and release again from the frame before).
        /// </summary>
        public StateP2P GetP2P()
        {
            int held = Bit(attack, 0) | Bit(strong, 1) | Bit(special, 2) | Bit(jump, 3) | Bit(defend, 4) | Bit(fun, 5) | Bit(pause, 6) | Bit(taunt, 7);
            return new StateP2P { dirs = (byte)(ctrlByte0 | (ctrlByte3 << 4)), buttons = (byte)held };
        }

        public void FromP2P(StateP2P p)
        {
            Horizontal = DirAxis(p.dirs, 1, 2);
            Vertical = DirAxis(p.dirs, 4, 8);
            Horizontal2nd = DirAxis(p.dirs, 16, 32);
            Vertical2nd = DirAxis(p.dirs, 64, 128);
            attack = Held(p.buttons, 0); strong = Held(p.buttons, 1); special = Held(p.buttons, 2); jump = Held(p.buttons, 3);
            defend = Held(p.buttons, 4); fun = Held(p.buttons, 5); pause = Held(p.buttons, 6); taunt = Held(p.buttons, 7);
            grabmacro = btnState.NOT;
        }

        static int DirAxis(byte dirs, int plus, int minus)
        {
            return (dirs & plus) != 0 ? 1 : ((dirs & minus) != 0 ? -1 : 0);
        }

        static btnState Held(byte buttons, int bit)
        {
            return (buttons & (1 << bit)) != 0 ? btnState.HOLD : btnState.NOT;
        }

        /// <summary>
        /// The 2-byte form of a frame that replays store and online play sends.
        /// </summary>
        public struct StateP2P
        {
            public const int ByteCount = 2;
            internal byte dirs;
            internal byte buttons;

            public static StateP2P Read(FastInStream ins)
            {
                StateP2P p = new StateP2P();
                p.ReadBytes(ins);
                return p;
            }

            public void ReadBytes(FastInStream ins)
            {
                dirs = ins.ReadByte();
                buttons = ins.ReadByte();
            }

            public void WriteBytes(FastOutStream outs)
            {
                outs.Write(dirs);
                outs.Write(buttons);
            }

            public bool Equal(StateP2P other)
            {
                return dirs == other.dirs && buttons == other.buttons;
            }
        }
    }
}

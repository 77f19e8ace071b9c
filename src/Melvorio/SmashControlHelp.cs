/*
 * Reads fighting-game style stick gestures from buffered input. SimpleDir boils one stick vector
 * down to a single direction. DoubleTap walks a buffer from the newest frame backwards and has
 * CheckTap grade each frame as a full push, a neutral or partial push, or a push the other way,
 * accepting only tap, gap, tap.
 */
using UnityEngine;

namespace Melvorio
{
    public class SmashControlHelp
    {
        public enum SimpleControlDir
        {
            Neutral,
            Right,
            Left,
            Up,
            Down,
            Forward,
            Backward,
        }

        public static SimpleControlDir SimpleDir(Vector2 ctrl)
        {
            // Ties go to the vertical axis, so (0.5, 0.5) is Up and (0, 0) is Neutral, while
            // (-0.7, 0.2) is Left; Forward and Backward are never returned here.
            if (Mathf.Abs(ctrl.y) >= Mathf.Abs(ctrl.x))
            {
                if (ctrl.y == 0)
                    return SimpleControlDir.Neutral;
                if (ctrl.y > 0)
                    return SimpleControlDir.Up;
                else
                    return SimpleControlDir.Down;
            }
            else
            {
                if (ctrl.x > 0)
                    return SimpleControlDir.Right;
                else
                    return SimpleControlDir.Left;
            }
        }
        /// <summary>
        /// window caps how many frames back are scanned; forward is the facing sign CheckTap uses
        /// to resolve Forward and Backward.
        /// </summary>
        public static bool DoubleTap(BufferHelp.SlicedBuffer bfr, int window, SimpleControlDir dir, float forward)
        {
            // State 0 waits for the newest tap, 1 for the gap before it, 2 for the earlier tap,
            // and reaching 3 returns true; a frame pushed the opposite way in any state ends the
            // scan with false.
            int state = 0;
            for (int i=0;i<window&&i<bfr.Length;++i)
            {
                switch (state)
                {
                    case 0://before-tap seek
                    case 2:
                        {
                            // Example for Right, newest first: x = 1.0, 0.0, 0.95 moves state 0 to
                            // 1, then 1 to 2, then 2 to 3 and returns true, while x = 1.0, -0.6
                            // returns false at the second frame. Neutral frames before the first
                            // tap leave state at 0.
                            int t = CheckTap(bfr[i].state.ControlDir, dir, forward);
                            if (t < 0)
                            {
                                state = 0;
                                return false;
                            }
                            else
                            {
                                if (t > 0)
                                {
                                    state++;
                                }
                            }
                            if (state == 3)
                            {
                                return true;
                            }
                        }
                        break;
                    default:
                        {
                            // A partial push such as x = 0.7 grades 0, so it also counts as the
                            // gap.
                            int t = CheckTap(bfr[i].state.ControlDir, dir, forward);
                            if (t == 0)
                            {
                                state++;
                            }
                            if (state == 4)
                            {
                                return true;
                            }
                            if (t < 0)
                            {
                                state = 0;
                                return false;
                            }
                        }
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 1 for a push beyond 0.9 in the wanted direction, -1 for one beyond 0.5 the other
        /// way, and 0 in between or for Neutral, so DoubleTap with Neutral never succeeds.
        /// </summary>
        static int CheckTap(Vector2 stick, SimpleControlDir dir, float forward)
        {
            switch (dir)
            {
                case SimpleControlDir.Forward:
                    {
                        // A positive facing makes Forward act as Right; zero or negative makes it
                        // act as Left.
                        if (forward > 0)
                        {
                            if (stick.x > 0.9f)
                            {
                                return 1;
                            }
                            else if (stick.x < -0.5f)
                            {
                                return -1;
                            }
                        }
                        else
                        {
                            if (stick.x > 0.5f)
                            {
                                return -1;
                            }
                            else if (stick.x < -0.9f)
                            {
                                return 1;
                            }
                        }
                        break;
                    }
                case SimpleControlDir.Backward:
                    {
                        // Backward mirrors Forward: Left when facing is positive, Right otherwise.
                        if (forward > 0)
                        {
                            if (stick.x > 0.5f)
                            {
                                return -1;
                            }
                            else if (stick.x < -0.9f)
                            {
                                return 1;
                            }
                        }
                        else
                        {
                            if (stick.x > 0.9f)
                            {
                                return 1;
                            }
                            else if (stick.x < -0.5f)
                            {
                                return -1;
                            }
                        }
                        break;
                    }
                case SimpleControlDir.Down:
                    {
                        if (stick.y > 0.5f)
                        {
                            return -1;
                        }
                        else if (stick.y < -0.9f)
                        {
                            return 1;
                        }
                        break;
                    }
                case SimpleControlDir.Up:
                    {
                        if (stick.y > 0.9f)
                        {
                            return 1;
                        }
                        else if (stick.y < -0.5f)
                        {
                            return -1;
                        }
                        break;
                    }
                case SimpleControlDir.Left:
                    {
                        if (stick.x > 0.5f)
                        {
                            return -1;
                        }
                        else if (stick.x < -0.9f)
                        {
                            return 1;
                        }
                        break;
                    }
                case SimpleControlDir.Right:
                    {
                        if (stick.x > 0.9f)
                        {
                            return 1;
                        }
                        else if (stick.x < -0.5f)
                        {
                            return -1;
                        }
                        break;
                    }
            }
            return 0;
        }
    }
}

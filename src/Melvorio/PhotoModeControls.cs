/*
 * Tracks photo-mode controller input across frames, turning the raw button levels of each frame
 * into edge states. UpdateState keeps the last state, reads a new one from the controller, then
 * rewrites each button field by comparing it with the previous frame. A button above NOT in both
 * frames becomes HOLD, only now becomes DOWN, only before becomes UP, and in neither becomes NOT.
 * Sticks, d-pad and triggers pass through unchanged, and DpadTap reads a d-pad press edge from the
 * two stored vectors.
 */
using UnityEngine;
using XInputDotNetPure;

namespace Melvorio
{
	public class PhotoModeControls
	{
		public struct InputState
		{
            public Vector2 LeftStick;
            public Vector2 RightStick;
            public Vector2 Dpad;
            public GameInputState.btnState Confirm;
			public GameInputState.btnState Deny;
			public GameInputState.btnState FaceButtonSide;
			public GameInputState.btnState FaceButtonTop;
			public GameInputState.btnState RightBumper;
            public float RightTrigger;
            public GameInputState.btnState LeftBumper;
            public float LeftTrigger;
            public GameInputState.btnState OptionRight;
			public GameInputState.btnState OptionLeft;
			public GameInputState.btnState ClickStickRight;
			public GameInputState.btnState ClickStickLeft;

            /// <summary>
            /// Used when there is no previous frame: pressed buttons become HOLD, not DOWN, so a
            /// button already held when photo mode starts does not count as a new press.
            /// </summary>
            public void FirstState()
            {
                Confirm = DetailButtonStateFirst(Confirm);
                Deny = DetailButtonStateFirst(Deny);
                FaceButtonSide = DetailButtonStateFirst(FaceButtonSide);
                FaceButtonTop = DetailButtonStateFirst(FaceButtonTop);
                RightBumper = DetailButtonStateFirst(RightBumper);
                LeftBumper = DetailButtonStateFirst(LeftBumper);
                OptionRight = DetailButtonStateFirst(OptionRight);
                OptionLeft = DetailButtonStateFirst(OptionLeft);
                ClickStickRight = DetailButtonStateFirst(ClickStickRight);
                ClickStickLeft = DetailButtonStateFirst(ClickStickLeft);
            }

            /// <summary>
            /// Expects button fields that still hold raw levels from the controller; s is the
            /// previous frame's already processed state.
            /// </summary>
            public void ConsiderPreviousState(InputState s)
            {
                Confirm = DetailButtonState(s.Confirm, Confirm);
                Deny = DetailButtonState(s.Deny, Deny);
                FaceButtonSide = DetailButtonState(s.FaceButtonSide, FaceButtonSide);
                FaceButtonTop = DetailButtonState(s.FaceButtonTop, FaceButtonTop);
                RightBumper = DetailButtonState(s.RightBumper, RightBumper);
                LeftBumper = DetailButtonState(s.LeftBumper, LeftBumper);
                OptionRight = DetailButtonState(s.OptionRight, OptionRight);
                OptionLeft = DetailButtonState(s.OptionLeft, OptionLeft);
                ClickStickRight = DetailButtonState(s.ClickStickRight, ClickStickRight);
                ClickStickLeft = DetailButtonState(s.ClickStickLeft, ClickStickLeft);
            }

            GameInputState.btnState DetailButtonState(GameInputState.btnState prev, GameInputState.btnState now)
            {
                if (prev > GameInputState.btnState.NOT)
                {
                    if (now > GameInputState.btnState.NOT)
                    {
                        return GameInputState.btnState.HOLD;
                    }
                    else
                    {
                        return GameInputState.btnState.UP;
                    }
                }
                else
                {
                    if (now > GameInputState.btnState.NOT)
                    {
                        return GameInputState.btnState.DOWN;
                    }
                    else
                    {
                        return GameInputState.btnState.NOT;
                    }
                }
            }

            GameInputState.btnState DetailButtonStateFirst(GameInputState.btnState now)
            {
                if (now > GameInputState.btnState.NOT)
                {
                    return GameInputState.btnState.HOLD;
                }
                else
                {
                    return GameInputState.btnState.NOT;
                }
            }

        };

        public InputState state;
        InputState prevState;

        /// <summary>
        /// Cleared by Reset so that the next UpdateState takes the first-frame path.
        /// </summary>
        bool gotFirst;

        public void Reset()
        {
            gotFirst = false;
            state = new InputState();
            prevState = state;
        }

        public void UpdateState(GameController ctrl)
        {
            //process errything
            prevState = state;
            // The whole struct is replaced with raw input, so edge processing has to run on every
            // update.
            state = ctrl.GetPhotoModeInput();
            if (!gotFirst)
            {
                gotFirst = true;
                state.FirstState();
                return;
            }
            state.ConsiderPreviousState(prevState);
        }

        public bool DpadTap()
        {
            // True only on the update where the d-pad leaves exactly zero; holding a direction
            // returns false after that. This works because Dpad is never rewritten by edge
            // processing.
            return prevState.Dpad == Vector2.zero && state.Dpad != Vector2.zero;
        }
    }
}

/*
 * Moves a small four-point shape through a GameStage in steps and returns where it stops. Both
 * public TryMove overloads first reset one shared static MovementState from a base whose config
 * has leaveEdges set. The second overload then copies in the caller's config. Both then run the
 * same stepping loop and return the position the stage leaves in the state.
 */
using System.Linq;
using UnityEngine;

namespace Melvorio
{
    public class TryMovement
    {
        static GameStage.MovementState moveStateBase;
        static GameStage.MovementState moveState;
        static TryMovement()
        {
            moveStateBase = new GameStage.MovementState();
            moveState = new GameStage.MovementState();

            moveStateBase.config.leaveEdges = true;
        }
        static void ResetState()
        {
            moveState.CopyFrom(moveStateBase);
        }

        static Vector2 TryMoveInternal(GameStage gs, Vector2 start, Vector2 move, float height, float width)
        {
            // The shape's points are start raised by height, start itself, and two points at half
            // height offset by half the width to the left and right. The previous quad is copied
            // from it so both begin at the same place.
            Vector2 _bottom = start + (Vector2.up * height * 0.5f);
            moveState.currentQuad.Set(start + (Vector2.up * height), start, 
                _bottom + (Vector2.left * width * 0.5f), _bottom + (Vector2.right * width * 0.5f));
            moveState.prevQuad.CopyPts(moveState.currentQuad);
            moveState.worldPos = start;

            if(move == Vector2.zero)
                return start;
            // Each step is the quad's thickness along the move direction, but never less than 0.5.
            // Example: a move of length 1.2 with a step of 0.5 runs steps of 0.5, 0.5 and the
            // remaining 0.2.
            float testStepSize = moveState.currentQuad.ThicknessInDir(move.normalized);
            
            if(testStepSize < 0.5f)
                testStepSize = 0.5f;
            
            Vector2 forward = move.normalized * testStepSize;
            while(move != Vector2.zero)
            {
                // The last step takes exactly the remainder, so subtracting it leaves move at zero
                // and ends the loop.
                if(move.magnitude < testStepSize)
                    forward = move;
                moveState.moveDir = forward != Vector2.zero ? forward.normalized : Vector2.zero;
                moveState.moveBy = forward;

                gs.PerformMovement(ref moveState, null);

                move -= forward;
            }
            
            return moveState.worldPos;
        }

        /// <summary>
        /// Try to move a quad of the given height and width from a point within a level until it collides with a thing.
        /// </summary>
        /// <param name="gs"></param>
        /// <param name="start"></param>
        /// <param name="move"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <returns>End position of movement</returns>
        public static Vector2 TryMove(GameStage gs, Vector2 start, Vector2 move, float height, float width)
        {
            ResetState();

            return TryMoveInternal(gs, start, move, height, width);
        }

        public static Vector2 TryMove(GameStage gs, Vector2 start, Vector2 move, float height, float width, 
            GameStage.MovementConfig cfg)
        {
            ResetState();
            moveState.config.CopyFrom(cfg);

            return TryMoveInternal(gs, start, move, height, width);
        }

    }
}

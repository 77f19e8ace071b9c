/*
 * Probes downward from the agent by a set distance and records in the agent's data whether the
 * probe lands on ground. The result is saved as a flag so the probe runs at most once until
 * something clears it.
 */
using UnityEngine;

namespace Melvorio
{
    public class KiteAvatarCC : CustomCallMB
    {
        public override string[] GetIdArray()
        {
            if (this.idarr == null)
            {
                this.idarr = new string[]
                {
                    "avatar_slowdown"
                };
            }
            return this.idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            if (i == 0)
            {
                this.Slowdown(agent);
            }
        }

        /// <summary>
        /// Creates the probe state once; Slowdown depends on this having run.
        /// </summary>
        public override void Prepare(GameAgent agent)
        {
            if (this.floorState == null)
            {
                this.floorState = new GameStage.MovementState();
                this.floorState.config.getParented = true;
            }
        }

        /// <summary>
        /// The probe runs on a private copy of the agent's position and collision quad, so the
        /// agent itself does not move.
        /// </summary>
        private void Slowdown(GameAgent agent)
        {
            GameAgentData data;
            if (agent.TryGetData(out data))
            {
                // if we're not currently in avatar mode or if we've already slowed down, return
                if (data.GetFloat(data.GetFloatId(this.avatarDataId)) == 0f || data.GetFloat(data.GetFloatId(this.slowdownDataId)) == 1f)
                {
                    return;
                }
                GameAgentMovement movement;
                if (agent.TryGetMovement(out movement))
                {
                    GameStage.MovementState state = movement.MovementState;
                    this.floorState.CopyPosition(state);
                    this.floorState.prevparent = StageLine.Default;
                    this.floorState.currentQuad = state.currentQuad;
                    this.floorState.prevQuad.CopyPts(this.floorState.currentQuad);
                    // slowdownDistance is an int, so the probe depth is always a whole number of
                    // units.
                    this.floorState.moveBy = Vector2.down * (float) this.slowdownDistance;
                    this.floorState.moveDir = Vector2.down;
                    agent.Context.stage.PerformMovement(ref this.floorState, null);
                    // Stores 1 when the probe ended grounded and 0 otherwise; a 1 makes later
                    // calls return early.
                    data.SetFloat(data.GetFloatId(this.slowdownDataId), (float) (this.floorState.grounded ? 1 : 0));
                }
            }
        }

        public int slowdownDistance;

        public string slowdownDataId;

        public string avatarDataId;

        private string[] idarr;

        private GameStage.MovementState floorState;
    }
}

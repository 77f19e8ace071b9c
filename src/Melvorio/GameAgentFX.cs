/*
 * Passes the agent's effect handling through to its FXHandler: spawn mode, setup with the shared
 * context, cleanup, and per-step updates giving local effects state_dt_f and spawned effects
 * state_dt.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameAgentFX : AttachedGameAgent
    {
        public FXHandler        fx;

        public void SetSpawnType(FXHandler.SpawnType spawn)
        {
            fx.spawn = spawn;
        }

        public void PrepareFX()
        {
            fx.PrepareFXHandler(context);
        }

        public void DestroyCleanup()
        {
            fx.DestroyCleanup();
        }

        public void UpdateFX()
        {
            fx.UpdLocalFX(agent.state_dt_f);
            fx.UpdSpawnedFX(agent.state_dt);
        }
    }
}

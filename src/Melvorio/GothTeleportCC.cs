/*
 * Moves the agent forward by one of three configured distances, one per call id.
 */
using UnityEngine;

namespace Melvorio
{
    public class GothTeleportCC : CustomCallMB
    {
        public override string[] GetIdArray()
        {
            if (this.idarr == null)
            {
                this.idarr = new string[]
                {
                    "gothteleport_normalteleport",
                    "gothteleport_vampireteleport",
                    "gothteleport_ghostteleport"
                };
            }
            return this.idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    this.NormalTeleport(agent);
                    break;

                case 1:
                    this.VampireTeleport(agent);
                    break;

                case 2:
                    this.GhostTeleport(agent);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
        }

        private void NormalTeleport(GameAgent agent)
        {
            // The distance is scaled by agent.ForwardDir, so the push goes the same way as the
            // agent's forward direction. The vampire and ghost versions differ only in which
            // distance field they read.
            agent.AddPushMovement(this.normalTeleportDistance * agent.ForwardDir);
        }

        private void VampireTeleport(GameAgent agent)
        {
            agent.AddPushMovement(this.vampireTeleportDistance * agent.ForwardDir);
        }

        private void GhostTeleport(GameAgent agent)
        {
            agent.AddPushMovement(this.ghostTeleportDistance * agent.ForwardDir);
        }

        public float normalTeleportDistance;

        public float vampireTeleportDistance;

        public float ghostTeleportDistance;

        private string[] idarr;
    }
}

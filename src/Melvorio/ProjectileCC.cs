/*
 * Adjusts a projectile agent's sprite rotation and facing from its velocity, under three ids
 * mapped to call indices 0, 1 and 2. Rotation and direction act only while the velocity is
 * non-zero.
 */
using UnityEngine;

namespace Melvorio
{
    public class ProjectileCC : CustomCallMB
    {
        string[] idarr = null;
        public override string[] GetIdArray()
        {
            if(idarr == null)
            {
                idarr = new string[]{
                    "proj_rotation",
                    "proj_direction",
                    "proj_forcefront"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
            case 0:
                ProjectileRotation(agent, context);
                break;

            case 1:
                ProjectileDirection(agent, context);
                break;

            case 2:
                ProjectileForceFront(agent, context);
                break;
            }
        }

        private void ProjectileRotation(GameAgent agent, GameInstance context)
        {

            GameAgentMovement movement;
            GameAgentBones bones;
            if(agent.TryGetMovement(out movement) && movement.moveVel != Vector2.zero
                && agent.TryGetBones(out bones))
            {
                // Measures the signed angle in degrees from the facing axis to the velocity, then
                // multiplies it by ForwardDir. For example, with ForwardDir 1 and velocity (0, 1)
                // the reference is (1, 0) and the angle is 90.
                bones.liveconfig.rotationAngle
                    = Vector2.SignedAngle(
                        Vector2.right * movement.ForwardDir,
                        movement.moveVel
                    ) * movement.ForwardDir;
            }
        }

        private void ProjectileDirection(GameAgent agent, GameInstance context)
        {
            GameAgentMovement movement;
            // Mathf.Sign returns 1 for zero, so a velocity with x of exactly 0 counts as moving in
            // the positive direction.
            if (agent.TryGetMovement(out movement) && movement.moveVel != Vector2.zero
                && Mathf.Sign(movement.moveVel.x) != Mathf.Sign(movement.ForwardDir))

            {
                // Swaps the direction between the values 0 and 1; any other stored value becomes
                // 0.
                movement.direction = (GameAgentMovement.Direction)(
                    ((int)movement.direction) == 0 ? 1 : 0
                );
            }

        }

        private void ProjectileForceFront(GameAgent agent, GameInstance context)
        {
            
            GameAgentMovement movement;
            if (agent.TryGetMovement(out movement))
            {
                // Sets the facing whatever the velocity, unlike the other two calls.
                movement.direction = GameAgentMovement.Direction.Right;
            }

        }

    }
}

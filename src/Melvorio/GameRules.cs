/*
 * Holds the static combat math for hits: team hostility, launch angles for special angle codes,
 * knockback distance, hitstun, block push direction and directional-influence rotation. For the
 * grounded Sakurai case, SpecialAngle calls KnockbackDist, and Normal knockback passes through
 * ExtraKB before it is returned. Every method is a static function of its arguments and the
 * AtkProp fields it reads, so no state is shared between calls. Keys only defines string
 * constants.
 */
using UnityEngine;

namespace Melvorio {
    public class GameRules
    {
        /// <summary>
        /// Length of one frame in seconds at 60 frames per second; invframe is its reciprocal, so
        /// multiplying seconds by it gives frames.
        /// </summary>
        public const float frame = (1f / 60f);
        public const float invframe = 60;

        /// <summary>
        /// Knockback distance at which the grounded Sakurai angle reaches its full 44 degrees; the
        /// reciprocal lets SpecialAngle multiply instead of divide.
        /// </summary>
        const float HighKnockback = 20;
        const float InvHighKnockback = 1 / HighKnockback;

        /// <summary>
        /// The values are the literal key text, so changing one changes the key itself and data
        /// stored under the old text no longer matches.
        /// </summary>
        public class Keys
        {
            public const string CombatResult = "CmbRes";
            public const string Damage = "dmg";
            public const string ReboundFrames = "rfr";
            public const string Lag = "lag";
            public const string Stun = "stun";
            public const string ListOfHits = "listofhits";
            public const string ListOfHurts = "listofhurts";
            public const string PushVelList = "pvel";
            public const string Redirect = "redir";
            public const string RedirectPlayerIndex = "redirpi";
            public const string RedirectTeam = "redirt";
            public const string RedirectGameTeam = "redirgt";
            public const string Turn = "turn";
        }

        /// <summary>
        /// A negative team on either side is hostile to everyone; otherwise teams are hostile only
        /// when they differ. For example, (2,2) gives false and (-1,-1) gives true.
        /// </summary>
        public static bool EnemyTeams(int teamA, int teamB)
        {
            return (teamA < 0 || teamB < 0 || teamA != teamB);
        }

        /// <summary>
        /// Uses exact float equality, so only the exact code values get a label; every other value,
        /// including ordinary angles, returns "Degrees".
        /// </summary>
        public static string SpecialAngleName(float angle)
        {
            if (angle == 361)
                return "Sakurai";
            else if (angle == 365)
                return "Autolink 0-180deg";
            else if (angle == 366)
                return "Autolink 30-150deg";
            else if (angle == 367)
                return "Autolink 45-135deg";
            else if (angle == 370)
                return "Omnidir";
            else if (angle == 371)
                return "Veldir";
            return "Degrees";
        }

        /// <summary>
        /// Calculates the angle of attack for a context sensitive attack.
        /// </summary>
        /// <param name="attackerDirection">The direction the attacker is facing. 1: right, -1: left.</param>
        public static float SpecialAngle(AtkProp atk, bool targetGrounded, float targetDamage, float targetWeight, float attackerDirection, Vector2 attackerVelocity, Vector2 attackerCenter, Vector2 targetCenter)
        {
            // Grounded targets get an angle that grows from 0 to 44 as knockback distance rises to
            // HighKnockback: a distance of 10 gives Lerp(0,44,0.5) = 22, and anything above 20
            // gives 44. Airborne targets always get 45.
            if (atk.angle == 361)
            {// Context-Sensitive (Sakurai Angle)
                if (targetGrounded)
                {
                    float move = KnockbackDist(atk, targetDamage, targetWeight);
                    if (move > HighKnockback)
                        return 44;
                    else
                        return Mathf.Lerp(0, 44, move * InvHighKnockback);
                }
                else
                    return 45;
            }
            if (atk.angle == 365) 
            { // Autolink Singleton Angle for 0<->180degrees
                // Forward speed is horizontal velocity signed by facing, clamped to 0..20 and
                // scaled by 0.05 into 0..1. Facing right at vx 10 gives t 0.5 and an angle of 45;
                // standing still gives 90; moving backward at 20 or more gives 180.
                float dot = attackerVelocity.x * attackerDirection;
                if (dot >= 0)
                {
                    return Mathf.Lerp(90, 0, Mathf.Clamp(dot, 0, 20) * .05f);
                }
                else
                {
                    return Mathf.Lerp(90, 180, Mathf.Clamp(Mathf.Abs(dot), 0, 20) * .05f);
                }
            }
            if (atk.angle == 366) 
            { // Autolink Singleton Angle for 30<->150degrees
                // Same scheme as the 0-180 autolink, but it sweeps from 90 toward 30 going forward
                // or 150 going backward.
                float dot = attackerVelocity.x * attackerDirection;
                if (dot >= 0)
                {
                    return Mathf.Lerp(90, 30, Mathf.Clamp(dot, 0, 20) * .05f);
                }
                else
                {
                    return Mathf.Lerp(90, 150, Mathf.Clamp(Mathf.Abs(dot), 0, 20) * .05f);
                }
            }
            if (atk.angle == 367) 
            { // Autolink Singleton Angle for 45<->135degrees
                // Same scheme again, sweeping from 90 toward 45 or 135.
                float dot = attackerVelocity.x * attackerDirection;
                if (dot >= 0)
                {
                    return Mathf.Lerp(90, 45, Mathf.Clamp(dot, 0, 20) * .05f);
                }
                else
                {
                    return Mathf.Lerp(90, 135, Mathf.Clamp(Mathf.Abs(dot), 0, 20) * .05f);
                }
            }
            if (atk.angle == 370) 
            { // Omni-directional attack
                // Vector2.Angle is unsigned (0..180) and measured from the facing direction, so
                // the sign is made negative when the target is below. Facing right with the target
                // at offset (1,-1) gives -45. Coincident centers fall back to 90.
                Vector2 vecC2T = targetCenter - attackerCenter;
                if (vecC2T == Vector2.zero) return 90;

                if (attackerDirection > 0)
                {
                    float angleRight = Vector2.Angle(Vector2.right, vecC2T);
                    if (vecC2T.y < 0)
                        angleRight = -angleRight;
                    return angleRight;
                }
                else
                {
                    float angleLeft = Vector2.Angle(Vector2.left, vecC2T);
                    if (vecC2T.y < 0)
                        angleLeft = -angleLeft;
                    return angleLeft;
                }
            }
            if (atk.angle == 371)
            { // Velocity-dependant attack
                // Mirrors velocity when facing left so the angle is relative to facing; only
                // exactly -1 triggers this.
                if (attackerDirection == -1) {
                    attackerVelocity.x *= -1;
                }
                if (attackerVelocity == Vector2.zero) return 90;

                // Angles below horizontal become 360 minus the angle, so the result lies in
                // 0..360, unlike the omni case's -180..180. For example, velocity (1,-1) gives
                // 315.
                float angle = Vector2.Angle(Vector2.right, attackerVelocity);
                if (attackerVelocity.y < 0)
                    angle = 360 - angle;
                return angle;
            }
            // Any non-special value is used as plain degrees.
            return atk.angle;
        }

        /// <summary>
        /// For Normal knockback, the worked case weight 100, damage 50, kbgain 100, knockback 10
        /// and kbmult 1 gives logi 0.01 and bonus 0.5, raised to exponent 2 for 0.25. The base term
        /// is 10*20/200 = 1 and the growth term is 50*0.01*0.25*100*0.1 = 1.25, so 2.25 goes to
        /// ExtraKB.
        /// </summary>
        public static float KnockbackDist(AtkProp atk, float damage, float weight)
        {
            float dist = 0;
            switch (atk.kb_type)
            {
                case AtkProp.KnockbackType.Normal:
                    {
                        // A weight of zero or less falls back to 1 for both factors, which avoids
                        // dividing by zero.
                        float logi = weight > 0 ? 1 / weight : 1;
                        float bonus = weight > 0 ? Mathf.Clamp(damage, 0, weight) / weight : 1;
                        float start = 2;
                        float end = 1.3f;
                        // The exponent slides from 2 at kbgain 100 or below to 1.3 at 200 or
                        // above, since InverseLerp and Lerp both clamp.
                        float add = Mathf.InverseLerp(100, 200, atk.kbgain);

                        bonus = Mathf.Pow(bonus, Mathf.Lerp(start, end, add));

                        // The denominator is clamped to at least 1, so weights at or below -99
                        // cannot divide by zero or flip the sign.
                        dist += atk.knockback * 20 / Mathf.Clamp(weight + 100, 1, float.MaxValue);
                        dist += damage * logi * bonus * atk.kbgain * 0.1f;
                        return ExtraKB(atk, weight, dist * atk.kbmult);
                    }
                case AtkProp.KnockbackType.Set:
                    // Set knockback uses only the base term, so damage has no effect.
                    return atk.knockback * 20 / Mathf.Clamp(weight + 100, 1, float.MaxValue) * atk.kbmult;
                case AtkProp.KnockbackType.Exact:
                    // Exact knockback ignores both damage and weight.
                    return atk.knockback * 0.1f * atk.kbmult;
            }
            // An unhandled knockback type yields 0.
            return dist;
        }

        /// <summary>
        /// Only the part of dist above a weight-scaled threshold is multiplied by extrakbmult. With
        /// extrakbabovekb 10 and weight 100, the threshold is 10*400*0.00025 = 1, so dist 2.25 with
        /// extrakbmult 2 becomes 1 + 1.25*2 = 3.5. A dist below the threshold is returned
        /// unchanged.
        /// </summary>
        private static float ExtraKB(AtkProp atk, float weight, float dist)
        {
            if(weight < 1){
                weight = 1;
            }
            float abovekb = atk.extrakbabovekb * (weight + 300) * 0.00025f;
            float diff = Mathf.Clamp(dist - abovekb, 0, float.MaxValue);
				
            return dist - diff + diff * atk.extrakbmult;
        }

        public static float HitStunFrames(AtkProp atk, float damage)
        {
            // Only the damage-scaled gain is floored, so stun 10, stungain 50 and damage 30 give
            // 10 + floor(15) = 25.
            return atk.stun + Mathf.Floor(atk.stungain * damage * 0.01f);
        }

        public static Vector2 BlockPushDirection(float xPosAttacker, float xPosDefender, float directionDefender)
        {
            // When the x positions are equal, the push goes opposite the defender's facing. A
            // direction of 0 normalizes to the zero vector, which means no push.
            if (xPosAttacker == xPosDefender)
                return (Vector2.left * directionDefender).normalized;
            else
            {
                if (xPosAttacker > xPosDefender)
                    return Vector2.left;
                else
                    return Vector2.right;
            }
        }

        /// <summary>
        /// Returns the signed diIn or diOut value chosen from launch direction, stick input and
        /// facing. Auto uses the single stick axis when exactly one axis is nonzero. Otherwise, a
        /// mostly horizontal launch (|x|*1.5 &gt; |y|) picks Vertical and anything else picks
        /// Horizontal; for example, launch (1,0.5) picks Vertical.
        /// </summary>
        public static float GetDIRotation(Vector2 launchDir, float forwardDir, AtkProp.DIType diType, Vector2 inputDir, float diIn, float diOut)
        {
            AtkProp.DIType diType2 = diType;
            if (diType2 == AtkProp.DIType.Auto)
            {
                if (inputDir.x == 0 ^ inputDir.y == 0)
                {// Input is so either on the x or the y axis, but not both
                    if (inputDir.x != 0)
                        diType2 = AtkProp.DIType.Horizontal;
                    if (inputDir.y != 0)
                        diType2 = AtkProp.DIType.Vertical;
                }
                else if (Mathf.Abs(launchDir.x) * 1.5f > Mathf.Abs(launchDir.y))
                    diType2 = AtkProp.DIType.Vertical;
                else
                    diType2 = AtkProp.DIType.Horizontal;
            }
            switch (diType2)
            {
                case AtkProp.DIType.Horizontal:
                    // With no horizontal input there is no rotation. For a mostly horizontal
                    // launch to the right, pushing right returns -diOut and pushing left returns
                    // diIn; a leftward launch mirrors this.
                    if (inputDir.x == 0)
                        return 0;
                    if (Mathf.Abs(launchDir.x) > Mathf.Abs(launchDir.y))
                    {
                        if (launchDir.x > 0)
                        {
                            if (inputDir.x > 0)
                                return -diOut;
                            return diIn;
                        }
                        else
                        {
                            if (inputDir.x > 0)
                                return -diIn;
                            return diOut;
                        }
                    }
                    else
                    {
                        if (launchDir.y > 0)
                        {
                            // A nearly vertical launch (|x| < 0.1) has no reliable side, so
                            // forwardDir decides which side counts instead of launch x.
                            if (Mathf.Abs(launchDir.x) < 0.1f)
                            {
                                if (forwardDir > 0)
                                {
                                    if (inputDir.x > 0)
                                        return -diIn;
                                    return diOut;
                                }
                                else
                                {
                                    if (inputDir.x > 0)
                                        return -diOut;
                                    return diIn;
                                }
                            }
                            else
                            {
                                if (launchDir.x > 0)
                                {
                                    if (inputDir.x > 0)
                                        return -diOut;
                                    return diIn;
                                }
                                else
                                {
                                    if (inputDir.x > 0)
                                        return -diIn;
                                    return diOut;
                                }
                            }
                        }
                        else
                        {
                            // Downward launches return the same magnitudes as the matching upward
                            // case with the opposite sign.
                            if (Mathf.Abs(launchDir.x) < 0.1f)
                            {
                                if (forwardDir > 0)
                                {
                                    if (inputDir.x > 0)
                                        return diIn;
                                    return -diOut;
                                }
                                else
                                {
                                    if (inputDir.x > 0)
                                        return diOut;
                                    return -diIn;
                                }
                            }
                            else
                            {
                                if (launchDir.x > 0)
                                {
                                    if (inputDir.x > 0)
                                        return diOut;
                                    return -diIn;
                                }
                                else
                                {
                                    if (inputDir.x > 0)
                                        return diIn;
                                    return -diOut;
                                }
                            }
                        }
                    }
                case AtkProp.DIType.Vertical:
                    // The vertical case follows the same structure, keyed on the sign of
                    // inputDir.y and returning 0 without vertical input.
                    if (inputDir.y == 0)
                        return 0;
                    if (Mathf.Abs(launchDir.x) > Mathf.Abs(launchDir.y))
                    {
                        if (launchDir.x > 0)
                        {
                            if (inputDir.y > 0)
                                return diIn;
                            return -diOut;
                        }
                        else
                        {
                            if (inputDir.y > 0)
                                return -diIn;
                            return diOut;
                        }
                    }
                    else
                    {
                        if (launchDir.y > 0)
                        {
                            if (Mathf.Abs(launchDir.x) < 0.1f)
                            {
                                if (forwardDir > 0)
                                {
                                    if (inputDir.y > 0)
                                        return diOut;
                                    return -diIn;
                                }
                                else
                                {
                                    if (inputDir.y > 0)
                                        return -diOut;
                                    return diIn;
                                }
                            }
                            else
                            {
                                if (launchDir.x > 0)
                                {
                                    if (inputDir.y > 0)
                                        return diIn;
                                    return -diOut;
                                }
                                else
                                {
                                    if (inputDir.y > 0)
                                        return -diIn;
                                    return diOut;
                                }
                            }
                        }
                        else
                        {
                            if (Mathf.Abs(launchDir.x) < 0.1f)
                            {
                                if (forwardDir > 0)
                                {
                                    if (inputDir.y > 0)
                                        return diIn;
                                    return -diOut;
                                }
                                else
                                {
                                    if (inputDir.y > 0)
                                        return -diIn;
                                    return diOut;
                                }
                            }
                            else
                            {
                                if (launchDir.x > 0)
                                {
                                    if (inputDir.y > 0)
                                        return diOut;
                                    return -diIn;
                                }
                                else
                                {
                                    if (inputDir.y > 0)
                                        return -diOut;
                                    return diIn;
                                }
                            }
                        }
                    }
            }
            // Reached only when the resolved type is neither Horizontal nor Vertical.
            return 0;
        }
    }
}

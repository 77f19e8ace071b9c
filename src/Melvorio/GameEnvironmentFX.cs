/*
 * Fires visual and sound effects where recorded movement segments cross effect lines. AddMovement
 * and AddEnvFX fill fixed arrays of sixteen each and drop anything past that. EvaluateEffects
 * tests every effect against every movement, and Reset empties both for the next round.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameEnvironmentFX
    {
        public const int maxMovements = 16;
        public const int maxEffects = 16;

        LineMath.LineSegment[] movements = new LineMath.LineSegment[maxMovements];
        Vector2[] movementDirs = new Vector2[maxMovements];
        AABB2D[] movementBBoxes = new AABB2D[maxMovements];
        int currentMovements = 0;

        public struct EnvFX
        {
            public AABB2D bbox;
            public LineMath.LineSegment line;
            public Vector2 dirActivate;
            public GameFX spawnFX;
            public GameSFX playSFX;
        }

        EnvFX[] effects = new EnvFX[maxEffects];
        int currentEffects = 0;

        public void Reset()
        {
            currentMovements = 0;
            currentEffects = 0;
        }

        public void WipeEnvFX()
        {
            // Overwrites every slot, dropping the FX and SFX references, without changing the
            // counts that Reset clears.
            EnvFX fx = new EnvFX() { spawnFX = null, playSFX = null };
            for(int i = 0; i < maxEffects; ++i)
            {
                effects[i] = fx;
            }
        }

        public void AddMovement(LineMath.LineSegment move, Vector2 dir)
        {
            if(currentMovements < maxMovements)
            {
                AABB2D bbox = AABB2D.Default;
                bbox.Include(move.P0, move.P1);
                movementBBoxes[currentMovements] = bbox;
                movementDirs[currentMovements] = dir;
                movements[currentMovements++] = move;
            }
        }

        public void AddEnvFX(EnvFX env)
        {
            if(currentEffects < maxEffects)
            {
                effects[currentEffects++] = env;
            }
        }

        /// <summary>
        /// When set, EvaluateEffects returns at once and nothing fires.
        /// </summary>
        public bool preventEffects = false;

        public void EvaluateEffects(FXHandler gamefx, GameSFXHandler gamesfx, int frame)
        {
            if (preventEffects)
                return;

            EnvFX ef;

            for (int i = 0; i < currentEffects; ++i)
            {
                ef = effects[i];
                for(int m = 0; m < currentMovements; ++m)
                {
                    // The box overlap test skips the segment test for pairs that are far apart.
                    // The dot product requires the movement to have a part along dirActivate, so
                    // sideways or opposite movement does not fire.
                    if(ef.bbox.Intersects(movementBBoxes[m]) && Vector2.Dot(movementDirs[m], ef.dirActivate) > 0f)
                    {
                        Vector2 p0, p1;
                        // FX spawns at the first intersection point, and an effect crossed by
                        // several movements fires once per movement.
                        if(LineMath.intersect2D_2Segments(ef.line, movements[m], out p0, out p1) > 0)
                        {
                            if (ef.spawnFX != null)
                            {
                                gamefx.SpawnFX(ef.spawnFX, p0, Vector3.forward, 1f);
                            }

                            if (ef.playSFX != null)
                            {
                                gamesfx.PlaySFX(ef.playSFX, frame);
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Runs one environment FX pass. Every active movement refreshes its line first, then each active
 * spawner rebuilds its boxes and tests every movement whose CountMeIn is set, so the work grows
 * with spawners times movements.
 */
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace Melvorio
{
    public class EnvironmentFXSystem
    {
        public static void UpdateEnvironmentFX()
        {
            EnvironmentFXMovement[] m = EnvironmentFXMovement.ActiveMovements;
            for(int i = 0; i < m.Length; i++)
            {
                m[i].UpdateLine();
            }
            EnvironmentFXSpawner[] s = EnvironmentFXSpawner.ActiveSpawners;
            for(int i = 0; i < s.Length; i++)
            {
                s[i].UpdateBbox();
                for(int j = 0; j < m.Length; j++)
                {
                    if (m[j].CountMeIn)
                    {
                        s[i].CheckAgainst(m[j].Line);
                    }
                }
            }
        }
    }
}

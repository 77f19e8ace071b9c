using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// The moves the model viewer can demonstrate for a character: scripted inputs plus the setup
    /// around them (state, damage, data, opponent placement and the opponent's own move).
    /// </summary>
    [CreateAssetMenu(fileName = "MVMovesetData", menuName = "ScriptableObjects/MVMovesetData", order = 1)]
    public class MVMovesetData : ScriptableObject
    {
        [System.Serializable]
        public class Move
        {
            /// <summary>
            /// One entry of the input timeline: held from atFrame until the next entry.
            /// </summary>
            [System.Serializable]
            public class Input : CPUMovesetData._Move.Input
            {
            }

            public string name = string.Empty;
            public string fromState = string.Empty;
            public string specialState = string.Empty;
            public float selfDamage;
            public float opponentDamage;
            public string customDataName = string.Empty;
            public float customDataValue;
            public bool useOpponent;
            public Vector2 customPosition;
            public Vector2 opponentOffset;
            public string opponentMove = string.Empty;
            public string customCall = string.Empty;
            public bool reset;
            public List<Input> inputs = new List<Input>();

            /// <summary>
            /// The entry in force at frame: the last one starting at or before it, or a neutral
            /// input before the first.
            /// </summary>
            public Input GetInputAtFrame(int frame)
            {
                Input held = null;
                for (int i = 0; i < inputs.Count; i++)
                {
                    if (inputs[i].atFrame <= frame)
                    {
                        held = inputs[i];
                    }
                }
                return held ?? new Input();
            }
        }

        public string weakestSinglehitMove = string.Empty;
        public List<Move> Moves = new List<Move>();
    }
}

/*
 * Asset for one music track: its clip, base volume and loop points, plus optional linked tracks
 * played as layers beside it and an optional script component that adds behaviour.
 */
using UnityEngine;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "GameMusic", menuName = "ScriptableObjects/GameMusic", order = 1)]
    public class GameMusic : ScriptableObject
    {
        public AudioClip clip;
        public float loopTime;
        public float loopWhere;
        public float volume = 1f;

        public GameMusic[] linkedTracks;//for stacking

        public bool IsAdvanced {
            get {
                return this.script != null;
            }
        }

        public GameMusicScript script;//for special functionality
    }
}

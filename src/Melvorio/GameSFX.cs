using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A sound effect: one of its clips, played through GameSound, then its layered sound. A given
    /// GameSFX starts at most once per frame until ClearPlaybackBlocking.
    /// </summary>
    [CreateAssetMenu(fileName = "GameSFX", menuName = "ScriptableObjects/GameSFX", order = 1)]
    public class GameSFX : ScriptableObject
    {
        public AudioClip[] clips;
        public float volume = 1f;
        public float pitch = 1f;
        public bool sidechained;
        public GameSFX layeredSound;

        private static HashSet<GameSFX> playedThisFrame = new HashSet<GameSFX>();
        private static int blockingFrame = -1;

        public static void ClearPlaybackBlocking()
        {
            playedThisFrame.Clear();
        }

        /// <summary>
        /// Returns GameSound's play handle, or 0 when nothing started. The agent owns the sound, so
        /// interrupting the agent stops it.
        /// </summary>
        public uint Play(GameAgent agent, float delay)
        {
            if (blockingFrame != Time.frameCount)
            {
                blockingFrame = Time.frameCount;
                playedThisFrame.Clear();
            }
            if (clips.Length == 0 || !playedThisFrame.Add(this))
            {
                return 0u;
            }
            AudioClip clip = clips[Random.Range(0, clips.Length)];
            return GameSound.Instance.PlaySFX(clip, volume, sidechained, pitch, null, agent, null, delay);
        }
    }
}

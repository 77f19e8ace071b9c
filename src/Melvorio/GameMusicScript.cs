/*
 * Base component for per-track music behaviour. The player calls Setup, then asks Play and Update,
 * where returning false suppresses the player's own handling.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameMusicScript : MonoBehaviour
    {
        protected GameMusicPlayer musicPlayer;

        public virtual void Setup(GameMusicPlayer player, GameMusic sm)
        {
            musicPlayer = player;
        }

        public virtual bool Play()
        {
            return true;
        }

        public virtual void Stop()
        {
        }

        public virtual bool Update()
        {
            return true;
        }
    }
}

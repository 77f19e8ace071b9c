/*
 * Base for pause screens: subclasses supply open, per-update and close steps that take the
 * GameRunner, and report whether the screen is closed or is blocking the pause button.
 */
using UnityEngine;

namespace Melvorio
{
    public abstract class GamePause : MonoBehaviour
    {
        public abstract bool Closed();

        public abstract bool BlockPauseButton();

        public virtual void Prepare(GameRunner gr)
        {
        }

        public abstract void OpenPause(GameRunner gr);

        public abstract void UpdatePause(GameRunner gr);

        public abstract void ClosePause(GameRunner gr);

        public virtual void DestroyCleanUp()
        {

        }
    }
}

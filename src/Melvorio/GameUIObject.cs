/*
 * Base for UI objects handed to the game runner, with an anchor, an offset and empty virtual hooks
 * for preparation, per-frame update and cleanup.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameUIObject : MonoBehaviour
    {
        public GameUI.Anchor anchor;
        public Vector3 offset;

        public bool alwaysGetPresentedGameInstanceOnline;

        public virtual void Prepare(GameRunner gr, GameInstance game)
        {

        }

        public virtual void DestroyCleanUp()
        {

        }

        public virtual void UpdateUI()
        {

        }
    }
}

/*
 * Base component with empty virtual restart and upd(dt) hooks for subclasses to override.
 */
using UnityEngine;

namespace Melvorio
{
    public class UpdateMe : MonoBehaviour
    {
        public virtual void restart()
        {
        }

        public virtual void upd(float dt)
        {
        }
    }
}

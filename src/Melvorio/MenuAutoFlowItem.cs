/*
 * Registers `_updatable` with a `MenuInputFlow` while this component is enabled and removes it
 * when disabled. If no flow is assigned, it uses the nearest one in the parents. If either piece
 * is missing, it logs a warning instead of registering.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuAutoFlowItem : MonoBehaviour
    {
        public MenuInputFlow _flow;
        public MenuUpdatable _updatable;

        private void OnEnable()
        {
            if (_flow == null) _flow = GetComponentInParent<MenuInputFlow>();
            if (_flow != null && _updatable != null)
            {
                _flow.AddFlowItem(_updatable);
                return;
            }
            Debug.LogWarning("AutoFlowItem could not be added to InputFlow", this);
        }

        private void OnDisable()
        {
            if (_flow != null && _updatable != null)
            {
                _flow.RemoveFlowItem(_updatable);
            }
        }
    }
}

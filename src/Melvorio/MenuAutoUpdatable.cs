/*
 * Adds `_updatable` to the nearest parent `MenuScreen` when enabled and removes it when disabled.
 * The found screen is cached, and that cache is what decides whether a later enable registers
 * again.
 */
using UnityEngine;

namespace Melvorio
{
    public class MenuAutoUpdatable : MonoBehaviour
    {
        [SerializeField] MenuUpdatable _updatable;

        MenuScreen screen;

        private void OnEnable()
        {
            if (_updatable == null)
            {
                Debug.LogError("No Updatable for MenuAutoUpdatable", this);
                return;
            }
            // A screen still cached from an earlier enable is not added a second time; `OnDisable`
            // clears the cache.
            if (screen == null)
            {
                screen = GetComponentInParent<MenuScreen>();
                if (screen != null)
                {
                    screen.AddUpdatable(_updatable);
                    return;
                }
                Debug.LogWarning("Auto menu updatable could not find a MenuScreen", this);
            }
        }

        private void OnDisable()
        {
            if (screen != null)
            {
                // `screen` is cleared before `RemoveUpdatable` runs, so a later `OnEnable` looks
                // the parent up again.
                var t = screen;
                screen = null;
                t.RemoveUpdatable(_updatable);
            }
        }
    }
}

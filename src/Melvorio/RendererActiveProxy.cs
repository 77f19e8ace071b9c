/*
 * Mirrors this component's enabled state onto the listed renderers. Enabling it turns them on,
 * while disabling or deactivating it turns them off, and null entries are skipped.
 */
using UnityEngine;
namespace Melvorio
{
	public class RendererActiveProxy : MonoBehaviour {
		[SerializeField]Renderer[] renderers = null;

        void OnEnable()
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer rr = renderers[i];
                if (rr != null)
                {
                    rr.enabled = true;
                }
            }
        }

        void OnDisable()
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer rr = renderers[i];
                if (rr != null)
                {
                    rr.enabled = false;
                }
            }
        }
    }
}

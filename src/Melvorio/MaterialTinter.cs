using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Sets a tint colour on its renderers through a property block, leaving the shared materials
    /// untouched.
    /// </summary>
    public class MaterialTinter : MonoBehaviour
    {
        public Renderer[] renderers;
        public string tintProperty = "_TintColor";

        MaterialPropertyBlock mpb;

        public void SetTintColor(Color c)
        {
            if (mpb == null)
            {
                mpb = new MaterialPropertyBlock();
            }
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].GetPropertyBlock(mpb);
                mpb.SetColor(tintProperty, c);
                renderers[i].SetPropertyBlock(mpb);
            }
        }
    }
}

/*
 * Draws a capsule with a skinned mesh whose shader offsets vertices: the object sits at a, and the
 * material property block carries the offset to b, the radius, the opacity and the tint.
 */
using UnityEngine;

namespace Melvorio
{
	public class HitboxVisual : MonoBehaviour
	{
        public SkinnedMeshRenderer ren;
		MaterialPropertyBlock mpb;

        public void SetVisible(bool visible)
        {
            ren.enabled = visible;
        }

        public void VisualizeHitbox(Vector3 a, Vector3 b, float r, Color c)
        {
            this.transform.position = a;
            
            var vo = (Vector4)(b - a);
            
            if (mpb == null)
            {
                mpb = new MaterialPropertyBlock();
            }
            ren.GetPropertyBlock(mpb, 0);

            mpb.SetVector(vertexOffsetName, vo);
            mpb.SetFloat(vertexRadiusName, r);
            mpb.SetFloat(opacityName, c.a);
            // Opacity travels in its own property, so the tint is sent fully opaque.
            c.a = 1;
            mpb.SetColor(tintColor, c);

            ren.SetPropertyBlock(mpb, 0);
            
            //set correct BOUNDS here - so object doesn't get culled when its still showing
            var l = new Vector3(Mathf.Abs(vo.x), Mathf.Abs(vo.y), Mathf.Abs(vo.z));
            // Local bounds are centred halfway to b and span the offset plus the radius on each
            // side; e.g. offset (2,0,0) and radius 0.5 give centre (1,0,0) and size (3,1,1).
            ren.localBounds = new Bounds(vo * .5f, l + Vector3.one * r * 2);
        }

        [SerializeField] public string vertexOffsetName = "_VertexOffset";
		[SerializeField] public string vertexRadiusName = "_VertexOffsetAmount";
		[SerializeField] public string opacityName = "_Opacity";
		[SerializeField] public string tintColor = "_TintColor";
	}
}

/*
 * Draws an axis-aligned rectangle by moving and scaling this object to the box and tinting its
 * renderer through a MaterialPropertyBlock, which overrides material values per renderer.
 */
using UnityEngine;

namespace Melvorio{
public class RectVisual:MonoBehaviour{
    public Renderer ren;

    public string tintColor = "_TintColor",opacityName;
    private MaterialPropertyBlock mpb = null;

    public void SetVisible(bool visible){
        ren.enabled=visible;
    }

    /// <summary>
    /// Alpha goes to the opacity property and the tint is written fully opaque; the block is
    /// created once and read back first, so other values already set on material 0 are kept.
    /// </summary>
    public void VisualizeRect(Melvorio.AABB2D rect,Color c){
        this.transform.position = rect.center;
        this.transform.localScale=new Vector3(rect.width,rect.height,1);
        if(mpb==null){mpb = new MaterialPropertyBlock();}
        ren.GetPropertyBlock(mpb,0);
        mpb.SetFloat(this.opacityName, c.a);
        c.a=1f;
        mpb.SetColor(this.tintColor, c);
        ren.SetPropertyBlock(mpb,0);
    }
    
}
}

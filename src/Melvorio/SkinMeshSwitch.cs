/*
 * Replaces the mesh on an attached mesh filter and skinned renderer with the skin's mesh for this
 * id and color index.
 */
using UnityEngine;

namespace Melvorio {
  public class SkinMeshSwitch : MonoBehaviour {
    public string meshId;
    public MeshFilter meshFilter;
    public SkinnedMeshRenderer skinnedMesh;
    public void ApplySkin(SkinData skin, int color) {
      var mesh = skin.GetMesh(meshId, color);
      // A null mesh from the skin leaves both renderers unchanged; either renderer field may also
      // be left unassigned.
      if(mesh != null) {
        if (meshFilter != null) {
          meshFilter.mesh = mesh;
        }
        if(skinnedMesh != null) {
          skinnedMesh.sharedMesh = mesh;
        }
      }
    }
  }
}

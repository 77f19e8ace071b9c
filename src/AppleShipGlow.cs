using UnityEngine;

public class AppleShipGlow : MonoBehaviour
{
    [SerializeField] AppleShipSilhouetteCam silhouetteCam;
    [SerializeField] MeshRenderer meshRenderer;
    [SerializeField] Material glowLow;
    [SerializeField] Material glowMedium;
    [SerializeField] Material glowHigh;

    void Start()
    {
        if (meshRenderer != null)
        {
            meshRenderer.material = glowHigh;
        }
    }

    void LateUpdate()
    {
        // Uses the main camera when no silhouette camera is assigned, or it found no game camera,
        // as the silhouette camera itself does.
        var cam = silhouetteCam == null || silhouetteCam.gameCam == null ? Camera.main : silhouetteCam.gameCam;

        var distance = (transform.position - cam.transform.position).magnitude;
        // Frustum height at this distance is 2·tan(fov/2)·d; e.g. fov 60° at d 10 gives about
        // 11.55.
        var height = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * distance * 2;
        // Width is twice the height, and a z scale of 0 flattens the quad.
        transform.localScale = new Vector3(height * 2, height, 0);

        // Ensure that the glow's plane is directly in the front of the camera and facing the camera
        transform.position = cam.transform.position + cam.transform.forward.normalized * distance;
        transform.rotation = cam.transform.rotation;
    }
}

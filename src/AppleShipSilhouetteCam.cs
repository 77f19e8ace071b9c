/*
 * Keeps this object's transform matched to the game camera every LateUpdate and runs the rendered
 * image through a material pass in OnRenderImage. The game camera comes from a Camera under a
 * GameCameraPoint found in the scene; the search runs in Awake and again in Start only if still
 * unset, and Camera.main is used while none is found.
 */
using UnityEngine;

public class AppleShipSilhouetteCam : MonoBehaviour
{
    public Camera gameCam;
    [SerializeField] RenderTexture _renderTexture;
    [SerializeField] Material _firstPassHigh;
    [SerializeField] Material _firstPassMedium;
    [SerializeField] Material _firstPassLow;

    void getCam()
    {
        if (gameCam == null)
        {
            var p = FindObjectOfType<Melvorio.GameCameraPoint>();
            if (p != null)
            {
                gameCam = p.GetComponentInChildren<Camera>();
            }
        }
    }

    void Awake()
    {
        getCam();
    }

    void Start()
    {
        getCam();
    }

    // Update is called once per frame
    void LateUpdate()
    {
        var cam = gameCam == null ? Camera.main : gameCam;
        transform.position = cam.transform.position;
        transform.rotation = cam.transform.rotation;
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Graphics.Blit(source, destination, _firstPassHigh);
    }
}

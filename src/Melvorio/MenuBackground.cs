/*
 * Points its canvas at the main camera on start if no camera is set, and on request stops the
 * background video and disables the handler that drives it.
 */
using UnityEngine;
using UnityEngine.Video;

namespace Melvorio
{
    public class MenuBackground : MonoBehaviour
    {
        public Canvas canvasRef;
        public VideoPlayer videoPlayer;
        public MenuBackgroundHandler MenuBackgroundHandler;

        void Start()
        {
            if (canvasRef != null && canvasRef.worldCamera == null)
            {
                canvasRef.worldCamera = Camera.main;
            }
        }

        public void RemoveVideo()
        {
            if (videoPlayer != null)
            {
                videoPlayer.Stop();
                MenuBackgroundHandler.StopVideo();
                MenuBackgroundHandler.enabled = false;
            }
        }

    }

}

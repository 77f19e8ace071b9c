/*
 * Loops a menu background video with a short pause between plays. When the clip reaches its end,
 * the player stops and a coroutine restarts it after 0.25 seconds. The loading image is hidden
 * once the player finishes preparing. StopVideo cancels a pending restart.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;

namespace Melvorio
{
    public class MenuBackgroundHandler : MonoBehaviour
    {
        public VideoPlayer videoPlayer;
        public RawImage videoOutput;
        public RenderTexture defaultTexture;
        public RenderTexture switchTexture;
        public GameObject loadingImage;

        private float videoLength;
        private Coroutine loopCoroutine;
        public float loopOffset = 0.5f;

        void Start()
        {
            // With no player or clip, no handlers are attached and the component stays enabled.
            if (videoPlayer == null || videoPlayer.clip == null)
            {
                Debug.LogError("MenuBackgroundHandler: Player or clip is null");
                return;
            }

            videoPlayer.prepareCompleted += PrepareCompleted;
            videoPlayer.loopPointReached += OnLoopReached;

            // Disabling stops only Unity's per-frame callbacks; the video events stay subscribed.
            this.enabled = false;
        }

        private void PrepareCompleted(VideoPlayer vp)
        {
            loadingImage.SetActive(false);
        }

        private void OnLoopReached(VideoPlayer vp)
        {
            videoPlayer.Stop();
            loopCoroutine = StartCoroutine(loopRoutine());
        }

        IEnumerator loopRoutine()
        {
            yield return new WaitForSeconds(0.25f);
            videoPlayer.Play();
        }

        public void StopVideo()
        {
            if (loopCoroutine != null)
            {
                StopCoroutine(loopCoroutine);
                loopCoroutine = null;
            }
        }
    }
}

/*
 * Pauses the game by setting Time.timeScale to 0, and can advance it in short bursts while paused.
 * A single hidden component, created on first use, holds the pause flag and the remaining step
 * time. Framestep adds 1/60 s to that time, and Update lets time run at scale 1 until that much
 * frame time has passed, then sets the scale back to 0.
 */
using UnityEngine;

namespace Melvorio
{
    public class TimescalePausing : MonoBehaviour
    {
        private float framestepTime;
        private bool paused;

        static TimescalePausing _inst;
        static TimescalePausing Instance
        {
            get
            {
                if (_inst == null)
                {
                    _inst = new GameObject("pausing").AddComponent<TimescalePausing>();
                }
                return _inst;
            }
        }

        public static void PauseTimescale()
        {
            Time.timeScale = 0f;
            Instance.paused = true;
            Instance.framestepTime = 0f;
        }

        public static void UnpauseTimescale()
        {
            Time.timeScale = 1f;
            Instance.paused = false;
            Instance.framestepTime = 0f;
        }

        /// <summary>
        /// step only one (fixed) frame forward
        /// </summary>
        public static void Framestep()
        {
            // Calls add up, so three calls before the next Update allow about 0.05 s of game time.
            Instance.framestepTime += 1f / 60f;
        }

        void Update()
        {
            if (paused)
            {
                if (framestepTime > 0f)
                {
                    Time.timeScale = 1f;
                    framestepTime = Mathf.MoveTowards(framestepTime, 0f, Time.deltaTime);
                    if (framestepTime == 0f)
                    {
                        Time.timeScale = 0f;
                    }
                }
            }
        }


    }
}

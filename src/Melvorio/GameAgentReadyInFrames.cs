/*
 * Tells when a game agent is ready. By default that is after Update has run at least minFrames
 * times and minSeconds of scaled time have passed; with WaitForAction set, it is only after some
 * code calls MarkAsReady.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameAgentReadyInFrames : GameAgentReady
    {
        public int minFrames;
        public float minSeconds;
        public bool WaitForAction = false;

        int frames;
        float seconds;
        bool ready;

        void Update()
        {
            frames++;
            // Scaled time, so seconds stop growing while Time.timeScale is zero. Neither counter
            // is ever reset.
            seconds += Time.deltaTime;
        }

        public override bool Ready()
        {
            return WaitForAction ? ready : ((frames >= minFrames) && (seconds >= minSeconds));
        }

        public void MarkAsReady()
        {
            ready = true;
        }
    }
}

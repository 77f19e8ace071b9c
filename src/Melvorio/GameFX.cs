/*
 * Base timed effect. elapsed grows by the step given to upd, and Done reports when it reaches
 * length, which is how FXHandler decides to recycle spawned instances. Looping effects that are on
 * wrap back to zero instead, and restart clears isPlaying only for non-looping effects.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameFX : UpdateMe
    {
        protected GameInstance context;
        public float length = 1f;
        public bool on = true;
        public bool isPlaying = false;
        protected float elapsed = 0f;
        public float ElapsedTime
        {
            get { return elapsed; }
        }

        /// <summary>
        /// When false, FXHandler destroys the instance instead of pooling it.
        /// </summary>
        public bool reuseFriendly = true;
        public bool looping = false;
        [System.NonSerialized] public int fromHashCode = 0;

        public virtual void AssignContext(GameInstance ctx)
        {
            context = ctx;
        }
        public override void upd(float dt_f)
        {
            elapsed += dt_f;
            // Wrapping discards the overshoot; for example, with length 1, elapsed 0.98 plus a
            // 0.05 step reaches 1.03 and restarts at 0.
            if (looping)
            {
                if (on)
                {
                    if (elapsed >= length)
                    {
                        restart();
                    }
                }
            }
        }
        public override void restart()
        {
            if (!looping)
            {
                isPlaying = false;
            }
            elapsed = 0f;
        }
        public virtual void SetElapsed(float elapsed)
        {
            this.elapsed = elapsed;
        }
        public virtual bool Done
        {
            get
            {
                return elapsed >= length;
            }
        }

        public virtual void DestroyCleanup()
        {
            context = null;
        }
    }
}  

/*
 * Flipbook effect that keeps at most one of animObjects active, chosen from elapsed time at 60
 * frames per unit scaled by rate, while growing or curving the object's scale. restart shows the
 * first frame and resets transform state. upd advances time but samples only when on and the step
 * is positive. SetElapsed samples immediately so that a copied time shows the matching frame.
 */
using UnityEngine;

namespace Melvorio
{
    public class ObjectAnimFX : GameFX
    {
        public bool ignoreHitstop = false;
        public bool loop = false;
        public bool randomStartRotation = false;
        public bool forceGlobalRotation = false;
        public float rate = 1f;
        public Vector3 scale = new Vector3(0f, 0f, 0f);
        public float rotate = 0f;
        public bool customScaleCurve;
        public AnimationCurve scaleCurve;
        public GameObject[] animObjects;
        /// <summary>
        /// Requires at least one entry in animObjects. Unlike GameFX.restart, it leaves isPlaying
        /// unchanged. A random start rotation, applied after the global reset, replaces the local
        /// angles with a random x angle.
        /// </summary>
        public override void restart()
        {
            for (int i = 0; i < animObjects.Length; i++)
            {
                animObjects[i].SetActive(false);
            }
            animObjects[0].SetActive(true);
            if (forceGlobalRotation)
            {
                transform.rotation = Quaternion.identity;
            }
            if (randomStartRotation)
            {
                transform.localEulerAngles = new Vector3(Random.Range(0f, 360f), 0, 0);
            }
            transform.localScale = Vector3.one;
            elapsed = 0f;
        }
        public override void upd(float dt_f)
        {
            // With ignoreHitstop, a zero step is replaced by one sixtieth, so the animation keeps
            // moving during a pause.
            if (dt_f == 0 && ignoreHitstop)
            {
                dt_f = 1f / 60f;
            }
            elapsed += dt_f;
            if (on)
            {
                if (dt_f > 0)
                {
                    Sample();
                    if (rotate != 0)
                    {
                        transform.Rotate(rotate, 0, 0);
                    }
                }
            }
        }
        void Sample()
        {
            float hitstopTime = elapsed * rate;
            // For example, rate 1 and elapsed 0.055 give frame 3. With loop and 4 objects the
            // cycle is 4/60, so elapsed 0.11 wraps to about 0.043 and gives frame 2. Without loop,
            // an index past the last object leaves every object inactive.
            int index = Mathf.FloorToInt(((loop) ? (hitstopTime % ((1f / 60f) * animObjects.Length)) : (hitstopTime)) * 60);
            for (int i = 0; i < animObjects.Length; i++)
            {
                if (i == index)
                {
                    animObjects[i].SetActive(true);
                }
                else
                {
                    animObjects[i].SetActive(false);
                }
            }
            if (customScaleCurve)
            {
                // The curve is sampled from 0 to 1 across length and held at 1 afterwards.
                float point = elapsed < length ? (elapsed / length) : 1f;
                float scale = scaleCurve.Evaluate(point);
                transform.localScale = new Vector3(scale, scale, scale);
            }
            else
            {
                // Scale grows linearly by scale every sixtieth of elapsed; for example, scale
                // (0.01,0.01,0.01) at elapsed 0.5 gives 1.3 on each axis.
                transform.localScale = Vector3.one + scale * elapsed * 60;
            }
        }
        public override void SetElapsed(float elapsed)
        {
            base.SetElapsed(elapsed);
            Sample();
        }
    }
}

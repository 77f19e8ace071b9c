using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Base of the tweening effects: LerpVal is the eased progress through length, read from curve
    /// (linear 0 to 1 unless authored otherwise; a curve may overshoot).
    /// </summary>
    public class TweenFX : GameFX
    {
        public AnimationCurve curve = new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f));

        public float LerpVal
        {
            get { return curve.Evaluate(length > 0f ? elapsed / length : 1f); }
        }
    }
}

// Stand-in for UnityEngine's Gradient and AnimationCurve (Unity is not available here): they hold their keys, and
// Evaluate computes for real (gradient keys blended linearly or held; curve keys joined by Hermite segments).
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend,
        Fixed
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        /// <summary>
        /// colorKeys and alphaKeys are plain fields here, so editing their elements changes the
        /// gradient, whereas Unity's properties hand out copies.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;

        public Color Evaluate(float time)
        {
            int n = colorKeys.Length;
            Color c = Color.white;
            if (n > 0)
            {
                float[] times = new float[n];
                Color[] colors = new Color[n];
                for (int i = 0; i < n; i++)
                {
                    times[i] = colorKeys[i].time;
                    colors[i] = colorKeys[i].color;
                }
                int k = Segment(times, time, out float s);
                if (k < 0 || k >= n - 1)
                {
                    c = colors[k < 0 ? 0 : n - 1];
                }
                else
                {
                    Color a = colors[k], b = colors[k + 1];
                    c = new Color(a.r + (b.r - a.r) * s, a.g + (b.g - a.g) * s, a.b + (b.b - a.b) * s);
                }
            }
            int m = alphaKeys.Length;
            if (m > 0)
            {
                float[] times = new float[m];
                for (int i = 0; i < m; i++)
                {
                    times[i] = alphaKeys[i].time;
                }
                int k = Segment(times, time, out float s);
                c.a = k < 0 ? alphaKeys[0].alpha : k >= m - 1 ? alphaKeys[m - 1].alpha
                    : alphaKeys[k].alpha + (alphaKeys[k + 1].alpha - alphaKeys[k].alpha) * s;
            }
            return c;
        }

        // Index of the key that starts the segment holding t (-1 before the first, n-1 after the last) and the
        // fraction s into it; in Fixed mode a segment shows the value of its end key.
        int Segment(float[] times, float t, out float s)
        {
            s = 0f;
            if (t <= times[0])
            {
                return -1;
            }
            for (int i = 0; i < times.Length - 1; i++)
            {
                if (t <= times[i + 1])
                {
                    float span = times[i + 1] - times[i];
                    s = mode == GradientMode.Fixed || span <= 0f ? 1f : (t - times[i]) / span;
                    return i;
                }
            }
            return times.Length - 1;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Keyframe has no weights here, so every segment is a plain Hermite curve, and Unity's
        /// weighted keyframes are not modelled.
        /// </summary>
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        /// <summary>
        /// keys is a plain field here, so editing its elements changes the curve, whereas Unity's
        /// keys property returns a copy.
        /// </summary>
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys ?? new Keyframe[0];
        }

        // Before the first key and after the last the curve holds the end values.
        public float Evaluate(float time)
        {
            // There is no preWrapMode or postWrapMode here, so the ends always clamp, whereas
            // Unity's curve can also loop or ping-pong.
            int n = keys.Length;
            if (n == 0)
            {
                return 0f;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            for (int i = 0; i < n - 1; i++)
            {
                Keyframe a = keys[i], b = keys[i + 1];
                if (time > b.time)
                {
                    continue;
                }
                float dt = b.time - a.time;
                if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
                {
                    return a.value;
                }
                float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
                return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                    + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
            }
            return keys[n - 1].value;
        }
    }
}

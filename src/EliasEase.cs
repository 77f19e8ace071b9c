// The game's easing curves: Evaluate goes from a0 (t = 0) to a1 (t = 1) along the curve; t is clamped to 0..1.
// Punch and PunchElastic start and end at a0: a single swing out, and a decaying oscillation.
using System;

public static class EliasEase
{
    public enum Ease
    {
        SmoothIn,
        ExpIn,
        Punch,
        PunchElastic
    }

    public static float Evaluate(float a0, float a1, float t, Ease ease)
    {
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        return a0 + (a1 - a0) * Curve(t, ease);
    }

    static float Curve(float t, Ease ease)
    {
        switch (ease)
        {
            case Ease.SmoothIn:
                return 1f - (float)Math.Cos(t * Math.PI * 0.5);
            case Ease.ExpIn:
                return t <= 0f ? 0f : (float)Math.Pow(2.0, 10.0 * (t - 1.0));
            case Ease.Punch:
                return (float)Math.Sin(t * Math.PI);
            case Ease.PunchElastic:
                return t >= 1f ? 0f : (float)(Math.Pow(2.0, -10.0 * t) * Math.Sin(t * Math.PI * 2.0 / 0.3));
            default:
                return t;
        }
    }
}

// The game's second easing table; its one curve, ExpIn, is the one of EliasEase.
public static class TelvatecEase
{
    public enum Ease
    {
        ExpIn
    }

    public static float Evaluate(float a0, float a1, float t, Ease ease)
    {
        return EliasEase.Evaluate(a0, a1, t, EliasEase.Ease.ExpIn);
    }
}

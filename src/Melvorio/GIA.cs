namespace Melvorio
{
    /// <summary>
    /// This enum tells you which bit to check or set when applicable.
    /// Since it can be difficult to remember which number corresponds
    /// to which, we have this list here.
    /// </summary>
    public enum GIA
    {
        /// <summary>
        /// Each member is its own bit, so inputs combine with OR. Attack | Jump is 9. Without
        /// [Flags], ToString prints 9 for it.
        /// </summary>
        Attack = 1 << 0, // normal attacks, grabs / bucks
        Strong = 1 << 1, // strongs / FSmashes
        Special = 1 << 2, // any special move
        Jump = 1 << 3, // jump, unambigious (ie, not back-flips), doesn't include fall
        Defend = 1 << 4, // guard / shield, only if using primary input
        Fun = 1 << 5, // free special buttons, etc
        Pause = 1 << 6, // pause or otherwise diegetically non-gameplay function
        GrabMacro = 1 << 7,
        /// <summary>
        /// Taunt is bit 8 (256), so this set does not fit in a byte.
        /// </summary>
        Taunt = 1 << 8,
    }

}

namespace QFX.IFX
{
    /// <summary>
    /// Extends IFX_IAnimatorAbility, so implementers also supply Emitter, the targets and Launch.
    /// </summary>
    public interface IFX_IActivableAnimatorAbility : IFX_IAnimatorAbility
    {
        /// <summary>
        /// Activate ability so other logic for this ability can be ran before calling Launch().
        /// </summary>
        void Activate();
    }
}

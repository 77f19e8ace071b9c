/*
 * Internal by default; declares a single parameterless Launch, matching
 * IFX_IAnimatorAbility.Launch.
 */
namespace QFX.IFX

{
    interface IFX_IAbilityFx

    {

        void Launch();

    }

}

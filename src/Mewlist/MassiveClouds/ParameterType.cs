/*
 * Parameter categories valued 0 to 4; All is 0, and the other four each name a single group.
 */
namespace Mewlist.MassiveClouds
{
    public enum ParameterType
    {
        All,
        Shape,
        Lighting,
        Sampler,
        Animation
    }
}

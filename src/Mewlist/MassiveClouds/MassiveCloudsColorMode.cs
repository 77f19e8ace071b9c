/*
 * Color source choice between constant, fog color and ambient, valued 0 to 2.
 */
namespace Mewlist.MassiveClouds
{
    public enum MassiveCloudsColorMode
    {
        Constant,
        FogColor,
        Ambient
    }
}

// Stand-in for the MassiveClouds asset package's FlippingRenderTextures, named by src's IMassiveCloudsPass (the package
// is not available here).
namespace Mewlist.MassiveClouds
{
    public class FlippingRenderTextures
    {
    }
}

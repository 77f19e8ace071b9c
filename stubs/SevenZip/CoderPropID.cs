// Stand-in for the LZMA SDK's coder property ids: src names the type only, in ISetCoderProperties.
namespace SevenZip
{
    public enum CoderPropID
    {
    }
}

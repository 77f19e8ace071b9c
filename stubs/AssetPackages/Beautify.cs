// Stand-in for the Beautify asset package's enums named by src/BeautifyForPPS (the package is not available here).
namespace BeautifyForPPS
{
    public enum BeautifyTonemapOperator
    {
    }

    public enum BeautifyDoFFocusMode
    {
    }
}

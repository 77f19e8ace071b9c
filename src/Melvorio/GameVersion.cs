/*
 * Holds the game version as a string constant and an integer.
 */
namespace Melvorio
{
    public class GameVersion
    {
        public const string VersionString = "20.1.0";
        public const int VersionInt = 2010;
    }
}

// Stand-in for UnityEngine.Assertions (Unity is not available here): src only names the namespace in using lines and calls nothing in it.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}

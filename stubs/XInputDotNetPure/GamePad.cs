// Stand-in for XInputDotNetPure (XInput is not available here): no pad is connected. src only names the namespace.
namespace XInputDotNetPure
{
    public enum PlayerIndex
    {
        One,
        Two,
        Three,
        Four
    }

    public struct GamePadState
    {
        public bool IsConnected => false;
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex) => new GamePadState();
    }
}

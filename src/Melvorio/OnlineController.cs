namespace Melvorio
{
    /// <summary>
    /// A remote player's input: the online runner sets pollsis from the input buffer before each
    /// simulated frame, and the game polls it from there.
    /// </summary>
    public class OnlineController : GameController
    {
        public GameInputState pollsis = new GameInputState();

        public OnlineController()
        {
            type = ctrlType.Online;
        }

        public override void PollIntoState(ref GameInputState sis)
        {
            sis.CopyFrom(pollsis);
        }
    }
}

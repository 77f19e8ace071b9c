/*
 * Plays back one player's recorded inputs as controller input, one frame each time the game polls
 * it. Prepare chooses the player and rewinds playback to frame 0.
 */
namespace Melvorio
{
    /// <summary>
    /// Plays one player's inputs back from GameReplay.replayData, one recorded frame per poll.
    /// </summary>
    public class ReplayController : GameController
    {
        public int nextFrame;
        private int player;

        public ReplayController()
        {
            type = ctrlType.Replay;
        }

        public void Prepare(int player)
        {
            this.player = player;
            nextFrame = 0;
        }

        public override string Name()
        {
            return "REPLAYCTRL" + player;
        }

        public override string FancyName()
        {
            return "Replay";
        }

        public override void PollIntoState(ref GameInputState sis)
        {
            // The post-increment reads the current frame before advancing, so the polls after
            // Prepare read frames 0, 1, 2 and so on.
            sis.FromP2P(GameReplay.replayData.ReadInput(player, nextFrame++));
        }
    }
}

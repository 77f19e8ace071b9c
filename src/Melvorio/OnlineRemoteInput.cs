using System.Collections.Generic;

namespace Melvorio
{
    /*! \Brief Internet specialization of RemoteInput.
        * OnlineRemoteInput differs from basic RemoteInput because it checks for receiving input frames from routing,
        * in that case it should also know what local index the remote input is using, and what player indexes are participating
        */
    public class OnlineRemoteInput
    {
        /// <summary>
        /// Defaults in this class report no connection: no errors, nobody ready, zero ping, and
        /// sends that do nothing.
        /// </summary>
        public enum Error
        {
            None = 0,  /*!< No error */
            Disconnect, /*!< A remote player has disconnected. */
            Timeout, /*!<  A remote player is not responding. */
            Other,   /*!<  Some other type of error */
        }
        /// <summary>
        /// playerIndex is -1 when the error is not tied to a player.
        /// </summary>
        public struct PlayerError
        {
            public PlayerError(Error e, int p)
            {
                err = e;
                playerIndex = p;
            }
            public Error err;
            public int playerIndex;
        }

        public virtual bool IsCompetetiveLobby()
        {
            return false;
        }
        public virtual int GetLocalPlayerMask()
        {
            return 0;
        }
        /*! \Brief Returns a list of player rankings */
        public virtual long[] GetCompetetiveRankings()
        {
            // The default is null, not an empty array.
            return null;
        }

        public virtual PlayerError GetError()
        {
            return new PlayerError(Error.None, -1);
        }

        /// <summary>
        /// The default yields one Error.None entry, so callers always see at least one item.
        /// </summary>
        public virtual IEnumerable<PlayerError> GetErrors()
        {
            yield return new PlayerError(Error.None, -1);
        }

        /*! \brief Sends the message to all other players that the character select and 
            * stage for the battle is loaded into the scene and ready to start the countdown */
        public virtual void ReportLoadedReady()
        {

        }

        /*! \brief If all players have reported loaded ready (this function is called by anyone in order to poll) return true */
        public virtual bool AllPlayersLoadedReady()
        {
            return false;
        }

        public virtual int GetHighestPingMS()
        {
            return 0;
        }

        public virtual void SendInputToPlayer(int sendToPlayerIndex, int frameIndex, GameInputState.StateP2P state)
        {

        }

        public virtual void SendInputToAllPlayers(int playerIndex, int frameIndex, GameInputState.StateP2P state)
        {

        }

        /// <summary>
        /// amount counts frames starting at startFrame.
        /// </summary>
        public virtual void RequestResendInputFrameRange(int fromPlayerIndex, int startFrame, int amount)
        {

        }

        /// <summary>
        /// The default writes nothing into bfr.
        /// </summary>
        public virtual void PumpInput(OnlineInputBuffer bfr)
        {

        }
    }
}

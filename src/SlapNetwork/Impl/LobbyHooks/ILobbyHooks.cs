using Quatevik.Async;



namespace SlapNetwork.Impl.LobbyHooks

{
    /// <summary>
    /// GotClient runs after login, JoinedLobby after a lobby is joined, and LeftLobby when the
    /// local player leaves.
    /// </summary>
    public interface ILobbyHooks

    {

        /// <summary>

        /// Called whenever the platform interface is done logging in.

        /// </summary>

        void GotClient(IClient client);



        /// <summary>

        /// Called whenever the lobby has been fetched and user is joined.

        /// Handle application level logic here, such as coming online, etc.

        /// </summary>

        Job<ILobby> JoinedLobby(ILobby lobby, LobbyStartParams args);



        /// <summary>

        /// Called whenever local player leaves the current lobby...

        /// </summary>

        void LeftLobby(ILobby lobby);

    }

}

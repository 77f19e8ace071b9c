using Quatevik.Async;



namespace SlapNetwork

{
    public interface INetwork

    {

        /// <summary>
        /// Entry point: connect with a platform user to get an IClient.
        /// </summary>
        Job<IClient> Connect(IPlatformInterface platformUser, ConnectParams args);



        /// <summary>
        /// Synchronous: maps a string id to a handle. Data is fetched later through that handle.
        /// </summary>
        IUser GetUserForId(string id);



        ILobbyId GetLobbyForId(string id);



        /// <summary>

        /// Given connection, get regions on master server.

        /// </summary>

        Job<RegionData[]> GetAvailableRegions();

    }

}

using Quatevik.Async;



namespace SlapNetwork

{
    /// <summary>
    /// One region offered by the master server, with its code, display name and ping.
    /// </summary>
    public struct RegionData

    {

        /// <summary>

        /// The region as converted to ASCII string that is the

        /// actual region.

        /// </summary>

        public string code;

        /// <summary>

        /// Human readable name of region.

        /// </summary>

        public string name;

        /// <summary>

        /// Ping value of region...

        /// </summary>

        public double ping;

    }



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

/*
 * Ties Steam into the networking stack. Constructing the application object forces the shared
 * message pump into existence and initialises Steamworks. The network decorator connects through
 * another INetwork, copies Steam stats into the client's user data when Steam holds a higher
 * value, and wraps the client in SteamLidgrenClientLayer. The stats class reads from Steam with a
 * fallback store and writes to both.
 */
using Quatevik.Async;
using SlapNetwork.Impl.Photon;
using Steamworks;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{
    public class SteamApplicationImpl : IApplication
    {
        public SteamApplicationImpl()
        {
            // Calls Init directly so Steamworks starts now rather than waiting for the pump's
            // Unity Start.
            SteamNetworkMessagePump.Instance.Init();
        }

        public void Init()
        {
        }

        /// <summary>
        /// Passes if Steam reports the current user as the app's owner, or if the app with
        /// SteamNetworkImpl.AppId is installed.
        /// </summary>
        public bool IsAppOwned()
        {
            return (SteamApps.GetAppOwner() == SteamUser.GetSteamID()) || SteamApps.BIsAppInstalled(SteamNetworkImpl.AppId);
        }
    }
    
    public class SteamNetworkLayerImpl : INetwork
    {
        // to promote continuity of stats accross new accounts auth'ed through steam
        // these are the stats we'll check on login to sync the steam stats to the real stats
        private static string[] SyncStats = new string[] { "lifeskillvalue", "lifeskillwins", "lifeskilllosses", "lifeskillties" };
        
        private INetwork realNetwork;

        public SteamNetworkLayerImpl(INetwork realNetwork)
        {
            this.realNetwork = realNetwork;
        }

        /// <summary>
        /// The stat sync hangs off the connect job as a side continuation whose result is
        /// discarded. The returned job wraps the client as soon as the connection resolves, and
        /// syncing may still be running after that.
        /// </summary>
        public Job<IClient> Connect(IPlatformInterface platformUser, ConnectParams args)
        {
            Job<IClient> steamLayerClient = realNetwork.Connect(platformUser, args);

            steamLayerClient.Then((client) => {

                int baseCheck;
                // Example: Steam value 12 and server value 8. Since 8 < 12, every SyncStats entry
                // that Steam can read is written. If the server value were 12, the values are
                // equal and nothing is written.
                if(Steamworks.SteamUserStats.GetStat(SyncStats[0], out baseCheck) && baseCheck > 0)
                {
                    Debug.Log("Check if we should sync data with Steam");

                    var userData = new UserDataRequest();
                    userData.AddInt(SyncStats[0]);

                    // The request fetches only the gate stat; a missing server value counts as 0
                    // through GetInt's default.
                    client.GetUserData(userData).Then((baseUd) => {

                        // if our steam stats are greater than the masterstats, sync over
                        if(baseUd.GetInt(SyncStats[0], 0) < baseCheck)
                        {
                            Debug.Log("Syncing steam stats to real network");

                            var data = new UserData();

                            foreach(var key in SyncStats)
                            {
                                int value;
                                if(Steamworks.SteamUserStats.GetStat(key, out value))
                                {
                                    data.AddInt(key, value);
                                }
                            }

                            // Returning the write job chains the log after the write completes,
                            // and a failure flows to the Catch below.
                            return client.SetUserData(data).Then(delegate(NetworkResult res) {
                                Debug.Log("Client data synced");
                            });
                        }
                        else
                        {
                            Debug.Log("Steam stats were outdated");
                            return Job.Resolved();
                        }
                    }).Catch((err) => {
                        Debug.LogWarning("Error syncing user stats: " + err.Message);
                    });
                }
                else
                {
                    Debug.Log("Steam stats appear outdated, ignore update");
                }

                return client;
            });

            return steamLayerClient.Then<IClient>((client) => new SteamLidgrenClientLayer(client));
        }

        /// <summary>
        /// Lookups and region queries go unchanged to the wrapped network.
        /// </summary>
        public ILobbyId GetLobbyForId(string id)
        {
            return realNetwork.GetLobbyForId(id);
        }

        public IUser GetUserForId(string id)
        {
            return realNetwork.GetUserForId(id);
        }

        public Job<RegionData[]> GetAvailableRegions()
        {
            return realNetwork.GetAvailableRegions();
        }
    }

	public static class SteamNetworkImpl
	{
		public static bool IsSteamRunning
		{
			get
			{
				return SteamAPI.IsSteamRunning();
			}
		}

        /// <summary>
        /// Read by IsAppOwned and by SteamNetworkMessagePump.AppId.
        /// </summary>
        public static AppId_t AppId = new AppId_t(0u);
	}

    // a user stat that tries to get steam->fallback, sets steam & fallback
    internal class SteamPhotonUserStats : IUserStats
    {
        /// <summary>
        /// Reads fall back to this store only when the Steam lookup reports failure.
        /// </summary>
        private IUserStats fallback = new DummyUserStats();

        public float GetFloatStat(string key)
        {
            float result;
            if(!SteamUserStats.GetStat(key, out result))
            {
                result = fallback.GetFloatStat(key);
            }
            return result;
        }

        public int GetIntStat(string key)
        {
            int result;
            if(!SteamUserStats.GetStat(key, out result))
            {
                result = fallback.GetIntStat(key);
            }
            return result;
        }

        /// <summary>
        /// Both setters write to Steam and to the fallback unconditionally; the Steam return value
        /// is ignored.
        /// </summary>
        public void SetFloatStat(string key, float value)
        {
            SteamUserStats.SetStat(key, value);
            fallback.SetFloatStat(key, value);
        }

        public void SetIntStat(string key, int value)
        {
            SteamUserStats.SetStat(key, value);
            fallback.SetIntStat(key, value);
        }
    }
}

/*
 * Drives the Photon PUN connection for SlapNet as one persistent component. Public calls such as
 * Connect, CreateRoom, JoinRoom, LeaveRoom and ListRooms each park a JobTag in a field and start a
 * PUN request, and the matching PUN callback later resolves or rejects that tag and clears the
 * field. Connecting first reaches the name server to ping regions, then connects to a region, and
 * completes only once the lobby is joined. A disconnect fails pending connect, name-server, create
 * and join jobs and completes a pending leave. Room and player events go to CurrentNetwork, and
 * Update plus coroutines provide per-frame signals, repeating pumps and timeouts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Quatevik.Async;
using Photon.Pun;
using Photon.Realtime;
using PhotonDisconnectCause = Photon.Realtime.DisconnectCause;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using PPlayer = Photon.Realtime.Player;

namespace SlapNetwork.Impl.Photon
{
	public class SlapnetPhotonRPCs : MonoBehaviourPunCallbacks
	{
		/// <summary>
		/// Handle returned by StartPump. Active is checked only before each wait, so a Stop during
		/// a wait still lets the call due after that wait run once.
		/// </summary>
		public class PumpTag
		{
			public bool Active { get; private set; }

			public PumpTag()
			{
				Active = true;
			}

			public void Stop()
			{
				Active = false;
			}
		}

		/// <summary>
		/// Handle returned by RequestSignal. Nothing here clears WantsUpdate, so once Set is
		/// called, Update invokes the callback every frame until Stop.
		/// </summary>
		public class SignalTag
		{
			public bool Active { get; private set; } = true;
			public bool WantsUpdate { get; private set; }
			
			public void Stop()
			{
				Active = false;
			}

			public void Set()
			{
				WantsUpdate = true;
			}
		}

		/// <summary>
		/// Keeps the callback private so only Update can fire it. Callback exceptions are logged so
		/// one failing listener does not stop Update from reaching the rest.
		/// </summary>
		private class RealSignalTag : SignalTag
		{
			private Action onUpdate;

			public RealSignalTag(Action onUpdate)
			{
				this.onUpdate = onUpdate;
			}

			public void SendUpdate()
			{
				try
				{
					onUpdate();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		/// <summary>
		/// Maps short region codes to display names for RegionData; ToRegion passes unlisted codes
		/// through unchanged.
		/// </summary>
		private static Dictionary<string, string> TokenToNameMap = new Dictionary<string, string>()
		{
			{"asia", "asia"},
			{"au", "australia"},
			{"cae", "canada:east"},
			{"eu", "europe"},
			{"in", "india"},
			{"jp", "japan"},
			{"ru", "russia"},
			{"rue", "russia:east"},
			{"za", "south-africa"},
			{"sa", "south-america"},
			{"kr", "korea"},
			{"us", "usa:east"},
			{"usw", "usa:west"}
		};


		/// <summary>
		/// Receives forwarded room and player events. Each forward is skipped while this is null,
		/// and OnDestroy calls its Cleanup.
		/// </summary>
		public Network CurrentNetwork { get; set; }

		/// <summary>
		/// Each pending-job field is non-null only while its request is in flight. The completing
		/// callback sets the field to null before resolving or rejecting, so a continuation can
		/// start a new request of the same kind.
		/// </summary>
		private JobTag connectJob;
		private JobTag createRoomJob;
		private JobTag joinRoomJob;
		private JobTag leaveRoomJob;
		private JobTag nameServerConnectJob;
		private JobTag<List<RoomInfo>> listRoomsJob;
		
		/// <summary>
		/// Held until the connect attempt ends either way, then discarded by CleanupConnect.
		/// </summary>
		private ILoginToken lastLoginToken;

		/// <summary>
		/// Lobby room list keyed by room name, kept current by OnRoomListUpdate and emptied on
		/// leave or disconnect.
		/// </summary>
		private Dictionary<string, RoomInfo> cachedRooms = new Dictionary<string, RoomInfo>();
		/// <summary>
		/// Filled once by BestRegionsUpdated. While it is set, ConnectToNameServer and GetRegions
		/// return at once without contacting the name server again.
		/// </summary>
		private RegionData[] regionData;
		private Region bestRegion;
		/// <summary>
		/// Never filled; the ListRooms timeout passes it so the job resolves without changing the
		/// cache.
		/// </summary>
		private List<RoomInfo> emptyRooms = new List<RoomInfo>();
		/// <summary>
		/// Recorded by JoinRoom so OnJoinRoomFailed can drop that room from the cache.
		/// </summary>
		private string joiningRoomName;

		private List<RealSignalTag> signalTags = new List<RealSignalTag>();

		/// <summary>
		/// Repeated calls during an attempt share the same job. An empty or whitespace region token
		/// falls back to the best region from the name-server ping, which is why
		/// ConnectToNameServer must finish first. OnJoinedLobby resolves the job; FailConnect or
		/// OnDisconnected rejects it.
		/// </summary>
		public Job Connect(ILoginToken token, ConnectParams args)
		{
			// Already connected: resolves at once and leaves the token untouched.
			if (PhotonNetwork.IsConnectedAndReady)
			{
				return Job.Resolved();
			}
			JobTag job = connectJob;
			if (connectJob == null)
			{
				Debug.Log("Connecting Photon 2.32");
				
				job = connectJob = new JobTag();
				// Only tokens implementing IPhotonToken supply auth values. Other tokens connect
				// with whatever PhotonNetwork.AuthValues already holds.
				var photonToken = token as IPhotonToken;
				if (photonToken != null)
				{
					var value = new AuthenticationValues(token.Userid);
					photonToken.SetupAuthValue(value);
					PhotonNetwork.AuthValues = value;
				}

				lastLoginToken = token;

				var region = args.regionToken;

				ConnectToNameServer()
					.Then(delegate
					{
						if (string.IsNullOrWhiteSpace(region))
						{
							region = bestRegion.Code;
						}
						else
						{
							Debug.Log("Using user-selected photon region "+region);
						}
						Debug.Log("Connecting to photon region " + region);
						// A false return means PUN did not start the connect and no callback will
						// follow, so the job is failed here.
						if (!PhotonNetwork.ConnectToRegion(region))
						{
							FailConnect(new Exception("Photon refused to connect, see log"));
						}
					}, FailConnect);
			}
			return job.Job;
		}

		/// <summary>
		/// Detaches the connect job and discards the login token on both success and failure paths.
		/// Returns the detached job, or null if none was pending.
		/// </summary>
		private JobTag CleanupConnect()
		{
			JobTag temp = connectJob;
			connectJob = null;
			if (lastLoginToken != null)
			{
				var token = lastLoginToken;
				lastLoginToken = null;
				token.Discard();
			}
			return temp;
		}

		/// <summary>
		/// With no connect pending, the error is only logged.
		/// </summary>
		private void FailConnect(Exception err)
		{
			JobTag temp = CleanupConnect();
			if (temp != null)
			{
				temp.Reject(err);
			}
			else
			{
				Debug.LogException(err);
			}
		}


		private void OnDestroy()
		{
			if (CurrentNetwork != null)
			{
				CurrentNetwork.Cleanup();
			}
		}

		public void Disconnect()
		{
			Debug.Log("Diconnecting Photon");
			PhotonNetwork.Disconnect();
		}

		public override void OnConnected()
		{
			Debug.Log("Photon connected, waitng for master, region: " +
				PhotonNetwork.CloudRegion);
		}

		/// <summary>
		/// PUN returns to the master server after a region connect and after leaving a room.
		/// Joining the lobby here is the step before OnJoinedLobby completes a connect or a leave.
		/// </summary>
		public override void OnConnectedToMaster()
		{
			Debug.Log("Photon connected to master, joining lobby, region: " +
				PhotonNetwork.CloudRegion);
			// The lobby is named after the platform, so clients on different platforms join
			// different lobbies.
			PhotonNetwork.JoinLobby(
			    new TypedLobby(SlapNet.GetPlatform().PlatformName, LobbyType.Default));
		}

		public override void OnJoinedLobby()
		{

			Debug.Log("Photon joined lobby; appversion " +
				PhotonNetwork.AppVersion +
				"; gameversion " +
				PhotonNetwork.GameVersion);
			// Both a pending connect and a pending leave end here.
			if (connectJob != null)
			{
				Debug.Log("logged in as " + PhotonNetwork.LocalPlayer.UserId);
				CleanupConnect().Resolve();
			}
			var job = leaveRoomJob;
			leaveRoomJob = null;
			if (job != null)
			{
				job.Resolve();
			}
		}
		
		public override void OnDisconnected(PhotonDisconnectCause cause)
		{
			Debug.Log("Photon disconn: "+cause);
			if (nameServerConnectJob != null)
			{
				nameServerConnectJob.Reject(new Exception("Nameserver connect failure: "+cause));
				nameServerConnectJob = null;
			}
			if (connectJob != null)
			{
				CleanupConnect().Reject(new Exception("Connect failure: " + cause));
			}
			if (createRoomJob != null)
			{
				JobTag temp = createRoomJob;
				createRoomJob = null;
				temp.Reject(new Exception("Network disconnect: " + cause));
			}
			if (joinRoomJob != null)
			{
				JobTag temp = joinRoomJob;
				joinRoomJob = null;
				temp.Reject(new Exception("Network disconnect: " + cause));
			}
			// A pending leave is resolved rather than failed, since a disconnect also leaves the
			// room.
			if (leaveRoomJob != null)
			{
				JobTag temp = leaveRoomJob;
				leaveRoomJob = null;
				temp.Resolve();
			}
			cachedRooms.Clear();
			if (CurrentNetwork != null)
			{
				CurrentNetwork.CleanupJobs();
			}
		}

		/// <summary>
		/// Copies the app id and versions from PUN's server settings, then asks the client to reach
		/// the name server. The shared job completes in BestRegionsUpdated after region pinging, or
		/// fails in OnDisconnected.
		/// </summary>
		private Job ConnectToNameServer()
		{
			if (regionData != null)
			{
				return Job.Resolved();
			}
			if (nameServerConnectJob == null)
			{
				nameServerConnectJob = new JobTag();
				var settings = PhotonNetwork.PhotonServerSettings;
				var client = PhotonNetwork.NetworkingClient;
				client.AppId = settings.AppSettings.AppIdRealtime;
				client.AppVersion = settings.AppSettings.AppVersion;
				PhotonNetwork.GameVersion = settings.AppSettings.AppVersion;
				// A false return means no attempt is running, so the field is cleared to let the
				// next call retry.
				if (!client.ConnectToNameServer())
				{
					nameServerConnectJob = null;
					return Job.Rejected(new Exception("Could not connect to name server, see log"));
				}
			}
			return nameServerConnectJob.Job;
		}

		public Job<RegionData[]> GetRegions()
		{
			if (regionData != null)
			{
				return Job.Resolved(regionData);
			}
			// regionData is read inside the continuation because it is filled only when the
			// name-server job resolves.
			return ConnectToNameServer().Then(() => regionData);
		}

		public static RegionData ToRegion(string code)
		{
			if (code == null)
			{
				return default(RegionData);
			}

			string token;
			int i = code.IndexOf('/');
			if (i != -1)
			{
				code = code.Substring(0, i);
			}
			if (!TokenToNameMap.TryGetValue(code, out token))
			{
				token = code;
			}
			return new RegionData(token, code);
		}

		public static RegionData ToRegion(Region region)
		{
			return ToRegion(region.Code);
		}

		/// <summary>
		/// Pings regions, seeded with the summary saved in PUN preferences. If pinging does not
		/// start, the regions are used as they are, so the name-server job still completes.
		/// </summary>
		public override void OnRegionListReceived(RegionHandler regionHandler)
		{
			bool success = regionHandler.PingMinimumOfRegions(BestRegionsUpdated, PhotonNetwork.BestRegionSummaryInPreferences);
			if (!success)
			{
				Debug.LogWarning("Photon did not ping best regions");
				BestRegionsUpdated(regionHandler);
			}
		}

		/// <summary>
		/// Converts the enabled regions in order and records the best one, which Connect uses when
		/// no region is given.
		/// </summary>
		private void BestRegionsUpdated(RegionHandler regionHandler)
		{
			var list = regionHandler.EnabledRegions;
			var arr = new RegionData[list.Count];
			for (int i = 0; i < arr.Length; i++)
			{
				arr[i] = ToRegion(list[i]);
			}
			regionData = arr;
			bestRegion = regionHandler.BestRegion;

			if (nameServerConnectJob != null)
			{
				JobTag job = nameServerConnectJob;
				nameServerConnectJob = null;
				job.Resolve();
			}
		}

		/// <summary>
		/// Only one creation may be in flight; a second call is rejected at once instead of sharing
		/// the job.
		/// </summary>
		public Job CreateRoom(string name, LobbyStartParams args)
		{
			if (createRoomJob != null)
			{
				return Job.Rejected(new Exception("Room creation already in flight"));
			}

			var job = createRoomJob = new JobTag();
			var options = new RoomOptions();
			options.PublishUserId = true;
			// The cast keeps only the low byte, so maxMembers must stay within 0 to 255; for
			// example, 300 becomes 44.
			options.MaxPlayers = (byte)args.maxMembers;
			options.IsVisible = true;
			// PUN reads PlayerTtl in milliseconds, so a disconnected player stays in the room as
			// inactive for 10 seconds.
			options.PlayerTtl = 10000;

			// Only these room property keys are sent with lobby listings, so list views can read
			// them without joining.
			options.CustomRoomPropertiesForLobby = new string[]
			{
				"test.intData",
				"test.stringData",
				"version",
				"pass",
				"title",
				"prio",
				"minrank",
				"maxrank",
			    "lastactivity",
			};

			// The field is cleared before rejecting, so the caller may retry from the rejection
			// handler.
			if (!PhotonNetwork.CreateRoom(name, options))
			{
				createRoomJob = null;
				job.Reject(new Exception("Photon did not create room, see log"));
			}
			return job.Job;
		}

		public override void OnCreatedRoom()
		{
			if (createRoomJob != null)
			{
				JobTag job = createRoomJob;
				createRoomJob = null;
				job.Resolve();
			}
		}

		public override void OnCreateRoomFailed(short returnCode, string message)
		{
			if (createRoomJob != null)
			{
				JobTag job = createRoomJob;
				createRoomJob = null;
				job.Reject(new Exception("Create room failed: " + returnCode + ": " + message));
			}
		}

		/// <summary>
		/// Completed by OnJoinedRoom or OnJoinRoomFailed.
		/// </summary>
		public Job JoinRoom(string name)
		{
			if (joinRoomJob != null)
			{
				return Job.Rejected(new Exception("Room joining already in flight"));
			}

			var job = joinRoomJob = new JobTag();

			if (!PhotonNetwork.JoinRoom(name))
			{
				joinRoomJob = null;
				job.Reject(new Exception("Photon refused to join, see log"));
			}
			joiningRoomName = name;
			return job.Job;
		}

		public override void OnJoinedRoom()
		{
			if (joinRoomJob != null)
			{
				JobTag job = joinRoomJob;
				joinRoomJob = null;
				job.Resolve();
			}
		}

		public override void OnJoinRoomFailed(short returnCode, string message)
		{
			if (joinRoomJob != null)
			{
				JobTag job = joinRoomJob;
				joinRoomJob = null;

				// Only return code 32758 removes the cached entry, so that room is missing from
				// ListRooms results until the lobby lists it again.
				if (!string.IsNullOrEmpty(joiningRoomName))
				{
					if ((short)returnCode == 32758)
					{
						cachedRooms.Remove(joiningRoomName);
					}
					joiningRoomName = null;
				}


				// Two return codes become a UserException carrying a message key for the user; all
				// others stay plain exceptions with the code and message.
				if ((short)returnCode == 32758)
				{
					job.Reject(new UserException("Join room failed: " + returnCode + ": " + message, "online_error_lobbyclosed"));
				}
				else if ((short)returnCode == 32765)
				{
					job.Reject(new UserException("Join room failed: " + returnCode + ": " + message, "error_lobby_full"));
				}
				else
				{
					job.Reject(new Exception("Join room failed: " + returnCode + ": " + message));
				}
			}
		}

		/// <summary>
		/// A second call during a leave shares the pending job. If there is no room, or PUN
		/// refuses, the job resolves at once; otherwise OnJoinedLobby or OnDisconnected resolves
		/// it. Passing false leaves the room instead of staying as an inactive player.
		/// </summary>
		public Job LeaveRoom()
		{
			if (leaveRoomJob != null)
			{
				return leaveRoomJob.Job;
			}
			
			var job = leaveRoomJob = new JobTag();
			if (PhotonNetwork.CurrentRoom == null || !PhotonNetwork.LeaveRoom(false))
			{
				leaveRoomJob = null;
				job.Resolve();
			}
			return job.Job;
		}

		/// <summary>
		/// Exceptions from CurrentNetwork are logged so they do not escape the PUN callback.
		/// </summary>
		public override void OnLeftRoom()
		{
			try
			{
				cachedRooms.Clear();
				if (CurrentNetwork != null)
				{
					CurrentNetwork.LeftRoom();
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		public override void OnPlayerEnteredRoom(PPlayer newPlayer)
		{
			if (CurrentNetwork != null)
			{
				CurrentNetwork.PlayerJoined(newPlayer);
			}
		}

		public override void OnPlayerLeftRoom(PPlayer otherPlayer)
		{
			if (CurrentNetwork != null)
			{
				CurrentNetwork.PlayerLeft(otherPlayer);
			}
		}

		public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
		{
			if (CurrentNetwork != null)
			{
				CurrentNetwork.RoomPropsUpdated(propertiesThatChanged);
			}
		}

		public override void OnMasterClientSwitched(PPlayer newMasterClient)
		{
			if (CurrentNetwork != null)
			{
				CurrentNetwork.MasterClientChanged(newMasterClient);
			}
		}

		/// <summary>
		/// An avatar change is recognised by the __avatar key. Its MIME type is read from the
		/// player's full properties, so a type set earlier still applies, and defaults to
		/// image/png. Any other player property change is passed on as a room property update.
		/// </summary>
		public override void OnPlayerPropertiesUpdate(PPlayer targetPlayer, Hashtable changedProps)
		{
			object obj;
			if (changedProps.TryGetValue("__avatar", out obj))
			{
				object type;
				if (!targetPlayer.CustomProperties.TryGetValue("__avtype", out type))
				{
					type = "image/png";
				}
				if (CurrentNetwork != null)
				{
					CurrentNetwork.GotAvatar(targetPlayer, obj, type);
				}
			}
			else
			{
				OnRoomPropertiesUpdate(changedProps);
			}
		}

		private void AddCachedRoom(RoomInfo info)
		{
			cachedRooms[info.Name] = info;
		}

		private void RemoveCachedRoom(RoomInfo info)
		{
			cachedRooms.Remove(info.Name);
		}

		/// <summary>
		/// Returns a new list, so callers can keep it while the cache changes.
		/// </summary>
		private List<RoomInfo> GetCachedRooms()
		{
			var ret = new List<RoomInfo>(cachedRooms.Count);
			foreach (var kvp in cachedRooms)
			{
				ret.Add(kvp.Value);
			}
			return ret;
		}

		/// <summary>
		/// Calls during a pending listing share its job. If no room list arrives within 0.5 seconds
		/// (500 / 1000f) of scaled time, the timeout resolves the job with the current cache. The
		/// identity check stops a stale timeout from resolving a later listing.
		/// </summary>
		public Job<List<RoomInfo>> ListRooms()
		{
			if (listRoomsJob != null)
			{
				return listRoomsJob.Job;
			}
			var job = listRoomsJob = new JobTag<List<RoomInfo>>();
			StartTimeout(500 / 1000f,
				delegate
				{
					if (listRoomsJob == job)
					{
						OnRoomListUpdate(emptyRooms);
					}
				});
			return listRoomsJob.Job;
		}
		
		/// <summary>
		/// Each entry updates the cache by name. Any pending listing is resolved with a copy of the
		/// whole cache, not just this batch.
		/// </summary>
		public override void OnRoomListUpdate(List<RoomInfo> roomList)
		{
			foreach (var info in roomList)
			{
				// Hidden, closed or removed rooms are dropped from the cache; others are added or
				// updated.
				if (info.RemovedFromList || !info.IsVisible || !info.IsOpen)
				{
					RemoveCachedRoom(info);
				}
				else
				{
					AddCachedRoom(info);
				}
			}
			if (listRoomsJob != null)
			{
				JobTag<List<RoomInfo>> job = listRoomsJob;
				listRoomsJob = null;
				job.Resolve(GetCachedRooms());
			}
		}

		public SignalTag RequestSignal(Action onUpdate)
		{
			var tag = new RealSignalTag(onUpdate);
			signalTags.Add(tag);
			return tag;
		}

		/// <summary>
		/// Fires wanted signals and compacts the list in place, keeping active tags in order and
		/// dropping stopped ones. Count is read once, so a tag added by a callback during the pass
		/// sits past index count. It then shifts down in the RemoveRange, survives, and first runs
		/// next frame.
		/// </summary>
		void Update()
		{
			int next = 0;
			int count = signalTags.Count;
			for (int i = 0; i < count; i++)
			{
				var tag = signalTags[i];
				if (tag.Active)
				{
					if (tag.WantsUpdate)
					{
						tag.SendUpdate();
					}
					signalTags[next++] = tag;
				}
			}
			if (next != count)
			{
				signalTags.RemoveRange(next, count - next);
			}
		}
		
		/// <summary>
		/// The first onFire call comes after one interval, not immediately. The routine runs on
		/// this component, so it stops if the component is destroyed.
		/// </summary>
		public PumpTag StartPump<T>(float interval, T state, Action<T> onFire)
		{
			var tag = new PumpTag();
			StartCoroutine(PumpRoutine(tag, interval, onFire, state));
			return tag;
		}

		private IEnumerator PumpRoutine<T>(PumpTag tag, float interval, Action<T> onFire, T state)
		{
			// Uses unscaled time, so Time.timeScale does not slow the pump.
			var timer = new WaitForSecondsRealtime(interval);
			while (tag.Active)
			{
				yield return timer;
				onFire(state);
			}
		}

		private void StartTimeout(float time, Action onDone)
		{
			StartCoroutine(TimeoutRoutine(time, onDone));
		}

		/// <summary>
		/// Uses scaled time, unlike the pump, so a zero Time.timeScale holds the timeout back.
		/// </summary>
		private IEnumerator TimeoutRoutine(float time, Action onDone)
		{
			yield return new WaitForSeconds(time);
			onDone();
		}

		/// <summary>
		/// Created lazily on first access, on a new GameObject kept across scene loads.
		/// </summary>
		private static SlapnetPhotonRPCs instance;

		public static SlapnetPhotonRPCs Instance
		{
			get
			{
				if (instance == null)
				{
					var go = new GameObject("SlapNetPhoton");
					instance = go.AddComponent<SlapnetPhotonRPCs>();
					DontDestroyOnLoad(instance);
				}
				return instance;
			}
		}
	}
}

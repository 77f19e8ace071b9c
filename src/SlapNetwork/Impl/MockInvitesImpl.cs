/*
 * Passes invitations between local processes through a shared file of five lines: sender process
 * GUID, user id, lobby id, username and region. ActivateInviteMenu writes that file once the
 * username resolves; the reader deletes it after reading, unless the GUID is its own. The
 * constructor reads a startup invite if the file already exists, and the network-only constructor
 * also starts a coroutine that polls the file every 0.25 seconds and raises OnJoinRequest.
 */
using Quatevik;
using Quatevik.Async;
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using UnityEngine;

namespace SlapNetwork.Impl
{
	/// <summary>
	/// Mock invites implementation.
	/// Communicates using a local file
	/// </summary>
	public class MockInvitesImpl : IInvites
	{
		public bool InvitesSupported { get; } = true;

		// current process GUID, used to check for file-based dynamic invitations
		private Guid selfId = Guid.NewGuid();

		private string invitesFile;
		private InvitationData startupData;
		private INetwork network;

		private bool ReadAndDestroy(string file, INetwork network, out InvitationData result)
		{
			using(var readStream = File.OpenRead(file))
			{
				using(var reader = new StreamReader(readStream))
				{
					var processId = new Guid(reader.ReadLine());
					// A file written by this process is left in place and not deleted, so another
					// process can still read it.
					if(processId == selfId)
					{
						result = default(InvitationData);
						return false;
					}
					var userid = reader.ReadLine();
					var lobbyid = reader.ReadLine();

					var username = reader.ReadLine();

					var region = reader.ReadLine();

					var user = network.GetUserForId(userid);
					var lobby = network.GetLobbyForId(lobbyid);
					result = new InvitationData(user, lobby, username, region);
				}
			}
			// Deleted only after a full read succeeds; an exception while parsing leaves the file
			// in place.
			File.Delete(file);
			return true;
		}

		public MockInvitesImpl(string invitesFile, INetwork network)
		{
			this.network = network;
			this.invitesFile = invitesFile;
			InvitationData tmp;
			if(File.Exists(invitesFile) && ReadAndDestroy(invitesFile, network, out tmp))
			{
				this.startupData = tmp;
				this.HasStartupInvite = true;
				Debug.Log("Mock invites has startup data");
			}
			else 
			{
				this.HasStartupInvite = false;
			}
		}

		public MockInvitesImpl(INetwork network) : this("invitation_mock.dat", network)
		{
			// Only this constructor starts polling; the path overload reads a startup invite but
			// never checks the file again.
			SlapNetMessagePump.RunCoroutineJob(CheckForInvites);
		}

		private IEnumerator CheckForInvites()
		{
			var wait = new WaitForSeconds(0.25f);
			while(true)
			{
				yield return wait;
				if(File.Exists(invitesFile)) 
				{
					InvitationData data;
					if(ReadAndDestroy(invitesFile, network, out data))
					{
						Debug.Log("Mock invites got dynamic invite");
						if(this.OnJoinRequest != null)
							this.OnJoinRequest(data);
					}
				}
			}
		}

		public bool HasStartupInvite 
		{
			get;
			private set;
		}

		public Job<bool> HasStartupInviteJob()
		{
			return Job<bool>.Resolved(HasStartupInvite);
		}

		public event Action<InvitationData> OnInvite;

		public event Action<InvitationData> OnJoinRequest;

		public void ActivateInviteMenu(IUser user, ILobby lobby, string region)
		{
			user.GetUsername()
				.Then(name => {
					using(var writeStream = File.OpenWrite(invitesFile))
					{
						using(var writer = new StreamWriter(writeStream))
						{
							writer.WriteLine(selfId.ToString());
							writer.WriteLine(user.UserId);
							writer.WriteLine(lobby.LobbyId.Id);
							writer.WriteLine(name);
							// A null region is written as an empty line so the reader still finds
							// five lines.
							writer.WriteLine(region ?? string.Empty);
						}
					}
					Debug.Log("Wrote mock invitation data to " + invitesFile);
				})
				.Catch(Debug.LogException);
		}

		public Job<InvitationData> GetStartupInvite()
		{
			if(HasStartupInvite) 
			{
				// The startup invite is delivered through the pump's WaitForTime with 5f rather
				// than immediately.
				return SlapNetMessagePump.Instance.WaitForTime(5f, startupData);
			} 
			else 
			{
				return Job<InvitationData>.Rejected(new Exception("No startup data"));
			}
		}
	}

	public class DummyApplicationImpl : IApplication {

		public void Init()
		{
		}

		public bool IsAppOwned()
		{
			// Always reports the app as owned.
			return true;
		}
	}
}

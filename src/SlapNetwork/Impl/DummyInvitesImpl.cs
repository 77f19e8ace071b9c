/*
 * Stands in for invites where the platform has none: nothing is supported, no startup invite
 * exists and the invite menu only logs.
 */
using System;
using Quatevik.Async;
using UnityEngine;

namespace SlapNetwork.Impl
{
	public class DummyInvitesImpl : IInvites {
		public bool InvitesSupported {
			get {
				return false;
			}
		}

		public event System.Action<InvitationData> OnInvite;

		public event System.Action<InvitationData> OnJoinRequest;

		public bool HasStartupInvite {
			get {
				return false;
			}
		}

		public Job<bool> HasStartupInviteJob()
		{
			return Job<bool>.Resolved(false);
		}

		public Job<InvitationData> GetStartupInvite() {
			// GetStartupInvite always rejects rather than resolving, so callers must check
			// HasStartupInvite first.
			return Job<InvitationData>.Rejected(new Exception("Invitations not supported"));
		}

		public void ActivateInviteMenu(IUser user, ILobby lobby, string region)
		{
			Debug.Log("Invites not available");
		}
	}
}

/*
 * Adds a per-frame poller component to a GameObject that watches a MainInvitesListener and reports
 * through a callback. Activate pops and delivers one new invite per frame, while ActivatePeek only
 * signals once each time new invites appear and leaves them queued. Both return a Tag whose Clear
 * destroys the component; when the platform reports invites unsupported, nothing is added and the
 * returned Tag holds null.
 */
using System;
using SlapNetwork;
using UnityEngine;

namespace Melvorio
{

public class InvitesDelegateListener : MonoBehaviour
{
	public class Tag
	{
		private InvitesDelegateListener listener;

		public Tag(InvitesDelegateListener listener)
		{
			this.listener = listener;
		}

		/// <summary>
		/// Repeat calls, or a call on a Tag built with null, do nothing, because the reference is
		/// dropped after the first destroy.
		/// </summary>
		public void Clear()
		{
			if (listener != null)
			{
				UnityEngine.Object.DestroyImmediate(listener);
				listener = null;
			}
		}
	}

	[SerializeField]
	private MainInvitesListener _mainstore;

	private Action<MainInvitesListener.Invite> onInvite;

	private Action onHasInvite;

	/// <summary>
	/// Latch that keeps onHasInvite from firing every frame while invites stay pending; it clears
	/// once HasNewInvites turns false, so the next arrival signals again.
	/// </summary>
	private bool noNewInvites;

	/// <summary>
	/// A null listener falls back to the MainInvitesListener.Instance singleton.
	/// </summary>
	private void DoSetup(MainInvitesListener listener)
	{
		if (listener != null)
		{
			_mainstore = listener;
		}
		else
		{
			_mainstore = MainInvitesListener.Instance;
		}
	}

	private void Setup(MainInvitesListener listener, Action<MainInvitesListener.Invite> onInvite)
	{
		DoSetup(listener);
		this.onInvite = onInvite;
	}

	private void Setup(MainInvitesListener listener, Action onHasInvite)
	{
		DoSetup(listener);
		this.onHasInvite = onHasInvite;
	}

	private void Update()
	{
		if (!(_mainstore != null))
		{
			return;
		}
		if (_mainstore.HasNewInvites)
		{
			// Peek mode takes precedence: invites are announced but left in the store.
			if (onHasInvite != null)
			{
				if (!noNewInvites)
				{
					noNewInvites = true;
					onHasInvite();
				}
			}
			else if (onInvite != null)
			{
				// Only one invite is popped per frame, so a backlog of three reaches the callback
				// over three frames.
				MainInvitesListener.Invite obj = _mainstore.PopNewInvite();
				onInvite(obj);
			}
		}
		else
		{
			noNewInvites = false;
		}
	}

	private static bool InvitesDisabled()
	{
		// A missing invites service counts the same as unsupported.
		IInvites invites = SlapNet.GetInvites();
		if (invites != null)
		{
			return !invites.InvitesSupported;
		}
		return true;
	}

	public static Tag Activate(GameObject root, MainInvitesListener listener, Action<MainInvitesListener.Invite> onInvite)
	{
		if (InvitesDisabled())
		{
			return new Tag(null);
		}
		InvitesDelegateListener invitesDelegateListener = root.AddComponent<InvitesDelegateListener>();
		invitesDelegateListener.Setup(listener, onInvite);
		return new Tag(invitesDelegateListener);
	}

	public static Tag ActivatePeek(GameObject root, MainInvitesListener listener, Action onHasInvite)
	{
		if (InvitesDisabled())
		{
			return new Tag(null);
		}
		InvitesDelegateListener invitesDelegateListener = root.AddComponent<InvitesDelegateListener>();
		invitesDelegateListener.Setup(listener, onHasInvite);
		return new Tag(invitesDelegateListener);
	}
}
}

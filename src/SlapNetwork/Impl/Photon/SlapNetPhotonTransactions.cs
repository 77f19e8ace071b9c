/*
 * Runs request/response exchanges between players over Photon events. RequestTransaction sends
 * event 52, carrying the type byte, a new id and the data, to one actor. It stores a pending entry
 * whose job completes when a matching event 53 arrives through HandleTransactionResponse. Incoming
 * requests reach HandleTransactionRequest, which gives the ITransactionHandler a Responder that
 * sends the 53 reply back. PlayerDisconnect fails the pending jobs for one player, and ClearAll
 * fails all of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quatevik.Async;
using ExitGames.Client.Photon;
using PPlayer = Photon.Realtime.Player;
using EventCaching = Photon.Realtime.EventCaching;
using Photon.Pun;
using Photon.Realtime;

namespace SlapNetwork.Impl.Photon
{
	public class SlapnetPhotonTransactions
	{
		public const int RequestEventId = 52;
		public const int ResponseEventId = 53;

		/// <summary>
		/// One awaited reply: the player asked, the id sent, and the job to complete.
		/// </summary>
		private struct Transaction
		{
			public PPlayer target;
			public int transId;
			public JobTag<object> tag;

			public Transaction(PPlayer player, int transId, JobTag<object> tag)
			{
				this.target = player;
				this.transId = transId;
				this.tag = tag;
			}
		}

		/// <summary>
		/// Bound to one request's id and sender. Resolve replies with code "ok"; Reject puts its
		/// message in the data slot, which the requester reads back as error text.
		/// </summary>
		private class Responder : ITransactionsResponse
		{
			private SlapnetPhotonTransactions owner;
			private int transId;
			private PPlayer target;

			public Responder(SlapnetPhotonTransactions owner, int transId, PPlayer target)
			{
				this.owner = owner;
				this.transId = transId;
				this.target = target;
			}

			public void Reject(string code, string message)
			{
				owner.RespondTransaction(target, transId, code, message);
			}

			public void Resolve(object data)
			{
				owner.RespondTransaction(target, transId, "ok", data);
			}
		}

		private ITransactionHandler handler;
		/// <summary>
		/// Incremented before use, so the first id is 1.
		/// </summary>
		private int nextTransId;
		private List<Transaction> pendingTransactions = new List<Transaction>();

		public SlapnetPhotonTransactions(ITransactionHandler handler)
		{
			this.handler = handler;
		}

		public Job<object> RequestTransaction(PPlayer target, TransactionType code, object data)
		{
			var opts = new RaiseEventOptions();
			opts.CachingOption = EventCaching.DoNotCache;
			opts.TargetActors = new int[] {target.ActorNumber};

			// Ids are unique only for this instance; a response is matched by id and by sender.
			int transId = System.Threading.Interlocked.Increment(ref nextTransId);

			var job = new JobTag<object>();
			var trans = new Transaction(target, transId, job);
			pendingTransactions.Add(trans);
			// Payload order [type, id, data] must match the reads in HandleTransactionRequest.
			var dat = new object[] { (byte)code, transId, data };

			PhotonNetwork.RaiseEvent((byte)RequestEventId, dat, opts, SendOptions.SendReliable);
			return job.Job;
		}

		private void RespondTransaction(PPlayer target, int transId, string code, object data)
		{
			var opts = new RaiseEventOptions();
			opts.CachingOption = EventCaching.DoNotCache;
			opts.TargetActors = new int[] { target.ActorNumber };
			// Payload order [id, code, data] must match the reads in HandleTransactionResponse.
			var dat = new object[] { transId, code, data };
			PhotonNetwork.RaiseEvent((byte)ResponseEventId, dat, opts, SendOptions.SendReliable);
		}

		/// <summary>
		/// Removes only the first match, so each reply completes at most one job; a duplicate reply
		/// then finds nothing and is logged as unknown.
		/// </summary>
		private bool PopTransaction(int id, PPlayer sender, out Transaction result)
		{
			int count = pendingTransactions.Count;
			for (int i = 0; i < count; i++)
			{
				var trans = pendingTransactions[i];
				if (trans.transId == id && trans.target == sender)
				{
					pendingTransactions.RemoveAt(i);
					result = trans;
					return true;
				}
			}
			result = default(Transaction);
			return false;
		}

		public void HandleTransactionRequest(PPlayer player, EventData ev)
		{
			var arr = (object[])ev.CustomData;
			byte byteCode = (byte)arr[0];
			int transId = (int)arr[1];

			// Unknown type bytes get an immediate invalid-request reply and never reach the
			// handler.
			if (Enum.IsDefined(typeof(TransactionType), byteCode))
			{
				var responder = new Responder(this, transId, player);
				handler.HandleTransaction(player, (TransactionType)byteCode, arr[2], responder);
			}
			else
			{
				RespondTransaction(PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender),
					transId, "invalid-request", "unknown request type");
			}
		}
		public void HandleTransactionResponse(PPlayer player, EventData ev)
		{
			var arr = (object[])ev.CustomData;
			int transId = (int)arr[0];
			var code = (string)arr[1];

			Transaction trans;
			if (PopTransaction(transId, player, out trans))
			{
				// A null or empty code counts as success, like "ok". Any other code rejects, with
				// the data slot cast to string as the message.
				if (string.IsNullOrEmpty(code) || code == "ok")
				{
					trans.tag.Resolve(arr[2]);
				}
				else
				{
					trans.tag.Reject(new Exception("Transaction error: " + code + "; " + (string)arr[2]));
				}
			}
			else
			{
				Debug.LogWarning("Received unknown transaction response: " + transId + "; " + code +
					"; " + player.UserId);
			}
		}

		/// <summary>
		/// Compacts the pending list first and rejects afterwards, so a rejection callback that
		/// starts a new transaction sees a list without the removed entries.
		/// </summary>
		public void PlayerDisconnect(PPlayer player)
		{
			List<Transaction> matched = null;
			int next = 0;
			int count = pendingTransactions.Count;
			for (int i = 0; i < count; i++)
			{
				var trans = pendingTransactions[i];
				if (trans.target == player)
				{
					if (matched == null)
					{
						matched = new List<Transaction>();
					}
					matched.Add(trans);
				}
				else
				{
					pendingTransactions[next++] = trans;
				}
			}

			if (next != count)
			{
				pendingTransactions.RemoveRange(next, count - next);
			}

			if (matched != null)
			{
				foreach (var trans in matched)
				{
					trans.tag.Reject(new DisconnectException("User disconnected"));
				}
			}
		}

		public void ClearAll()
		{
			// The list is swapped before rejecting, so transactions started from rejection
			// callbacks go into the new list and are not rejected in this pass.
			var arr = pendingTransactions;
			pendingTransactions = new List<Transaction>();
			foreach (var trans in arr)
			{
				trans.tag.Reject(new DisconnectException("Connections cleared"));
			}
		}
	}
}

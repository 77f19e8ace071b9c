/*
 * Runs request/response transactions over a Lidgren peer. Send and SendOrdered stamp each outgoing
 * message with a fresh 16-bit id and serialize it. They then register a pending entry holding the
 * job, response reader and callback data, and send it reliably, unordered or ordered. When a
 * response arrives, FinishTransaction reads the id and a ResponseCode and removes the matching
 * entry. It then either resolves the job with the reader's result or rejects it with a
 * TransactionError. Responses start with the responseCode byte, which must already be consumed
 * before FinishTransaction runs.
 */
using Lidgren.Network;
using Quatevik.Async;
using SlapNetwork.Messages;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace SlapNetwork
{
    public class TransactionError : Exception
    {
        public NetworkResult Result { get; private set; }
        public TransactionError(NetworkResult result) : base("TransactionError: " + result.code + ", " + result.message)
        {
            Result = result;
        }
    }
    public class Transactions
    {
        /// <summary>
        /// Reader for responses whose payload is one string. It wraps that string in a successful
        /// NetworkResult and ignores the callback data.
        /// </summary>
        public static readonly ReadResponseFunc ReadGenericResponse = (inMsg, data) => {
            string message = inMsg.ReadString();
            return new NetworkResult(true, ResponseCode.OK, message);
        };

        /// <summary>
        /// Pending entry. resolver and rejector take object parameters so one list can hold jobs of
        /// any result type.
        /// </summary>
        struct Transaction
        {
            public short id;
            public object job;
            public ReadResponseFunc response;
            public object data;
            public Action<object, object> resolver;
            public Action<object, Exception> rejector;

            public Transaction(short id, object job, ReadResponseFunc reader, object data, Action<object, object> resolver, Action<object, Exception> rejector)
            {
                this.id = id;
                this.job = job;
                this.response = reader;
                this.data = data;
                this.resolver = resolver;
                this.rejector = rejector;
            }
        }
        private NetPeer peer;
        private int nextTransationId;
        /// <summary>
        /// First byte of every response this instance creates; defaults to 2.
        /// </summary>
        private int responseCode; 
        private List<Transaction> pendingTransactions = new List<Transaction>();
        public Transactions(NetPeer peer, int responseCode = 2)
        {
            this.peer = peer;
            this.responseCode = responseCode;
        }

        public delegate object ReadResponseFunc(NetIncomingMessage msg, object data);

        /// <summary>
        /// TransId is set before serializing, so the id is carried in the sent message.
        /// </summary>
        public Job<T> Send<T, Out>(Out message, NetConnection target, ReadResponseFunc response, object callbackData = null) where Out : Messages.ITransaction, new()
        {
            message.TransId = GetNextTransationId();
            var msg = Serialization.SerializeMessage(peer, message, target);
            return Send<T>(message, msg, target, response, callbackData);
        }

        public Job<T> SendOrdered<T, Out>(Out message, NetConnection target, ReadResponseFunc response, object callbackData = null) where Out : Messages.ITransaction, new()
        {
            message.TransId = GetNextTransationId();
            var msg = Serialization.SerializeMessage(peer, message, target);
            return SendOrdered<T>(message, msg, target, response, callbackData);
        }

        /// <summary>
        /// Wraps response in a reader that deserializes an In payload with the sender connection's
        /// meta, then passes that payload and callbackData to response.
        /// </summary>
        public Job<T> Send<T, Out, In>(Out message, NetConnection target, Func<In, object, T> response, object callbackData = null)
            where Out : Messages.ITransaction, new()
            where In : new() {
            return Send<T, Out>(message, target, (inMsg, param) => {
                var data = Serialization.DeserializeType<In>(inMsg, inMsg.SenderConnection);
                return response(data, param);
            }, callbackData);
        }
        public Job<T> SendOrdered<T, Out, In>(Out message, NetConnection target, Func<In, object, T> response, object callbackData = null)
            where Out : Messages.ITransaction, new()
            where In : new() {
            return SendOrdered<T, Out>(message, target, (inMsg, param) => {
                var data = Serialization.DeserializeType<In>(inMsg, inMsg.SenderConnection);
                return response(data, param);
            }, callbackData);
        }

        /// <summary>
        /// The pending entry is registered before the message is sent, so an immediate reply still
        /// finds it.
        /// </summary>
        Job<T> Send<T>(ITransaction trans, NetOutgoingMessage msg, NetConnection target, ReadResponseFunc response, object callbackData = null)
        {
            var tag = new JobTag<T>();
            var job = tag.Job;
            InitTransaction(tag, trans.TransId, response, callbackData);
            SendReliable(msg, target);
            return job;
        }

        Job<T> SendOrdered<T>(ITransaction trans, NetOutgoingMessage msg, NetConnection target, ReadResponseFunc response, object callbackData = null)
        {
            var tag = new JobTag<T>();
            var job = tag.Job;
            InitTransaction(tag, trans.TransId, response, callbackData);
            SendOrdered(msg, target);
            return job;
        }

        public void FinishTransaction(NetIncomingMessage inMsg)
        {
            // Reads the id first. An unknown id is logged and the rest of the message is left
            // unread.
            var transaction = inMsg.ReadInt16();
            var index = GetTransactionIndex(transaction);
            if (index == -1)
            {
                Debug.LogWarning("Unknown transaction: "+ transaction);
                return;
            }
            var response = (ResponseCode)inMsg.ReadByte();
            string message;
            // A non-OK response carries only a string, which becomes a TransactionError; the
            // entry's reader is not called.
            if (response != ResponseCode.OK)
            {
                message = inMsg.ReadString();
                FailTransaction(transaction, new NetworkResult(false, response, message));
                return;
            }

            var t = pendingTransactions[index];
            // The reader runs before the entry is removed, so if it throws, the entry stays
            // pending.
            var rdata = t.response(inMsg, t.data);
            FinalizeTransaction(transaction, rdata);
        }

        /// <summary>
        /// Builds an OK response with a serialized T payload, the shape that Send&lt;T, Out, In&gt;
        /// readers deserialize.
        /// </summary>
        public void SendResponse<T>(NetConnection target, short transaction, T data) where T : new()
        {
            var msg = CreateTransactionResponse(transaction, ResponseCode.OK);
            Serialization.SerializeType(msg, data, target);
            SendReliable(msg, target);
        }
        public void SendOrderedResponse<T>(NetConnection target, short transaction, T data) where T : new()
        {
            var msg = CreateTransactionResponse(transaction, ResponseCode.OK);
            Serialization.SerializeType(msg, data, target);
            SendOrdered(msg, target);
        }

        /// <summary>
        /// With code OK this matches ReadGenericResponse. Any other code matches the error branch
        /// of FinishTransaction, which reads the same string.
        /// </summary>
        public void SendGenericResponse(NetConnection target, short transaction, ResponseCode code, string message)
        {
            var msg = CreateTransactionResponse(transaction, code);
            msg.Write(message);
            SendReliable(msg, target);
        }

        public void SendOrderedResponse(NetConnection target, short transaction, ResponseCode code, string message)
        {
            var msg = CreateTransactionResponse(transaction, code);
            msg.Write(message);
            SendOrdered(msg, target);
        }

        /// <summary>
        /// Layout: responseCode byte, 16-bit transaction id, ResponseCode byte, with the payload
        /// following.
        /// </summary>
        NetOutgoingMessage CreateTransactionResponse(short transaction, ResponseCode response)
        {
            var msg = peer.CreateMessage();
            msg.Write((byte)responseCode);
            msg.Write(transaction);
            msg.Write((byte)response);
            return msg;
        }

        short GetNextTransationId()
        {
            // The atomic increment is reduced modulo 32767, so ids run 1 to 32766 and then 0. For
            // example, counter 32767 gives 0 and 32768 gives 1, so ids repeat every 32767 sends.
            // Once the int counter overflows, the remainder becomes negative.
            return (short)(Interlocked.Increment(ref nextTransationId) % short.MaxValue);
        }

        void InitTransaction(JobTag job, short id, ReadResponseFunc func, object data)
        {
            var t = new Transaction(
                id,
                job,
                func,
                data,
                (j, v) => ((JobTag)j).Resolve(),
                (j, e) => ((JobTag)j).Reject(e)
            );
            pendingTransactions.Add(t);
        }

        /// <summary>
        /// The lambdas cast back to JobTag&lt;T&gt; and T, so the reader must return a T, or null
        /// when T is a reference type.
        /// </summary>
        void InitTransaction<T>(JobTag<T> job, short id, ReadResponseFunc func, object data)
        {
            var t = new Transaction(
                id,
                job,
                func,
                data,
                (j, v) => ((JobTag<T>)j).Resolve((T)v),
                (j, e) => ((JobTag<T>)j).Reject(e)
            );
            pendingTransactions.Add(t);
        }

        void SendReliable(NetOutgoingMessage msg, NetConnection target)
        {
            peer.SendMessage(msg, target, NetDeliveryMethod.ReliableUnordered);
        }

        void SendOrdered(NetOutgoingMessage msg, NetConnection target)
        {
            peer.SendMessage(msg, target, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Linear scan where the first matching id wins, so a reused id maps to the oldest pending
        /// entry.
        /// </summary>
        int GetTransactionIndex(short id)
        {
            for (int i = 0; i < pendingTransactions.Count; i++)
            {
                if (pendingTransactions[i].id == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Expects id to be pending; FinishTransaction checks this before either caller reaches
        /// here.
        /// </summary>
        Transaction PopTransaction(short id)
        {
            var index = GetTransactionIndex(id);
            var t = pendingTransactions[index];
            pendingTransactions.RemoveAt(index);
            return t;
        }

        void FinalizeTransaction(short id, object data)
        {
            var tr = PopTransaction(id);
            tr.resolver(tr.job, data);
        }

        void FailTransaction(short id, NetworkResult data)
        {
            var tr = PopTransaction(id);
            tr.rejector(tr.job, new TransactionError(data));
        }
    }
}

/*
 * Manages this game client's connections to a server. Connect gets the server address and a login
 * token from the platform. DoConnect runs a Lidgren handshake on a JobRunner task,
 * HandleClientConnect verifies the server through a key exchange and challenge, and StartClient
 * turns the accepted peer into a Client that a dedicated thread or the message pump keeps polling.
 * The clients list is shared by those threads and guarded by locking on it, and user, username,
 * avatar and lobby requests all go to its first entry. Avatars are cached per user id, and a
 * waiting tag per user lets concurrent requests share one server round trip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lidgren.Network;
using System.Threading;
using SlapNetwork.Messages;
using Quatevik.Async;
using SlapNetwork.Messages.Client;
using SlapNetwork.Messages.Server;
using System.IO.Compression;
using System.Text;

namespace SlapNetwork.Impl
{
    public class Network : INetwork
    {
        /// <summary>
        /// Transaction result selectors: each returns the string field of the server response. The
        /// second argument, passed as null by the callers here, is ignored.
        /// </summary>
        static Func<UsernameRequestResponse, object, string> UsernameResponse = (UsernameRequestResponse response, object data) => { return response.username; };
        static Func<UseridRequestResponse, object, string> FullUseridResponse = (UseridRequestResponse response, object data) => { return response.userid; };

        /// <summary>
        /// Registers the payload types with Serialization once, before any instance is used.
        /// Failures are logged rather than thrown, because an exception escaping a static
        /// constructor would leave the whole Network type unusable for the rest of the process.
        /// </summary>
        static Network()
        {
            try
            {
                Serialization.RegisterType<LobbyData>();
                Serialization.RegisterType<LobbyDataPair>();
                Serialization.RegisterType<SlapNetwork.Messages.Server.SendLobbyExtData>();
                Serialization.RegisterType<SlapLobbySearchParams.StringSearch>();
                Serialization.RegisterType<SlapLobbySearchParams.IntSearch>();
                Serialization.RegisterType<SlapLobbySearchParams.SortData>();
                Serialization.RegisterType<SlapLobbySearchParams>();
                Serialization.RegisterType<UserData.DataItem<int>>();
                Serialization.RegisterType<UserData.DataItem<float>>();
                Serialization.RegisterType<UserData>();
                Serialization.RegisterType<UserDataRequest>();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        /// <summary>
        /// Live clients, touched from pump, job and client threads, so every access locks on the
        /// list itself.
        /// </summary>
        List<Client> clients = new List<Client>();
        /// <summary>
        /// Avatar cache keyed by user id. The lock on knownAvatars also guards waitingAvatars, so a
        /// cached result and its waiting tag always change together.
        /// </summary>
        Dictionary<long, TextureData> knownAvatars = new Dictionary<long, TextureData>();
        /// <summary>
        /// One pending tag for each user whose avatar was requested but not yet received.
        /// GotAvatarData resolves and removes it.
        /// </summary>
        Dictionary<long, JobTag<TextureData>> waitingAvatars = new Dictionary<long, JobTag<TextureData>>();
        public Dictionary<long, User> Userlookup = new Dictionary<long, User>();

        public Network()
        {
            // Closes all open connections when the pump signals exit.
            SlapNetMessagePump.Instance.RegisterExitListener(() => { Close(); });
        }

        public void Close()
        {
            // The list is copied and emptied under the lock, and Disconnect then runs outside it.
            // The lock is therefore not held while disconnecting, and a client thread calling
            // StopClient meanwhile finds nothing left to remove.
            List<Client> oldClients;
            lock (clients)
            {
                oldClients = new List<Client>(clients);
                clients.Clear();
            }

            foreach (Client client in oldClients)
            {
                client.Disconnect();
            }
        }


        public Client ClientForUser(IUser user)
        {
            lock (clients)
            {
                foreach (var client in clients)
                {
                    // Returns the first client whose User is the given user, or null when none
                    // matches or the list is empty.
                    if (client.User == user)
                        return client;
                }
            }
            return null;
        }

        public IUser GetUserForId(long id)
        {
            return UserLookup.GetUser(id, this);
        }

        public ILobbyId GetLobbyForId(long id)
        {
                // The cast to int truncates ids outside the int range; for example, 4294967297
                // becomes 1.
                return LobbyId.Get((int)id, this);
        }

        public IUser GetUserForId(string id)
        {
            long lid;
            // Non-numeric or null text yields null instead of throwing, while "42" resolves the
            // same way as GetUserForId(42).
            if (long.TryParse(id, out lid))
                return GetUserForId(lid);
            return null;
        }

        public ILobbyId GetLobbyForId(string id)
        {
            long lid;
            if (long.TryParse(id, out lid))
                return GetLobbyForId(lid);
            return null;
        }


        public Job<RegionData[]> GetAvailableRegions()
        {
            return Job<RegionData[]>.Resolved(null);
        }

        /// <summary>
        /// Receives a user's avatar bytes. It caches them, replacing any earlier entry, and
        /// resolves the tag of any request still waiting, so both RequestAvatar paths end with the
        /// same TextureData.
        /// </summary>
        public void GotAvatarData(long userid, string mimeType, byte[] data)
        {
            lock (knownAvatars)
            {
                var tex = new TextureData(mimeType, data);
                knownAvatars[userid] = tex;
                JobTag<TextureData> tag;
                if (waitingAvatars.TryGetValue(userid, out tag))
                {
                    waitingAvatars.Remove(userid);
                    tag.Resolve(tex);
                }
            }
        }

        /// <summary>
        /// Returns a cached avatar at once; otherwise asks the first client. A second request for
        /// the same user shares the job of the earlier waiting tag.
        /// </summary>
        public Job<TextureData> RequestAvatar(long userid)
        {
            lock (knownAvatars)
            {
                TextureData data;
                if (knownAvatars.TryGetValue(userid, out data))
                    return Job<TextureData>.Resolved(data);

                JobTag<TextureData> waiting;
                if (waitingAvatars.TryGetValue(userid, out waiting))
                    return waiting.Job;

                var tag = new JobTag<TextureData>();
                // The tag is registered before the request is sent. A reply handled on another
                // thread has to wait for the knownAvatars lock held here, and then finds the tag.
                waitingAvatars[userid] = tag;
                // Locks are taken in the order knownAvatars, then clients.
                lock (clients)
                {
                    if (clients.Count > 0)
                        clients[0].SendReliable(new AvatarRequestMessage(userid));
                    else
                    {
                        // Without a client, the tag is removed before rejecting, so a later call
                        // retries instead of receiving this rejected job.
                        waitingAvatars.Remove(userid);
                        tag.Reject(new Exception("No connected client available"));

                    }
                }
                return tag.Job;
            }
        }
        /// <summary>
        /// Sends a username transaction through the first client; the job yields the reply's
        /// username field. With no client, the job is already rejected.
        /// </summary>
        public Job<string> RequestUsername(long userid)
        {
            lock (clients)
            {
                if (clients.Count > 0)
                {
                    var job = clients[0].SendTransaction(
                        new UsernameRequestMessage(userid),
                        UsernameResponse,
                        null);
                    return job;
                }
                else
                {
                    return Job<string>.Rejected(new Exception("No connected client available"));
                }
            }
        }

        /// <summary>
        /// Delegates to the first client; with no client, the returned job is already rejected.
        /// </summary>
        public Job<UserData> RequestUserData(long userid, UserDataRequest request)
        {
            lock (clients)
            {
                if (clients.Count > 0)
                {
                    return clients[0].GetUserData(request, userid);
                }
                else
                {
                    return Job<UserData>.Rejected(new Exception("No connected client available"));
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as RequestUsername, selecting the reply's userid field instead.
        /// </summary>
        public Job<string> RequestFullUserId(long userid)
        {
            lock (clients)
            {
                if (clients.Count > 0)
                {
                    var job = clients[0].SendTransaction(
                        new UseridRequestMessage(userid),
                        FullUseridResponse,
                        null);
                    return job;
                }
                else
                {
                    return Job<string>.Rejected(new Exception("No connected client available"));
                }
            }
        }

        /// <summary>
        /// Delegates to the first client; with no client, the job is already rejected.
        /// </summary>
        public Job<LobbyExtData> RequestFullLobbyData(int lobbyId)
        {
            lock (clients)
            {
                if (clients.Count > 0)
                {
                    return clients[0].GetFullLobbyData(lobbyId);
                }
                else
                {
                    return Job<LobbyExtData>.Rejected(new Exception("No connected client available"));
                }
            }
        }

        /// <summary>
        /// Turns a finished handshake into a running Client. The transaction table, key exchange
        /// and server cryptor built during DoConnect are handed over, and the client is added to
        /// the list. It is then polled on its own thread, or by a ClientUpdater on the message pump
        /// where the platform disallows threads.
        /// </summary>
        Client StartClient(SoftNetClient client, IPlatformInterface platform, SlapNetwork.Impl.Network.PendingClientData pending)
        {
            Client nclient = new Client(client, this, platform, pending.transactions, pending.keys, pending.serverCryptor);
            lock (clients)
            {
                clients.Add(nclient);
            }

            if (platform.AllowThreading)
            {
                System.Threading.Thread th = new System.Threading.Thread(ClientThreadFunc);
                // A foreground thread, so the process does not exit while it runs, which lasts
                // until client.Running turns false.
                th.IsBackground = false;
                th.Start(nclient);
            }
            else
            {
                Debug.Log("SlapNet is synchronous for current platform");
                SlapNetMessagePump.Instance.RegisterListener(new ClientUpdater(nclient));

            }
            return nclient;
        }

        /// <summary>
        /// Called by the polling thread once its client stops. Removing a client that is no longer
        /// listed does nothing.
        /// </summary>
        public void StopClient(Client client)
        {
            lock (clients)
            {
                clients.Remove(client);
            }
        }

        /// <summary>
        /// Pump listener for platforms without threading. Each Update polls the client once
        /// synchronously and logs any exception so one failing poll doesn't end the updates. Its
        /// result reports whether the client is still running.
        /// </summary>
        class ClientUpdater : SlapNetMessagePump.IUpdateListener
        {
            Client client;

            public ClientUpdater(Client client)
            {
                this.client = client;
            }

            public bool Update(float dt)
            {
                if (client.Running)
                {
                    try
                    {
                        client.PollSync();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                    return true;
                }
                else
                {
                    Debug.Log("client updater done");
                    return false;
                }


            }
        }
        /// <summary>
        /// Thread body: polls until the client stops running, then removes it from the list. After
        /// an exception it sleeps 100 ms, so a persistent error doesn't spin the thread at full
        /// speed.
        /// </summary>
        void ClientThreadFunc(object o)
        {
            Client client = (Client)o;
            while (client.Running)
            {
                try
                {
                    client.Poll();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Thread.Sleep(100);
                }

            }
            StopClient(client);

            Debug.Log("client thread done");

        }

        /// <summary>
        /// State gathered during the handshake and passed from DoConnect through
        /// HandleClientConnect to StartClient. secret holds the response expected back from the
        /// server, and a non-empty serverKey is used to check the server's signature.
        /// </summary>
        class PendingClientData
        {
            public KeyExchange keys;
            public ICryptor serverCryptor;
            public byte[] serverKey;
            public byte[] secret;
            public string userid;
            public string token;

            public Transactions transactions;
        }
        /// <summary>
        /// Runs the secure handshake once the server's hail has arrived. It derives the shared
        /// cryptor from the hail's public key and IV, and checks the server's signature when a
        /// server key is configured. The decrypted secret must then match one of two hashes:
        /// "unverified" plus the user id, or the user id and token. It answers with an encrypted
        /// accept value and a fresh random string, whose hash with the user id the server must send
        /// back.
        /// </summary>
        Job<VerifyUserResponse> HandleClientConnect(SoftNetClient client,
            NetConnection conn, ServerHail hail,
            PendingClientData clientData)
        {

            var cryptor = clientData.keys.GetCryptor(hail.publicKey, hail.iv);
            // Kept so DoConnect can decrypt the server's verify response, and so StartClient can
            // hand it to the Client.
            clientData.serverCryptor = cryptor;
            var decSecret = cryptor.Decrypt(hail.secret);

            var decSignature = hail.signature;
            // With no configured server key, the signature is not checked; only a warning is
            // logged.
            if (clientData.serverKey != null && clientData.serverKey.Length > 0)
            {
                using (var sign = DataSignPublic.Load(clientData.serverKey))
                {
                    if (!sign.Verify(hail.publicKey, decSignature))
                        return Job<VerifyUserResponse>.Rejected(new Exception("Could not verify server signature"));
                }
            }
            else
                Debug.LogWarning("Server provided no public key for verification");

            byte[] originalChallengeHalf = MessageUtils.Hash(cryptor.GetSecret(), Encoding.UTF8.GetBytes("unverified" + clientData.userid));

            byte[] acceptSecret;

            if (MessageUtils.BytesEqual(decSecret, originalChallengeHalf))
            {
                // expected behavior, there was no token to verify with
                acceptSecret = MessageUtils.Hash(cryptor.GetSecret(), Encoding.UTF8.GetBytes("accept" + clientData.userid));
            }
            else
            {
                // An empty token can only produce the unverified secret, so any other value ends
                // the handshake here.
                if (string.IsNullOrEmpty(clientData.token))
                    return Job<VerifyUserResponse>.Rejected(new Exception("Expected unverified response for null token"));

                byte[] verifiedChallengeHalf = MessageUtils.Hash(clientData.userid, clientData.token);
                byte[] reverifiedChallenge = MessageUtils.Hash(cryptor.GetSecret(), verifiedChallengeHalf);
                if (!MessageUtils.BytesEqual(decSecret, reverifiedChallenge))
                    return Job<VerifyUserResponse>.Rejected(new Exception("Unexpected server secret"));

                // This accept value hashes the shared secret, "accept" and the user id/token hash.
                // It therefore differs from the unverified case, which hashes only "accept" plus
                // the user id.
                acceptSecret = MessageUtils.Hash(cryptor.GetSecret(), Encoding.UTF8.GetBytes("accept"), MessageUtils.Hash(clientData.userid, clientData.token));
            }

            acceptSecret = cryptor.Encrypt(acceptSecret);

            string secNumber = KeyGenerator.GetUniqueKey(5, 9);
            var encDecNumber = cryptor.EncryptString(secNumber);

            // The expected reply. DoConnect compares the decrypted server response with this hash
            // and closes the connection on a mismatch.
            clientData.secret = MessageUtils.Hash(clientData.userid, secNumber);

            // The Num path and the cryptor are attached to the connection before the verify
            // transaction is sent on it.
            conn.Tag = new ConnectionData(MessageTranslationPath.Num, cryptor);
            // The reply arrives as a TransactionResponse, which the DoConnect loop passes to
            // FinishTransaction; the deserialized VerifyUserResponse then settles this job.
            return clientData.transactions.Send<VerifyUserResponse, VerifyUserMessage>(new VerifyUserMessage(acceptSecret, encDecNumber), conn, (msg, z) =>
            {
                return Serialization.DeserializeType<VerifyUserResponse>(msg, conn);
            }, null);
        }

        /// <summary>
        /// Connects a new Lidgren peer to the server on a JobRunner task and resolves with a
        /// started Client. A loop drains incoming messages every 100 ms until the connection is
        /// accepted, verified or fails. Every failure shuts down the peer and rejects the job;
        /// success resolves it through StartClient.
        /// </summary>
        Job<Client> DoConnect(ServerAddress server, string userid, string token, string platform, IPlatformInterface platformUser)
        {
            return new Job<Client>((resolve, reject) =>
            {
                JobRunner.Run(() =>
                {
                    PendingClientData pending = new PendingClientData();
                    pending.keys = new KeyExchange();
                    pending.userid = userid;
                    pending.token = token;
                    pending.serverKey = server.publicKey;


                    // Lidgren only connects peers whose configurations share the same application
                    // identifier, so the server must also use "slapcity".
                    var config = new NetPeerConfiguration("slapcity");
                    config.AcceptIncomingConnections = true;
                    config.EnableMessageType(NetIncomingMessageType.NatIntroductionSuccess);

                    config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);


                    SoftNetClient client = new SoftNetClient(config);
                    client.Start();

                    var hailMsg = client.CreateMessage();
                    // The hail carries two serialized parts in order: the basic hail, then the
                    // client's public key and user id, which the server uses for the key exchange.
                    Serialization.SerializeType(hailMsg, new HailMessage(ClientHailType.User, 4), new MessageMeta(MessageTranslationPath.Num));
                    Serialization.SerializeType(hailMsg, new HailExtended(pending.keys.GetPublicKey(), userid), new MessageMeta(MessageTranslationPath.Num));
                    client.Connect(server.addr, hailMsg);

                    // Created after Connect but before the first read, so transaction replies read
                    // in the loop have a table to finish in.
                    pending.transactions = new Transactions(client, 2);
                    // Cleared by the verification callbacks, which ends the loop once the
                    // handshake has settled.
                    bool run = true;

                    while (run)
                    {

                        NetIncomingMessage msg;
                        while (run && (msg = client.ReadMessage()) != null)
                        {

                            switch (msg.MessageType)
                            {

                                case NetIncomingMessageType.Data:
                                    {

                                        // During the handshake only transaction replies are
                                        // expected; any other data message type aborts the
                                        // connection.
                                        ClientMessageType type = (ClientMessageType)msg.ReadByte();

                                        switch (type)
                                        {
                                            case ClientMessageType.TransactionResponse:
                                                {
                                                    pending.transactions.FinishTransaction(msg);
                                                    break;
                                                }
                                            default:
                                                {
                                                    Debug.LogWarning("Unexpected server response: " + type.ToString());
                                                    client.Shutdown("close");
                                                    reject(new Exception("Verification error, unknown response: " + type.ToString()));
                                                    return;
                                                }
                                        }
                                        break;

                                    }
                                case NetIncomingMessageType.StatusChanged:
                                    {
                                        NetConnectionStatus status = (NetConnectionStatus)msg.ReadByte();
                                        if (status == NetConnectionStatus.Connected)
                                        {
                                            // The server connection is taken from the status
                                            // message that reported Connected.
                                            client.ServerConnection = msg.SenderConnection;
                                            if (client.ServerConnection.RemoteHailMessage != null)
                                            {
                                                ServerHail remoteHail = Serialization.DeserializeType<ServerHail>(client.ServerConnection.RemoteHailMessage, new MessageMeta(default(MessageTranslationPath)));

                                                // Hail version 2 and above gets the verified
                                                // handshake. A missing hail or an older version
                                                // falls through to the legacy path below, without
                                                // verification.
                                                if (remoteHail.version >= 2)
                                                {
                                                    HandleClientConnect(client, client.ServerConnection,
                                                                remoteHail,
                                                                pending).Then((resp) =>
                                                    {
                                                        run = false;
                                                        // The server's response must decrypt to
                                                        // pending.secret, which is the hash of the user id
                                                        // and the random string sent in VerifyUserMessage.
                                                        var decResp = pending.serverCryptor.Decrypt(resp.response);

                                                        // A challenge mismatch closes the peer and rejects the
                                                        // connect job.
                                                        if (!MessageUtils.BytesEqual(decResp, pending.secret))
                                                        {
                                                            client.Shutdown("close");
                                                            reject(new Exception("Failed to verify server: challenge error"));
                                                            return;
                                                        }

                                                        Debug.Log("connected to verified server");
                                                        resolve(StartClient(client, platformUser, pending));
                                                    }, (err) =>
                                                    {
                                                        run = false;
                                                        client.Shutdown("close");
                                                        reject(err);
                                                    });
                                                    // Leaves the status switch; the message is recycled
                                                    // below, and the loop keeps polling until the
                                                    // callbacks clear run.
                                                    break;
                                                }
                                            }

                                            Debug.Log("connected to legacy server version");

                                            // Recycled here because the return below skips the
                                            // recycle at the end of the loop.
                                            client.Recycle(msg);
                                            // Legacy servers get the None path and no cryptor.
                                            client.ServerConnection.Tag = new ConnectionData(MessageTranslationPath.None, null);
                                            resolve(StartClient(client, platformUser, pending));
                                            return;
                                        }
                                        else if (status == NetConnectionStatus.Disconnected)
                                        {

                                            // A disconnect during the handshake shuts down the
                                            // peer and rejects the connect job.
                                            client.Shutdown("close");
                                            reject(new Exception("Failed to connect"));
                                            return;
                                        }
                                        break;
                                    }

                                case NetIncomingMessageType.WarningMessage:
                                case NetIncomingMessageType.ErrorMessage:
                                    {

                                        Debug.Log("connecting client: " + msg.ReadString());
                                        break;
                                    }


                            }

                            client.Recycle(msg);
                        }

                        // The loop polls every 100 ms instead of blocking, so a handshake reply
                        // may wait up to that long before it is read.
                        Thread.Sleep(100);
                    }
                    Debug.Log("client kickstart thread done");
                });
            });

        }

        /// <summary>
        /// Chains the platform steps: server address, then login token, then DoConnect, then
        /// InitUser with the login values. Local variables carry results between the steps. The
        /// final error handler discards the login token and disconnects any client already created,
        /// then rethrows so the returned job stays rejected.
        /// </summary>
        public Job<IClient> Connect(IPlatformInterface platformUser, ConnectParams args)
        {
            ServerAddress server = default(ServerAddress);
            string userid = null, token = null, username = null, platform = null;
            ILoginToken loginToken = null;
            Client currCli = null;
            return platformUser.GetServerAddress().Then((serverAddr) =>
            {
                server = serverAddr;
                return platformUser.GetLoginToken();
            }).Then((args) =>
                 {
                     userid = args.Userid;
                     token = args.Token;

                     username = args.Username;
                     platform = args.Platform;
                     loginToken = args;
                     // DoConnect receives a freshly generated key as its user id and an empty
                     // token, so the handshake can only pass through the unverified branch. The
                     // login's userid and token are sent afterwards by InitUser.
                     return DoConnect(server, KeyGenerator.GetUniqueKey(5), string.Empty, platform, platformUser);
                 }).Then((client) =>
                 {
                     return (currCli = client).InitUser(userid, username, token, platform).Then<IClient>((user) =>
                     {
                         // The token is discarded once the user is initialised, and also on any
                         // failure in the handler below.
                         loginToken.Discard();
                         return client;
                     });
                 }, (err) =>
                {
                    if (loginToken != null)
                        loginToken.Discard();
                    if (currCli != null)
                        currCli.Disconnect();
                    throw err;
                });

        }
    }


}

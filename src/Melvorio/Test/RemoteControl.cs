/*
 * A small remote-control link for tests: one side listens over TCP (optionally answering UDP
 * discovery requests), the other finds it by UDP request or falls back to a fixed address, and
 * both wrap the socket in the same command layer. ClientConnection frames each message as a
 * variable-length size, a type byte and a payload, parses incoming bytes on the socket's read
 * callback and queues whole messages. RemoteControl drains that queue, dispatches named commands
 * to registered handlers, matches replies to pending jobs by a 16-bit transaction id, and relays
 * log lines. Both peers run identical RemoteControl logic, so either side may register commands
 * and send them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;

namespace Melvorio.Test
{
    /// <summary>
    /// Container for the TCP transport, the command layer and the acceptor; its static methods are
    /// the entry points that start a server or connect a client.
    /// </summary>
    public class RemoteControlTest
    {
        
        /// <summary>
        /// One framed unit on the stream: type 10 is a command, 11 a command's response, 20 a log
        /// line; data excludes the length prefix and the type byte.
        /// </summary>
        public struct Message
        {
            public byte type;
            public byte[] data;
            public Message(byte type, byte[] data)
            {
                this.type = type;
                this.data = data;
            }

        }
        
        /// <summary>
        /// Runs blocking socket setup on a thread-pool thread so the caller only gets back a job.
        /// </summary>
        static void RunInBack(Action f) {
            ThreadPool.QueueUserWorkItem(ThreadFunc, f);
        }
        /// <summary>
        /// Kept as one cached delegate; the queued state is the Action itself, cast back and
        /// invoked.
        /// </summary>
        static WaitCallback ThreadFunc = (object f)=>{
            ((Action)f)();
        };
        
        /// <summary>
        /// The job resolves once the listener is bound, or rejects with the bind error, for example
        /// when the port is already taken.
        /// </summary>
        public static Quatevik.Async.Job<ServerConnection> StartServer(int port, int broadcastPort)
        {
            return new Quatevik.Async.Job<ServerConnection>((resolve, reject) => {
                RunInBack(()=>{
                    try {
                        // Binds every IPv4 interface, so peers on the local network can reach it,
                        // not only loopback.
                        TcpListener server = new TcpListener(IPAddress.Parse("0.0.0.0"), port);
                        server.Start();
                        // The ServerConnection constructor already starts accepting, so clients
                        // that connect before WaitForClient is called are queued rather than lost.
                        resolve(new ServerConnection(server, broadcastPort));
                    }
                    catch (Exception e) {
                        reject(e);
                        
                    }
                });
            });
        }
        /// <summary>
        /// Asks the network for a server address, then connects to whatever came back; if no answer
        /// arrives within the broadcaster's retries, it connects to the fallback port and address
        /// instead.
        /// </summary>
        public static Quatevik.Async.Job<ClientConnection> ConnectBroadcast(int broadcastPort, int fallbackPort, string fallbackAddr = null)
        {
            // Listen port 0 lets the OS pick a free port, so this side can receive replies without
            // clashing with a server's broadcaster on broadcastPort.
            TestBroadcaster broadcaster = new TestBroadcaster(broadcastPort, 0);
            return broadcaster.RequestAddress().Then((ip) =>{
                // Both branches close the broadcaster so its receive loop stops before the TCP
                // connect is attempted.
                broadcaster.Close();
                
                UnityEngine.Debug.Log("Got ip via broadcast: " + ip.Address + ":" + ip.Port);
                return Connect(ip.Port, ip.Address.ToString());
            }, (err) => {
                UnityEngine.Debug.LogWarning("Broadcast failed to get address, using fallback");
                broadcaster.Close();
                // A null fallbackAddr reaches Connect, which turns it into loopback.
                return Connect(fallbackPort, fallbackAddr);
            });
        }
            
        
        /// <summary>
        /// Connects on a pool thread; connection refusal or DNS errors reject the job rather than
        /// throw to the caller.
        /// </summary>
        public static Quatevik.Async.Job<ClientConnection> Connect(int port, string addr = null)
        {
            // Null or empty means the same machine.
            if (string.IsNullOrEmpty(addr)) addr = "127.0.0.1";
            return new Quatevik.Async.Job<ClientConnection>((resolve, reject) => {
                RunInBack(()=>{
                    try {
                        TcpClient client = new TcpClient();
                        client.Connect(addr, port);
                        resolve(new ClientConnection(client));
                    }
                    catch (Exception e) {
                        
                        reject(e);
                    }
                });
            });
        }

        /// <summary>
        /// Client-side counterpart of WaitForRemote: discovery plus connect, then the command layer
        /// on top.
        /// </summary>
        public static Quatevik.Async.Job<RemoteControl> ConnectRemote(int broadcastPort, int port, string addr = null)
        {
            return ConnectBroadcast(broadcastPort, port, addr).Then((c)=> new RemoteControl(c));
        }
        /// <summary>
        /// Command and log protocol over one ClientConnection. Handlers and response callbacks run
        /// on whatever thread raised OnGotMessage, which is the socket read callback.
        /// </summary>
        public class RemoteControl
        {
            ClientConnection conn;
            /// <summary>
            /// Command name to handler; a later registration under the same name replaces the
            /// earlier one.
            /// </summary>
            Dictionary<string, Action<IResponder>> commands = new Dictionary<string, Action<IResponder>>();
            FastInStream inStream = new FastInStream();
            FastOutStream outStream = new FastOutStream(32);
            /// <summary>
            /// Jobs for commands sent and not yet answered, keyed by transaction id and removed
            /// when their reply arrives.
            /// </summary>
            Dictionary<ushort, Quatevik.Async.JobTag<string>> pendingCommands = new Dictionary<ushort, Quatevik.Async.JobTag<string>>();

            /// <summary>
            /// Starts at 0 and wraps after 65535 back to 0, matching the ushort read on the other
            /// side.
            /// </summary>
            ushort nextTransId;
            
            public RemoteControl(ClientConnection conn)
            {
                this.conn = conn;
                // Subscribing in the constructor means messages already queued before this point
                // are read on the next read callback, not now.
                conn.OnGotMessage += GotMessage;
            }

            public void Close()
            {
                // Unsubscribes first so a read completing during shutdown does not dispatch into a
                // closed object.
                conn.OnGotMessage -= GotMessage;
                conn.Close();
                
            }

            /// <summary>
            /// Payload layout: ushort id, ASCII command name, one byte argument count, then each
            /// argument as UTF-8 text. The returned job resolves with the peer's reply message or
            /// rejects when the reply code is non-zero.
            /// </summary>
            public Quatevik.Async.Job<string> SendCommand(string cmd, params object[] data)
            {
                lock (outStream)
                {
                    // Taken under the outStream lock so two threads never get the same id or
                    // interleave bytes in the shared buffer.
                    ushort id = nextTransId++;
                    outStream.Clear();
                    outStream.Write(id);
                    outStream.WriteAscii(cmd);
                    // The count travels as a single byte, so a call carries at most 255 arguments.
                    outStream.Write((byte)data.Length);
                    for (int i = 0; i < data.Length; i++) {
                        // Arguments are sent as their ToString text; the receiver gets them only
                        // as strings in IResponder.Args.
                        outStream.WriteUtf8(data[i].ToString());
                    }
                    var job = new Quatevik.Async.JobTag<string>();
                    // Registered before sending so a reply arriving on the read thread immediately
                    // afterwards always finds its job.
                    lock (pendingCommands) pendingCommands[id] = job;
                    conn.Send(new Message(10, outStream.ToArray()));
                    
                    return job.Job;
                }
            }

            // Registering command that responds when done
            public void RegisterCommand(string cmd, Action<IResponder> f)
            {
                // The handler must call Resolve or Reject on its responder; until one does, the
                // sender's job stays pending.
                lock (commands)
                {commands[cmd] = f;}
                
            }
            
            public void RegisterCommand(string cmd, Action f) 
            {
                lock (commands)
                {
                    // Wraps a plain action: it replies "ok" once f returns, and if f throws,
                    // HandleMsg catches it and replies with code 1.
                    commands[cmd] = resp=>{
                        f();
                        resp.Resolve("ok");
                    };
                }
            }
            
            /// <summary>
            /// Reply layout: ushort transaction id, int code, UTF-8 message, UTF-8 extra text.
            /// Codes sent here are 0 success, 1 handler threw, 2 unknown command, 3 handler
            /// rejected.
            /// </summary>
            void Respond(ushort id, int code, string msg, string additional)
            {
                lock (outStream)
                {
                    outStream.Clear();
                    outStream.Write(id);
                    outStream.Write(code);
                    outStream.WriteUtf8(msg);
                    // Null extra text is written as empty so the reader always finds two strings.
                    additional = additional ?? string.Empty;
                    outStream.WriteUtf8(additional);
                    conn.Send(new Message(11, outStream.ToArray()));
                }
                    
            }
            

            /// <summary>
            /// Decodes a command sent by the peer's SendCommand and runs the matching handler,
            /// always producing at most one reply per handler via the Responder, plus error replies
            /// for throws and unknown names.
            /// </summary>
            void HandleMsg(byte[] data)
            {
                ushort id;
                string cmdName;
                string[] args;
                
                Action<IResponder> f;
                
                // Parsing copies everything out under the lock so the handler runs without holding
                // inStream, letting it send or receive freely.
                lock (inStream)
                {
                    
                    inStream.Assign(data);
                    id = inStream.ReadUInt16();
                    cmdName = inStream.ReadAscii();
                    // Reads the one-byte count written by SendCommand, e.g. a byte of 2 makes a
                    // two-element array filled by the next two UTF-8 reads.
                    args = new string[inStream.ReadByte()];
                    for (int i = 0; i < args.Length; i++) {
                        args[i] = inStream.ReadUtf8();
                    }

                    
                    
                }
                
                // Handler lookups are case-sensitive exact matches on the ASCII name.
                if (commands.TryGetValue(cmdName, out f))
                {
                    try {
                        var resp = new Responder(this, id, args);
                        f(resp);
                    }
                    catch (Exception e) {
                        // The exception text becomes the message and the stack trace the extra
                        // text, so the sender's rejection shows both.
                        Respond(id, 1, "exception: " + e.Message, e.StackTrace);
                    }
                }
                else
                {
                    // Code 2 with the missing name, e.g. "not-found: reload".
                    Respond(id, 2, "not-found: " + cmdName, null);
                }
            }
            /// <summary>
            /// Matches a reply to the job created by SendCommand and completes it outside the lock.
            /// </summary>
            void HandleResponse(byte[] data)
            {
                ushort transId;
                int code;
                string msg;
                string additional;
                
                lock (inStream)
                {
                    
                    inStream.Assign(data);
                    transId = inStream.ReadUInt16();
                    code = inStream.ReadInt32();
                    msg = inStream.ReadUtf8();
                    additional = inStream.ReadUtf8();
                }
                
                Quatevik.Async.JobTag<string> f;
                // Removing under the lock means a duplicate reply for the same id is logged as
                // unknown rather than completing a job twice.
                lock (pendingCommands)
                {
                    if (pendingCommands.TryGetValue(transId, out f))
                    {
                        pendingCommands.Remove(transId);
                    }
                    else
                    {
                        // Also reached when the id has wrapped past an unanswered command or a
                        // reply arrives after a restart.
                        UnityEngine.Debug.LogError("Got response for unknown command: " + transId + " - " + code + ": " + msg);
                        return;
                    }
                }
                // Service it
                if (code == 0)
                {
                    // Success carries only the message; the extra text is dropped.
                    f.Resolve(msg);
                }
                else 
                {
                    // For example code 2 with "not-found: reload" rejects with "Transaction error
                    // 2: not-found: reload" followed by a newline and the empty extra text.
                    f.Reject(new Exception("Transaction error " + code + ": " + msg + "\n" + additional));
                }
                
            }
            /// <summary>
            /// Prints a log line from the peer into the local Unity console with the level it had
            /// there.
            /// </summary>
            void HandleLog(byte[] data)
            {
                int type;
                string txt;
                lock (inStream) {
                    
                    inStream.Assign(data);
                    type = inStream.ReadByte();
                    txt = inStream.ReadUtf8();
                }
                // The prefix marks lines that came from the other end of the link.
                txt = "--CLIENT--: " + txt;
                    if (type == 1)
                    {
                        UnityEngine.Debug.LogWarning(txt);
                    }
                    else if (type == 2)
                    {
                        UnityEngine.Debug.LogError(txt);
                    }
                    else
                    {
                        UnityEngine.Debug.Log(txt);
                    }
            }
            
            /// <summary>
            /// Log layout: one level byte, then the UTF-8 text, sent as message type 20.
            /// </summary>
            void SendLog(string msg, int type)
            {
                lock (outStream)
                {
                    outStream.Clear();
                    outStream.Write((byte)type);
                    outStream.WriteUtf8(msg);
                    conn.Send(new Message(20, outStream.ToArray()));
                }
            }
            /// <summary>
            /// Maps a Unity log type to the wire level; asserts and exceptions travel as errors
            /// with a text prefix so they remain distinguishable. The stack trace is not sent.
            /// </summary>
            public void SendLog(string logString, string stackTrace, UnityEngine.LogType type)
            {
                    // 0=info, 1=warn, 2=error
                    if (type == UnityEngine.LogType.Warning)
                    {
                        SendLog(logString, 1);
                    }
                    else if (type == UnityEngine.LogType.Error)
                    {
                        SendLog(logString, 2);
                    }
                    else if (type == UnityEngine.LogType.Assert)
                    {
                        SendLog("Assert: " + logString, 2);
                    }
                    else if (type == UnityEngine.LogType.Exception)
                    {
                        SendLog("Exception: " + logString, 2);
                    }
                    else
                    {
                        SendLog(logString, 0);
                    }
            }
            
            /// <summary>
            /// Drains every queued message, not just one, because a single read can complete
            /// several frames; unknown types are dropped silently.
            /// </summary>
            private void GotMessage()
            {
                Message msg;
                while (conn.ReadMessage(out msg))
                {
                    if (msg.type == 10)
                    {
                        HandleMsg(msg.data);
                    }
                    else if (msg.type == 11)
                    {
                        HandleResponse(msg.data);
                    }
                    else if (msg.type == 20)
                    {
                        HandleLog(msg.data);
                    }
                }
                
            }
            
            /// <summary>
            /// One per incoming command; it keeps the transaction id so the handler can answer
            /// later, even from another thread.
            /// </summary>
            class Responder : IResponder
            {
                RemoteControl conn;
                ushort id;
                public Responder(RemoteControl conn, ushort id, string[] args)
                {
                    this.conn = conn;
                    this.id = id;
                    this.Args = args;
                }
                public string[] Args{get;private set;}
                /// <summary>
                /// Guards against sending a second reply when a handler calls Resolve and Reject,
                /// or either one twice.
                /// </summary>
                bool responded;
                public void Resolve(string msg)
                {
                    // Locks the RemoteControl so concurrent Resolve and Reject calls cannot both
                    // see responded as false.
                    lock (conn)
                    {
                        if (!responded)
                        {
                            responded = true;
                            conn.Respond(id, 0, msg, null);
                        }       
                    }
                }
                public void Reject(Exception err)
                {
                    lock (conn) 
                    {
                        if (!responded)
                        {
                            responded = true;
                            // Rejection uses code 3, distinct from code 1 used when the handler
                            // itself throws.
                            conn.Respond(id, 3, err.Message, err.StackTrace);
                        } 
                    }
                }   
                
            }
        }
        
        
        /// <summary>
        /// Framed message transport over one TcpClient: reads continuously with async callbacks,
        /// splits the byte stream into Message values and queues them for ReadMessage.
        /// </summary>
        public class ClientConnection
        {
            TcpClient client;
            NetworkStream stream;
            
            /// <summary>
            /// Raw receive buffer reused for every read; parsed messages get their own arrays, so
            /// reuse does not alter queued data.
            /// </summary>
            byte[] readBuffer = new byte[4096];
            // Bytes of an incomplete message carried over to the next read
            byte[] pendingBytes = new byte[0];
            FastInStream inStream = new FastInStream();
            /// <summary>
            /// Shared send buffer; Send locks it so frames from different threads never interleave.
            /// </summary>
            FastOutStream outStream= new FastOutStream(4096);
            
            
            bool hookedLogs;
            /// <summary>
            /// Filled on the read callback thread and drained by ReadMessage, both under its own
            /// lock.
            /// </summary>
            Queue<Message> messageQueue = new Queue<Message>();
            
            public ClientConnection(TcpClient client)
            {
                this.client = client;
                
                stream = client.GetStream();
                didGetRead = new AsyncCallback(GotRead);
                didGetWrite = new AsyncCallback(GotWrite);
                
                // Reading starts as soon as the connection object exists, before anyone subscribes
                // to OnGotMessage.
                stream.BeginRead(readBuffer, 0, readBuffer.Length, didGetRead, this);
                
                
            }
            
            AsyncCallback didGetRead;
            AsyncCallback didGetWrite;
            
            
            /// <summary>
            /// Joins leftover bytes with the new read, cuts out each complete frame, keeps the
            /// incomplete tail, then restarts the read and raises OnGotMessage.
            /// </summary>
            void GotRead(IAsyncResult result)
            {
                int readCount = stream.EndRead(result);
                
                // A zero-byte read means the peer closed; returning without BeginRead ends the
                // read loop and no further events fire.
                if (readCount > 0) 
                {
                    // Process them, can't do more reading until this goes through
                    byte[] buf = new byte[pendingBytes.Length + readCount];
                    Buffer.BlockCopy(pendingBytes, 0, buf, 0, pendingBytes.Length);
                    Buffer.BlockCopy(readBuffer, 0, buf, pendingBytes.Length, readCount);
                    // Example: 3 leftover bytes plus 10 new ones give a 13-byte buffer parsed from
                    // offset 0.
                    inStream.Assign(buf, 0, buf.Length);
                    int consumed = 0;
                    while (inStream.Position < inStream.Length)
                    {
                        // The length counts the type byte plus the payload, as written by Send.
                        var msgLen = inStream.ReadVariableUInt32();
                        // Example: with 10 bytes buffered, a frame of 7 bytes (one prefix byte and
                        // length 6) is taken, then a next prefix of 10 leaves only 2 bytes, so
                        // parsing stops and those 3 bytes stay pending.
                        if (msgLen > inStream.Length - inStream.Position)
                        {
                            break;
                        }
                        // A zero length carries no type byte; only the prefix is consumed.
                        if (msgLen > 0)
                        {
                            var type = inStream.ReadByte();
                            // Payload size is the length minus the type byte, e.g. length 6 gives
                            // 5 data bytes.
                            byte[] data = new byte[msgLen-1];
                            inStream.Read(data, 0, data.Length);
                            lock (messageQueue)
                            {
                                messageQueue.Enqueue(new Message(type, data));
                            }
                        }
                        // Advanced only after a whole frame, so a break leaves consumed at the
                        // start of the partial frame.
                        consumed = inStream.Position;
                    }
                    // Whatever was not consumed is kept for the next read, including a partial
                    // length prefix.
                    pendingBytes = new byte[buf.Length - consumed];
                    Buffer.BlockCopy(buf, consumed, pendingBytes, 0, pendingBytes.Length);
                        
                }
                else
                {
                    return;
                }   
                
                
                // The next read is posted before handlers run, so slow handlers do not stall
                // receiving.
                stream.BeginRead(readBuffer, 0, readBuffer.Length, didGetRead, this);
                
                // All messages read should be good, so nothing to do except let them know of new message here
                if (OnGotMessage != null) OnGotMessage();
                
            }
            
            void GotWrite(IAsyncResult result)
            {
                stream.EndWrite(result);
            }
            
            /// <summary>
            /// Frame layout: variable-length size of data plus one, the type byte, then the data.
            /// Writes are asynchronous and each frame goes out as one BeginWrite.
            /// </summary>
            public void Send(Message msg)
            {
                lock (outStream)
                {
                    outStream.Clear();
                    // Example: a 5-byte payload gets a size of 6.
                    outStream.WriteVariableUInt32((uint)msg.data.Length+1);
                    outStream.Write(msg.type);
                    outStream.Write(msg.data, 0, msg.data.Length);
                    var arr = outStream.ToArray();
                    stream.BeginWrite(arr, 0, arr.Length, didGetWrite, this);
                }
                    
            }
            /// <summary>
            /// Non-blocking: returns false with a default Message when the queue is empty.
            /// </summary>
            public bool ReadMessage(out Message msg)
            {
                lock (messageQueue)
                {
                if (messageQueue.Count > 0)
                {
                    msg = messageQueue.Dequeue();
                    return true;
                }
                }
                msg = default(Message);
                return false;
            }
            
            /// <summary>
            /// Closing the stream ends any pending read, so GotRead is not re-armed afterwards.
            /// </summary>
            public void Close()
            {
                stream.Close();
                client.Close();
            }

            /// <summary>
            /// Raised on the read callback thread after each batch of frames; subscribers pull
            /// messages with ReadMessage.
            /// </summary>
            public event Action OnGotMessage;
        }
        
        /// <summary>
        /// Accepts TCP clients continuously and hands them out one at a time; it can also answer
        /// discovery requests with its own address.
        /// </summary>
        public class ServerConnection
        {
            TcpListener server;
            /// <summary>
            /// Clients accepted while nobody waits; WaitForClient takes them first in arrival
            /// order.
            /// </summary>
            Queue<ClientConnection> waitingClients = new Queue<ClientConnection>();
            TestBroadcaster broadcaster;
            public ServerConnection(TcpListener server, int broadcastPort)
            {
                this.server = server;
                
                didGetClient = new AsyncCallback(GotClient);
                
                server.BeginAcceptTcpClient(didGetClient, this);
                
                // A broadcast port of 0 disables discovery; clients must then use their fallback
                // address.
                if (broadcastPort != 0)
                {
                    broadcaster = new TestBroadcaster(broadcastPort, broadcastPort);
                    // Get ip
                    IPAddress mask;
                    // Advertises this machine's address as found by Lidgren's NetUtility together
                    // with the port the listener actually bound, which differs from the requested
                    // one when port 0 was given.
                    var endPoint = new IPEndPoint(Lidgren.Network.NetUtility.GetMyAddress(out mask), ((IPEndPoint)server.LocalEndpoint).Port);
                    
                    broadcaster.SetServerAddress(endPoint);
                }
            }
            
            AsyncCallback didGetClient;
            
            public void Close()
            {
                if (broadcaster != null) broadcaster.Close();
                server.Stop();
            }
            
            /// <summary>
            /// Completes one accept, gives the client to the single pending waiter or queues it,
            /// then re-arms accepting.
            /// </summary>
            void GotClient(IAsyncResult result)
            {
                TcpClient client = server.EndAcceptTcpClient(result);
                // The listener object doubles as the lock shared with WaitForClient, so a client
                // is never both queued and handed to a waiter.
                lock (server)
                {
                if (currentWaitJob != null)
                {
                    var task = currentWaitJob;
                    currentWaitJob = null;
                    task.Resolve(new ClientConnection(client));
                }
                else
                {
                    waitingClients.Enqueue(new ClientConnection(client));
                }
                }
                // Re-armed after each accept; once Stop is called, the pending accept ends and
                // this loop stops.
                server.BeginAcceptTcpClient(didGetClient, this);
            }

            /// <summary>
            /// At most one waiter at a time; set by WaitForClient, cleared when a client arrives.
            /// </summary>
            Quatevik.Async.JobTag<ClientConnection> currentWaitJob;
            
            /// <summary>
            /// Returns a queued client at once if one exists, otherwise a job that the next
            /// accepted client resolves.
            /// </summary>
            public Quatevik.Async.Job<ClientConnection> WaitForClient()
            {
                lock (server)
                {
                    // Already waiting
                    if (currentWaitJob != null)
                    {
                        // A second concurrent wait is refused instead of replacing the first.
                        return Quatevik.Async.Job<ClientConnection>.Rejected(new Exception("Already waiting for client"));
                    }                  
                    // client waiting already, use it
                    if (waitingClients.Count > 0)
                    {
                        return Quatevik.Async.Job<ClientConnection>.Resolved(waitingClients.Dequeue());
                    }
                    currentWaitJob = new Quatevik.Async.JobTag<ClientConnection>();
                    return currentWaitJob.Job;
                }
            }

            /// <summary>
            /// Server-side counterpart of ConnectRemote.
            /// </summary>
            public Quatevik.Async.Job<RemoteControl> WaitForRemote()
            {
                return WaitForClient().Then((c) => new RemoteControl(c));
            }
            
        }   
        
        
        /// <summary>
        /// Given to command handlers: the received arguments and a single-shot way to answer.
        /// </summary>
        public interface IResponder
        {
            string[] Args{get;}
            void Resolve(string msg);
            void Reject(Exception err);   
        }
        
    }
    // Broadcast a udp to local network for finding the server
    public class TestBroadcaster
    {
        UdpClient client;
        IPEndPoint serverAddr;
        /// <summary>
        /// Port the requests go to; the server side also listens on it.
        /// </summary>
        int broadcastPort;

        /// <summary>
        /// Every packet starts with this value; packets without it are logged and dropped.
        /// </summary>
        static uint Header = 873727557;
        // The address the requests go to: a multicast group of the local network, or by default this machine.
        static string Address = SlapNetwork.NetworkSettings.Get("test-broadcast", "127.0.0.1");
        
        /// <summary>
        /// Binds a UDP socket and starts receiving at once; the same class serves both the
        /// requester and the server that answers.
        /// </summary>
        public TestBroadcaster(int broadcastPort, int listenPort)
        {
            this.broadcastPort = broadcastPort;
            
            client = new UdpClient();
            var localEp = new IPEndPoint(IPAddress.Any, listenPort);
            // Address reuse lets more than one socket share the discovery port on the same
            // machine.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.ExclusiveAddressUse = false;
            client.Client.Bind(localEp);
            
            // Bind to list for requests for server address
            var multicast = IPAddress.Parse(Address);
            // Joins only for multicast targets: any IPv6 multicast address or an IPv4 address
            // whose first octet is 224 to 239.
            if (multicast.IsIPv6Multicast || (multicast.GetAddressBytes()[0] & 0xF0) == 0xE0)
                client.JoinMulticastGroup(multicast);
            
            // The receive loop re-arms itself in Received until Close is called.
            client.BeginReceive(Received, this);
        }
        
        public void SetServerAddress(IPEndPoint addr)
        {
            serverAddr = addr;
        }
        
        
        /// <summary>
        /// Sets closed before closing so the receive callback treats the resulting disposal as
        /// expected.
        /// </summary>
        public void Close()
        {
            closed = true;
            client.Close();
        }
        /// <summary>
        /// Sends the request, then resends one second later on a background job, until attempts
        /// reach zero or the request is answered. With 5 attempts, five packets go out and onFail
        /// runs about five seconds after the first.
        /// </summary>
        void Broadcast(byte[] msg, int attempts, CancelTag tag, Action onFail)
        {
            // Fail
            if (attempts <= 0)
            {
                // Runs only when every attempt passed without cancellation.
                onFail();
                return;
            }
            // Cancellation stops the chain silently, so an answered request never reaches onFail.
            if (tag.IsCanceled)
            {
                return;
            }
            
            UnityEngine.Debug.Log("Broadcasting...");
            // Sent to the configured address rather than to each peer, so a loopback default only
            // finds a server on this machine.
            client.Send(msg, msg.Length, Address, broadcastPort);
            if (attempts > 0)
            {
            Quatevik.Async.JobRunner.Run(()=>{
                // Wait a time then attempt again
                System.Threading.Thread.Sleep(1000);
                Broadcast(msg, attempts-1, tag, onFail);
            });
            }
        }
        
        // Simple cancel tag
        class CancelTag
        {
            /// <summary>
            /// Set once and never cleared; read by the retry chain in Broadcast.
            /// </summary>
            public bool IsCanceled{get;private set;}
            
            public void Cancel()
            {
                IsCanceled = true;
            }
        }
        
        /// <summary>
        /// Byte that follows the header to tell requests from answers.
        /// </summary>
        enum MessageType : byte
        {
            RequestAddress = 5,
            ServerAddress = 10
        }
        
        /// <summary>
        /// Starts discovery and returns a job resolved with the server's TCP endpoint, or rejected
        /// after all attempts fail or if setup throws.
        /// </summary>
        public Quatevik.Async.Job<IPEndPoint> RequestAddress()
        {
            try 
            {
                int token;
                // One Random is shared by all requests, so it is locked.
                lock (rng)
                {
                    token = rng.Next();
                }
                Quatevik.Async.JobTag<IPEndPoint> job;
                
                var cancelTag = new CancelTag();
                lock (requests)
                {
                    job = new Quatevik.Async.JobTag<IPEndPoint>();
                    // Completion in either direction cancels the retry chain.
                    job.Job.Then((_)=>{
                        cancelTag.Cancel();
                    },(_)=>{
                        cancelTag.Cancel();
                    });
                    // The random token is how a reply is matched to this request.
                    requests[token] = job;
                }
                
                // Build message
                byte[] msg;
                using (var stream = new MemoryStream()) 
                {
                    using (var writer = new BinaryWriter(stream))
                    {
                        // Request packet: 4-byte header, 1-byte type, 4-byte token, 9 bytes in
                        // all, little-endian as BinaryWriter writes.
                        writer.Write(TestBroadcaster.Header);
                        writer.Write((byte)MessageType.RequestAddress);
                        writer.Write(token);
                        msg = stream.ToArray();
                    }
                }
                
                // Five attempts, matching the five-second failure timing traced in Broadcast.
                Broadcast(msg, 5, cancelTag, ()=>{
                    job.Reject(new Exception("TestBroadcaster Did not get an address"));
                });
                    
                return job.Job;
                
                
            }
            catch (Exception e) {
                // Setup errors, such as a failed send, become a rejected job rather than an
                // exception.
                return Quatevik.Async.Job<IPEndPoint>.Rejected(e);
            }
        }
        
        bool closed;
        
        /// <summary>
        /// Resolves and forgets the request for this token; replies with unknown tokens, such as
        /// late duplicates, are only logged.
        /// </summary>
        void GotServerAddress(IPEndPoint target, int token)
        {
            Quatevik.Async.JobTag<IPEndPoint> job = null;
            lock (requests)
            {
                if (requests.TryGetValue(token, out job))
                {
                    requests.Remove(token);
                }
            }
            if (job != null)
                job.Resolve(target);
            else
                UnityEngine.Debug.LogWarning("TestBroadcaster Got server address for unknown token " + token);
        }
        
        /// <summary>
        /// Address layout: one length byte, the raw address bytes, then a 4-byte port; an IPv4
        /// endpoint takes 9 bytes.
        /// </summary>
        static void WriteAddr(BinaryWriter writer, IPEndPoint addr)
        {
            var bytes = addr.Address.GetAddressBytes();
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
            writer.Write(addr.Port);
        }
        
        /// <summary>
        /// Reads the layout WriteAddr produces; the length byte decides IPv4 or IPv6.
        /// </summary>
        static IPEndPoint ReadAddr(BinaryReader reader)
        {
            byte count = reader.ReadByte();
            var bytes = reader.ReadBytes(count);
            int port = reader.ReadInt32();
            return new IPEndPoint(new IPAddress(bytes), port);
        }
        
        /// <summary>
        /// Answers a request directly to its sender; an IPv4 reply is 18 bytes: header, type, token
        /// and the 9-byte address.
        /// </summary>
        void SendAddress(IPEndPoint target, int token)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(Header);
                    writer.Write((byte)MessageType.ServerAddress);
                    writer.Write(token);
                    
                    WriteAddr(writer, serverAddr);
                    var bytes = stream.ToArray();
                    client.Send(bytes, bytes.Length, target);
                    
                }
            }
        }
        
        /// <summary>
        /// Parses one datagram: answers requests when a server address is set, and completes
        /// pending requests when an answer arrives.
        /// </summary>
        void HandleMessage(byte[] msg, IPEndPoint sender)
        {
            if (sender == client.Client.LocalEndPoint)
            {
                return;
            }
            

            using (var stream = new MemoryStream(msg))
            {
            using (var reader = new BinaryReader(stream))
            {
                // A datagram shorter than 4 bytes throws here and is logged by Received.
                uint header = reader.ReadUInt32();
                if (header == Header)
                {
                    // It's me!
                    var type = (MessageType)reader.ReadByte();
                    UnityEngine.Debug.Log("TestBroadcaster got " + type);
                    // An instance without a server address does not answer; such a request falls
                    // through to the unknown-type warning.
                    if (type == MessageType.RequestAddress && serverAddr != null)
                    {
                        // Request for server address, return if knew
                        int token = reader.ReadInt32();
                        SendAddress(sender, token);
                    }
                    else if (type == MessageType.ServerAddress)
                    {
                        // Token first, then the endpoint, matching the order SendAddress writes.
                        int token = reader.ReadInt32();
                        var target = ReadAddr(reader);
                        GotServerAddress(target, token);
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("TestBroadcaster received unknown message type " + type);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning("TestBroadcaster Received unknown udp message " + header);
                }
            }
            }
            
        }
        
        /// <summary>
        /// Static receive callback; the instance travels as the async state.
        /// </summary>
        static void Received(IAsyncResult res)
        {
            var self = (TestBroadcaster)res.AsyncState;
            try
            {
                var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                // EndReceive fills remoteEp with the sender, used to address the reply.
                var result = self.client.EndReceive(res, ref remoteEp);
                
                self.HandleMessage(result, remoteEp);
            }
            catch (ObjectDisposedException ex) {
                // Expected
                if (!self.closed)
                    UnityEngine.Debug.LogException(ex);
            }
            catch (Exception e) {
                UnityEngine.Debug.LogException(e);
            }
            // Re-armed after any error, including malformed packets, so one bad datagram does not
            // stop listening.
            if (!self.closed)
                self.client.BeginReceive(Received, self);
        }
        
        /// <summary>
        /// Produces the request tokens; accessed under its own lock.
        /// </summary>
        System.Random rng = new System.Random();
        
        // Pending request
        Dictionary<int, Quatevik.Async.JobTag<IPEndPoint>> requests = new Dictionary<int, Quatevik.Async.JobTag<IPEndPoint>>();
        
    }
}

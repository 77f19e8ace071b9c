// Stand-in for the Photon cloud's master, lobby and room servers (a game service, not rebuilt): one TCP server on this
// machine that every process's PhotonNetwork stand-in talks to, so that two copies of the game meet. It keeps, per
// application id and version, the lobbies' room lists and the rooms: their players (actor numbers, user ids and
// properties), the master client, the room's properties, whether it is open or visible, its player limit, and passes
// events on to the other players or to the target actors. RoomLink is the connection both ends use: messages are
// arrays of the value types that the game puts in properties and events, each sent with its length.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;

namespace Photon.Pun
{
    public sealed class RoomLink
    {
        readonly TcpClient tcp;
        readonly BinaryWriter writer;
        readonly Action<object[]> received;

        // Connects to the room server; null when none answers there.
        public static RoomLink Connect(string host, int port, Action<object[]> received)
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(host, port).Wait(3000))
                {
                    tcp.Dispose();
                    return null;
                }
            }
            catch (Exception)
            {
                tcp.Dispose();
                return null;
            }
            return new RoomLink(tcp, received);
        }

        // Each message that comes is handed to received on the link's own thread, in order; null once the link is closed.
        internal RoomLink(TcpClient tcp, Action<object[]> received)
        {
            this.tcp = tcp;
            this.received = received;
            tcp.NoDelay = true;
            writer = new BinaryWriter(tcp.GetStream(), Encoding.UTF8);
            new Thread(Read) { IsBackground = true, Name = "Photon room link" }.Start();
        }

        public void Send(params object[] message)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                Write(w, message);
            }
            lock (writer)
            {
                try
                {
                    writer.Write((int)buffer.Length);
                    writer.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                    writer.Flush();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The link is closed: its reader tells the owner.
                }
            }
        }

        public void Close() => tcp.Close();

        void Read()
        {
            try
            {
                var reader = new BinaryReader(tcp.GetStream(), Encoding.UTF8);
                while (true)
                {
                    int length = reader.ReadInt32();
                    var r = new BinaryReader(new MemoryStream(reader.ReadBytes(length)), Encoding.UTF8);
                    received((object[])ReadValue(r));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                tcp.Close();
                received(null);
            }
        }

        enum Kind : byte
        {
            Null, Bool, Byte, Int, Float, String, Bytes, Ints, Floats, Strings, Objects, Table
        }

        static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)Kind.Null); break;
                case bool b: w.Write((byte)Kind.Bool); w.Write(b); break;
                case byte b: w.Write((byte)Kind.Byte); w.Write(b); break;
                case int i: w.Write((byte)Kind.Int); w.Write(i); break;
                case float f: w.Write((byte)Kind.Float); w.Write(f); break;
                case string s: w.Write((byte)Kind.String); w.Write(s); break;
                case byte[] a: w.Write((byte)Kind.Bytes); w.Write(a.Length); w.Write(a); break;
                case int[] a: w.Write((byte)Kind.Ints); w.Write(a.Length); Array.ForEach(a, w.Write); break;
                case float[] a: w.Write((byte)Kind.Floats); w.Write(a.Length); Array.ForEach(a, w.Write); break;
                case string[] a: w.Write((byte)Kind.Strings); w.Write(a.Length); Array.ForEach(a, w.Write); break;
                case object[] a:
                    w.Write((byte)Kind.Objects);
                    w.Write(a.Length);
                    Array.ForEach(a, item => Write(w, item));
                    break;
                case Hashtable t:
                    w.Write((byte)Kind.Table);
                    w.Write(t.Count);
                    foreach (var entry in t)
                    {
                        Write(w, entry.Key);
                        Write(w, entry.Value);
                    }
                    break;
                default:
                    // Types that Photon's serializer does send, such as short, long, double,
                    // dictionaries and Unity vectors, throw here. The exception is raised before
                    // anything is written, so it reaches whoever called Send, for example
                    // RaiseEvent or SetCustomProperties.
                    throw new ArgumentException("Photon can't send a " + value.GetType().Name);
            }
        }

        static object ReadValue(BinaryReader r)
        {
            switch ((Kind)r.ReadByte())
            {
                case Kind.Null: return null;
                case Kind.Bool: return r.ReadBoolean();
                case Kind.Byte: return r.ReadByte();
                case Kind.Int: return r.ReadInt32();
                case Kind.Float: return r.ReadSingle();
                case Kind.String: return r.ReadString();
                case Kind.Bytes: return r.ReadBytes(r.ReadInt32());
                case Kind.Ints: return Read(r, r.ReadInt32);
                case Kind.Floats: return Read(r, r.ReadSingle);
                case Kind.Strings: return Read(r, r.ReadString);
                case Kind.Objects: return Read(r, () => ReadValue(r));
                default:
                    var table = new Hashtable();
                    for (int i = r.ReadInt32(); i > 0; i--)
                    {
                        object key = ReadValue(r);
                        table[key] = ReadValue(r);
                    }
                    return table;
            }
        }

        static T[] Read<T>(BinaryReader r, Func<T> item)
        {
            var items = new T[r.ReadInt32()];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = item();
            }
            return items;
        }
    }

    // The server. A client says "hello" with its application id, version and user id, then asks to join a lobby, to
    // create, join or leave a room, to set room or player properties, the room's state, or to raise an event.
    public sealed class RoomServer
    {
        public const short GameIdAlreadyExists = 32766, GameFull = 32765, GameGone = 32758; // a game missing or closed

        class Client
        {
            public RoomLink link;
            public string app, userId, lobby;
            public Room room;
            public int actor;
            public Hashtable props;
        }

        class Room
        {
            public string app, name, lobby;
            public bool open = true, visible;
            public int maxPlayers, lastActor, master;
            public string[] listed;
            public readonly Hashtable props = new Hashtable();
            public readonly SortedDictionary<int, Client> players = new SortedDictionary<int, Client>();
        }

        readonly TcpListener listener;
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly List<Client> clients = new List<Client>();

        RoomServer(IPEndPoint at)
        {
            listener = new TcpListener(at);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Photon room server stand-in" }.Start();
        }

        // Serves at this address for the rest of the process; null when its port is taken, e.g. by another process's
        // server.
        public static RoomServer Start(IPEndPoint at)
        {
            try
            {
                return new RoomServer(at);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        void Accept()
        {
            while (true)
            {
                var client = new Client();
                TcpClient tcp = listener.AcceptTcpClient();
                lock (rooms)
                {
                    client.link = new RoomLink(tcp, message => Handle(client, message));
                    clients.Add(client);
                }
            }
        }

        void Handle(Client c, object[] m)
        {
            lock (rooms)
            {
                if (m == null)
                {
                    Exit(c);
                    clients.Remove(c);
                    return;
                }
                Room room = c.room;
                switch ((string)m[0])
                {
                    case "hello":
                        c.app = m[1] + "/" + m[2];
                        c.userId = (string)m[3];
                        c.link.Send("welcome");
                        break;
                    case "lobby":
                        c.lobby = (string)m[1];
                        c.link.Send("lobbyjoined");
                        c.link.Send("roomlist", rooms.Values.Where(r => r.app == c.app && r.lobby == c.lobby && r.visible).Select(Listing).ToArray());
                        break;
                    case "create":
                        string name = (string)m[1];
                        if (rooms.ContainsKey(c.app + "\n" + name))
                        {
                            c.link.Send("createfailed", GameIdAlreadyExists, "A game with the specified id already exist.");
                            break;
                        }
                        room = new Room { app = c.app, name = name, lobby = c.lobby ?? "", maxPlayers = (int)m[2], visible = (bool)m[3], listed = (string[])m[4] };
                        rooms[c.app + "\n" + name] = room;
                        Enter(c, room, (Hashtable)m[5], true);
                        break;
                    case "join":
                        rooms.TryGetValue(c.app + "\n" + m[1], out room);
                        // A closed room fails with the same code as a missing one; only the
                        // message tells them apart. Photon's servers give a closed game an error
                        // code of its own.
                        short code = room == null || !room.open ? GameGone : room.maxPlayers > 0 && room.players.Count >= room.maxPlayers ? GameFull : (short)0;
                        if (code != 0)
                        {
                            c.link.Send("joinfailed", (int)code, room == null ? "Game does not exist" : code == GameFull ? "Game full" : "Game closed");
                            break;
                        }
                        Enter(c, room, (Hashtable)m[2], false);
                        break;
                    case "leave":
                        Exit(c);
                        c.link.Send("left");
                        break;
                    case "roomprops" when room != null:
                        var changed = (Hashtable)m[1];
                        Merge(room.props, changed);
                        SendRoom(room, null, "roomprops", changed);
                        if (changed.Keys.Any(key => room.listed.Contains(key as string)))
                        {
                            Listed(room, false);
                        }
                        break;
                    case "playerprops" when room != null && room.players.ContainsKey((int)m[1]):
                        Merge(room.players[(int)m[1]].props, (Hashtable)m[2]);
                        SendRoom(room, null, "playerprops", m[1], m[2]);
                        break;
                    case "roomstate" when room != null:
                        room.open = (bool)m[1];
                        room.visible = (bool)m[2];
                        room.maxPlayers = (int)m[3];
                        SendRoom(room, c, "roomstate", m[1], m[2], m[3]);
                        Listed(room, false);
                        break;
                    case "event" when room != null:
                        var to = (int[])m[3];
                        foreach (Client other in room.players.Values.ToArray())
                        {
                            if (to == null ? other != c : to.Contains(other.actor))
                            {
                                other.link.Send("event", m[1], c.actor, m[2]);
                            }
                        }
                        break;
                }
            }
        }

        // The player gets the room as it is, with its actor number; the others hear that it entered.
        void Enter(Client c, Room room, Hashtable props, bool created)
        {
            c.room = room;
            c.actor = ++room.lastActor;
            c.props = props;
            room.players[c.actor] = c;
            if (!room.players.ContainsKey(room.master))
            {
                room.master = c.actor;
            }
            var players = room.players.Values.Select(p => new object[] { p.actor, p.userId, p.props }).ToArray();
            c.link.Send("joined", created, room.name, c.actor, room.master, room.open, room.visible, room.maxPlayers, room.listed, room.props, players);
            SendRoom(room, c, "entered", c.actor, c.userId, props);
            Listed(room, false);
        }

        // The player leaves for good; the lowest actor left becomes the master client when the master leaves, and an
        // emptied room is closed.
        void Exit(Client c)
        {
            Room room = c.room;
            if (room == null)
            {
                return;
            }
            c.room = null;
            room.players.Remove(c.actor);
            if (room.players.Count == 0)
            {
                rooms.Remove(room.app + "\n" + room.name);
            }
            else if (room.master == c.actor)
            {
                room.master = room.players.Keys.First();
            }
            SendRoom(room, null, "playerleft", c.actor, room.master);
            Listed(room, room.players.Count == 0);
        }

        void SendRoom(Room room, Client except, params object[] message)
        {
            foreach (Client other in room.players.Values)
            {
                if (other != except)
                {
                    other.link.Send(message);
                }
            }
        }

        // What the room's lobby sees of it: the listed properties, or its removal once it is gone or hidden.
        void Listed(Room room, bool removed)
        {
            object[] listing = removed ? new object[] { room.name, true } : Listing(room);
            foreach (Client client in clients)
            {
                if (client.app == room.app && client.lobby == room.lobby)
                {
                    client.link.Send("roomlist", new object[] { listing });
                }
            }
        }

        static object[] Listing(Room room)
        {
            var listed = new Hashtable();
            foreach (string key in room.listed)
            {
                if (room.props.TryGetValue(key, out object value))
                {
                    listed[key] = value;
                }
            }
            return new object[] { room.name, !room.visible, room.open, room.maxPlayers, room.players.Count, listed };
        }

        internal static void Merge(Hashtable into, Hashtable changed)
        {
            foreach (var entry in changed)
            {
                if (entry.Value == null)
                {
                    into.Remove(entry.Key);
                }
                else
                {
                    into[entry.Key] = entry.Value;
                }
            }
        }
    }
}

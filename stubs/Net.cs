// Replacement for Microsoft.Xna.Framework.Net, which MonoGame leaves out: System Link sessions between copies of the
// game on this machine, over UDP on the loopback interface, which stands in for the local network. The host listens
// on HostPort, answers finds and takes in joins; every member sends its packets straight to the other members.
// It holds only the members that the game calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Each session owns one UDP socket bound on loopback, and nothing that arrives is acted on
    /// until Update drains the socket into Receive, which dispatches on the leading Message byte.
    /// The host alone hands out gamer ids and answers each Join by sending every member the whole
    /// gamer list, which members merge by id. Data packets carry the sender's id and are queued on
    /// every local gamer for ReceiveData to pop. Only SystemLink exists here, while XNA also has
    /// Local, PlayerMatch and Ranked sessions.
    /// </summary>
    public enum NetworkSessionType
    {
        SystemLink
    }

    public enum SendDataOptions
    {
        InOrder
    }

    public class NetworkSessionProperties
    {
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter()
            : base(new MemoryStream())
        {
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader()
            : base(new MemoryStream())
        {
        }
    }

    public class NetworkGamer : Gamer
    {
        internal readonly int Id;
        // The loopback port of the member whose gamer this is.
        internal readonly int Port;

        internal NetworkGamer(int id, string gamertag, int port)
            : base(gamertag)
        {
            Id = id;
            Port = port;
        }

        public TimeSpan RoundtripTime { get; internal set; }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        private readonly NetworkSession session;
        internal readonly Queue<(NetworkGamer Sender, byte[] Packet)> Received = new Queue<(NetworkGamer, byte[])>();

        internal LocalNetworkGamer(NetworkSession session, int id, string gamertag, int port)
            : base(id, gamertag, port)
        {
            this.session = session;
        }

        public bool IsDataAvailable
        {
            get { return Received.Count > 0; }
        }

        public void SendData(PacketWriter data, SendDataOptions options)
        {
            MemoryStream stream = (MemoryStream)data.BaseStream;
            byte[] packet = stream.ToArray();
            stream.SetLength(0);
            session.SendToAll(NetworkSession.Message.Data, writer =>
            {
                writer.Write(Id);
                writer.Write(packet);
            });
        }

        public void ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            byte[] packet;
            (sender, packet) = Received.Dequeue();
            MemoryStream stream = (MemoryStream)data.BaseStream;
            stream.SetLength(0);
            stream.Write(packet, 0, packet.Length);
            stream.Position = 0;
        }
    }

    public class AvailableNetworkSession
    {
        internal readonly int MaxLocalGamers;

        internal AvailableNetworkSession(int maxLocalGamers)
        {
            MaxLocalGamers = maxLocalGamers;
        }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions)
            : base(sessions)
        {
        }

        // The found sessions hold nothing open.
        public void Dispose()
        {
        }
    }

    public class NetworkSession : IDisposable
    {
        internal const int HostPort = 3074;
        private static readonly TimeSpan FindTime = TimeSpan.FromSeconds(1);

        internal enum Message : byte { Find, Found, Join, Gamers, Data, Ping, Pong, Leave }

        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly int port;
        private readonly int maxGamers;
        private readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        private readonly Queue<NetworkGamer> joined = new Queue<NetworkGamer>();
        private readonly byte[] buffer = new byte[ushort.MaxValue];
        private int nextId;

        private NetworkSession(int port, int maxGamers)
        {
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            this.port = ((IPEndPoint)socket.LocalEndPoint).Port;
            this.maxGamers = maxGamers;
        }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;

        public bool IsHost
        {
            get { return port == HostPort; }
        }

        /// <summary>
        /// This stub stores AllowJoinInProgress but never reads it, so joins are taken at any time;
        /// in XNA it decides whether a session that is already playing lets gamers join.
        /// </summary>
        public bool AllowJoinInProgress { get; set; }

        public IEnumerable<NetworkGamer> AllGamers
        {
            get { return allGamers; }
        }

        public IEnumerable<LocalNetworkGamer> LocalGamers
        {
            get { return allGamers.OfType<LocalNetworkGamer>(); }
        }

        /// <summary>
        /// This stub ignores the session type and the search properties and makes one
        /// AvailableNetworkSession for each host's answer, whereas XNA's find returns only sessions
        /// whose properties match the search properties.
        /// </summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            return Begin(() => Find(maxLocalGamers), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return ((Task<AvailableNetworkSessionCollection>)result).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Join returns at once without waiting for the host, whose reply arrives only through a
        /// later Update. It never fails: the host adds every gamer a Join names, even beyond
        /// maxGamers. In XNA, Join waits for the session and throws NetworkSessionJoinException
        /// when the session cannot be joined.
        /// </summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            NetworkSession session = new NetworkSession(0, 0);
            string[] gamertags = SignedInGamertags(availableSession.MaxLocalGamers);
            Send(session.socket, HostPort, Message.Join, writer =>
            {
                writer.Write(gamertags.Length);
                Array.ForEach(gamertags, writer.Write);
            });
            return session;
        }

        // A second host on this machine fails in EndCreate, as the host port is taken.
        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, AsyncCallback callback, object asyncState)
        {
            // The caller takes the IAsyncResult and sets its state after this returns: the session is made a frame
            // later, as a network's answer would come.
            return Begin(() =>
            {
                Thread.Sleep(100);
                NetworkSession session = new NetworkSession(HostPort, maxGamers);
                foreach (string gamertag in SignedInGamertags(maxLocalGamers))
                {
                    session.Add(session.nextId++, gamertag, HostPort);
                }
                return session;
            }, callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result)
        {
            return ((Task<NetworkSession>)result).GetAwaiter().GetResult();
        }

        // Takes in what has arrived, measures the round trip to the other members and raises GamerJoined for the
        // gamers added since the last update.
        public void Update()
        {
            while (socket.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref from);
                Receive(((IPEndPoint)from).Port, new BinaryReader(new MemoryStream(buffer, 0, length)));
            }
            SendToAll(Message.Ping, writer => writer.Write(Stopwatch.GetTimestamp()), port);
            // Held until the game has attached its handler to the session that it was handed.
            while (joined.Count > 0 && GamerJoined != null)
            {
                GamerJoined(this, new GamerJoinedEventArgs(joined.Dequeue()));
            }
        }

        // Leaves the session: the other members drop this member's gamers.
        public void Dispose()
        {
            SendToAll(Message.Leave, null, port);
            socket.Dispose();
        }

        internal void SendToAll(Message message, Action<BinaryWriter> write, int except = 0)
        {
            foreach (int member in allGamers.Select(gamer => gamer.Port).Where(member => member != except).Distinct().ToList())
            {
                Send(socket, member, message, write);
            }
        }

        private void Receive(int from, BinaryReader reader)
        {
            switch ((Message)reader.ReadByte())
            {
                case Message.Find:
                    if (IsHost && allGamers.Count < maxGamers)
                    {
                        Send(socket, from, Message.Found);
                    }
                    break;
                case Message.Join:
                    if (IsHost)
                    {
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            Add(nextId++, reader.ReadString(), from);
                        }
                        SendToAll(Message.Gamers, writer =>
                        {
                            writer.Write(allGamers.Count);
                            foreach (NetworkGamer gamer in allGamers)
                            {
                                writer.Write(gamer.Id);
                                writer.Write(gamer.Gamertag);
                                writer.Write(gamer.Port);
                            }
                        });
                    }
                    break;
                case Message.Gamers:
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        int id = reader.ReadInt32();
                        string gamertag = reader.ReadString();
                        int gamerPort = reader.ReadInt32();
                        if (!allGamers.Any(gamer => gamer.Id == id))
                        {
                            Add(id, gamertag, gamerPort);
                        }
                    }
                    break;
                case Message.Data:
                    int senderId = reader.ReadInt32();
                    NetworkGamer sender = allGamers.Find(gamer => gamer.Id == senderId);
                    byte[] packet = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                    if (sender != null)
                    {
                        foreach (LocalNetworkGamer gamer in LocalGamers)
                        {
                            gamer.Received.Enqueue((sender, packet));
                        }
                    }
                    break;
                case Message.Ping:
                    Send(socket, from, Message.Pong, writer => writer.Write(reader.ReadInt64()));
                    break;
                case Message.Pong:
                    TimeSpan roundtrip = Stopwatch.GetElapsedTime(reader.ReadInt64());
                    foreach (NetworkGamer gamer in allGamers.Where(gamer => gamer.Port == from))
                    {
                        gamer.RoundtripTime = roundtrip;
                    }
                    break;
                case Message.Leave:
                    allGamers.RemoveAll(gamer => gamer.Port == from);
                    break;
            }
        }

        private void Add(int id, string gamertag, int gamerPort)
        {
            NetworkGamer gamer = gamerPort == port ? new LocalNetworkGamer(this, id, gamertag, port) : new NetworkGamer(id, gamertag, gamerPort);
            allGamers.Add(gamer);
            joined.Enqueue(gamer);
        }

        // Asks the host port for a session with room and collects the answers for about a second.
        private static AvailableNetworkSessionCollection Find(int maxLocalGamers)
        {
            List<AvailableNetworkSession> sessions = new List<AvailableNetworkSession>();
            using (NetworkSession finder = new NetworkSession(0, 0))
            {
                Send(finder.socket, HostPort, Message.Find);
                Thread.Sleep(FindTime);
                // Only a host sends to a finder, and only its answer Found.
                while (finder.socket.Available > 0)
                {
                    finder.socket.Receive(new byte[1]);
                    sessions.Add(new AvailableNetworkSession(maxLocalGamers));
                }
            }
            return new AvailableNetworkSessionCollection(sessions);
        }

        private static string[] SignedInGamertags(int maxLocalGamers)
        {
            return Gamer.SignedInGamers.Take(maxLocalGamers).Select(gamer => gamer.Gamertag).ToArray();
        }

        private static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            Task<T> task = Task.Factory.StartNew(state => work(), asyncState);
            task.ContinueWith(done => callback(done));
            return task;
        }

        private static void Send(Socket socket, int port, Message message, Action<BinaryWriter> write = null)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)message);
            write?.Invoke(writer);
            socket.SendTo(stream.GetBuffer(), 0, (int)stream.Length, SocketFlags.None, new IPEndPoint(IPAddress.Loopback, port));
        }
    }
}

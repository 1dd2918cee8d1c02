// Stand-in for Facepunch.Steamworks' networking sockets (the Steam relay network): connections between
// SteamIds on virtual ports, carried over loopback UDP (127.0.0.1 only). A listening socket writes its
// UDP port to <STEAM_STANDIN_DIR>/relay/<steamId>-<virtualPort>.port, where a connecting side finds it.
// As with Steam, a receive thread only queues: state changes and messages reach the callbacks from
// Receive(n), on the caller's thread and on a later call than the one that caused them.
// Wire (one UDP datagram each): 'C' connect (u32 id, u64 SteamId), 'A' accepted, 'M' message,
// 'X' closed (i32 reason), 'P' keep-alive.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamNetworkingUtils
    {
        // Milliseconds; 0 or less means Steam's default of 10 s. ConnectionTimeout bounds a connect that
        // is not accepted, Timeout the silence of a connected peer.
        public static int ConnectionTimeout { get; set; }
        public static int Timeout { get; set; }
        internal static int ConnectMs => ConnectionTimeout > 0 ? ConnectionTimeout : 10_000;
        internal static int IdleMs => Timeout > 0 ? Timeout : 10_000;
    }

    public static class SteamNetworkingSockets
    {
        public static T CreateRelaySocket<T>(int virtualport = 0) where T : SocketManager, new()
        {
            if (!SteamClient.IsValid) throw new InvalidOperationException("Steam is not initialised");
            var t = new T();
            t.Listen(virtualport);
            return t;
        }

        public static T ConnectRelay<T>(SteamId serverId, int virtualport = 0) where T : ConnectionManager, new()
        {
            if (!SteamClient.IsValid) throw new InvalidOperationException("Steam is not initialised");
            var t = new T();
            t.Start(serverId, virtualport);
            return t;
        }
    }

    // One end of a connection; Connection.Id is its handle in this process.
    internal sealed class Conn
    {
        private static int _nextId;
        internal static readonly ConcurrentDictionary<uint, Conn> All = new ConcurrentDictionary<uint, Conn>();

        public readonly uint Id = (uint)Interlocked.Increment(ref _nextId);
        public RelayEndpoint Owner;
        public IPEndPoint Remote;            // null on the connecting side: its socket is connected
        public ulong RemoteSteamId;
        public ConnectionState State = ConnectionState.Connecting;
        public NetConnectionEnd End;
        public int StartTick = Environment.TickCount, HeardTick = Environment.TickCount, SentTick;
        public long Sent, Received;

        public Conn() { All[Id] = this; }

        public ConnectionInfo Info => new ConnectionInfo { Identity = new NetIdentity { SteamId = RemoteSteamId }, State = State, EndReason = End };

        public bool Send(byte kind, byte[] body = null, int reason = 0)
        {
            var d = new byte[1 + (kind == (byte)'X' ? 4 : body?.Length ?? 0)];
            d[0] = kind;
            if (kind == (byte)'X') BitConverter.GetBytes(reason).CopyTo(d, 1);
            else body?.CopyTo(d, 1);
            try
            {
                if (Remote != null) Owner.Udp.Send(d, d.Length, Remote);
                else Owner.Udp.Send(d, d.Length);
                SentTick = Environment.TickCount;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    // What a listening socket and a connecting side share: the UDP socket, its receive thread and the
    // queue that Receive(n) drains.
    public abstract class RelayEndpoint
    {
        internal UdpClient Udp;
        private readonly ConcurrentQueue<(Action Run, bool Message)> _events = new ConcurrentQueue<(Action, bool)>();
        internal readonly object Sync = new object();
        private volatile bool _closed;

        internal void Open()
        {
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Udp.Client.ReceiveTimeout = 100;
            new Thread(Loop) { IsBackground = true, Name = "steam-standin relay" }.Start();
        }

        // A callback for a connection whose handle was freed meanwhile is not run.
        internal void Queue(Conn c, Action run, bool message = false) =>
            _events.Enqueue((() => { if (Conn.All.ContainsKey(c.Id)) run(); }, message));

        internal void Clear() { while (_events.TryDequeue(out _)) { } }

        // Runs the callbacks queued before this call, at most bufferSize messages; returns the messages run.
        // A state change that follows messages waits for the next call, as Steam reports it apart.
        public int Receive(int bufferSize = 32)
        {
            int pending = _events.Count, messages = 0;
            while (pending-- > 0 && _events.TryPeek(out var e) && (e.Message ? messages < bufferSize : messages == 0))
            {
                _events.TryDequeue(out e);
                if (e.Message) messages++;
                e.Run();
            }
            return messages;
        }

        private void Loop()
        {
            while (!_closed)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var d = Udp.Receive(ref from);
                    if (d.Length > 0) lock (Sync) Handle(from, d);
                }
                catch (SocketException) { }          // the receive timeout, or an unreachable peer port
                catch (ObjectDisposedException) { break; }
                try { lock (Sync) Tick(Environment.TickCount); }
                catch (ObjectDisposedException) { break; }
            }
        }

        internal abstract void Handle(IPEndPoint from, byte[] d);
        internal abstract void Tick(int now);
        internal abstract void Drop(Conn c);

        // A connected peer silent past Timeout is lost; a quiet one gets a keep-alive.
        internal bool Idle(Conn c, int now)
        {
            if (c.State != ConnectionState.Connected) return false;
            if (now - c.HeardTick > SteamNetworkingUtils.IdleMs) { Lost(c, ConnectionState.ProblemDetectedLocally, NetConnectionEnd.Remote_Timeout); return true; }
            if (now - c.SentTick > 1000) c.Send((byte)'P');
            return false;
        }

        internal void Lost(Conn c, ConnectionState state, NetConnectionEnd end)
        {
            c.State = state;
            c.End = end;
            Drop(c);
            var info = c.Info;
            Queue(c, () => Disconnected(c, info));
        }

        internal abstract void Disconnected(Conn c, ConnectionInfo info);

        internal void Message(Conn c, byte[] d)
        {
            c.HeardTick = Environment.TickCount;
            c.Received++;
            Queue(c, () =>
            {
                // The callback's buffer is native memory that lives for the callback only.
                IntPtr p = Marshal.AllocHGlobal(Math.Max(1, d.Length - 1));
                try
                {
                    Marshal.Copy(d, 1, p, d.Length - 1);
                    Delivered(c, p, d.Length - 1);
                }
                finally { Marshal.FreeHGlobal(p); }
            }, true);
        }

        internal abstract void Delivered(Conn c, IntPtr p, int size);

        internal void Shut()
        {
            _closed = true;
            try { Udp?.Close(); } catch (Exception) { }
        }

        internal static string PortFile(ulong steamId, int virtualPort) => Path.Combine(LobbyStore.Dir("relay"), steamId + "-" + virtualPort + ".port");
    }

    public class SocketManager : RelayEndpoint
    {
        private readonly Dictionary<string, Conn> _byEndpoint = new Dictionary<string, Conn>();
        private string _portFile, _portText;

        /// <summary>
        /// The base does nothing here, unlike Facepunch's base, which accepts the connection when
        /// no interface is set. A subclass must call Accept itself, or Tick drops the connection
        /// with Misc_Timeout once ConnectMs has passed.
        /// </summary>
        public virtual void OnConnecting(Connection connection, ConnectionInfo info) { }
        public virtual void OnConnected(Connection connection, ConnectionInfo info) { }
        // As with Steam, the base frees the connection's handle.
        public virtual void OnDisconnected(Connection connection, ConnectionInfo info) => connection.Close();
        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel) { }

        internal void Listen(int virtualPort)
        {
            Open();
            _portFile = PortFile(SteamClient.SteamId, virtualPort);
            _portText = ((IPEndPoint)Udp.Client.LocalEndPoint).Port.ToString();
            var tmp = _portFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, _portText);
            LobbyStore.Replace(tmp, _portFile);
        }

        internal override void Handle(IPEndPoint from, byte[] d)
        {
            var key = from.ToString();
            _byEndpoint.TryGetValue(key, out var c);
            if (c != null) c.HeardTick = Environment.TickCount;
            switch ((char)d[0])
            {
                case 'C':
                    if (c == null && d.Length >= 13)
                    {
                        c = new Conn { Owner = this, Remote = from, RemoteSteamId = BitConverter.ToUInt64(d, 5) };
                        _byEndpoint[key] = c;
                        var info = c.Info;
                        Queue(c, () => OnConnecting(new Connection { Id = c.Id }, info));
                    }
                    else if (c != null && c.State == ConnectionState.Connected) c.Send((byte)'A');   // our accept was lost
                    break;
                case 'M':
                    if (c != null && c.State == ConnectionState.Connected) Message(c, d);
                    else if (c == null) Udp.Send(new byte[5] { (byte)'X', 0, 0, 0, 0 }, 5, from);   // no such connection
                    break;
                case 'X':
                    if (c != null) Lost(c, ConnectionState.ClosedByPeer, (NetConnectionEnd)BitConverter.ToInt32(d, 1));
                    break;
            }
        }

        internal override void Tick(int now)
        {
            foreach (var c in new List<Conn>(_byEndpoint.Values))
            {
                if (Idle(c, now)) continue;
                if (c.State == ConnectionState.Connecting && now - c.StartTick > SteamNetworkingUtils.ConnectMs)
                    Lost(c, ConnectionState.ProblemDetectedLocally, NetConnectionEnd.Misc_Timeout);
            }
        }

        internal override void Drop(Conn c) => _byEndpoint.Remove(c.Remote.ToString());
        internal override void Disconnected(Conn c, ConnectionInfo info) => OnDisconnected(new Connection { Id = c.Id }, info);
        /// <summary>
        /// In this stub, recvTime is Environment.TickCount in milliseconds and channel is always 0.
        /// Steam gives its own receive timestamp in microseconds and the message's real channel.
        /// </summary>
        internal override void Delivered(Conn c, IntPtr p, int size) =>
            OnMessage(new Connection { Id = c.Id }, new NetIdentity { SteamId = c.RemoteSteamId }, p, size, c.Received, Environment.TickCount, 0);

        internal void Accepted(Conn c)
        {
            c.State = ConnectionState.Connected;
            c.Send((byte)'A');
            var info = c.Info;
            Queue(c, () => OnConnected(new Connection { Id = c.Id }, info));
        }

        // Closes every connection (telling the peers) and stops listening.
        public bool Close()
        {
            lock (Sync)
            {
                foreach (var c in _byEndpoint.Values) { c.Send((byte)'X', null, (int)NetConnectionEnd.App_Generic); Conn.All.TryRemove(c.Id, out _); }
                _byEndpoint.Clear();
            }
            Clear();
            Shut();
            try { if (File.ReadAllText(_portFile) == _portText) File.Delete(_portFile); } catch (Exception) { }
            return true;
        }
    }

    public class ConnectionManager : RelayEndpoint
    {
        private Conn _c;
        private int _virtualPort;
        private int _helloTick;

        public bool Connected { get; protected set; }
        public Connection Connection { get; internal set; }
        public virtual void OnConnecting(ConnectionInfo info) { }
        public virtual void OnConnected(ConnectionInfo info) { }
        public virtual void OnDisconnected(ConnectionInfo info) { }
        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel) { }

        internal void Start(SteamId server, int virtualPort)
        {
            Open();
            _virtualPort = virtualPort;
            _c = new Conn { Owner = this, RemoteSteamId = server };
            Connection = new Connection { Id = _c.Id };
            var info = _c.Info;
            Queue(_c, () => OnConnecting(info));
            lock (Sync) Hello(Environment.TickCount);
        }

        // (Re)sends the connect every 250 ms while the listener's port file is there to be found.
        private void Hello(int now)
        {
            if (now - _helloTick < 250 && _helloTick != 0) return;
            _helloTick = now;
            try
            {
                if (!int.TryParse(File.ReadAllText(PortFile(_c.RemoteSteamId, _virtualPort)), out var port)) return;
                Udp.Connect(IPAddress.Loopback, port);
            }
            catch (Exception) { return; }
            var body = new byte[12];
            BitConverter.GetBytes(_c.Id).CopyTo(body, 0);
            BitConverter.GetBytes(SteamClient.SteamId.Value).CopyTo(body, 4);
            _c.Send((byte)'C', body);
        }

        internal override void Handle(IPEndPoint from, byte[] d)
        {
            var c = _c;
            if (c.State != ConnectionState.Connecting && c.State != ConnectionState.Connected) return;
            c.HeardTick = Environment.TickCount;
            switch ((char)d[0])
            {
                case 'A':
                    if (c.State != ConnectionState.Connecting) break;
                    c.State = ConnectionState.Connected;
                    var info = c.Info;
                    Queue(c, () => { Connected = true; OnConnected(info); });
                    break;
                case 'M':
                    if (c.State == ConnectionState.Connected) Message(c, d);
                    break;
                case 'X':
                    Lost(c, ConnectionState.ClosedByPeer, (NetConnectionEnd)BitConverter.ToInt32(d, 1));
                    break;
            }
        }

        internal override void Tick(int now)
        {
            var c = _c;
            if (Idle(c, now) || c.State != ConnectionState.Connecting) return;
            if (now - c.StartTick > SteamNetworkingUtils.ConnectMs) Lost(c, ConnectionState.ProblemDetectedLocally, NetConnectionEnd.Misc_Timeout);
            else Hello(now);
        }

        // A lost or closed connection ends the connecting side's socket and thread.
        internal override void Drop(Conn c) => Shut();
        internal override void Disconnected(Conn c, ConnectionInfo info) { Connected = false; OnDisconnected(info); }
        internal override void Delivered(Conn c, IntPtr p, int size) => OnMessage(p, size, c.Received, Environment.TickCount, 0);

        public void Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            Connection.Close(linger, reasonCode, debugString);
            Connected = false;
            Clear();
            Shut();
        }
    }

}

namespace Steamworks.Data
{
    public enum SendType { Unreliable = 0, NoNagle = 1, NoDelay = 4, Reliable = 8 }
    public enum ConnectionState { None = 0, Connecting = 1, FindingRoute = 2, Connected = 3, ClosedByPeer = 4, ProblemDetectedLocally = 5 }
    public enum NetConnectionEnd { Invalid = 0, App_Generic = 1000, Remote_Timeout = 4001, Misc_Timeout = 5003 }

    public struct NetIdentity { public SteamId SteamId; }

    public struct ConnectionInfo
    {
        public NetIdentity Identity;
        public ConnectionState State;
        public NetConnectionEnd EndReason;
    }

    // A handle: the connection it names lives in the stand-in's table until Close.
    public struct Connection
    {
        public uint Id;

        private Conn Find() => Conn.All.TryGetValue(Id, out var c) ? c : null;

        // Accepts an incoming connection (listening side, while it is connecting).
        public Result Accept()
        {
            var c = Find();
            if (!(c?.Owner is SocketManager sm)) return Result.InvalidParam;
            lock (sm.Sync)
            {
                if (c.State != ConnectionState.Connecting) return Result.InvalidState;
                sm.Accepted(c);
            }
            return Result.OK;
        }

        // Closes the connection and frees the handle; the peer is told unless it closed first.
        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            if (!Conn.All.TryRemove(Id, out var c)) return false;
            lock (c.Owner.Sync)
            {
                if (c.State == ConnectionState.Connecting || c.State == ConnectionState.Connected)
                {
                    c.Send((byte)'X', null, reasonCode != 0 ? reasonCode : (int)NetConnectionEnd.App_Generic);
                    c.State = ConnectionState.None;
                    c.Owner.Drop(c);
                }
            }
            return true;
        }

        /// <summary>
        /// This stub ignores sendType and laneIndex, and each message goes out as a single loopback
        /// UDP datagram. So Reliable gives none of Steam's retransmission or ordering. Data over
        /// 60,000 bytes is refused with InvalidParam here, while Steam accepts messages of up to
        /// 512 KB.
        /// </summary>
        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable, ushort laneIndex = 0)
        {
            var c = Find();
            if (c == null || data == null) return Result.InvalidParam;
            if (data.Length > 60_000) return Result.InvalidParam;
            if (c.State != ConnectionState.Connected) return Result.NoConnection;
            c.Sent++;
            return c.Send((byte)'M', data) ? Result.OK : Result.Fail;
        }

        // Messages leave at SendMessage, so there is nothing held back to flush.
        public Result Flush() => Find() != null ? Result.OK : Result.InvalidParam;

        public string DetailedStatus()
        {
            var c = Find();
            if (c == null) return null;
            return new StringBuilder()
                .AppendLine("Connection " + Id + " with " + c.RemoteSteamId + ": " + c.State)
                .AppendLine("messages sent " + c.Sent + ", received " + c.Received)
                .Append("last heard " + (Environment.TickCount - c.HeardTick) + " ms ago").ToString();
        }
    }
}

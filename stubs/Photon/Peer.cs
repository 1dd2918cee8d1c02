// Stand-in for Photon (ExitGames.Client.Photon), outside code that can't be had here: the client peer and the
// base of its socket, written from what the project's socket (SteamSdrSocket) and its virtual server need. The
// peer speaks ENet framing: a 12-byte datagram header (peer id, crc flag, command count, sent time, challenge),
// commands with a 12-byte header (type, channel, flags, reserved, size, reliable sequence), acks, in-order
// reliable delivery, fragments, pings; its payloads are F3-framed Photon messages in Protocol16.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnOperationResponse(OperationResponse operationResponse);
        void OnStatusChanged(StatusCode statusCode);
        void OnEvent(EventData eventData);
    }

    /// <summary>How an operation goes out: reliable or not, on which channel.</summary>
    public struct SendOptions
    {
        public bool Reliability;
        public byte Channel;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    /// <summary>
    /// One connection of a PhotonPeer (a new one for each Connect): what its socket sees (ServerAddress,
    /// Listener, OnConnect) and the ENet client state. Socket threads only queue into it; everything else runs
    /// in Service, on the game's thread.
    /// </summary>
    public class PeerBase
    {
        private const byte CtAck = 1, CtConnect = 2, CtVerifyConnect = 3, CtDisconnect = 4, CtPing = 5,
            CtReliable = 6, CtUnreliable = 7, CtFragment = 8, CtUnsequenced = 11;
        private const byte ControlChannel = 255, Magic = 0xF3;
        private const int MaxDatagram = 1200, FragmentChunk = 1100, MaxFragments = 1024,
            ConnectRetryMs = 500, ResendMs = 300, PingIdleMs = 1000, TimeoutMs = 10000, DisconnectWaitMs = 300;

        internal enum Phase { Connecting, Verified, Connected, Disconnecting, Closed }

        private sealed class Command { public byte Type, Channel, Flags; public int Seq; public byte[] Body; }
        private sealed class Unacked { public byte[] Cmd; public int FirstSent, LastSent, Resends; }
        private sealed class Assembly { public byte[] Buffer; public bool[] Have; public int Received; }

        public string ServerAddress;
        public IPhotonPeerListener Listener => _owner.Listener;
        public DebugLevel DebugOut => _owner.DebugOut;

        private readonly PhotonPeer _owner;
        internal IPhotonSocket Socket;
        internal Phase State = Phase.Connecting;
        internal int PeerId = 0xFFFF;

        private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
        private readonly ConcurrentQueue<StatusCode> _failures = new ConcurrentQueue<StatusCode>();
        private readonly ConcurrentQueue<KeyValuePair<DebugLevel, string>> _debug = new ConcurrentQueue<KeyValuePair<DebugLevel, string>>();
        private volatile bool _transportUp;
        private readonly int _challenge = new Random().Next(1, int.MaxValue);
        private int _connectSentAt, _lastReceive, _lastSend, _disconnectAt;
        private bool _connectSent;
        private StatusCode? _closing;

        private readonly Dictionary<byte, int> _outSeq = new Dictionary<byte, int>(), _outUnreliableSeq = new Dictionary<byte, int>(),
            _inNext = new Dictionary<byte, int>(), _inUnreliableSeq = new Dictionary<byte, int>();
        private readonly Dictionary<long, Unacked> _unacked = new Dictionary<long, Unacked>();
        private readonly Dictionary<long, Command> _held = new Dictionary<long, Command>();
        private readonly Dictionary<long, Assembly> _assemblies = new Dictionary<long, Assembly>();
        private readonly List<byte[]> _outgoing = new List<byte[]>();

        internal PeerBase(PhotonPeer owner, string serverAddress) { _owner = owner; ServerAddress = serverAddress; }

        private static int Now => Environment.TickCount;
        private static long Key(byte channel, int seq) => ((long)channel << 32) | (uint)seq;

        /// <summary>The socket's transport is up (any thread): CT_CONNECT goes out from the next Service.</summary>
        public void OnConnect() { _transportUp = true; }

        internal void Received(byte[] datagram) { if (State != Phase.Closed) _inbox.Enqueue(datagram); }
        internal void Failed(StatusCode code) { if (State != Phase.Closed) _failures.Enqueue(code); }
        internal void EnqueueDebug(DebugLevel level, string message) { if (level <= DebugOut) _debug.Enqueue(new KeyValuePair<DebugLevel, string>(level, message)); }

        // ---------------- the frame ----------------

        internal void Service()
        {
            while (_debug.TryDequeue(out var line)) Listener?.DebugReturn(line.Key, line.Value);
            if (State == Phase.Closed) return;
            if (_failures.TryDequeue(out StatusCode failure)) { Close(failure); return; }
            while (State != Phase.Closed && _closing == null && _inbox.TryDequeue(out byte[] datagram)) Receive(datagram);
            if (_closing != null) { Close(_closing.Value); return; }
            if (State == Phase.Closed) return;

            int now = Now;
            if (State == Phase.Connecting && _transportUp && (!_connectSent || now - _connectSentAt >= ConnectRetryMs))
            {
                if (!_connectSent) _lastReceive = now;
                _connectSent = true;
                _connectSentAt = now;
                _outgoing.Add(Header(CtConnect, ControlChannel, 1, 12, 1));
            }
            foreach (Unacked u in _unacked.Values)
            {
                if (now - u.FirstSent > TimeoutMs) { Close(StatusCode.TimeoutDisconnect); return; }
                if (now - u.LastSent >= ResendMs << Math.Min(u.Resends, 3)) { u.LastSent = now; u.Resends++; _outgoing.Add(u.Cmd); }
            }
            if (_connectSent && State != Phase.Disconnecting && now - _lastReceive > TimeoutMs)
            {
                Close(State == Phase.Connected ? StatusCode.TimeoutDisconnect : StatusCode.ExceptionOnConnect);
                return;
            }
            if (State == Phase.Connected && _outgoing.Count == 0 && now - _lastSend >= PingIdleMs)
                _outgoing.Add(Header(CtPing, ControlChannel, 0, 12, 0));
            Flush();
            if (State == Phase.Disconnecting && (_unacked.Count == 0 || now - _disconnectAt >= DisconnectWaitMs))
                Close(StatusCode.Disconnect);
        }

        /// <summary>Sends CT_DISCONNECT (acked by the server) and closes once it's acked or after a short wait.</summary>
        internal void Disconnect()
        {
            if (State == Phase.Closed || State == Phase.Disconnecting) return;
            if (State == Phase.Connecting) { _closing = StatusCode.Disconnect; return; }
            State = Phase.Disconnecting;
            _disconnectAt = Now;
            _unacked.Clear();
            byte[] cmd = Header(CtDisconnect, ControlChannel, 1, 12, NextSeq(ControlChannel));
            Track(ControlChannel, cmd);
            _outgoing.Add(cmd);
            Flush();
        }

        private void Close(StatusCode code)
        {
            if (State == Phase.Closed) return;
            State = Phase.Closed;
            try { Socket?.Disconnect(); }
            catch (Exception e) { Listener?.DebugReturn(DebugLevel.WARNING, "socket disconnect failed: " + e.Message); }
            _owner.ConnectionClosed(this, code);
        }

        // ---------------- sending ----------------

        internal bool SendMessage(byte[] payload, SendOptions options)
        {
            if (State != Phase.Connected) return false;
            byte ch = options.Channel;
            if (!options.Reliability)
            {
                int useq = _outUnreliableSeq.TryGetValue(ch, out int u) ? u + 1 : 1;
                _outUnreliableSeq[ch] = useq;
                byte[] cmd = Header(CtUnreliable, ch, 0, 16 + payload.Length, (_outSeq.TryGetValue(ch, out int r) ? r : 1) - 1);
                WriteInt(cmd, 12, useq);
                Buffer.BlockCopy(payload, 0, cmd, 16, payload.Length);
                _outgoing.Add(cmd);
                return true;
            }
            QueueReliable(ch, payload);
            return true;
        }

        private void QueueReliable(byte ch, byte[] payload)
        {
            if (payload.Length <= FragmentChunk)
            {
                byte[] cmd = Header(CtReliable, ch, 1, 12 + payload.Length, NextSeq(ch));
                Buffer.BlockCopy(payload, 0, cmd, 12, payload.Length);
                Track(ch, cmd);
                _outgoing.Add(cmd);
                return;
            }
            int count = (payload.Length + FragmentChunk - 1) / FragmentChunk;
            int start = _outSeq.TryGetValue(ch, out int s) ? s : 1;
            for (int i = 0; i < count; i++)
            {
                int offset = i * FragmentChunk, take = Math.Min(FragmentChunk, payload.Length - offset);
                byte[] cmd = Header(CtFragment, ch, 1, 32 + take, NextSeq(ch));
                WriteInt(cmd, 12, start);
                WriteInt(cmd, 16, count);
                WriteInt(cmd, 20, i);
                WriteInt(cmd, 24, payload.Length);
                WriteInt(cmd, 28, offset);
                Buffer.BlockCopy(payload, offset, cmd, 32, take);
                Track(ch, cmd);
                _outgoing.Add(cmd);
            }
        }

        private int NextSeq(byte ch)
        {
            int seq = _outSeq.TryGetValue(ch, out int s) ? s : 1;
            _outSeq[ch] = seq + 1;
            return seq;
        }

        private void Track(byte ch, byte[] cmd)
        {
            int now = Now;
            _unacked[Key(ch, ReadInt(cmd, 8))] = new Unacked { Cmd = cmd, FirstSent = now, LastSent = now };
        }

        private static byte[] Header(byte type, byte channel, byte flags, int size, int seq)
        {
            var b = new byte[size];
            b[0] = type; b[1] = channel; b[2] = flags; b[3] = 4;
            WriteInt(b, 4, size);
            WriteInt(b, 8, seq);
            return b;
        }

        /// <summary>Packs the queued commands into datagrams of at most MaxDatagram bytes and hands them to the socket.</summary>
        private void Flush()
        {
            if (_outgoing.Count == 0) return;
            int i = 0;
            while (i < _outgoing.Count)
            {
                int size = 12, n = 0;
                while (i + n < _outgoing.Count && n < 255 && (n == 0 || size + _outgoing[i + n].Length <= MaxDatagram))
                    size += _outgoing[i + n++].Length;
                var dg = new byte[size];
                dg[0] = (byte)(PeerId >> 8); dg[1] = (byte)PeerId; dg[2] = 0; dg[3] = (byte)n;
                WriteInt(dg, 4, Now & int.MaxValue);
                WriteInt(dg, 8, _challenge);
                int off = 12;
                for (int k = 0; k < n; k++) { byte[] c = _outgoing[i + k]; Buffer.BlockCopy(c, 0, dg, off, c.Length); off += c.Length; }
                i += n;
                try
                {
                    PhotonSocketError r = Socket.Send(dg, dg.Length);
                    if (r != PhotonSocketError.Success && DebugLevel.ALL <= DebugOut) Listener?.DebugReturn(DebugLevel.ALL, "send: " + r);
                }
                catch (Exception e) { Listener?.DebugReturn(DebugLevel.ERROR, "send failed: " + e.Message); }
            }
            _outgoing.Clear();
            _lastSend = Now;
        }

        // ---------------- receiving ----------------

        /// <summary>Parses one datagram (dropped whole when it doesn't parse or carries another challenge), acks
        /// its reliable commands and handles them.</summary>
        private void Receive(byte[] dg)
        {
            if (dg.Length < 12 || ReadInt(dg, 8) != _challenge) return;
            int sentTime = ReadInt(dg, 4), count = dg[3], off = 12;
            var commands = new List<Command>(count);
            for (int i = 0; i < count; i++)
            {
                if (off + 12 > dg.Length) return;
                int size = ReadInt(dg, off + 4);
                if (size < 12 || size > dg.Length - off) return;
                var cmd = new Command { Type = dg[off], Channel = dg[off + 1], Flags = dg[off + 2], Seq = ReadInt(dg, off + 8), Body = new byte[size - 12] };
                Buffer.BlockCopy(dg, off + 12, cmd.Body, 0, cmd.Body.Length);
                commands.Add(cmd);
                off += size;
            }
            if (off != dg.Length) return;
            _lastReceive = Now;
            foreach (Command cmd in commands)
            {
                if (State == Phase.Closed || _closing != null) return;
                if ((cmd.Flags & 1) != 0)
                {
                    byte[] ack = Header(CtAck, cmd.Channel, 0, 20, 0);
                    WriteInt(ack, 12, cmd.Seq);
                    WriteInt(ack, 16, sentTime);
                    _outgoing.Add(ack);
                }
                switch (cmd.Type)
                {
                    case CtAck:
                        if (cmd.Body.Length >= 4) _unacked.Remove(Key(cmd.Channel, ReadInt(cmd.Body, 0)));
                        break;
                    case CtVerifyConnect:
                        if (State != Phase.Connecting) break;
                        PeerId = (dg[0] << 8) | dg[1];
                        State = Phase.Verified;
                        QueueReliable(0, new byte[] { Magic, 0 });
                        break;
                    case CtDisconnect:
                        _closing = StatusCode.DisconnectByServerLogic;
                        break;
                    case CtReliable:
                    case CtFragment:
                        Hold(cmd);
                        break;
                    case CtUnreliable:
                        if (cmd.Body.Length < 4) break;
                        int useq = ReadInt(cmd.Body, 0);
                        if (_inUnreliableSeq.TryGetValue(cmd.Channel, out int last) && useq <= last) break;
                        _inUnreliableSeq[cmd.Channel] = useq;
                        Deliver(cmd.Body, 4);
                        break;
                    case CtUnsequenced:
                        if (cmd.Body.Length >= 4) Deliver(cmd.Body, 4);
                        break;
                }
            }
        }

        /// <summary>Reliable commands and fragments take their place in the channel's sequence; what is next in
        /// line is handed on in order, each once.</summary>
        private void Hold(Command cmd)
        {
            int next = _inNext.TryGetValue(cmd.Channel, out int n) ? n : 1;
            if (cmd.Seq < next || _held.ContainsKey(Key(cmd.Channel, cmd.Seq))) return;
            _held[Key(cmd.Channel, cmd.Seq)] = cmd;
            while (_closing == null && State != Phase.Closed && _held.TryGetValue(Key(cmd.Channel, next), out Command c))
            {
                _held.Remove(Key(cmd.Channel, next));
                _inNext[cmd.Channel] = ++next;
                if (c.Type == CtReliable) Deliver(c.Body, 0);
                else Fragment(c);
            }
        }

        private void Fragment(Command c)
        {
            byte[] b = c.Body;
            if (b.Length < 20) return;
            int start = ReadInt(b, 0), count = ReadInt(b, 4), number = ReadInt(b, 8), total = ReadInt(b, 12), offset = ReadInt(b, 16);
            int length = b.Length - 20;
            if (count <= 0 || count > MaxFragments || number < 0 || number >= count || total <= 0 || total > MaxFragments * FragmentChunk
                || offset < 0 || offset > total - length) return;
            long key = Key(c.Channel, start);
            if (!_assemblies.TryGetValue(key, out Assembly a) || a.Buffer.Length != total || a.Have.Length != count)
                _assemblies[key] = a = new Assembly { Buffer = new byte[total], Have = new bool[count] };
            if (a.Have[number]) return;
            a.Have[number] = true;
            Buffer.BlockCopy(b, 20, a.Buffer, offset, length);
            if (++a.Received < count) return;
            _assemblies.Remove(key);
            Deliver(a.Buffer, 0);
        }

        /// <summary>One F3 message: InitResponse (connected), an operation response or an event.</summary>
        private void Deliver(byte[] data, int at)
        {
            if (data.Length - at < 2 || data[at] != Magic) return;
            byte kind = data[at + 1];
            try
            {
                var stream = new StreamBuffer(data) { Position = at + 2 };
                switch (kind)
                {
                    case 1:
                        if (State != Phase.Verified) return;
                        State = Phase.Connected;
                        Listener?.OnStatusChanged(StatusCode.Connect);
                        return;
                    case 3:
                        if (State == Phase.Connected) Listener?.OnOperationResponse(_owner.Protocol.DeserializeOperationResponse(stream, IProtocol.DeserializationFlags.None));
                        return;
                    case 4:
                        if (State == Phase.Connected) Listener?.OnEvent(_owner.Protocol.DeserializeEventData(stream, null, IProtocol.DeserializationFlags.None));
                        return;
                    // Message types other than 1, 3 and 4 are only logged here. Photon also
                    // dispatches internal operation responses and plain messages.
                    default:
                        if (DebugLevel.INFO <= DebugOut) Listener?.DebugReturn(DebugLevel.INFO, $"message type 0x{kind:X2} ({data.Length - at}B) ignored");
                        return;
                }
            }
            catch (Exception e)
            {
                Listener?.DebugReturn(DebugLevel.ERROR, $"message type 0x{kind:X2} failed: {e}");
            }
        }

        private static int ReadInt(byte[] b, int off) => (b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3];
        private static void WriteInt(byte[] b, int off, int v) { b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16); b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v; }
    }

    /// <summary>Base of a peer's transport. The peer makes it with its PeerBase, sets the address and calls
    /// Connect; the socket calls OnConnect when its transport is up and hands what arrives to
    /// HandleReceivedDatagram (any thread).</summary>
    public abstract class IPhotonSocket
    {
        protected internal PeerBase peerBase;
        protected IPhotonPeerListener Listener => peerBase.Listener;
        public PhotonSocketState State { get; protected set; }
        public int SocketErrorCode { get; protected set; }
        public string ServerAddress => peerBase.ServerAddress;

        protected IPhotonSocket(PeerBase peerBase) { this.peerBase = peerBase ?? throw new ArgumentNullException(nameof(peerBase)); }

        public abstract bool Connect();
        public abstract bool Disconnect();
        public abstract PhotonSocketError Send(byte[] data, int length);
        public abstract PhotonSocketError Receive(out byte[] data);

        /// <summary>Queued for the peer's next Service; the buffer is copied (the caller may reuse it).</summary>
        public void HandleReceivedDatagram(byte[] inBuffer, int length, bool willBeReused)
        {
            var copy = new byte[length];
            Buffer.BlockCopy(inBuffer, 0, copy, 0, length);
            peerBase.Received(copy);
        }

        /// <summary>The transport failed: the peer closes and reports the status to its listener on its next Service.</summary>
        public void HandleException(StatusCode statusCode) { peerBase.Failed(statusCode); }

        protected bool ReportDebugOfLevel(DebugLevel levelOfMessage) => levelOfMessage <= peerBase.DebugOut;
        protected void EnqueueDebugReturn(DebugLevel debugLevel, string message) { peerBase.EnqueueDebug(debugLevel, message); }
    }

    /// <summary>A client peer: connects through the socket type configured for its protocol, sends operations,
    /// and in Service dispatches what came in to its listener.</summary>
    public class PhotonPeer
    {
        public Dictionary<ConnectionProtocol, Type> SocketImplementationConfig = new Dictionary<ConnectionProtocol, Type>();
        public ConnectionProtocol TransportProtocol { get; set; }
        public IPhotonPeerListener Listener { get; set; }
        public DebugLevel DebugOut { get; set; } = DebugLevel.ERROR;
        public SerializationProtocol SerializationProtocolType { get; set; }

        private PeerBase _connection;

        public PhotonPeer(ConnectionProtocol protocolType = ConnectionProtocol.Udp) { TransportProtocol = protocolType; }
        public PhotonPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType) : this(protocolType) { Listener = listener; }

        internal IProtocol Protocol => SerializationProtocolType == SerializationProtocol.GpBinaryV18 ? new Protocol18() : new Protocol16();
        public string ServerAddress => _connection?.ServerAddress;
        public int PeerID => _connection?.PeerId ?? -1;
        public bool IsConnected => _connection?.State == PeerBase.Phase.Connected;
        public bool IsConnecting => _connection != null && _connection.State != PeerBase.Phase.Connected;

        /// <summary>
        /// appId is ignored in this stub. Once the server verifies the connection, the peer's init
        /// message is only the bytes F3 0. Photon, by contrast, writes the application id into the
        /// init request it sends on connect.
        /// </summary>
        public virtual bool Connect(string serverAddress, string appId)
        {
            if (_connection != null)
            {
                Listener?.DebugReturn(DebugLevel.ERROR, $"Connect({serverAddress}) while a connection to {_connection.ServerAddress} is open");
                return false;
            }
            if (!SocketImplementationConfig.TryGetValue(TransportProtocol, out Type type) || type == null)
            {
                Listener?.DebugReturn(DebugLevel.ERROR, $"no socket implementation configured for {TransportProtocol}");
                return false;
            }
            var connection = new PeerBase(this, serverAddress);
            try
            {
                connection.Socket = (IPhotonSocket)Activator.CreateInstance(type, connection);
                _connection = connection;
                if (connection.Socket.Connect()) return true;
            }
            catch (Exception e)
            {
                Listener?.DebugReturn(DebugLevel.ERROR, $"socket {type.Name} failed to connect to {serverAddress}: {e}");
            }
            if (_connection == connection) _connection = null;
            return false;
        }

        public virtual void Disconnect() { _connection?.Disconnect(); }

        public virtual void Service() { _connection?.Service(); }

        public virtual bool SendOperation(byte operationCode, Dictionary<byte, object> operationParameters, SendOptions sendOptions)
        {
            if (!IsConnected) return false;
            var stream = new StreamBuffer(64);
            stream.WriteByte(0xF3);
            stream.WriteByte(2);
            Protocol.SerializeOperationRequest(stream, new OperationRequest { OperationCode = operationCode, Parameters = operationParameters ?? new Dictionary<byte, object>() }, false);
            return _connection.SendMessage(stream.ToArray(), sendOptions);
        }

        internal void ConnectionClosed(PeerBase connection, StatusCode code)
        {
            if (_connection != connection) return;
            _connection = null;
            Listener?.OnStatusChanged(code);
        }
    }
}

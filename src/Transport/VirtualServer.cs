/*
 * Emulates a Photon server inside the process. HandleClientDatagram parses each ENet datagram,
 * finds or creates a ClientSession keyed by its source key, acknowledges reliable commands and
 * orders them per channel through ChannelRx and FragmentAssembly. It then hands each F3 payload to
 * HandlePayload, which dispatches operations to the join, property, event and leave handlers.
 * Replies go into a per-datagram command list, while events for any session are held in
 * _pendingOutgoing and flushed once the datagram is done. PumpSessions must be called
 * periodically: it evicts silent, never-joined and stalled sessions, removes empty rooms, and
 * drives voice reporting, server pings and retransmission, all over static state guarded by one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Steamworks;
using Steamworks.Data;

namespace RepoSteamTransport.Transport;

/// <summary>
/// In-process virtual Photon server. Accepts ENet datagrams from Photon clients
/// over the Steam tunnel, keeps per-client sessions, rooms and actors, answers
/// operations and relays events (including voice), caches events for late
/// joiners and handles reliable ordering, fragmentation and retransmission.
/// </summary>
public static class VirtualServer
{
    // ------------------------------------------------------------------
    // Photon protocol constants
    // ------------------------------------------------------------------

    /// <summary>Photon message envelope marker (op layer, NOT ENet).</summary>
    private const byte MsgMagic = 0xF3;
    /// <summary>F3 byte2 = 0: Init request.</summary>
    private const byte MsgInit = 0x00;
    /// <summary>
    /// The init response is just the two-byte header F3 01 with no body, built in HandlePayload.
    /// </summary>
    private const byte MsgInitResponse = 0x01;
    /// <summary>F3 byte2 = 2: OperationRequest.</summary>
    private const byte MsgOperation = 0x02;
    /// <summary>F3 byte2 = 3: OperationResponse.</summary>
    private const byte MsgOperationResponse = 0x03;
    /// <summary>F3 byte2 = 4: EventData.</summary>
    private const byte MsgEvent = 0x04;
    /// <summary>F3 byte2 = 6: internal operation request (key exchange, ping).</summary>
    private const byte MsgInternalOperationRequest = 0x06;
    /// <summary>F3 byte2 = 7: internal operation response.</summary>
    private const byte MsgInternalOperationResponse = 0x07;
    /// <summary>F3 byte2 += 128 for encrypted payload</summary>
    private const byte MsgEncryptedFlag = 0x80;

    // ENet command types handled by the server
    private const byte CmdAcknowledge = 1;
    /// <summary>
    /// A connect starts or restarts a session and is answered with a verify-connect datagram sent
    /// at once, outside the batched replies.
    /// </summary>
    private const byte CmdConnect = 2;
    private const byte CmdDisconnect = 4;
    private const byte CmdPing = 5;
    private const byte CmdSendReliable = 6;
    private const byte CmdSendUnreliable = 7;
    private const byte CmdFragment = 8;
    /// <summary>
    /// This command only moves the receive cursor of its channel past its own sequence; it carries
    /// nothing to dispatch.
    /// </summary>
    private const byte CmdSeqAdvance = 12;

    // Internal operation codes and their parameter keys
    private const byte InternalOpInitEncryption = 0;
    private const byte InternalOpPing = 1;
    private const byte InternalPkClientKey = 1;
    /// <summary>
    /// Client key, server key and client time all use parameter key 1; each is read or written
    /// within a different request or response.
    /// </summary>
    private const byte InternalPkServerKey = 1;
    private const byte InternalPkClientTime = 1;
    private const byte InternalPkServerTime = 2;
    /// <summary>Protocol16 type code for a null value (empty debug message).</summary>
    private const byte GpTypeNull = 42;

    // Operation codes
    private const byte OpJoinGame = 226;
    /// <summary>
    /// Join, join-random and create share one code path in HandleOperation.
    /// </summary>
    private const byte OpJoinRandomGame = 225;
    private const byte OpCreateGame = 227;
    private const byte OpJoinLobby = 229;
    private const byte OpGetProperties = 251;
    private const byte OpRaiseEvent = 253;
    private const byte OpSetProperties = 252;
    private const byte OpLeave = 254;

    // Event codes the server must synthesize
    private const byte EvJoin = 255;
    private const byte EvLeave = 254;
    private const byte EvPropertiesChanged = 253;

    // Parameter keys seen on the wire
    private const byte PkGameId = 255;
    private const byte PkActorNr = 254;
    private const byte PkTargetActorNr = 253;
    private const byte PkActors = 252;      // Int[] actor number list
    private const byte PkProperties = 251;
    private const byte PkBroadcast = 250;
    private const byte PkActorProperties = 249;
    private const byte PkGameProperties = 248;
    private const byte PkCache = 247;
    private const byte PkReceiverGroup = 246;
    private const byte PkData = 245;        // event payload
    private const byte PkEvCode = 244;
    private const byte PkExpectedValues = 231;
    private const byte PkAddress = 230;
    private const byte PkMasterClientId = 203;   // new master in the leave event
    /// <summary>
    /// Same value as PkGameId; the master phase reads the requested room under PkGameId, the
    /// game-server phase under PkRoomName, and the master-phase response writes the room name under
    /// it.
    /// </summary>
    private const byte PkRoomName = 255;

    /// <summary>Room-properties hashtable keys.</summary>
    private const byte RpMasterClientId = 248;
    private const byte RpIsOpen = 253;
    private const byte RpMaxPlayers = 255;

    /// <summary>EvCache: keep this event in the room cache.</summary>
    private const byte CacheAddedToRoomCache = 4;
    /// <summary>EvCache: keep for global replay (all players, incl. late joiners).</summary>
    private const byte CacheAddedToRoomCacheGlobal = 5;

    /// <summary>Return code of a rejected join.</summary>
    private const short ReturnCodeJoinRejected = 32767;
    /// <summary>Return code of a SetProperties whose expected values did not match.</summary>
    private const short ReturnCodePropertiesConflict = 252;

    /// <summary>Per-room event cache bound (evicts the oldest non-critical event first).</summary>
    private const int MaxCachedEventsPerRoom = 256;
    /// <summary>Reorder buffer bound (count) per reliable channel.</summary>
    private const int MaxPendingReliable = 128;
    /// <summary>Number of fragments covered by one ENet fragment assembly.</summary>
    private const int MaxFragmentCount = 128;
    /// <summary>Largest reassembled ENet fragment payload we will allocate for one assembly.</summary>
    private const int MaxFragmentTotalBytes = 262144;
    /// <summary>Maximum incomplete fragment messages retained per reliable channel.</summary>
    private const int MaxPendingAssemblies = 32;
    /// <summary>An incomplete fragment-assembly on a reliable channel is dropped after this (leak guard).</summary>
    private const int FragmentTimeoutMs = 30000;
    /// <summary>
    /// A reliable channel that has been waiting for a missing command this long,
    /// while the peer has also been silent this long, gets the peer disconnected.
    /// </summary>
    private const int ChannelStallDisconnectMs = 10000;
    /// <summary>Base retransmit interval for unacknowledged reliable commands (doubles per resend, up to 8x).</summary>
    private const int RetransmitIntervalMs = 250;
    /// <summary>A peer silent this long with unacknowledged reliable commands is disconnected.</summary>
    private const int RetransmitGiveUpMs = 10000;
    /// <summary>Max commands per outgoing datagram.</summary>
    private const int MaxCommandsPerDatagram = 48;
    /// <summary>Outgoing datagram size cap.</summary>
    private const int MaxDatagramBytes = 1200;
    /// <summary>Outgoing reliable message above this is fragmented (ENet fragment command).</summary>
    private const int OutgoingFragmentThreshold = 1100;
    /// <summary>Empty rooms are removed by the pump after roughly 10 minutes.</summary>
    private const int EmptyRoomAfterMs = 600000;
    /// <summary>Hard cap on simultaneous sessions.</summary>
    private const int MaxSessions = 16;
    /// <summary>A session that never joined a game is evicted after this long.</summary>
    private const int PreJoinSessionLifetimeMs = 15000;
    /// <summary>Byte budget over all pending (out-of-order) reliable commands per channel.</summary>
    private const int PendingBytesBudget = 262144;
    /// <summary>Highest client channel accepted.</summary>
    private const int MaxClientChannel = 3;
    /// <summary>ENet control channel, accepted in addition to the client channels.</summary>
    private const int PhotonControlChannel = 255;
    public const int UdpInboxSoftCap = 256;
    public const int InboxDrainBudgetPerFrame = 128;

    /// <summary>
    /// Sessions are keyed by the transport source key string; its prefix (udp:, sdr: or loopback)
    /// decides how port and peer are parsed and how ghost sessions are matched.
    /// </summary>
    private static readonly Dictionary<string, ClientSession> Sessions = new();
    /// <summary>
    /// Rooms are keyed by name; a name ending in _voice_ marks a voice room throughout this class.
    /// </summary>
    private static readonly Dictionary<string, VRoom> Rooms = new();
    /// <summary>
    /// One lock for all shared state: sessions, rooms, actor lists, event caches, per-channel
    /// receive state and the unacknowledged-command maps.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Peer ids only increase for the life of the process and are not reused after a session is
    /// removed.
    /// </summary>
    private static int _nextPeerId = 1;
    /// <summary>
    /// Counts hex dumps of event 200 bodies so verbose logging stops after 40 of them; event 202
    /// dumps are not limited.
    /// </summary>
    private static int _evDumpCount;
    /// <summary>
    /// Protocol16 until Configure is called; HandlePayload, the event builders and
    /// QueueOperationResponse all use whichever instance is current.
    /// </summary>
    private static IProtocol _serializer = new Protocol16();
    /// <summary>
    /// Methods of the Diffie-Hellman provider type in the Photon assembly, resolved once in the
    /// static constructor and invoked by reflection on each session's Crypto object.
    /// </summary>
    private static readonly MethodInfo DhDerive;
    private static readonly MethodInfo DhDecrypt;
    private static readonly MethodInfo DhEncrypt;

    /// <summary>Set by SuspendTimersOneCycle: the next pump skips all timer-based evictions.</summary>
    private static int _evictionSuspendCycles;

    /// <summary>Recently evicted source keys (tick of eviction); they may not rebind until the TTL passes.</summary>
    private static readonly Dictionary<string, int> EvictedSdrKeys = new();

    /// <summary>How long an evicted source key stays blocked from creating a new session.</summary>
    private const int EvictedKeyTtlMs = 10000;
    /// <summary>Cadence ticks of the pump-time checks (retransmit, server ping, voice silence).</summary>
    private static int _unackedRetransmitTick;
    private static int _serverPingTick;
    private static int _voiceCheckTick;
    /// <summary>
    /// Unknown-command rate limit: one log line per ENet command type
    /// per 30 s.
    /// </summary>
    private static readonly Dictionary<byte, int> UnknownCmdLastLogTick = new();
    /// <summary>
    /// Total of unknown commands over all types, shown as the occurrence number in the log line
    /// even while lines are being suppressed.
    /// </summary>
    private static long UnknownCmdTotal;
    /// <summary>Parse-error/limit dumps: at most one per key per 5 s.</summary>
    private static readonly Dictionary<string, int> ParseLogLastTick = new();
    /// <summary>
    /// Separate tables keep join-rejection and session-limit messages from using up the parse-error
    /// slot of the same key.
    /// </summary>
    private static readonly Dictionary<string, int> RejectLogLastTick = new();
    private static readonly Dictionary<string, int> LimitLogLastTick = new();
    private const int LogRateIntervalMs = 5000;
    /// <summary>Voice frames are not echoed back to their sender.</summary>
    private const bool EchoVoiceFramesToSender = false;
    /// <summary>Commands held back while one incoming datagram is processed, flushed once per datagram.</summary>
    private static Dictionary<ClientSession, List<byte[]>>? _pendingOutgoing;

    // Reliable receive state — PER CHANNEL. Each ENet channel keeps a separate
    // reliable sequence space and reorder buffer.
    private static ChannelRx GetRxChannel(ClientSession session, byte channel)
    {
        // Channels are created lazily on first use, so a new channel starts with NextExpectedSeq 1
        // and empty buffers.
        if (!session.RxChannels.TryGetValue(channel, out ChannelRx? rx))
        {
            rx = new ChannelRx();
            session.RxChannels[channel] = rx;
        }

        return rx;
    }

    // ------------------------------------------------------------------
    // Public entry points
    // ------------------------------------------------------------------

    static VirtualServer()
    {
        // The type is looked up by name in the assembly that holds PhotonPeer; with throwOnError
        // true a missing type fails type initialization, so the whole class fails early rather
        // than at the first key exchange.
        Type dh = typeof(PhotonPeer).Assembly.GetType(
            "Photon.SocketServer.Security.DiffieHellmanCryptoProvider", true)!;
        DhDerive = dh.GetMethod("DeriveSharedKey")!;
        DhDecrypt = dh.GetMethod("Decrypt", new[] { typeof(byte[]), typeof(int), typeof(int) })!;
        DhEncrypt = dh.GetMethod("Encrypt", new[] { typeof(byte[]), typeof(int), typeof(int) })!;
        // The cadence ticks start one interval in the past so the first PumpSessions call runs
        // every check at once: retransmit 250 ms back, ping 2000 ms back, voice 30000 ms back.
        _unackedRetransmitTick = Environment.TickCount - RetransmitIntervalMs;
        _serverPingTick = Environment.TickCount - 2000;
        _voiceCheckTick = Environment.TickCount - FragmentTimeoutMs;
    }

    /// <summary>
    /// Masks off the sign bit so timestamps written into datagram headers stay non-negative; a tick
    /// of -5 (0xFFFFFFFB) becomes 0x7FFFFFFB.
    /// </summary>
    private static int TimeInt => Environment.TickCount & int.MaxValue;

    private static object CreateDhProvider()
    {
        Type dh = typeof(PhotonPeer).Assembly.GetType(
            "Photon.SocketServer.Security.DiffieHellmanCryptoProvider", true)!;
        // A new provider instance per call; InitEncryption stores one per session, so keys are not
        // shared between sessions.
        return Activator.CreateInstance(dh)!;
    }

    private static byte[] GetPublicKey(object provider)
    {
        // Read by reflection because the provider type is only known at run time.
        return (byte[])provider.GetType().GetProperty("PublicKey")!.GetValue(provider)!;
    }

    /// <summary>
    /// Select the op-layer serializer to match the connecting peer's protocol.
    /// </summary>
    public static void Configure(SerializationProtocol protocol)
    {
        // Only GpBinaryV18 selects Protocol18; every other value falls back to Protocol16. The
        // choice is global and applies to every session, including those already connected.
        _serializer = protocol == SerializationProtocol.GpBinaryV18
            ? new Protocol18() : new Protocol16();
        if (Plugin.Verbose) Plugin.Log.LogInfo(
            $"[vserver] serializer = {protocol} ({_serializer.GetType().Name})");
    }
    /// <summary>
    /// Handle one ENet datagram from a client. <paramref name="sendToClient"/>
    /// must send a datagram back over the same channel.
    /// </summary>
    public static void HandleClientDatagram(string sourceKey, byte[] datagram, Action<byte[]> sendToClient, string? advertiseAddress = null)
    {
        // A datagram that fails to parse is dropped before any session lookup, so it neither
        // creates a session nor refreshes LastRecvTick.
        if (!EnetCodec.TryParseDatagram(datagram, out _, out int sentTime, out int challenge, out List<EnetCodec.IncomingCommand>? commands))
        {
            if (Plugin.Verbose && ConsumeLogSlot(ParseLogLastTick, sourceKey, LogRateIntervalMs))
                Plugin.Log.LogWarning($"[vserver:{sourceKey}] malformed datagram ({datagram?.Length ?? 0}B)");
            return;
        }

        int now = Environment.TickCount;
        ClientSession? session;
        lock (Lock)
        {
            if (!Sessions.TryGetValue(sourceKey, out session))
            {
                // A recently evicted peer may not bind straight back; it stays silent until the TTL passes.
                if (EvictedSdrKeys.TryGetValue(sourceKey, out int evictedAtTick))
                {
                    // Within the TTL every datagram from the key is dropped without reply; the
                    // first one after it removes the entry and creates a fresh session. Example:
                    // evicted at tick 1000, a datagram at 9000 is dropped and one at 12000 is
                    // accepted.
                    if (now - evictedAtTick <= EvictedKeyTtlMs)
                        return;

                    EvictedSdrKeys.Remove(sourceKey);
                }

                // The limit applies only to creating sessions; existing sessions keep working
                // while the table is full.
                if (Sessions.Count >= MaxSessions)
                {
                    if (Plugin.Verbose && ConsumeLogSlot(LimitLogLastTick, "session-limit", LogRateIntervalMs))
                        Plugin.Log.LogInfo($"[vserver:{sourceKey}] session limit reached ({MaxSessions}) - dropping datagram before session creation");
                    return;
                }

                // Port and peer stay at loopback and 7777, the master-phase port, whenever the key
                // does not parse.
                string peer = "loopback";
                int port = 7777;
                string[] tokens = sourceKey.Split(':');
                // Example: udp:7778:host:5000 splits into four tokens, giving port 7778 and peer
                // host; with fewer than four tokens the defaults remain.
                if (tokens[0] == "udp")
                {
                    // Format is "udp:<port>:<sender:port>".
                    if (tokens.Length >= 4)
                    {
                        port = int.TryParse(tokens[1], out int udpPort) ? udpPort : 7777;
                        peer = tokens[2];
                    }
                }
                else if (tokens.Length >= 2 && int.TryParse(tokens[tokens.Length - 1], out int legacyPort))
                {
                    port = legacyPort;
                    peer = tokens[0] switch { "loopback" => "loopback", "sdr" => tokens[1], _ => tokens.Length > 1 ? tokens[1] : "loopback" };
                }

                // SteamId comes from the SDR layer for this key; LobbyAuthAllows treats 0 as
                // unknown and lets the join through.
                session = new ClientSession
                {
                    SourceKey = sourceKey,
                    PeerId = _nextPeerId++,
                    CreationTick = Environment.TickCount,
                    Port = port,
                    Peer = peer,
                    SteamId = SdrFabric.GetRemotePeerSteamId(sourceKey),
                    Send = sendToClient,
                };
                Sessions[sourceKey] = session;
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{sourceKey}] new session, assigned peerId {session.PeerId}");
            }

            // Address and send callback are refreshed on every datagram, so replies follow the
            // latest route; LastRecvTick feeds the silence, stall and retransmit give-up checks.
            if (!string.IsNullOrEmpty(advertiseAddress))
                session.AdvertiseAddress = advertiseAddress;
            session.Send = sendToClient;
            session.LastRecvTick = Environment.TickCount;
        }

        // Acks are collected apart from payload replies and sent first, in their own datagram.
        var ackCommands = new List<byte[]>();
        var payloadCommands = new List<byte[]>();
        // Only SDR-relayed datagrams get the per-datagram command dump in verbose mode.
        bool relayDatagram = sourceKey.StartsWith("sdr:", StringComparison.Ordinal);
        if (relayDatagram && Plugin.Verbose)
        {
            StringBuilder types = new StringBuilder();
            foreach (var c in commands) types.Append($"{c.Type}(seq={c.ReliableSeq},{c.Size}B) ");
            Plugin.Log.LogInfo($"[vserver:{sourceKey}] recv dg {datagram!.Length}B: {types}");
        }

        try
        {
            // From here until FlushPendingOutgoing, events sent to any session through
            // QueueOutgoing are held and grouped per target instead of going out one datagram at a
            // time.
            _pendingOutgoing = new Dictionary<ClientSession, List<byte[]>>();

            foreach (var cmd in commands)
            {
                // Channels 0 to 3 and 255 are accepted; a command on any other channel is skipped
                // before the ack step, so it is never acknowledged.
                if ((cmd.Channel > MaxClientChannel) && cmd.Channel != PhotonControlChannel)
                {
                    if (Plugin.Verbose && ConsumeLogSlot(ParseLogLastTick, sourceKey, LogRateIntervalMs))
                        Plugin.Log.LogInfo($"[vserver:{sourceKey}] command on channel {cmd.Channel} ignored (accept 0-{MaxClientChannel} or {PhotonControlChannel})");
                    continue;
                }

                // Every reliable command on an accepted channel is acknowledged, including
                // duplicates and ones dropped later, echoing the datagram's sent time.
                if (EnetCodec.IsFlaggedReliable(cmd.Flags))
                    ackCommands.Add(EnetCodec.BuildAck(cmd, sentTime));

                switch (cmd.Type)
                {
                    case CmdConnect:
                        // A zero challenge means no connect has been seen yet; the same challenge
                        // repeated counts as a resent connect and leaves the session state intact.
                        if (session.Challenge != 0 && session.Challenge != challenge)
                        {
                            // A connect with a new challenge on an existing session is a new
                            // client incarnation: reset the session state and accept it.
                            if (Plugin.Verbose)
                                Plugin.Log.LogInfo($"[vserver:{sourceKey}] CT_CONNECT with new challenge 0x{challenge:X8} (was 0x{session.Challenge:X8}) - resetting incarnation");
                            lock (Lock)
                                session.ResetForNewIncarnation();
                        }
                        session.Challenge = challenge;
                        // Per-channel cursor: this command's sequence belongs to the channel it
                        // arrived on.
                        ChannelRx connectRx = GetRxChannel(session, cmd.Channel);
                        lock (Lock)
                        {
                            // The connect consumes its own sequence, so the next reliable command
                            // on that channel is expected at seq+1; a lower sequence never moves
                            // the cursor back.
                            if (cmd.ReliableSeq >= connectRx.NextExpectedSeq)
                                connectRx.NextExpectedSeq = cmd.ReliableSeq + 1;
                        }
                        // The verify-connect is derived from the raw connect command and sent
                        // straight away in its own datagram, bypassing the ack and payload
                        // batches.
                        byte[] verify = EnetCodec.BuildVerifyConnect(cmd.Raw);
                        byte[] vdg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, new List<byte[]> { verify });
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver:{sourceKey}] CT_CONNECT (seq {cmd.ReliableSeq}) challenge=0x{session.Challenge:X8} -> CT_VERIFYCONNECT, peerId {session.PeerId}");
                        session.Send(vdg);
                        continue;

                    case CmdAcknowledge:
                        // An ack shorter than 16 bytes is ignored; the acknowledged sequence is
                        // the big-endian int at byte 12.
                        if (cmd.Raw.Length < 16)
                            continue;
                        int ackedSeq = EnetCodec.ReadIntBE(cmd.Raw, 12);
                        lock (Lock)
                        {
                            // Clearing all four maps stops retransmission of that command; an ack
                            // for an unknown sequence changes nothing.
                            session.UnackedCmds.Remove(ackedSeq);
                            session.UnackedFirstTick.Remove(ackedSeq);
                            session.UnackedLastSentTick.Remove(ackedSeq);
                            session.UnackedResends.Remove(ackedSeq);
                        }
                        continue;

                    case CmdDisconnect:
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver:{sourceKey}] CT_DISCONNECT - closing session");
                        // Pending acks, including the one for this disconnect, are sent before the
                        // session is torn down; payload replies gathered earlier in the datagram
                        // are not sent.
                        if (ackCommands.Count > 0)
                        {
                            byte[] fin = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, ackCommands);
                            session.Send(fin);
                            ackCommands.Clear();
                        }
                        lock (Lock)
                        {
                            // Removing the actor broadcasts a leave event to the room;
                            // FlushPendingOutgoing sends it before returning.
                            RemoveActorFromRoom(session);
                            Sessions.Remove(sourceKey);
                        }
                        FlushPendingOutgoing();
                        return;

                    case CmdSendUnreliable:
                        ChannelRx unreliableRx = GetRxChannel(session, cmd.Channel);
                        // LastUnreliableSeq 0 means nothing seen yet; otherwise anything at or
                        // below the highest seen is dropped. With last 5, seqs 4 and 5 are
                        // dropped, while seq 7 is handled and raises last to 7.
                        bool staleUnreliable = unreliableRx.LastUnreliableSeq != 0 && cmd.UnreliableSeq <= unreliableRx.LastUnreliableSeq;
                        if (cmd.UnreliableSeq > unreliableRx.LastUnreliableSeq)
                            unreliableRx.LastUnreliableSeq = cmd.UnreliableSeq;
                        if (staleUnreliable)
                            continue;
                        // Unreliable payloads skip ordering and are marked unreliable, so events
                        // they raise are relayed unreliably too.
                        HandlePayload(session, cmd, payloadCommands, unreliable: true);
                        continue;

                    case CmdSendReliable:
                        // Per-channel: each channel owns an independent reliable
                        // sequence space and reorder buffer.
                        ChannelRx rx = GetRxChannel(session, cmd.Channel);
                        lock (Lock)
                        {
                            // A sequence below the cursor was already dispatched; only the ack
                            // added above goes out.
                            if (cmd.ReliableSeq < rx.NextExpectedSeq)
                            {
                                // Duplicate already consumed: repeat ack, consume once.
                                if (Plugin.Verbose)
                                    Plugin.Log.LogInfo($"[vserver:{sourceKey}] duplicate reliable seq={cmd.ReliableSeq} (next={rx.NextExpectedSeq}, channel {cmd.Channel}) - ack only");
                                continue;
                            }
                            // The stall clock starts when a command is first buffered and is
                            // cleared by PumpChannel only once the channel has nothing waiting.
                            if (rx.StallSinceTick == 0)
                                rx.StallSinceTick = Environment.TickCount;

                            // A resent copy of a buffered sequence is not stored twice, so
                            // PendingBytes counts each sequence once.
                            if (!rx.Pending.ContainsKey(cmd.ReliableSeq))
                            {
                                rx.Pending[cmd.ReliableSeq] = cmd;
                                rx.PendingBytes += cmd.Size;
                            }
                            // Bound the reorder buffer by count AND bytes. On overflow the
                            // lowest buffered command is dispatched if it is the next expected
                            // one and dropped otherwise.
                            bool forcedGapSkip = false;
                            // Pending is a SortedDictionary, so the first key is the lowest
                            // buffered sequence. Example: next=10 and 129 entries with lowest 10:
                            // entry 10 is dispatched, the cursor becomes 11 and the count drops to
                            // 128. Had the lowest been 12, it would be removed undispatched and
                            // the cursor would stay at 10.
                            while (rx.Pending.Count > MaxPendingReliable || rx.PendingBytes > PendingBytesBudget)
                            {
                                var pendingKeys = rx.Pending.Keys.GetEnumerator();
                                if (!pendingKeys.MoveNext())
                                    break;
                                int lowest = pendingKeys.Current;
                                if (lowest == rx.NextExpectedSeq)
                                {
                                    DispatchReliableOp(session, rx.Pending[lowest], payloadCommands);
                                    rx.NextExpectedSeq++;
                                }
                                rx.PendingBytes -= rx.Pending[lowest].Size;
                                rx.Pending.Remove(lowest);
                                forcedGapSkip = true;
                            }
                            if (forcedGapSkip && ConsumeLogSlot(ParseLogLastTick, sourceKey, LogRateIntervalMs))
                                Plugin.Log.LogWarning($"[vserver:{sourceKey}] reorder buffer overflow (>{MaxPendingReliable} cmds or >{PendingBytesBudget}B) - oldest buffered command(s) dropped (ch {cmd.Channel})");
                            // Dispatches whatever is now contiguous from the cursor, which
                            // includes the command just stored when it is the next expected one.
                            PumpChannel(session, cmd.Channel, rx, payloadCommands);
                            continue;
                        }

                    case CmdPing:
                        // A client ping is answered at once with a server ping command in its own
                        // datagram.
                        byte[] pong = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge,
                            new List<byte[]> { EnetCodec.BuildPing() });
                        session.Send(pong);
                        continue;

                    case CmdFragment:
                        // Fragments are reassembled per channel; the finished message is
                        // dispatched in sequence order through PumpChannel.
                        HandleFragment(session, cmd, payloadCommands);
                        continue;

                    case CmdSeqAdvance:
                        // Advances the channel's reliable cursor past this command's sequence.
                        ChannelRx advanceRx = GetRxChannel(session, cmd.Channel);
                        lock (Lock)
                        {
                            // The cursor only moves forward; pumping afterwards releases buffered
                            // commands or finished assemblies that have become contiguous.
                            if (cmd.ReliableSeq >= advanceRx.NextExpectedSeq)
                                advanceRx.NextExpectedSeq = cmd.ReliableSeq + 1;
                            PumpChannel(session, cmd.Channel, advanceRx, payloadCommands);
                        }
                        continue;

                    default:
                        // Unknown types are only logged; a reliable one has already been
                        // acknowledged above.
                        LogUnknownCommandType(sourceKey, cmd, "unknown command type");
                        continue;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception stops processing the rest of the datagram's commands, but acks and
            // payload replies gathered so far are still sent below.
            Plugin.Log.LogError($"[vserver:{sourceKey}] command processing failed: {ex}");
        }

        if (ackCommands.Count > 0)
        {
            byte[] ackDg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, ackCommands);
            // The hex dump of our acks happens at most once per session and only in verbose mode.
            if (Plugin.Verbose && !session.OurAckDumped)
            {
                // One-time dump of our outgoing ack commands.
                session.OurAckDumped = true;
                StringBuilder sb = new StringBuilder();
                foreach (byte[] c in ackCommands)
                {
                    foreach (byte b in c)
                        sb.Append(b.ToString("X2")).Append(' ');
                    sb.Append("| ");
                }
                Plugin.Log.LogInfo($"[s2c-acks:{sourceKey}] our acks: {sb}");
            }
            session.Send(ackDg);
        }

        if (payloadCommands.Count > 0)
        {
            // Payload replies may exceed one datagram; BuildBatchedDatagrams splits them by
            // command count and size.
            foreach (byte[] dg in BuildBatchedDatagrams(session, payloadCommands))
                session.Send(dg);
        }

        // Deferred cache replay: sent after this datagram's responses.
        List<byte[]>? replay;
        // PendingReplay is taken and cleared under the lock so it is sent only once.
        lock (Lock)
        {
            replay = session.PendingReplay;
            session.PendingReplay = null;
        }
        if (replay != null && replay.Count > 0)
        {
            var replayCommands = new List<byte[]>();
            foreach (byte[] evBody in replay)
            {
                // Cached bodies are stored without the F3 header; each is wrapped as an F3 event
                // and gets reliable sequences after those of the replies already sent, so the
                // replay follows the join response in order.
                byte[] f3 = new byte[2 + evBody.Length];
                f3[0] = MsgMagic;
                f3[1] = MsgEvent;
                Buffer.BlockCopy(evBody, 0, f3, 2, evBody.Length);
                replayCommands.AddRange(BuildOutgoingReliableCommands(session, f3));
            }
            foreach (byte[] dg in BuildBatchedDatagrams(session, replayCommands))
                session.Send(dg);
        }

        // Sends the events held for other sessions, and for this one, after its own replies and
        // replay.
        FlushPendingOutgoing();

        // A rejected join closes the connection only now, after the rejection response has been
        // sent.
        if (session.RejectCloseReason != null)
        {
            string reason = session.RejectCloseReason;
            session.RejectCloseReason = null;
            SdrFabric.CloseHostConnection(sourceKey, reason);
        }
    }

    /// <summary>Skip all timer-based evictions in the next pump.</summary>
    public static void SuspendTimersOneCycle()
    {
        // Suspension covers exactly one PumpSessions call, which reads the value and resets it to
        // zero; calling this again before that pump has no extra effect.
        _evictionSuspendCycles = 1;
    }

    /// <summary>
    /// Periodic maintenance: evicts silent and never-joined sessions, drops stale
    /// fragment assemblies, disconnects stalled channels, removes long-empty rooms
    /// and expired eviction keys, then runs voice, ping and retransmit checks.
    /// </summary>
    public static void PumpSessions()
    {
        List<ClientSession>? silent = null;
        int now = Environment.TickCount;
        // Suspension skips the silent, pre-join and empty-room passes, the stalled-channel check
        // and the retransmit give-up, but not fragment timeouts, key expiry, resends, pings or
        // voice reporting.
        bool suspended = _evictionSuspendCycles > 0;
        _evictionSuspendCycles = 0;
        lock (Lock)
        {
            if (!suspended)
            {
                List<ClientSession>? preJoin = null;
                foreach (var kvp in Sessions)
                {
                    ClientSession s = kvp.Value;
                    // A session silent over 180 s is evicted whether or not it joined; one that
                    // never joined is evicted after 15 s even while still sending. JoinedOnce
                    // stays true after a leave, so a session that joined once is only removed by
                    // silence or stall here.
                    if (now - s.LastRecvTick > 180000)
                        (silent ??= new List<ClientSession>()).Add(s);
                    else if (!s.JoinedOnce && now - s.CreationTick > PreJoinSessionLifetimeMs)
                        (preJoin ??= new List<ClientSession>()).Add(s);
                }

                if (silent != null)
                {
                    foreach (ClientSession s in silent)
                    {
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver:{s.SourceKey}] session silent >180s - evicting (actor {s.Actor?.ActorNr.ToString() ?? "none"})");
                        RemoveActorFromRoom(s);
                        Sessions.Remove(s.SourceKey);
                    }
                }

                if (preJoin != null)
                {
                    foreach (ClientSession s in preJoin)
                    {
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver:{s.SourceKey}] pre-join session older than {PreJoinSessionLifetimeMs}ms - evicting (no JoinGame ever)");
                        RemoveActorFromRoom(s);
                        Sessions.Remove(s.SourceKey);
                    }
                }
            }

            List<ClientSession>? stalled = null;
            foreach (var kvp in Sessions)
            {
                ClientSession s = kvp.Value;
                foreach (var channel in s.RxChannels)
                {
                    ChannelRx rx = channel.Value;
                    List<int>? staleAssemblies = null;
                    foreach (var assembly in rx.Fragments)
                    {
                        // Assemblies older than 30 s are discarded whatever their progress; their
                        // sequences stay unconsumed, so the channel can then be caught by the
                        // stall check below.
                        if (now - assembly.Value.FirstTick > FragmentTimeoutMs)
                            (staleAssemblies ??= new List<int>()).Add(assembly.Key);
                    }
                    if (staleAssemblies != null)
                    {
                        foreach (int startSeq in staleAssemblies)
                            rx.Fragments.Remove(startSeq);
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver:{s.SourceKey}] dropped {staleAssemblies.Count} stale fragment assembly(ies) on channel {channel.Key}");
                    }

                    // A channel is stalled only when something waits, its stall clock has run over
                    // 10 s and the peer has also been silent over 10 s. A session with several
                    // stalled channels is listed once per channel; the repeated removal finds Room
                    // and Actor already cleared and does nothing.
                    int waiting = rx.Pending.Count + rx.Fragments.Count;
                    if (waiting > 0 && rx.StallSinceTick != 0
                        && now - rx.StallSinceTick > ChannelStallDisconnectMs
                        && now - s.LastRecvTick > ChannelStallDisconnectMs
                        && !suspended)
                        (stalled ??= new List<ClientSession>()).Add(s);
                }
            }

            if (stalled != null)
            {
                foreach (ClientSession s in stalled)
                {
                    Plugin.Log.LogWarning($"[vserver:{s.SourceKey}] reliable channel stalled >{ChannelStallDisconnectMs / 1000}s - disconnecting peer");
                    RemoveActorFromRoom(s);
                    Sessions.Remove(s.SourceKey);
                }
            }

            if (!suspended)
            {
                List<string>? emptyRooms = null;
                foreach (var kvp in Rooms)
                {
                    VRoom room = kvp.Value;
                    // A room is removed only when it has no actors, no activity for 10 minutes and
                    // no session still pointing at it; joins, leaves and raised events refresh
                    // LastActivityTick.
                    if (room.Actors.Count <= 0 && now - room.LastActivityTick > EmptyRoomAfterMs)
                    {
                        bool referenced = false;
                        foreach (ClientSession s in Sessions.Values)
                        {
                            if (s.Room == room)
                            {
                                referenced = true;
                                break;
                            }
                        }
                        if (!referenced)
                            (emptyRooms ??= new List<string>()).Add(kvp.Key);
                    }
                }
                if (emptyRooms != null)
                {
                    foreach (string name in emptyRooms)
                    {
                        Rooms.Remove(name);
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver] room '{name}' removed (empty >10min)");
                    }
                }
            }

            // Expired eviction keys are purged here as well as on the next datagram from that key,
            // which keeps the table bounded.
            if (EvictedSdrKeys.Count > 0)
            {
                List<string>? expired = null;
                foreach (var kvp in EvictedSdrKeys)
                {
                    if (now - kvp.Value > EvictedKeyTtlMs)
                        (expired ??= new List<string>()).Add(kvp.Key);
                }
                if (expired != null)
                {
                    foreach (string key in expired)
                        EvictedSdrKeys.Remove(key);
                }
            }
        }

        // These run outside the lock; each keeps its own cadence tick and returns early when its
        // interval has not passed.
        PumpVoiceSilenceDetector();
        PumpServerPings();
        PumpUnackedRetransmit(suspended);
    }

    /// <summary>Evict the session of a disconnected peer and block its key from rebinding for a while.</summary>
    public static void EvictSession(string sourceKey, string reason)
    {
        // An empty or unknown key is ignored and does not get blocked.
        if (string.IsNullOrEmpty(sourceKey))
            return;
        lock (Lock)
        {
            if (!Sessions.TryGetValue(sourceKey, out ClientSession? session))
                return;
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{sourceKey}] sdr disconnected - evicted session ({reason}, actor {session.Actor?.ActorNr.ToString() ?? "none"})");
            // Recording the eviction tick makes HandleClientDatagram drop this key's datagrams for
            // EvictedKeyTtlMs, so stragglers cannot recreate the session at once.
            EvictedSdrKeys[sourceKey] = Environment.TickCount;
            RemoveActorFromRoom(session);
            Sessions.Remove(sourceKey);
        }
    }

    /// <summary>
    /// Resend unacknowledged reliable commands with exponential backoff; a peer
    /// silent too long with unacknowledged commands is disconnected.
    /// </summary>
    private static void PumpUnackedRetransmit(bool evictionSuspended)
    {
        int now = Environment.TickCount;
        // Runs at most every 250 ms; the per-command interval below decides which commands are
        // actually due.
        if (now - _unackedRetransmitTick < RetransmitIntervalMs)
            return;
        _unackedRetransmitTick = now;

        ClientSession[] sessions;
        // Sessions are copied to an array so the sends can happen outside the lock.
        lock (Lock)
            sessions = Sessions.Values.ToArray();

        var toDisconnect = new List<ClientSession>();
        foreach (ClientSession session in sessions)
        {
            List<byte[]>? resend = null;
            bool disconnect = false;
            lock (Lock)
            {
                // Give-up needs both outstanding commands and more than 10 s without any datagram
                // from the peer; a session with nothing unacknowledged is never disconnected here.
                if (!evictionSuspended && session.UnackedCmds.Count > 0 && now - session.LastRecvTick > RetransmitGiveUpMs)
                {
                    disconnect = true;
                }
                else
                {
                    foreach (var kvp in session.UnackedCmds)
                    {
                        int seq = kvp.Key;
                        // Commands without a last-sent tick are skipped.
                        if (!session.UnackedLastSentTick.TryGetValue(seq, out int lastSent))
                            continue;
                        int resends = session.UnackedResends.TryGetValue(seq, out int r) ? r : 0;
                        // Backoff doubles per resend and stops at 8x: 0, 1, 2 and 3 or more
                        // resends give 250, 500, 1000 and 2000 ms. Example: a command resent twice
                        // is due again 1000 ms after its last send.
                        int interval = RetransmitIntervalMs << Math.Min(resends, 3);
                        if (now - lastSent >= interval)
                        {
                            (resend ??= new List<byte[]>()).Add(kvp.Value);
                            session.UnackedLastSentTick[seq] = now;
                            session.UnackedResends[seq] = resends + 1;
                        }
                    }
                }
            }

            if (resend != null && resend.Count > 0)
            {
                // Resends are packed by the same count and byte limits as fresh output.
                var batch = new List<byte[]>();
                int batchBytes = EnetCodec.DatagramHeaderSize;
                var datagrams = new List<byte[]>();
                foreach (byte[] cmd in resend)
                {
                    if (batch.Count >= MaxCommandsPerDatagram || batchBytes + cmd.Length > MaxDatagramBytes)
                    {
                        datagrams.Add(EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, batch));
                        batch = new List<byte[]>();
                        batchBytes = EnetCodec.DatagramHeaderSize;
                    }
                    batch.Add(cmd);
                    batchBytes += cmd.Length;
                }
                if (batch.Count > 0)
                    datagrams.Add(EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, batch));
                foreach (byte[] dg in datagrams)
                    session.Send(dg);
            }

            if (disconnect)
                toDisconnect.Add(session);
        }

        // The session is removed first, which broadcasts the leave to its room, then a disconnect
        // command is sent; a failing send is ignored.
        foreach (ClientSession session in toDisconnect)
        {
            Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] peer silent >{RetransmitGiveUpMs / 1000}s with unacked reliable commands - disconnecting peer (channel would stall otherwise)");
            lock (Lock)
            {
                RemoveActorFromRoom(session);
                Sessions.Remove(session.SourceKey);
            }
            try
            {
                session.Send(EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, new List<byte[]> { EnetCodec.BuildDisconnect() }));
            }
            catch
            {
            }
        }
    }

    /// <summary>Send a server ping to every session every 2 s.</summary>
    private static void PumpServerPings()
    {
        int now = Environment.TickCount;
        // Every session gets a standalone ping datagram every 2 s whatever its activity; a
        // throwing send is swallowed so the loop continues with the next session.
        if (now - _serverPingTick < 2000)
            return;
        _serverPingTick = now;

        ClientSession[] sessions;
        lock (Lock)
            sessions = Sessions.Values.ToArray();

        foreach (ClientSession session in sessions)
        {
            try
            {
                byte[] ping = EnetCodec.BuildPing();
                byte[] dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, new List<byte[]> { ping });
                lock (Lock)
                    session.Send(dg);
            }
            catch
            {
            }
        }
    }

    /// <summary>Every 30 s, report voice-room actors that sent no voice frames while others did.</summary>
    private static void PumpVoiceSilenceDetector()
    {
        int now = Environment.TickCount;
        // FragmentTimeoutMs doubles as this check's 30 s cadence.
        if (now - _voiceCheckTick < FragmentTimeoutMs)
            return;
        _voiceCheckTick = now;

        ClientSession[] voiceSessions;
        // Only sessions in rooms whose name contains _voice_ are examined; rooms with fewer than
        // two actors are skipped below.
        lock (Lock)
            voiceSessions = Sessions.Values
                .Where(s => s.Room != null && s.Room.Name != null && s.Room.Name.Contains("_voice_"))
                .ToArray();

        foreach (ClientSession session in voiceSessions)
        {
            VRoom? room = session.Room;
            if (room == null || room.Actors.Count < 2)
                continue;

            var silent = new List<string>();
            var talking = new List<string>();
            lock (Lock)
            {
                foreach (VActor actor in room.Actors)
                {
                    if (actor.Session == null)
                        continue;
                    // An actor counts as silent when its frame counter has not moved since the
                    // previous snapshot; the snapshot is then updated for the next round.
                    if (actor.Session.VoiceFramesSent == actor.Session.VoiceFramesSentPrev)
                        silent.Add($"actor {actor.ActorNr} ({actor.Session.SourceKey})");
                    else
                        talking.Add($"actor {actor.ActorNr} ({actor.Session.VoiceFramesSent} frames)");
                    actor.Session.VoiceFramesSentPrev = actor.Session.VoiceFramesSent;
                }
            }

            // Only mixed rooms are reported, where at least one actor is talking and another is
            // silent.
            if (silent.Count > 0 && talking.Count > 0 && Plugin.Verbose)
                Plugin.Log.LogWarning($"[voice] {room.Name}: talking: {string.Join(", ", talking)} | SILENT (mic/push-to-talk?): {string.Join(", ", silent)}");
        }
    }

    /// <summary>
    /// The total is counted on every call; only the log line is limited, to one per command type
    /// per 30 s.
    /// </summary>
    private static void LogUnknownCommandType(string sourceKey, EnetCodec.IncomingCommand cmd, string kind)
    {
        int now = Environment.TickCount;
        UnknownCmdTotal++;
        if (UnknownCmdLastLogTick.TryGetValue(cmd.Type, out int lastTick) && now - lastTick < 30000)
            return;
        UnknownCmdLastLogTick[cmd.Type] = now;
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{sourceKey}] {kind}: type=0x{cmd.Type:X2} channel={cmd.Channel} flags=0x{cmd.Flags:X2} size={cmd.Size} seq={cmd.ReliableSeq} (occurrence #{UnknownCmdTotal}, rate-limited to 1/30s per type)");
    }

    /// <summary>Rate limiter for log lines: true at most once per key per interval.</summary>
    private static bool ConsumeLogSlot(Dictionary<string, int> lastTicks, string key, int intervalMs)
    {
        int now = Environment.TickCount;
        if (lastTicks.TryGetValue(key, out int last) && now - last < intervalMs)
            return false;
        lastTicks[key] = now;
        // Past 256 keys the whole table is emptied, so every key gets a fresh slot; this bounds
        // memory at the cost of occasional extra log lines.
        if (lastTicks.Count > 256)
            lastTicks.Clear();
        return true;
    }

    // ------------------------------------------------------------------
    // Reliable ordering / fragment reassembly
    // ------------------------------------------------------------------

    private static void DispatchReliableOp(ClientSession session, EnetCodec.IncomingCommand cmd, List<byte[]> payloads)
    {
        // Reliable commands take the same payload path as unreliable ones, with the unreliable
        // flag false.
        HandlePayload(session, cmd, payloads, unreliable: false);
    }

    /// <summary>
    /// Dispatch buffered reliable commands and completed fragment assemblies in
    /// sequence order; clears the stall clock once nothing is waiting.
    /// </summary>
    private static void PumpChannel(ClientSession session, byte channel, ChannelRx ch, List<byte[]> payloads)
    {
        // Loops until neither a buffered command nor a complete assembly starts at the cursor.
        bool progressed = true;
        while (progressed)
        {
            progressed = false;
            if (ch.Pending.TryGetValue(ch.NextExpectedSeq, out EnetCodec.IncomingCommand? next))
            {
                ch.Pending.Remove(ch.NextExpectedSeq);
                ch.PendingBytes -= next.Size;
                DispatchReliableOp(session, next, payloads);
                ch.NextExpectedSeq++;
                progressed = true;
            }
            else if (ch.Fragments.TryGetValue(ch.NextExpectedSeq, out FragmentAssembly? assembly) && assembly.Received >= assembly.FragmentCount)
            {
                // A complete assembly is dispatched as one synthetic reliable command carrying the
                // reassembled buffer and consumes one sequence per fragment: StartSeq 10 with 3
                // fragments moves the cursor from 10 to 13.
                ch.Fragments.Remove(ch.NextExpectedSeq);
                var assembled = new EnetCodec.IncomingCommand
                {
                    Type = CmdSendReliable,
                    Channel = channel,
                    Size = EnetCodec.HeaderSize + assembly.Buffer.Length,
                    Payload = assembly.Buffer,
                    ReliableSeq = assembly.StartSeq,
                };
                DispatchReliableOp(session, assembled, payloads);
                ch.NextExpectedSeq += assembly.FragmentCount;
                progressed = true;
            }
        }

        // The stall clock is cleared only when nothing at all is buffered or assembling on the
        // channel, not merely when progress was made.
        if (ch.Pending.Count == 0 && ch.Fragments.Count == 0)
            ch.StallSinceTick = 0;
    }

    /// <summary>
    /// Assemble ENet fragment commands into the ordinary F3 payload the
    /// remainder of HandlePayload already understands. Fragment metadata is
    /// bound-checked before allocation.
    /// </summary>
    private static void HandleFragment(ClientSession session, EnetCodec.IncomingCommand cmd, List<byte[]> payloads)
    {
        byte[]? payload = cmd.Payload;
        // The fragment payload starts with five big-endian ints: start sequence, fragment count,
        // fragment number, total length and offset; the fragment data follows.
        if (payload == null || payload.Length < EnetCodec.FragmentHeaderSize)
        {
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] fragment command too small ({(payload?.Length ?? 0)}B payload)");
            return;
        }

        int startSeq = EnetCodec.ReadIntBE(payload, 0);
        int fragmentCount = EnetCodec.ReadIntBE(payload, 4);
        int fragmentNumber = EnetCodec.ReadIntBE(payload, 8);
        int totalLength = EnetCodec.ReadIntBE(payload, 12);
        int fragmentOffset = EnetCodec.ReadIntBE(payload, 16);
        // Metadata is bounded before any buffer is allocated: 1 to 128 fragments, a number below
        // the count, and a total of 1 to 262144 bytes.
        if (fragmentCount <= 0 || fragmentCount > MaxFragmentCount
            || fragmentNumber < 0 || fragmentNumber >= fragmentCount
            || totalLength <= 0 || totalLength > MaxFragmentTotalBytes)
        {
            if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] fragment rejected: startSeq={startSeq} count={fragmentCount} number={fragmentNumber} total={totalLength} offset={fragmentOffset}");
            return;
        }

        // Duplicate/old fragments do not advance the per-channel cursor. Only the
        // channel that carried the start sequence completes and consumes the
        // assembled message.
        ChannelRx rx = GetRxChannel(session, cmd.Channel);
        lock (Lock)
        {
            // A start below the cursor belongs to a message already dispatched, so the fragment is
            // only acknowledged.
            if (startSeq < rx.NextExpectedSeq)
            {
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] duplicate fragment of consumed message (startSeq={startSeq} count={fragmentCount}, next={rx.NextExpectedSeq}, channel {cmd.Channel}) - ack only");
                return;
            }

            // At most 32 incomplete assemblies per channel; fragments of an assembly already open
            // are still accepted at the limit.
            if (rx.Fragments.Count >= MaxPendingAssemblies && !rx.Fragments.ContainsKey(startSeq))
            {
                if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                    Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] too many pending fragment assemblies ({rx.Fragments.Count}) - fragment dropped");
                return;
            }

            if (!rx.Fragments.TryGetValue(startSeq, out FragmentAssembly? assembly))
            {
                // The buffer is sized from the declared total, and the first fragment seen fixes
                // the assembly's count and total.
                assembly = new FragmentAssembly
                {
                    StartSeq = startSeq,
                    FragmentCount = fragmentCount,
                    TotalLength = totalLength,
                    FirstTick = Environment.TickCount,
                    Buffer = new byte[totalLength],
                    Have = new bool[fragmentCount],
                };
                rx.Fragments[startSeq] = assembly;
            }
            else if (assembly.FragmentCount != fragmentCount || assembly.TotalLength != totalLength)
            {
                // Later fragments that disagree with that geometry are dropped, which keeps Have
                // and Buffer consistent with the first fragment.
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] fragment geometry mismatch for startSeq={startSeq} (assembly count={assembly.FragmentCount} total={assembly.TotalLength}, fragment count={fragmentCount} total={totalLength}) - ignored");
                return;
            }

            int dataLength = payload.Length - EnetCodec.FragmentHeaderSize;
            // The sum is taken as long so a huge offset cannot overflow int and pass the bound.
            // Example: total 100, data length 40 and offset 70 give 110, which is rejected.
            if (fragmentOffset < 0 || (long)fragmentOffset + dataLength > assembly.Buffer.Length)
            {
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] fragment out of range: startSeq={startSeq} number={fragmentNumber} offset={fragmentOffset} len={dataLength} total={assembly.TotalLength} - ignored");
                return;
            }
            // Have dedupes resent fragments, so Received reaches FragmentCount only once every
            // distinct number has arrived.
            if (!assembly.Have[fragmentNumber])
            {
                assembly.Have[fragmentNumber] = true;
                assembly.Received++;
                Buffer.BlockCopy(payload, EnetCodec.FragmentHeaderSize, assembly.Buffer, fragmentOffset, dataLength);
            }

            // Arm the per-channel stall clock when the first fragment of the
            // next expected message lands.
            if (startSeq == rx.NextExpectedSeq && rx.StallSinceTick == 0)
                rx.StallSinceTick = Environment.TickCount;

            // Only the message at the cursor arms the stall clock; once its assembly is complete,
            // the pump below dispatches it.
            PumpChannel(session, cmd.Channel, rx, payloads);
        }
    }

    /// <summary>
    /// Decode one logical payload: 0xF3 followed by the message type, optionally
    /// encrypted after the second byte. Dispatches to the matching Photon-layer
    /// handler and records the response.
    /// </summary>
    private static void HandlePayload(ClientSession session, EnetCodec.IncomingCommand cmd, List<byte[]> payloads, bool unreliable)
    {
        // Fewer than two bytes cannot hold the F3 marker and the type byte.
        if (cmd.Payload == null || cmd.Payload.Length < 2)
            return;
        if (cmd.Payload[0] != MsgMagic)
        {
            if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                Plugin.Log.LogDebug($"[vserver:{session.SourceKey}] non-F3 payload ({cmd.Payload.Length}B, first=0x{cmd.Payload[0]:X2}) - ignored");
            return;
        }

        byte type = cmd.Payload[1];
        // The high bit marks encryption and the low seven bits give the message type: 0x82 is an
        // encrypted operation request.
        bool encrypted = (type & MsgEncryptedFlag) != 0;
        byte op = (byte)(type & 0x7F);

        // Decrypt payload bytes after the F3/type header.
        byte[] body;
        if (encrypted)
        {
            // Encrypted traffic that arrives before InitEncryption has set session.Crypto is
            // dropped.
            if (session.Crypto == null)
            {
                if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                    Plugin.Log.LogError($"[vserver:{session.SourceKey}] encrypted payload before key exchange");
                return;
            }
            // Only the bytes after the two-byte header are decrypted, through the reflected
            // Decrypt(byte[], offset, count).
            body = (byte[])DhDecrypt.Invoke(session.Crypto, new object[] { cmd.Payload, 2, cmd.Payload.Length - 2 })!;
        }
        else
        {
            body = new byte[cmd.Payload.Length - 2];
            Array.Copy(cmd.Payload, 2, body, 0, body.Length);
        }

        switch (op)
        {
            case MsgInit:
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] Init request ({body.Length}B) -> InitResponse");
                // The init response is sent as a tracked reliable payload, so it is retransmitted
                // until acknowledged.
                QueueTrackedPayload(session, payloads, new byte[] { MsgMagic, MsgInitResponse });
                break;

            case MsgOperation:
                OperationRequest req;
                try
                {
                    // A request that cannot be deserialized is logged, rate limited, and gets no
                    // response.
                    req = _serializer.DeserializeOperationRequest(new StreamBuffer(body), default(IProtocol.DeserializationFlags));
                }
                catch (Exception ex)
                {
                    if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                    {
                        if (Plugin.Verbose) Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to deserialize OperationRequest: {ex}");
                        else Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to deserialize OperationRequest: {ex.GetType().Name}: {ex.Message}");
                    }
                    break;
                }
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] OperationRequest opCode={req.OperationCode} params={req.Parameters?.Count ?? 0}{(encrypted ? " (decrypted)" : "")}");
                // The decrypted body is passed on so relayed events and room-property events can
                // reuse its serialized parameters.
                HandleOperation(session, req, body, payloads, encrypted, unreliable);
                break;
            case MsgInternalOperationRequest:
                // Internal responses are written with the plain internal-response type and are
                // never encrypted.
                HandleInternalOperation(session, body, payloads);
                break;

            default:
                if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                    Plugin.Log.LogDebug($"[vserver:{session.SourceKey}] payload msgType {op} ({body.Length}B) - ignored");
                break;
        }
    }

    /// <summary>Internal operations: key exchange (InitEncryption) and ping.</summary>
    private static void HandleInternalOperation(ClientSession session, byte[] body, List<byte[]> payloads)
    {
        // The first body byte is the internal operation code; an empty body is treated as code 0,
        // InitEncryption.
        byte code = body.Length > 0 ? body[0] : (byte)0;
        if (code == InternalOpInitEncryption)
        {
            OperationRequest internalReq = _serializer.DeserializeOperationRequest(new StreamBuffer(body), default(IProtocol.DeserializationFlags));
            // The client's public key must be a byte array under key 1; anything else ends the
            // exchange without a response.
            byte[]? clientKey = internalReq.Parameters != null && internalReq.Parameters.TryGetValue(InternalPkClientKey, out object? rawClientKey) ? rawClientKey as byte[] : null;
            if (clientKey == null)
            {
                Plugin.Log.LogError($"[vserver:{session.SourceKey}] InitEncryption without ClientKey");
                return;
            }
            lock (Lock)
            {
                // A repeated InitEncryption replaces the session's provider, so later payloads use
                // the new shared key.
                session.Crypto = CreateDhProvider();
                byte[] serverKey = GetPublicKey(session.Crypto);
                // The shared key is derived before the response is queued, so the client's next
                // encrypted payload can already be decrypted.
                DhDerive.Invoke(session.Crypto, new object[] { clientKey });
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] key exchange done (clientKey {clientKey.Length}B, serverKey {serverKey.Length}B) - payload encryption armed");
                // Internal response: return code 0, no debug message, one parameter = the server's public key.
                StreamBuffer ack = new StreamBuffer(256);
                // Header bytes are written by hand and only the short and value fields go through
                // the serializer; the response itself goes out unencrypted.
                ack.WriteByte(MsgMagic);
                ack.WriteByte(MsgInternalOperationResponse);
                ack.WriteByte(InternalOpInitEncryption);
                _serializer.SerializeShort(ack, 0, false);
                ack.WriteByte(GpTypeNull);
                _serializer.SerializeShort(ack, 1, false);
                ack.WriteByte(InternalPkServerKey);
                _serializer.Serialize(ack, serverKey, true);
                QueueTrackedPayload(session, payloads, ack.ToArray());
            }
        }
        else if (code == InternalOpPing)
        {
            // Falls back to the server's own time when the request has no client time or cannot be
            // parsed, so a ping is always answered.
            object pingRequest = TimeInt;
            try
            {
                OperationRequest internalReq = _serializer.DeserializeOperationRequest(new StreamBuffer(body), default(IProtocol.DeserializationFlags));
                if (internalReq.Parameters != null && internalReq.Parameters.TryGetValue(InternalPkClientTime, out object? value) && value != null)
                    pingRequest = value;
            }
            catch (Exception ex)
            {
                if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                {
                    if (Plugin.Verbose) Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to deserialize ping request: {ex}");
                    else Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to deserialize ping request: {ex.GetType().Name}: {ex.Message}");
                }
            }

            StreamBuffer res = new StreamBuffer(96);
            res.WriteByte(MsgMagic);
            res.WriteByte(MsgInternalOperationResponse);
            res.WriteByte(InternalOpPing);
            _serializer.SerializeShort(res, 0, false);
            res.WriteByte(GpTypeNull);
            // Two parameters follow: key 1 echoes the client time and key 2 carries the server
            // time, each written with its type code.
            _serializer.SerializeShort(res, 2, false);
            res.WriteByte(InternalPkClientTime);
            _serializer.Serialize(res, pingRequest, true);
            res.WriteByte(InternalPkServerTime);
            _serializer.Serialize(res, TimeInt, true);
            QueueTrackedPayload(session, payloads, res.ToArray());
        }
    }

    /// <summary>Join admission: only members of the host's Steam lobby may join (when enabled).</summary>
    private static bool LobbyAuthAllows(ClientSession session)
    {
        // The check passes when disabled, when the Steam id is unknown or is the host's own, when
        // no valid lobby is found, when it reports no members, or when the lookup throws; a join
        // is refused only when a populated lobby lacks this Steam id.
        if (!(ModConfig.LobbyAuthCheck?.Value ?? true)) return true;
        ulong sid = session.SteamId;
        if (sid == 0) { if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] steamId unknown - allowed"); return true; }
        if (sid == SdrFabric.LocalSteamId) return true;
        try
        {
            if (!ModConfig.TryGetLobby(out Lobby lobby) || !lobby.Id.IsValid) return true;
            if (lobby.MemberCount <= 0) return true;         // empty list = treat as unknown, permissive
            foreach (Friend m in lobby.Members)
                if ((ulong)m.Id == sid) return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] lobby auth check failed, allowing join: {ex.Message}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lobby rejections also close the link; a full room is rejected through RejectJoinWith with
    /// closeLink false.
    /// </summary>
    private static void RejectJoin(ClientSession session, OperationRequest req, List<byte[]> payloads, bool encrypted)
    {
        RejectJoinWith(session, req, payloads, encrypted, "rejected: not in host lobby", closeLink: true);
    }

    /// <summary>
    /// Common join rejection: error response to the join operation. closeLink
    /// also closes the peer's connection after the response is sent.
    /// </summary>
    private static void RejectJoinWith(ClientSession session, OperationRequest req, List<byte[]> payloads, bool encrypted, string debugMessage, bool closeLink)
    {
        if (ConsumeLogSlot(RejectLogLastTick, session.SourceKey, LogRateIntervalMs)) Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] rejected: {debugMessage} (steamId {session.SteamId})");
        QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted, returnCode: ReturnCodeJoinRejected, debugMessage: debugMessage);
        // Only the reason is stored here; HandleClientDatagram closes the connection after the
        // response has been flushed.
        if (closeLink) session.RejectCloseReason = debugMessage;
    }

    /// <summary>
    /// Master-phase join: answers with the game-server address and the room to
    /// join, preferring a room of the same family (normal/voice) that has members.
    /// </summary>
    private static void MasterPhaseJoin(ClientSession session, OperationRequest req, List<byte[]> payloads, bool encrypted)
    {
        // A master-phase join answers with an address and room only; no room or actor is created
        // here.
        if (!LobbyAuthAllows(session))
        {
            RejectJoin(session, req, payloads, encrypted);
            return;
        }
        // The requested name decides the family: a name ending in _voice_ is a voice request.
        string? requestedRoom = req.Parameters != null && req.Parameters.TryGetValue(PkGameId, out object? rgp) ? rgp as string : null;
        bool requestedVoice = requestedRoom != null
            && requestedRoom.EndsWith("_voice_", StringComparison.Ordinal);
        string? targetRoom = null;

        lock (Lock)
        {
            // The first room of that family with any actor wins over the requested name; with
            // several live rooms, dictionary iteration order decides.
            foreach (VRoom r in Rooms.Values)
            {
                if (r.Actors.Count > 0 && r.Name.EndsWith("_voice_", StringComparison.Ordinal) == requestedVoice)
                { targetRoom = r.Name; break; }
            }
            // No live room of that family: keep the client's requested room name.
            if (targetRoom == null)
            {
                targetRoom = requestedRoom;
            }
        }
        // Falls back to default or default_voice_ when there is neither a live room nor a
        // requested name.
        if (string.IsNullOrEmpty(targetRoom))
            targetRoom = requestedVoice ? "default_voice_" : "default";

        string host = session.AdvertiseAddress ?? SdrFabric.LocalSteamId.ToString();
        string address = $"sdr://{host}:{(requestedVoice ? 7779 : 7778)}";
        var response = new ParameterDictionary();
        response.Add(PkAddress, address);
        response.Add(PkRoomName, targetRoom);
        // track false: this response is not kept for retransmission.
        QueueOperationResponse(session, req.OperationCode, response, payloads, encrypted, track: false);
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> master-phase Join response: Address={address} room='{targetRoom}'");
    }

    // ------------------------------------------------------------------
    // Operation / event handlers
    // ------------------------------------------------------------------

    private static void HandleOperation(ClientSession session, OperationRequest req, byte[] rawBody, List<byte[]> payloads, bool encrypted, bool unreliable)
    {
        switch (req.OperationCode)
        {
            // The port parsed from the source key decides the path: 7777 gets the master-phase
            // redirect, any other port the game-server join.
            case OpJoinRandomGame:
            case OpJoinGame:
            case OpCreateGame:
                // Port 7777 is the master-phase endpoint.
                if (session.Port == 7777)
                    MasterPhaseJoin(session, req, payloads, encrypted);
                else
                    HandleJoinGame(session, req, payloads, encrypted);
                return;

            // Lobby joins get an empty success response.
            case OpJoinLobby:
                QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
                return;

            case OpSetProperties:
                HandleSetProperties(session, req, rawBody, payloads, encrypted);
                return;

            case OpRaiseEvent:
                HandleRaiseEvent(session, req, rawBody, payloads, encrypted, unreliable);
                return;

            case OpLeave:
                HandleLeave(session, req, payloads, encrypted);
                return;

            case OpGetProperties:
                HandleGetProperties(session, req, payloads, encrypted);
                return;

            default:
                // Any other operation gets an empty success response, so every unhandled request
                // still receives a reply.
                QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> OperationResponse opCode={req.OperationCode} returnCode=0 (generic OK)");
                return;
        }
    }

    /// <summary>
    /// Game-server join: finds or creates the room, assigns an actor number
    /// (reusing the one of a stale session from the same client), answers the join,
    /// announces the join event and queues the cached events for replay.
    /// </summary>
    private static void HandleJoinGame(ClientSession session, OperationRequest req, List<byte[]> payloads, bool encrypted)
    {
        if (!LobbyAuthAllows(session))
        {
            RejectJoin(session, req, payloads, encrypted);
            return;
        }

        // The room name is read from key 255; a missing or empty name joins default.
        string? roomName = req.Parameters != null && req.Parameters.TryGetValue(PkRoomName, out object? rn) ? rn as string : null;
        if (string.IsNullOrEmpty(roomName))
        {
            if (Plugin.Verbose)
                Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] join without GameId");
            roomName = "default";
        }

        VRoom room;
        VActor actor;
        int[] actorNrs;
        lock (Lock)
        {
            bool created = false;
            // When the named room does not exist, a room of the same family that has actors is
            // used instead of creating a new one.
            if (!Rooms.TryGetValue(roomName, out VRoom? found))
            {
                bool wantVoice = roomName.EndsWith("_voice_", StringComparison.Ordinal);
                VRoom? live = null;
                foreach (VRoom r in Rooms.Values)
                {
                    if (r.Actors.Count > 0 && r.Name.EndsWith("_voice_", StringComparison.Ordinal) == wantVoice)
                    {
                        live = r;
                        break;
                    }
                }
                if (live != null)
                {
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] join '{roomName}' -> redirecting to existing room '{live.Name}'");
                    roomName = live.Name;
                    found = live;
                }
                else
                {
                    found = new VRoom { Name = roomName, LastActivityTick = Environment.TickCount };
                    Rooms[roomName] = found;
                    created = true;
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] room '{roomName}' created");
                }
            }
            room = found;

            // An empty room, new or left over, is reset: actor numbers restart at 1, the cache is
            // cleared and the room properties are replaced.
            bool emptyRoom = room.Actors.Count == 0;
            if (emptyRoom)
            {
                room.NextActorNr = 1;
                room.Cache.Clear();
                room.GameProps = new Hashtable();
            }
            // Game properties from the request are applied only when the room is new or empty; a
            // join into a populated room ignores them.
            if (created || emptyRoom)
            {
                Hashtable? gameProps = req.Parameters != null && req.Parameters.TryGetValue(PkGameProperties, out object? gp) ? gp as Hashtable : null;
                if (gameProps != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in gameProps)
                        room.GameProps[entry.Key] = entry.Value;
                }
            }

            // A closed room, per its IsOpen property, is only logged; it does not block the join.
            if (session.Actor == null && Plugin.Verbose && IsRoomClosed(room) && ConsumeLogSlot(ParseLogLastTick, "isopen", LogRateIntervalMs))
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] room IsOpen=false in creation props - join allowed (vanilla opens later)");

            // A session that already holds an actor rejoins as that actor; the else branch skips
            // ghost cleanup and the capacity check.
            if (session.Actor == null)
            {
                // Ghost cleanup: stale sessions of the same client in this room are evicted,
                // the lowest of their actor numbers (and its properties) is reused.
                var ghosts = new List<ClientSession>();
                // Same client means both keys are loopback, or both are udp keys with the same
                // third token; SDR keys never match here.
                bool isLoopback = session.SourceKey.StartsWith("loopback", StringComparison.Ordinal);
                string? udpSender = session.SourceKey.StartsWith("udp:", StringComparison.Ordinal) ? session.SourceKey.Split(':')[2] : null;
                foreach (VActor other in room.Actors)
                {
                    ClientSession? otherSession = other.Session;
                    if (otherSession == null || otherSession == session)
                        continue;
                    bool otherLoopback = otherSession.SourceKey.StartsWith("loopback", StringComparison.Ordinal);
                    string? otherSender = otherSession.SourceKey.StartsWith("udp:", StringComparison.Ordinal) ? otherSession.SourceKey.Split(':')[2] : null;
                    if (isLoopback && otherLoopback)
                        ghosts.Add(otherSession);
                    else if (!isLoopback && !otherLoopback && udpSender != null && udpSender == otherSender)
                        ghosts.Add(otherSession);
                }
                int nowTick = Environment.TickCount;
                // Only ghosts silent for over 30 s are evicted; a same-client session that is
                // still active stays in the room.
                ghosts.RemoveAll(g => nowTick - g.LastRecvTick <= FragmentTimeoutMs);

                int reusedNr = 0;
                Hashtable? reusedProps = null;
                // The lowest actor number among the ghosts is reused with that actor's properties:
                // ghosts holding actors 4 and 2 make the new actor 2 with actor 2's properties.
                foreach (ClientSession ghost in ghosts)
                {
                    if (ghost.Actor != null && (reusedNr == 0 || ghost.Actor.ActorNr < reusedNr))
                    {
                        reusedNr = ghost.Actor.ActorNr;
                        reusedProps = ghost.Actor.Props;
                    }
                }
                foreach (ClientSession ghost in ghosts)
                {
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] ghost cleanup: evicting stale actor {ghost.Actor?.ActorNr.ToString() ?? "?"} of same client ({ghost.SourceKey})");
                    // Each ghost's removal broadcasts a leave event, and its session entry is
                    // removed as well.
                    RemoveActorFromRoom(ghost);
                    if (!string.Equals(ghost.SourceKey, session.SourceKey, StringComparison.Ordinal))
                        Sessions.Remove(ghost.SourceKey);
                }
                // Checked once the ghosts are gone, so a returning client takes its ghost's slot.
                if (room.Actors.Count > 0 && IsRoomFull(room))
                {
                    RejectJoinWith(session, req, payloads, encrypted, "room is full", closeLink: false);
                    return;
                }

                // A reused number does not advance NextActorNr, so fresh numbers continue after
                // the highest issued so far.
                if (reusedNr > 0)
                {
                    actor = new VActor { ActorNr = reusedNr, Session = session };
                    if (reusedProps != null)
                        actor.Props = reusedProps;
                }
                else
                {
                    actor = new VActor { ActorNr = room.NextActorNr++, Session = session };
                }

                // Properties sent with the join are merged over any reused ones.
                Hashtable? actorPropsIn = req.Parameters != null && req.Parameters.TryGetValue(PkActorProperties, out object? ap) ? ap as Hashtable : null;
                if (actorPropsIn != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in actorPropsIn)
                        actor.Props[entry.Key] = entry.Value;
                }

                room.Actors.Add(actor);
                session.Room = room;
                session.Actor = actor;
                session.JoinedOnce = true;
                // Actor 1 always takes the master key, and any joiner takes it when the room has
                // none yet.
                if (actor.ActorNr == 1 || !room.GameProps.ContainsKey(RpMasterClientId))
                    room.GameProps[RpMasterClientId] = actor.ActorNr;
            }
            else
            {
                actor = session.Actor;
            }

            room.LastActivityTick = Environment.TickCount;
            // The actor list is captured inside the lock for the response and the join event.
            actorNrs = room.Actors.ConvertAll(a => a.ActorNr).ToArray();
        }

        // Every actor's properties are returned keyed by actor number.
        var allActorProps = new Hashtable();
        foreach (VActor a in room.Actors)
            allActorProps[a.ActorNr] = a.Props;

        var response = new ParameterDictionary();
        response.Add(PkActorNr, actor.ActorNr);
        response.Add(PkActors, actorNrs);
        response.Add(PkGameProperties, room.GameProps);
        response.Add(PkActorProperties, allActorProps);
        QueueOperationResponse(session, req.OperationCode, response, payloads, encrypted);
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> JoinResponse opCode={req.OperationCode} actorNr={actor.ActorNr} actors=[{string.Join(",", actorNrs)}] room '{roomName}'");

        var joinEvent = new ParameterDictionary();
        joinEvent.Add(PkActorNr, actor.ActorNr);
        joinEvent.Add(PkActors, actorNrs);
        joinEvent.Add(PkActorProperties, actor.Props);
        // The joiner gets its own join event in its reply batch; every other actor gets it through
        // BroadcastEvent.
        QueueEventPayload(session, EvJoin, joinEvent, payloads);
        BroadcastEvent(room, EvJoin, joinEvent, actor.ActorNr);
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev Join(255) actorNr={actor.ActorNr} to {room.Actors.Count} actor(s)");

        // Cached events are replayed after this datagram; voice rooms do not replay voice events.
        bool voiceRoom = room.Name.EndsWith("_voice_", StringComparison.Ordinal);
        var replay = new List<byte[]>();
        foreach (CachedEvent cached in room.Cache)
        {
            // In voice rooms events 202 and 203 are left out of the replay; other rooms replay the
            // whole cache in order.
            if (!voiceRoom || (cached.EvCode != 202 && cached.EvCode != 203))
                replay.Add(cached.RawBody);
        }
        if (replay.Count > 0)
        {
            session.PendingReplay = replay;
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> queued {replay.Count} cached event(s) for deferred replay: [{string.Join(", ", room.Cache.Select(c => c.EvCode.ToString() + (c.Global ? "(g)" : "")))}]");
        }
    }

    /// <summary>
    /// op 252 SetProperties. Checks expected values, updates room or actor
    /// properties (only the master may set the master key) and emits
    /// Ev 253 PropertiesChanged to the room.
    /// </summary>
    private static void HandleSetProperties(ClientSession session, OperationRequest req, byte[] rawBody, List<byte[]> payloads, bool encrypted)
    {
        // Key 251 holds the properties, key 254 the target actor (0 or absent means room
        // properties) and key 231 optional expected values.
        req.Parameters.TryGetValue(PkProperties, out object? propsObj);
        Hashtable? props = propsObj as Hashtable;
        req.Parameters.TryGetValue(PkActorNr, out object? actorObj);
        int target = actorObj is int actorNr ? actorNr : 0;
        req.Parameters.TryGetValue(PkExpectedValues, out object? expectedObj);
        Hashtable? expected = expectedObj as Hashtable;

        VRoom? room = session.Room;
        // Without a room or properties the request gets a success response and nothing changes.
        if (room == null || props == null)
        {
            QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
            return;
        }

        string? casError = null;
        lock (Lock)
        {
            // An unknown target actor yields null properties: a request with expected values then
            // fails, while a plain update changes nothing.
            Hashtable? targetProps = target == 0 ? room.GameProps : room.Actors.Find(x => x.ActorNr == target)?.Props;
            if (expected != null && expected.Count > 0)
            {
                if (targetProps == null)
                {
                    casError = "properties: target actor not found (CAS)";
                }
                else
                {
                    foreach (System.Collections.DictionaryEntry entry in expected)
                    {
                        // Every expected key must exist with an equal value, matching keys across
                        // byte, int and short; the first mismatch fails the whole request and
                        // nothing is written.
                        if (!TryGetHashtableEntry(targetProps, entry.Key, out object? current) || !object.Equals(current, entry.Value))
                        {
                            casError = "properties changed since expected values (CAS)";
                            break;
                        }
                    }
                }
            }

            if (casError == null)
            {
                if (target == 0)
                {
                    // The sender is master when the room's master key, under any integer width,
                    // equals its actor number.
                    bool isMaster = session.Actor != null
                        && TryGetRoomProp(room.GameProps, RpMasterClientId, out object? master)
                        && master is int masterNr && masterNr == session.Actor.ActorNr;
                    foreach (System.Collections.DictionaryEntry entry in props)
                    {
                        // Only the master-key entry is dropped for a non-master; the other entries
                        // of the same request are still applied.
                        if (IsMasterClientIdKey(entry.Key) && !isMaster)
                        {
                            if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                                Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] non-master actor {session.Actor?.ActorNr.ToString() ?? "?"} tried to set the master key (248) - ignored");
                        }
                        else
                        {
                            room.GameProps[entry.Key] = entry.Value;
                        }
                    }
                }
                else if (targetProps != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in props)
                        targetProps[entry.Key] = entry.Value;
                }
            }
        }

        if (casError != null)
        {
            // A failed comparison answers with return code 252 and sends no change event.
            QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted, returnCode: ReturnCodePropertiesConflict, debugMessage: casError);
            return;
        }

        QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);

        // Actor property changes are announced with a freshly built event to every actor in the
        // room, the sender included.
        if (target != 0)
        {
            int senderNr = session.Actor?.ActorNr ?? 0;
            var changed = new ParameterDictionary();
            changed.Add(PkProperties, props);
            changed.Add(PkTargetActorNr, target);
            changed.Add(PkActorNr, senderNr);
            if (session.Room != null)
            {
                var recipients = new List<ClientSession>();
                lock (Lock)
                {
                    foreach (VActor a in session.Room.Actors)
                    {
                        if (a.Session != null)
                            recipients.Add(a.Session);
                    }
                }
                foreach (ClientSession recipient in recipients)
                    SendEvent(recipient, EvPropertiesChanged, changed);
            }
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev PropertiesChanged(253) actorNr={target} (canonical) to everyone");
            return;
        }

        // Room properties: forward the request body itself as the event.
        byte[] forward = new byte[rawBody.Length];
        Buffer.BlockCopy(rawBody, 0, forward, 0, rawBody.Length);
        // Room properties reuse the request body: byte 0, the operation code, becomes 253 and the
        // parameters go unchanged, reliably, to everyone including the sender.
        forward[0] = EvPropertiesChanged;
        BroadcastEventRaw(session, forward, false, true);
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev PropertiesChanged(253) actorNr={target} (raw forward) to everyone");
    }

    /// <summary>
    /// op 253 RaiseEvent: handles cache operations, forwards voice events in
    /// voice rooms canonically and relays everything else as raw events.
    /// </summary>
    private static void HandleRaiseEvent(ClientSession session, OperationRequest req, byte[] rawBody, List<byte[]> payloads, bool encrypted, bool unreliable)
    {
        req.Parameters.TryGetValue(PkEvCode, out object? evCodeObj);
        // A non-byte event code is converted; a missing one becomes 0.
        byte evCode = evCodeObj is byte code ? code : Convert.ToByte(evCodeObj ?? (byte)0);
        int cache = req.Parameters.TryGetValue(PkCache, out object? cacheObj) ? Convert.ToInt32(cacheObj) : 0;
        int receiver = req.Parameters.TryGetValue(PkReceiverGroup, out object? receiverObj) ? Convert.ToInt32(receiverObj ?? 0) : 0;
        // An empty target list counts as none, so routing falls back to the receiver group.
        int[]? targetActors = req.Parameters.TryGetValue(PkActors, out object? actorsObj) && actorsObj is int[] actors && actors.Length != 0 ? actors : null;

        int[]? cachedViewIds = null;
        // View ids are extracted only for events 200 and 202, to tag cache entries for later
        // removal by cache option 6.
        if ((evCode == 200 || evCode == 202) && req.Parameters.TryGetValue(PkData, out object? content))
            TryParseViewIdList(content, out cachedViewIds);

        VRoom? room = session.Room;
        // RaiseEvent outside a room gets an empty success response; inside a room none of the
        // paths below queues an operation response.
        if (room == null)
        {
            QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
            return;
        }
        room.LastActivityTick = Environment.TickCount;
        int sender = session.Actor?.ActorNr ?? 0;

        if (Plugin.Verbose && (evCode == 202 || (evCode == 200 && _evDumpCount < 40)))
        {
            if (evCode == 200)
                _evDumpCount++;
            var hex = new StringBuilder();
            for (int i = 0; i < Math.Min(120, rawBody.Length); i++)
                hex.Append(rawBody[i].ToString("X2")).Append(' ');
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] ev {evCode} from {sender} body: {hex}");
        }

        // Option 6 removes cached event-200 entries whose view ids overlap the request's data and
        // then stops; if the data yields no ids, the request falls through and is relayed like any
        // other event.
        if (cache == 6)
        {
            // Remove cached ev200 events by view id; the cache op itself is not relayed.
            if (req.Parameters.TryGetValue(PkData, out object? removal) && TryParseViewIdList(removal, out int[]? removalIds) && removalIds != null && removalIds.Length != 0)
            {
                int purged;
                lock (Lock)
                    purged = room.Cache.RemoveAll(ce => ce.EvCode == 200 && ce.ViewIds != null && MatchesAnyViewId(ce.ViewIds, removalIds));
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] cache=6: purged {purged} cached ev200 event(s) by viewId ({string.Join(",", removalIds)}) - cache op not relayed");
                return;
            }
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] cache=6: removal content unparsable - relayed without purge (fail-safe)");
        }
        else if (cache == 7)
        {
            // Remove non-global cache entries of actors no longer in the room.
            int purged;
            // Option 7 drops non-global entries whose sender no longer has an actor in the room,
            // and is never relayed.
            lock (Lock)
                purged = room.Cache.RemoveAll(ce => !ce.Global && !room.Actors.Exists(a => a.ActorNr == ce.Sender));
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] cache=7: purged {purged} cache entry(ies) of departed authors - cache op not relayed");
            return;
        }

        bool voiceEvent = evCode == 202 || evCode == 203;
        // In voice rooms, events 202 and 203 are rebuilt with only keys 245 and 254 instead of
        // being patched from the request.
        if (voiceEvent && room.Name.EndsWith("_voice_", StringComparison.Ordinal))
        {
            object? voiceData = null;
            // Without key 245 the event code value under 244 becomes the data; with neither, the
            // event is relayed raw.
            if (req.Parameters.TryGetValue(PkData, out object? data))
                voiceData = data;
            else if (req.Parameters.TryGetValue(PkEvCode, out object? codeData))
                voiceData = codeData;

            if (voiceData == null)
            {
                RelayEventRaw(room, session, evCode, sender, cache, rawBody, targetActors, receiver, unreliable, cachedViewIds);
                return;
            }

            var evParams = new ParameterDictionary();
            evParams.Add(PkData, voiceData);
            // The sender (param 254, int) goes in last, written by the selected serializer.
            evParams.Add(PkActorNr, sender);
            byte[] body = BuildEventBody(evCode, evParams);

            if (evCode == 202)
            {
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev 202 (voice info) from {sender}: canonical forward (245 key)");
            }
            else
            {
                session.VoiceFramesSent++;
                int frames = session.VoiceFramesSent;
                if ((frames == 1 || frames % 500 == 0) && Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev 203 (voice) from {sender}: {frames} frames so far");
            }
            // Rebuilt voice events are never cached, whatever the cache option.
            RouteEventBody(room, session, evCode, sender, body, targetActors, receiver, unreliable);
            return;
        }

        RelayEventRaw(room, session, evCode, sender, cache, rawBody, targetActors, receiver, unreliable, cachedViewIds);
    }

    /// <summary>
    /// Turn the RaiseEvent request body into an event body (event code, one more
    /// parameter: the sender), cache it if requested and route it.
    /// </summary>
    private static void RelayEventRaw(VRoom room, ClientSession session, byte evCode, int sender, int cache, byte[] rawBody, int[]? targetActors, int receiver, bool unreliable, int[]? cachedViewIds)
    {
        byte[] evBody;
        if (_serializer is Protocol18)
        {
            // The patch below writes GpBinaryV16's count width and int type code; under V18 the
            // request's parameters are serialized anew as the event, the sender added.
            var evParams = new ParameterDictionary();
            foreach (KeyValuePair<byte, object> p in _serializer.DeserializeOperationRequest(new StreamBuffer(rawBody), default(IProtocol.DeserializationFlags)).Parameters)
                evParams[p.Key] = p.Value;
            // Parameters are copied as deserialized, and key 254 is set last, overwriting any
            // sender value the client sent.
            evParams[PkActorNr] = sender;
            evBody = BuildEventBody(evCode, evParams);
        }
        else
        {
            // Protocol16 body: byte 0 operation code, bytes 1-2 big-endian parameter count, then
            // the parameters. Byte 0 becomes the event code, the count rises by one and six bytes
            // are appended: key 254, type 'i' and the sender as a big-endian int. Example: 4
            // parameters and sender 3 give count 5 and the tail FE 69 00 00 00 03.
            int paramCount = rawBody.Length >= 3 ? rawBody[1] << 8 | rawBody[2] : 0;
            int newCount = paramCount + 1;
            evBody = new byte[rawBody.Length + 6];
            evBody[0] = evCode;
            evBody[1] = (byte)(newCount >> 8);
            evBody[2] = (byte)(newCount & 0xFF);
            Buffer.BlockCopy(rawBody, 3, evBody, 3, rawBody.Length - 3);
            int at = rawBody.Length;
            evBody[at] = PkActorNr;
            evBody[at + 1] = (byte)'i';
            evBody[at + 2] = (byte)(sender >> 24);
            evBody[at + 3] = (byte)(sender >> 16);
            evBody[at + 4] = (byte)(sender >> 8);
            evBody[at + 5] = (byte)(sender & 0xFF);
        }

        // Options 4 and 5 cache the patched body; 5 marks it global, so it survives its sender
        // leaving and cache option 7.
        if (cache == CacheAddedToRoomCache || cache == CacheAddedToRoomCacheGlobal)
        {
            lock (Lock)
            {
                room.Cache.Add(new CachedEvent
                {
                    EvCode = evCode,
                    Sender = sender,
                    RawBody = evBody,
                    Global = cache == CacheAddedToRoomCacheGlobal,
                    ViewIds = cachedViewIds,
                    Critical = evCode == 202,
                });
                // Past 256 entries the oldest non-critical entry is removed, or the oldest of all
                // if every entry is critical; event 202 entries are critical.
                if (room.Cache.Count > MaxCachedEventsPerRoom)
                {
                    int victim = room.Cache.FindIndex(ce => !ce.Critical);
                    room.Cache.RemoveAt(victim < 0 ? 0 : victim);
                    if (!room.CacheCapLogged)
                    {
                        room.CacheCapLogged = true;
                        if (Plugin.Verbose)
                            Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] room '{room.Name}' cache exceeded {MaxCachedEventsPerRoom} events - oldest evicted (FIFO, logged once per room)");
                    }
                }
            }
        }

        // Cached events are still routed now, so current actors get them immediately and late
        // joiners through the replay.
        RouteEventBody(room, session, evCode, sender, evBody, targetActors, receiver, unreliable);

        // Raw event 203 also counts toward the voice-silence report.
        if (evCode == 203)
        {
            session.VoiceFramesSent++;
            int frames = session.VoiceFramesSent;
            if ((frames == 1 || frames % 500 == 0) && Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev 203 (voice) from {sender}: {frames} frames so far");
        }
        else if (Plugin.Verbose)
        {
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev {evCode} (raw forward) from {sender} receiver={receiver} targets={targetActors?.Length.ToString() ?? "group"} cache={cache}");
        }
    }

    /// <summary>
    /// Deliver an event body: to the target actors if given, else to the master
    /// client (receiver 2), to everyone (receiver 1) or to everyone but the sender.
    /// </summary>
    private static void RouteEventBody(VRoom room, ClientSession session, byte evCode, int sender, byte[] evBody, int[]? targetActors, int receiver, bool unreliable)
    {
        if (targetActors != null)
        {
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] ev {evCode} targeted at [{string.Join(",", targetActors)}] (sender {sender})");
            lock (Lock)
            {
                // Targets not in the room or without a session are skipped; the sender gets a copy
                // only if it listed itself.
                foreach (int nr in targetActors)
                {
                    VActor? target = room.Actors.Find(x => x.ActorNr == nr);
                    if (target?.Session != null)
                        SendEventRaw(target.Session, evBody, unreliable);
                }
            }
            return;
        }

        if (receiver == 2)
        {
            lock (Lock)
            {
                // The master is the actor whose number is stored as an int under byte key 248;
                // with no match nothing is sent.
                int masterId = room.GameProps.TryGetValue(RpMasterClientId, out object? m) && m is int mid ? mid : 0;
                VActor? master = room.Actors.Find(x => x.ActorNr == masterId);
                if (master?.Session != null)
                    SendEventRaw(master.Session, evBody, unreliable);
            }
            return;
        }

        // Receiver 1 includes the sender.
        if (receiver == 1)
        {
            List<ClientSession> all;
            lock (Lock)
            {
                all = new List<ClientSession>(room.Actors.Count);
                foreach (VActor a in room.Actors)
                {
                    if (a.Session != null)
                        all.Add(a.Session);
                }
            }
            foreach (ClientSession s in all)
                SendEventRaw(s, evBody, unreliable);
            return;
        }

        // Any other receiver value goes to everyone except the sender.
        BroadcastEventRaw(session, evBody, unreliable, false);
    }

    /// <summary>
    /// Accepts a single number of any integer width or an int array; for an object array only its
    /// first element is examined, and a long is truncated to int.
    /// </summary>
    private static bool TryParseViewIdList(object? content, out int[]? viewIds)
    {
        viewIds = null;
        if (content is object[] array)
        {
            if (array.Length == 0)
                return false;
            content = array[0];
        }

        switch (content)
        {
            case int i:
                viewIds = new[] { i };
                return true;
            case int[] ids:
                viewIds = ids;
                return true;
            case byte b:
                viewIds = new int[] { b };
                return true;
            case short s:
                viewIds = new int[] { s };
                return true;
            case long l:
                viewIds = new[] { (int)l };
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True when the two lists share any id, found by a pairwise scan.
    /// </summary>
    private static bool MatchesAnyViewId(int[] cached, int[] removal)
    {
        foreach (int c in cached)
        {
            foreach (int r in removal)
            {
                if (c == r)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The success response is queued before the actor is removed; the others get a leave event,
    /// and the session stays open and may join again.
    /// </summary>
    private static void HandleLeave(ClientSession session, OperationRequest req, List<byte[]> payloads, bool encrypted)
    {
        QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
        RemoveActorFromRoom(session);
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] left room");
    }

    /// <summary>op 251 GetProperties: room properties and the (optionally filtered) actor properties.</summary>
    private static void HandleGetProperties(ClientSession session, OperationRequest req, List<byte[]> payloads, bool encrypted)
    {
        // Outside a room the response is empty. Key 254 narrows actor properties to one actor; 0,
        // a negative or a non-integer value returns all of them.
        VRoom? room = session.Room;
        var response = new ParameterDictionary();
        if (room != null)
        {
            int actorFilter = 0;
            if (req.Parameters != null && req.Parameters.TryGetValue(PkActorNr, out object? filter))
            {
                actorFilter = filter switch { int i => i, byte b => b, short s => s, _ => 0 };
            }

            response[PkGameProperties] = room.GameProps;
            var actorProps = new Hashtable();
            foreach (VActor actor in room.Actors)
            {
                if (actorFilter <= 0 || actor.ActorNr == actorFilter)
                    actorProps[actor.ActorNr] = actor.Props;
            }
            response[PkActorProperties] = actorProps;
        }
        QueueOperationResponse(session, req.OperationCode, response, payloads, encrypted);
    }

    /// <summary>Look up a room property stored under a byte, int or short key.</summary>
    private static bool TryGetRoomProp(Hashtable? props, byte key, out object? value)
    {
        // Keys are boxed, so byte 248, int 248 and short 248 are distinct keys; each width is
        // tried in turn.
        value = null;
        if (props == null)
            return false;
        if (props.TryGetValue(key, out value))
            return true;
        if (props.TryGetValue((int)key, out value))
            return true;
        if (props.TryGetValue((short)key, out value))
            return true;
        return false;
    }

    /// <summary>
    /// An absent or unrecognized IsOpen value counts as open.
    /// </summary>
    private static bool IsRoomClosed(VRoom room)
    {
        if (!TryGetRoomProp(room.GameProps, RpIsOpen, out object? isOpen))
            return false;
        return isOpen switch
        {
            bool b => !b,
            int i => i == 0,
            byte by => by == 0,
            _ => false,
        };
    }

    /// <summary>
    /// An absent or non-positive MaxPlayers means no limit. Example: MaxPlayers 4 with 4 actors is
    /// full.
    /// </summary>
    private static bool IsRoomFull(VRoom room)
    {
        if (!TryGetRoomProp(room.GameProps, RpMaxPlayers, out object? raw))
            return false;
        int maxPlayers = raw switch { int i => i, byte b => b, short s => s, _ => 0 };
        return maxPlayers > 0 && room.Actors.Count >= maxPlayers;
    }

    /// <summary>Look up a hashtable entry, also trying the key as byte/int/short.</summary>
    private static bool TryGetHashtableEntry(Hashtable table, object key, out object? value)
    {
        // An int is retried as byte only within 0 to 255, and a short only when non-negative; an
        // int key is never retried as short.
        if (table.TryGetValue(key, out value))
            return true;
        switch (key)
        {
            case byte b:
                return table.TryGetValue((int)b, out value) || table.TryGetValue((short)b, out value);
            case int i when i >= 0 && i <= 255:
                return table.TryGetValue((byte)i, out value);
            case short s when s >= 0:
                return table.TryGetValue((byte)s, out value) || table.TryGetValue((int)s, out value);
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches key 248 in all three integer widths, so a non-master cannot set the master key under
    /// a different width.
    /// </summary>
    private static bool IsMasterClientIdKey(object key)
    {
        return key switch
        {
            byte b => b == RpMasterClientId,
            int i => i == RpMasterClientId,
            short s => s == RpMasterClientId,
            _ => false,
        };
    }

    // ------------------------------------------------------------------
    // Outgoing payloads
    // ------------------------------------------------------------------

    private static byte[] BuildEventBody(byte evCode, ParameterDictionary evParams)
    {
        // Copies the parameters into an EventData and serializes it with the current serializer;
        // the result carries no F3 header.
        var ev = new EventData { Code = evCode };
        foreach (KeyValuePair<byte, object> p in evParams)
            ev.Parameters[p.Key] = p.Value;
        var stream = new StreamBuffer(256);
        _serializer.SerializeEventData(stream, ev, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Wrap a payload in one reliable command on channel 0, or in fragment
    /// commands when it exceeds the fragment threshold.
    /// </summary>
    private static List<byte[]> BuildOutgoingReliableCommands(ClientSession session, byte[] payload, bool track = true)
    {
        // A payload of up to 1100 bytes takes one sequence on channel 0; with track false it is
        // sent once and never retransmitted.
        if (payload == null || payload.Length <= OutgoingFragmentThreshold)
        {
            int seq = session.NextServerReliableSeq++;
            byte[] cmd = EnetCodec.BuildReliablePayload(0, seq, payload);
            if (track)
                session.TrackUnacked(seq, cmd);
            return new List<byte[]>(1) { cmd };
        }

        // Larger payloads take one sequence per fragment from the current counter and are always
        // tracked, whatever track says. Example: counter 20 and 3 fragments use 20 to 22 and leave
        // 23.
        int startSeq = session.NextServerReliableSeq;
        List<byte[]>? fragments = EnetCodec.BuildFragmentCommands(startSeq, payload, 0);
        // A payload beyond the codec's fragment limits is dropped without consuming a sequence.
        if (fragments == null)
        {
            if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
                Plugin.Log.LogError($"[vserver:{session.SourceKey}] outgoing payload {payload.Length}B exceeds fragment limits (max {MaxFragmentCount} x {OutgoingFragmentThreshold}B = {MaxFragmentCount * OutgoingFragmentThreshold}B, total max {MaxFragmentTotalBytes}B) - payload dropped");
            return new List<byte[]>();
        }

        session.NextServerReliableSeq = startSeq + fragments.Count;
        for (int i = 0; i < fragments.Count; i++)
            session.TrackUnacked(startSeq + i, fragments[i]);
        if (Plugin.Verbose)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> fragmented outgoing payload: {payload.Length}B -> {fragments.Count} fragment(s), seq {startSeq}..{startSeq + fragments.Count - 1}");
        return fragments;
    }

    /// <summary>Pack commands into datagrams bounded by command count and size.</summary>
    private static IEnumerable<byte[]> BuildBatchedDatagrams(ClientSession session, List<byte[]> commands)
    {
        // A new datagram starts when the current one holds 48 commands or the next command would
        // pass 1200 bytes with the header; a single oversized command still gets a datagram of its
        // own. Enumeration is lazy, so each timestamp is taken as its datagram is produced.
        var batch = new List<byte[]>();
        int batchBytes = EnetCodec.DatagramHeaderSize;
        foreach (byte[] cmd in commands)
        {
            if (batch.Count > 0 && (batch.Count >= MaxCommandsPerDatagram || batchBytes + cmd.Length > MaxDatagramBytes))
            {
                yield return EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, batch);
                batch = new List<byte[]>();
                batchBytes = EnetCodec.DatagramHeaderSize;
            }
            batch.Add(cmd);
            batchBytes += cmd.Length;
        }
        if (batch.Count > 0)
            yield return EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, batch);
    }

    /// <summary>
    /// Adds the event to the caller's reply list rather than to the per-target outgoing queue.
    /// </summary>
    private static void QueueEventPayload(ClientSession session, byte evCode, ParameterDictionary evParams, List<byte[]> payloads)
    {
        byte[] evBody = BuildEventBody(evCode, evParams);
        byte[] f3 = new byte[2 + evBody.Length];
        f3[0] = MsgMagic;
        f3[1] = MsgEvent;
        Buffer.BlockCopy(evBody, 0, f3, 2, evBody.Length);
        payloads.AddRange(BuildOutgoingReliableCommands(session, f3));
    }

    /// <summary>
    /// Same as QueueEventPayload for a body that is already serialized.
    /// </summary>
    private static void QueueEventPayloadRaw(ClientSession session, byte[] evBody, List<byte[]> payloads)
    {
        byte[] f3 = new byte[2 + evBody.Length];
        f3[0] = MsgMagic;
        f3[1] = MsgEvent;
        Buffer.BlockCopy(evBody, 0, f3, 2, evBody.Length);
        payloads.AddRange(BuildOutgoingReliableCommands(session, f3));
    }

    /// <summary>
    /// Wraps an already framed F3 message as tracked reliable commands.
    /// </summary>
    private static void QueueTrackedPayload(ClientSession session, List<byte[]> payloads, byte[] payload)
    {
        payloads.AddRange(BuildOutgoingReliableCommands(session, payload));
    }

    /// <summary>
    /// Per-channel counter starting at 1: a missing entry reads 0 and becomes 1, then 2, 3 and so
    /// on.
    /// </summary>
    private static int TakeOutgoingUnreliableSeq(ClientSession session, byte channel)
    {
        session.NextUnreliableSeq.TryGetValue(channel, out int seq);
        seq = seq == 0 ? 1 : seq + 1;
        session.NextUnreliableSeq[channel] = seq;
        return seq;
    }

    /// <summary>
    /// Unreliable events go on channel 0 and carry the last reliable sequence issued,
    /// NextServerReliableSeq minus one, beside their own counter.
    /// </summary>
    private static List<byte[]> BuildOutgoingUnreliableCommand(ClientSession session, byte[] payload)
    {
        int unreliableSeq = TakeOutgoingUnreliableSeq(session, 0);
        byte[] cmd = EnetCodec.BuildUnreliablePayload(0, session.NextServerReliableSeq - 1, unreliableSeq, payload);
        return new List<byte[]>(1) { cmd };
    }

    /// <summary>
    /// Sequences are taken under the lock; the commands go to QueueOutgoing, which holds them while
    /// a datagram is being handled.
    /// </summary>
    private static void SendEventRaw(ClientSession session, byte[] evBody, bool unreliable)
    {
        byte[] f3 = new byte[2 + evBody.Length];
        f3[0] = MsgMagic;
        f3[1] = MsgEvent;
        Buffer.BlockCopy(evBody, 0, f3, 2, evBody.Length);
        lock (Lock)
        {
            List<byte[]> cmds = unreliable ? BuildOutgoingUnreliableCommand(session, f3) : BuildOutgoingReliableCommands(session, f3);
            QueueOutgoing(session, cmds);
        }
    }

    /// <summary>Send an event body to every actor in the sender's room (the sender only when echoed).</summary>
    private static void BroadcastEventRaw(ClientSession session, byte[] evBody, bool unreliable, bool echoToSender = false)
    {
        // Recipients are collected under the lock and sent to afterwards; since
        // EchoVoiceFramesToSender is false, the sender is included only when echoToSender is set.
        var recipients = new List<ClientSession>();
        lock (Lock)
        {
            bool voiceRoom = session.Room != null && session.Room.Name.EndsWith("_voice_", StringComparison.Ordinal);
            bool includeSender = echoToSender || (voiceRoom && EchoVoiceFramesToSender);
            foreach (VActor actor in session.Room.Actors)
            {
                ClientSession? target = actor.Session;
                if (target != null && (includeSender || target != session))
                    recipients.Add(target);
            }
        }
        foreach (ClientSession target in recipients)
            SendEventRaw(target, evBody, unreliable);
    }

    /// <summary>
    /// Hold commands for a session while an incoming datagram is processed;
    /// outside of that they are sent immediately.
    /// </summary>
    private static void QueueOutgoing(ClientSession target, List<byte[]> cmds)
    {
        // With no datagram in progress the commands are batched and sent at once; otherwise they
        // are appended to the target's list in call order.
        if (cmds == null || cmds.Count == 0)
            return;
        if (_pendingOutgoing == null)
        {
            foreach (byte[] dg in BuildBatchedDatagrams(target, cmds))
                target.Send(dg);
            return;
        }
        if (!_pendingOutgoing.TryGetValue(target, out List<byte[]>? pendingCmds))
            _pendingOutgoing[target] = pendingCmds = new List<byte[]>();
        pendingCmds.AddRange(cmds);
    }

    /// <summary>
    /// The field is cleared before sending, so sends made during the flush go out directly instead
    /// of into a discarded queue.
    /// </summary>
    private static void FlushPendingOutgoing()
    {
        var pending = _pendingOutgoing;
        _pendingOutgoing = null;
        if (pending == null)
            return;
        foreach (var kvp in pending)
            foreach (byte[] dg in BuildBatchedDatagrams(kvp.Key, kvp.Value))
                kvp.Key.Send(dg);
    }

    /// <summary>
    /// Always reliable; used for server-built events such as join, leave and actor property
    /// changes.
    /// </summary>
    private static void SendEvent(ClientSession session, byte evCode, ParameterDictionary evParams)
    {
        byte[] evBody = BuildEventBody(evCode, evParams);
        byte[] f3 = new byte[2 + evBody.Length];
        f3[0] = MsgMagic;
        f3[1] = MsgEvent;
        Buffer.BlockCopy(evBody, 0, f3, 2, evBody.Length);
        lock (Lock)
        {
            List<byte[]> cmds = BuildOutgoingReliableCommands(session, f3);
            QueueOutgoing(session, cmds);
            if (Plugin.Verbose && cmds.Count > 0)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> SendEvent ev={evCode} ({cmds.Count} cmd(s), first seq {EnetCodec.ReadIntBE(cmds[0], 8)})");
        }
    }

    /// <summary>
    /// Skips the actor numbered exceptActorNr; a number not in the room includes everyone.
    /// </summary>
    private static void BroadcastEvent(VRoom room, byte evCode, ParameterDictionary evParams, int exceptActorNr)
    {
        List<ClientSession> recipients;
        lock (Lock)
        {
            recipients = new List<ClientSession>(room.Actors.Count);
            foreach (VActor actor in room.Actors)
            {
                if (actor.Session != null && actor.ActorNr != exceptActorNr)
                    recipients.Add(actor.Session);
            }
        }
        foreach (ClientSession target in recipients)
            SendEvent(target, evCode, evParams);
    }

    /// <summary>
    /// A null debug message is sent as an empty string.
    /// </summary>
    private static void QueueOperationResponse(ClientSession session, byte opCode, ParameterDictionary parameters, List<byte[]> payloads, bool encrypted, bool track = true, short returnCode = 0, string? debugMessage = null)
    {
        var response = new OperationResponse
        {
            OperationCode = opCode,
            ReturnCode = returnCode,
            DebugMessage = debugMessage ?? string.Empty,
            Parameters = parameters,
        };

        byte[] body;
        try
        {
            var stream = new StreamBuffer(256);
            _serializer.SerializeOperationResponse(stream, response, false);
            body = stream.ToArray();
        }
        catch (Exception ex)
        {
            if (ConsumeLogSlot(ParseLogLastTick, session.SourceKey, LogRateIntervalMs))
            {
                if (Plugin.Verbose) Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to serialize OperationResponse: {ex}");
                else Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to serialize OperationResponse: {ex.GetType().Name}: {ex.Message}");
            }
            // When serialization fails nothing is queued, so the request gets no response.
            return;
        }

        byte[] f3;
        // The response is encrypted only when the request was and a key exists; its type byte then
        // becomes 0x83.
        if (encrypted && session.Crypto != null)
        {
            byte[] cipher = (byte[])DhEncrypt.Invoke(session.Crypto, new object[] { body, 0, body.Length })!;
            f3 = new byte[2 + cipher.Length];
            f3[0] = MsgMagic;
            f3[1] = (byte)(MsgOperationResponse | MsgEncryptedFlag);
            Buffer.BlockCopy(cipher, 0, f3, 2, cipher.Length);
        }
        else
        {
            f3 = new byte[2 + body.Length];
            f3[0] = MsgMagic;
            f3[1] = MsgOperationResponse;
            Buffer.BlockCopy(body, 0, f3, 2, body.Length);
        }
        payloads.AddRange(BuildOutgoingReliableCommands(session, f3, track));
    }

    /// <summary>
    /// Remove the session's actor from its room: purges its non-global cached
    /// events, hands the master role to the first remaining actor if needed and
    /// announces Ev 254 Leave to the rest of the room.
    /// </summary>
    private static void RemoveActorFromRoom(ClientSession session)
    {
        // Room and Actor are cleared first, so a second call for the same session returns at once.
        VRoom? room = session.Room;
        VActor? actor = session.Actor;
        session.Room = null;
        session.Actor = null;
        if (room == null || actor == null)
            return;

        room.Actors.Remove(actor);
        room.LastActivityTick = Environment.TickCount;
        int[] remaining = room.Actors.ConvertAll(a => a.ActorNr).ToArray();
        // Only the leaver's non-global cache entries are purged; global ones stay for late
        // joiners.
        int purged = room.Cache.RemoveAll(ce => ce.Sender == actor.ActorNr && !ce.Global);
        if (purged > 0)
            Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] actor {actor.ActorNr} left room '{room.Name}': purged {purged} non-global cached event(s)");

        // The last actor leaving sends no event and leaves the room in place for PumpSessions to
        // remove after 10 minutes of inactivity.
        if (room.Actors.Count == 0)
        {
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] room '{room.Name}' is empty now");
            return;
        }

        var leaveEvent = new ParameterDictionary();
        leaveEvent.Add(PkActorNr, actor.ActorNr);
        leaveEvent.Add(PkActors, remaining);
        // The master role passes to the first remaining actor in join order only when the leaver
        // held it; the leave event then carries the new master under key 203.
        int newMaster = remaining.Length != 0 ? remaining[0] : 0;
        if (room.GameProps[RpMasterClientId] is int masterNr && masterNr == actor.ActorNr && newMaster > 0)
        {
            room.GameProps[RpMasterClientId] = newMaster;
            leaveEvent[PkMasterClientId] = newMaster;
        }
        BroadcastEvent(room, EvLeave, leaveEvent, actor.ActorNr);
    }

    /// <summary>Send an already framed F3 message reliably to one session.</summary>
    public static void SendEventToSession(string sourceKey, byte[] f3Message)
    {
        // Each command, fragments included, is sent in its own datagram immediately, bypassing
        // batching and the outgoing queue; an unknown key does nothing.
        lock (Lock)
        {
            if (!Sessions.TryGetValue(sourceKey, out ClientSession? session))
                return;
            foreach (byte[] cmd in BuildOutgoingReliableCommands(session, f3Message))
            {
                byte[] dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, new List<byte[]> { cmd });
                session.Send(dg);
            }
        }
    }

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    private sealed class VActor
    {
        /// <summary>
        /// Session is the owning client; Props holds this actor's properties and can be carried
        /// over to a rejoining client's new actor.
        /// </summary>
        public int ActorNr;
        public ClientSession? Session;
        public Hashtable Props = new Hashtable();
    }

    /// <summary>
    /// LastActivityTick drives empty-room removal; NextActorNr, Cache and GameProps are reset when
    /// a join finds the room empty; CacheCapLogged limits the overflow warning to once per room.
    /// </summary>
    private sealed class VRoom
    {
        public string Name = null!;
        public bool CacheCapLogged;
        public int LastActivityTick;
        public Hashtable GameProps = new Hashtable();
        public readonly List<VActor> Actors = new List<VActor>();
        public int NextActorNr = 1;
        public readonly List<CachedEvent> Cache = new List<CachedEvent>();
    }

    /// <summary>
    /// RawBody is the event body without the F3 header, ready for replay; ViewIds are set for
    /// events 200 and 202 and used by cache option 6; Critical entries are evicted last.
    /// </summary>
    private sealed class CachedEvent
    {
        public byte EvCode;
        public int Sender;
        public byte[] RawBody = null!;
        public bool Global;
        public int[]? ViewIds;
        public bool Critical;
    }

    /// <summary>
    /// Per-client protocol state: identity, crypto, room membership, reliable send and receive
    /// state, and four unacknowledged-command maps that all use the outgoing sequence as key.
    /// </summary>
    private sealed class ClientSession
    {
        public string SourceKey = null!;
        public int PeerId;
        public int Challenge;
        public object? Crypto;
        public VRoom? Room;
        public VActor? Actor;
        public string? Address;
        public int Port;
        public string? Peer;
        public string? AdvertiseAddress;
        public ulong SteamId;
        public int LastRecvTick;
        public int CreationTick;
        public bool JoinedOnce;
        public string? RejectCloseReason;
        public int VoiceFramesSent;
        public int VoiceFramesSentPrev;
        public bool AckDumped;
        public bool OurAckDumped;
        public List<byte[]>? PendingReplay;
        public Action<byte[]> Send = null!;

        /// <summary>
        /// The first-send tick survives re-tracking while the last-send tick is refreshed; the
        /// resend count is left unchanged.
        /// </summary>
        public void TrackUnacked(int seq, byte[] cmd)
        {
            int now = Environment.TickCount;
            UnackedCmds[seq] = cmd;
            if (!UnackedFirstTick.ContainsKey(seq))
                UnackedFirstTick[seq] = now;
            UnackedLastSentTick[seq] = now;
        }

        /// <summary>
        /// Clears receive, send and crypto state and leaves the room, which broadcasts a leave;
        /// PeerId, SourceKey and JoinedOnce are kept.
        /// </summary>
        public void ResetForNewIncarnation()
        {
            RxChannels.Clear();
            NextServerReliableSeq = 1;
            NextUnreliableSeq.Clear();
            Crypto = null;
            UnackedCmds.Clear();
            UnackedFirstTick.Clear();
            UnackedLastSentTick.Clear();
            UnackedResends.Clear();
            RemoveActorFromRoom(this);
        }

        /// <summary>
        /// Outgoing reliable sequences start at 1 per incarnation and are shared by all outgoing
        /// reliable commands, every one of them on channel 0.
        /// </summary>
        public int NextServerReliableSeq = 1;
        public readonly Dictionary<byte, int> NextUnreliableSeq = new Dictionary<byte, int>();
        public readonly Dictionary<byte, ChannelRx> RxChannels = new Dictionary<byte, ChannelRx>();
        public readonly Dictionary<int, byte[]> UnackedCmds = new Dictionary<int, byte[]>();
        public readonly Dictionary<int, int> UnackedFirstTick = new Dictionary<int, int>();
        public readonly Dictionary<int, int> UnackedLastSentTick = new Dictionary<int, int>();
        public readonly Dictionary<int, int> UnackedResends = new Dictionary<int, int>();
    }

    /// <summary>
    /// The cursor starts at 1; Pending keeps out-of-order commands sorted by sequence, Fragments
    /// keeps assemblies by start sequence, and PendingBytes sums the Size of the Pending entries.
    /// </summary>
    private sealed class ChannelRx
    {
        public int StallSinceTick;
        public int PendingBytes;
        public int LastUnreliableSeq;
        public int NextExpectedSeq = 1;
        public readonly SortedDictionary<int, EnetCodec.IncomingCommand> Pending = new SortedDictionary<int, EnetCodec.IncomingCommand>();
        public readonly Dictionary<int, FragmentAssembly> Fragments = new Dictionary<int, FragmentAssembly>();
    }

    /// <summary>
    /// Have marks which fragment numbers arrived, Received counts them and FirstTick drives the 30
    /// s timeout.
    /// </summary>
    private sealed class FragmentAssembly
    {
        public int StartSeq;
        public int FragmentCount;
        public int TotalLength;
        public int Received;
        public int FirstTick;
        public byte[] Buffer = Array.Empty<byte>();
        public bool[] Have = Array.Empty<bool>();
    }
}

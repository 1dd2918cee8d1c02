using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using Steamworks;
using Steamworks.Data;

namespace RepoSteamTransport.Transport
{
    // SdrFabric: the Steam relay / direct-UDP fabric. It holds the host's relay listeners and UDP listeners,
    // the client relay connections and the in-process loopback pipes, and pumps them all on the Unity thread.
    public static class SdrFabric
    {
        // The host's SteamId (own id when hosting, the remote host's when connecting as a client).
        public static ulong HostSteamId;

        // Accessor for other transports (UDP): this instance's LIVE Steam SteamId, or 0 if not logged on.
        public static ulong LocalSteamId =>
            SteamClient.IsValid ? SteamClient.SteamId.Value : 0;

        internal static readonly object Sync = new object();

        // Work marshalled onto the Unity thread, paired with a one-shot result the requesting thread awaits.
        // A throwing work item is logged by the pump and completes with a null result.
        private sealed class QueuedAction
        {
            public Func<object> Work;
            public TaskCompletionSource<object> Done;
            // Set by a requester whose bounded wait timed out; queued-but-undrained work is abandoned
            // instead of executing after its caller gave up.
            public volatile bool Abandoned;
        }

        // In-process client-to-server pipe keyed by socket id.
        private sealed class LoopbackPipe
        {
            public int SocketId;
            public int Port;
            public string Key;
            public Action<byte[]> Sink;
            public ConcurrentQueue<byte[]> ClientToServer = new ConcurrentQueue<byte[]>();
        }

        private static readonly ConcurrentQueue<QueuedAction> UnityActions = new ConcurrentQueue<QueuedAction>();
        private static readonly List<LoopbackPipe> Loopbacks = new List<LoopbackPipe>();
        private static readonly List<HostListener> Hosts = new List<HostListener>();
        private static readonly List<HostConnection> Clients = new List<HostConnection>();
        private static readonly List<UdpClient> UdpListeners = new List<UdpClient>();
        private static readonly ConcurrentQueue<(string SourceKey, byte[] Data, Action<byte[]> Send, string AdvertiseIp)> UdpInbox =
            new ConcurrentQueue<(string SourceKey, byte[] Data, Action<byte[]> Send, string AdvertiseIp)>();
        private static readonly Dictionary<string, int> UdpAllowlist = new Dictionary<string, int>();
        private static readonly HashSet<string> UdpSessionKeys = new HashSet<string>();

        private static int _nextLoopbackSocketId;
        private const int UdpInboxMaxQueued = 256;
        private const int UdpInboxDrainPerFrame = 128;
        private static int _udpInboxCount;
        private const int PhaseListenerCount = 3;

        private static volatile string _hostToken;
        private static volatile bool _hostTokenPublished;
        private static volatile string _hostLobbyToken;
        private const int HostTokenBytes = 8;
        private const int ZtPublishIntervalMs = 3000;
        private static int _ztPublishTick = Environment.TickCount - ZtPublishIntervalMs;

        public const string UdpHelloPrefix = "RREPO1|";
        public const string UdpHelloAckPrefix = "RREPO2|";
        private static readonly byte[] UdpHelloPrefixBytes = Encoding.ASCII.GetBytes(UdpHelloPrefix);
        private const int UdpAllowlistTtlMs = 300000;
        private const int UdpDropLogIntervalMs = 2000;
        private static int _udpDropLogTick;

        private static List<IPAddress> _localV4Cache;
        private static int _localV4CacheTick = Environment.TickCount - 10_000;

        private static int _receivedBatches;
        private static int _pumpErrorCount;
        private static int _connDumpTick;
        private const int LongFrameSuspensionMs = 2000;
        private static int _lastPumpTick = Environment.TickCount;

        // Bounded wait used by RunOnUnityThread: waited in 100 ms slices so a requester whose token has
        // fired stops waiting. A request abandoned by the requester is skipped when the pump drains it.
        private const int UnityActionWaitSliceMs = 100;
        private const int UnityActionWaitTimeoutMs = 5000;

        // Runs `work` on the Unity thread (via the transport pump) and returns its result; returns default
        // on cancellation or after the 5 s cap.
        internal static T RunOnUnityThread<T>(Func<T> work, CancellationToken token)
        {
            var action = new QueuedAction
            {
                Work = () => token.IsCancellationRequested ? default(T) : work(),
                Done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously),
            };
            UnityActions.Enqueue(action);
            int waited = 0;
            // Wait in 100 ms slices up to 5000 ms in total, so a cancelled token is noticed within
            // one slice. The count is the time asked for, not the time measured, so a slow wake-up
            // can make the real wait longer than 5 s.
            while (waited < UnityActionWaitTimeoutMs && !action.Done.Task.IsCompleted)
            {
                if (token.IsCancellationRequested) return default;
                int slice = Math.Min(UnityActionWaitSliceMs, UnityActionWaitTimeoutMs - waited);
                action.Done.Task.Wait(slice);
                waited += slice;
            }
            if (!action.Done.Task.IsCompleted)
            {
                // Mark the request abandoned so the pump resolves it with null instead of running
                // work whose caller has already returned default.
                action.Abandoned = true;
                return default;
            }
            var obj = action.Done.Task.Result;
            // Cancelled, throwing or abandoned work completes with null, and a result of another
            // type also maps to default(T).
            return obj is T typed ? typed : default;
        }

        // Fire-and-forget Unity-thread marshal for libraries without a native Unity-thread queue (Photon):
        // work runs on the next pump.
        internal static void PostToUnityThread(Action work)
        {
            UnityActions.Enqueue(new QueuedAction
            {
                Work = () => { work(); return null; },
                Done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously),
            });
        }

        // Resolves the remote SteamId behind a source key: "sdr:{steamId}:..." directly, or
        // "sdr:c{handle}:{port}" through the listeners' handle map. 0 when unknown.
        public static ulong GetRemotePeerSteamId(string sourceKey)
        {
            try
            {
                if (string.IsNullOrEmpty(sourceKey)) return 0;
                var parts = sourceKey.Split(':');
                if (parts.Length < 2 || parts[0] != "sdr") return 0;
                // A numeric second field is taken as the SteamId itself. For
                // "sdr:76561190000000000:7777" that number is returned without any lookup.
                if (ulong.TryParse(parts[1], out var direct)) return direct;
                var conn = parts[1];
                // Only the "c{handle}" form reaches the lookup. For "sdr:c42:7778", handle 42 is
                // looked for in every listener, regardless of the port field.
                if (conn.Length < 2 || conn[0] != 'c' || !uint.TryParse(conn.Substring(1), out var handle)) return 0;
                lock (Sync)
                {
                    foreach (var l in Hosts)
                        if (l.RemoteSteamIds.TryGetValue(handle, out var steamId)) return steamId;
                }
            }
            catch { }
            return 0;
        }

        // Registers (or re-targets) a loopback pipe for a local socket, then makes sure the host stack is up.
        public static void StartLoopback(int socketId, int port, Action<byte[]> sink)
        {
            lock (Sync)
            {
                // One pipe per socket id: a repeated start re-targets the existing pipe, and
                // datagrams already queued in it are kept.
                foreach (var pipe in Loopbacks)
                {
                    if (pipe.SocketId == socketId)
                    {
                        pipe.Port = port;
                        pipe.Key = $"loopback:{socketId}:{port}";
                        pipe.Sink = sink;
                        return;
                    }
                }
                Loopbacks.Add(new LoopbackPipe { SocketId = socketId, Port = port, Key = $"loopback:{socketId}:{port}", Sink = sink });
            }
            // StartHost runs outside the lock because it takes Sync itself and may make native
            // calls.
            StartHost();
        }

        public static void LoopbackSend(int socketId, int port, byte[] datagram)
        {
            lock (Sync)
            {
                // A send for an unregistered socket id is dropped without a log.
                foreach (var pipe in Loopbacks)
                {
                    if (pipe.SocketId == socketId)
                    {
                        pipe.ClientToServer.Enqueue(datagram);
                        return;
                    }
                }
            }
        }

        public static void UnregisterLoopbackSink(int socketId)
        {
            lock (Sync)
            {
                // Iterate backwards so that RemoveAt does not skip the entry after a removed one.
                for (int i = Loopbacks.Count - 1; i >= 0; i--)
                {
                    if (Loopbacks[i].SocketId == socketId) Loopbacks.RemoveAt(i);
                }
            }
        }

        // Raises the host stack: a session token, one relay listener per port, the LAN discovery responder
        // and direct-UDP listeners on the same ports. A no-op when the stack is already up.
        public static bool StartHost()
        {
            lock (Sync)
            {
                // Hosts being non-empty marks the stack as up. The check is released before the
                // listeners are created, so two concurrent callers could both get past it.
                if (Hosts.Count > 0) return true;
            }

            // Only the host role raises the remote-facing stack.
            if (!ModConfig.IsHostRole())
            {
                if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR] not the host role - remote-facing stack not raised");
                return false;
            }

            if (!SteamClient.IsValid)
            {
                Plugin.Log.LogError("[SDR] SteamClient is not initialized; cannot host.");
                return false;
            }
            try
            {
                // A fresh token on every start. It is unpublished until PumpZtPublish sees the
                // lobby hold it, so TryGetHostLanToken reports false until then.
                _hostToken = GenerateHostToken();
                _hostTokenPublished = false;
                // One relay listener per port. A bind failure therefore surfaces as an error
                // instead of a silently healthy-looking socket nobody can reach.
                foreach (int port in new[] { 7777, 7778, 7779 })
                {
                    // If this throws partway through the ports, the catch below takes down the
                    // listeners already added, so the next StartHost raises the whole stack.
                    var listener = SteamNetworkingSockets.CreateRelaySocket<HostListener>(port);
                    listener.VirtualPort = port;
                    lock (Sync) Hosts.Add(listener);
                }
                // HostSteamId is set before the LAN responder starts and before any hello ACK can
                // be sent, because both carry it.
                HostSteamId = SteamClient.SteamId.Value;
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] host listening on relay ports 7777/7778/7779 (SteamId {HostSteamId})");

                // Answer clients' LAN discovery datagrams, now that the token exists.
                LanDiscovery.StartHostResponder(HostSteamId, _hostToken);
                // Direct-UDP listeners ride the relay ports so a client in LAN/local-test
                // mode can reach the host without Steam relay.
                foreach (int port in new[] { 7777, 7778, 7779 })
                {
                    // A UDP bind failure is only logged, so the host can run with fewer than three
                    // UDP listeners. UdpPhaseListenersBound reports that case.
                    StartUdpListener(port);
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[SDR] failed to create relay socket: {ex}");
                StopHost();
                return false;
            }
        }

        private static void StartUdpListener(int port)
        {
            try
            {
                var udp = new UdpClient(port);
                lock (Sync) UdpListeners.Add(udp);
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] direct UDP listener on :{port} (LAN / local test mode)");
            }
            catch (Exception ex)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] UDP listener on :{port} unavailable: {ex.Message}");
            }
        }

        internal static bool UdpPhaseListenersBound()
        {
            // True only when all three phase ports are bound. Listeners are only added in
            // StartHost, so the count is at most 3.
            lock (Sync) return UdpListeners.Count >= PhaseListenerCount;
        }

        public static void StopHost()
        {
            HostListener[] hosts;
            UdpClient[] udps;
            string[] udpKeys;
            // Everything is detached under the lock, and closing and eviction happen outside it.
            // This is because EvictSession and the native Close may take other locks or take time.
            lock (Sync)
            {
                hosts = Hosts.ToArray();
                Hosts.Clear();
                udps = UdpListeners.ToArray();
                UdpListeners.Clear();
                UdpAllowlist.Clear();
                udpKeys = new string[UdpSessionKeys.Count];
                UdpSessionKeys.CopyTo(udpKeys);
                UdpSessionKeys.Clear();
                // Host stopped: clear the token (a new one is generated on the next start).
                _hostToken = null;
                _hostTokenPublished = false;
                _hostLobbyToken = null;
                // Rewind the publish tick so the next host start publishes on its first pump
                // instead of waiting 3 s.
                _ztPublishTick = Environment.TickCount - ZtPublishIntervalMs;
                // Drop datagrams queued for the torn-down endpoints.
                while (UdpInbox.TryDequeue(out _)) Interlocked.Decrement(ref _udpInboxCount);
            }
            foreach (var listener in hosts)
            {
                foreach (var kvp in listener.Connections)
                {
                    // The eviction keys use the same "sdr:c{handle}:{port}" form the listeners
                    // hand to VirtualServer, so each session is found by that key.
                    VirtualServer.EvictSession($"sdr:c{kvp.Key}:{listener.VirtualPort}", "host stack stopped");
                }
                listener.Connections.Clear();
                listener.RemoteSteamIds.Clear();
                while (listener.Inbox.TryDequeue(out _)) { }
                try { listener.Close(); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] relay socket :{listener.VirtualPort} close failed: {ex.Message}"); }
            }
            // UDP sessions are tracked separately as source keys, because UDP has no connection
            // object to iterate.
            foreach (var key in udpKeys) VirtualServer.EvictSession(key, "host stack stopped");
            foreach (var udpHandle in udps)
            {
                try { udpHandle.Close(); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] udp listener close failed: {ex.Message}"); }
            }
            LanDiscovery.StopHostResponder();
            LanDiscovery.InvalidateCache();
            if (hosts.Length > 0 && Plugin.Verbose) Plugin.Log.LogInfo("[SDR] host stack stopped: relay sockets closed, UDP listeners unbound, LAN responder stopped, allowlist cleared");
        }

        private static string GenerateHostToken()
        {
            byte[] bytes = new byte[HostTokenBytes];
            // 8 random bytes become 16 lowercase hex characters, for example 0x0a,0xff,... gives
            // "0aff...".
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder(16);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // Host-only: the host's session token, set at StartHost and cleared at StopHost.
        // Reports false while the token is absent, unpublished, or empty.
        internal static bool TryGetHostLanToken(out string token)
        {
            token = _hostToken;
            // _hostToken is read once into a local, so a concurrent StopHost cannot null it
            // between the check and the out value.
            return !string.IsNullOrEmpty(token) && _hostTokenPublished;
        }

        // Refreshed from lobby data by PumpZtPublish; null when the lobby carries no token.
        private static void RefreshHostLobbyToken()
        {
            try
            {
                if (ModConfig.TryGetLobby(out var lobby) && lobby.Id.IsValid)
                {
                    var v = lobby.GetData("rtok");
                    // An empty lobby value is normalized to null, so callers only need to test for
                    // null.
                    _hostLobbyToken = string.IsNullOrEmpty(v) ? null : v;
                }
                else _hostLobbyToken = null;
            }
            catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] rtok refresh failed: {ex.Message}"); }
        }

        public static string GetHostLobbyToken()
        {
            return _hostLobbyToken;
        }

        // Host-only, rate-limited: publish the host's ZeroTier address ("ztip") and session token ("rtok")
        // as lobby data, writing only when the lobby's value differs. Skipped while no relay listener is up,
        // so an address is never published for a stopped host.
        private static void PumpZtPublish()
        {
            int now = Environment.TickCount;
            // Wrap-safe interval test: subtracting int ticks stays correct when
            // Environment.TickCount overflows after about 24.9 days.
            if (now - _ztPublishTick < ZtPublishIntervalMs) return;
            RefreshHostLobbyToken();
            // Offline guard under the same lock StopHost clears under.
            lock (Sync) { if (Hosts.Count == 0) return; }
            _ztPublishTick = now;
            try
            {
                if (ModConfig.TryGetLobby(out var lobby) && lobby.Id.IsValid)
                {
                    var ip = ModConfig.GetZeroTierIp();
                    if (!string.IsNullOrEmpty(ip))
                    {
                        var current = lobby.GetData("ztip");
                        // Compare before SetData to avoid rewriting unchanged lobby data every 3
                        // s.
                        if (current != ip && lobby.SetData("ztip", ip) && Plugin.Verbose)
                            Plugin.Log.LogInfo($"[ZT] published ZeroTier address to lobby: {ip}");
                    }
                    var tok = _hostToken;
                    if (!string.IsNullOrEmpty(tok))
                    {
                        // The token counts as published once the lobby holds our value.
                        var current = lobby.GetData("rtok");
                        // A token already present in the lobby, for example from an earlier write,
                        // counts as published without writing it again.
                        if (current == tok) _hostTokenPublished = true;
                        else if (lobby.SetData("rtok", tok))
                        {
                            _hostTokenPublished = true;
                            if (Plugin.Verbose) Plugin.Log.LogInfo("[ZT] published host session token to lobby (rtok)");
                        }
                    }
                }
            }
            catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[ZT] lobby publish failed: {ex.Message}"); }

            // Stale allowlist entries are swept at the same 3 s cadence, and only while hosting.
            SweepUdpAllowlist(now);
        }

        // Rate-limited log for datagrams the transport deliberately drops.
        private static void LogUdpDropVerbose(string message)
        {
            int now = Environment.TickCount;
            // At most one drop warning per 2 s, so a flood of rejected datagrams does not flood
            // the log.
            if (now - _udpDropLogTick < UdpDropLogIntervalMs) return;
            _udpDropLogTick = now;
            if (Plugin.Verbose) Plugin.Log.LogWarning(message);
        }

        // A UDP hello starts with the hello prefix, followed by the host session token.
        private static bool IsUdpHello(byte[] datagram)
        {
            if (datagram == null || datagram.Length < UdpHelloPrefixBytes.Length) return false;
            for (int i = 0; i < UdpHelloPrefixBytes.Length; i++)
                if (datagram[i] != UdpHelloPrefixBytes[i]) return false;
            return true;
        }

        private static bool UdpPeerAllowed(string peerKey, int now)
        {
            lock (Sync)
            {
                if (!UdpAllowlist.TryGetValue(peerKey, out var t)) return false;
                // An entry older than 300000 ms (5 min) is refused here even if the sweep has not
                // removed it yet.
                return now - t <= UdpAllowlistTtlMs;
            }
        }

        private static void AuthorizeUdpPeer(string peerKey, int now)
        {
            lock (Sync) UdpAllowlist[peerKey] = now;
        }

        private static void SweepUdpAllowlist(int now)
        {
            lock (Sync)
            {
                // Stale keys are collected first, because removing from a Dictionary while
                // enumerating it throws.
                if (UdpAllowlist.Count == 0) return;
                List<string> stale = null;
                foreach (var kvp in UdpAllowlist)
                    if (now - kvp.Value > UdpAllowlistTtlMs)
                    {
                        (stale ?? (stale = new List<string>())).Add(kvp.Key);
                    }
                if (stale != null) foreach (var k in stale) UdpAllowlist.Remove(k);
            }
        }

        // A valid hello is what opens an endpoint: it allowlists the peer and answers with the host's SteamId.
        private static void HandleUdpHello(UdpClient listener, IPEndPoint peer, byte[] datagram, int now, int listenPort)
        {
            // The token is everything after the 7-byte prefix. A bare "RREPO1|" gives an empty
            // token, which never matches.
            var token = Encoding.ASCII.GetString(datagram, UdpHelloPrefixBytes.Length, datagram.Length - UdpHelloPrefixBytes.Length);
            // A hello carrying a different or missing token is refused: no allowlist grant, no ACK.
            // The token exists from StartHost on and reaches clients through the lobby and LAN discovery.
            var tok = _hostToken;
            // Ordinal comparison: the token is lowercase hex, compared byte for byte.
            if (string.IsNullOrEmpty(tok) || !string.Equals(token, tok, StringComparison.Ordinal))
            {
                LogUdpDropVerbose($"[SDR] udp hello rejected (token mismatch): {peer} on :{listenPort}");
                return;
            }
            var key = peer.ToString();
            // The grant is keyed by the full "ip:port" endpoint, so another port on the same
            // machine needs its own hello.
            AuthorizeUdpPeer(key, now);
            try
            {
                // The ACK carries HostSteamId as decimal text after the "RREPO2|" prefix.
                var ack = Encoding.ASCII.GetBytes(UdpHelloAckPrefix + HostSteamId.ToString());
                listener.Send(ack, ack.Length, peer);
            }
            catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] udp hello ack failed: {ex.Message}"); }
            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] udp hello accepted: {key} on :{listenPort} (allowlisted, window {UdpAllowlistTtlMs / 1000}s)");
        }

        public static void PumpUdpLoop()
        {
            while (true)
            {
                try { PumpUdp(); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[udp] background pump failed: {ex.Message}"); }
                // Sleep 2 ms between passes so this background thread does not spin a core while
                // the sockets are idle.
                Thread.Sleep(2);
            }
        }

        // A single faulting listener (socket closed under us mid-iteration) is skipped for that pass
        // instead of aborting the whole pass.
        private static void PumpUdp()
        {
            UdpClient[] listeners;
            lock (Sync) listeners = UdpListeners.ToArray();
            foreach (var listener in listeners)
            {
                try { PumpUdpListener(listener); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] udp pump listener skipped: {ex.Message}"); }
            }
        }

        private static void PumpUdpListener(UdpClient listener)
        {
            // The listen port is read once per pass. If the socket is closed, this throws and
            // PumpUdp skips the listener.
            int listenPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            // Drain every datagram already queued before returning to the sleep.
            while (listener.Available > 0)
            {
                try
                {
                    var remoteEP = new IPEndPoint(IPAddress.Any, 0);
                    var datagram = listener.Receive(ref remoteEP);
                    int now = Environment.TickCount;
                    // Hellos are handled before the allowlist check, since a hello is the only way
                    // to get onto the allowlist.
                    if (IsUdpHello(datagram))
                    {
                        HandleUdpHello(listener, remoteEP, datagram, now, listenPort);
                        continue;
                    }
                    var peerKey = remoteEP.ToString();
                    if (!UdpPeerAllowed(peerKey, now))
                    {
                        LogUdpDropVerbose($"[SDR] udp drop (endpoint not allowlisted): {peerKey} on :{listenPort}");
                        continue;
                    }
                    // Each accepted datagram refreshes the peer's grant, so the 5 min window only
                    // expires after 5 min of silence.
                    AuthorizeUdpPeer(peerKey, now);
                    var advertise = ResolveAdvertiseIp(remoteEP.Address);
                    var sourceKey = $"udp:{listenPort}:{remoteEP}";
                    var peer = remoteEP;
                    // The key is recorded so that StopHost can evict this UDP session.
                    lock (Sync) UdpSessionKeys.Add(sourceKey);
                    // Bounded inbox: a datagram arriving over the cap is dropped.
                    if (Interlocked.Increment(ref _udpInboxCount) > UdpInboxMaxQueued)
                    {
                        Interlocked.Decrement(ref _udpInboxCount);
                        LogUdpDropVerbose($"[SDR] udp inbox full (>{UdpInboxMaxQueued}) - datagram dropped: {peerKey} on :{listenPort}");
                        continue;
                    }
                    // Replies go back out the same endpoint the datagram arrived on.
                    UdpInbox.Enqueue((sourceKey, datagram, (byte[] b) => listener.Send(b, b.Length, peer), advertise));
                }
                catch (Exception ex)
                {
                    if (Plugin.Verbose) Plugin.Log.LogError($"[SDR] udp pump: {ex.Message}");
                    // After a receive fault the pass ends for this listener, and the next pass
                    // tries again.
                    break;
                }
            }
        }

        // Pick the local interface address to advertise for an inbound datagram: the interface sharing the
        // datagram's /24, else the first local IPv4. Candidates are re-derived at most every 10 s.
        private static string ResolveAdvertiseIp(IPAddress remote)
        {
            int now = Environment.TickCount;
            // The cache is refreshed when null or older than 10 s, using wrap-safe tick
            // subtraction.
            if (_localV4Cache == null || now - _localV4CacheTick > 10_000)
            {
                var fresh = new List<IPAddress>();
                try
                {
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != OperationalStatus.Up) continue;
                        foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.Loopback.Equals(ua.Address)) continue;
                            fresh.Add(ua.Address);
                        }
                    }
                }
                catch { /* interface enumeration can fail in sandboxes; fall through to the fallback path */ }
                _localV4Cache = fresh;
                _localV4CacheTick = now;
            }
            if (remote != null && remote.AddressFamily == AddressFamily.InterNetwork)
            {
                var rb = remote.GetAddressBytes();
                if (rb.Length == 4)
                {
                    foreach (var cand in _localV4Cache)
                    {
                        var cb = cand.GetAddressBytes();
                        if (cb.Length == 4 && cb[0] == rb[0] && cb[1] == rb[1] && cb[2] == rb[2]) return cand.ToString();
                    }
                }
            }
            // Null when no up, non-loopback IPv4 interface exists, or when enumeration failed.
            return _localV4Cache.Count > 0 ? _localV4Cache[0].ToString() : null;
        }

        // Driven once per Unity Update. A frame gap above the long-frame threshold suspends the session
        // eviction/give-up timers for one cycle.
        public static void Pump()
        {
            int now = Environment.TickCount;
            int gap = now - _lastPumpTick;
            _lastPumpTick = now;
            // A frame gap over 2000 ms, such as a loading hitch, would otherwise look like peer
            // silence and trigger evictions.
            if (gap > LongFrameSuspensionMs)
            {
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] long frame {gap}ms - eviction/give-up timers suspended for one cycle");
                VirtualServer.SuspendTimersOneCycle();
            }

            // UDP datagrams queued off-thread by the background pump, drained first. Capped
            // per frame so a receive flood can't starve the game: whatever doesn't fit this frame waits,
            // bounded by the ring's 256-entry cap above.
            int drained = 0;
            // At most 128 datagrams per frame. The rest stay queued, and the total queue is
            // bounded at 256.
            while (drained < UdpInboxDrainPerFrame && UdpInbox.TryDequeue(out var dg))
            {
                Interlocked.Decrement(ref _udpInboxCount);
                drained++;
                try { VirtualServer.HandleClientDatagram(dg.SourceKey, dg.Data, dg.Send, dg.AdvertiseIp); }
                catch (Exception ex) { Plugin.Log.LogError($"[SDR] udp datagram processing failed ({dg.SourceKey}): {ex}"); }
            }

            // Drain Unity-thread-marshalled work before the relay receive pass: a blocked RunOnUnityThread
            // caller holds its bounded wait for this pass.
            while (UnityActions.TryDequeue(out var qa))
            {
                // Abandoned work is still completed with null, so the TaskCompletionSource never
                // stays pending.
                if (qa.Abandoned) { qa.Done.TrySetResult(null); continue; }
                object res = null;
                try { res = qa.Work(); }
                catch (Exception ex) { Plugin.Log.LogError($"[SDR] queued steam action failed: {ex}"); }
                qa.Done.TrySetResult(res);
            }

            HostListener[] hosts;
            HostConnection[] clients;
            LoopbackPipe[] loopbacks;

            // Snapshots are taken so that callbacks run outside Sync and may add or remove
            // connections without deadlocking.
            lock (Sync) { hosts = Hosts.ToArray(); clients = Clients.ToArray(); }
            lock (Sync) { loopbacks = Loopbacks.ToArray(); }

            // Loopback pipes: datagrams of a pipe without a sink are dropped.
            foreach (var pipe in loopbacks)
            {
                if (pipe.ClientToServer.IsEmpty) continue;
                var key = pipe.Key;
                var sink = pipe.Sink;
                while (pipe.ClientToServer.TryDequeue(out var dg))
                {
                    if (sink != null)
                        VirtualServer.HandleClientDatagram(key, dg, (b) => sink(b), null);
                }
            }

            // Relay receive pass
            try
            {
                int received = 0;
                // Each listener or connection processes up to 32 messages per pump.
                foreach (var l in hosts) received += l.Receive(32);
                foreach (var c in clients) received += c.Receive(32);
                // then verbose per-connection status diagnostics
                if (Environment.TickCount - _connDumpTick > 2000 && ConnectionsAny())
                {
                    _connDumpTick = Environment.TickCount;
                    foreach (var l in hosts)
                        foreach (var kvp in l.Connections)
                        {
                            try { if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR diag] :{l.VirtualPort} handle={kvp.Key}\n{kvp.Value.DetailedStatus()}"); }
                            catch (Exception dex) { if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR diag] :{l.VirtualPort} handle={kvp.Key} status query failed: {dex.Message}"); }
                        }
                }
                if (received > 0)
                {
                    _receivedBatches++;
                    // Only the first 8 batches that receive anything are logged.
                    if (_receivedBatches <= 8 && Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] receive pump: {received} message(s) pushed to callbacks");
                }
            }
            catch (Exception ex) { if (_pumpErrorCount < 3 && Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] receive pump failed: {ex}\n{ex.StackTrace}"); _pumpErrorCount++; }

            // Drain queues
            lock (Sync) { hosts = Hosts.ToArray(); clients = Clients.ToArray(); }
            foreach (var l in hosts)
            {
                while (l.Inbox.TryDequeue(out var rd))
                {
                    var conn = rd.Connection;
                    VirtualServer.HandleClientDatagram(rd.SourceKey, rd.Data,
                        (b) => conn.SendMessage(b, SendType.NoNagle, 0), null);
                }
            }
            foreach (var c in clients)
            {
                var sink = c.DataSink;
                // A client without a sink keeps its inbox until one is set, so nothing is lost
                // before that.
                if (sink == null) continue;
                while (c.Inbox.TryDequeue(out var data))
                    sink(data);
            }

            VirtualServer.PumpSessions();
            PumpZtPublish();
        }

        // Starts a relay connection to the host. Reports faults loudly and returns null on failure.
        public static HostConnection ConnectClient(ulong hostSteamId, int virtualPort)
        {
            if (!SteamClient.IsValid)
            { Plugin.Log.LogError("[SDR] SteamClient is not initialized; cannot connect."); return null; }
            if (hostSteamId == 0)
            {
                Plugin.Log.LogError("[SDR] no host SteamId configured and no Steam lobby owner to resolve.");
                return null;
            }
            try
            {
                // Raise the connect and connection timeouts to 30 s right before the relay connect.
                SteamNetworkingUtils.ConnectionTimeout = 30_000;
                SteamNetworkingUtils.Timeout = 30_000;
                var client = SteamNetworkingSockets.ConnectRelay<HostConnection>(hostSteamId, virtualPort);
                // The connection is registered before HostSteamId is set. On failure the catch
                // returns null and the connection is never added.
                lock (Sync) Clients.Add(client);
                HostSteamId = hostSteamId;
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] connecting to host {hostSteamId} on virtual port {virtualPort} (timeout 30s)...");
                return client;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[SDR] failed to start relay connect: {ex}");
                return null;
            }
        }

        // Forgets a client connection that has already closed; there is no native call to make.
        public static void ClientDied(HostConnection mgr)
        {
            lock (Sync) Clients.Remove(mgr);
        }

        // Forgets a client connection and closes it on the Unity thread.
        public static void DisconnectClient(HostConnection mgr)
        {
            if (mgr == null) return;
            lock (Sync) Clients.Remove(mgr);
            // The native close is posted to the Unity thread, where the pump runs. It is removed
            // from Clients first so that pump no longer receives on it.
            PostToUnityThread(() =>
            {
                try { mgr.Close(false, 0, "Closing Connection"); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] client close failed: {ex}"); }
            });
        }

        // Translates a client-facing connection key ("sdr:c{handle}:{port}") back to the listener-owned
        // relay connection and closes only that connection.
        public static void CloseHostConnection(string sourceKey, string reason)
        {
            if (string.IsNullOrEmpty(sourceKey)) return;
            var parts = sourceKey.Split(':');
            if (parts.Length < 3 || parts[0] != "sdr") return;
            var conn = parts[1];
            // Same "c{handle}" parsing as GetRemotePeerSteamId, but here the port must also match
            // the listener.
            if (conn.Length < 2 || conn[0] != 'c' || !uint.TryParse(conn.Substring(1), out var handle)) return;
            if (!int.TryParse(parts[2], out var port)) return;
            lock (Sync)
            {
                foreach (var l in Hosts)
                {
                    if (l.VirtualPort == port && l.Connections.TryGetValue(handle, out var c))
                    {
                        if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR host:{port}] closing rejected connection {handle}: {reason}");
                        // Flush before Close so queued messages, such as a rejection notice, are
                        // sent first.
                        c.Flush();
                        c.Close(false, 0, reason);
                    }
                }
            }
        }

        // The SteamNetworkingSockets internal interface, resolved by reflection (null when unavailable).
        private static readonly object InternalSingleton = ResolveSingleton();

        private static object ResolveSingleton()
        {
            try
            {
                var p = typeof(SteamNetworkingSockets).GetProperty("Internal", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                return p?.GetValue(null);
            }
            catch { return null; }
        }

        private static bool ConnectionsAny()
        {
            lock (Sync)
            {
                foreach (var l in Hosts)
                    if (l.Connections.Count > 0) return true;
            }
            return false;
        }
    }
}

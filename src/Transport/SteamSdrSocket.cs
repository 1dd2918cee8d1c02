/*
 * RepoSteamTransport.Transport - SteamSdrSocket
 *
 * Photon IPhotonSocket implementation that transports Photon datagrams over a
 * Steam peer-to-peer (SDR) connection.
 *
 * Connect() returns immediately for Steam ID targets and hands the whole
 * connect ladder to a background worker (_connectWorker). Worker state is
 * protected with _stateLock and a CancellationToken.
 *
 * Ladder order:
 *   1. LAN discovery (LanDiscovery.FindHostCached), then a probe of the
 *      discovered host, signed with this client's lobby token.
 *   2. ZeroTier fallback: if the config carries a ZeroTier fallback IP, probe it.
 *   3. Steam P2P relay via SdrFabric.ConnectClient.
 *
 * Both direct transports (rungs 1/2) are authorized: the probe carries this
 * client's lobby token ("RREPO1|<token>") and the endpoint only counts as
 * reachable when the host answers with the "RREPO2|" ack.
 *
 * Modes:
 *   Client   - target is a Steam ID (sdr://<decimal>), traffic over Steam SDR.
 *   Loopback - sdr://loopback, or the target Steam ID is our own: datagrams flow
 *              in memory via SdrFabric.LoopbackSend.
 *   Udp      - direct UDP to a LAN host or ZeroTier peer, authorized via the
 *              signed hello carrying _hostToken.
 */

using HarmonyLib;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;
using System.Net;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;

namespace RepoSteamTransport.Transport
{
    public class SteamSdrSocket : IPhotonSocket
    {
        private enum Mode { None, Loopback, Client, Udp }

        private volatile Mode _mode = Mode.None;
        private volatile HostConnection _clientMgr;   // Mode.Client
        private volatile System.Net.Sockets.UdpClient _udp;   // Mode.Udp
        private ulong _hostId;                        // for the SDR retry and fallback
        private volatile string _hostToken;           // lobby token from SdrFabric.GetHostLobbyToken; bound to UDP datagrams
        private volatile bool _udpHelloSent;
        private int _retries;                         // RetryConnect attempts before fallback
        private static int _nextSocketId;
        private readonly int _socketId = System.Threading.Interlocked.Increment(ref _nextSocketId);  // Loopback peer registry id
        private System.Action<byte[]> _loopbackSink;
        private System.Threading.CancellationTokenSource _connectCts;            // cancels the background connect worker
        private System.Threading.Thread _connectWorker;                          // background connect / retry thread

        private readonly ConcurrentQueue<byte[]> _inbound = new ConcurrentQueue<byte[]>();   // packets handed to the pump thread
        private readonly object _stateLock = new object();
        private int _sendsLogged, _skipsLogged;
        private System.Threading.Thread _pumpThread;
        private System.Threading.Thread _udpThread;
        // Receive timeout for the signed hello/ack probe.
        private const int UdpProbeTimeoutMs = 500;
        // Port of the Photon application this peer joins. Filled in by Connect()
        // parsing the ServerAddress, used by RetryConnect.
        private int _phasePort = 7777;

        public SteamSdrSocket(PeerBase peer) : base(peer)
        {
            if (ReportDebugOfLevel(DebugLevel.INFO))
                EnqueueDebugReturn(DebugLevel.INFO, "SteamSdrSocket created");
        }

        // For Steam ID targets the connect ladder runs on _connectWorker and this
        // method returns immediately. The worker sets the peer Connected itself
        // after a successful transport hand-off (peerBase.OnConnect).
        public override bool Connect()
        {
            lock (_stateLock)
            {
                if (State != PhotonSocketState.Disconnected)
                {
                    Listener.DebugReturn(DebugLevel.ERROR,
                        $"SteamSdrSocket.Connect(): already in state {State}");
                    return false;
                }
            }

            string target = peerBase.ServerAddress ?? "";
            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] connecting to '{target}'");

            if (target.StartsWith("sdr://", StringComparison.OrdinalIgnoreCase))
            {
                // sdr://<steamid64>[:port], sdr://<ip>:<port> or sdr://loopback. The optional
                // port is the Photon application to join (default 7777).
                string rest = target.Substring("sdr://".Length).Trim();
                int port = 7777;
                int colon = rest.LastIndexOf(':');
                if (colon > 0 && int.TryParse(rest.Substring(colon + 1), out int p)) { port = p; rest = rest.Substring(0, colon); }
                _phasePort = port;

                if (IPAddress.TryParse(rest, out IPAddress lanIp))
                {
                    // LAN host: address is already in hand, connect directly.
                    _mode = Mode.Udp;
                    _hostToken = SdrFabric.GetHostLobbyToken();
                    try
                    {
                        _udp = new System.Net.Sockets.UdpClient(0); // ephemeral
                        _udp.Connect(lanIp, port);
                    }
                    catch (Exception e)
                    {
                        Listener.DebugReturn(DebugLevel.ERROR, $"SteamSdrSocket: UDP connect failed: {e}");
                        return false;
                    }
                    _udpThread = new System.Threading.Thread(UdpReceiveLoop)
                    {
                        IsBackground = true,
                        Name = "SteamSdrSocket udp-recv"
                    };
                    _udpThread.Start();
                    OnEstablished();
                    return true;
                }

                if (rest.Equals("loopback", StringComparison.OrdinalIgnoreCase))
                {
                    // sdr://loopback - route to the in-memory hairpin.
                    _mode = Mode.Loopback;
                    _loopbackSink = DeliverFromServer;
                    SdrFabric.StartLoopback(_socketId, port, _loopbackSink);
                    OnEstablished();
                    return true;
                }

                if (ulong.TryParse(rest, out ulong hostId) && hostId != 0)
                {
                    // Hairpinning: the target is our own Steam ID (we host the room
                    // ourselves), so use the in-process loopback path instead of SDR.
                    if (Steamworks.SteamClient.IsValid && hostId == (ulong)Steamworks.SteamClient.SteamId)
                    {
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo("[SteamSdrSocket] target is our own SteamId -> loopback (host peer)");
                        _mode = Mode.Loopback;
                        _loopbackSink = DeliverFromServer;
                        SdrFabric.StartLoopback(_socketId, port, _loopbackSink);
                        OnEstablished();
                        return true;
                    }

                    // Full connect ladder (LAN discovery -> ZeroTier fallback ->
                    // Steam P2P) runs on its own worker thread so this method
                    // returns right away. A superseded earlier attempt gets its
                    // token cancelled first.
                    lock (_stateLock)
                    {
                        // Cancels the token of any earlier worker before a new one is created. The
                        // old worker then sees LadderCancelled and releases whatever it built
                        // instead of installing it.
                        _connectCts?.Cancel();
                        _connectCts = new System.Threading.CancellationTokenSource();
                        System.Threading.CancellationToken token = _connectCts.Token;
                        _hostId = hostId;
                        _connectWorker = new System.Threading.Thread(
                            () => ConnectLadderWorker(hostId, port, token))
                        {
                            IsBackground = true, Name = "SteamSdrSocket connect-ladder"
                        };
                        // Connecting is set under the same lock before the worker starts. The
                        // worker's first LadderCancelled check therefore sees this state and does
                        // not abort immediately.
                        State = PhotonSocketState.Connecting;
                        _connectWorker.Start();
                    }
                    if (Plugin.Verbose) Plugin.Log.LogInfo(
                        $"[SteamSdrSocket] connect ladder handed to background worker (steamId {hostId}, port {port})");
                    return true;
                }
            }

            Listener.DebugReturn(DebugLevel.ERROR, $"SteamSdrSocket: unsupported address '{target}' (expected sdr://loopback or sdr://<steamid64>)");
            return false;
        }

        // A background worker stopped being the current connect iff
        // State != Connecting or its cancellation token fired (Disconnect(),
        // superseded retry). Both are checked, lock-free on the token,
        // under _stateLock on the state.
        private bool LadderCancelled(System.Threading.CancellationToken token)
        {
            // The token is checked first, without the lock. The state check needs _stateLock
            // because Disconnect and WorkerFailed change State under it.
            if (token.IsCancellationRequested) return true;
            lock (_stateLock) { return State != PhotonSocketState.Connecting; }
        }

        // Ladder worker: LAN discovery -> ZeroTier probe -> Steam P2P. Runs off
        // the Unity thread; Steam and config calls are marshalled via
        // SdrFabric.RunOnUnityThread. Results are installed under _stateLock only
        // while State is still Connecting and the token has not fired; otherwise
        // the worker releases what it created.
        private void ConnectLadderWorker(ulong hostId, int port,
            System.Threading.CancellationToken token)
        {
            try
            {
                // Own lobby token, used to sign the LAN/ZeroTier UDP hello.
                _hostToken = SdrFabric.RunOnUnityThread(() => SdrFabric.GetHostLobbyToken(), token);
                // Checked after every blocking step: the Unity-thread call, the discovery wait of
                // up to 2500 ms, and the probes. A Disconnect during any of them stops the ladder
                // before the next rung.
                if (LadderCancelled(token)) return;                          // disconnected
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[SteamSdrSocket] ladder 1/3: LAN discovery for steamId {hostId} started on background worker (up to 2500 ms)");

                // 1) LAN discovery: host seen -> probe; no host or probe failed ->
                //    ZeroTier fallback; ZeroTier also unreachable -> Steam SDR relay.
                string lanIpText = LanDiscovery.FindHostCached(hostId, 2500, _hostToken,
                    () => token.IsCancellationRequested);
                if (LadderCancelled(token)) return;                          // disconnected
                if (!string.IsNullOrEmpty(lanIpText) && IPAddress.TryParse(lanIpText, out IPAddress lanIp))
                {
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[SteamSdrSocket] ladder 1/3: LAN host discovered at {lanIpText} -> probing (steamId {hostId})");
                    System.Net.Sockets.UdpClient probed = ProbeUdpEndpoint(lanIp, port, _hostToken);
                    if (probed != null)
                    {
                        // The probe already sent the signed hello and got the ack. Setting this
                        // flag keeps Send from prefixing a second hello.
                        _udpHelloSent = true; // hello verified via ack during probe
                        EstablishUdpFromWorker(probed, "SteamSdrSocket udp-recv", token);
                        return;
                    }
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo("[SteamSdrSocket] ladder 1/3: LAN probe failed -> next ladder step");
                }

                // 2) Configured ZeroTier fallback IP -> direct UDP ahead of the Steam relay.
                string ztText = SdrFabric.RunOnUnityThread(() => ModConfig.GetZeroTierFallbackIp(), token);
                if (!string.IsNullOrEmpty(ztText) && IPAddress.TryParse(ztText, out IPAddress ztIp))
                {
                    System.Net.Sockets.UdpClient probed = ProbeUdpEndpoint(ztIp, port, _hostToken);
                    if (probed != null)
                    {
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[SteamSdrSocket] ladder 2/3: ZeroTier tunnel {ztText}:{port} reachable (probe ok) -> direct UDP");
                        _udpHelloSent = true;
                        EstablishUdpFromWorker(probed, "SteamSdrSocket udp-recv-zerotier", token);
                        return;
                    }
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo("[SteamSdrSocket] ladder 2/3: ZeroTier probe failed -> Steam relay");
                }

                // 3) Steam SDR relay: SdrFabric.ConnectClient runs on the Unity thread
                // and returns the connection manager here.
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo("[SteamSdrSocket] ladder 3/3: no LAN host, ZeroTier unreachable -> Steam relay");
                HostConnection clientMgr = SdrFabric.RunOnUnityThread(() => SdrFabric.ConnectClient(hostId, port), token);
                // Only the token is checked here. A State change without cancellation is caught by
                // the locked install check further down.
                if (token.IsCancellationRequested)
                {
                    // Superseded between scheduling and execution: do not
                    // leave any SDR client manager behind.
                    if (clientMgr != null) SdrFabric.DisconnectClient(clientMgr);
                    return;
                }
                if (clientMgr == null)
                {
                    WorkerFailed($"SteamSdrSocket: failed to start SDR client connect");
                    return;
                }
                // Install callbacks before publishing the manager.
                clientMgr.Owner = this;
                clientMgr.OnEstablished = OnEstablished;
                clientMgr.OnClosed = OnRemoteClosed;
                clientMgr.DataSink = DeliverFromServer;
                bool installed = false;
                lock (_stateLock)
                {
                    // This is the same gate as in EstablishUdpFromWorker. Disconnect sets
                    // Disconnecting and cancels under _stateLock, so this check cannot interleave
                    // with it.
                    if (State == PhotonSocketState.Connecting && !token.IsCancellationRequested)
                    {
                        _clientMgr = clientMgr;
                        _mode = Mode.Client;
                        installed = true;
                    }
                }
                if (!installed)
                {
                    // Owner is cleared before DisconnectClient, so the close it triggers does not
                    // call OnRemoteClosed on a socket that is no longer connecting.
                    clientMgr.Owner = null;      // cancelled in the meantime: no more SDR callbacks
                    SdrFabric.DisconnectClient(clientMgr);
                }
            }
            catch (Exception e)
            {
                WorkerFailed($"SteamSdrSocket: connect ladder crashed: {e}");
            }
        }

        // Takes over direct UDP as the active transport (LAN host or ZeroTier
        // peer), unless a Disconnect() happened in the meantime - then the passed
        // socket is closed. Starts the receive and pump threads and raises
        // PeerBase.OnConnect.
        private bool EstablishUdpFromWorker(System.Net.Sockets.UdpClient udp, string recvThreadName,
            System.Threading.CancellationToken token)
        {
            lock (_stateLock)
            {
                // If the worker lost the race, it closes the probed socket here, because nothing
                // else holds a reference to it.
                if (State != PhotonSocketState.Connecting || token.IsCancellationRequested)
                {
                    try { udp.Close(); } catch { }
                    return false;
                }
                _udp = udp;
                _mode = Mode.Udp;
                _udpThread = new System.Threading.Thread(UdpReceiveLoop)
                {
                    IsBackground = true, Name = recvThreadName
                };
                _udpThread.Start();
                // Connected is set before the pump thread starts. PumpLoop exits at once while
                // State is anything else.
                State = PhotonSocketState.Connected;
                if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] transport established -> Photon peer Connected");
                peerBase.OnConnect();
                _pumpThread = new System.Threading.Thread(PumpLoop)
                {
                    IsBackground = true, Name = "SteamSdrSocket pump"
                };
                _pumpThread.Start();
                return true;
            }
        }

        // Connect() already returned true, so a failed background ladder is
        // reported via HandleException instead.
        private void WorkerFailed(string reason)
        {
            lock (_stateLock)
            {
                // If Disconnect already ran, nothing is reported. A user-initiated disconnect must
                // not surface as ExceptionOnConnect.
                if (State != PhotonSocketState.Connecting) return;    // Disconnect() already ran
                _mode = Mode.None;
                State = PhotonSocketState.Disconnected;
            }
            Listener.DebugReturn(DebugLevel.ERROR, reason);
            // Connect() already returned true, so the failure can only reach Photon through
            // HandleException.
            HandleException(StatusCode.ExceptionOnConnect);
        }

        private const string ProbePrefix = "RREPO1|";
        private const string AckPrefix = "RREPO2|";

        // Sends the signed hello to addr:port and waits up to UdpProbeTimeoutMs
        // for the host's ack. Returns the connected socket on success, else null.
        private static System.Net.Sockets.UdpClient ProbeUdpEndpoint(IPAddress addr, int port, string token)
        {
            System.Net.Sockets.UdpClient udp = null;
            try
            {
                udp = new System.Net.Sockets.UdpClient(0);
                udp.Connect(addr, port);
                // If no ack arrives within 500 ms, Receive throws a SocketException. The catch
                // below turns that into a miss and returns null.
                udp.Client.ReceiveTimeout = UdpProbeTimeoutMs;
                byte[] hello = Encoding.ASCII.GetBytes(ProbePrefix + token);
                udp.Send(hello, hello.Length);
                var ep = new IPEndPoint(IPAddress.Any, 0);
                // The socket is connected to addr:port, so the OS only delivers datagrams from
                // that endpoint here.
                byte[] reply = udp.Receive(ref ep);
                // Any reply without the "RREPO2|" prefix counts as unreachable, even though the
                // host answered.
                if (reply != null && AsciiStartsWith(reply, AckPrefix))
                {
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[SteamSdrSocket] probe {addr}:{port} answered (hello ack) -> endpoint reachable and allowlisted");
                    return udp;
                }
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[SteamSdrSocket] probe {addr}:{port} answered without a hello ack -> treated as a miss");
                try { udp.Close(); }
                catch (Exception ce)
                {
                    if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] probe socket close failed: {ce.Message}");
                }
                return null;
            }
            catch (Exception e)
            {
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[SteamSdrSocket] probe {addr}:{port} failed: {e.Message}");
                try { udp?.Close(); }
                catch (Exception ce)
                {
                    if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] probe socket close failed: {ce.Message}");
                }
                return null;
            }
        }

        private static bool AsciiStartsWith(byte[] data, string prefix)
        {
            // Replies shorter than the prefix are rejected before indexing, so a 0-byte datagram
            // is a miss and does not throw.
            if (data == null || data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                // Compares each byte with the char cast to byte. This holds for the ASCII prefixes
                // used here.
                if (data[i] != (byte)prefix[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Retries a pending Steam SDR connect. The first attempts schedule a fresh
        /// SDR connection on a background worker; once the retry budget is used up,
        /// switches to direct UDP to the configured ZeroTier fallback IP if one exists.
        /// </summary>
        public bool RetryConnect()
        {
            // Only a pending Steam relay attempt can be retried. Udp and Loopback sockets return
            // false.
            if (_mode != Mode.Client) return false;
            lock (_stateLock)
            {
                if (State != PhotonSocketState.Connecting) return false;
            }
            _retries++;
            // The first and second calls each schedule a fresh SDR attempt. The third call moves
            // to the ZeroTier fallback, and its log reports _retries - 1 = 2 attempts.
            if (_retries > 2)
            {
                // Switch to direct UDP to the ZeroTier fallback IP.
                string fallbackIp = ModConfig.GetZeroTierIp() != null ? ModConfig.GetZeroTierFallbackIp() : null;
                if (!string.IsNullOrEmpty(fallbackIp) && IPAddress.TryParse(fallbackIp, out _))
                {
                    if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Steam P2P failed after {_retries - 1} attempt(s) -> ZeroTier fallback {fallbackIp}:{_phasePort}");
                    // The old manager is detached first, so its late callbacks no longer reach
                    // this socket once the mode is Udp.
                    if (_clientMgr != null) _clientMgr.Owner = null;
                    _mode = Mode.Udp;
                    // No probe runs on this path, so _udpHelloSent is still false. The first Send
                    // then prefixes the signed hello with this token.
                    _hostToken = SdrFabric.GetHostLobbyToken();
                    try
                    {
                        _udp = new System.Net.Sockets.UdpClient(0);
                        _udp.Connect(fallbackIp, _phasePort);
                    }
                    catch (Exception e)
                    {
                        Listener.DebugReturn(DebugLevel.ERROR, $"SteamSdrSocket: ZeroTier UDP connect failed: {e}");
                        _mode = Mode.None;
                        return false;
                    }
                    // _clientMgr is closed and cleared only after the UDP connect succeeded. On
                    // failure the method returns with mode None instead.
                    SdrFabric.DisconnectClient(_clientMgr);
                    _clientMgr = null;
                    _udpThread = new System.Threading.Thread(UdpReceiveLoop)
                    {
                        IsBackground = true, Name = "SteamSdrSocket udp-recv-zerotier"
                    };
                    _udpThread.Start();
                    OnEstablished();
                    return true;
                }
                Plugin.Log.LogError($"[SteamSdrSocket] Steam P2P connect failed after {_retries - 1} attempt(s), no ZeroTier fallback available");
                return false;
            }

            // Backoff and the fresh SDR attempt happen on a worker; an earlier
            // worker's token is cancelled first.
            lock (_stateLock)
            {
                // A retry supersedes any running worker, whether that is the ladder or an earlier
                // retry.
                _connectCts?.Cancel();
                _connectCts = new System.Threading.CancellationTokenSource();
                ulong hostId = _hostId;
                int port = _phasePort;
                System.Threading.CancellationToken token = _connectCts.Token;
                _connectWorker = new System.Threading.Thread(() => RetryWorker(hostId, port, token))
                {
                    IsBackground = true, Name = "SteamSdrSocket relay-retry"
                };
                _connectWorker.Start();
            }
            if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Steam P2P retry #{_retries} scheduled on background worker -> sdr://{_hostId}:{_phasePort}");
            return true;
        }

        // Worker behind RetryConnect: 1.2s backoff (interruptible),
        // fresh SDR connection manager on the Unity thread, then ownership
        // transfer gated by the cancellation token.
        private void RetryWorker(ulong hostId, int port, System.Threading.CancellationToken token)
        {
            // Waits 1200 ms as 12 slices of 100 ms, checking the token after each slice. A
            // Disconnect therefore ends the backoff within about 100 ms.
            for (int waitMs = 1200; waitMs > 0 && !token.IsCancellationRequested; waitMs -= 100)
                System.Threading.Thread.Sleep(waitMs >= 100 ? 100 : waitMs);
            if (token.IsCancellationRequested) return;
            HostConnection clientMgr = SdrFabric.RunOnUnityThread(() => SdrFabric.ConnectClient(hostId, port), token);
            if (token.IsCancellationRequested)
            {
                if (clientMgr != null) SdrFabric.DisconnectClient(clientMgr);
                return;
            }
            // A failed ConnectClient is reported as a remote close, which leads into
            // HandleException.
            if (clientMgr == null) { OnRemoteClosed(); return; }
            clientMgr.Owner = this;
            clientMgr.OnEstablished = OnEstablished;
            clientMgr.OnClosed = OnRemoteClosed;
            clientMgr.DataSink = DeliverFromServer;
            bool installed = false;
            HostConnection previous = null;
            lock (_stateLock)
            {
                if (State == PhotonSocketState.Connecting && !token.IsCancellationRequested)
                {
                    previous = _clientMgr;
                    _clientMgr = clientMgr;
                    _mode = Mode.Client;
                    installed = true;
                }
            }
            if (!installed)
            {
                clientMgr.Owner = null;
                SdrFabric.DisconnectClient(clientMgr);
                return;
            }
            // The manager this retry replaces is detached and closed, so it neither stays open
            // nor reports its close to this socket.
            if (previous != null && previous != clientMgr)
            {
                previous.Owner = null;
                SdrFabric.DisconnectClient(previous);
            }
            if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Steam P2P retry #{_retries} -> sdr://{hostId}:{port}");
        }

        private void OnEstablished()
        {
            lock (_stateLock)
            {
                // Set under the lock so LadderCancelled and the install gates see Connected and
                // stop treating a worker as current.
                State = PhotonSocketState.Connected;
            }
            if (Plugin.Verbose) { Plugin.Log.LogInfo("[SteamSdrSocket] transport established -> Photon peer Connected"); }
            peerBase.OnConnect();

            // A new pump thread starts on each OnEstablished. The earlier one ends only when State
            // leaves Connected.
            _pumpThread = new System.Threading.Thread(PumpLoop) { IsBackground = true, Name = "SteamSdrSocket pump" };
            _pumpThread.Start();
        }

        private void PumpLoop()
        {
            // While Connected: hand queued datagrams to Photon one at a time,
            // sleeping 2ms when there is no traffic.
            while (State == PhotonSocketState.Connected)
            {
                // Datagrams are handed to Photon in FIFO order, one at a time, on this thread
                // only.
                if (_inbound.TryDequeue(out var dgram))
                {
                    // One bad datagram is logged and skipped instead of ending the pump.
                    try { HandleReceivedDatagram(dgram, dgram.Length, false); }
                    catch (Exception e) { Plugin.Log.LogError($"[SteamSdrSocket] pump delivery failed: {e}"); }
                }
                else
                {
                    // The 2 ms sleep keeps the idle loop from spinning a core, at the cost of up
                    // to about 2 ms latency per idle wake-up.
                    System.Threading.Thread.Sleep(2);
                }
            }
        }

        private void UdpReceiveLoop()
        {
            // The loop ends when the mode leaves Udp or _udp is cleared, as Disconnect does.
            while (_mode == Mode.Udp)
            {
                var u = _udp;
                if (u == null) break;
                try
                {
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = u.Receive(ref ep);
                    DeliverFromServer(data);
                }
                catch (SocketException se)
                {
                    // Interrupted and ObjectDisposedException both mean the socket was closed, so
                    // the loop ends. Other socket errors are logged and receiving continues.
                    if (se.SocketErrorCode == SocketError.Interrupted) break; // disposed
                    if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] udp recv: {se.Message}");
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[SteamSdrSocket] udp recv loop: {e}");
                }
            }
        }

        private void OnRemoteClosed()
        {
            Listener.DebugReturn(DebugLevel.WARNING, "SteamSdrSocket: SDR connection closed by remote");
            HandleException(StatusCode.DisconnectByServerLogic);
        }

        public override bool Disconnect()
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] Disconnect()");
            Mode wasMode;
            HostConnection clientMgr;
            System.Net.Sockets.UdpClient udp;
            lock (_stateLock)
            {
                // Disconnecting is set first. It stops PumpLoop and makes every worker's install
                // check fail.
                State = PhotonSocketState.Disconnecting;
                // Cancel an active connect ladder; its workers re-check the token under
                // the same _stateLock before they install anything.
                _connectCts?.Cancel();
                // The source is cancelled and dropped in the same lock section, so a later Connect
                // or retry starts with a fresh token.
                _connectCts = null;
                wasMode = _mode;
                clientMgr = _clientMgr;
                // The transports are taken out under the lock and closed outside it. Callbacks
                // that themselves take _stateLock therefore cannot deadlock against this method.
                udp = _udp;
                _clientMgr = null;
                _udp = null;
            }
            try
            {
                if (wasMode == Mode.Client)
                {
                    if (clientMgr != null) clientMgr.Owner = null; // late OnClosed callbacks would otherwise HandleException again
                    SdrFabric.DisconnectClient(clientMgr);
                }
                // Loopback only needs its sink removed by socket id. No socket or manager exists
                // in that mode.
                if (wasMode == Mode.Loopback) SdrFabric.UnregisterLoopbackSink(_socketId);
                if (wasMode == Mode.Udp)
                {
                    try { udp?.Close(); } catch { } // UdpReceiveLoop ends via exception
                }
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] exception during disconnect: {e}");
            }
            lock (_stateLock)
            {
                // Mode is reset only after teardown, so UdpReceiveLoop leaves through the
                // closed-socket exception or the cleared _udp.
                _mode = Mode.None;
                State = PhotonSocketState.Disconnected;
            }
            return true;
        }

        // IPhotonSocket.Send must not throw: exceptions are caught and
        // reported as a PhotonSocketError.
        public override PhotonSocketError Send(byte[] data, int length)
        {
            try
            {
                switch (_mode)
                {
                    case Mode.Loopback:
                        // In-process path; the caller may reuse the buffer,
                        // so copy before handing it to another thread.
                        SdrFabric.LoopbackSend(_socketId, _phasePort, CopyOf(data, length));
                        return PhotonSocketError.Success;
                    case Mode.Client:
                        var mgr = _clientMgr;
                        // If there is no manager yet, or it is not connected, the send is reported
                        // as Skipped and not as an error, so Photon keeps the peer.
                        if (mgr == null || !mgr.Connected)
                        {
                            // Skip and send logs are capped at 8 each, so a stalled connection
                            // cannot flood the log.
                            if (_skipsLogged < 8) { _skipsLogged++; if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Send skipped: no live SDR connection (mgr={mgr != null}, connected={mgr?.Connected})"); }
                            return PhotonSocketError.Skipped;
                        }
                        // SendMessage gets its own copy sized to length, because data may be
                        // longer than the valid payload.
                        byte[] buf = CopyOf(data, length);
                        var res = mgr.Connection.SendMessage(buf, Steamworks.Data.SendType.NoNagle);
                        if (_sendsLogged < 8) { _sendsLogged++; if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] Send #{_sendsLogged}: {length}B -> host, result={res}, connState={mgr.Connected}"); }
                        if (res != Steamworks.Result.OK)
                        {
                            if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] SendMessage result: {res}");
                            return PhotonSocketError.Skipped;
                        }
                        return PhotonSocketError.Success;
                    case Mode.Udp:
                        var u = _udp;
                        if (u == null) return PhotonSocketError.Skipped;
                        try
                        {
                            // On paths without a probe (a direct IP address or the RetryConnect
                            // fallback), the host first receives the signed hello in front of the
                            // first Photon datagram.
                            if (!_udpHelloSent)
                            {
                                _udpHelloSent = true;
                                byte[] hello = System.Text.Encoding.ASCII.GetBytes(ProbePrefix + _hostToken);
                                u.Send(hello, hello.Length);
                                if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] udp hello sent (transport authorization)");
                            }
                            u.Send(data, length);
                        }
                        catch (Exception e)
                        {
                            if (_skipsLogged < 8) { _skipsLogged++; if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] UDP send failed: {e.Message}"); }
                            return PhotonSocketError.Skipped;
                        }
                        return PhotonSocketError.Success;
                }
                return PhotonSocketError.Skipped;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[SteamSdrSocket] Send failed: {e}");
                // The socket error code is set before returning Exception, so Photon receives a
                // code along with the failure.
                SocketErrorCode = (int)SocketError.ConnectionReset;
                return PhotonSocketError.Exception;
            }
        }

        // Incoming datagrams are delivered by the pump thread, so polling
        // always reports no data.
        public override PhotonSocketError Receive(out byte[] data)
        {
            // Photon's polling Receive is answered with NoData. Data enters only through
            // DeliverFromServer and the pump.
            data = null;
            return PhotonSocketError.NoData;
        }

        // Called by the receive paths when bytes arrive: queued for the pump thread.
        public void DeliverFromServer(byte[] datagram)
        {
            // The receive paths can call this from any thread; the concurrent queue serializes
            // hand-off to the pump.
            _inbound.Enqueue(datagram);
        }

        private static byte[] CopyOf(byte[] src, int length)
        {
            // length must not exceed src.Length, otherwise BlockCopy throws. A length of 0 yields
            // an empty array.
            var dst = new byte[length];
            System.Buffer.BlockCopy(src, 0, dst, 0, length);
            return dst;
        }
    }

    /// <summary>
    /// Host side for one virtual port: accepts every incoming relayed connection and queues its
    /// messages for consumption elsewhere.
    /// </summary>
    public class HostListener : SocketManager
    {
        public int VirtualPort;
        public ConcurrentQueue<RemoteDatagram> Inbox = new ConcurrentQueue<RemoteDatagram>();
        public ConcurrentDictionary<uint, Connection> Connections = new ConcurrentDictionary<uint, Connection>();
        public readonly ConcurrentDictionary<uint, ulong> RemoteSteamIds = new ConcurrentDictionary<uint, ulong>();
        private int _loggedMessages;

        private string Key(ulong steamId)
        {
            return "sdr:" + steamId + ":" + VirtualPort;
        }

        public override void OnConnecting(Connection connection, ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] incoming from " + info.Identity.SteamId + " -> accept");
            // Registered before Accept so the id-to-SteamId mapping exists even if messages arrive
            // immediately after acceptance.
            Connections[connection.Id] = connection;
            RemoteSteamIds[connection.Id] = info.Identity.SteamId;
            Result r = connection.Accept();
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] accept result: " + r);
        }

        public override void OnConnected(Connection connection, ConnectionInfo info)
        {
            base.OnConnected(connection, info);
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] connection established with " + info.Identity.SteamId);
        }

        public override void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogWarning("[SDR host:" + VirtualPort + "] connection " + info.Identity.SteamId
                + " closed (" + info.State + ", end=" + info.EndReason + ")");
            Connections.TryRemove(connection.Id, out _);
            RemoteSteamIds.TryRemove(connection.Id, out _);
            // The session key here uses the connection id, not the Steam id form built by Key, so
            // it must match how sessions were registered.
            VirtualServer.EvictSession("sdr:c" + connection.Id + ":" + VirtualPort,
                "state=" + info.State + ", end=" + info.EndReason);
            base.OnDisconnected(connection, info);
        }

        public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            byte[] bytes = new byte[size];
            // The native buffer is only valid during this callback, so it is copied into a managed
            // array before queuing.
            Marshal.Copy(data, bytes, 0, size);
            Inbox.Enqueue(new RemoteDatagram(bytes, identity.SteamId, VirtualPort, connection));
            // Logs only the first eight datagrams per listener to avoid flooding the log.
            if (_loggedMessages < 8)
            {
                _loggedMessages++;
                if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR host:" + VirtualPort + "] got datagram #" + _loggedMessages + ": " + size + "B from " + identity.SteamId);
            }
        }
    }

    public readonly struct RemoteDatagram
    {
        public readonly byte[] Data;
        public readonly ulong SteamId;
        public readonly int VirtualPort;
        public readonly Connection Connection;
        // Relay session key, the same form HostListener.OnDisconnected and SdrFabric.StopHost evict.
        public string SourceKey => "sdr:c" + Connection.Id + ":" + VirtualPort;

        public RemoteDatagram(byte[] data, ulong steamId, int virtualPort, Connection connection)
        {
            Data = data;
            SteamId = steamId;
            VirtualPort = virtualPort;
            Connection = connection;
        }
    }

    public class HostConnection : ConnectionManager
    {
        public ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
        public bool Established;
        public Action OnEstablished;
        public Action OnClosed;
        public Action<byte[]> DataSink;

        // İlk kuruluş denemesi başarısız olursa (SDR'nin relay'de true olarak bildirip geri
        // çektiği durumlarda diye kaydı), bağlantıyı yeniden kurmak için soket referansı.
        public SteamSdrSocket Owner;

        public override void OnConnected(ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SDR client] connected to host " + info.Identity.SteamId);
            base.OnConnected(info);
            Established = true;
            OnEstablished?.Invoke();
        }

        public override void OnDisconnected(ConnectionInfo info)
        {
            if (Plugin.Verbose) Plugin.Log.LogWarning("[SDR client] disconnected from host ("
                + info.State + ", end=" + info.EndReason + ", established=" + Established + ", owner=" + (Owner != null) + ")");
            // Captured before resetting so the retry decision reflects whether this connection
            // ever completed.
            bool wasEstablished = Established;
            Established = false;
            // Removed from the cache before any retry, so the next attempt builds a new connection
            // instead of reusing this dead one.
            SdrFabric.ClientDied(this);   // önbellekten de at, yeni host denemesi fresh kuruluşa düşsün
            if (Owner == null) return;

            // Hiç kurulmadıysa (lobi başladı/beklerken relay'e çekildi) akıllı retry dene:
            // SDR "true" bildirip sonra çektiği için ilk içgüdüsel deneme başarısız olabiliyor,
            // ikinci denemede başarılı yol açılıyor.
            if (!wasEstablished)
            {
                // Retries only for connections that never established; a drop after success always
                // reports OnClosed.
                if (Owner.RetryConnect()) return;   // akıllı retry devraldı, OnClosed atlanıyor
            }
            OnClosed?.Invoke();
        }

        public override void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            // Copied for the same reason as on the host: the data pointer does not outlive the
            // callback.
            byte[] bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            Inbox.Enqueue(bytes);
        }
    }
}

/*
 * Lets a client find a room's host on the local network by UDP broadcast, and lets the host answer
 * those queries. A host calls StartHostResponder, which starts a background thread. That thread
 * binds the fixed port and answers each "REPOQ|" query that targets its Steam ID, or no ID, with
 * "REPOA|<id>[|token]". A client calls FindHostCached, which returns a cached IP for the host ID
 * or else runs FindHost. FindHost broadcasts the query and returns the sender address of the first
 * matching answer, or null. Responder fields are shared under ResponderSync and the cache under
 * CacheSync; StopHostResponder closes the socket so the receive loop ends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RepoSteamTransport.Transport
{
    /// <summary>SDR ile seçilen oda mevcut LAN'da (aynı Wi-Fi / cafe) UDP ile doğrudan bulunabilir mi — bulunursa SDR pending beklemeden LAN soketi açılır.</summary>
    public static class LanDiscovery
    {
        /// <summary>
        /// The responder binds this port and FindHost sends every probe to it.
        /// </summary>
        private const int Port = 47977;
        private const string QueryPrefix = "REPOQ|";
        private const string AnswerPrefix = "REPOA|";
        /// <summary>
        /// 600000 ms. A null result is cached too, so a miss is returned again for ten minutes
        /// unless InvalidateCache runs first.
        /// </summary>
        private const int CacheTtlMs = 10 * 60 * 1000;

        /// <summary>
        /// Keyed by host Steam ID alone, so a cached entry is returned whatever token a later call
        /// passes.
        /// </summary>
        private static readonly Dictionary<ulong, DiscoveryCacheEntry> Cache =
            new Dictionary<ulong, DiscoveryCacheEntry>();
        private static readonly object CacheSync = new object();

        /// <summary>
        /// Volatile so the receive loop sees a Stop without taking ResponderSync on every pass.
        /// </summary>
        private static volatile bool _hostRunning;
        private static UdpClient _responderSocket;
        private static Thread _responderThread;
        private static ulong _responderHostId;
        private static string _responderToken;
        private static readonly object ResponderSync = new object();

        /// <summary>Oda listesi yenileyince / lider düşürülünce taze keşif.</summary>
        public static void InvalidateCache()
        {
            lock (CacheSync) { Cache.Clear(); }
        }

        /// <summary>Aynı (hostSteamId, token) için discovery cache'i kullan; yoksa keşfet ve cache'e yaz.</summary>
        public static string FindHostCached(
            ulong hostSteamId,
            int timeoutMs,
            string token,
            Func<bool> cancelled = null)
        {
            // TickCount wraps, but the unchecked int subtraction below still gives the right
            // elapsed time across the wrap.
            int now = Environment.TickCount;
            lock (CacheSync)
            {
                DiscoveryCacheEntry entry;
                if (Cache.TryGetValue(hostSteamId, out entry) && now - entry.Tick < CacheTtlMs)
                    return entry.Ip;
            }

            string ip = FindHost(hostSteamId, timeoutMs, token, cancelled);
            // A cancelled search is returned without being cached, so a partial result does not
            // fill the cache for ten minutes.
            if (cancelled != null && cancelled()) return ip;
            lock (CacheSync)
            {
                Cache[hostSteamId] = new DiscoveryCacheEntry { Ip = ip, Tick = Environment.TickCount };
            }
            return ip;
        }

        /// <summary>Host olarak yaşa: isteğe (REPOQ + hostSteamId) UDP cevabı REPOA ile döner.</summary>
        public static void StartHostResponder(ulong hostSteamId, string token)
        {
            lock (ResponderSync)
            {
                if (_responderThread != null && _responderThread.IsAlive)
                {
                    // Stop henüz thread'i sonlandırmamış olabilir (join olmasa da). Eski socket
                    // kapatılana kadar etmen bir süre bekle; kapanırsa taze bir thread başlat,
                    // kapanmazsa geri çık — aksi halde "Address already in use" ile ölürdük.
                    // Monitor.Wait gives ResponderSync up while it waits: the old thread's finally
                    // takes it on its way out, and would otherwise stay blocked behind this wait.
                    for (int i = 0; i < 10 && _responderThread.IsAlive; i++) Monitor.Wait(ResponderSync, 10);
                    if (_responderThread.IsAlive)
                    {
                        if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] previous responder still alive - responder not restarted");
                        return;
                    }
                }
                // Set before the thread starts, so the check inside ResponderLoop sees true and
                // goes on to bind the port.
                _hostRunning = true;
                _responderHostId = hostSteamId;
                _responderToken = token;
                _responderThread = new Thread(ResponderLoop) { IsBackground = true, Name = "RepoSteamTransport lan-responder" };
                _responderThread.Start();
            }
            if (Plugin.Verbose) Plugin.Log?.LogInfo("[LanDiscovery] host responder listening on udp/" + Port + " (steamId " + hostSteamId + ", token " + (string.IsNullOrEmpty(token) ? "none" : "set") + ")");
        }

        public static void StopHostResponder()
        {
            lock (ResponderSync)
            {
                // Both steps are needed. Closing the socket unblocks Receive in the loop, and the
                // cleared flag stops a thread that has not yet bound from binding.
                _hostRunning = false;
                _responderToken = null;
                try { _responderSocket?.Close(); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] responder close failed: " + ex.Message); }
                _responderSocket = null;
            }
        }

        private static void ResponderLoop()
        {
            UdpClient udp = null;
            try
            {
                lock (ResponderSync)
                {
                    // If Stop won the lock first, the thread exits without ever opening the port.
                    if (!_hostRunning) return;
                    // Binding fails if the port is in use. The exception reaches the outer catch,
                    // is logged, and the thread ends.
                    udp = new UdpClient(Port);
                    _responderSocket = udp;
                }

                IPEndPoint remote = null;
                while (_hostRunning)
                {
                    byte[] data;
                    try
                    {
                        // Recreated on every pass because Receive overwrites the endpoint by ref.
                        remote = new IPEndPoint(IPAddress.Any, 0);
                        data = udp.Receive(ref remote);
                    }
                    catch (SocketException se)
                    {
                        // Interrupted means the socket was closed during a blocking receive. Any
                        // other socket error is ignored and listening continues.
                        if (se.SocketErrorCode == SocketError.Interrupted) break;
                        continue;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] receive failed: " + ex.Message);
                        continue;
                    }
                    if (remote != null) TryAnswer(udp, remote, data);
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] host responder stopped: " + ex.Message);
            }
            finally
            {
                lock (ResponderSync)
                {
                    // Clears the shared field only if it still holds this thread's socket.
                    if (ReferenceEquals(_responderSocket, udp)) _responderSocket = null;
                }
                try { udp?.Close(); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] responder socket dispose failed: " + ex.Message); }
            }
        }

        private static void TryAnswer(UdpClient udp, IPEndPoint requester, byte[] data)
        {
            ulong hostId;
            string token;
            // Reads the ID and token together under the lock, so a concurrent Stop cannot leave a
            // mismatched pair.
            lock (ResponderSync)
            {
                if (!_hostRunning) return;
                hostId = _responderHostId;
                token = _responderToken;
            }

            string text = Encoding.ASCII.GetString(data);
            if (!text.StartsWith(QueryPrefix, StringComparison.Ordinal)) return;

            // Example: "REPOQ|7656|abc" gives rest "7656|abc" and parts ["7656","abc"].
            string rest = text.Substring(QueryPrefix.Length).Trim();
            string[] parts = rest.Split('|');
            string targetStr = parts[0];
            ulong target;
            // Only a parsable, nonzero ID different from hostId is rejected. An empty, unparsable
            // or zero target counts as a wildcard, so "REPOQ|" is answered by any host.
            if (!string.IsNullOrEmpty(targetStr)
                && ulong.TryParse(targetStr, out target)
                && target != 0UL
                && target != hostId) return;

            // The query token is checked against SdrFabric's host LAN token, not against the token
            // given to StartHostResponder. When that LAN token exists, a query with no token
            // yields "" and is dropped.
            string wantTok = parts.Length > 1 ? parts[1] : "";
            string expectTok;
            bool hasExpect = SdrFabric.TryGetHostLanToken(out expectTok);
            if (hasExpect && wantTok != expectTok) return;
            // The host stays silent until SdrFabric reports its UDP phase listeners bound.
            if (!SdrFabric.UdpPhaseListenersBound()) return;

            // For example "REPOA|42|tok", or "REPOA|42" when no token was set.
            string answer = AnswerPrefix + hostId + (string.IsNullOrEmpty(token) ? "" : "|" + token);
            byte[] reply = Encoding.ASCII.GetBytes(answer);
            // Sent unicast back to the querying socket's address and port.
            udp.Send(reply, reply.Length, requester);
        }

        private static List<IPEndPoint> BroadcastEndpoints()
        {
            var endpoints = new List<IPEndPoint>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Deduplicates by address text, so two interfaces on the same /24 add one entry.
            void Add(IPEndPoint ep) { var key = ep.Address.ToString(); if (seen.Add(key)) endpoints.Add(ep); }
            try
            {
                // The limited broadcast address always goes first, even if the interface scan
                // later fails.
                Add(new IPEndPoint(IPAddress.Broadcast, Port));
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var ux in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ux.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var b = ux.Address.GetAddressBytes();
                        if (b.Length != 4) continue;
                        // Addresses that already end in 255 are skipped.
                        if (b[3] == 255) continue;
                        b[3] = 255;
                        Add(new IPEndPoint(new IPAddress(b), Port));
                    }
                }
            }
            catch (Exception ex) { if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] interface scan failed: " + ex.Message); }
            return endpoints;
        }

        public static string FindHost(
            ulong hostSteamId,
            int timeoutMs,
            string token,
            Func<bool> cancelled = null)
        {
            try
            {
                using (var udp = new UdpClient())
                {
                    // This timeout sets the resend pace. Each round sends all probes, then drains
                    // replies until 400 ms pass with nothing received.
                    udp.Client.ReceiveTimeout = 400;
                    var endpoints = BroadcastEndpoints();
                    string query = QueryPrefix + hostSteamId + (string.IsNullOrEmpty(token) ? "" : "|" + token);
                    var probe = Encoding.ASCII.GetBytes(query);
                    // Compared by subtraction so the deadline holds across a TickCount wrap.
                    int deadline = Environment.TickCount + timeoutMs;
                    while (deadline - Environment.TickCount > 0)
                    {
                        // Cancellation is checked only between rounds, so a cancel can take a
                        // round or longer to take effect.
                        if (cancelled != null && cancelled()) return null;
                        foreach (var ep in endpoints) udp.Send(probe, probe.Length, ep);
                        while (true)
                        {
                            IPEndPoint remote = null;
                            byte[] resp;
                            try { resp = udp.Receive(ref remote); }
                            catch (SocketException se)
                            {
                                // A timeout ends the drain, and the outer loop sends the probes
                                // again.
                                if (se.SocketErrorCode == SocketError.TimedOut) break;
                                // Any other socket error reaches the outer catch, and FindHost
                                // returns null.
                                throw;
                            }
                            string reply = Encoding.ASCII.GetString(resp);
                            if (!reply.StartsWith(AnswerPrefix, StringComparison.Ordinal)) continue;
                            var answerRest = reply.Substring(AnswerPrefix.Length).Trim();
                            var rp = answerRest.Split('|');
                            // Accepted when the ID matches and either side has no token or both
                            // tokens are equal. For example, "REPOA|42" is accepted for
                            // hostSteamId 42 with token "x".
                            if (rp.Length >= 1
                                && ulong.TryParse(rp[0], out var rid)
                                && rid == hostSteamId
                                && remote != null
                                && (rp.Length <= 1
                                    || string.IsNullOrEmpty(rp[1])
                                    || string.IsNullOrEmpty(token)
                                    || rp[1] == token))
                            {
                                // Only the sender IP is returned; its port is dropped.
                                return remote.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] probe failed: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Ip may be null for a cached miss; Tick is the Environment.TickCount value at insertion.
        /// </summary>
        private sealed class DiscoveryCacheEntry
        {
            public string Ip;
            public int Tick;
        }
    }
}

/*
 * Joins a host through each route: loopback, address, lobby with LAN discovery, and the relay. It
 * also checks the signed UDP hello, the LAN responder and lobby authorization. One process plays
 * both host and joiner: AsSteamId switches the local SteamId, and _other serves as a second Photon
 * client. Until drives frames and services _other while waiting. xUnit creates a new instance for
 * each test and calls Dispose afterwards, which restores the SteamId, disconnects, leaves the
 * lobby, stops the host, resets the server and sets the config back. Reflection reaches private
 * server, socket and listener state that has no public accessor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using UnityEngine;
using Xunit;

namespace RepoSteamTransport.Tests
{
    /// <summary>Joining a host: the relay, lobby publishing, LAN discovery, the signed hello, lobby auth.</summary>
    public class SteamJoinTests : IDisposable
    {
        /// <summary>
        /// The SteamId at construction, which Dispose switches back to if a test changed identity.
        /// </summary>
        private readonly ulong _me;
        private LoadBalancingClient _other;     // a second Photon client, served by Until
        /// <summary>
        /// Per-test cleanup that Dispose runs before disconnecting, such as detaching a handler or
        /// clearing a config value.
        /// </summary>
        private Action _undo;

        public SteamJoinTests()
        {
            _ = TestHost.Plugin;
            _me = SdrFabric.LocalSteamId;
        }

        public void Dispose()
        {
            // Identity is restored first, so the lobby leave and host shutdown below run as the
            // original player.
            if (Steamworks.SteamClient.SteamId != _me) AsSteamId(_me);
            _undo?.Invoke();
            _other?.Disconnect();
            PhotonNetwork.Disconnect();
            // Until returns false rather than throwing, so Dispose goes on with the remaining
            // cleanup even if the disconnect takes longer than 3 seconds.
            Until(() => PhotonNetwork.NetworkClientState == ClientState.Disconnected && (_other == null || _other.State == ClientState.Disconnected), 3000);
            SteamLobbyManager.instance?.LeaveLobby();
            SdrFabric.StopHost();
            TestHost.ResetServer();
            // Role and HostAddress are config values that persist beyond this instance, so they go
            // back to Auto and empty for the next test.
            ModConfig.Role.Value = "Auto";
            ModConfig.HostAddress.Value = "";
        }

        // Frames until the condition holds (false after the deadline).
        private bool Until(Func<bool> done, int ms = 5000)
        {
            // The condition is checked before the deadline, so one that already holds returns true
            // without stepping a frame.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Frame.Step();
                // _other has no loop of its own, so it only processes traffic when serviced here.
                _other?.Service();
                Thread.Sleep(5);
            }
            return true;
        }

        // The stand-in takes its SteamId from STEAM_STANDIN_ID at Init: one process plays two players.
        private static void AsSteamId(ulong id)
        {
            // The variable has to be set before Init, which reads it.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", id.ToString());
            Steamworks.SteamClient.Init(480);
        }

        // This process hosts a lobby (Region written by the game's create) and the host stack.
        private Steamworks.Data.Lobby HostWithLobby()
        {
            // An existing manager is reused, so several hosts in one process share a single
            // SteamLobbyManager.
            var lm = SteamLobbyManager.instance ?? new GameObject("lobby").AddComponent<SteamLobbyManager>();
            Assert.True(lm.HostLobby(""));
            Assert.True(SdrFabric.StartHost());
            var lobby = lm.currentLobby;
            // Waiting for rtok ensures the lobby token used by the hello and LAN checks has been
            // published before any test reads it.
            Assert.True(Until(() => lobby.GetData("rtok").Length > 0), "rtok published");
            return lobby;
        }

        // An ENet datagram carrying a CT_CONNECT (12-byte header and 32 bytes of connect data).
        private static byte[] ConnectDatagram(int challenge)
        {
            var cmd = new byte[44];
            // Channel 0xFF, then the reliable-sequence field at offset 8 is set to 1 and the
            // length field at offset 4 to 44.
            cmd[0] = EnetCodec.CT_CONNECT; cmd[1] = 0xFF; cmd[2] = 1; cmd[3] = 4;
            EnetCodec.WriteIntBE(cmd, 4, cmd.Length);
            EnetCodec.WriteIntBE(cmd, 8, 1);
            // The datagram carries the given challenge, and a later datagram must use the same
            // challenge to belong to this connection.
            return EnetCodec.BuildDatagram(0xFFFF, Environment.TickCount, challenge, new List<byte[]> { cmd });
        }

        private static bool IsVerifyConnect(byte[] dg) =>
            EnetCodec.TryParseDatagram(dg, out _, out _, out _, out var cmds) && cmds.Any(c => c.Type == EnetCodec.CT_VERIFYCONNECT);

        private static List<string> SessionKeys()
        {
            var sessions = (System.Collections.IDictionary)typeof(VirtualServer)
                .GetField("Sessions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // Keys are copied while holding the dictionary's monitor, so callers get a snapshot
            // they can read after the lock is released.
            lock (sessions) return sessions.Keys.Cast<string>().ToList();
        }

        // A Photon join operation (226, room "r") as a reliable ENet command on channel 0.
        private static byte[] JoinDatagram(int challenge)
        {
            // The join is reliable sequence 1 on channel 0, so it must follow a ConnectDatagram
            // with the same challenge.
            var sb = new StreamBuffer();
            sb.WriteByte(0xF3); sb.WriteByte(2);
            new Protocol16().SerializeOperationRequest(sb, new OperationRequest
            { OperationCode = 226, Parameters = new Dictionary<byte, object> { { 255, "r" } } }, false);
            return EnetCodec.BuildDatagram(0, Environment.TickCount, challenge, new List<byte[]> { EnetCodec.BuildReliablePayload(0, 1, sb.ToArray()) });
        }

        /// <summary>
        /// Only reliable commands whose payload begins 0xF3, 3 are decoded. The sequence is lazy,
        /// so each enumeration re-parses whatever the queue holds at that moment.
        /// </summary>
        private static IEnumerable<OperationResponse> Responses(IEnumerable<byte[]> dgs)
        {
            foreach (var dg in dgs)
                if (EnetCodec.TryParseDatagram(dg, out _, out _, out _, out var cmds))
                    foreach (var c in cmds)
                        if (c.Type == EnetCodec.CT_SENDRELIABLE && c.Payload?.Length > 2 && c.Payload[0] == 0xF3 && c.Payload[1] == 3)
                            yield return new Protocol16().DeserializeOperationResponse(
                                new StreamBuffer(c.Payload.Skip(2).ToArray()), default);
        }

        private static byte[] ReceiveOrNull(UdpClient udp)
        {
            // A SocketException, including the timeout set on the socket, yields null, which tests
            // use to mean "no reply".
            try { var ep = new IPEndPoint(IPAddress.Any, 0); return udp.Receive(ref ep); }
            catch (SocketException) { return null; }
        }

        [Fact]
        public void JoinByAddress_SignedHelloMasterPhaseGameServer_Actor2_EventsBothWays()
        {
            // This process is both host and joiner; the lobby supplies the rtok the joining side
            // must sign with.
            var lobby = HostWithLobby();
            // The host's own Photon client, in its room through the in-process loopback (actor 1).
            _other = new LoadBalancingClient { SerializationProtocol = SerializationProtocol.GpBinaryV16 };
            _other.LoadBalancingPeer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);
            var hostGot = new List<object>();
            // Assigning _other makes Until service this client and Dispose disconnect it.
            _other.EventReceived += e => hostGot.Add(e.Parameters[245]);
            Assert.True(_other.ConnectUsingSettings(new AppSettings { Server = "sdr://loopback", Port = 7777 }));
            Assert.True(Until(() => _other.State == ClientState.ConnectedToMasterServer) && _other.OpJoinOrCreateRoom("addr-room"));
            Assert.True(Until(() => _other.InRoom), "host in its room");

            // The joining player: HostAddress, so direct UDP signed with the lobby's rtok.
            ModConfig.Role.Value = "Client";
            // With a HostAddress set, the joiner goes to this IP over direct UDP rather than the
            // relay.
            ModConfig.HostAddress.Value = "127.0.0.1";
            // The joiner must read the same token the lobby published, or its hello would be
            // refused.
            Assert.True(Until(() => SdrFabric.GetHostLobbyToken() == lobby.GetData("rtok")), "client reads rtok");
            var clientGot = new List<object>();
            Action<EventData> onClient = e => clientGot.Add(e.Parameters[245]);
            PhotonNetwork.NetworkingClient.EventReceived += onClient;
            // The handler is detached in Dispose because PhotonNetwork's client outlives this
            // test.
            _undo = () => PhotonNetwork.NetworkingClient.EventReceived -= onClient;
            Assert.True(PhotonNetwork.ConnectUsingSettings());
            Assert.True(Until(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer), "master phase");
            // The master phase uses the configured address and port 7777.
            Assert.Equal("sdr://127.0.0.1:7777", PhotonNetwork.NetworkingClient.MasterServerAddress);
            Assert.True(PhotonNetwork.JoinRoom("addr-room"));
            Assert.True(Until(() => PhotonNetwork.InRoom && _other.CurrentRoom.PlayerCount == 2), "joined the host's room");
            // The game server is given by address (the interface that took the datagram), not by SteamId.
            Assert.Matches(@"^sdr://\d+\.\d+\.\d+\.\d+:7778$", PhotonNetwork.NetworkingClient.GameServerAddress);
            // The host's own client joined first as actor 1, so the joiner becomes actor 2.
            Assert.Equal(2, PhotonNetwork.LocalPlayer.ActorNumber);

            Assert.True(_other.OpRaiseEvent(1, "to client", new RaiseEventOptions(), SendOptions.SendReliable));
            Assert.True(PhotonNetwork.RaiseEvent(2, "to host", new RaiseEventOptions(), SendOptions.SendReliable));
            // Each side uses default options, so each event reaches only the other side.
            Assert.True(Until(() => clientGot.Contains("to client") && hostGot.Contains("to host")), "events both ways");
        }

        [Fact]
        public void JoinByLobby_LanDiscoveryFindsTheOwner_ThenDirectUdp()
        {
            // LAN discovery broadcasts: only inside the network namespace that .ci/run makes.
            if (Environment.GetEnvironmentVariable("RST_NETNS") == null) return;
            // A second identity for the host, so the joiner can find a lobby owner other than
            // itself.
            ulong owner = _me + 1000;
            AsSteamId(owner);
            var lobby = HostWithLobby();
            // The namespace's ZeroTier-named interface: the host publishes its address as ztip.
            Assert.NotNull(ModConfig.GetZeroTierIp());
            // The published ztip must equal this process's own detected ZeroTier address.
            Assert.True(Until(() => lobby.GetData("ztip") == ModConfig.GetZeroTierIp()), "ztip published");
            // Switching back makes this process join the owner's lobby as a different player.
            AsSteamId(_me);
            Assert.True(SteamLobbyManager.instance.JoinLobby(lobby.Id));
            // Joining someone else's lobby must leave this process in the client role.
            Assert.False(ModConfig.IsHostRole());
            Assert.True(Until(() => SdrFabric.GetHostLobbyToken() == lobby.GetData("rtok")), "client reads rtok");

            Assert.True(PhotonNetwork.ConnectUsingSettings());
            Assert.True(Until(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer, 8000), "master phase");
            // The master phase is addressed by the owner's SteamId rather than an IP, and the
            // game-server step shows the route actually taken.
            Assert.Equal($"sdr://{owner}:7777", PhotonNetwork.NetworkingClient.MasterServerAddress);
            Assert.True(PhotonNetwork.JoinOrCreateRoom("lan-room"));
            Assert.True(Until(() => PhotonNetwork.InRoom), "joined");
            // The host answered the broadcast from one of the namespace's addresses: the ladder's first rung, not the relay.
            Assert.Matches(@"^sdr://(192\.0\.2|198\.51\.100)\.1:7778$", PhotonNetwork.NetworkingClient.GameServerAddress);
        }

        [Fact]
        public void RelayRetry_ReplacesThePendingConnection_AndClosesIt()
        {
            // The ladder's LAN discovery broadcasts first: only inside the CI namespace.
            if (Environment.GetEnvironmentVariable("RST_NETNS") == null) return;
            ModConfig.Role.Value = "Client";
            // An ID offset from this process's own, on which nothing listens, so the relay
            // connection stays pending and a retry can replace it.
            ModConfig.HostSteamId.Value = (_me + 2000).ToString();   // nobody listens: the relay stays pending
            _undo = () => ModConfig.HostSteamId.Value = "";
            Assert.True(PhotonNetwork.ConnectUsingSettings());
            // Reflection reaches PhotonPeer's private _connection, then its Socket and the
            // SteamSdrSocket's _clientMgr.
            var peer = typeof(PhotonPeer).GetField("_connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(PhotonNetwork.NetworkingClient.LoadBalancingPeer);
            var socket = (SteamSdrSocket)RawClient.Get(peer, "Socket");
            // Read again on each call, so the wait below sees a replacement as soon as it is
            // installed.
            HostConnection Pending() => (HostConnection)RawClient.Get(socket, "_clientMgr");
            Assert.True(Until(() => Pending() != null, 8000), "relay pending");
            var first = Pending();

            // RetryConnect must return true while a connection is pending.
            Assert.True(socket.RetryConnect());
            Assert.True(Until(() => Pending() != first), "the retry's connection installed");
            // The replaced connection is detached from its socket before it is closed.
            Assert.Null(first.Owner);
            // A send on a closed connection returns InvalidParam, which is polled because the
            // close may happen later.
            Assert.True(Until(() => first.Connection.SendMessage(new byte[1]) == Steamworks.Result.InvalidParam), "the replaced connection closed");
        }

        [Fact]
        public void RelayConnection_CarriesSessionIntoVirtualServer()
        {
            // The host is started directly, without a lobby, so no lobby token is involved here.
            Assert.True(SdrFabric.StartHost());
            // Connecting to its own SteamId loops the relay back into this process.
            var client = SdrFabric.ConnectClient(_me, 7777);
            var got = new ConcurrentQueue<byte[]>();
            // Every message the relay delivers is queued so the wait below can scan it.
            client.DataSink = got.Enqueue;
            Assert.True(Until(() => client.Connected), "relay connected");

            Assert.Equal(Steamworks.Result.OK, client.Connection.SendMessage(ConnectDatagram(0x1234)));
            Assert.True(Until(() => got.Any(IsVerifyConnect)), "CT_VERIFYCONNECT back through the relay");
            // Exactly one session must exist: the connect arriving over the relay.
            var key = Assert.Single(SessionKeys());
            // Relay sessions have keys of the form "sdr:c<number>:<port>".
            Assert.Matches(@"^sdr:c\d+:7777$", key);
            // The session maps back to the relay peer, which is this process itself.
            Assert.Equal(_me, SdrFabric.GetRemotePeerSteamId(key));

            // Stopping the host closes the relay connection and evicts its session.
            SdrFabric.StopHost();
            // StopHost must notify the connected client and evict its session.
            Assert.True(Until(() => !client.Connected), "client told of the close");
            Assert.Empty(SessionKeys());
        }

        [Fact]
        public void LobbyAuth_RefusesRelayPeerOutsideTheLobby()
        {
            // Hosting with a lobby makes this process the lobby's only member.
            HostWithLobby();
            var client = SdrFabric.ConnectClient(_me, 7777);
            var got = new ConcurrentQueue<byte[]>();
            client.DataSink = got.Enqueue;
            Assert.True(Until(() => client.Connected), "relay connected");
            // The relay peer shows up as a SteamId that is not in the host's lobby.
            var hosts = (List<HostListener>)typeof(SdrFabric).GetField("Hosts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // Single throws unless exactly one listener serves port 7777.
            var listener = hosts.Single(h => h.VirtualPort == 7777);
            // The lone remote entry is overwritten with an ID that is not in the lobby, so the
            // authorization check sees a stranger.
            listener.RemoteSteamIds[listener.RemoteSteamIds.Keys.Single()] = 76561190000000001UL;

            // Both datagrams use challenge 7 so the join belongs to the session this connect
            // opens.
            client.Connection.SendMessage(ConnectDatagram(7));
            client.Connection.SendMessage(JoinDatagram(7));
            Assert.True(Until(() => Responses(got).Any()), "join answered");
            // Exactly one operation response arrives, with the refusal code the host returns.
            Assert.Equal(32767, Responses(got).Single().ReturnCode);
            // After the refusal, the host closes the relay link as well.
            Assert.True(Until(() => !client.Connected), "link closed after the refusal");
        }

        [Fact]
        public void LanResponder_AnswersOnlyItsHostWithItsToken()
        {
            var lobby = HostWithLobby();
            // The token is read once and reused for the correct and the wrong queries.
            string tok = lobby.GetData("rtok");
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Caps each Ask at about 400 ms, after which ReceiveOrNull returns null.
            udp.Client.ReceiveTimeout = 400;
            // Sends a query to the responder's port 47977 and returns the answer text, or null on
            // timeout.
            string Ask(string q)
            {
                var b = Encoding.ASCII.GetBytes(q);
                udp.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, 47977));
                var r = ReceiveOrNull(udp);
                return r == null ? null : Encoding.ASCII.GetString(r);
            }
            // A correct query returns the same SteamId and token with REPOA in place of REPOQ.
            Assert.Equal($"REPOA|{_me}|{tok}", Ask($"REPOQ|{_me}|{tok}"));
            // A different SteamId, a wrong token or a missing token each get no answer at all.
            Assert.Null(Ask($"REPOQ|{_me + 1}|{tok}"));
            Assert.Null(Ask($"REPOQ|{_me}|0000000000000000"));
            Assert.Null(Ask($"REPOQ|{_me}"));

            // Restarted while the old responder thread still waits for the lock on its way out.
            var sync = typeof(LanDiscovery).GetField("ResponderSync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // Stop and start run inside the lock that the exiting responder thread also needs, so
            // the new responder starts while the old thread is still blocked.
            lock (sync) { LanDiscovery.StopHostResponder(); LanDiscovery.StartHostResponder(_me, tok); }
            // The query is retried because the new responder may not yet be listening when the
            // first query arrives.
            Assert.True(Until(() => Ask($"REPOQ|{_me}|{tok}") == $"REPOA|{_me}|{tok}"), "responder restarted");
        }

        [Fact]
        public void UdpHello_WrongOrMissingToken_GetsNoEntry()
        {
            var lobby = HostWithLobby();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Connecting the UDP client pins it to port 7777, so only replies from there are
            // received.
            udp.Connect(IPAddress.Loopback, 7777);
            udp.Client.ReceiveTimeout = 400;
            var connect = ConnectDatagram(0x55);
            // One wrong token and one empty token, each tried with a hello followed by a connect.
            foreach (var hello in new[] { "RREPO1|0123456789abcdef", "RREPO1|" })
            {
                var h = Encoding.ASCII.GetBytes(hello);
                udp.Send(h, h.Length);
                // The hello is answered with silence rather than a refusal, so a timeout is the
                // only sign.
                Assert.Null(ReceiveOrNull(udp));            // no RREPO2 ack
                udp.Send(connect, connect.Length);
                Assert.Null(ReceiveOrNull(udp));            // datagram dropped: not allowlisted
            }
            // Neither rejected endpoint may have created a session.
            Assert.Empty(SessionKeys());

            // The lobby's token opens the same endpoint.
            var ok = Encoding.ASCII.GetBytes("RREPO1|" + lobby.GetData("rtok"));
            // The same socket, and so the same endpoint, now sends the correct token.
            udp.Send(ok, ok.Length);
            // The ack names the host's SteamId. A missing reply becomes an empty string so the
            // assertion fails on a mismatch instead of throwing.
            Assert.Equal("RREPO2|" + _me, Encoding.ASCII.GetString(ReceiveOrNull(udp) ?? new byte[0]));
            udp.Send(connect, connect.Length);
            byte[] verify = null;
            // The connect is polled with repeated receives because the answer may take longer than
            // one 400 ms timeout.
            Assert.True(Until(() => (verify = ReceiveOrNull(udp)) != null), "answered once allowlisted");
            Assert.True(IsVerifyConnect(verify));
        }
    }
}

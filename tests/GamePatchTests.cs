/*
 * Runs the game's patched classes on the Unity stub with Photon clients carried over the loopback
 * transport. GameScene makes each scene singleton when it is missing. Joins connects an extra
 * client through SteamSdrSocket and pumps until it sits in the host's room, and CleanUp
 * disconnects everyone and stops the host stack. The tests cover Photon app-id compatibility,
 * loading diagnostics that log only when verbose, teardown when leaving the room or the lobby,
 * state resent to a late joiner only, and the regions page reconnecting through the transport.
 * Scene and config are static and shared, so each test puts them back in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoSteamTransport.Patches;
using RepoSteamTransport.Transport;
using UnityEngine;
using Xunit;
using static RepoSteamTransport.Tests.TestHost;

namespace RepoSteamTransport.Tests
{
    /// <summary>The game's scene objects, made once as the game's scene holds them.</summary>
    internal static class GameScene
    {
        /// <summary>
        /// A null or destroyed singleton is false as a bool, so it is replaced by a new GameObject
        /// named after the type. AddComponent runs its Awake.
        /// </summary>
        private static T Make<T>(T current) where T : Component => current ? current : new GameObject(typeof(T).Name).AddComponent<T>();

        public static NetworkManager Load()
        {
            _ = TestHost.Plugin;
            Make(GameDirector.instance); Make(LevelGenerator.Instance); Make(LoadingUI.instance); Make(RunManager.instance);
            Make(GameManager.instance); Make(DataDirector.instance); Make(Platforms.PlatformManager.instance);
            Make(SteamLobbyManager.instance);
            return Make(NetworkManager.instance);
        }

        public static List<string> SessionKeys()
        {
            // Reads VirtualServer's private static Sessions map by reflection and copies its keys
            // under its lock. Tests look for the "sdr:c" prefix among them.
            var sessions = (IDictionary)GetStatic(typeof(VirtualServer), "Sessions");
            lock (sessions) return sessions.Keys.Cast<string>().ToList();
        }

        /// <summary>Another player's client, joined to the host's room through the loopback.</summary>
        public static LoadBalancingClient Joins(string room, List<EventData> rpcs, params LoadBalancingClient[] others)
        {
            // GpBinaryV16 matches the protocol the compat patch puts on the game's own client.
            var c = new LoadBalancingClient { SerializationProtocol = SerializationProtocol.GpBinaryV16 };
            c.LoadBalancingPeer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);
            c.EventReceived += e => { if (e.Code == PhotonNetwork.RpcEventCode) rpcs.Add(e); };
            var all = others.Append(c).ToArray();
            Assert.True(c.ConnectUsingSettings(new AppSettings { Server = "sdr://loopback", Port = 7777 }));
            Pump(() => c.State == ClientState.ConnectedToMasterServer, all);
            Assert.True(c.OpJoinRoom(room));
            // The host plus every earlier client plus this one must be in the room. For a joiner
            // after one third client, all.Length is 2, so it waits for 3 players.
            Pump(() => c.InRoom && PhotonNetwork.CurrentRoom.PlayerCount == all.Length + 1, all);
            return c;
        }

        public static void CleanUp(params LoadBalancingClient[] others)
        {
            // Callers pass null for clients a test never got to create.
            others = others.Where(c => c != null).ToArray();
            foreach (var c in others) c.Disconnect();
            PhotonNetwork.Disconnect();
            try { Pump(() => PhotonNetwork.NetworkClientState == ClientState.Disconnected && others.All(c => c.State == ClientState.Disconnected), others); }
            finally
            {
                // Runs in finally, so the relay host, the server state and the lobby are reset
                // even when the disconnect wait fails.
                SdrFabric.StopHost();
                TestHost.ResetServer();
                SteamLobbyManager.instance.LeaveLobby();
            }
        }
    }

    public class GamePatchTests
    {
        [Fact]
        public void PhotonSetAppId_CompatSetsV16AndBlankIds_ElseTheGameRuns()
        {
            GameScene.Load();
            var s = PhotonNetwork.PhotonServerSettings.AppSettings;
            // With PhotonCompat off, the game's own PhotonSetAppId runs, setting its cloud app id
            // and the name server.
            ModConfig.PhotonCompat.Value = false;
            try { DataDirector.instance.PhotonSetAppId(); }
            finally { ModConfig.PhotonCompat.Value = true; }
            Assert.Equal(DataDirector.CloudAppIdRealtime, s.AppIdRealtime);
            Assert.True(s.UseNameServer);

            // V18 is set first so the test can see the compat path change it to V16.
            PhotonNetwork.NetworkingClient.SerializationProtocol = SerializationProtocol.GpBinaryV18;
            DataDirector.instance.PhotonSetAppId();
            Assert.Equal(SerializationProtocol.GpBinaryV16, PhotonNetwork.NetworkingClient.SerializationProtocol);
            Assert.Equal("", s.AppIdRealtime);
            Assert.Equal("", s.AppIdVoice);
            Assert.False(s.UseNameServer);

            var lm = SteamLobbyManager.instance;
            Assert.True(lm.HostLobby(""));
            try
            {
                Assert.Equal("eu", lm.currentLobby.GetData("Region"));
                // A blank region is not stored, so "eu" stays, while a real value such as "us"
                // replaces it.
                lm.currentLobby.SetData("Region", " ");
                Assert.Equal("eu", lm.currentLobby.GetData("Region"));
                lm.currentLobby.SetData("Region", "us");
                Assert.Equal("us", lm.currentLobby.GetData("Region"));
            }
            finally { lm.LeaveLobby(); }
        }

        private static void ResetProbes()
        {
            // The timestamps are set a minute back and the one-shot flags are cleared, so each
            // probe may log again on its next call.
            SetStatic(typeof(LoadingDiagPatch), "_lastLogTick", Environment.TickCount - 60000);
            SetStatic(typeof(AvatarsReadyProbePatch), "_lastLogTick", Environment.TickCount - 60000);
            SetStatic(typeof(AvatarsReadyProbePatch), "_lastResult", false);
            SetStatic(typeof(AllPlayerSpawnedProbePatch), "_logged", false);
        }

        private static void RunProbes(NetworkManager nm)
        {
            // No player ready and no avatars make StuckInLoading true. One PlayerSpawnedRPC from
            // actor 2 then counts one avatar, and that is enough for PlayerAvatarsReady outside a
            // room.
            LevelGenerator.Instance.AllPlayersReady = false;
            nm.instantiatedPlayerAvatars = 0;
            ResetProbes();
            Assert.True(nm.StuckInLoading());
            nm.PlayerSpawnedRPC(new PhotonMessageInfo { Sender = new Player { ActorNumber = 2 } });
            Assert.True(nm.PlayerAvatarsReady());
            nm.AllPlayerSpawnedRPC();
        }

        [Fact]
        public void LoadingProbes_LogTheGameValuesOnlyWhenVerbose()
        {
            var nm = GameScene.Load();
            // These values reappear in the expected "stuck" log line below.
            GameDirector.instance.currentState = GameDirector.gameState.Load;
            LevelGenerator.Instance.Generated = true;
            LoadingUI.instance.levelAnimationStarted = true;
            RunManager.instance.SceneHandoffActive = true;
            TestHost.ClearLog();
            RunProbes(nm);
            // Verbose is off, so the same calls leave no diagnostic line.
            Assert.False(TestHost.Logged("[loading-diag]"));

            var director = GameDirector.instance;
            var level = LevelGenerator.Instance;
            ModConfig.Verbose.Value = true;
            try
            {
                RunProbes(nm);
                Assert.True(TestHost.Logged("[loading-diag] stuck: state=Load AllPlayersReady=False Generated=True avatarCount=0 animStarted=True animDone=False handoff=True inRoom=False"));
                Assert.True(TestHost.Logged("[loading-diag] PlayerSpawnedRPC executed: sender=2 listCount=1"));
                Assert.True(TestHost.Logged("[loading-diag] PlayerAvatarsReady=True (counted=1 roomPlayers=-)"));
                Assert.True(TestHost.Logged("[loading-diag] AllPlayerSpawnedRPC received - AllPlayersReady=True"));

                // With the singletons gone, the probes print "?" for the missing values instead of
                // failing.
                GameDirector.instance = null;
                LevelGenerator.Instance = null;
                ResetProbes();
                nm.StuckInLoading();
                nm.AllPlayerSpawnedRPC();
                Assert.True(TestHost.Logged("[loading-diag] stuck: state=? AllPlayersReady=? Generated=?"));
                Assert.True(TestHost.Logged("AllPlayerSpawnedRPC received - AllPlayersReady=?"));
            }
            finally
            {
                ModConfig.Verbose.Value = false;
                GameDirector.instance = director;
                LevelGenerator.Instance = level;
            }
        }

        [Fact]
        public void LeavingTheRoomOrTheLobby_StopsTheHostStack()
        {
            var nm = GameScene.Load();
            var lm = SteamLobbyManager.instance;
            // The same checks run once for leaving the Photon room and once for leaving the lobby,
            // with CleanUp in between.
            foreach (var leave in new Action[] { nm.LeavePhotonRoom, lm.LeaveLobby })
            {
                try
                {
                    Assert.True(lm.HostLobby(""));
                    HostJoins("leave-room");
                    // A remote player's session, carried by the relay.
                    var relay = SdrFabric.ConnectClient(Steamworks.SteamClient.SteamId, 7777);
                    Pump(() => relay.Connected && SdrFabric.TryGetHostLanToken(out _));
                    // A reliable command on channel 255 with sequence 1 and 32 zero bytes. Its
                    // first byte is then overwritten, so the command type becomes CT_CONNECT.
                    var connect = EnetCodec.BuildReliablePayload(255, 1, new byte[32]);
                    connect[0] = EnetCodec.CT_CONNECT;
                    relay.Connection.SendMessage(EnetCodec.BuildDatagram(0, Environment.TickCount, 0x1111, new List<byte[]> { connect }));
                    // A session key starting "sdr:c" shows that the host accepted the relayed
                    // connect.
                    Pump(() => GameScene.SessionKeys().Any(k => k.StartsWith("sdr:c")));
                    Assert.True(SdrFabric.UdpPhaseListenersBound());

                    leave();
                    // After leaving, the UDP listeners, relay hosts, relayed sessions, LAN
                    // discovery and LAN token must all be gone.
                    Assert.False(SdrFabric.UdpPhaseListenersBound());
                    Assert.Empty((IList)GetStatic(typeof(SdrFabric), "Hosts"));
                    Assert.DoesNotContain(GameScene.SessionKeys(), k => k.StartsWith("sdr:c"));
                    Assert.False((bool)GetStatic(typeof(LanDiscovery), "_hostRunning"));
                    Assert.False(SdrFabric.TryGetHostLanToken(out _));
                }
                finally { GameScene.CleanUp(); }
            }
        }

        [Fact]
        public void LateJoin_ResendsTheStateToTheJoinerAlone_6sAnd18sLater()
        {
            var nm = GameScene.Load();
            nm.gameEventSetCalls = nm.allPlayerSpawnedCalls = 0;
            // 4 is the game event the resends must bring back, as checked at the end.
            GameManager.instance.currentGameEvent = 4;
            List<EventData> hostGot = new List<EventData>(), thirdGot = new List<EventData>(), joinerGot = new List<EventData>();
            Action<EventData> onHost = e => { if (e.Code == PhotonNetwork.RpcEventCode) hostGot.Add(e); };
            PhotonNetwork.NetworkingClient.EventReceived += onHost;
            LoadBalancingClient third = null, joiner = null;
            try
            {
                HostJoins("late-room");
                third = GameScene.Joins("late-room", thirdGot);
                lock (Frame.Coroutines) Frame.Coroutines.RemoveAll(c => c.Owner == nm);   // the third player's own resends
                joiner = GameScene.Joins("late-room", joinerGot, third);

                Coroutine[] resends;
                // The coroutines' first step already ran in StartCoroutine, so Current holds their
                // waits: 6 s and 18 s.
                lock (Frame.Coroutines) resends = Frame.Coroutines.Where(c => c.Owner == nm).ToArray();
                Assert.Equal(new[] { 6f, 18f }, resends.Select(c => ((WaitForSecondsRealtime)c.Routine.Current).Seconds));
                Assert.All(resends, c => Assert.True(c.WaitUntil > DateTime.UtcNow.AddSeconds(5)));
                // With WaitUntil set to MinValue, the next Frame.Step advances both resends.
                foreach (var c in resends) c.WaitUntil = DateTime.MinValue;   // real time fast-forwarded
                // Each resend sends two RPCs, one game event and one all-players-spawned, so both
                // resends give four.
                Pump(() => joinerGot.Count == 4, third, joiner);
                // Extra frames give any stray RPC time to reach the third client, which must get
                // nothing, as must the host, whose own handlers must not have run.
                for (int i = 0; i < 20; i++) { Frame.Step(); third.Service(); Thread.Sleep(2); }
                Assert.Empty(thirdGot);
                Assert.Empty(hostGot);
                Assert.Equal(0, nm.gameEventSetCalls + nm.allPlayerSpawnedCalls);

                // The joining side's PUN hands each RPC to its NetworkManager (the scene's view).
                GameManager.instance.currentGameEvent = 0;
                var onEvent = typeof(PhotonNetwork).GetMethod("OnEvent", BindingFlags.NonPublic | BindingFlags.Static);
                // PUN's private static OnEvent is invoked for each received event. After this
                // replay, both RPC handlers have run twice and the game event is back to 4 from 0.
                foreach (var e in joinerGot) onEvent.Invoke(null, new object[] { e });
                Assert.Equal(2, nm.gameEventSetCalls);
                Assert.Equal(2, nm.allPlayerSpawnedCalls);
                Assert.Equal(4, GameManager.instance.currentGameEvent);
            }
            finally
            {
                PhotonNetwork.NetworkingClient.EventReceived -= onHost;
                GameScene.CleanUp(third, joiner);
            }
        }

        [Fact]
        public void RegionsPage_ReconnectsThroughTheTransport_ThenPicksCustom()
        {
            GameScene.Load();
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
            int tickets = Platforms.PlatformManager.instance.authTicketsSet;
            var states = new List<ClientState>();
            Action<ClientState, ClientState> onState = (from, to) => states.Add(to);
            GameObject go = null;
            try
            {
                // The host is connected first, so the page must disconnect and reconnect. The
                // state list records that path.
                HostConnects();
                settings.FixedRegion = "us";
                PhotonNetwork.NetworkingClient.StateChanged += onState;
                // AddComponent has already run the page's Awake, and loadingGraphics is set before
                // any Frame.Step can call its Start.
                var page = (go = new GameObject("MenuPageRegions")).AddComponent<MenuPageRegions>();
                page.loadingGraphics = go.AddComponent<LoadingGraphics>();
                Pump(() => page.pickedRegion != null);

                Assert.Equal("custom", page.pickedRegion);
                Assert.True(page.connectedToMaster);
                Assert.True(page.loadingGraphics.done);
                Assert.Contains(ClientState.Disconnected, states);
                Assert.Equal(ClientState.ConnectedToMasterServer, states.Last());
                Assert.Equal("sdr://loopback", settings.Server);
                Assert.Equal("", settings.FixedRegion);
                // One reconnect sets exactly one more auth ticket.
                Assert.Equal(tickets + 1, Platforms.PlatformManager.instance.authTicketsSet);
            }
            finally
            {
                PhotonNetwork.NetworkingClient.StateChanged -= onState;
                UnityEngine.Object.Destroy(go);
                GameScene.CleanUp();
            }
        }
    }
}

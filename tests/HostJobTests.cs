/*
 * Runs the host side end to end inside one process. PhotonNetwork connects through the sdr
 * loopback address into the in-process server, and a second LoadBalancingClient reaches the same
 * server through SteamSdrSocket. Every wait goes through Pump with that second client passed in.
 * Each test ends in CleanUp, which disconnects both clients before it stops the host and resets
 * the server. Describe turns incoming events into short strings so that whole delivery lists can
 * be compared after sorting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using UnityEngine;
using Xunit;
using static RepoSteamTransport.Tests.TestHost;

namespace RepoSteamTransport.Tests
{
    /// <summary>Records the PUN callbacks and the RPC it is sent.</summary>
    public class PunRecorder : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Entries are appended in the order in which the callbacks and the RPC run, so tests can
        /// assert on exact positions such as Seen[1].
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        public override void OnPlayerEnteredRoom(Player newPlayer) => Seen.Add("enter " + newPlayer.ActorNumber);
        public override void OnPlayerLeftRoom(Player otherPlayer) => Seen.Add("left " + otherPlayer.ActorNumber);
        /// <summary>
        /// PUN delivers an RPC named "Greet" here because this component sits on the GameObject
        /// with view 7, and the RPC resolves its method by that name.
        /// </summary>
        public void Greet(string text, PhotonMessageInfo info) => Seen.Add($"rpc {text} from {info.Sender.ActorNumber}");
    }

    public class HostJobTests
    {
        /// <summary>
        /// Disconnects the shared PhotonNetwork client and the optional second client, then waits
        /// until both report Disconnected.
        /// </summary>
        private static void CleanUp(LoadBalancingClient other = null)
        {
            other?.Disconnect();
            PhotonNetwork.Disconnect();
            // The finally block makes sure the host is stopped and the server reset even if this
            // wait throws, so the next test starts from an empty server.
            try { Pump(() => PhotonNetwork.NetworkClientState == ClientState.Disconnected && (other == null || other.State == ClientState.Disconnected), other); }
            finally
            {
                SdrFabric.StopHost();
                TestHost.ResetServer();
            }
        }

        [Fact]
        public void Host_ConnectsThroughLoopbackAndJoinsItsRoomAsActor1AndMaster()
        {
            // Reading the property is enough to make sure the plugin has been loaded before any
            // Photon call.
            _ = TestHost.Plugin;
            try
            {
                HostJoins("host-room");
                Assert.Equal("sdr://loopback", PhotonNetwork.PhotonServerSettings.AppSettings.Server);
                Assert.Equal("sdr://loopback:7777", PhotonNetwork.NetworkingClient.MasterServerAddress);
                Assert.True(SdrFabric.UdpPhaseListenersBound());
                Assert.Equal($"sdr://{Steamworks.SteamClient.SteamId.Value}:7778", PhotonNetwork.NetworkingClient.GameServerAddress);
                Assert.Equal(1, PhotonNetwork.LocalPlayer.ActorNumber);
                Assert.True(PhotonNetwork.IsMasterClient);
                Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
                Assert.Equal("host-room", PhotonNetwork.CurrentRoom.Name);
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void SecondClient_EventsReachTheirReceivers_AndTheLeaverHandsOverMaster()
        {
            _ = TestHost.Plugin;
            // The view ID set below must match the 7 in the raw RPC payload the client sends
            // later, or that RPC finds no target.
            var go = new GameObject("rpc-target");
            var view = go.AddComponent<PhotonView>();
            view.ViewID = 7;
            var recorder = go.AddComponent<PunRecorder>();
            // The second client uses the same GpBinaryV16 protocol, and its UDP socket type is
            // replaced so its traffic goes through the SDR transport rather than a real socket.
            var client = new LoadBalancingClient { SerializationProtocol = SerializationProtocol.GpBinaryV16 };
            client.LoadBalancingPeer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);
            var hostGot = new List<string>();
            var clientGot = new List<string>();
            var clientSeen = new List<string>();
            // The handler is kept in a variable so the finally block can detach it from the shared
            // PhotonNetwork client.
            Action<EventData> onHost = e => hostGot.Add(Describe(e));
            PhotonNetwork.NetworkingClient.EventReceived += onHost;
            client.EventReceived += e => clientGot.Add(Describe(e));
            client.PlayerLeftRoom += p => clientSeen.Add("left " + p.ActorNumber);
            client.MasterClientSwitched += p => clientSeen.Add("master " + p.ActorNumber);
            try
            {
                HostJoins("relay-room");
                Assert.True(client.ConnectUsingSettings(new AppSettings { Server = "sdr://loopback", Port = 7777 }));
                Pump(() => client.State == ClientState.ConnectedToMasterServer, client);
                Assert.True(client.OpJoinOrCreateRoom("another-name"));
                // Both sides must see the join, so the wait holds until the client is in the room
                // and the host's room also counts two players.
                Pump(() => client.InRoom && PhotonNetwork.CurrentRoom.PlayerCount == 2, client);

                // Both see the join: the client lands in the live room as actor 2 under master 1.
                Assert.Equal("relay-room", client.CurrentRoom.Name);
                Assert.Equal(2, client.LocalPlayer.ActorNumber);
                Assert.Equal(1, client.CurrentRoom.MasterClientId);
                Assert.NotNull(client.CurrentRoom.GetPlayer(1));
                // Only the host runs PUN callbacks, so the recorder sees the client entering but
                // never the host itself.
                Assert.Equal(new[] { "enter 2" }, recorder.Seen);

                var reliable = SendOptions.SendReliable;
                // Default RaiseEventOptions send to the others, so event 1 should reach only the
                // client and never the host.
                Assert.True(PhotonNetwork.RaiseEvent(1, "others", new RaiseEventOptions(), reliable));
                Assert.True(client.OpRaiseEvent(2, "all", new RaiseEventOptions { Receivers = ReceiverGroup.All }, reliable));
                Assert.True(client.OpRaiseEvent(3, "master", new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, reliable));
                // Targeting actor 2 from actor 2 means the sender receives its own event back
                // through the server.
                Assert.True(client.OpRaiseEvent(4, "target", new RaiseEventOptions { TargetActors = new[] { 2 } }, reliable));
                // A 3000-byte array carries no string, so Describe renders it as "3000B".
                Assert.True(client.OpRaiseEvent(6, new byte[3000], new RaiseEventOptions(), reliable));
                Assert.True(PhotonNetwork.RaiseEvent(7, "fast", new RaiseEventOptions(), SendOptions.SendUnreliable));
                // The host's RPC travels as event 200 to player 2. The client has no PUN, so it
                // only records the raw event, with "Greet" read from the RPC content.
                view.RPC("Greet", client.CurrentRoom.GetPlayer(2), "back");
                // The client builds a PUN RPC by hand: view 7, method "Greet", argument "hi", sent
                // only to actor 1, where PUN calls PunRecorder.Greet.
                Assert.True(client.OpRaiseEvent(PhotonNetwork.RpcEventCode, new object[] { 7, "Greet", new object[] { "hi" } }, new RaiseEventOptions { TargetActors = new[] { 1 } }, reliable));
                // Expected counts: the host gets events 2, 3, 6 and the RPC (4). The client gets
                // 1, its own 2, the RPC, its own 4 and 7 (5). The recorder gets "enter 2" and the
                // RPC (2).
                Pump(() => hostGot.Count == 4 && clientGot.Count == 5 && recorder.Seen.Count == 2, client);
                // Each reaches just its receivers (the order between two senders is the server's); the large one
                // goes both ways in fragments, the unreliable one as an unreliable command.
                hostGot.Sort(StringComparer.Ordinal);
                clientGot.Sort(StringComparer.Ordinal);
                // With ordinal sorting, "2 all" comes before "200 Greet" because a space sorts
                // before '0'.
                Assert.Equal(new[] { "2 all from 2", "200 Greet from 2", "3 master from 2", "6 3000B from 2" }, hostGot);
                Assert.Equal(new[] { "1 others from 1", "2 all from 2", "200 Greet from 1", "4 target from 2", "7 fast from 1" }, clientGot);
                Assert.Equal("rpc hi from 2", recorder.Seen[1]);

                // The master leaves: the client gets the leave event and the master role; the host returns to the master.
                Assert.True(PhotonNetwork.LeaveRoom());
                // The wait covers both sides: the client's leave and master-switch callbacks, and
                // the host's return to the master server.
                Pump(() => clientSeen.Count == 2 && PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer, client);
                Assert.Equal(new[] { "left 1", "master 2" }, clientSeen);
                Assert.Equal(1, client.CurrentRoom.PlayerCount);
                Assert.True(client.LocalPlayer.IsMasterClient);
                Assert.Null(PhotonNetwork.CurrentRoom);
            }
            finally
            {
                // PhotonNetwork.NetworkingClient is shared across tests, so a handler left
                // attached here would keep appending to this test's list.
                PhotonNetwork.NetworkingClient.EventReceived -= onHost;
                UnityEngine.Object.Destroy(go);
                CleanUp(client);
            }
        }

        /// <summary>
        /// Renders an event as "code text from sender". For example, an RPC with content {7,
        /// "Greet", …} sent by actor 2 becomes "200 Greet from 2".
        /// </summary>
        private static string Describe(EventData e)
        {
            // Key 245 carries the event content. An event without it gets null content and
            // therefore empty text.
            object content = e.Parameters.TryGetValue(245, out object c) ? c : null;
            // An object[] is treated as a PUN RPC with its method name at index 1, a byte[] is
            // shown by its length, and anything else that is not a string becomes null.
            string text = content is object[] rpc ? (string)rpc[1] : content is byte[] b ? b.Length + "B" : content as string;
            // Key 254 supplies the sender's actor number.
            return $"{e.Code} {text} from {e.Parameters[254]}";
        }
    }
}

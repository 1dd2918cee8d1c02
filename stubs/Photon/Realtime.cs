// Stand-in for Photon Realtime. SKELETON: declarations only.
using System;
using System.Collections.Generic;

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ClientState { PeerCreated, Disconnected, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined, Leaving, ConnectingToGameServer, Disconnecting }

    public class AppSettings
    {
        public string AppIdRealtime, AppIdVoice, FixedRegion, Server;
        public int Port;
        public bool UseNameServer = true, EnableLobbyStatistics;
        public DebugLevel NetworkLogging = DebugLevel.ERROR;
    }

    public class LoadBalancingPeer : PhotonPeer { }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public SerializationProtocol SerializationProtocol { get; set; }
        public ClientState State { get; set; }
    }

    public class Player { public int ActorNumber; }

    public class Room
    {
        public Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public int MasterClientId;
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }
}


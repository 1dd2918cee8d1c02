// Stand-in for Photon Realtime, outside code that can't be had here: the load-balancing client, written from its
// callers. It connects to the master (Server:Port), follows a join's answered address to the game server and joins
// there, keeps the room (actors, master client) from the answer and the join/leave events, raises events, leaves
// and disconnects, and hands other events to EventReceived.
using System;
using DictionaryEntry = System.Collections.DictionaryEntry;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>
    /// Holds only the states this stub passes through; Photon Realtime's ClientState also has
    /// name-server, authentication and lobby states such as JoinedLobby.
    /// </summary>
    public enum ClientState { PeerCreated, Disconnected, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined, Leaving, ConnectingToGameServer, Disconnecting }
    public enum DisconnectCause { None, DisconnectByClientLogic, DisconnectByServerLogic, ClientTimeout, Exception, ExceptionOnConnect }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6, RemoveFromRoomCacheForActorsLeft = 7 }

    public class AppSettings
    {
        public string AppIdRealtime, AppIdVoice, FixedRegion, Server;
        public int Port;
        public bool UseNameServer = true, EnableLobbyStatistics;
        public DebugLevel NetworkLogging = DebugLevel.ERROR;
    }

    /// <summary>Operation codes, parameter keys and event codes on the wire.</summary>
    public static class OperationCode { public const byte JoinRandomGame = 225, JoinGame = 226, CreateGame = 227, RaiseEvent = 253, Leave = 254; }
    public static class ParameterCode
    {
        public const byte RoomName = 255, ActorNr = 254, ActorList = 252, PlayerProperties = 249, GameProperties = 248, Cache = 247,
            ReceiverGroup = 246, Data = 245, Code = 244, Address = 230, JoinMode = 215, MasterClientId = 203;
    }
    public static class EventCode { public const byte Join = 255, Leave = 254; }
    /// <summary>Room-property keys the server reads.</summary>
    public static class GamePropertyKey { public const byte MaxPlayers = 255, IsOpen = 253, MasterClientId = 248; }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
        public EventCaching CachingOption;
    }

    public class RoomOptions
    {
        public byte MaxPlayers;
        public bool IsOpen = true;
        public Hashtable CustomRoomProperties;
    }

    public class LoadBalancingPeer : PhotonPeer
    {
        public LoadBalancingPeer(ConnectionProtocol protocolType = ConnectionProtocol.Udp) : base(protocolType) { }
        public LoadBalancingPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType) : base(listener, protocolType) { }
    }

    public class Player
    {
        public int ActorNumber { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();
        internal Room Room;
        public bool IsMasterClient => Room != null && Room.MasterClientId == ActorNumber;

        public Player() { }
        public Player(int actorNumber, bool isLocal) { ActorNumber = actorNumber; IsLocal = isLocal; }
        /// <summary>
        /// This stub's Player has no NickName, so the text is only the actor number; Photon
        /// Realtime also puts the nickname in quotes after it.
        /// </summary>
        public override string ToString() => "#" + ActorNumber.ToString("00");
    }

    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();

        public Room(string name) { Name = name; }
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        internal void Add(Player player, Hashtable props)
        {
            if (props != null) player.CustomProperties = props;
            player.Room = this;
            Players[player.ActorNumber] = player;
        }
    }

    /// <summary>The client of a master server and its game servers, served by calling Service every frame.</summary>
    public class LoadBalancingClient : IPhotonPeerListener
    {
        public LoadBalancingPeer LoadBalancingPeer { get; }
        public AppSettings AppSettings { get; private set; }
        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public DisconnectCause DisconnectedCause { get; private set; }
        public string MasterServerAddress { get; private set; }
        public string GameServerAddress { get; private set; }
        public Room CurrentRoom { get; private set; }
        public Player LocalPlayer { get; } = new Player(-1, true);
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;
        public bool IsConnectedAndReady => State == ClientState.ConnectedToMasterServer || State == ClientState.Joined;
        public SerializationProtocol SerializationProtocol
        {
            get => LoadBalancingPeer.SerializationProtocolType;
            set => LoadBalancingPeer.SerializationProtocolType = value;
        }

        public event Action<EventData> EventReceived;
        public event Action<OperationResponse> OpResponseReceived;
        public event Action<ClientState, ClientState> StateChanged;
        public event Action ConnectedToMaster, JoinedRoom, LeftRoom;
        public event Action<short, string> JoinRoomFailed;
        public event Action<Player> PlayerEnteredRoom, PlayerLeftRoom, MasterClientSwitched;
        public event Action<DisconnectCause> Disconnected;

        private byte _joinOp;
        private Dictionary<byte, object> _joinParams;
        private bool _backToMaster;

        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            LoadBalancingPeer = new LoadBalancingPeer(this, protocol);
        }

        private void SetState(ClientState state)
        {
            ClientState old = State;
            State = state;
            if (old != state) StateChanged?.Invoke(old, state);
        }

        /// <summary>Connects to the master at "{Server}:{Port}" (Server alone when no port is set).</summary>
        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            // An empty Server fails here because this stub ignores UseNameServer, FixedRegion,
            // AppIdVoice and EnableLobbyStatistics and always connects straight to the master;
            // Photon Realtime, with UseNameServer set and no Server, first asks the name server
            // for a region's master.
            if (appSettings == null || string.IsNullOrEmpty(appSettings.Server))
            {
                DebugReturn(DebugLevel.ERROR, "ConnectUsingSettings: no server address in the settings");
                return false;
            }
            if (State != ClientState.PeerCreated && State != ClientState.Disconnected)
            {
                DebugReturn(DebugLevel.WARNING, $"ConnectUsingSettings in state {State}: disconnect first");
                return false;
            }
            AppSettings = appSettings;
            LoadBalancingPeer.DebugOut = appSettings.NetworkLogging;
            MasterServerAddress = appSettings.Port > 0 ? $"{appSettings.Server}:{appSettings.Port}" : appSettings.Server;
            DisconnectedCause = DisconnectCause.None;
            return ConnectTo(MasterServerAddress, ClientState.ConnectingToMasterServer);
        }

        private bool ConnectTo(string address, ClientState state)
        {
            SetState(state);
            if (LoadBalancingPeer.Connect(address, AppSettings?.AppIdRealtime)) return true;
            DisconnectedCause = DisconnectCause.ExceptionOnConnect;
            Closed();
            return false;
        }

        public void Service() => LoadBalancingPeer.Service();

        public void Disconnect()
        {
            if (State == ClientState.PeerCreated || State == ClientState.Disconnected || State == ClientState.Disconnecting) return;
            DisconnectedCause = DisconnectCause.DisconnectByClientLogic;
            _backToMaster = false;
            _joinParams = null;
            SetState(ClientState.Disconnecting);
            if (LoadBalancingPeer.IsConnected || LoadBalancingPeer.IsConnecting) LoadBalancingPeer.Disconnect();
            else Closed();
        }

        private void Closed()
        {
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            LocalPlayer.Room = null;
            _backToMaster = false;
            _joinParams = null;
            SetState(ClientState.Disconnected);
            Disconnected?.Invoke(DisconnectedCause);
        }

        // ---------------- operations ----------------

        public bool OpJoinRoom(string roomName) => OpJoin(OperationCode.JoinGame, roomName, null, false);
        public bool OpCreateRoom(string roomName, RoomOptions roomOptions = null) => OpJoin(OperationCode.CreateGame, roomName, roomOptions, false);
        public bool OpJoinOrCreateRoom(string roomName, RoomOptions roomOptions = null) => OpJoin(OperationCode.JoinGame, roomName, roomOptions, true);

        /// <summary>Sends the join to the master; its answer names the game server, where the same join is sent again.</summary>
        private bool OpJoin(byte op, string roomName, RoomOptions options, bool createIfMissing)
        {
            // Only ConnectedToMasterServer is accepted because this stub has no lobby state;
            // Photon Realtime also lets a client that is in a lobby join a room.
            if (State != ClientState.ConnectedToMasterServer)
            {
                DebugReturn(DebugLevel.WARNING, $"join '{roomName}' in state {State}: needs ConnectedToMasterServer");
                return false;
            }
            var p = new Dictionary<byte, object>();
            if (roomName != null) p[ParameterCode.RoomName] = roomName;
            if (createIfMissing) p[ParameterCode.JoinMode] = (byte)1;
            if (options != null)
            {
                var props = new Hashtable();
                if (options.CustomRoomProperties != null)
                    foreach (DictionaryEntry e in options.CustomRoomProperties) props[e.Key] = e.Value;
                if (options.MaxPlayers > 0) props[GamePropertyKey.MaxPlayers] = options.MaxPlayers;
                props[GamePropertyKey.IsOpen] = options.IsOpen;
                p[ParameterCode.GameProperties] = props;
            }
            if (!LoadBalancingPeer.SendOperation(op, p, SendOptions.SendReliable)) return false;
            _joinOp = op;
            _joinParams = p;
            SetState(ClientState.Joining);
            return true;
        }

        /// <summary>Leaves the room; the client then returns to the master.</summary>
        public bool OpLeaveRoom()
        {
            if (!InRoom || !LoadBalancingPeer.SendOperation(OperationCode.Leave, null, SendOptions.SendReliable)) return false;
            SetState(ClientState.Leaving);
            return true;
        }

        /// <summary>Raises an event in the room: to the target actors if given, else to the receiver group.</summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            RaiseEventOptions o = raiseEventOptions ?? RaiseEventOptions.Default;
            var p = new Dictionary<byte, object> { [ParameterCode.Code] = eventCode };
            if (customEventContent != null) p[ParameterCode.Data] = customEventContent;
            if (o.TargetActors != null) p[ParameterCode.ActorList] = o.TargetActors;
            else if (o.Receivers != ReceiverGroup.Others) p[ParameterCode.ReceiverGroup] = (byte)o.Receivers;
            if (o.CachingOption != EventCaching.DoNotCache) p[ParameterCode.Cache] = (byte)o.CachingOption;
            return LoadBalancingPeer.SendOperation(OperationCode.RaiseEvent, p, sendOptions);
        }

        // ---------------- the peer's callbacks ----------------

        public void DebugReturn(DebugLevel level, string message)
        {
            if (level > LoadBalancingPeer.DebugOut || level == DebugLevel.OFF) return;
            string line = "[Photon] " + message;
            if (level == DebugLevel.ERROR) UnityEngine.Debug.LogError(line);
            else if (level == DebugLevel.WARNING) UnityEngine.Debug.LogWarning(line);
            else UnityEngine.Debug.Log(line);
        }

        public void OnStatusChanged(StatusCode statusCode)
        {
            if (statusCode == StatusCode.Connect)
            {
                if (State == ClientState.ConnectingToMasterServer)
                {
                    SetState(ClientState.ConnectedToMasterServer);
                    ConnectedToMaster?.Invoke();
                }
                else if (State == ClientState.ConnectingToGameServer && _joinParams != null)
                    LoadBalancingPeer.SendOperation(_joinOp, _joinParams, SendOptions.SendReliable);
                return;
            }
            if (statusCode == StatusCode.Disconnect && _backToMaster)
            {
                _backToMaster = false;
                ConnectTo(MasterServerAddress, ClientState.ConnectingToMasterServer);
                return;
            }
            if (statusCode == StatusCode.Disconnect && State == ClientState.ConnectingToGameServer)
            {
                ConnectTo(GameServerAddress, ClientState.ConnectingToGameServer);
                return;
            }
            if (State != ClientState.Disconnecting)
            {
                DisconnectedCause = statusCode == StatusCode.Disconnect ? DisconnectCause.DisconnectByClientLogic
                    : statusCode == StatusCode.DisconnectByServerLogic ? DisconnectCause.DisconnectByServerLogic
                    : statusCode == StatusCode.TimeoutDisconnect ? DisconnectCause.ClientTimeout
                    : statusCode == StatusCode.ExceptionOnConnect ? DisconnectCause.ExceptionOnConnect
                    : DisconnectCause.Exception;
                DebugReturn(DebugLevel.WARNING, $"disconnected in state {State}: {statusCode}");
            }
            Closed();
        }

        public void OnOperationResponse(OperationResponse operationResponse)
        {
            OpResponseReceived?.Invoke(operationResponse);
            OperationResponse r = operationResponse;
            Dictionary<byte, object> p = r.Parameters ?? new Dictionary<byte, object>();
            switch (r.OperationCode)
            {
                case OperationCode.JoinRandomGame:
                case OperationCode.JoinGame:
                case OperationCode.CreateGame:
                    if (State == ClientState.Joining)
                    {
                        // The master's answer: the game server's address and the room to join there.
                        if (r.ReturnCode != 0 || !(p.TryGetValue(ParameterCode.Address, out object address) && address is string a))
                        {
                            SetState(ClientState.ConnectedToMasterServer);
                            JoinRoomFailed?.Invoke(r.ReturnCode, r.DebugMessage);
                            return;
                        }
                        GameServerAddress = a;
                        if (p.TryGetValue(ParameterCode.RoomName, out object room) && room is string name) _joinParams[ParameterCode.RoomName] = name;
                        SetState(ClientState.ConnectingToGameServer);
                        LoadBalancingPeer.Disconnect();
                    }
                    else if (State == ClientState.ConnectingToGameServer)
                    {
                        if (r.ReturnCode != 0)
                        {
                            JoinRoomFailed?.Invoke(r.ReturnCode, r.DebugMessage);
                            _joinParams = null;
                            _backToMaster = true;
                            LoadBalancingPeer.Disconnect();
                            return;
                        }
                        Joined(p);
                    }
                    return;
                case OperationCode.Leave:
                    if (State != ClientState.Leaving) return;
                    CurrentRoom = null;
                    LocalPlayer.ActorNumber = -1;
                    LocalPlayer.Room = null;
                    _backToMaster = true;
                    LeftRoom?.Invoke();
                    LoadBalancingPeer.Disconnect();
                    return;
            }
        }

        private void Joined(Dictionary<byte, object> p)
        {
            int actorNr = p.TryGetValue(ParameterCode.ActorNr, out object nr) && nr is int n ? n : -1;
            var room = new Room(_joinParams.TryGetValue(ParameterCode.RoomName, out object name) ? name as string : null);
            if (p.TryGetValue(ParameterCode.GameProperties, out object gp) && gp is Hashtable props) room.CustomProperties = props;
            room.MasterClientId = MasterOf(room.CustomProperties) ?? actorNr;
            var actorProps = p.TryGetValue(ParameterCode.PlayerProperties, out object ap) ? ap as Hashtable : null;
            LocalPlayer.ActorNumber = actorNr;
            int[] actors = p.TryGetValue(ParameterCode.ActorList, out object list) && list is int[] l ? l : new[] { actorNr };
            foreach (int a in actors)
                room.Add(a == actorNr ? LocalPlayer : new Player(a, false), actorProps?[a] as Hashtable);
            if (room.GetPlayer(actorNr) == null) room.Add(LocalPlayer, null);
            CurrentRoom = room;
            _joinParams = null;
            SetState(ClientState.Joined);
            JoinedRoom?.Invoke();
        }

        private static int? MasterOf(Hashtable props)
        {
            object v = props[GamePropertyKey.MasterClientId] ?? props[(int)GamePropertyKey.MasterClientId] ?? props[(short)GamePropertyKey.MasterClientId];
            return v is int id ? id : (int?)null;
        }

        public void OnEvent(EventData eventData)
        {
            Room room = InRoom ? CurrentRoom : null;
            int actorNr = eventData.Parameters.TryGetValue(ParameterCode.ActorNr, out object nr) && nr is int n ? n : 0;
            // Join and leave events return before EventReceived in this stub, so listeners on that
            // event never see them; in Photon Realtime every event, these included, also reaches
            // EventReceived.
            if (room != null && eventData.Code == EventCode.Join)
            {
                if (eventData.Parameters.TryGetValue(ParameterCode.ActorList, out object list) && list is int[] actors)
                    foreach (int a in actors)
                        if (a != actorNr && room.GetPlayer(a) == null) room.Add(new Player(a, false), null);
                if (actorNr == LocalPlayer.ActorNumber || room.GetPlayer(actorNr) != null) return;
                var player = new Player(actorNr, false);
                room.Add(player, eventData.Parameters.TryGetValue(ParameterCode.PlayerProperties, out object props) ? props as Hashtable : null);
                PlayerEnteredRoom?.Invoke(player);
                return;
            }
            if (room != null && eventData.Code == EventCode.Leave)
            {
                Player left = room.GetPlayer(actorNr);
                if (left == null) return;
                room.Players.Remove(actorNr);
                int master = room.MasterClientId;
                if (eventData.Parameters.TryGetValue(ParameterCode.MasterClientId, out object m) && m is int newMaster)
                {
                    room.MasterClientId = newMaster;
                    room.CustomProperties[GamePropertyKey.MasterClientId] = newMaster;
                }
                PlayerLeftRoom?.Invoke(left);
                if (room.MasterClientId != master) MasterClientSwitched?.Invoke(room.GetPlayer(room.MasterClientId));
                return;
            }
            EventReceived?.Invoke(eventData);
        }
    }
}

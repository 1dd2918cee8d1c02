// Stand-in for Photon PUN, outside code that can't be had here, written from its callers: PhotonNetwork over one
// LoadBalancingClient served every frame by a PhotonHandler, the callbacks on every live MonoBehaviourPunCallbacks,
// and PhotonView RPCs sent as event 200 (object[] { viewId, method, args }) and invoked by name on the receiver.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Holds only three targets; PUN's RpcTarget also has buffered and via-server members such as
    /// AllBuffered, OthersBuffered and AllViaServer.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient }

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
        /// <summary>
        /// Kept only in memory in this stub, so it is lost when the program restarts; PUN stores
        /// the best-region summary in PlayerPrefs.
        /// </summary>
        public static string BestRegionSummaryInPreferences { get; set; }
        public static void ResetBestRegionCodeInPreferences() { BestRegionSummaryInPreferences = null; }
    }

    public static class PhotonNetwork
    {
        public const byte RpcEventCode = 200;
        public static ServerSettings PhotonServerSettings = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = CreateClient();
        private static PhotonHandler _handler;

        public static ClientState NetworkClientState => NetworkingClient.State;
        public static bool IsConnectedAndReady => NetworkingClient.IsConnectedAndReady;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        /// <summary>Connects NetworkingClient with PhotonServerSettings.AppSettings; a PhotonHandler serves it every frame.
        /// Not inlined: the plug-in patches it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ConnectUsingSettings()
        {
            if (!_handler) _handler = new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            return NetworkingClient.ConnectUsingSettings(PhotonServerSettings.AppSettings);
        }

        public static void Disconnect() => NetworkingClient.Disconnect();
        public static bool JoinRoom(string roomName) => NetworkingClient.OpJoinRoom(roomName);
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null) => NetworkingClient.OpCreateRoom(roomName, roomOptions);
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions = null) => NetworkingClient.OpJoinOrCreateRoom(roomName, roomOptions);
        public static bool LeaveRoom() => NetworkingClient.OpLeaveRoom();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
            => NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        private static LoadBalancingClient CreateClient()
        {
            var c = new LoadBalancingClient();
            c.ConnectedToMaster += () => Callbacks(cb => cb.OnConnectedToMaster());
            c.JoinedRoom += () => Callbacks(cb => cb.OnJoinedRoom());
            c.LeftRoom += () => Callbacks(cb => cb.OnLeftRoom());
            c.JoinRoomFailed += (code, message) => Callbacks(cb => cb.OnJoinRoomFailed(code, message));
            c.PlayerEnteredRoom += p => Callbacks(cb => cb.OnPlayerEnteredRoom(p));
            c.PlayerLeftRoom += p => Callbacks(cb => cb.OnPlayerLeftRoom(p));
            c.MasterClientSwitched += p => Callbacks(cb => cb.OnMasterClientSwitched(p));
            c.Disconnected += cause => Callbacks(cb => cb.OnDisconnected(cause));
            c.EventReceived += OnEvent;
            return c;
        }

        private static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(typeof(MonoBehaviourPunCallbacks), FindObjectsSortMode.InstanceID))
            {
                try { call((MonoBehaviourPunCallbacks)o); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        /// <summary>Event 200: an RPC for a PhotonView, from the sender in parameter 254.</summary>
        private static void OnEvent(EventData ev)
        {
            // Only event 200 is handled here and every other event is dropped; PUN also passes
            // each received event to the targets registered as IOnEventCallback.
            if (ev.Code != RpcEventCode || !ev.Parameters.TryGetValue(ParameterCode.Data, out object content)
                || !(content is object[] rpc) || rpc.Length < 2 || !(rpc[0] is int viewId) || !(rpc[1] is string method)) return;
            object[] args = rpc.Length > 2 && rpc[2] is object[] a ? a : new object[0];
            int sender = ev.Parameters.TryGetValue(ParameterCode.ActorNr, out object s) && s is int n ? n : 0;
            PhotonView view = PhotonView.Find(viewId);
            if (view == null) Debug.LogWarning($"[PUN] RPC {method}: no PhotonView {viewId}");
            else view.Execute(method, args, CurrentRoom?.GetPlayer(sender));
        }
    }

    /// <summary>Serves PhotonNetwork's client on every frame.</summary>
    public class PhotonHandler : MonoBehaviour
    {
        private void Update() { PhotonNetwork.NetworkingClient.Service(); }
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
        public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                lock (Views)
                {
                    if (_viewId != 0 && Views.TryGetValue(_viewId, out var old) && old == this) Views.Remove(_viewId);
                    _viewId = value;
                    if (value != 0) Views[value] = this;
                }
            }
        }

        public static PhotonView Find(int viewID)
        {
            lock (Views) return Views.TryGetValue(viewID, out var v) && v ? v : null;
        }

        /// <summary>Calls the method on the target player's copy of this view (sent to that actor alone).</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null) throw new ArgumentNullException(nameof(targetPlayer));
            Send(methodName, parameters, new RaiseEventOptions { TargetActors = new[] { targetPlayer.ActorNumber } });
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // All goes through the server just like Others, so the sender runs its own copy only
            // when the event comes back to it; PUN runs an All RPC on the sending client at once.
            var receivers = target == RpcTarget.All ? ReceiverGroup.All : target == RpcTarget.MasterClient ? ReceiverGroup.MasterClient : ReceiverGroup.Others;
            Send(methodName, parameters, new RaiseEventOptions { Receivers = receivers });
        }

        private void Send(string methodName, object[] parameters, RaiseEventOptions options)
        {
            if (!PhotonNetwork.RaiseEvent(PhotonNetwork.RpcEventCode, new object[] { ViewID, methodName, parameters ?? new object[0] }, options, SendOptions.SendReliable))
                Debug.LogWarning($"[PUN] RPC {methodName} on view {ViewID} not sent (not in a room)");
        }

        /// <summary>Invokes the method by name on each MonoBehaviour of this view's GameObject that has it; a last
        /// PhotonMessageInfo parameter gets the sender.</summary>
        internal void Execute(string method, object[] args, Player sender)
        {
            bool found = false;
            foreach (UnityEngine.Object o in FindObjectsByType(typeof(MonoBehaviour), FindObjectsSortMode.InstanceID))
            {
                var mb = (MonoBehaviour)o;
                if (mb.gameObject != gameObject) continue;
                MethodInfo target = null;
                object[] call = null;
                for (Type t = mb.GetType(); t != null && target == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Any method with the matching name and parameter count is called; PUN
                        // calls only methods marked with the PunRPC attribute.
                        if (m.Name != method) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == args.Length) call = args;
                        else if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                        {
                            call = new object[ps.Length];
                            Array.Copy(args, call, args.Length);
                            call[args.Length] = new PhotonMessageInfo(sender, this);
                        }
                        else continue;
                        target = m;
                        break;
                    }
                if (target == null) continue;
                found = true;
                try { target.Invoke(mb, call); }
                catch (Exception e) { Debug.LogError($"[PUN] RPC {method} on view {ViewID} failed: {(e as TargetInvocationException)?.InnerException ?? e}"); }
            }
            if (!found) Debug.LogError($"[PUN] RPC {method}({args.Length} args) not found on PhotonView {ViewID}");
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
    }
}

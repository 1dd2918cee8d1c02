// Stand-in for Photon PUN. SKELETON: declarations only.
using System;
using System.Collections.Generic;

namespace Photon.Pun
{
    using Photon.Realtime;

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
        public static void ResetBestRegionCodeInPreferences() { }
    }

    public static class PhotonNetwork
    {
        public static ServerSettings PhotonServerSettings = new ServerSettings();
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static bool IsMasterClient => false;
        public static bool InRoom => false;
        public static Player LocalPlayer => null;
        public static Room CurrentRoom => null;
        public static bool ConnectUsingSettings() => false;
        public static void Disconnect() { }
    }

    public struct PhotonMessageInfo { public Player Sender; }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) { }
        public static PhotonView Find(int viewID) => null;
    }

    public class MonoBehaviourPun : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => null;
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
    }
}

// Stand-in for the game's own classes (Assembly-CSharp), a host program that is not rebuilt here: the
// classes and members that the plug-in names, with plain bodies (fields, counters, and what the game
// itself does with Photon and Steam). Methods that a patch targets are kept out of inlining.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class NetworkManager : MonoBehaviourPunCallbacks
{
    /// <summary>The scene view's fixed id: every client's NetworkManager has the same one.</summary>
    public const int SceneViewId = 1;
    public static NetworkManager instance;
    public int instantiatedPlayerAvatars;
    // What this client's NetworkManager received (the RPCs count their calls).
    public int gameEventSetCalls, allPlayerSpawnedCalls;

    private void Awake()
    {
        instance = this;
        var view = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
        view.ViewID = SceneViewId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void LeavePhotonRoom() { PhotonNetwork.LeaveRoom(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnPlayerEnteredRoom(Player newPlayer) { }

    // The level is still loading while the generator is missing or has not seen every player.
    [MethodImpl(MethodImplOptions.NoInlining)] public bool StuckInLoading() => !LevelGenerator.Instance || !LevelGenerator.Instance.AllPlayersReady;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AllPlayerSpawnedRPC()
    {
        allPlayerSpawnedCalls++;
        if (LevelGenerator.Instance) LevelGenerator.Instance.AllPlayersReady = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerSpawnedRPC(PhotonMessageInfo _info) { instantiatedPlayerAvatars++; }

    // Every player of the room (one when not in a room) has its avatar.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerAvatarsReady() => instantiatedPlayerAvatars >= (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameEventSetRPC(int gameEvent)
    {
        gameEventSetCalls++;
        if (GameManager.instance) GameManager.instance.currentGameEvent = gameEvent;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait }
    public static GameDirector instance;
    public gameState currentState;
    private void Awake() { instance = this; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool AllPlayersReady;
    public bool Generated;
    private void Awake() { Instance = this; }
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationStarted;
    public bool levelAnimationCompleted;
    private void Awake() { instance = this; }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool SceneHandoffActive { get; set; }
    private void Awake() { instance = this; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public Photon.Voice.Unity.Recorder recorder;
    [MethodImpl(MethodImplOptions.NoInlining)] public void MicrophoneDeviceTick() { }
}

public class DataDirector : MonoBehaviour
{
    // The game's own cloud app ids (made-up values of the same shape).
    public const string CloudAppIdRealtime = "0a1b2c3d-0000-4000-8000-00000000a001";
    public const string CloudAppIdVoice = "0a1b2c3d-0000-4000-8000-00000000a002";
    public static DataDirector instance;
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhotonSetAppId()
    {
        var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
        settings.AppIdRealtime = CloudAppIdRealtime;
        settings.AppIdVoice = CloudAppIdVoice;
        settings.UseNameServer = true;
    }
}

public class LoadingGraphics : MonoBehaviour
{
    public bool done;
    public void SetDone() { done = true; }
}

public class MenuPageRegions : MonoBehaviourPunCallbacks
{
    public bool connectedToMaster;
    public LoadingGraphics loadingGraphics;
    public string pickedRegion;

    // The game's page connects to Photon's cloud for its region list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        DataDirector.instance.PhotonSetAppId();
        PhotonNetwork.ConnectUsingSettings();
    }

    public override void OnConnectedToMaster() { connectedToMaster = true; }
    public void PickRegion(string region) { pickedRegion = region; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int currentGameEvent;
    private void Awake() { instance = this; }
}

namespace Platforms
{
    public class PlatformManager : MonoBehaviour
    {
        public static PlatformManager instance;
        public int authTicketsSet;
        private void Awake() { instance = this; }
        public void SetPhotonAuthTicket() { authTicketsSet++; }
    }
}

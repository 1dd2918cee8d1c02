// Stand-in for the game's own classes (Assembly-CSharp). SKELETON: declarations only.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using UnityEngine;

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    public int instantiatedPlayerAvatars;
    [MethodImpl(MethodImplOptions.NoInlining)] public void LeavePhotonRoom() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnPlayerEnteredRoom(Player newPlayer) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool StuckInLoading() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AllPlayerSpawnedRPC() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerSpawnedRPC(PhotonMessageInfo _info) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool PlayerAvatarsReady() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void GameEventSetRPC(int gameEvent) { }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait }
    public static GameDirector instance;
    public gameState currentState;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool AllPlayersReady;
    public bool Generated;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationStarted;
    public bool levelAnimationCompleted;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool SceneHandoffActive { get; set; }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public Photon.Voice.Unity.Recorder recorder;
    [MethodImpl(MethodImplOptions.NoInlining)] public void MicrophoneDeviceTick() { }
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PhotonSetAppId() { }
}

public class LoadingGraphics : MonoBehaviour
{
    public bool done;
    public void SetDone() { done = true; }
}

public class MenuPageRegions : MonoBehaviour
{
    public bool connectedToMaster;
    public LoadingGraphics loadingGraphics;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    public void PickRegion(string region) { }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int currentGameEvent;
}

namespace Platforms
{
    public class PlatformManager : MonoBehaviour
    {
        public static PlatformManager instance;
        public void SetPhotonAuthTicket() { }
    }
}

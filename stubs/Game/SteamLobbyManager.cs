// Stand-in for the game's SteamLobbyManager. SKELETON.
using System.Runtime.CompilerServices;
using Steamworks.Data;
using UnityEngine;

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby;
    [MethodImpl(MethodImplOptions.NoInlining)] public void LeaveLobby() { }
}

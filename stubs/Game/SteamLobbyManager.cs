// Stand-in for the game's SteamLobbyManager (Assembly-CSharp): the one component that creates, joins and
// leaves the Steam lobby and holds it in currentLobby.
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby;

    private void Awake() => instance = this;

    // Creates a lobby owned by this player and writes its "Region" data from the region given (which
    // may be empty, as the game passes it). Returns false when Steam gives no lobby.
    public bool HostLobby(string region, int maxMembers = 6)
    {
        var lobby = SteamMatchmaking.CreateLobbyAsync(maxMembers).Result;
        if (lobby == null) return false;
        currentLobby = lobby.Value;
        currentLobby.SetData("Region", region);
        return true;
    }

    // Joins the lobby with the given id. Returns false when it does not exist or is full.
    public bool JoinLobby(ulong lobbyId)
    {
        var lobby = SteamMatchmaking.JoinLobbyAsync(lobbyId).Result;
        if (lobby == null) return false;
        currentLobby = lobby.Value;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        currentLobby.Leave();
        currentLobby = default;
    }
}

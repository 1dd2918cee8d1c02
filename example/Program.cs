// The game's part, and no more, for a run of the plug-in outside the game: Steam, the plug-in loaded as
// BepInEx loads it (its config in BepInEx/config under the working directory), a Steam lobby hosted or
// joined, the Photon app id set by the game's DataDirector, one Photon room, a short event now and then,
// the game's voice client with its recorder on a microphone, and Unity's frames until stopped or for the
// seconds given.
//   Example host [seconds]            hosts a lobby and prints its id
//   Example join <lobby id> [seconds]  joins that lobby
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using RepoSteamTransport;
using Steamworks;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        bool host = args.Length > 0 && args[0] == "host";
        if (!host && !(args.Length > 1 && args[0] == "join" && ulong.TryParse(args[1], out _)))
        {
            Console.WriteLine("usage: Example host [seconds] | Example join <lobby id> [seconds]");
            return 2;
        }
        int seconds = args.Length > (host ? 1 : 2) ? int.Parse(args[host ? 1 : 2]) : 0;

        SteamClient.Init(480);
        Console.WriteLine($"[example] SteamId {SteamClient.SteamId}");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        int patched = Harmony.GetAllPatchedMethods().Count();
        Console.WriteLine($"[example] plug-in loaded, {patched} methods patched");
        if (!ModConfig.Enabled.Value)
        {
            // Without the mod the game would go to Photon's cloud, which is not here.
            Console.WriteLine("[example] the mod is disabled: no transport, stopping");
            return 0;
        }

        // The game's scene objects.
        var scene = new GameObject("Game");
        scene.AddComponent<DataDirector>();
        scene.AddComponent<GameManager>();
        scene.AddComponent<SteamLobbyManager>();
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var printer = new GameObject("Printer").AddComponent<Printer>();

        var lobbies = SteamLobbyManager.instance;
        if (host ? !lobbies.HostLobby("") : !lobbies.JoinLobby(ulong.Parse(args[1])))
        {
            Console.WriteLine("[example] no Steam lobby");
            return 1;
        }
        Console.WriteLine($"[example] {(host ? "hosting" : "joined")} lobby {lobbies.currentLobby.Id.Value}");

        // The game's menus run a moment between the lobby and Photon's connect.
        for (var menus = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < menus; Thread.Sleep(10)) Frame.Step();
        DataDirector.instance.PhotonSetAppId();
        PhotonNetwork.ConnectUsingSettings();
        // The game's voice client, its recorder on the one microphone, which follows the room into its voice room.
        Microphone.devices = new[] { "Microphone" };
        var voice = new GameObject("VoiceConnection").AddComponent<PunVoiceClient>();
        voice.PrimaryRecorder = voice.gameObject.AddComponent<Recorder>();
        voice.PrimaryRecorder.RecordingEnabled = voice.PrimaryRecorder.TransmitEnabled = true;

        bool stop = false;
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
        var end = seconds > 0 ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue;
        var nextEvent = DateTime.UtcNow.AddSeconds(2);
        int sent = 0;
        while (!stop && DateTime.UtcNow < end)
        {
            Frame.Step();
            if (PhotonNetwork.InRoom && DateTime.UtcNow >= nextEvent)
            {
                nextEvent = DateTime.UtcNow.AddSeconds(3);
                PhotonNetwork.RaiseEvent(1, $"hello #{++sent} from actor {PhotonNetwork.LocalPlayer.ActorNumber}",
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            printer.Report();
            Thread.Sleep(10);
        }

        // As the game leaves: the room first (its client goes back to the master), then Photon, then the lobby.
        Console.WriteLine("[example] leaving");
        printer.Leaving = true;
        if (PhotonNetwork.InRoom) NetworkManager.instance.LeavePhotonRoom();
        Run(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer);
        PhotonNetwork.Disconnect();
        Run(() => PhotonNetwork.NetworkClientState == ClientState.Disconnected);
        lobbies.LeaveLobby();
        return 0;
    }

    // Frames until the condition holds, for at most 3 s.
    private static void Run(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(3); !done() && DateTime.UtcNow < end; Thread.Sleep(10)) Frame.Step();
    }

    /// <summary>Prints what this client receives: the room, players, events, the game's RPCs and voice.</summary>
    private sealed class Printer : MonoBehaviourPunCallbacks
    {
        public bool Leaving;
        private int _gameEvents, _spawned;
        private Dictionary<RemoteVoiceInfo, int> _voiceFrames = new Dictionary<RemoteVoiceInfo, int>();
        private DateTime _nextVoiceCount = DateTime.UtcNow.AddSeconds(5);

        private void Awake() => PhotonNetwork.NetworkingClient.EventReceived += e =>
        {
            if (e.Code < 200) Console.WriteLine($"[example] event {e.Code} from actor {e.Parameters[ParameterCode.ActorNr]}: {e.Parameters[ParameterCode.Data]}");
        };

        public override void OnConnectedToMaster()
        {
            Console.WriteLine("[example] connected to the master server");
            if (!Leaving) PhotonNetwork.JoinOrCreateRoom("example", new RoomOptions { MaxPlayers = 6 });
        }

        public override void OnJoinedRoom() =>
            Console.WriteLine($"[example] in room {PhotonNetwork.CurrentRoom.Name} as actor {PhotonNetwork.LocalPlayer.ActorNumber}, master {PhotonNetwork.CurrentRoom.MasterClientId}, lobby {SteamLobbyManager.instance.currentLobby.Id.Value}");
        public override void OnPlayerEnteredRoom(Player p) => Console.WriteLine($"[example] player {p.ActorNumber} joined");
        public override void OnPlayerLeftRoom(Player p) => Console.WriteLine($"[example] player {p.ActorNumber} left");
        public override void OnLeftRoom() => Console.WriteLine("[example] left the room");
        public override void OnDisconnected(DisconnectCause cause) => Console.WriteLine($"[example] disconnected ({cause})");

        // The game's RPCs land on its NetworkManager; the example tells when one came.
        public void Report()
        {
            var nm = NetworkManager.instance;
            if (nm.gameEventSetCalls != _gameEvents)
                Console.WriteLine($"[example] RPC GameEventSetRPC({GameManager.instance.currentGameEvent}) received");
            if (nm.allPlayerSpawnedCalls != _spawned) Console.WriteLine("[example] RPC AllPlayerSpawnedRPC received");
            _gameEvents = nm.gameEventSetCalls;
            _spawned = nm.allPlayerSpawnedCalls;

            // Voice: each remote voice as it appears, its first frame, then the frames received every 5 s.
            var voices = PunVoiceClient.ExistingInstance?.VoiceClient.RemoteVoiceInfos.ToList() ?? new List<RemoteVoiceInfo>();
            foreach (var v in voices)
            {
                if (!_voiceFrames.TryGetValue(v, out int had))
                    Console.WriteLine($"[example] remote voice {v.VoiceId} '{v.Name}' of actor {v.PlayerId}, speaker {(v.Speaker as Component)?.gameObject.name}");
                if (had == 0 && v.FramesReceived > 0) Console.WriteLine($"[example] first voice frame of actor {v.PlayerId}: {v.LastFrame.Length} bytes");
            }
            _voiceFrames = voices.ToDictionary(v => v, v => v.FramesReceived);
            if (voices.Count > 0 && DateTime.UtcNow >= _nextVoiceCount)
            {
                _nextVoiceCount = DateTime.UtcNow.AddSeconds(5);
                Console.WriteLine($"[example] voice frames received: {string.Join(", ", voices.Select(v => $"actor {v.PlayerId} {v.FramesReceived}"))}");
            }
        }
    }
}

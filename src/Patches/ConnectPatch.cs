using System;
using Photon.Pun;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using ExitGames.Client.Photon;
using HarmonyLib;

namespace RepoSteamTransport.Patches
{
    /// <summary>
    /// Photon connect redirect.
    /// Host:   Server = sdr://loopback → the in-process virtual server.
    /// Client: Server = sdr://&lt;target address&gt; → SteamSdrSocket.
    /// </summary>
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.ConnectUsingSettings), new Type[] { })]
    internal static class ConnectPatch
    {
        // We run at high priority so we set the addresses first; we never skip/cancel, so every Prefix still runs.
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool Prefix()
        {
            // When the mod is off, nothing is touched and the vanilla connect runs unchanged.
            if (!(ModConfig.Enabled?.Value ?? false)) return true;
            try
            {
                Configure();
            }
            catch (Exception e)
            {
                // Plugin.Log may still be null this early, hence the null-conditional call.
                // Settings changed before the throw stay as they are.
                Plugin.Log?.LogError("[ConnectPatch] configuration failed, falling back to the vanilla Photon connect: " + e);
                return true;
            }
            // Never hard-skip the original here, so prefixes from other mods on the same method keep running.
            return true;
        }

        private static void Configure()
        {
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
            if (ModConfig.IsHostRole())
            {
                // the host's own Photon client connects through the loopback handler
                settings.Server = "sdr://loopback";
                if (Plugin.Verbose) Plugin.Log.LogInfo("[ConnectPatch] role=HOST -> sdr://loopback (virtual LB server in-process)");
            }
            else
            {
                string addr = ModConfig.ResolveTargetAddress();
                settings.Server = "sdr://" + addr;
                // note: the scheme string "sdr://" itself contains ':' at index 3, so only the
                // bare part after it may be parsed as an address
                bool directIp = System.Net.IPAddress.TryParse(addr.Split(':')[0], out _);
                if (Plugin.Verbose) Plugin.Log.LogInfo("[ConnectPatch] role=CLIENT -> sdr://" + addr + (directIp ? " (direct UDP)" : " (steam relay + lan discovery)"));
            }
            // Both the main client and the voice client use port 7777, and the socket and virtual
            // server are reached on it. Change it in VoicePatch too if it changes here.
            settings.Port = 7777;
            settings.UseNameServer = false;
            settings.EnableLobbyStatistics = false;
            // The app id is filled only when empty, so a non-empty id already set by the game is
            // kept.
            if (string.IsNullOrEmpty(settings.AppIdRealtime)) settings.AppIdRealtime = "repotransport";

            bool photonCompat = ModConfig.PhotonCompat?.Value ?? true;
            // PhotonCompat=false only logs a warning; the V16 serializer is always used.
            if (!photonCompat) Plugin.Log.LogWarning("[ConnectPatch] PhotonCompat=false is no longer supported, forced V16");
            // The protocol is set before VirtualServer.Configure reads it back, so the in-process
            // server and this client agree on one serializer. VoicePatch also copies this value to
            // the voice client.
            PhotonNetwork.NetworkingClient.SerializationProtocol = SerializationProtocol.GpBinaryV16;
            VirtualServer.Configure(PhotonNetwork.NetworkingClient.SerializationProtocol);

            var peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            if (peer != null)
            {
                peer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);
                // full Photon logging only when verbose diagnostics are requested
                settings.NetworkLogging = Plugin.Verbose ? DebugLevel.ALL : DebugLevel.ERROR;
                if (Plugin.Verbose) Plugin.Log.LogInfo("[ConnectPatch] SocketImplementationConfig[Udp] = SteamSdrSocket (Photon debug = ALL)");
            }
        }
    }

    /// <summary>
    /// Stops the host stack when the player leaves the Photon room.
    /// Gated on the mod being enabled.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "LeavePhotonRoom")]
    internal static class HostLeavePhotonRoomPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            // Both leave paths call StopHostStack, so it can run twice for one session.
            HostLifecycle.StopHostStack("LeavePhotonRoom");
        }
    }

    /// <summary>
    /// Stops the host stack when the Steam lobby is left.
    /// Gated on the mod being enabled.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobbyManager), "LeaveLobby")]
    internal static class HostLeaveSteamLobbyPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            HostLifecycle.StopHostStack("LeaveLobby");
        }
    }

    /// <summary>
    /// Shared shutdown of the host-side transport.
    /// </summary>
    internal static class HostLifecycle
    {
        internal static void StopHostStack(string reason)
        {
            try
            {
                // Failures are only logged, so the game's own leave flow continues after this
                // postfix.
                SdrFabric.StopHost();
                if (Plugin.Verbose) Plugin.Log.LogInfo("[HostLifecycle] host stack stopped (" + reason + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[HostLifecycle] StopHost failed ({reason}): {e}");
            }
        }
    }

    /// <summary>
    /// Late-join fix (host side): when a player enters the room, the master client
    /// re-sends the current game event and AllPlayerSpawned to that player only,
    /// twice (after 6 s and after 18 s). Gated on the mod being enabled.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom))]
    internal static class LateJoinStateResendPatch
    {
        private static void Postfix(Player newPlayer)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            try
            {
                if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;
                // The master's own join also goes through this callback and needs no resend.
                if (newPlayer?.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) return;

                var nmType = AccessTools.TypeByName("NetworkManager");
                var nm = nmType?.GetField("instance")?.GetValue(null);
                if (nm == null) return;
                var mb = nm as UnityEngine.MonoBehaviour;
                // The coroutines run on the NetworkManager instance, so they stop if that object
                // is destroyed.
                if (mb == null) return;                     // no instance to host a coroutine — skip resend

                // There are two independent resends, so a player still loading at 6 s gets a
                // second chance at 18 s. Each resend re-checks master status and the target's
                // presence when it fires.
                mb.StartCoroutine(ResendState(6f, newPlayer));
                mb.StartCoroutine(ResendState(18f, newPlayer));
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[late-join] player {newPlayer.ActorNumber} entered - state RPC re-send scheduled for them only (6s, 18s)");
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning("[late-join] schedule failed: " + e.Message);
            }
        }

        private static System.Collections.IEnumerator ResendState(float delay, Player target)
        {
            // Real-time waiting keeps the delays in wall-clock seconds even when the game's time
            // scale changes.
            yield return new UnityEngine.WaitForSecondsRealtime(delay);
            string tag = $"t+{delay}s";
            try
            {
                // Host must still be master client and still in the room
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                {
                    Plugin.Log.LogWarning($"[late-join] {tag}: skipped (not master or left room)");
                    yield break;
                }
                // Targeted only: the joining player must still be in the room.
                if (target == null || PhotonNetwork.CurrentRoom?.GetPlayer(target.ActorNumber) == null)
                {
                    if (Plugin.Verbose) Plugin.Log.LogWarning($"[late-join] {tag}: skipped (target player {target?.ActorNumber.ToString() ?? "-"} left)");
                    yield break;
                }
                var nmType = AccessTools.TypeByName("NetworkManager");
                var nm = nmType?.GetField("instance")?.GetValue(null);
                if (nm == null) { Plugin.Log.LogWarning($"[late-join] {tag}: skipped (NetworkManager.instance is null)"); yield break; }
                var pv = (nm as MonoBehaviourPun)?.photonView;
                if (pv == null) { Plugin.Log.LogWarning($"[late-join] {tag}: skipped (NetworkManager.photonView unavailable)"); yield break; }

                // -1 is sent as the event value when GameManager or the member cannot be read.
                int evt = ReadCurrentGameEvent(tag);
                // send the game state to the joining player only
                pv.RPC("GameEventSetRPC", target, new object[] { evt });
                pv.RPC("AllPlayerSpawnedRPC", target);
                Plugin.Log.LogInfo($"[late-join] {tag}: state RPCs re-sent to player {target.ActorNumber} only (GameEventSet={evt}, AllPlayerSpawned)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[late-join] {tag}: resend failed: " + e.Message);
            }
        }

        // GameManager.currentGameEvent read via reflection (field or property);
        // -1 when the member is missing or the read fails.
        private static int ReadCurrentGameEvent(string phase)
        {
            try
            {
                object gm = AccessTools.TypeByName("GameManager")?.GetField("instance")?.GetValue(null);
                if (gm == null) return -1;
                var tr = Traverse.Create(gm);
                object v;
                if (tr.Field("currentGameEvent").FieldExists()) v = tr.Field("currentGameEvent").GetValue();
                else if (tr.Property("currentGameEvent").PropertyExists()) v = tr.Property("currentGameEvent").GetValue();
                else
                {
                    if (Plugin.Verbose) Plugin.Log.LogWarning($"[late-join] {phase}: GameManager.currentGameEvent member not found - sending -1");
                    return -1;
                }
                // Convert.ToInt32 also handles an enum-typed member. A null value converts to 0,
                // not -1.
                int i = Convert.ToInt32(v);
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[late-join] {phase}: currentGameEvent={i}");
                return i;
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning($"[late-join] {phase}: currentGameEvent read failed: " + e.Message);
                return -1;
            }
        }
    }

    /// <summary>
    /// Late-join diagnosis: while NetworkManager.StuckInLoading returns true, logs the
    /// current loading state (at most once per 5 s, verbose only). Values are read
    /// via reflection; a failed read shows "?".
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "StuckInLoading")]
    internal static class LoadingDiagPatch
    {
        private static int _lastLogTick;
        private static void Postfix(NetworkManager __instance, bool __result)
        {
            try
            {
                if (!(ModConfig.Enabled?.Value ?? false)) return;
                if (!Plugin.Verbose || !__result) return;
                int now = System.Environment.TickCount;          // 5s log throttle
                // This is the same wrap-tolerant tick difference. At most one line is written per
                // 5000 ms.
                if (now - _lastLogTick < 5000) return;
                _lastLogTick = now;

                // Each probe runs through Read, so a null singleton or a missing field yields "?"
                // for that value instead of aborting the whole line.
                string state      = Read(() => GameDirector.instance.currentState.ToString());
                string allReady   = Read(() => Traverse.Create(LevelGenerator.Instance)?.Field("AllPlayersReady")?.GetValue()?.ToString());
                string generated  = Read(() => Traverse.Create(LevelGenerator.Instance)?.Field("Generated")?.GetValue()?.ToString());
                string avatars    = Read(() => Traverse.Create(__instance)?.Field("instantiatedPlayerAvatars")?.GetValue<int>().ToString());
                string animDone   = Read(() => Traverse.Create(LoadingUI.instance)?.Field("levelAnimationCompleted")?.GetValue()?.ToString());
                string animStart  = Read(() => Traverse.Create(LoadingUI.instance)?.Field("levelAnimationStarted")?.GetValue()?.ToString());
                string handoff    = Read(() => Traverse.Create(RunManager.instance)?.Property("SceneHandoffActive")?.GetValue()?.ToString());
                string inRoom     = Read(() => PhotonNetwork.InRoom.ToString());
                string master     = Read(() => PhotonNetwork.CurrentRoom?.MasterClientId.ToString() ?? "-");
                string me         = Read(() => PhotonNetwork.LocalPlayer.ActorNumber.ToString());
                string players    = Read(() => PhotonNetwork.CurrentRoom?.Players.Count.ToString() ?? "-");

                Plugin.Log.LogInfo($"[loading-diag] stuck: state={state} AllPlayersReady={allReady} Generated={generated} avatarCount={avatars} animStarted={animStart} animDone={animDone} handoff={handoff} inRoom={inRoom} me={me} master={master} players={players}");
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning("[loading-diag] stuck probe failed: " + e.Message);
            }
        }

        private static string Read(Func<string> f)
        {
            try { return f() ?? "?"; }
            catch { return "?"; }
        }
    }

    /// <summary>
    /// Late-join diagnosis: logs once (verbose only) when AllPlayerSpawnedRPC arrives,
    /// with LevelGenerator.AllPlayersReady read via reflection.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "AllPlayerSpawnedRPC")]
    internal static class AllPlayerSpawnedProbePatch
    {
        private static bool _logged;
        private static void Postfix()
        {
            try
            {
                if (!(ModConfig.Enabled?.Value ?? false)) return;
                if (!Plugin.Verbose || _logged) return;
                // The flag is static and never cleared, so only the first AllPlayerSpawnedRPC in
                // the process is logged.
                _logged = true;
                string ready = "?";
                try
                {
                    var lg = AccessTools.TypeByName("LevelGenerator")?.GetField("Instance")?.GetValue(null);
                    ready = (lg?.GetType().GetField("AllPlayersReady")?.GetValue(lg))?.ToString() ?? "?";
                }
                catch { }
                Plugin.Log.LogInfo($"[loading-diag] AllPlayerSpawnedRPC received - AllPlayersReady={ready}");
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning("[loading-diag] AllPlayerSpawned probe failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Companion to AllPlayerSpawnedProbePatch: logs every executed PlayerSpawnedRPC
    /// with its sender and the instantiatedPlayerAvatars counter (verbose only).
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "PlayerSpawnedRPC")]
    internal static class PlayerSpawnedProbePatch
    {
        /// <summary>
        /// Harmony binds _info by parameter name to the patched RPC's PhotonMessageInfo argument.
        /// </summary>
        private static void Postfix(NetworkManager __instance, PhotonMessageInfo _info)
        {
            try
            {
                if (!(ModConfig.Enabled?.Value ?? false)) return;
                if (!Plugin.Verbose) return;
                string count = "?";
                try { count = Traverse.Create(__instance).Field("instantiatedPlayerAvatars")?.GetValue<int>().ToString() ?? "?"; } catch { }
                Plugin.Log.LogInfo($"[loading-diag] PlayerSpawnedRPC executed: sender={_info.Sender?.ActorNumber.ToString() ?? "null"} listCount={count}");
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning("[loading-diag] PlayerSpawned probe failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Late-join diagnosis: logs changes of PlayerAvatarsReady() together with the
    /// instantiatedPlayerAvatars counter and the room size. Verbose-gated, 3 s throttle.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "PlayerAvatarsReady")]
    internal static class AvatarsReadyProbePatch
    {
        private static int _lastLogTick;
        private static bool _lastResult;
        private static void Postfix(NetworkManager __instance, bool __result)
        {
            try
            {
                if (!(ModConfig.Enabled?.Value ?? false)) return;
                // _lastResult only advances when a line is written. A change that falls inside the
                // 3 s window is therefore logged on a later call, if it still differs.
                if (!Plugin.Verbose || __result == _lastResult) return;
                int now = System.Environment.TickCount;
                // Subtracting two TickCount values stays correct across the int wrap, because only
                // the difference is compared.
                if (now - _lastLogTick < 3000) return;
                _lastLogTick = now;
                _lastResult = __result;
                string count = "?";
                try { count = Traverse.Create(__instance).Field("instantiatedPlayerAvatars")?.GetValue<int>().ToString() ?? "?"; } catch { }
                string room = PhotonNetwork.InRoom ? (PhotonNetwork.CurrentRoom?.PlayerCount.ToString() ?? "?") : "-";
                Plugin.Log.LogInfo($"[loading-diag] PlayerAvatarsReady={__result} (counted={count} roomPlayers={room})");
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning("[loading-diag] AvatarsReady probe failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Microphone retry-storm guard: after 3 reported microphone failures the
    /// Recorder's RecordingEnabled is forced off until the device list changes.
    /// Fail-open: no valid signal (reflection miss, no device list) never mutes.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "MicrophoneDeviceTick")]
    internal static class MicStormGuardPatch
    {
        private static int _failures;
        private static bool _broken;
        private static bool _logged;
        /// <summary>
        /// The field starts as "", so the first real enumeration always counts as a change. With an
        /// empty device list, Join also returns "", which does not count as a change.
        /// </summary>
        private static string _devicesHash = "";
        private static System.Reflection.FieldInfo _recorderField;

        /// <summary>Counts one microphone failure.</summary>
        public static void NotifyMicFailure() => System.Threading.Interlocked.Increment(ref _failures);

        private static string DevicesHash()
        {
            try
            {
                var t = System.Type.GetType("UnityEngine.Microphone, UnityEngine.AudioModule");
                var devices = t?.GetProperty("devices")?.GetValue(null) as string[];
                return devices == null ? null : string.Join("|", devices);
            }
            catch { return null; }
        }

        private static void Postfix(object __instance)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            try
            {
                // when voice transmit is forced on, the recorder must stay on
                if (ModConfig.ForceVoiceTransmit?.Value ?? false) return;
                string hash = DevicesHash();
                // A null hash means the device list cannot be read. The guard then returns without
                // muting, which keeps the fail-open rule.
                if (hash == null) return; // device enumeration unavailable — cannot judge
                if (hash != _devicesHash)
                {
                    // device list changed (plug event): fresh chance on the new hardware
                    if (_broken)
                    {
                        _broken = false;
                        System.Threading.Interlocked.Exchange(ref _failures, 0);
                        _logged = false;
                        if (Plugin.Verbose) Plugin.Log?.LogInfo("[mic-guard] device list changed - guard reset, recording allowed");
                    }
                    _devicesHash = hash;
                }
                // Three failures trip the guard. Failures counted before a device change carry
                // over, because the counter is reset only while the guard is tripped.
                if (!_broken && System.Threading.Volatile.Read(ref _failures) >= 3)
                {
                    _broken = true;
                    Plugin.Log?.LogWarning("[mic-guard] microphone creation failed 3x - muting recorder until the device list changes (stops the retry storm)");
                }
                if (!_broken) return;
                if (_recorderField == null) _recorderField = AccessTools.Field(typeof(PlayerVoiceChat), "recorder");
                var rec = _recorderField?.GetValue(__instance) as Photon.Voice.Unity.Recorder;
                // This runs on every tick while the guard is tripped, so if the game turns
                // recording back on, it is turned off again. The info log is written only once per
                // tripped period.
                if (rec != null && rec.RecordingEnabled)
                {
                    rec.RecordingEnabled = false;
                    if (!_logged) { _logged = true; Plugin.Log?.LogInfo("[mic-guard] recorder muted (broken device) - listen-only mode"); }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// ForceVoiceTransmit: open microphone. While in a room, turning Recorder.TransmitEnabled
    /// off (push-to-talk release, mute) is turned into keeping it on.
    /// </summary>
    [HarmonyPatch(typeof(Photon.Voice.Unity.Recorder), nameof(Photon.Voice.Unity.Recorder.TransmitEnabled), MethodType.Setter)]
    internal static class ForceVoiceTransmitPatch
    {
        private static void Prefix(ref bool value)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            if (value || !(ModConfig.ForceVoiceTransmit?.Value ?? false) || !PhotonNetwork.InRoom) return;
            value = true;
            if (Plugin.Verbose) Plugin.Log?.LogInfo("[voice-force] TransmitEnabled kept on (ForceVoiceTransmit)");
        }
    }

    /// <summary>
    /// Replaces DataDirector.PhotonSetAppId in PhotonCompat mode: V16 serializer,
    /// empty app ids, server 127.0.0.1:5055, no name server.
    /// </summary>
    [HarmonyPatch(typeof(DataDirector), nameof(DataDirector.PhotonSetAppId))]
    internal static class DataDirectorAppIdPatch
    {
        private static bool Prefix()
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return true;
            // When compat is off, the game's own PhotonSetAppId runs unchanged.
            if (!ModConfig.PhotonCompat.Value) return true; // let the game set the app-id
            PhotonNetwork.NetworkingClient.SerializationProtocol = SerializationProtocol.GpBinaryV16;
            AppSettings appSettings = PhotonNetwork.PhotonServerSettings.AppSettings;
            appSettings.AppIdRealtime = string.Empty;
            appSettings.AppIdVoice = string.Empty;
            appSettings.Server = "127.0.0.1";
            appSettings.Port = 5055;
            appSettings.UseNameServer = false;
            // Returning false skips the game's method entirely, so every field it would set must
            // be set here.
            return false; // skip the game's PhotonSetAppId
        }
    }

    /// <summary>
    /// In PhotonCompat mode an empty "Region" lobby value is replaced with "eu".
    /// </summary>
    [HarmonyPatch(typeof(Steamworks.Data.Lobby), nameof(Steamworks.Data.Lobby.SetData))]
    internal static class LobbyRegionPatch
    {
        private static void Prefix(string key, ref string value)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            // Only a null, empty or whitespace Region value is replaced; any real region the
            // caller passes is kept.
            if (ModConfig.PhotonCompat.Value && key == "Region" && string.IsNullOrWhiteSpace(value))
                value = "eu";
        }
    }

    /// <summary>
    /// Voice duplicate-PunVoiceClient fix: when more than one PunVoiceClient exists,
    /// the duplicate's GameObject is destroyed and its Start skipped, so only a single
    /// voice client survives. The type is looked up via reflection.
    /// </summary>
    [HarmonyPatch]
    internal static class PunVoiceClientDuplicatePatch
    {
        private static System.Reflection.MethodInfo TargetMethod()
        {
            var t = AccessTools.TypeByName("Photon.Voice.PUN.PunVoiceClient");
            // If the type is not found, the target method is null, and Harmony cannot apply this
            // patch.
            return AccessTools.Method(t, "Start");
        }

        private static bool Prefix(object __instance)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return true;
            try
            {
                var t = AccessTools.TypeByName("Photon.Voice.PUN.PunVoiceClient");
                if (t == null) return true;
                // The sort order makes "first clone found" the same on every call, so two clones
                // never both decide to stay.
                var all = UnityEngine.Object.FindObjectsByType(t, UnityEngine.FindObjectsSortMode.InstanceID);
                if (all == null || all.Length <= 1) return true;
                var go = ((UnityEngine.Component)__instance).gameObject;
                bool instantiated = go.name.EndsWith("(Clone)");
                object otherClone = null;
                foreach (var o in all)
                {
                    var g = ((UnityEngine.Component)o).gameObject;
                    if (g.name.EndsWith("(Clone)")) { otherClone = o; break; }
                }
                // Clones win over scene copies. A clone survives only if it is the first clone
                // found in InstanceID order, and a non-clone is destroyed whenever any clone
                // exists. If no clone exists, every copy runs Start.
                bool destroy = instantiated ? (otherClone != null && otherClone != __instance)
                                            : (otherClone != null);
                if (!destroy) return true;
                if (Plugin.Verbose) Plugin.Log?.LogInfo($"[voice-force] duplicate PunVoiceClient '{go.name}' destroyed (single voice client enforced)");
                UnityEngine.Object.Destroy(go);
                // Returning false skips Start on the destroyed object. Destroy takes effect at the
                // end of the frame, not immediately.
                return false; // skip Start on this duplicate
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Regions menu: instead of the vanilla Start, disconnect, set the app id and
    /// auth ticket, clear the fixed region, connect through the Steam transport,
    /// wait for connectedToMaster and then pick the "custom" region.
    /// Gated on ModConfig.Enabled.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageRegions), "Start")]
    internal static class RegionsBypassPatch
    {
        /// <summary>
        /// Priority.First makes this prefix run ahead of other prefixes on Start.
        /// Returning false then skips the original Start.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(MenuPageRegions __instance)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return true;
            __instance.StartCoroutine(Flow(__instance));
            return false; // skip original Start
        }

        private static System.Collections.IEnumerator Flow(MenuPageRegions page)
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[Regions] bypass: connecting through Steam transport...");
            // 1) Tear down any existing Photon connection.
            PhotonNetwork.Disconnect();
            // PeerCreated also counts as torn down, because a client that never connected stays in
            // that state and would never reach Disconnected.
            while (PhotonNetwork.NetworkingClient.State != ClientState.Disconnected
                && PhotonNetwork.NetworkingClient.State != ClientState.PeerCreated) {
                yield return null;
            }

            // 2) App id, auth ticket and region reset, then connect.
            DataDirector.instance.PhotonSetAppId();
            Platforms.PlatformManager.instance.SetPhotonAuthTicket();
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = "";
            Photon.Pun.ServerSettings.ResetBestRegionCodeInPreferences();
            PhotonNetwork.ConnectUsingSettings();

            // 3) Wait for the page's connectedToMaster flag.
            Traverse connected = Traverse.Create(page).Field("connectedToMaster");
            while (!connected.GetValue<bool>()) yield return null;

            page.loadingGraphics.SetDone();
            if (Plugin.Verbose) Plugin.Log.LogInfo("[Regions] master phase connected -> handing flow back (PickRegion)");

            // The short real-time pause runs after the loading graphic is marked done and before
            // the region is picked.
            yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
            page.PickRegion("custom");
        }
    }

    /// <summary>
    /// Voice "no speaker" fix: when the PhotonView id passed as userData cannot be
    /// found (or was destroyed), userData is cleared so the global speaker is used.
    /// </summary>
    [HarmonyPatch]
    internal static class SpeakerFallbackPatch
    {
        private static System.Reflection.MethodInfo TargetMethod()
        {
            var t = AccessTools.TypeByName("Photon.Voice.PUN.PunVoiceClient");
            return AccessTools.Method(t, "InstantiateSpeakerForRemoteVoice");
        }

        // userData is handled only when it carries an int PhotonView id.
        private static void Prefix(ref object userData)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            try
            {
                // A boxed int of any other type, or null, leaves userData exactly as Photon passed
                // it.
                if (!(userData is int photonViewId)) return;
                var pvType = AccessTools.TypeByName("Photon.Pun.PhotonView");
                var find = AccessTools.Method(pvType, "Find", new System.Type[] { typeof(int) });
                var pv = find?.Invoke(null, new object[] { photonViewId });
                var pvObj = pv as UnityEngine.Object;   // PhotonView can be destroyed while still referenced
                // A destroyed UnityEngine.Object is still a non-null reference, but its overloaded
                // bool is false. The cast to object tests the real reference, and !pvObj catches
                // the destroyed case.
                if (pv == null || ((object)pvObj != null && !pvObj))
                {
                    if (Plugin.Verbose) Plugin.Log?.LogInfo($"[voice-force] PhotonView {photonViewId} not found — falling back to global speaker");
                    userData = null;
                }
            }
            catch
            {
                // lookup failed → keep userData as Photon passed it
            }
        }
    }

    /// <summary>
    /// Voice transport: VoiceConnection.ConnectUsingSettings creates the voice
    /// LoadBalancingPeer independently of PhotonNetwork — same server/port/socket
    /// redirect as the main client.
    /// </summary>
    [HarmonyPatch(typeof(Photon.Voice.Unity.VoiceConnection), nameof(Photon.Voice.Unity.VoiceConnection.ConnectUsingSettings))]
    internal static class VoicePatch
    {
        // When no settings are passed and none are set, a fresh AppSettings is created
        // and passed on as overwriteSettings.
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static void Prefix(Photon.Voice.Unity.VoiceConnection __instance, ref Photon.Realtime.AppSettings overwriteSettings)
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;
            var settings = overwriteSettings ?? __instance.Settings;
            if (settings == null) {
                // The fresh AppSettings is written back through the ref parameter; otherwise the
                // redirect values would be lost.
                settings = new Photon.Realtime.AppSettings();
                overwriteSettings = settings;
            }
            if (ModConfig.IsHostRole())
            {
                // the voice client connects through the in-process loopback handler
                settings.Server = "sdr://loopback";
                if (Plugin.Verbose) Plugin.Log.LogInfo("[VoicePatch] role=HOST -> sdr://loopback (voice LB peer in-process)");
            }
            else
            {
                string addr = ModConfig.ResolveTargetAddress();
                settings.Server = "sdr://" + addr;
                // note: the scheme string "sdr://" itself contains ':' at index 3, so only the
                // bare part after it may be parsed as an address
                bool directIp = System.Net.IPAddress.TryParse(addr.Split(':')[0], out _);
                if (Plugin.Verbose) Plugin.Log.LogInfo("[VoicePatch] role=CLIENT -> sdr://" + addr + (directIp ? " (direct UDP)" : " (steam relay + lan discovery)"));
            }
            settings.Port = 7777;
            settings.UseNameServer = false;
            settings.EnableLobbyStatistics = false;
            if (string.IsNullOrEmpty(settings.AppIdRealtime)) settings.AppIdRealtime = "repotransport";
            if (PhotonNetwork.NetworkingClient != null)
            {
                // The voice peer must use the same serializer as the main client, which
                // VirtualServer was configured with. The copy is skipped when PhotonNetwork has no
                // client.
                __instance.Client.SerializationProtocol = PhotonNetwork.NetworkingClient.SerializationProtocol;
            }
            var peer = __instance.Client?.LoadBalancingPeer;
            if (peer != null)
            {
                peer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);
                settings.NetworkLogging = Plugin.Verbose ? DebugLevel.ALL : DebugLevel.ERROR;
                if (Plugin.Verbose) Plugin.Log.LogInfo("[VoicePatch] voice peer routed through SteamSdrSocket");
            }
            // pass the instance's own settings on explicitly
            if (settings == __instance.Settings) { overwriteSettings = settings; }
        }
    }
}

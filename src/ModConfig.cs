/*
 * Binds the mod's settings in the General section and answers the transport's setup questions:
 * which role this instance plays, which SteamId is the host, and what address to dial. Initialize
 * must run first, because until then every entry is null, so each reader falls back through ?. to
 * a default. Every lobby-derived answer goes through TryGetLobby, which reads the lobby manager's
 * currentLobby field through a reflection handle cached once in Initialize. ResolveTargetAddress
 * combines the rest into one string: a manual address first, then the host's SteamId, then a
 * ZeroTier IP published in the lobby.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using BepInEx.Configuration;
using Steamworks;
using Steamworks.Data;

namespace RepoSteamTransport
{
    public static class ModConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Role;
        public static ConfigEntry<string> HostSteamId;
        public static ConfigEntry<string> HostAddress;
        public static ConfigEntry<bool> ZeroTierAuto;
        public static ConfigEntry<bool> ForceVoiceTransmit;
        public static ConfigEntry<bool> PhotonCompat;
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<int> VirtualPort;
        public static ConfigEntry<bool> LobbyAuthCheck;

        private static ConfigFile _file;
        /// <summary>
        /// Null when SteamLobbyManager has no field named currentLobby, in which case every
        /// TryGetLobby call reports a reflection failure.
        /// </summary>
        private static FieldInfo _currentLobbyField;

        public static void Initialize(ConfigFile file)
        {
            _file = file;
            Enabled = file.Bind("General", "Enabled", true, "Master switch for the Steam SDR transport.");
            Role = file.Bind("General", "Role", "Auto", "Auto (resolve from Steam lobby) | Host | Client");
            HostSteamId = file.Bind("General", "HostSteamId", "", "SteamId64 of the host when Role=Client (or Auto fallback).");
            HostAddress = file.Bind("General", "HostAddress", "", "Direct host IP (e.g. 127.0.0.1 for a local two-instance test, or a LAN IP). Uses plain UDP instead of Steam relay.");
            ZeroTierAuto = file.Bind("General", "ZeroTierAuto", true, "Fallback step 2/3 of the connection ladder: try the host's ZeroTier IP published in the Steam lobby (direct UDP tunnel) before the Steam relay. The ladder: Steam P2P (LAN direct) → ZeroTier → Steam relay.");
            ForceVoiceTransmit = file.Bind("General", "ForceVoiceTransmit", false, "When true: open microphone (always transmit in a room, ignoring PushToTalk/mute). When false: REPO's native voice logic (Push to Talk setting in game options works normally).");
            PhotonCompat = file.Bind("General", "PhotonCompat", true, "Photon compatibility shim (merged from Self_Hosted_Photon): forces GpBinaryV16 serialization our virtual server is tuned for, blanks Photon cloud AppIds, overrides empty lobby Region to 'eu'. Keep enabled.");
            Verbose = file.Bind("General", "Verbose", false, "Detailed transport logging (every datagram, operation and voice event). Only enable for diagnostics — very spammy.");
            VirtualPort = file.Bind("General", "VirtualPort", 0, "SteamNetworkingSockets virtual port for the SDR session.");
            LobbyAuthCheck = file.Bind("General", "LobbyAuthCheck", true, "Allow connections to the virtual server only for members of the host's current Steam lobby. If the host's lobby cannot be read, connections are allowed (fail open). Peers without a known SteamId (loopback, LAN/UDP) are always allowed.");

            // Cached lobby reflection (avoid GetType().GetField() per call).
            _currentLobbyField = typeof(SteamLobbyManager).GetField("currentLobby",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        /// <summary>
        /// Overload for callers that don't need to know why a lobby is missing; the failure flag is
        /// discarded, but the rate-limited warning still fires inside.
        /// </summary>
        public static bool TryGetLobby(out Lobby lobby)
        {
            bool _;
            return TryGetLobby(out lobby, out _);
        }

        // Variant that also reports whether the cached reflection handle is unusable (field not
        // resolved or the read itself threw) — lets callers that need certainty fail fast
        // instead of silently continuing on the degraded (lobby-less) path.
        public static bool TryGetLobby(out Lobby lobby, out bool reflectionFailed)
        {
            // Both outputs are reset before anything can throw, so early returns hand back an
            // empty lobby and a cleared flag unless a failure is recorded below.
            lobby = default;
            reflectionFailed = false;
            try
            {
                var sm = SteamLobbyManager.instance;
                if (sm == null) return false; // not a reflection failure — manager just doesn't exist
                if (_currentLobbyField == null)
                {
                    reflectionFailed = true;
                    WarnLobbyReadFailed("field handle not resolved");
                    return false;
                }
                lobby = (Lobby)_currentLobbyField.GetValue(sm);
                // A lobby that reads fine but has an invalid id yields false without setting
                // reflectionFailed, so callers treat it as simply not being in a lobby.
                return lobby.Id.IsValid;
            }
            catch (Exception ex)
            {
                // An exception from the instance lookup, the GetValue call or the cast counts as a
                // reflection failure.
                reflectionFailed = true;
                WarnLobbyReadFailed(ex.Message);
                return false;
            }
        }

        // If SteamLobbyManager.currentLobby can't be read, lobby-derived values lose the lobby —
        // worth saying so once (rate-limited) instead of on every call.
        private static int _lastLobbyReadFailedTick = -100000;
        /// <summary>
        /// Warns at most once per 30 seconds. The subtraction wraps, so the window holds across the
        /// Environment.TickCount rollover: last = 2147480000 and now = -2147480000 give a
        /// difference of 7296 ms, which is still suppressed.
        /// </summary>
        private static void WarnLobbyReadFailed(string reason)
        {
            int now = Environment.TickCount;
            unchecked
            {
                if (now - _lastLobbyReadFailedTick < 30000) return;
            }
            // Only a warning that is actually written moves the stamp, so suppressed calls don't
            // extend the quiet period.
            _lastLobbyReadFailedTick = now;
            Plugin.Log?.LogWarning("[config] SteamLobbyManager.currentLobby read failed (" + reason + ") - lobby-derived values are degraded");
        }

        /// <summary>
        /// Returns the first IPv4 address of the first adapter that is up and has ZeroTier anywhere
        /// in its name or description, compared case-insensitively. IPv6-only adapters are skipped,
        /// and null means none was found or the scan threw.
        /// </summary>
        public static string GetZeroTierIp()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    string nm = nic.Name + " " + nic.Description;
                    if (nm.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                            return ua.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Verbose) Plugin.Log?.LogWarning("[config] ZeroTier NIC scan failed: " + ex.Message);
            }
            return null;
        }

        public static bool IsHostRole()
        {
            // The role is trimmed and lowercased, so " CLIENT " resolves to client; any other
            // value, including a misspelling, takes the Auto path.
            string r = (Role?.Value ?? "Auto").Trim().ToLowerInvariant();
            switch (r)
            {
                case "host": return true;
                case "client": return false;
                default:
                    // Auto: in a Steam lobby, match exact owner SteamId64.
                    Lobby lobby;
                    bool reflectionFailed;
                    // Not being in a lobby breaks out of the switch to the final return true, so
                    // Auto acts as host outside a lobby.
                    if (!TryGetLobby(out lobby, out reflectionFailed))
                    {
                        // Not-in-lobby is normal; only a failed reflection read is worth flagging.
                        if (reflectionFailed)
                        {
                            Plugin.Log?.LogWarning("[config] role resolution degraded to the Auto default (no lobby owner available)");
                        }
                        break;
                    }
                    // Host exactly when the lobby owner's SteamId64 equals the local user's, so a
                    // member of someone else's lobby gets false.
                    try { return (ulong)lobby.Owner.Id == SteamClient.SteamId; }
                    catch (Exception ex)
                    {
                        if (Plugin.Verbose) Plugin.Log?.LogWarning("[config] lobby owner / local SteamId compare failed: " + ex.Message);
                        return true; // fail-open on any steam error
                    }
            }
            // Auto default = Host.
            return true;
        }

        // SteamId of whoever actually owns the current Steam lobby (= the host). Returns 0 if unknown.
        public static ulong ResolveHostSteamId()
        {
            // Prefer the real lobby owner.
            Lobby lobby;
            // The lobby owner wins over the configured HostSteamId whenever a lobby can be read
            // and its owner id is non-zero.
            if (TryGetLobby(out lobby))
            {
                try
                {
                    if (lobby.Id.IsValid)
                    {
                        ulong owner = (ulong)lobby.Owner.Id;
                        if (owner != 0) return owner;
                    }
                }
                catch (Exception ex)
                {
                    if (Plugin.Verbose) Plugin.Log?.LogWarning("[config] lobby owner read failed: " + ex.Message);
                }
            }

            // Fallback: manual HostSteamId config.
            string s = (HostSteamId?.Value ?? "").Trim();
            ulong id;
            // Blank, non-numeric, negative or zero text gives no usable id, so "abc" or "-5" both
            // return 0.
            if (ulong.TryParse(s, out id) && id != 0) return id;
            return 0;
        }

        // ZeroTier IP published by the host in the lobby (lobby data key "ztip"); null if absent.
        public static string GetZeroTierFallbackIp()
        {
            // A ZeroTierAuto entry that was never bound counts as enabled; only an explicit false
            // skips the lookup.
            if (!(ZeroTierAuto?.Value ?? true)) return null;
            try
            {
                Lobby lobby;
                if (TryGetLobby(out lobby))
                {
                    if (lobby.Id.IsValid)
                    {
                        // An empty value is treated like an absent key.
                        string zt = lobby.GetData("ztip");
                        if (!string.IsNullOrEmpty(zt)) return zt;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Verbose) Plugin.Log?.LogWarning("[config] lobby ztip read failed: " + ex.Message);
            }
            return null;
        }

        // Where the host's in-process virtual LB server is listening from this machine.
        public static string ResolveTargetAddress()
        {
            string a = (HostAddress?.Value ?? "").Trim();
            if (a.Length > 0) return a;

            ulong id = ResolveHostSteamId();
            if (id != 0)
                return id.ToString(); // SteamId64 → connect via SDR relay

            // No SteamId → advertised ZeroTier IP.
            string zt = GetZeroTierFallbackIp();
            if (!string.IsNullOrEmpty(zt))
            {
                if (Plugin.Verbose) Plugin.Log?.LogInfo("[config] no SteamId available -> ZeroTier fallback: " + zt);
                return zt;
            }

            return "0"; // invalid -> connect will fail gracefully
        }
    }
}

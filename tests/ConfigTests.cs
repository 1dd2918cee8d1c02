/*
 * Checks two config paths. With Enabled=false, a newly loaded plugin logs that it is disabled,
 * keeps no Harmony instance and adds no patch. With Role=Auto, the plugin is host when it has no
 * lobby or owns one, and client in another player's lobby. The target address is taken from
 * HostAddress first, then a known lobby owner, then HostSteamId, then the lobby's ztip data, and
 * is "0" when none of these applies.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Steamworks;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Sums every prefix, postfix, transpiler and finalizer over all patched methods, so any
        /// patch the disabled plugin added would change the total.
        /// </summary>
        private static int PatchCount() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(i => i.Prefixes.Count + i.Postfixes.Count + i.Transpilers.Count + i.Finalizers.Count);

        [Fact]
        public void EnabledFalse_LogsDisabledAndAppliesNoPatch()
        {
            _ = TestHost.Plugin;
            int before = PatchCount();
            TestHost.ClearLog();
            var off = TestHost.Load("[General]\nEnabled = false\n");
            try
            {
                Assert.True(TestHost.Logged("[plugin] mod disabled by config (Enabled=false)"));
                Assert.Null(off.Harmony);
                Assert.Equal(before, PatchCount());
            }
            finally
            {
                UnityEngine.Object.Destroy(off.gameObject);
                _ = TestHost.Plugin;
            }
        }

        // A lobby that another process made: the stand-in's shared lobby file (owner 0: not known yet).
        private static ulong OthersLobby(ulong owner, string ztip)
        {
            // Worked id: owner 76561190000000123 gives 109775249000000000 + 123 =
            // 109775249000000123, and owner 0 gives 109775249000000000. The file holds one member
            // and a max of six, so JoinLobby finds room.
            ulong id = 109775249000000000UL + owner % 1000000;
            File.WriteAllLines(Path.Combine(TestHost.Dir, "steam", "lobbies", id + ".lobby"),
                new[] { "owner " + owner, "max 6", "member " + owner, "data ztip " + ztip });
            return id;
        }

        [Fact]
        public void Role_AndTargetAddress_FollowConfigThenLobby()
        {
            GameScene.Load();
            var lm = SteamLobbyManager.instance;
            ulong me = SteamClient.SteamId, other = me + 7;
            try
            {
                ModConfig.Role.Value = "Host";
                Assert.True(ModConfig.IsHostRole());
                ModConfig.Role.Value = "Client";
                Assert.False(ModConfig.IsHostRole());
                ModConfig.Role.Value = "Auto";
                Assert.True(ModConfig.IsHostRole());                 // no lobby
                Assert.Equal("0", ModConfig.ResolveTargetAddress());
                Assert.True(lm.HostLobby("eu"));
                Assert.True(ModConfig.IsHostRole());                 // owns the lobby
                lm.LeaveLobby();

                // other is not this process, so the lobby is not owned here and the role turns to
                // client.
                Assert.True(lm.JoinLobby(OthersLobby(other, "192.0.2.44")));
                Assert.False(ModConfig.IsHostRole());
                ModConfig.HostSteamId.Value = "76561190000000123";
                // The lobby owner is known, so it wins over the configured HostSteamId, though
                // HostAddress beats both.
                Assert.Equal(other.ToString(), ModConfig.ResolveTargetAddress());
                ModConfig.HostAddress.Value = "127.0.0.1";
                Assert.Equal("127.0.0.1", ModConfig.ResolveTargetAddress());
                ModConfig.HostAddress.Value = "";
                lm.LeaveLobby();

                // An owner of 0 does not count, so HostSteamId is used, and once that is blank the
                // lobby's ztip value is.
                Assert.True(lm.JoinLobby(OthersLobby(0, "192.0.2.45")));
                Assert.Equal("76561190000000123", ModConfig.ResolveTargetAddress());
                ModConfig.HostSteamId.Value = "";
                Assert.Equal("192.0.2.45", ModConfig.ResolveTargetAddress());
            }
            finally
            {
                lm.LeaveLobby();
                ModConfig.Role.Value = "Auto";
                ModConfig.HostAddress.Value = ModConfig.HostSteamId.Value = "";
            }
        }
    }
}

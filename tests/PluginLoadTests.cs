/*
 * Loads the plugin once through TestHost and checks the results of Awake: the Harmony instance
 * exists, no patch failure was logged, the config file holds LobbyAuthCheck = true, and the number
 * of Harmony-attributed types in the plugin assembly equals the number of methods patched under
 * the plugin's GUID.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void Awake_WritesConfigAndAppliesEveryPatch()
        {
            var plugin = TestHost.Plugin;
            Assert.NotNull(plugin.Harmony);
            Assert.False(TestHost.Logged("[patch] FAILED"));
            string cfg = File.ReadAllText(Path.Combine(TestHost.Dir, "BepInEx", "config", Plugin.PluginGuid + ".cfg"));
            Assert.Contains("LobbyAuthCheck = true", cfg);
            // This count equals the patched-method count only if each attributed type patches
            // exactly one method, so a class patching two methods breaks the assertion.
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyAttribute), false).Length > 0);
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
            Assert.Equal(patchClasses, patched);
        }
    }
}

using System.Linq;
using HarmonyLib;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class ConfigTests
    {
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
    }
}

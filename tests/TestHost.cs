using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using RepoSteamTransport;
using UnityEngine;
using Xunit;

// The plug-in's state is static (config, patches, host stack): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoSteamTransport.Tests
{
    /// <summary>Loads the plug-in once as BepInEx does, and records what it logs.</summary>
    internal sealed class TestHost : ILogListener
    {
        public static readonly List<string> Lines = new List<string>();
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "rst-tests-" + Environment.ProcessId);
        private static Plugin _plugin;

        static TestHost()
        {
            // Steam's stand-in keeps its lobbies and relay ports in a folder of this run's own.
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Path.Combine(Dir, "steam"));
            lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Add(new TestHost());
        }

        public void LogEvent(object sender, LogEventArgs e) { lock (Lines) Lines.Add(e.Data?.ToString()); }
        public void Dispose() { }

        /// <summary>Awake of a fresh plug-in component over the given config text.</summary>
        public static Plugin Load(string config)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            Directory.SetCurrentDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", Plugin.PluginGuid + ".cfg"), config);
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>The plug-in loaded with Enabled=true and every patch applied, once per run.</summary>
        public static Plugin Plugin
        {
            get
            {
                if (!Steamworks.SteamClient.IsValid) Steamworks.SteamClient.Init(480);
                if (_plugin == null) _plugin = Load("[General]\nEnabled = true\n");
                ModConfig.Enabled.Value = true;
                return _plugin;
            }
        }

        /// <summary>Evicts every virtual-server session, so no live actor is left for the next test.</summary>
        public static void ResetServer()
        {
            var sessions = (System.Collections.IDictionary)typeof(Transport.VirtualServer)
                .GetField("Sessions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            var keys = new List<string>();
            lock (sessions) foreach (string k in sessions.Keys) keys.Add(k);
            foreach (var k in keys) Transport.VirtualServer.EvictSession(k, "test reset");
        }

        public static void SetStatic(Type t, string field, object value) =>
            t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);
        public static object GetStatic(Type t, string field) =>
            t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

        /// <summary>Frames (the plug-in's Update pumps the fabric, PUN is served) and the other clients served, until done, for at most 10 s.</summary>
        public static void Pump(Func<bool> done, params Photon.Realtime.LoadBalancingClient[] others)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Frame.Step();
                foreach (var c in others) c?.Service();
                System.Threading.Thread.Sleep(2);
            }
        }

        public static void HostConnects()
        {
            Assert.True(Photon.Pun.PhotonNetwork.ConnectUsingSettings());
            Pump(() => Photon.Pun.PhotonNetwork.NetworkClientState == Photon.Realtime.ClientState.ConnectedToMasterServer);
        }

        public static void HostJoins(string room)
        {
            HostConnects();
            Assert.True(Photon.Pun.PhotonNetwork.JoinOrCreateRoom(room));
            Pump(() => Photon.Pun.PhotonNetwork.InRoom);
        }

        public static bool Logged(string part) { lock (Lines) return Lines.Exists(l => l != null && l.Contains(part)); }
        public static void ClearLog() { lock (Lines) Lines.Clear(); }
    }
}

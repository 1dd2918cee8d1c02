using System;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoSteamTransport.Patches;
using UnityEngine;
using Xunit;

namespace RepoSteamTransport.Tests
{
    /// <summary>The game's scene objects, made once as the game's scene holds them.</summary>
    internal static class GameScene
    {
        private static T Make<T>(T current) where T : Component => current ? current : new GameObject(typeof(T).Name).AddComponent<T>();

        public static NetworkManager Load()
        {
            _ = TestHost.Plugin;
            Make(GameDirector.instance); Make(LevelGenerator.Instance); Make(LoadingUI.instance); Make(RunManager.instance);
            Make(GameManager.instance); Make(DataDirector.instance); Make(Platforms.PlatformManager.instance);
            return Make(NetworkManager.instance);
        }

        public static void SetStatic(Type t, string field, object value) =>
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    public class GamePatchTests
    {
        [Fact]
        public void PhotonSetAppId_CompatSetsV16AndBlankIds_ElseTheGameRuns()
        {
            GameScene.Load();
            var s = PhotonNetwork.PhotonServerSettings.AppSettings;
            ModConfig.PhotonCompat.Value = false;
            try { DataDirector.instance.PhotonSetAppId(); }
            finally { ModConfig.PhotonCompat.Value = true; }
            Assert.Equal(DataDirector.CloudAppIdRealtime, s.AppIdRealtime);
            Assert.True(s.UseNameServer);

            PhotonNetwork.NetworkingClient.SerializationProtocol = SerializationProtocol.GpBinaryV18;
            DataDirector.instance.PhotonSetAppId();
            Assert.Equal(SerializationProtocol.GpBinaryV16, PhotonNetwork.NetworkingClient.SerializationProtocol);
            Assert.Equal("", s.AppIdRealtime);
            Assert.Equal("", s.AppIdVoice);
            Assert.False(s.UseNameServer);

            var lm = SteamLobbyManager.instance ?? new GameObject("SteamLobbyManager").AddComponent<SteamLobbyManager>();
            Assert.True(lm.HostLobby(""));
            try
            {
                Assert.Equal("eu", lm.currentLobby.GetData("Region"));
                lm.currentLobby.SetData("Region", " ");
                Assert.Equal("eu", lm.currentLobby.GetData("Region"));
                lm.currentLobby.SetData("Region", "us");
                Assert.Equal("us", lm.currentLobby.GetData("Region"));
            }
            finally { lm.LeaveLobby(); }
        }

        private static void ResetProbes()
        {
            GameScene.SetStatic(typeof(LoadingDiagPatch), "_lastLogTick", Environment.TickCount - 60000);
            GameScene.SetStatic(typeof(AvatarsReadyProbePatch), "_lastLogTick", Environment.TickCount - 60000);
            GameScene.SetStatic(typeof(AvatarsReadyProbePatch), "_lastResult", false);
            GameScene.SetStatic(typeof(AllPlayerSpawnedProbePatch), "_logged", false);
        }

        private static void RunProbes(NetworkManager nm)
        {
            LevelGenerator.Instance.AllPlayersReady = false;
            nm.instantiatedPlayerAvatars = 0;
            ResetProbes();
            Assert.True(nm.StuckInLoading());
            nm.PlayerSpawnedRPC(new PhotonMessageInfo { Sender = new Player { ActorNumber = 2 } });
            Assert.True(nm.PlayerAvatarsReady());
            nm.AllPlayerSpawnedRPC();
        }

        [Fact]
        public void LoadingProbes_LogTheGameValuesOnlyWhenVerbose()
        {
            var nm = GameScene.Load();
            GameDirector.instance.currentState = GameDirector.gameState.Load;
            LevelGenerator.Instance.Generated = true;
            LoadingUI.instance.levelAnimationStarted = true;
            RunManager.instance.SceneHandoffActive = true;
            TestHost.ClearLog();
            RunProbes(nm);
            Assert.False(TestHost.Logged("[loading-diag]"));

            var director = GameDirector.instance;
            var level = LevelGenerator.Instance;
            ModConfig.Verbose.Value = true;
            try
            {
                RunProbes(nm);
                Assert.True(TestHost.Logged("[loading-diag] stuck: state=Load AllPlayersReady=False Generated=True avatarCount=0 animStarted=True animDone=False handoff=True inRoom=False"));
                Assert.True(TestHost.Logged("[loading-diag] PlayerSpawnedRPC executed: sender=2 listCount=1"));
                Assert.True(TestHost.Logged("[loading-diag] PlayerAvatarsReady=True (counted=1 roomPlayers=-)"));
                Assert.True(TestHost.Logged("[loading-diag] AllPlayerSpawnedRPC received - AllPlayersReady=True"));

                GameDirector.instance = null;
                LevelGenerator.Instance = null;
                ResetProbes();
                nm.StuckInLoading();
                nm.AllPlayerSpawnedRPC();
                Assert.True(TestHost.Logged("[loading-diag] stuck: state=? AllPlayersReady=? Generated=?"));
                Assert.True(TestHost.Logged("AllPlayerSpawnedRPC received - AllPlayersReady=?"));
            }
            finally
            {
                ModConfig.Verbose.Value = false;
                GameDirector.instance = director;
                LevelGenerator.Instance = level;
            }
        }
    }
}

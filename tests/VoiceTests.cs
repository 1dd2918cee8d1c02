/*
 * Checks the plug-in's voice support with live Unity and Photon Voice objects. The host joins a
 * PUN room over the plug-in's transport, a PunVoiceClient follows it into the matching voice room,
 * and a second VoiceConnection listens there. VoiceRoom builds that setup. CleanUp disconnects the
 * given voice clients and PUN, stops the SDR host and evicts server sessions. The tests change
 * ModConfig values and patch statics directly and put them back in finally blocks, because that
 * state is static and shared by the whole run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using RepoSteamTransport.Patches;
using RepoSteamTransport.Transport;
using UnityEngine;
using Xunit;
using static RepoSteamTransport.Tests.TestHost;
using Object = UnityEngine.Object;

namespace RepoSteamTransport.Tests
{
    public class VoiceTests
    {
        /// <summary>The host in a room, its PunVoiceClient transmitting in the voice room, and a second voice connection there.</summary>
        private static (PunVoiceClient, VoiceConnection) VoiceRoom(string room)
        {
            HostJoins(room);
            // With one device name listed, the recorder finds a microphone and can transmit.
            Microphone.devices = new[] { "Microphone" };
            var pvc = new GameObject("VoiceConnection(Clone)").AddComponent<PunVoiceClient>();
            var rec = pvc.gameObject.AddComponent<Recorder>();
            pvc.PrimaryRecorder = rec;
            rec.RecordingEnabled = true;
            rec.TransmitEnabled = true;
            Pump(() => pvc.Client.InRoom);
            // The listener asks for any_voice_, yet it ends up in the host's voice room, as the
            // first test checks.
            var other = new GameObject("listener").AddComponent<VoiceConnection>();
            Assert.True(other.ConnectUsingSettings(new AppSettings()));
            Pump(() => other.Client.State == ClientState.ConnectedToMasterServer);
            Assert.True(other.Client.OpJoinOrCreateRoom("any_voice_"));
            Pump(() => other.Client.InRoom);
            return (pvc, other);
        }

        private static void CleanUp(params VoiceConnection[] voices)
        {
            foreach (var v in voices.Where(v => v != null)) { v.Client.Disconnect(); Object.Destroy(v.gameObject); }
            PhotonNetwork.Disconnect();
            // The wait sits inside try, so the microphone list, SDR host and server sessions are
            // reset even when it times out.
            try { Pump(() => PhotonNetwork.NetworkClientState == ClientState.Disconnected); }
            finally
            {
                Microphone.devices = new string[0];
                SdrFabric.StopHost();
                TestHost.ResetServer();
            }
        }

        [Fact]
        public void VoiceRoom_RelaysVoiceInfoAndSliceFramesWithTheSender()
        {
            _ = TestHost.Plugin;
            PunVoiceClient pvc = null;
            VoiceConnection other = null, client = null;
            try
            {
                (pvc, other) = VoiceRoom("talk");
                Assert.Equal("sdr://loopback:7777", pvc.Client.MasterServerAddress);
                Assert.EndsWith(":7779", pvc.Client.GameServerAddress);
                Assert.Equal("talk_voice_", other.Client.CurrentRoom.Name);
                // Waits until a frame has arrived, then checks that its sender is the host's actor
                // and that it holds non-zero samples.
                Pump(() => other.VoiceClient.RemoteVoiceInfos.Any(v => v.FramesReceived > 0));
                var voice = other.VoiceClient.RemoteVoiceInfos.Single();
                Assert.Equal(pvc.Client.LocalPlayer.ActorNumber, voice.PlayerId);
                Assert.Equal(640, voice.LastFrame.Length);
                Assert.Contains(voice.LastFrame, b => b != 0);

                // A client's voice connection goes to its target.
                ModConfig.Role.Value = "Client";
                ModConfig.HostAddress.Value = "127.0.0.1";
                // With Role set to Client and a host address, a new voice connection aims at that
                // host's port 7777 instead of loopback.
                client = new GameObject("client voice").AddComponent<VoiceConnection>();
                client.ConnectUsingSettings();
                Assert.Equal("sdr://127.0.0.1:7777", client.Client.MasterServerAddress);
            }
            finally
            {
                ModConfig.Role.Value = "Auto";
                ModConfig.HostAddress.Value = "";
                CleanUp(pvc, other, client);
            }
        }

        [Fact]
        public void Upkeep_ReSendsTheVoiceInfo_AndLogsTheVoiceDiagnostics()
        {
            _ = TestHost.Plugin;
            PunVoiceClient pvc = null;
            VoiceConnection other = null;
            int infos = 0;
            try
            {
                (pvc, other) = VoiceRoom("upkeep");
                // Counts voice info events reaching the listener. The count is zeroed after the
                // first info, so only a re-send can raise it again.
                other.Client.EventReceived += e => { if (e.Code == VoiceClient.VoiceInfoEvent) infos++; };
                Pump(() => other.VoiceClient.RemoteVoiceInfos.Any());
                infos = 0;
                ModConfig.Verbose.Value = true;
                var plugin = TestHost.Plugin;
                // Moving the plug-in's two private ticks back by 20 s makes its next Update due
                // for both the voice-info re-send and the diagnostics line, with Verbose on.
                foreach (var tick in new[] { "_voiceResendTick", "_voiceDiagTick" })
                    typeof(Plugin).GetField(tick, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, Environment.TickCount - 20000);
                Pump(() => infos > 0);
                Assert.True(TestHost.Logged("[voice-resend] re-published voice info for 1 local voice(s)"));
                Assert.True(TestHost.Logged("[voice-diag] localVoices=1 remoteVoices=0 transmit=True"));
            }
            finally
            {
                ModConfig.Verbose.Value = false;
                CleanUp(pvc, other);
            }
        }

        [Fact]
        public void ForceVoiceTransmit_KeepsTransmitOnInARoom_OnlyWhenOn()
        {
            _ = TestHost.Plugin;
            var rec = new GameObject("recorder").AddComponent<Recorder>();
            try
            {
                // Outside a room, turning transmit off sticks even with the option on. In a room
                // it is forced back on, and with the option off it sticks again.
                ModConfig.ForceVoiceTransmit.Value = true;
                rec.TransmitEnabled = false;
                Assert.False(rec.TransmitEnabled);
                HostJoins("open-mic");
                rec.TransmitEnabled = false;
                Assert.True(rec.TransmitEnabled);
                ModConfig.ForceVoiceTransmit.Value = false;
                rec.TransmitEnabled = false;
                Assert.False(rec.TransmitEnabled);
            }
            finally
            {
                ModConfig.ForceVoiceTransmit.Value = false;
                Object.Destroy(rec.gameObject);
                CleanUp();
            }
        }

        [Fact]
        public void DuplicatePunVoiceClient_CloneSurvives_AndUnknownViewGetsGlobalSpeaker()
        {
            _ = TestHost.Plugin;
            var scene = new GameObject("VoiceConnection").AddComponent<PunVoiceClient>();
            var clone = new GameObject("VoiceConnection(Clone)").AddComponent<PunVoiceClient>();
            try
            {
                // After one frame the scene instance is destroyed before its client ever starts,
                // and the clone is kept as the existing instance.
                Frame.Step();
                Assert.False(scene.gameObject);
                Assert.Equal(ClientState.PeerCreated, scene.Client.State);
                Assert.NotEqual(ClientState.PeerCreated, clone.Client.State);
                Assert.Same(clone, PunVoiceClient.ExistingInstance);

                // A voice info whose PhotonView id is not found: the global speaker plays it.
                var ev = new EventData { Code = VoiceClient.VoiceInfoEvent };
                // No PhotonView with id 4242 exists here, so the info cannot be bound to a view.
                // Actor 2 is named as its sender.
                ev.Parameters[245] = new object[] { (byte)1, "mic", 4242 };
                ev.Parameters[254] = 2;
                clone.VoiceClient.OnEvent(ev);
                var speaker = Assert.IsType<Speaker>(clone.VoiceClient.RemoteVoiceInfos.Single().Speaker);
                Assert.Equal("Speaker (global)", speaker.gameObject.name);
            }
            finally { CleanUp(clone); }
        }

        [Fact]
        public void MicGuard_MutesAfterThreeFailures_UntilTheDeviceListChanges()
        {
            _ = TestHost.Plugin;
            var t = typeof(MicStormGuardPatch);
            // The guard's statics are reset so that failures counted in an earlier test do not
            // carry over.
            SetStatic(t, "_failures", 0);
            SetStatic(t, "_broken", false);
            SetStatic(t, "_logged", false);
            SetStatic(t, "_devicesHash", "");
            // With no microphone listed, every start of recording fails.
            Microphone.devices = new string[0];
            var go = new GameObject("Player");
            var rec = go.AddComponent<Recorder>();
            var chat = go.AddComponent<PlayerVoiceChat>();
            chat.recorder = rec;
            try
            {
                // Each start without a microphone logs the failure the plug-in counts.
                for (int i = 0; i < 3; i++) { rec.RecordingEnabled = false; rec.RecordingEnabled = true; }
                // Three failures have been counted, so this tick turns recording off and logs the
                // count.
                chat.MicrophoneDeviceTick();
                Assert.False(rec.RecordingEnabled);
                Assert.True(TestHost.Logged("[mic-guard] microphone creation failed 3x"));

                // Turned on again, it is muted again at the next tick; not while ForceVoiceTransmit is on.
                rec.RecordingEnabled = true;
                chat.MicrophoneDeviceTick();
                Assert.False(rec.RecordingEnabled);
                ModConfig.ForceVoiceTransmit.Value = true;
                rec.RecordingEnabled = true;
                chat.MicrophoneDeviceTick();
                Assert.True(rec.RecordingEnabled);
                ModConfig.ForceVoiceTransmit.Value = false;

                // A microphone plugged in: the guard resets and recording stays on.
                Microphone.devices = new[] { "USB Microphone" };
                // The device list now differs from the one the guard saw, so it resets, and this
                // start succeeds.
                rec.RecordingEnabled = false;
                rec.RecordingEnabled = true;
                chat.MicrophoneDeviceTick();
                Assert.True(rec.RecordingEnabled);
                Assert.True(rec.IsRecording);
            }
            finally
            {
                ModConfig.ForceVoiceTransmit.Value = false;
                Microphone.devices = new string[0];
                Object.Destroy(go);
            }
        }
    }
}

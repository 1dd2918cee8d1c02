using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using RepoSteamTransport.Patches;
using UnityEngine;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class VoiceTests
    {
        private static void SetStatic(System.Type t, string field, object value) =>
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        [Fact]
        public void DuplicatePunVoiceClient_CloneSurvives_AndUnknownViewGetsGlobalSpeaker()
        {
            _ = TestHost.Plugin;
            var scene = new GameObject("VoiceConnection").AddComponent<PunVoiceClient>();
            var clone = new GameObject("VoiceConnection(Clone)").AddComponent<PunVoiceClient>();
            try
            {
                Frame.Step();
                Assert.False(scene.gameObject);
                Assert.True(clone.gameObject);
                Assert.Same(clone, PunVoiceClient.ExistingInstance);

                // A voice info whose PhotonView id is not found: the global speaker plays it.
                var ev = new EventData { Code = VoiceClient.VoiceInfoEvent };
                ev.Parameters[245] = new object[] { (byte)1, "mic", 4242 };
                ev.Parameters[254] = 2;
                clone.VoiceClient.OnEvent(ev);
                var speaker = Assert.IsType<Speaker>(clone.VoiceClient.RemoteVoiceInfos.Single().Speaker);
                Assert.Equal("Speaker (global)", speaker.gameObject.name);
            }
            finally
            {
                Object.Destroy(clone.gameObject);
            }
        }

        [Fact]
        public void MicGuard_MutesAfterThreeFailures_UntilTheDeviceListChanges()
        {
            _ = TestHost.Plugin;
            var t = typeof(MicStormGuardPatch);
            SetStatic(t, "_failures", 0);
            SetStatic(t, "_broken", false);
            SetStatic(t, "_logged", false);
            SetStatic(t, "_devicesHash", "");
            Microphone.devices = new string[0];
            var go = new GameObject("Player");
            var rec = go.AddComponent<Recorder>();
            var chat = go.AddComponent<PlayerVoiceChat>();
            chat.recorder = rec;
            try
            {
                // Each start without a microphone logs the failure the plug-in counts.
                for (int i = 0; i < 3; i++) { rec.RecordingEnabled = false; rec.RecordingEnabled = true; }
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

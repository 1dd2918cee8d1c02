// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN). SKELETON: declarations only.
using System.Collections;
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Voice
{
    public class VoiceClient
    {
        private IDictionary localVoices = new Dictionary<byte, object>();
        public IEnumerable<object> RemoteVoiceInfos => new List<object>();
    }
}

namespace Photon.Voice.Unity
{
    public class VoiceConnection : UnityEngine.MonoBehaviour
    {
        public AppSettings Settings;
        public LoadBalancingClient Client { get; } = new LoadBalancingClient();
        public bool ConnectUsingSettings(AppSettings overwriteSettings = null) => false;
    }

    public class Recorder : UnityEngine.MonoBehaviour
    {
        public bool RecordingEnabled { get; set; }
        public bool TransmitEnabled { get; set; }
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : Photon.Voice.Unity.VoiceConnection
    {
        public static PunVoiceClient ExistingInstance { get; private set; }
        public VoiceClient VoiceClient { get; } = new VoiceClient();
        public Photon.Voice.Unity.Recorder PrimaryRecorder { get; set; }
        private void Start() { }
        protected virtual object InstantiateSpeakerForRemoteVoice(int playerId, byte voiceId, object userData) => null;
    }
}

// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN), outside code that can't
// be had here: a voice client over a Realtime LoadBalancingClient whose local voices publish their info
// (event 202) and frames (event 203) to the voice room, remote voice infos taken from the events received,
// the recorder (a microphone input that yields a test tone) and the voice client that follows PUN's room.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>A voice of another actor in the voice room, known from its voice info event.</summary>
    public class RemoteVoiceInfo
    {
        public int PlayerId;
        public byte VoiceId;
        public string Name;
        public object UserData;
        public object Speaker;
        public int FramesReceived;
        public byte[] LastFrame;
    }

    public class VoiceClient
    {
        public const byte VoiceInfoEvent = 202, FrameEvent = 203;
        private readonly Unity.VoiceConnection transport;
        private IDictionary localVoices = new Dictionary<byte, LocalVoice>();
        private readonly Dictionary<(int, byte), RemoteVoiceInfo> remoteVoices = new Dictionary<(int, byte), RemoteVoiceInfo>();
        private byte lastVoiceId;

        public VoiceClient(Unity.VoiceConnection transport) { this.transport = transport; }

        public IEnumerable<RemoteVoiceInfo> RemoteVoiceInfos { get { lock (remoteVoices) return remoteVoices.Values.ToList(); } }

        /// <summary>Called with each voice info seen for the first time.</summary>
        public event Action<RemoteVoiceInfo> RemoteVoiceAdded;

        /// <summary>A new local voice; its info goes to the room at once.</summary>
        public LocalVoice CreateLocalVoiceAudio(string name, object userData)
        {
            var voice = new LocalVoiceAudio(this, ++lastVoiceId, name, userData);
            localVoices[voice.Id] = voice;
            voice.SendVoiceInfo();
            return voice;
        }

        public void RemoveLocalVoice(LocalVoice voice) => localVoices.Remove(voice.Id);

        /// <summary>A new actor in the voice room gets the infos of the local voices.</summary>
        internal void OnPlayerJoined(int actorNr)
        {
            foreach (LocalVoice voice in localVoices.Values) voice.SendVoiceInfo(new[] { actorNr });
        }

        /// <summary>The voices of an actor who left (every remote voice when actorNr is 0).</summary>
        internal void OnPlayerLeft(int actorNr)
        {
            lock (remoteVoices)
                foreach (var key in remoteVoices.Keys.Where(k => actorNr == 0 || k.Item1 == actorNr).ToList()) remoteVoices.Remove(key);
        }

        internal bool Send(byte code, object data, bool targetMe, int[] targetPlayers, bool reliable) =>
            transport.SendVoiceEvent(code, data, targetMe, targetPlayers, reliable);

        /// <summary>Events of the voice room: voice infos and frames.</summary>
        public void OnEvent(EventData ev)
        {
            int sender = ev.Parameters.TryGetValue(254, out var s) && s is int i ? i : 0;
            ev.Parameters.TryGetValue(245, out var data);
            if (ev.Code == VoiceInfoEvent && data is object[] info && info.Length >= 3)
            {
                var key = (sender, Convert.ToByte(info[0]));
                RemoteVoiceInfo added = null;
                lock (remoteVoices)
                {
                    if (!remoteVoices.TryGetValue(key, out var rv))
                        remoteVoices[key] = added = rv = new RemoteVoiceInfo { PlayerId = sender, VoiceId = key.Item2 };
                    rv.Name = info[1] as string;
                    rv.UserData = info[2];
                }
                if (added != null) RemoteVoiceAdded?.Invoke(added);
            }
            else if (ev.Code == FrameEvent && data is object[] frame && frame.Length >= 3)
            {
                RemoteVoiceInfo rv;
                // A frame of a voice whose info never arrived is dropped, as the real client does.
                lock (remoteVoices) remoteVoices.TryGetValue((sender, Convert.ToByte(frame[0])), out rv);
                if (rv == null) return;
                rv.LastFrame = frame[2] is ByteArraySlice slice ? slice.Buffer.Skip(slice.Offset).Take(slice.Count).ToArray() : frame[2] as byte[];
                rv.FramesReceived++;
                if (rv.Speaker is Unity.Speaker speaker) speaker.FramesPlayed++;
            }
        }
    }

    /// <summary>A voice of this client.</summary>
    public class LocalVoice
    {
        protected readonly VoiceClient voiceClient;
        public byte Id { get; }
        public string Name { get; }
        public object UserData { get; }
        private byte evNumber;

        protected LocalVoice(VoiceClient client, byte id, string name, object userData)
        {
            voiceClient = client; Id = id; Name = name; UserData = userData;
        }

        internal void SendVoiceInfo(int[] targetPlayers = null) => sendVoiceInfoAndConfigFrame(false, targetPlayers);

        /// <summary>The voice info (event 202) to the room's others, to this client too, or to the given actors.</summary>
        protected void sendVoiceInfoAndConfigFrame(bool targetMe, int[] targetPlayers) =>
            voiceClient.Send(VoiceClient.VoiceInfoEvent, new object[] { Id, Name ?? "", UserData }, targetMe, targetPlayers, true);

        /// <summary>One encoded frame (event 203), unreliable.</summary>
        public void SendFrame(ByteArraySlice frame) =>
            voiceClient.Send(VoiceClient.FrameEvent, new object[] { Id, evNumber++, frame }, false, null, false);
    }

    public class LocalVoiceAudio : LocalVoice
    {
        internal LocalVoiceAudio(VoiceClient client, byte id, string name, object userData) : base(client, id, name, userData) { }
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>A voice connection: its own LoadBalancingClient and the voice client on it.</summary>
    public class VoiceConnection : MonoBehaviour
    {
        public AppSettings Settings;
        public LoadBalancingClient Client { get; } = new LoadBalancingClient();
        public VoiceClient VoiceClient { get; }

        public VoiceConnection()
        {
            VoiceClient = new VoiceClient(this);
            VoiceClient.RemoteVoiceAdded += info => info.Speaker = OnRemoteVoice(info);
            Client.EventReceived += VoiceClient.OnEvent;
            Client.PlayerEnteredRoom += p => VoiceClient.OnPlayerJoined(p.ActorNumber);
            Client.PlayerLeftRoom += p => VoiceClient.OnPlayerLeft(p.ActorNumber);
            Client.LeftRoom += () => VoiceClient.OnPlayerLeft(0);
            Client.Disconnected += _ => VoiceClient.OnPlayerLeft(0);
        }

        /// <summary>Connects Client to the master named by the settings given, else by Settings.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectUsingSettings(AppSettings overwriteSettings = null) => Client.ConnectUsingSettings(overwriteSettings ?? Settings);

        internal bool SendVoiceEvent(byte code, object data, bool targetMe, int[] targetPlayers, bool reliable) =>
            Client.OpRaiseEvent(code, data, new RaiseEventOptions { TargetActors = targetPlayers, Receivers = targetMe ? ReceiverGroup.All : ReceiverGroup.Others },
                reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);

        /// <summary>The speaker that plays a new remote voice; a plain connection plays none.</summary>
        protected virtual object OnRemoteVoice(RemoteVoiceInfo info) => null;

        protected virtual void Update() => Client.Service();
    }

    /// <summary>Plays a remote voice (counts the frames it is given).</summary>
    public class Speaker : MonoBehaviour
    {
        public int FramesPlayed;
    }

    /// <summary>The microphone recorder: records while enabled, transmits frames of its voice while transmit is on.</summary>
    public class Recorder : MonoBehaviour
    {
        private bool recordingEnabled;
        private string device;
        private double phase;
        public object UserData;
        internal LocalVoice Voice;

        public bool TransmitEnabled { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        public bool IsRecording => device != null;

        public bool RecordingEnabled
        {
            get => recordingEnabled;
            set
            {
                if (value == recordingEnabled) return;
                recordingEnabled = value;
                device = null;
                if (value) StartRecording();
            }
        }

        private void StartRecording()
        {
            var devices = Microphone.devices;
            if (devices == null || devices.Length == 0)
            {
                Debug.LogError("[PV] Recorder: Unity microphone input source creation failure: no microphone device");
                return;
            }
            device = devices[0];
        }

        /// <summary>One 20 ms frame of 16 kHz 16-bit audio (a 440 Hz tone) per frame while recording and transmitting.</summary>
        private void Update()
        {
            if (!recordingEnabled || device == null || !TransmitEnabled || Voice == null) return;
            var pcm = new byte[640];
            for (int n = 0; n < 320; n++, phase += 2 * Math.PI * 440 / 16000)
            {
                short v = (short)(Math.Sin(phase) * 8000);
                pcm[2 * n] = (byte)v;
                pcm[2 * n + 1] = (byte)(v >> 8);
            }
            Voice.SendFrame(new ByteArraySlice { Buffer = pcm, Offset = 0, Count = pcm.Length });
        }
    }
}

namespace Photon.Voice.PUN
{
    using Photon.Pun;
    using Photon.Realtime;
    using Photon.Voice.Unity;

    /// <summary>The voice connection that follows PhotonNetwork's room into its voice room.</summary>
    public class PunVoiceClient : VoiceConnection
    {
        public const string VoiceRoomSuffix = "_voice_";
        public static PunVoiceClient ExistingInstance { get; private set; }
        public Recorder PrimaryRecorder { get; set; }
        private GameObject globalSpeaker;

        private void Start()
        {
            ExistingInstance = this;
            ConnectUsingSettings();
        }

        /// <summary>Follows PhotonNetwork's room into its voice room, where the primary recorder gets its voice.</summary>
        protected override void Update()
        {
            base.Update();
            if (PhotonNetwork.InRoom && Client.State == ClientState.ConnectedToMasterServer)
                Client.OpJoinOrCreateRoom(PhotonNetwork.CurrentRoom.Name + VoiceRoomSuffix);
            else if (!PhotonNetwork.InRoom && Client.InRoom)
                Client.OpLeaveRoom();
            Recorder rec = PrimaryRecorder;
            if (rec == null) return;
            if (Client.InRoom && rec.Voice == null) rec.Voice = VoiceClient.CreateLocalVoiceAudio(rec.name, rec.UserData);
            else if (!Client.InRoom && rec.Voice != null) { VoiceClient.RemoveLocalVoice(rec.Voice); rec.Voice = null; }
        }

        protected override object OnRemoteVoice(RemoteVoiceInfo info) =>
            InstantiateSpeakerForRemoteVoice(info.PlayerId, info.VoiceId, info.UserData);

        /// <summary>
        /// The speaker of a remote voice: on the object of the PhotonView whose id is userData, or the
        /// global speaker when userData is null. A PhotonView id that is not found gets no speaker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual object InstantiateSpeakerForRemoteVoice(int playerId, byte voiceId, object userData)
        {
            GameObject host;
            if (userData == null)
                host = globalSpeaker ? globalSpeaker : (globalSpeaker = new GameObject("Speaker (global)"));
            else if (userData is int viewId && PhotonView.Find(viewId) is PhotonView pv && pv)
                host = pv.gameObject;
            else
            {
                Debug.LogWarning($"[PV] PunVoiceClient: no PhotonView {userData} for remote voice {playerId}/{voiceId}, no speaker");
                return null;
            }
            return host.GetComponent<Speaker>() ?? host.AddComponent<Speaker>();
        }
    }
}

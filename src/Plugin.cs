/*
 * Acts as the plugin's entry point. On load it binds the config, registers a Photon serializer for
 * voice byte slices, hooks Unity's log, starts a background UDP pump thread, and tries each
 * Harmony patch class in the assembly. Every frame, Update pumps the SDR bridge and runs two
 * throttled voice ticks that reach into Photon Voice through reflection. The reflection handles
 * are shared fields: VoiceDiagnosticsTick resolves them and VoiceInfoResendTick only reads them,
 * so resending cannot start until a diagnostics tick has resolved them. When Enabled is false,
 * Awake returns before any of this and Update does nothing.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using Steamworks;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using RepoSteamTransport.Transport;

namespace RepoSteamTransport
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.repoversteam.transport";
        public const string PluginName = "REPO Steam Transport";
        public const string PluginVersion = "1.4.0";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Reads false until ModConfig.Initialize has bound the Verbose entry.
        /// </summary>
        internal static bool Verbose => ModConfig.Verbose?.Value ?? false;
        internal Harmony Harmony { get; private set; }

        private static bool _runInBackgroundSet;
        /// <summary>
        /// Starting 10 s in the past makes the first Update eligible for a resend instead of
        /// waiting a full interval; the diagnostics stamp below does the same with 15 s.
        /// </summary>
        private int _voiceResendTick = Environment.TickCount - 10000;
        /// <summary>
        /// Cached once found. Until then it is looked up again on every resend tick that reaches
        /// the lookup.
        /// </summary>
        private MethodInfo _sendVoiceInfoMethod;
        private int _voiceDiagTick = Environment.TickCount - 15000;
        /// <summary>
        /// Reflection handles into Photon Voice, resolved together in VoiceDiagnosticsTick; any of
        /// them stays null if its member isn't found.
        /// </summary>
        private MethodInfo _remoteVoicesGetter;
        private FieldInfo _localVoicesField;
        private PropertyInfo _pvcInstance;
        private PropertyInfo _voiceClientProp;
        private PropertyInfo _primaryRecorderGetter;

        private void Awake()
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource(PluginGuid);
            // The config has to be bound before the Enabled check, which would otherwise read null
            // and treat the mod as disabled.
            ModConfig.Initialize(Config);
            if (!(ModConfig.Enabled?.Value ?? false))
            {
                Log.LogInfo("[plugin] mod disabled by config (Enabled=false) - transport not initialized");
                return;
            }

            // Register Photon's ByteArraySlice (used by voice frames) as a custom serializable type.
            RegisterVoiceCustomTypes();

            // Diagnostics: surface Photon Voice internal warnings.
            Application.logMessageReceived += (msg, _, type) =>
            {
                if (msg == null) return;
                // Mic creation failed → let the mic guard suppress repeated probing.
                if (msg.Contains("Unity microphone input source creation failure"))
                    RepoSteamTransport.Patches.MicStormGuardPatch.NotifyMicFailure();
                // The mic-failure notification above runs whatever Verbose is set to. Past this
                // point, matching Unity log lines are only mirrored into this plugin's log.
                if (!Verbose) return;
                bool v = msg.Contains("PhotonVoice") || msg.Contains("VoiceClient") ||
                         msg.Contains("Voice room") || msg.Contains("Voice client") ||
                         msg.Contains("OnVoiceStateChanged") || msg.Contains("FollowLeader") ||
                         msg.Contains("voice room") || msg.Contains("Recorder") ||
                         msg.Contains("Photon") || msg.Contains("Join") || msg.Contains("scene") ||
                         msg.Contains("Level") || msg.Contains("Property") || msg.Contains("index");
                if (!v) return;
                // Messages are cut to their first 220 characters. Errors and exceptions are logged
                // as warnings, everything else as info.
                var clipped = msg.Length > 220 ? msg.Substring(0, 220) : msg;
                if (type == LogType.Error || type == LogType.Exception)
                    Log?.LogWarning("[pv] " + clipped);
                else
                    Log?.LogInfo("[pv] " + clipped);
            };

            // Keep running when alt-tabbed.
            UnityEngine.Application.runInBackground = true;

            // Background thread that keeps pumping the UDP bridge independently of Update().
            // It dies with the process (IsBackground).
            var pumpThread = new System.Threading.Thread(SdrFabric.PumpUdpLoop) { IsBackground = true, Name = "RepoSteamTransport udp" };
            // The thread runs SdrFabric.PumpUdpLoop alongside the per-frame SdrFabric.Pump call in
            // Update, and as a background thread it does not hold the process open at exit.
            pumpThread.Start();

            Harmony = new Harmony(PluginGuid);
            // Classes are patched one at a time, so an exception in one class is logged and the
            // remaining classes are still patched.
            foreach (var t in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (t.GetCustomAttributes(typeof(HarmonyAttribute), false).Length > 0)
                {
                    try { Harmony.CreateClassProcessor(t).Patch(); }
                    catch (Exception e) { Log?.LogError("[patch] FAILED to apply " + t.Name + ": " + e.Message); }
                }
            }
            // The build stamp is the DLL's last-write time and is used only in the verbose load
            // message; an empty Location or any IO failure leaves it empty.
            string bdate = "";
            try
            {
                string loc = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc))
                    bdate = " build " + string.Format("{0:yyyy-MM-dd HH:mm:ss}", System.IO.File.GetLastWriteTime(loc));
            }
            catch (Exception ex) { if (Verbose) Log?.LogWarning("[plugin] build time read failed: " + ex.Message); }

            if (Verbose) Log?.LogInfo("REPO Steam Transport v" + PluginVersion + bdate + " loaded. Transport is Steam SDR; virtual LB server = in-process on host.");
        }

        private void Update()
        {
            if (!(ModConfig.Enabled?.Value ?? false)) return;

            // Set the run-in-background flag once more after load.
            if (!_runInBackgroundSet)
            {
                // The flag is static, so this second assignment happens once per process, on the
                // first enabled frame.
                _runInBackgroundSet = true;
                UnityEngine.Application.runInBackground = true;
            }

            // Drain the SDR bridge from the per-frame Update pump.
            try { SdrFabric.Pump(); } catch (Exception ex) { if (Verbose) Log?.LogWarning("[pump] update pump failed: " + ex.Message); }

            // Diagnostics runs first because it resolves the handles the resend tick depends on;
            // until then the resend tick returns early.
            VoiceDiagnosticsTick();
            VoiceInfoResendTick();
        }

        private static int _lastResendFailWarnTick = -100000;

        /// <summary>
        /// Every 10 seconds, invokes sendVoiceInfoAndConfigFrame(false, null) on each local voice
        /// of the current voice client. It returns quietly while the client, its localVoices
        /// dictionary or the method is unavailable, or when there are no local voices.
        /// </summary>
        private void VoiceInfoResendTick()
        {
            try
            {
                unchecked
                {
                    // The stamp is updated before the work, so a tick that throws still waits the
                    // full 10 s before the next attempt.
                    if (Environment.TickCount - _voiceResendTick < 10000) return;
                    _voiceResendTick = Environment.TickCount;
                }
                if (_pvcInstance == null || _voiceClientProp == null || _localVoicesField == null) return;
                var pvc = _pvcInstance.GetValue(null);
                if (pvc == null) return;
                var vc = _voiceClientProp.GetValue(pvc);
                if (vc == null) return;
                var localVoices = _localVoicesField.GetValue(vc) as System.Collections.IDictionary;
                if (localVoices == null || localVoices.Count == 0) return;

                if (_sendVoiceInfoMethod == null)
                {
                    object any = null;
                    foreach (var v in localVoices.Values) { any = v; break; }
                    // The method is looked up on the base type of the first voice and then invoked
                    // on every local voice. The exact (bool, int[]) signature is tried first, then
                    // any two-parameter method with that name.
                    var baseType = any?.GetType().BaseType;
                    _sendVoiceInfoMethod = baseType?.GetMethod("sendVoiceInfoAndConfigFrame",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new Type[] { typeof(bool), typeof(int[]) }, null);
                    if (_sendVoiceInfoMethod == null && baseType != null)
                    {
                        foreach (var mi in baseType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            if (mi.Name == "sendVoiceInfoAndConfigFrame" && mi.GetParameters().Length == 2)
                            { _sendVoiceInfoMethod = mi; break; }
                        }
                    }
                }
                if (_sendVoiceInfoMethod == null) return;

                foreach (var v in localVoices.Values)
                    _sendVoiceInfoMethod.Invoke(v, new object[] { false, null });

                if (Verbose) Log?.LogInfo($"[voice-resend] re-published voice info for {localVoices.Count} local voice(s)");
            }
            catch (Exception ex)
            {
                unchecked
                {
                    int rnow = Environment.TickCount;
                    // Failures log at most once per 30 seconds, so a persistent reflection error
                    // doesn't repeat on every tick.
                    if (rnow - _lastResendFailWarnTick >= 30000) { _lastResendFailWarnTick = rnow; Log?.LogWarning("[voice-resend] tick failed: " + ex.Message); }
                }
            }
        }

        private static int _lastDiagFailWarnTick = -100000;

        /// <summary>
        /// Every 15 seconds, resolves the Photon Voice handles if needed. When Verbose is on, it
        /// also logs the local and remote voice counts and whether the primary recorder is
        /// transmitting.
        /// </summary>
        private void VoiceDiagnosticsTick()
        {
            try
            {
                unchecked
                {
                    if (Environment.TickCount - _voiceDiagTick < 15000) return;
                    _voiceDiagTick = Environment.TickCount;
                }
                // Resolution is keyed on _pvcInstance alone. If ExistingInstance is found, all
                // handles are resolved in this one pass and never retried; if it isn't, the whole
                // lookup repeats each tick.
                if (_pvcInstance == null)
                {
                    var pvct = typeof(Photon.Voice.PUN.PunVoiceClient);
                    _pvcInstance = pvct.GetProperty("ExistingInstance", BindingFlags.Public | BindingFlags.Static);
                    _voiceClientProp = pvct.GetProperty("VoiceClient", BindingFlags.Public | BindingFlags.Instance);
                    var vct = typeof(Photon.Voice.VoiceClient);
                    _remoteVoicesGetter = vct.GetProperty("RemoteVoiceInfos", BindingFlags.Public | BindingFlags.Instance)?.GetMethod;
                    _localVoicesField = vct.GetField("localVoices", BindingFlags.NonPublic | BindingFlags.Instance);
                    _primaryRecorderGetter = pvct.GetProperty("PrimaryRecorder", BindingFlags.Public | BindingFlags.Instance);
                }
                if (_pvcInstance == null || _voiceClientProp == null) return;
                var pvc = _pvcInstance.GetValue(null);
                if (pvc == null) return;
                var vc = _voiceClientProp.GetValue(pvc);
                if (vc == null) return;
                // -1 marks a count that could not be read. Let skips the callback when the field
                // value is null, and the type test skips a value that isn't a dictionary.
                int localCount = -1;
                _localVoicesField?.GetValue(vc).Let(o => { if (o is System.Collections.IDictionary d) localCount = d.Count; });
                int remoteCount = -1;
                var remoteContainer = _remoteVoicesGetter?.Invoke(vc, null);
                // The container may be a dictionary or any enumerable; an enumerable is counted by
                // walking it once.
                if (remoteContainer is System.Collections.IDictionary rd) remoteCount = rd.Count;
                else if (remoteContainer is System.Collections.IEnumerable rie) { int n = 0; foreach (var _ in rie) n++; remoteCount = n; }
                string transmit = "?";
                try
                {
                    var rec = _primaryRecorderGetter?.GetValue(pvc);
                    // Transmit stays "?" when there is no recorder or its TransmitEnabled property
                    // can't be read, and the empty catch keeps that from aborting the log line.
                    if (rec != null) transmit = ((bool)rec.GetType().GetProperty("TransmitEnabled").GetValue(rec)) ? "True" : "False";
                }
                catch { }
                if (localCount >= 0 || remoteCount >= 0)
                    if (Verbose) Log?.LogInfo($"[voice-diag] localVoices={localCount} remoteVoices={remoteCount} transmit={transmit}");
            }
            catch (Exception ex)
            {
                unchecked
                {
                    int dnow = Environment.TickCount;
                    if (dnow - _lastDiagFailWarnTick >= 30000) { _lastDiagFailWarnTick = dnow; Log?.LogWarning("[voice-diag] tick failed: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Tries custom type codes 0x44 through 0x4F in order and stops at the first code where
        /// both the byte-array pair and the stream pair register. On the receiving side values
        /// arrive as plain byte[], not ByteArraySlice.
        /// </summary>
        private void RegisterVoiceCustomTypes()
        {
            try
            {
                var voiceSliceType = typeof(ByteArraySlice);
                for (byte code = 0x44; code < 0x50; code++)
                {
                    bool ok = Protocol.TryRegisterType(voiceSliceType, code,
                        new SerializeMethod(obj =>
                        {
                            var s = (ByteArraySlice)obj;
                            // Copies only Count bytes starting at Offset, so bytes outside the
                            // slice in the shared buffer are left out.
                            byte[] tmp = new byte[s.Count];
                            Buffer.BlockCopy(s.Buffer, s.Offset, tmp, 0, s.Count);
                            return tmp;
                        }),
                        new DeserializeMethod(buffer => buffer));
                    if (ok)
                    {
                        bool okS = Protocol.TryRegisterType(voiceSliceType, code,
                            new SerializeStreamMethod((dout, obj) =>
                            {
                                var s = (ByteArraySlice)obj;
                                dout.Write(s.Buffer, s.Offset, s.Count);
                                return (short)s.Count;
                            }),
                            new DeserializeStreamMethod((din, len) =>
                            {
                                byte[] b = new byte[len];
                                int got = din.Read(b, 0, len);
                                // A short read returns only the bytes read: with len 10 and 7
                                // bytes read, the range yields a new 7-byte array.
                                return got == len ? b : b[..got];
                            }));
                        if (okS)
                        {
                            if (Verbose) Log.LogInfo($"[Voice] ByteArraySlice registered as custom serializer type 0x{code:X2}");
                            return;
                        }
                    }
                }
                // Reached when no code in the range took both registrations; the static flag
                // limits this note to one per process.
                if (!_voiceSliceBusyLogged)
                {
                    _voiceSliceBusyLogged = true;
                    if (Verbose) Log.LogInfo("[Voice] ByteArraySlice serializer already registered (custom type codes busy) - ok, skipping");
                }
            }
            catch (Exception ex) { if (Verbose) Log.LogWarning("[Voice] ByteArraySlice registration failed: " + ex.Message); }
        }

        private static bool _voiceSliceBusyLogged;
    }
}

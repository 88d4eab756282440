using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
    /// <summary>
    /// The TALK microphone as the ship sees it: which mics there are, what the one Fusion reads is
    /// picking up (its level, whether that is worth sending, whether it is muted), and the test
    /// loopback that plays it back from the ship's loudspeaker. The voice itself goes out through
    /// Fusion's own voice chat, on the mic TalkMic points it at; this only listens along, and only
    /// while somebody reads it.
    /// </summary>
    internal static class VoiceTx
    {
        public struct State
        {
            public float Level;       // the loudest sample since the last read, 0 to 1
            public bool Sending;      // loud enough to go out, and allowed to
            public bool Muted;        // nothing can be heard: no mic, or every sample is silent (the mic is muted at its end)
            public bool CanTalk;      // a lobby, and the TALK option on
        }

        public struct MicState
        {
            public string Name;       // the device read: Fusion's Input Device, or the first mic
            public bool Recording;    // this side holds it open
            public int Position;      // where the recording is in its one-second ring: moving means samples arrive
        }

        private const int Rate = 16000;          // enough for a voice level
        private const float Gate = 0.02f;        // below this the mic hears the room, not a voice
        private const string Fusion = "BONELAB Fusion", InputDevice = "Input Device";

        private static string _device;           // what the capture runs on; null while none
        private static AudioClip _clip;
        private static Il2CppStructArray<float> _buf;
        private static int _readAt;              // where the last Read stopped in the ring
        private static float _lastRead = -100f;
        private static readonly Dictionary<Transform, GameObject> Loops = new Dictionary<Transform, GameObject>();  // per ship: its hear-myself speaker

        /// <summary>Every microphone, quoted, for the log.</summary>
        public static string Devices()
        {
            try
            {
                string[] all = Microphone.devices;
                if (all == null || all.Length == 0) return "none";
                return "\"" + string.Join("\", \"", all) + "\"";
            }
            catch (Exception e) { return "unknown (" + e.Message + ")"; }
        }

        /// <summary>
        /// The test loopback: this player's own mic from the ship's VoiceOut, or silence again.
        /// True when it took (or was taken away); false with no mic to play.
        /// </summary>
        public static bool HearSelf(Transform root, GameObject voiceOut, bool on)
        {
            if (root == null) return false;
            StopLoop(root);
            if (!on)
            {
                MelonLogger.Msg("[StationShip] Voice TX: hear myself off");
                return true;
            }
            if (voiceOut == null) return false;
            try
            {
                if (!Capture()) { MelonLogger.Warning("[StationShip] Voice TX: no microphone to hear myself from"); return false; }
                // A speaker of its own under VoiceOut, so the ship's voice there is left as it is
                var go = new GameObject("StationShip_HearSelf");
                go.transform.SetParent(voiceOut.transform, false);
                var a = go.AddComponent<AudioSource>();
                a.clip = _clip;
                a.loop = true;
                a.spatialBlend = 1f;
                a.playOnAwake = false;
                a.Play();
                Loops[root] = go;
                MelonLogger.Msg($"[StationShip] Voice TX: hear myself on, \"{_device}\" from the loudspeaker");
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[StationShip] Voice TX: can't hear myself: " + e.Message);
                return false;
            }
        }

        /// <summary>What the mic picked up since the last read. Opens the mic on the first read.</summary>
        public static State Read()
        {
            var s = new State { CanTalk = ArkNet.InLobby && StationMod.PrefTalk.Value };
            _lastRead = Time.realtimeSinceStartup;
            try
            {
                if (!Capture()) { s.Muted = true; return s; }    // no mic at all: nothing can be heard
                int len = _clip.samples;
                int pos = Microphone.GetPosition(_device);
                // The ring wraps once a second: the samples since the last read are the way round to pos
                int n = pos - _readAt;
                if (n < 0) n += len;
                float peak = Peak(_readAt, n, len);
                _readAt = pos;
                s.Level = Mathf.Clamp01(peak);
                s.Muted = n > 0 && peak <= 0f;
                s.Sending = s.CanTalk && !s.Muted && s.Level >= Gate;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[StationShip] Voice TX: can't read the mic: " + e.Message);
                Release();
            }
            return s;
        }

        /// <summary>The mic as read right now.</summary>
        public static MicState Mic()
        {
            string dev = Device();
            var m = new MicState { Name = dev ?? "no microphone", Recording = _device != null && _device == dev };
            try { if (dev != null) m.Position = Microphone.GetPosition(dev); } catch { }
            return m;
        }

        /// <summary>Each frame (ArkBus.Update): loopbacks of ships that went away stop, and the mic is let go once nobody reads it.</summary>
        internal static void Step()
        {
            if (Loops.Count > 0)
            {
                var gone = new List<Transform>();
                foreach (var kv in Loops)
                    if (kv.Key == null || !kv.Key.gameObject.activeInHierarchy || kv.Value == null) gone.Add(kv.Key);
                foreach (Transform r in gone) StopLoop(r);
            }
            // Two seconds unread and nobody hearing it: Fusion gets its mic back to itself
            if (_device != null && Loops.Count == 0 && Time.realtimeSinceStartup - _lastRead > 2f) Release();
        }

        // A ship's hear-myself speaker, if it has one, goes
        private static void StopLoop(Transform root)
        {
            if (!Loops.TryGetValue(root, out GameObject go)) return;
            Loops.Remove(root);
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        // The device Fusion reads: its Input Device setting when that names a mic here, else the first mic
        private static string Device()
        {
            string[] all;
            try { all = Microphone.devices; } catch { return null; }
            if (all == null || all.Length == 0) return null;
            string want = null;
            try
            {
                MelonPreferences_Category c = MelonPreferences.GetCategory(Fusion);
                MelonPreferences_Entry<string> e = c != null ? c.GetEntry<string>(InputDevice) : null;
                if (e != null) want = e.Value;
            }
            catch { }
            if (!string.IsNullOrEmpty(want))
                foreach (string d in all) if (d == want) return d;
            return all[0];
        }

        // The capture runs on Fusion's device: a device change (TalkMic moving it) starts it again there
        private static bool Capture()
        {
            string dev = Device();
            if (dev == null) { Release(); return false; }
            if (dev == _device && _clip != null) return true;
            Release();
            _clip = Microphone.Start(dev, true, 1, Rate);
            if (_clip == null) return false;
            _device = dev;
            _readAt = Microphone.GetPosition(dev);
            MelonLogger.Msg($"[StationShip] Voice TX: listening to \"{dev}\"");
            return true;
        }

        private static void Release()
        {
            string dev = _device;
            _device = null;
            _clip = null;
            if (dev == null) return;
            try { Microphone.End(dev); } catch { }
            MelonLogger.Msg($"[StationShip] Voice TX: let go of \"{dev}\"");
        }

        // The loudest of n samples from at, round the ring
        private static float Peak(int at, int n, int len)
        {
            if (n <= 0 || len <= 0) return 0f;
            if (_buf == null || _buf.Length != len) _buf = new Il2CppStructArray<float>(len);
            _clip.GetData(_buf, 0);
            float peak = 0f;
            for (int i = 0; i < n; i++)
            {
                float v = Mathf.Abs(_buf[(at + i) % len]);
                if (v > peak) peak = v;
            }
            return peak;
        }
    }
}

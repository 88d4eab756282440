// Stand-in for Unity's audio: clips keep real samples, sources keep their settings and a play position
// that follows Time; nothing is heard. The mixer keeps the values set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Enums keep only the values the mod names, with the engine's numbers.
    public enum AudioRolloffMode { Linear = 1 }
    public enum AudioDataLoadState { Loaded = 2 }
    public enum FFTWindow { BlackmanHarris = 5 }

    public class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }          // per channel
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        // Interleaved samples written from the given sample frame on.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        internal override Object CloneShallow()
        {
            var c = (AudioClip)base.CloneShallow();
            c._data = (float[])_data.Clone();
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        bool _playing;
        float _startedAt, _from;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isVirtual => false;

        // The play position in seconds: it runs on with Time while playing.
        public float time
        {
            get
            {
                if (!_playing || clip == null) return _from;
                float t = _from + MathF.Max(0f, Time.unscaledTime - _startedAt);
                return loop && clip.length > 0f ? t % clip.length : MathF.Min(t, clip.length);
            }
            set { _from = value; _startedAt = Time.unscaledTime; }
        }

        public bool isPlaying => _playing && clip != null && (loop || _from + (Time.unscaledTime - _startedAt) < clip.length);

        public void Play() { _playing = true; _startedAt = Time.unscaledTime; }
        public void PlayScheduled(double dspTime) { _playing = true; _startedAt = (float)dspTime; }
        public void Stop() { _playing = false; _from = 0f; }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { }    // heard nowhere; it doesn't touch clip or time

        // Nothing is played out, so the spectrum is silence.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public class AudioListener : Behaviour { }

    // A filter on a source's object: it holds only whether it is on.
    public class AudioHighPassFilter : Behaviour { }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static double dspTime => Time.unscaledTime;     // the audio clock runs with the host's clock
    }

    // The recording devices are the ones the host (or a test) names: none unless it does. A device
    // records silence here: Start gives a clip of lengthSec seconds whose write position runs on with
    // the clock (round the clip when looping) until End; an unknown device starts nothing.
    public static class Microphone
    {
        static readonly Dictionary<string, (AudioClip clip, float from, bool loop)> Recording =
            new Dictionary<string, (AudioClip, float, bool)>();

        public static string[] devices { get; set; } = new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (deviceName == null || Array.IndexOf(devices, deviceName) < 0 || lengthSec <= 0 || frequency <= 0) return null;
            AudioClip clip = AudioClip.Create(deviceName, lengthSec * frequency, 1, frequency, false);
            Recording[deviceName] = (clip, Time.unscaledTime, loop);
            return clip;
        }

        public static int GetPosition(string deviceName)
        {
            if (deviceName == null || !Recording.TryGetValue(deviceName, out var r)) return 0;
            int n = (int)((Time.unscaledTime - r.from) * r.clip.frequency);
            return r.loop ? n % r.clip.samples : Math.Min(n, r.clip.samples);
        }

        public static void End(string deviceName)
        {
            if (deviceName != null) Recording.Remove(deviceName);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        // The parameters the mixer asset exposes, with their values (the host's placeholder names them);
        // a name it doesn't expose is refused.
        public readonly Dictionary<string, float> Exposed = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            if (!Exposed.ContainsKey(name)) return false;
            Exposed[name] = value;
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

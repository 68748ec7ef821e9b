// Stand-in for Unity's audio (AudioSource, AudioListener, AudioClip, AudioSettings, Microphone,
// UnityEngine.Audio.AudioMixer/AudioMixerGroup). Sources produce a block when the host asks
// (UnityHost.Audio) and run it through their GameObject's OnAudioFilterRead filters; microphone
// clips fill from a host-given signal as real time passes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        public float volume { get; set; } = 1;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioMixerGroup? outputAudioMixerGroup { get; set; }
        public AudioClip? clip { get; set; }

        // Host side: the one-shots played so far and the last one.
        public int OneShotCount { get; private set; }
        public AudioClip? LastOneShot { get; private set; }

        // Host side: the last block Render produced.
        public float[]? LastOutput { get; private set; }

        public void PlayOneShot(AudioClip? clip)
        {
            if (clip is null) return;
            OneShotCount++;
            LastOneShot = clip;
        }

        // Host side: one stereo block of the source's own signal (a flat clip at its volume, 0
        // when muted), run through every enabled component's OnAudioFilterRead in component order.
        public float[] Render(int frames)
        {
            var data = new float[frames * 2];
            Array.Fill(data, mute ? 0 : volume);
            foreach (var component in gameObject.components.ToArray())
                if (component is Behaviour { isActiveAndEnabled: true } && !ReferenceEquals(component, this)) Lifecycle.Call(component, "OnAudioFilterRead", data, 2);
            return LastOutput = data;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1;

        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler? OnAudioConfigurationChanged;

        public static int outputSampleRate => UnityHost.OutputSampleRate;

        internal static void RaiseConfigurationChanged(bool deviceWasChanged) => Lifecycle.Raise(OnAudioConfigurationChanged, deviceWasChanged);

        internal static void Clear() => OnAudioConfigurationChanged = null;
    }

    public sealed class AudioClip : Object
    {
        private readonly float[]? buffer;
        internal readonly Microphone.Recording? recording;

        private AudioClip(string name, int samples, int channels, int frequency, Microphone.Recording? recording)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
            this.recording = recording;
            if (recording is null) buffer = new float[samples * channels];
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }

        // A silent clip of that size (the game's sound effects are such clips).
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new(name, lengthSamples, channels, frequency, null);

        internal static AudioClip Record(string device, int samples, int frequency, Microphone.Recording recording) => new(device, samples, 1, frequency, recording);

        // Interleaved samples from frame offsetSamples on, wrapping at the end as Unity does.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (!this || samples <= 0 || offsetSamples < 0) return false;
            var written = recording?.Written() ?? 0;
            for (var index = 0; index < data.Length; index++)
            {
                var frame = (int)((offsetSamples + (long)(index / channels)) % samples);
                data[index] = recording?.Sample(frame, written) ?? buffer![frame * channels + index % channels];
            }
            return true;
        }
    }

    public static class Microphone
    {
        private static readonly object gate = new();
        private static readonly List<(string Name, Func<double, float> Signal)> present = new();
        private static readonly Dictionary<string, Recording> recordings = new();

        public static string[] devices { get { lock (gate) return present.Select(device => device.Name).ToArray(); } }

        // Null or empty means the first device; a device that isn't present gives null.
        public static AudioClip? Start(string? deviceName, bool loop, int lengthSec, int frequency)
        {
            lock (gate)
            {
                var index = Find(deviceName);
                if (index < 0 || lengthSec <= 0 || frequency <= 0) return null;
                var (name, signal) = present[index];
                if (recordings.Remove(name, out var old)) old.Stop();
                var recording = new Recording(signal, loop, lengthSec * frequency, frequency);
                recordings[name] = recording;
                return recording.Clip = AudioClip.Record(name, lengthSec * frequency, frequency, recording);
            }
        }

        public static void End(string? deviceName)
        {
            lock (gate) if (Resolve(deviceName) is { } name && recordings.Remove(name, out var recording)) recording.Stop();
        }

        public static bool IsRecording(string? deviceName)
        {
            lock (gate) return Resolve(deviceName) is { } name && recordings.TryGetValue(name, out var recording) && recording.Active;
        }

        // The ring position: frames written so far, modulo the clip length; 0 when not recording.
        public static int GetPosition(string? deviceName)
        {
            lock (gate)
            {
                if (Resolve(deviceName) is not { } name || !recordings.TryGetValue(name, out var recording) || !recording.Active) return 0;
                return (int)(recording.Written() % recording.Length);
            }
        }

        // 0 and 0: the device takes any rate.
        public static void GetDeviceCaps(string? deviceName, out int minFreq, out int maxFreq) => minFreq = maxFreq = 0;

        internal static void Add(string name, Func<double, float> signal)
        {
            lock (gate)
            {
                var index = present.FindIndex(device => device.Name == name);
                if (index >= 0) present[index] = (name, signal); else present.Add((name, signal));
            }
        }

        // An unplugged device stops its recording; the clip keeps what it had.
        internal static void Remove(string name)
        {
            lock (gate)
            {
                present.RemoveAll(device => device.Name == name);
                if (recordings.Remove(name, out var recording)) recording.Stop();
            }
        }

        internal static void Clear()
        {
            lock (gate)
            {
                foreach (var recording in recordings.Values) recording.Stop();
                recordings.Clear();
                present.Clear();
            }
        }

        private static int Find(string? deviceName) => string.IsNullOrEmpty(deviceName) ? present.Count > 0 ? 0 : -1 : present.FindIndex(device => device.Name == deviceName);

        private static string? Resolve(string? deviceName) => Find(deviceName) is var index and >= 0 ? present[index].Name : string.IsNullOrEmpty(deviceName) ? null : deviceName;

        // One capture: frame n of the device holds signal(n / frequency), n counted from Start.
        internal sealed class Recording
        {
            private readonly Func<double, float> signal;
            private readonly bool loop;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private long stoppedAt = -1;

            internal Recording(Func<double, float> signal, bool loop, int length, int frequency)
            {
                this.signal = signal;
                this.loop = loop;
                Length = length;
                Frequency = frequency;
            }

            internal AudioClip? Clip { get; set; }
            internal int Length { get; }
            internal int Frequency { get; }
            internal bool Active => Interlocked.Read(ref stoppedAt) < 0 && (loop || Written() < Length);

            internal long Written()
            {
                var stopped = Interlocked.Read(ref stoppedAt);
                if (stopped >= 0) return stopped;
                var frames = (long)(clock.Elapsed.TotalSeconds * Frequency);
                return loop ? frames : Math.Min(frames, Length);
            }

            internal void Stop() { if (Interlocked.Read(ref stoppedAt) < 0) Interlocked.Exchange(ref stoppedAt, Written()); }

            // The newest frame written at this ring position, or silence if none yet.
            internal float Sample(int position, long written)
            {
                var behind = written - 1 - position;
                if (behind < 0) return 0;
                return signal((position + behind / Length * Length) / (double)Frequency);
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new();

        // Host side: a mixer with exposed parameters set through SetFloat (values in dB).
        public AudioMixer(string name = "Mixer") => this.name = name;

        public bool GetFloat(string name, out float value)
        {
            lock (parameters) return parameters.TryGetValue(name, out value);
        }

        public bool SetFloat(string name, float value)
        {
            lock (parameters) parameters[name] = value;
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
        // Host side: a group of a mixer, as the game's mixer asset has them.
        public AudioMixerGroup(AudioMixer audioMixer, string name = "Master")
        {
            this.audioMixer = audioMixer;
            this.name = name;
        }

        public AudioMixer audioMixer { get; }
    }
}

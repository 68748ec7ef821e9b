// Stand-in for Dissonance's voice playback: VoicePlayback (one per remote speaker, on a
// GameObject with an AudioSource) and SamplePlaybackComponent, the audio filter that turns the
// AudioSource's flat signal into the speaker's voice. Remote speech arrives from the host as PCM
// (SamplePlaybackComponent.Enqueue).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dissonance.Audio.Playback;

public interface IVoicePlayback
{
    string? PlayerName { get; }
}

/// <summary>Looked up by name: the volume Dissonance plays this speaker at.</summary>
internal interface IVolumeProvider
{
    float TargetVolume { get; }
}

public sealed class VoicePlayback : MonoBehaviour, IVoicePlayback, IVolumeProvider
{

    public AudioSource AudioSource { get; private set; } = null!;
    /// <summary>Set by the host: the remote player this playback speaks for.</summary>
    public string? PlayerName { get; set; }
    /// <summary>1 unless the host sets it.</summary>
    public float TargetVolume { get; set; } = 1;

    /// <summary>Adds what playback needs when it is missing, the filter after the AudioSource.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        var source = GetComponent<AudioSource>();
        AudioSource = source != null ? source : gameObject.AddComponent<AudioSource>();
        if (GetComponent<SamplePlaybackComponent>() == null) gameObject.AddComponent<SamplePlaybackComponent>();
    }
}

public sealed class SamplePlaybackComponent : MonoBehaviour
{
    private readonly Queue<float> queue = new();

    /// <summary>Host side: queues mono voice samples (48 kHz) for this speaker.</summary>
    public void Enqueue(float[] monoSamples)
    {
        lock (queue) foreach (var sample in monoSamples) queue.Enqueue(sample);
    }

    /// <summary>Multiplies each frame by the next voice sample (the same on every channel);
    /// silence once the queue runs dry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAudioFilterRead(float[] data, int channels)
    {
        lock (queue)
            for (int frame = 0; frame + channels <= data.Length; frame += channels)
            {
                float voice = queue.Count > 0 ? queue.Dequeue() : 0f;
                for (int channel = 0; channel < channels; channel++) data[frame + channel] *= voice;
            }
    }
}

// Stand-in for Dissonance's microphone capture and transmit pipeline: reads the Unity Microphone
// device DissonanceComms names, hands the raw samples to subscribers, and sends each frame
// through preprocessing (WebRtcPreprocessingPipeline, whose members Clear Voice patches by name)
// and the Opus encoder to the network.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance.Audio.Codecs.Opus;
using Dissonance.Config;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance.Audio.Capture;

public interface IMicrophoneSubscriber
{
    void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
    void Reset();
}

public interface IMicrophoneCapture
{
    bool IsRecording { get; }
    string? Device { get; }
    void Subscribe(IMicrophoneSubscriber listener);
    bool Unsubscribe(IMicrophoneSubscriber listener);
}

internal sealed class BasicMicrophoneCapture(Action<ArraySegment<byte>> send) : IMicrophoneCapture, IDisposable
{
    private const int SampleRate = OpusEncoder.SampleRate;
    private readonly List<IMicrophoneSubscriber> subscribers = new();
    private AudioClip? clip;
    private int readPosition;
    private TransmitPipeline? pipeline;

    public bool IsRecording => clip != null && Microphone.IsRecording(Device);
    public string? Device { get; private set; }

    public void Subscribe(IMicrophoneSubscriber listener) { lock (subscribers) subscribers.Add(listener); }
    public bool Unsubscribe(IMicrophoneSubscriber listener) { lock (subscribers) return subscribers.Remove(listener); }

    /// <summary>Opens the named device (null or empty: the first one) with a new pipeline, so
    /// the current VoiceSettings apply; subscribers are reset as their stream starts over.</summary>
    internal void Restart(string? name)
    {
        Stop();
        var devices = Microphone.devices;
        Device = !string.IsNullOrEmpty(name) ? name : devices.Length > 0 ? devices[0] : null;
        foreach (var subscriber in Snapshot()) subscriber.Reset();
        if (Device == null) return;
        // A device that isn't present gives no clip: not recording until the next restart.
        clip = Microphone.Start(Device, true, 1, SampleRate);
        if (clip == null) return;
        readPosition = Math.Max(0, Microphone.GetPosition(Device));
        pipeline = new TransmitPipeline(send);
    }

    /// <summary>Reads what the device recorded since the last call; the clip is a looping ring
    /// and GetData wraps at its end.</summary>
    internal void Update()
    {
        if (clip == null || !Microphone.IsRecording(Device) || clip.samples <= 0) return;
        int position = Microphone.GetPosition(Device);
        int available = (position - readPosition + clip.samples) % clip.samples;
        // Unity microphone clips are mono.
        var samples = new float[available];
        if (available == 0 || !clip.GetData(samples, readPosition)) return;
        readPosition = position;
        var format = new WaveFormat(clip.frequency, 1);
        foreach (var subscriber in Snapshot()) subscriber.ReceiveMicrophoneData(new ArraySegment<float>(samples), format);
        pipeline?.Push(samples);
    }

    private IMicrophoneSubscriber[] Snapshot() { lock (subscribers) return subscribers.ToArray(); }

    private void Stop()
    {
        if (clip != null && Microphone.IsRecording(Device)) Microphone.End(Device);
        clip = null;
        pipeline?.Dispose();
        pipeline = null;
    }

    public void Dispose() => Stop();
}

/// <summary>Collects samples into frames of the configured size, preprocesses each in place,
/// encodes it and sends the packet.</summary>
internal sealed class TransmitPipeline : IDisposable
{
    private readonly WebRtcPreprocessingPipeline preprocessing;
    private readonly OpusEncoder encoder;
    private readonly Action<ArraySegment<byte>> send;
    private readonly float[] frame;
    // 4000 bytes is libopus's recommended packet buffer; Clear Voice caps its use at 900.
    private readonly byte[] encoded = new byte[4000];
    private int filled;

    internal TransmitPipeline(Action<ArraySegment<byte>> send)
    {
        var settings = VoiceSettings.Instance;
        preprocessing = new WebRtcPreprocessingPipeline(settings);
        encoder = new OpusEncoder(settings.Quality, settings.FrameSize, settings.ForwardErrorCorrection);
        frame = new float[encoder.FrameSize];
        this.send = send;
    }

    internal void Push(float[] samples)
    {
        foreach (var sample in samples)
        {
            frame[filled++] = sample;
            if (filled < frame.Length) continue;
            filled = 0;
            preprocessing.Process(frame);
            int length = encoder.Encode(new ArraySegment<float>(frame), new ArraySegment<byte>(encoded));
            send(new ArraySegment<byte>(encoded, 0, length));
        }
    }

    public void Dispose() => encoder.Dispose();
}

/// <summary>The preprocessing stages run on each frame in place: background sound removal, then
/// noise suppression and voice detection.</summary>
public sealed class WebRtcPreprocessingPipeline
{
    private const int SampleRate = OpusEncoder.SampleRate;
    private readonly WebRtcPreprocessor webRtc;
    private readonly RnnoisePreprocessor? rnnoise;

    public WebRtcPreprocessingPipeline(VoiceSettings settings)
    {
        webRtc = new WebRtcPreprocessor(settings.DenoiseAmount, settings.AecSuppressionAmount, settings.AecmRoutingMode);
        if (settings.BackgroundSoundRemovalEnabled)
        {
            rnnoise = new RnnoisePreprocessor();
            rnnoise.Reset();
        }
    }

    /// <summary>Whether the last frame held voice.</summary>
    public bool VoiceDetected { get; private set; }

    public void Process(float[] frame)
    {
        rnnoise?.Process(SampleRate, frame, frame);
        VoiceDetected = webRtc.Process(SampleRate, frame, frame, 0, false);
    }

    /// <summary>A noise gate: a frame whose level is under the gate threshold is attenuated by
    /// the suppression level; an undefined level (e.g. -1) turns suppression off. No far-end
    /// signal reaches this stand-in, so the echo levels are only kept.</summary>
    public sealed class WebRtcPreprocessor(NoiseSuppressionLevels denoise, AecSuppressionLevels echo, AecmRoutingMode routing)
    {
        // About -34 dBFS, under which a frame counts as noise.
        private const float GateRms = 0.02f;
        public (AecSuppressionLevels Suppression, AecmRoutingMode Routing) Echo { get; } = (echo, routing);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Process(int sampleRate, float[] input, float[] output, int estimatedStreamDelay, bool isOutputMuted)
        {
            double power = 0;
            foreach (var sample in input) power += sample * sample;
            bool voice = input.Length > 0 && Math.Sqrt(power / input.Length) >= GateRms;
            float gain = voice ? 1f : denoise switch
            {
                NoiseSuppressionLevels.Low => 0.5f,
                NoiseSuppressionLevels.Moderate => 0.25f,
                NoiseSuppressionLevels.High => 0.1f,
                NoiseSuppressionLevels.VeryHigh => 0.03f,
                _ => 1f,
            };
            for (int i = 0; i < input.Length; i++) output[i] = input[i] * gain;
            return voice;
        }
    }

    /// <summary>Background sound removal as a downward expander: samples under the envelope
    /// threshold are scaled down in proportion, so quiet background fades while speech passes.</summary>
    public sealed class RnnoisePreprocessor
    {
        private const float Threshold = 0.05f;
        // Envelope release per sample (about 10 ms at 48 kHz).
        private const float Release = 0.998f;
        private float envelope;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Process(int sampleRate, float[] input, float[] output)
        {
            for (int i = 0; i < input.Length; i++)
            {
                envelope = Math.Max(Math.Abs(input[i]), envelope * Release);
                output[i] = input[i] * Math.Min(1f, envelope / Threshold);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset() => envelope = 0;
    }
}

/*
 * Turns microphone audio into a smoothed 0–1 level for display. Samples arrive either from a
 * Dissonance capture attached with SetCapture, or from a Unity Microphone preview that Update runs
 * when no capture is recording and a preview is requested. ReceiveMicrophoneData computes a target
 * level for each buffer. Update, called with the frame time, eases the shown level toward that
 * target, and drops it to zero once samples are a quarter second old. The preview is read from
 * Unity's looping clip in 50 ms steps, and a failed device is not retried until the request or the
 * preview state changes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace LethalVoiceRouter;

internal sealed class MicrophoneLevelMeter : IMicrophoneSubscriber, IDisposable
{
    /// <summary>
    /// The preview clip loops over one second, so Microphone positions wrap at the clip's sample
    /// count.
    /// </summary>
    private const int PreviewDurationSeconds = 1;
    private const int PreviewReadIntervalMilliseconds = 50;
    /// <summary>
    /// At most 2400 frames are read per step, which is 50 ms at 48 kHz; older unread audio is
    /// skipped.
    /// </summary>
    private const int PreviewMaximumFrames = 2400;

    private IMicrophoneCapture? capture;
    private AudioClip? previewClip;
    private string? previewDevice;
    /// <summary>
    /// previewAttempted and attemptedPreviewDevice remember the last device tried, so a failed
    /// start is not repeated every frame for the same request.
    /// </summary>
    private string? attemptedPreviewDevice;
    private bool previewAttempted;
    private bool previewFailed;
    private int previewReadPosition;
    private int previewSampleRate;
    private int previewChannels;
    private long previewStartedAt;
    private long nextPreviewReadAt;
    /// <summary>
    /// targetLevel, level and lastSampleAt are accessed only through Volatile or Interlocked, so
    /// values written by ReceiveMicrophoneData stay visible to Update even if the two run on
    /// different threads.
    /// </summary>
    private float targetLevel;
    private float level;
    private long lastSampleAt;

    internal float Level => Volatile.Read(ref level);
    /// <summary>
    /// Recording counts from either source. Device prefers the capture's device and returns an
    /// empty string when nothing is recording.
    /// </summary>
    internal bool IsRecording => capture?.IsRecording == true || IsPreviewRecording;
    internal bool PreviewFailed => previewFailed;
    internal string Device => capture?.IsRecording == true ? capture.Device ?? "" : IsPreviewRecording ? previewDevice ?? "" : "";

    /// <summary>
    /// True only while a preview clip exists and Unity still reports that device as recording; any
    /// exception reads as not recording.
    /// </summary>
    private bool IsPreviewRecording
    {
        get
        {
            if (previewClip == null)
            {
                return false;
            }

            try
            {
                return Microphone.IsRecording(previewDevice);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A call with the same instance returns early, so the subscription is not dropped and
    /// re-added. On a change, the old capture is unsubscribed before the level resets, and only
    /// then is the new one subscribed.
    /// </summary>
    internal void SetCapture(IMicrophoneCapture? next)
    {
        if (ReferenceEquals(capture, next))
        {
            return;
        }

        capture?.Unsubscribe(this);
        capture = next;
        Reset();
        capture?.Subscribe(this);
    }

    public void Reset()
    {
        Volatile.Write(ref targetLevel, 0);
        Interlocked.Exchange(ref lastSampleAt, 0L);
        Volatile.Write(ref level, 0);
    }

    public void ReceiveMicrophoneData(ArraySegment<float> samples, WaveFormat format)
    {
        var buffer = samples.Array;
        if (buffer == null || samples.Count == 0)
        {
            return;
        }

        // Takes the RMS of the buffer, converts it to decibels, and maps -60..0 dB linearly onto
        // 0..1. For example, RMS 0.1 gives -20 dB and a target of 40/60 ≈ 0.67; silence uses -80
        // dB, which clamps to 0.
        double power = 0;
        var end = samples.Offset + samples.Count;
        for (var index = samples.Offset; index < end; index++)
        {
            var sample = buffer[index];
            power += sample * sample;
        }

        var rms = (float)Math.Sqrt(power / samples.Count);
        var db = rms > 0 ? 20f * (float)Math.Log10(rms) : -80f;
        Volatile.Write(ref targetLevel, Math.Clamp((db + 60f) / 60f, 0f, 1f));
        // The timestamp records when samples last arrived; Update ignores targetLevel once it is
        // more than a quarter second old.
        Interlocked.Exchange(ref lastSampleAt, Stopwatch.GetTimestamp());
    }

    internal void Update(
        float deltaTime,
        bool previewEnabled = false,
        string? requestedPreviewDevice = null,
        bool microphoneNetworkActive = false)
    {
        // While a capture records, preview state is dropped without calling Microphone.End. With
        // neither a capture nor a preview, the device is ended only when microphoneNetworkActive
        // is false.
        var captureRecording = capture?.IsRecording == true;
        if (captureRecording)
        {
            StopPreview(false);
        }
        else if (previewEnabled)
        {
            UpdatePreview(requestedPreviewDevice);
        }
        else
        {
            StopPreview(!microphoneNetworkActive);
        }

        var sampledAt = Interlocked.Read(ref lastSampleAt);
        var fresh = sampledAt != 0 && Stopwatch.GetTimestamp() - sampledAt < Stopwatch.Frequency / 4;
        var target = (captureRecording || IsPreviewRecording) && fresh ? Volatile.Read(ref targetLevel) : 0f;
        var current = Volatile.Read(ref level);
        // The level rises with a 0.05 s time constant and falls with 0.18 s. At deltaTime 0.016
        // the coefficient is about 0.27 when rising and about 0.085 when falling, so each frame
        // closes that share of the gap to the target; a negative deltaTime counts as zero.
        var attack = target > current ? 0.05f : 0.18f;
        var coefficient = 1f - (float)Math.Exp(-Math.Max(0f, deltaTime) / attack);
        Volatile.Write(ref level, current + (target - current) * coefficient);
    }

    internal void ResetPreview(bool microphoneNetworkActive = false)
    {
        StopPreview(!microphoneNetworkActive);
    }

    private void UpdatePreview(string? requestedDevice)
    {
        // A different requested device ends the current preview before a new one starts.
        if (previewClip != null && !string.Equals(previewDevice, requestedDevice, StringComparison.Ordinal))
        {
            StopPreview();
        }

        if (previewClip == null)
        {
            if (previewAttempted
                && string.Equals(attemptedPreviewDevice, requestedDevice, StringComparison.Ordinal))
            {
                return;
            }

            StartPreview(requestedDevice);
            if (previewClip == null) return;
        }
        var now = Stopwatch.GetTimestamp();
        if (!IsPreviewRecording)
        {
            // A clip that has not started recording within one second is marked failed. Passing
            // false for resetAttempt keeps the attempt remembered, so UpdatePreview does not retry
            // it.
            if (now - previewStartedAt > Stopwatch.Frequency)
            {
                previewFailed = true;
                StopPreview(true, false);
            }
            return;
        }
        if (now < nextPreviewReadAt)
        {
            return;
        }

        // Reads are throttled to one every PreviewReadIntervalMilliseconds.
        nextPreviewReadAt = now + Stopwatch.Frequency * PreviewReadIntervalMilliseconds / 1000;
        int position;
        try
        {
            position = Microphone.GetPosition(previewDevice);
        }
        catch
        {
            previewFailed = true;
            StopPreview(true, false);
            return;
        }
        if (previewClip.samples <= 0 || position < 0)
        {
            return;
        }

        position %= previewClip.samples;
        // The count of available frames allows for wrap-around. For example, with 48000 samples,
        // read position 47000 and position 1000, 2000 frames are available: 1000 are read from the
        // end of the clip and 1000 from the start.
        var availableFrames = position >= previewReadPosition
            ? position - previewReadPosition
            : previewClip.samples - previewReadPosition + position;
        if (availableFrames <= 0)
        {
            return;
        }

        var frames = Math.Min(availableFrames, PreviewMaximumFrames);
        // When more than PreviewMaximumFrames are waiting, only the newest frames ending at
        // position are read.
        var readPosition = availableFrames > frames
            ? (position - frames + previewClip.samples) % previewClip.samples
            : previewReadPosition;
        var firstFrames = Math.Min(frames, previewClip.samples - readPosition);
        var buffer = new float[frames * previewChannels];
        var firstBuffer = firstFrames == frames ? buffer : new float[firstFrames * previewChannels];
        // If either GetData call fails, the read position is not advanced, so the same span is
        // tried again on the next step.
        if (!previewClip.GetData(firstBuffer, readPosition)) return;
        if (firstFrames != frames)
        {
            Array.Copy(firstBuffer, 0, buffer, 0, firstBuffer.Length);
            var secondBuffer = new float[(frames - firstFrames) * previewChannels];
            if (!previewClip.GetData(secondBuffer, 0)) return;
            Array.Copy(secondBuffer, 0, buffer, firstBuffer.Length, secondBuffer.Length);
        }

        previewReadPosition = position;
        ReceiveMicrophoneData(new ArraySegment<float>(buffer), new WaveFormat(previewSampleRate, previewChannels));
    }

    private void StartPreview(string? device)
    {
        previewAttempted = true;
        attemptedPreviewDevice = device;
        previewDevice = device;
        previewFailed = false;
        try
        {
            var sampleRate = 48_000;
            // Unity reports 0 for both limits when a device supports any rate, so 48 kHz is
            // clamped only to real limits.
            Microphone.GetDeviceCaps(device, out var min, out var max);
            if (min != 0 && max != 0)
            {
                sampleRate = UnityEngine.Mathf.Clamp(sampleRate, min, max);
            }

            previewClip = Microphone.Start(device, true, PreviewDurationSeconds, sampleRate);
            if (previewClip == null)
            {
                previewFailed = true;
                previewDevice = null;
                return;
            }
            previewSampleRate = previewClip.frequency;
            previewChannels = Math.Max(1, previewClip.channels);
            // Reading starts at the device's current position, so audio already in the clip is not
            // measured.
            previewReadPosition = Math.Max(0, Microphone.GetPosition(device)) % previewClip.samples;
            previewStartedAt = Stopwatch.GetTimestamp();
            nextPreviewReadAt = previewStartedAt;
        }
        catch
        {
            previewClip = null;
            previewDevice = null;
            previewFailed = true;
        }
    }

    /// <summary>
    /// endDevice decides whether Microphone.End is called. Passing false for resetAttempt keeps
    /// previewFailed and the attempted device, so a failed start stays suppressed.
    /// </summary>
    private void StopPreview(bool endDevice = true, bool resetAttempt = true)
    {
        var hadPreview = previewClip != null;
        if (previewClip != null && endDevice)
        {
            try
            {
                if (Microphone.IsRecording(previewDevice)) Microphone.End(previewDevice);
            }
            catch
            {
            }
        }
        previewClip = null;
        previewDevice = null;
        previewReadPosition = 0;
        previewStartedAt = 0L;
        nextPreviewReadAt = 0L;
        if (resetAttempt)
        {
            attemptedPreviewDevice = null;
            previewAttempted = false;
            previewFailed = false;
        }
        // Only a preview's own level is dropped; a capture feeding the meter keeps its samples.
        if (!hadPreview) return;
        Volatile.Write(ref targetLevel, 0);
        Interlocked.Exchange(ref lastSampleAt, 0L);
    }

    public void Dispose()
    {
        Dispose(false);
    }

    /// <summary>
    /// Detaches the capture first, then stops the preview. The preview device is ended unless
    /// microphoneNetworkActive is true, and the parameterless Dispose passes false for it.
    /// </summary>
    internal void Dispose(bool microphoneNetworkActive)
    {
        SetCapture(null);
        StopPreview(!microphoneNetworkActive);
    }
}

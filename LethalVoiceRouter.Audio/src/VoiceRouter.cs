/*
 * Routes captured voice audio into per-session queues that a render thread mixes. VoiceRouter
 * keeps the registered VoiceStreams under its lock and gives each unmuted stream a CaptureTarget
 * in the current RoutingSession; starting or retiring a session reassigns or clears these targets.
 * On the audio thread, VoiceStream.Process writes into its target's queue, while
 * RoutingSession.Render or Mix sums every active queue under RenderGate. CaptureTarget packs a
 * retired bit and a count of writers in progress into one integer, so retiring can wait out
 * writers before resetting the queue.
 */
using System.Threading;

namespace LethalVoiceRouter.Audio;

public sealed class VoiceStream : System.IDisposable
{
    private readonly VoiceRouter router;
    private CaptureTarget? target;
    private int disposed;
    private int muted;
    private float pan;
    private float gain = 1f;

    internal VoiceStream(VoiceRouter router)
    {
        this.router = router;
    }

    internal CaptureTarget? Target
    {
        get { return Volatile.Read(ref target); }
        set { Volatile.Write(ref target, value); }
    }

    public float Gain
    {
        get { return Volatile.Read(ref gain); }
        set { Volatile.Write(ref gain, value); }
    }

    public float Pan
    {
        get { return Volatile.Read(ref pan); }
        // Non-finite pan becomes centre; other values are clamped to [-1, 1].
        set { Volatile.Write(ref pan, float.IsNaN(value) || float.IsInfinity(value) ? 0f : System.Math.Clamp(value, -1f, 1f)); }
    }

    public bool Muted
    {
        get { return Volatile.Read(ref muted) != 0; }
        set
        {
            // Refreshes when the flag actually changes. It also refreshes on unmute when
            // DiscardBufferedAudio retired the target, so that target gets reactivated with an
            // emptied queue.
            if (Interlocked.Exchange(ref muted, value ? 1 : 0) != (value ? 1 : 0) || (!value && (Target?.IsRetired ?? false)))
            {
                router.RefreshSource(this);
            }
        }
    }

    public void DiscardBufferedAudio()
    {
        // Only marks the target retired, so later writes fail and mixing skips it. The queue is
        // emptied later, when the target is reactivated or retired.
        Target?.Discard();
    }

    public void Process(float[] data, int channels)
    {
        // When the router is off or the stream is disposed, the data is left as it is.
        if (!router.Enabled || Volatile.Read(ref disposed) != 0)
        {
            return;
        }

        CaptureTarget? target = Target;
        // Pan is applied only to mono input; multichannel audio keeps its own layout. Gain is the
        // stream gain times the router volume.
        bool routed = !Muted && target != null && target.IsActive &&
            target.TryWrite(data, channels, Gain * router.Volume, channels == 1 ? Pan : 0f);
        // The buffer is zeroed when the audio went to the queue or when fallback is off. Otherwise
        // it is left for the game's own output.
        if (routed || !router.FallbackToGameOutput)
        {
            System.Array.Clear(data, 0, data.Length);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            router.UnregisterSource(this);
        }
    }
}

internal sealed class CaptureTarget
{
    private const int RetiredFlag = 1;
    private readonly RoutingSession session;
    /// <summary>
    /// Bit 0 is the retired flag, and the higher bits count writers inside TryWrite in steps of 2.
    /// For example, 5 means retired with two writers still running.
    /// </summary>
    private int state;

    public CaptureTarget(RoutingSession session, int capacityFrames)
    {
        this.session = session;
        Queue = new StereoFrameQueue(capacityFrames);
    }

    public RoutingSession Session => session;
    public StereoFrameQueue Queue { get; }
    public bool IsActive => (Volatile.Read(ref state) & RetiredFlag) == 0 && session.IsActive;
    public bool IsRetired => (Volatile.Read(ref state) & RetiredFlag) != 0;

    public bool TryWrite(float[] data, int channels, float gain, float pan)
    {
        // Entering fails once the target is retired, so no new writer can start after MarkRetired.
        if (!TryEnterWriter())
        {
            return false;
        }

        try
        {
            return session.IsActive && Queue.TryWrite(data, channels, gain, pan);
        }
        finally
        {
            // Leaves the writer count even if the write throws, so WaitForWriters does not spin
            // forever.
            Interlocked.Add(ref state, -2);
        }
    }

    public void Discard()
    {
        // Unlike Retire, this neither waits for writers nor resets the queue.
        MarkRetired();
    }

    public void Retire()
    {
        // Holding RenderGate keeps a mix from reading the queue while it is being reset.
        lock (session.RenderGate)
        {
            MarkRetired();
            WaitForWriters();
            Queue.Reset();
        }
    }

    public void Reactivate()
    {
        lock (session.RenderGate)
        {
            if (!session.IsActive)
            {
                return;
            }

            // Retires first so writers drain and the queue empties, then clears the state to
            // accept writers again. On an inactive session the target is left as it is.
            MarkRetired();
            WaitForWriters();
            Queue.Reset();
            Volatile.Write(ref state, 0);
        }
    }

    private bool TryEnterWriter()
    {
        while (true)
        {
            int current = Volatile.Read(ref state);
            if ((current & RetiredFlag) != 0)
            {
                return false;
            }

            // Compare-exchange keeps a concurrent MarkRetired from slipping in between the check
            // and the increment. On contention, the loop retries.
            if (Interlocked.CompareExchange(ref state, current + 2, current) == current)
            {
                return true;
            }
        }
    }

    private void MarkRetired()
    {
        // Loops until the bit is set, by this call or by another one.
        int current;
        do
        {
            current = Volatile.Read(ref state);
        }
        while ((current & RetiredFlag) == 0 && Interlocked.CompareExchange(ref state, current | RetiredFlag, current) != current);
    }

    private void WaitForWriters()
    {
        var wait = new SpinWait();
        // Spins until the writer count (every bit except the retired one) drops to zero.
        while ((Volatile.Read(ref state) & ~RetiredFlag) != 0)
        {
            wait.SpinOnce();
        }
    }
}

public sealed class RoutingSession
{
    private readonly int maximumQueuedFrames;
    internal readonly object RenderGate = new();
    /// <summary>
    /// Copy-on-write: add and remove publish a new array, so the mixer enumerates a snapshot
    /// without taking the router lock.
    /// </summary>
    private CaptureTarget[] sources = System.Array.Empty<CaptureTarget>();
    private int active = 1;

    internal RoutingSession(int sampleRate, int maximumQueuedMilliseconds)
    {
        SampleRate = sampleRate;
        // For example, 48000 Hz and 100 ms give 4800 frames.
        maximumQueuedFrames = sampleRate * maximumQueuedMilliseconds / 1000;
    }

    public int SampleRate { get; }
    public bool IsActive => Volatile.Read(ref active) != 0;
    public long DroppedFrames => System.Linq.Enumerable.Sum(Volatile.Read(ref sources), source => source.Queue.DroppedFrames);

    internal CaptureTarget AddSource()
    {
        // Each queue holds half a second of frames, with a floor of 4096. So 48000 Hz gives 24000
        // frames, and 8000 Hz gives 4096.
        var target = new CaptureTarget(this, System.Math.Max(SampleRate / 2, 4096));
        CaptureTarget[] current = Volatile.Read(ref sources);
        var replacement = new CaptureTarget[current.Length + 1];
        System.Array.Copy(current, replacement, current.Length);
        replacement[current.Length] = target;
        Volatile.Write(ref sources, replacement);
        return target;
    }

    internal void RemoveSource(CaptureTarget source)
    {
        CaptureTarget[] current = Volatile.Read(ref sources);
        int index = System.Array.IndexOf(current, source);
        if (index < 0)
        {
            return;
        }

        var replacement = new CaptureTarget[current.Length - 1];
        System.Array.Copy(current, 0, replacement, 0, index);
        System.Array.Copy(current, index + 1, replacement, index, current.Length - index - 1);
        Volatile.Write(ref sources, replacement);
    }

    public void Mix(float[] destination, int frames)
    {
        lock (RenderGate)
        {
            MixFrames(destination, frames);
        }
    }

    internal void Render(float[] destination, int frames, System.Action<float[], int> write)
    {
        lock (RenderGate)
        {
            MixFrames(destination, frames);
            // The write callback runs inside the same lock and only while active, so Retire cannot
            // complete between mixing and writing.
            if (IsActive)
            {
                write(destination, frames);
            }
        }
    }

    private void MixFrames(float[] destination, int frames)
    {
        if (frames < 0 || frames > destination.Length / 2)
        {
            throw new System.ArgumentOutOfRangeException(nameof(frames));
        }

        int samples = frames * 2;
        // Cleared first because MixInto adds. An inactive session yields silence.
        System.Array.Clear(destination, 0, samples);
        if (!IsActive)
        {
            return;
        }

        foreach (CaptureTarget source in Volatile.Read(ref sources))
        {
            if (source.IsActive)
            {
                source.Queue.MixInto(destination, frames, maximumQueuedFrames);
            }
        }

        for (int sample = 0; sample < samples; sample++)
        {
            // Summed voices can exceed full scale, so each sample is clamped to [-1, 1].
            destination[sample] = System.Math.Clamp(destination[sample], -1f, 1f);
        }
    }

    public void Retire()
    {
        // Taking RenderGate waits for any render in progress, so no write happens after Retire
        // returns.
        lock (RenderGate)
        {
            Volatile.Write(ref active, 0);
        }
    }
}

public sealed class VoiceRouter
{
    private readonly object gate = new();
    private readonly System.Collections.Generic.List<VoiceStream> streams = new();
    private int enabled = 1;
    private int fallbackToGameOutput = 1;
    private float volume = 1f;
    private RoutingSession? currentSession;

    public bool Enabled
    {
        get { return Volatile.Read(ref enabled) != 0; }
        set
        {
            // Disabling also retires the session; enabling does not start one.
            Volatile.Write(ref enabled, value ? 1 : 0);
            if (!value)
            {
                RetireCurrentSession();
            }
        }
    }

    public bool FallbackToGameOutput
    {
        get { return Volatile.Read(ref fallbackToGameOutput) != 0; }
        set { Volatile.Write(ref fallbackToGameOutput, value ? 1 : 0); }
    }

    public float Volume
    {
        get { return Volatile.Read(ref volume); }
        // Volume ranges from 0 to 2, and a non-finite value becomes 0.
        set { Volatile.Write(ref volume, float.IsNaN(value) || float.IsInfinity(value) ? 0f : System.Math.Clamp(value, 0f, 2f)); }
    }

    public int SourceCount { get { lock (gate) { return streams.Count; } } }

    public VoiceStream RegisterSource()
    {
        lock (gate)
        {
            var stream = new VoiceStream(this);
            streams.Add(stream);
            if (currentSession != null && !stream.Muted)
            {
                stream.Target = currentSession.AddSource();
            }
            return stream;
        }
    }

    internal void UnregisterSource(VoiceStream stream)
    {
        lock (gate)
        {
            CaptureTarget? target = stream.Target;
            // The target is retired before it is dropped, so writers in progress have finished and
            // its queue is reset.
            target?.Retire();
            stream.Target = null;
            streams.Remove(stream);
            if (target != null)
            {
                currentSession?.RemoveSource(target);
            }
        }
    }

    internal void RefreshSource(VoiceStream stream)
    {
        lock (gate)
        {
            // Streams that are already unregistered are ignored, which covers a Muted change
            // arriving after Dispose.
            if (!streams.Contains(stream))
            {
                return;
            }

            CaptureTarget? target = stream.Target;
            RoutingSession? session = currentSession;
            if (session == null)
            {
                target?.Retire();
                stream.Target = null;
            }
            else if (stream.Muted)
            {
                // A muted stream keeps its retired target when it belongs to the current session,
                // so unmuting reactivates it instead of adding a new queue.
                target?.Retire();
                if (target != null && target.Session != session)
                {
                    stream.Target = null;
                }
            }
            else if (target == null || target.Session != session)
            {
                // A missing target, or one from an older session, is replaced by a new queue in
                // the current session.
                target?.Retire();
                stream.Target = session.AddSource();
            }
            else if (target.IsRetired)
            {
                target.Reactivate();
            }
        }
    }

    public RoutingSession BeginSession(int sampleRate, int maximumQueuedMilliseconds = 100)
    {
        // Accepts 8000 to 192000 Hz and 20 to 500 ms of queued audio.
        if (sampleRate < 8000 || sampleRate > 192000)
        {
            throw new System.ArgumentOutOfRangeException(nameof(sampleRate));
        }
        if (maximumQueuedMilliseconds < 20 || maximumQueuedMilliseconds > 500)
        {
            throw new System.ArgumentOutOfRangeException(nameof(maximumQueuedMilliseconds));
        }

        lock (gate)
        {
            // The old session is retired before the new one is built, so no stream feeds two live
            // sessions.
            RetireCurrentSession();
            var session = new RoutingSession(sampleRate, maximumQueuedMilliseconds);
            foreach (VoiceStream stream in streams)
            {
                stream.Target = stream.Muted ? null : session.AddSource();
            }
            currentSession = session;
            return session;
        }
    }

    public void RetireCurrentSession()
    {
        lock (gate)
        {
            // Targets are only dropped, not retired one by one. The session's inactive flag
            // already stops their writes and their mixing.
            currentSession?.Retire();
            currentSession = null;
            foreach (VoiceStream stream in streams)
            {
                stream.Target = null;
            }
        }
    }

    public void EndSession(RoutingSession session)
    {
        lock (gate)
        {
            session.Retire();
            // Retiring a session that is no longer current leaves the current one alone.
            if (ReferenceEquals(currentSession, session))
            {
                RetireCurrentSession();
            }
        }
    }
}

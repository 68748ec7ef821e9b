/*
 * Opens a shared-mode WASAPI render stream of 32-bit float stereo on a selected device and copies
 * caller frames into its buffer. The constructor enters a COM apartment, opens and activates the
 * device, initializes the client with the requested rate and latency, and obtains the render
 * client. If any step fails, it releases everything obtained so far. AvailableFrames reports free
 * space in the device buffer, Write copies frames into it, and Start begins playback once. Dispose
 * stops a started stream and releases the interfaces in reverse order.
 */
using System;
using System.Runtime.InteropServices;

namespace LethalVoiceRouter.Audio;

public sealed class WasapiOutput : IDisposable
{
    private const int DeviceActivate = 3;
    private const uint ClsCtxAll = 23;
    private const int WaveFormatIeeeFloat = 3;
    private const int ClientModeShared = 0;
    private const uint StreamFlags = 0x88000000;
    /// <summary>
    /// Slot numbers for methods fetched through CoreAudioNative.Method on the client and render
    /// client.
    /// </summary>
    private const int MethodInitialize = 3;
    private const int MethodBufferSize = 4;
    private const int MethodCurrentPadding = 6;
    private const int MethodStart = 10;
    private const int MethodStop = 11;
    private const int MethodService = 14;
    private const int RendererGetBuffer = 3;
    private const int RendererReleaseBuffer = 4;
    private const uint BufferSilent = 2;

    private readonly ComApartment apartment;
    private IntPtr device;
    private IntPtr client;
    private IntPtr renderer;
    private readonly CoreAudioNative.CountDelegate padding;
    private readonly CoreAudioNative.BufferDelegate getBuffer;
    private readonly CoreAudioNative.ReleaseBufferDelegate releaseBuffer;
    private readonly CoreAudioNative.CommandDelegate stop;
    private bool started;
    private bool disposed;

    public WasapiOutput(string? selection, int sampleRate, int latencyMilliseconds)
    {
        if (sampleRate < 8000 || sampleRate > 192000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }
        // Latency is limited to 20 to 200 ms.
        if (latencyMilliseconds < 20 || latencyMilliseconds > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(latencyMilliseconds));
        }

        apartment = new ComApartment();
        try
        {
            device = AudioDevices.Open(selection);
            Device = AudioDevices.Describe(device);
            CoreAudioNative.Check(CoreAudioNative.Method<CoreAudioNative.ActivateDelegate>(device, DeviceActivate)
                .Invoke(device, in CoreAudioNative.AudioClientInterface, ClsCtxAll, IntPtr.Zero, out client));

            // Stereo float makes 8-byte frames (2 channels × 4 bytes), so bytes per second is rate
            // × 8. For example, 48000 Hz gives 384000.
            var format = new CoreAudioNative.WaveFormat
            {
                FormatTag = WaveFormatIeeeFloat,
                Channels = 2,
                SamplesPerSecond = (uint)sampleRate,
                AverageBytesPerSecond = (uint)(sampleRate * 8),
                BlockAlign = 8,
                BitsPerSample = 32
            };
            // Buffer duration is passed in 100-ns units, so 50 ms becomes 500000.
            CoreAudioNative.Check(CoreAudioNative.Method<CoreAudioNative.InitializeDelegate>(client, MethodInitialize)
                .Invoke(client, ClientModeShared, StreamFlags, latencyMilliseconds * 10000L, 0, in format, IntPtr.Zero));

            uint frames;
            CoreAudioNative.Check(CoreAudioNative.Method<CoreAudioNative.CountDelegate>(client, MethodBufferSize)
                .Invoke(client, out frames));
            // The buffer size is read back from the client rather than derived from the requested
            // latency.
            BufferFrames = checked((int)frames);
            CoreAudioNative.Check(CoreAudioNative.Method<CoreAudioNative.ServiceDelegate>(client, MethodService)
                .Invoke(client, in CoreAudioNative.RenderClientInterface, out renderer));

            // Delegates used on every write, and for stopping, are resolved once and kept in
            // fields.
            padding = CoreAudioNative.Method<CoreAudioNative.CountDelegate>(client, MethodCurrentPadding);
            getBuffer = CoreAudioNative.Method<CoreAudioNative.BufferDelegate>(renderer, RendererGetBuffer);
            releaseBuffer = CoreAudioNative.Method<CoreAudioNative.ReleaseBufferDelegate>(renderer, RendererReleaseBuffer);
            stop = CoreAudioNative.Method<CoreAudioNative.CommandDelegate>(client, MethodStop);
        }
        catch
        {
            // Released in the reverse order they were obtained, before leaving the apartment.
            CoreAudioNative.Release(ref renderer);
            CoreAudioNative.Release(ref client);
            CoreAudioNative.Release(ref device);
            apartment.Dispose();
            throw;
        }
    }

    public AudioDevice Device { get; }
    public int BufferFrames { get; }
    public int AvailableFrames
    {
        get
        {
            ThrowIfDisposed();
            uint queued;
            CoreAudioNative.Check(padding(client, out queued));
            // Free frames are the buffer size minus the frames still queued for playback.
            return BufferFrames - checked((int)queued);
        }
    }

    public void Start()
    {
        ThrowIfDisposed();
        if (started)
        {
            return;
        }

        CoreAudioNative.Check(CoreAudioNative.Method<CoreAudioNative.CommandDelegate>(client, MethodStart).Invoke(client));
        started = true;
    }

    public void Write(float[] samples, int frames)
    {
        ThrowIfDisposed();
        // One write can be no larger than the samples array or the whole device buffer.
        if (frames < 0 || frames > samples.Length / 2 || frames > BufferFrames)
        {
            throw new ArgumentOutOfRangeException(nameof(frames));
        }
        if (frames == 0)
        {
            return;
        }

        IntPtr destination;
        CoreAudioNative.Check(getBuffer(renderer, checked((uint)frames), out destination));
        try
        {
            Marshal.Copy(samples, 0, destination, checked(frames * 2));
        }
        catch
        {
            // If the copy fails, the acquired buffer is still released, flagged silent. That
            // result is ignored so the copy's exception is the one thrown.
            releaseBuffer(renderer, checked((uint)frames), BufferSilent);
            throw;
        }
        // Flag 0 releases the buffer with the copied data.
        CoreAudioNative.Check(releaseBuffer(renderer, checked((uint)frames), 0));
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(WasapiOutput));
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Stop is called only on a started client, and its result is not checked, so release
        // always proceeds.
        if (started)
        {
            stop(client);
        }
        CoreAudioNative.Release(ref renderer);
        CoreAudioNative.Release(ref client);
        CoreAudioNative.Release(ref device);
        apartment.Dispose();
    }
}

using System;
using System.Linq;
using System.Threading;

namespace LethalVoiceRouter.Audio;

/// <summary>
/// Immutable snapshot of an output's state; replaced as a whole so readers on other threads never
/// see a half-updated status.
/// </summary>
public sealed record OutputStatus(bool Ready, bool Failed, string Message);

/// <summary>
/// Runs the separate voice output: a render thread that opens the chosen device, begins a routing
/// session and keeps the device fed from the session's mix, retrying after device errors.
/// </summary>
public sealed class OutputController : IDisposable
{
    private const int RetryMilliseconds = 1000;
    private readonly VoiceRouter router;
    private readonly object gate = new();
    private CancellationTokenSource? running;
    private Thread? thread;
    private AudioDevice[] devices = Array.Empty<AudioDevice>();
    private AudioDevice? defaultOutputDevice;
    private string? discoveryError;
    private OutputStatus status = new(false, false, "Preparing voice output");
    private bool disposed;

    public OutputController(VoiceRouter router)
    {
        this.router = router;
        RefreshDevices();
    }

    /// <summary>
    /// A new array whenever the discovered list changes, so callers can compare references.
    /// </summary>
    public AudioDevice[] Devices => Volatile.Read(ref devices);
    public AudioDevice? DefaultOutputDevice => Volatile.Read(ref defaultOutputDevice);
    public string? DiscoveryError => Volatile.Read(ref discoveryError);
    public OutputStatus Status => Volatile.Read(ref status);

    public void RefreshDevices()
    {
        string? error = null;
        AudioDevice[] found = Devices;
        AudioDevice? foundDefault = null;
        try { found = AudioDevices.List(); }
        catch (Exception exception) { error = AudioError.Describe(exception); }
        // The default is looked up on its own, so a missing default playback device is reported
        // while the list stays usable.
        try { foundDefault = AudioDevices.Resolve("default"); }
        catch (Exception exception) { error ??= AudioError.Describe(exception); }
        if (!found.Select(device => (device.Id, device.Name)).SequenceEqual(Devices.Select(device => (device.Id, device.Name))))
        {
            Volatile.Write(ref devices, found);
        }
        Volatile.Write(ref defaultOutputDevice, foundDefault);
        Volatile.Write(ref discoveryError, error);
    }

    /// <summary>
    /// Stops any running output and starts a new one with these settings; while the router is
    /// disabled no device is opened.
    /// </summary>
    public void Configure(string deviceId, int sampleRate, int latencyMilliseconds, int maximumQueueMilliseconds)
    {
        lock (gate)
        {
            StopThread();
            if (disposed) return;
            if (!router.Enabled)
            {
                Volatile.Write(ref status, new OutputStatus(false, false, "Voice separation disabled"));
                return;
            }

            Volatile.Write(ref status, new OutputStatus(false, false, "Preparing voice output"));
            var cancellation = new CancellationTokenSource();
            running = cancellation;
            thread = new Thread(() => Run(deviceId, sampleRate, latencyMilliseconds, maximumQueueMilliseconds, cancellation.Token))
            {
                IsBackground = true,
                Name = "LethalVoiceRouter output"
            };
            thread.Start();
        }
    }

    private void Run(string deviceId, int sampleRate, int latencyMilliseconds, int maximumQueueMilliseconds, CancellationToken cancellation)
    {
        // Half the buffer length between refills keeps the device fed without busy waiting.
        int wait = Math.Max(1, latencyMilliseconds / 2);
        // A disabled router has retired the session; nothing is reopened until Configure runs.
        while (!cancellation.IsCancellationRequested && router.Enabled)
        {
            RoutingSession? session = null;
            try
            {
                using var output = new WasapiOutput(deviceId, sampleRate, latencyMilliseconds);
                session = router.BeginSession(sampleRate, maximumQueueMilliseconds);
                var buffer = new float[output.BufferFrames * 2];
                output.Start();
                Volatile.Write(ref status, new OutputStatus(true, false, $"Voice output: {output.Device.Name}"));
                while (session.IsActive && !cancellation.WaitHandle.WaitOne(wait))
                {
                    session.Render(buffer, output.AvailableFrames, output.Write);
                }
            }
            catch (Exception exception)
            {
                Volatile.Write(ref status, new OutputStatus(false, true, AudioError.Describe(exception)));
                // A lost device usually changes the endpoint list, so the menu sees it at once.
                RefreshDevices();
            }
            finally
            {
                // Ending the session hands every voice back to the game output, or mutes it, as
                // the router's fallback setting says.
                if (session != null) router.EndSession(session);
            }
            cancellation.WaitHandle.WaitOne(RetryMilliseconds);
        }
    }

    private void StopThread()
    {
        running?.Cancel();
        thread?.Join();
        running?.Dispose();
        running = null;
        thread = null;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            StopThread();
            Volatile.Write(ref status, new OutputStatus(false, false, "Voice output stopped"));
        }
    }
}

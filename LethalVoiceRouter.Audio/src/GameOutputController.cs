using System;
using System.IO;
using System.Threading;

namespace LethalVoiceRouter.Audio;

/// <summary>
/// Routes this process's own sound through the per-application audio policy. The original policy
/// lives only in the backup file, so a run that never restored it is undone on the next start.
/// </summary>
public sealed class GameOutputController : IDisposable
{
    private const int RetryMilliseconds = 1000;
    private readonly uint processId;
    private readonly FileProcessAudioBackup backup;
    private readonly object gate = new();
    private readonly Timer retry;
    private string deviceId = "game";
    private OutputStatus status = new(false, false, "Preparing game output");
    private bool disposed;

    public GameOutputController(uint processId, string backupPath)
    {
        this.processId = processId;
        backup = new FileProcessAudioBackup(backupPath);
        retry = new Timer(_ => Apply());
    }

    public OutputStatus Status => Volatile.Read(ref status);
    public Exception? RestoreError { get; private set; }

    /// <summary>
    /// "game" puts the original policy back, "default" follows the Windows default output, and any
    /// other value is an endpoint id for both roles.
    /// </summary>
    public void Configure(string deviceId)
    {
        lock (gate)
        {
            this.deviceId = deviceId;
            Apply();
        }
    }

    private void Apply()
    {
        lock (gate)
        {
            if (disposed) return;
            try
            {
                using var policy = new WindowsProcessAudioPolicy(processId);
                var route = new ProcessOutputRoute(policy, backup);
                if (deviceId == "game") route.Restore();
                // A null endpoint clears the per-application override, so the game follows the
                // Windows default output.
                else route.Apply(deviceId == "default" ? null! : deviceId);
                Volatile.Write(ref status, new OutputStatus(true, false, deviceId == "game" ? "Original game output" : $"Game output: {deviceId}"));
            }
            catch (Exception exception)
            {
                // The game may have no audio session yet, so a failure is tried again later.
                Volatile.Write(ref status, new OutputStatus(false, true, AudioError.Describe(exception)));
                retry.Change(RetryMilliseconds, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Puts the original policy back; a failure is kept in RestoreError and the backup stays on
    /// disk for the next start.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            retry.Dispose();
            try
            {
                using var policy = new WindowsProcessAudioPolicy(processId);
                new ProcessOutputRoute(policy, backup).Restore();
            }
            catch (Exception exception) { RestoreError = exception; }
        }
    }
}

/// <summary>
/// Keeps the pre-routing endpoint of each role as one line per role; an empty line is a role that
/// followed the default.
/// </summary>
public sealed class FileProcessAudioBackup(string path) : IProcessAudioBackup
{
    public string[]? Load()
    {
        if (!File.Exists(path)) return null;
        return Array.ConvertAll(File.ReadAllLines(path), line => line.Length == 0 ? null! : line);
    }

    public void Save(string[] endpoints) => File.WriteAllLines(path, endpoints);

    public void Clear() => File.Delete(path);
}

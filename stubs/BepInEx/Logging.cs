// Stand-in for BepInEx.Logging: a named log source that prints and raises events.
using System;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public sealed class LogEventArgs(object data, LogLevel level, ManualLogSource source) : EventArgs
{
    public object Data { get; } = data;
    public LogLevel Level { get; } = level;
    public ManualLogSource Source { get; } = source;
}

public sealed class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;
    public event EventHandler<LogEventArgs>? LogEvent;

    /// <summary>Host side: every source's messages, so a host sees a plugin's log from its first line.</summary>
    public static event EventHandler<LogEventArgs>? Logged;

    public void Log(LogLevel level, object data)
    {
        Console.WriteLine($"[{level}:{SourceName}] {data}");
        var args = new LogEventArgs(data, level, this);
        LogEvent?.Invoke(this, args);
        Logged?.Invoke(this, args);
    }

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

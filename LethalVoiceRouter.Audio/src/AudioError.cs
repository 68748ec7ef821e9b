using System;

namespace LethalVoiceRouter.Audio;

/// <summary>
/// Short, log- and menu-friendly error texts that keep the HRESULT visible.
/// </summary>
public static class AudioError
{
    public static string Describe(Exception exception)
    {
        string code = Code(exception.HResult);
        string? known = Known(exception.HResult);
        if (known != null)
        {
            return $"{known} ({code})";
        }
        return exception.Message.Contains(code, StringComparison.OrdinalIgnoreCase) ? exception.Message : $"{exception.Message} ({code})";
    }

    internal static string Describe(int hr) => $"{Known(hr) ?? "Core Audio call failed"} ({Code(hr)})";

    private static string Code(int hr) => $"0x{hr:X8}";

    private static string? Known(int hr) => unchecked((uint)hr) switch
    {
        0x80070490 => "Audio device not found, or no default playback device",
        0x80070005 => "Access to the audio device was denied",
        0x800401F0 => "COM is not initialized on this thread",
        0x88890004 => "The audio device was removed or disabled",
        0x88890006 => "The requested audio buffer is larger than the free space",
        0x88890008 => "The audio format is not supported by the device",
        0x8889000A => "The audio device is in exclusive use by another application",
        0x88890010 => "The Windows audio service is not running",
        _ => null,
    };
}

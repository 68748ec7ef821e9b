/*
 * Wraps the native Opus library through P/Invoke. Set and Get each send one integer encoder
 * control request and turn a negative status into an exception. Verify builds a throwaway 48 kHz
 * mono encoder to confirm the library accepts the settings the voice patches rely on and reports
 * them back.
 */
using System;
using System.Runtime.InteropServices;

namespace LethalVoiceRouter;

internal static class ClearVoiceOpus
{
    /// <summary>
    /// Request codes come in set/get pairs: each Set constant goes to the ctl_in entry point and
    /// its Get partner to ctl_out.
    /// </summary>
    internal const int SetBitrate = 4002, GetBitrate = 4003, SetComplexity = 4010, GetComplexity = 4011,
        SetFec = 4012, GetFec = 4013;

    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr opus_encoder_create(int sampleRate, int channels, int application, out int error);
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    private static extern void opus_encoder_destroy(IntPtr encoder);
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr opus_get_version_string();
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    private static extern int dissonance_opus_encoder_ctl_in(IntPtr encoder, int request, int value);
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
    private static extern int dissonance_opus_encoder_ctl_out(IntPtr encoder, int request, out int value);

    internal static void Set(IntPtr encoder, int request, int value)
    {
        int status = dissonance_opus_encoder_ctl_in(encoder, request, value);
        // Only negative statuses count as errors; zero and positive results pass.
        if (status < 0) throw new InvalidOperationException($"Opus setting failed: request {request}, error {status}");
    }

    internal static int Get(IntPtr encoder, int request)
    {
        var status = dissonance_opus_encoder_ctl_out(encoder, request, out var value);
        if (status < 0) throw new InvalidOperationException($"Opus setting query failed: request {request}, error {status}");
        return value;
    }

    internal static string Verify()
    {
        // Creation is rejected on a null handle or any nonzero error. The try/finally below starts
        // only once a handle exists, so the encoder is destroyed both on success and on every
        // thrown check.
        var encoder = opus_encoder_create(48000, 1, 2048, out var status);
        if (encoder == IntPtr.Zero || status != 0) throw new InvalidOperationException($"Opus initialization check failed: {status}");
        try
        {
            Set(encoder, SetBitrate, 300000);
            Set(encoder, SetComplexity, 10);
            // FEC is switched on and then off, and read back after each step, so a library that
            // ignores the request in either direction is caught. The encoder ends with FEC off.
            foreach (var value in new[] { 0, 1 })
            {
                Set(encoder, SetFec, value);
                if (Get(encoder, GetFec) != value) throw new InvalidOperationException("Could not verify the Opus FEC setting.");
            }
            if (Get(encoder, GetBitrate) != 300000 || Get(encoder, GetComplexity) != 10)
                throw new InvalidOperationException("Could not verify Opus at 300 kbps and complexity 10.");
            // Falls back to a fixed name when the native version string comes back null.
            return Marshal.PtrToStringAnsi(opus_get_version_string()) ?? "Opus";
        }
        finally { opus_encoder_destroy(encoder); }
    }
}

// Stand-in for Dissonance's Opus codec: OpusEncoder (the encoder its capture pipeline makes) and
// OpusNative (the wrappers over the native "opus" library, here Debian's libopus0 behind
// stubs/Opus/opus_shim.c). Clear Voice reads the private fields and patches EncodeFloats,
// DecodeFloats and the encoder constructor by name.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dissonance.Audio.Codecs.Opus;

/// <summary>One received frame; PacketLost with Encoded set to the packet after the lost one
/// lets the decoder recover the lost frame from that packet's forward error correction.</summary>
public readonly struct EncodedBuffer(ArraySegment<byte>? encoded, bool packetLost)
{
    public ArraySegment<byte>? Encoded { get; } = encoded;
    public bool PacketLost { get; } = packetLost;
}

public sealed class OpusEncoder : IDisposable
{
    public const int SampleRate = 48000;
    private readonly OpusNative.OpusEncoder _encoder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public OpusEncoder(AudioQuality quality, FrameSize frameSize, bool fec)
    {
        _encoder = new OpusNative.OpusEncoder(SampleRate, 1);
        // Plain speech bitrates for the three quality steps.
        _encoder.Bitrate = quality switch { AudioQuality.Low => 10000, AudioQuality.High => 24000, _ => 17000 };
        _encoder.EnableForwardErrorCorrection = fec;
        FrameSize = frameSize.Samples();
    }

    /// <summary>Samples per frame (mono, 48 kHz).</summary>
    public int FrameSize { get; }
    public OpusNative.OpusEncoder Native => _encoder;

    public int Encode(ArraySegment<float> samples, ArraySegment<byte> encoded) => _encoder.EncodeFloats(samples, encoded);

    public void Dispose() => _encoder.Dispose();
}

public static class OpusNative
{
    private const string Library = "opus";
    private const int VoipApplication = 2048;
    private const int SetBitrate = 4002, GetBitrate = 4003, SetInbandFec = 4012, GetInbandFec = 4013, SetPacketLossPercent = 4014;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr opus_encoder_create(int sampleRate, int channels, int application, out int error);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void opus_encoder_destroy(IntPtr encoder);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int opus_encode_float(IntPtr encoder, float* pcm, int frameSize, byte* data, int maxDataBytes);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int dissonance_opus_encoder_ctl_in(IntPtr encoder, int request, int value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int dissonance_opus_encoder_ctl_out(IntPtr encoder, int request, out int value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr opus_decoder_create(int sampleRate, int channels, out int error);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void opus_decoder_destroy(IntPtr decoder);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int opus_decode_float(IntPtr decoder, byte* data, int length, float* pcm, int frameSize, int decodeFec);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr opus_strerror(int error);

    /// <summary>Negative Opus results are errors; they throw with libopus's own text.</summary>
    private static int Check(int result, string operation) =>
        result >= 0 ? result : throw new InvalidOperationException($"Opus {operation} failed: {Marshal.PtrToStringAnsi(opus_strerror(result))} ({result})");

    /// <summary>A native handle and the lock every use of it holds; disposing zeroes the value,
    /// so a late call finds it gone instead of touching freed memory.</summary>
    public sealed class LockedValue(IntPtr value)
    {
        internal readonly object _lockObject = new();
        internal IntPtr _value = value;

        internal IntPtr Live => _value != IntPtr.Zero ? _value : throw new ObjectDisposedException("Opus");
    }

    public sealed class OpusEncoder : IDisposable
    {
        private readonly LockedValue _encoder;
        private readonly int channels;

        public OpusEncoder(int sampleRate, int channels)
        {
            var handle = opus_encoder_create(sampleRate, channels, VoipApplication, out var error);
            Check(error, "encoder create");
            _encoder = new LockedValue(handle);
            this.channels = channels;
        }

        public int Bitrate { get => Get(GetBitrate); set => Set(SetBitrate, value); }

        public bool EnableForwardErrorCorrection
        {
            get => Get(GetInbandFec) != 0;
            set
            {
                Set(SetInbandFec, value ? 1 : 0);
                // Opus spends bits on FEC only when it expects loss, so FEC comes with an expected 10% loss.
                Set(SetPacketLossPercent, value ? 10 : 0);
            }
        }

        private void Set(int request, int value) { lock (_encoder._lockObject) Check(dissonance_opus_encoder_ctl_in(_encoder.Live, request, value), "setting"); }

        private int Get(int request)
        {
            lock (_encoder._lockObject)
            {
                Check(dissonance_opus_encoder_ctl_out(_encoder.Live, request, out var value), "setting query");
                return value;
            }
        }

        /// <summary>Encodes one frame; returns the packet length written to dstEncoded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe int EncodeFloats(ArraySegment<float> sourcePcm, ArraySegment<byte> dstEncoded)
        {
            lock (_encoder._lockObject)
            {
                fixed (float* pcm = sourcePcm.AsSpan())
                fixed (byte* dst = dstEncoded.AsSpan())
                    return Check(opus_encode_float(_encoder.Live, pcm, sourcePcm.Count / channels, dst, dstEncoded.Count), "encode");
            }
        }

        public void Dispose()
        {
            lock (_encoder._lockObject)
            {
                if (_encoder._value == IntPtr.Zero) return;
                opus_encoder_destroy(_encoder._value);
                _encoder._value = IntPtr.Zero;
            }
        }
    }

    public sealed class OpusDecoder : IDisposable
    {
        private readonly LockedValue _decoder;
        private readonly int channels;

        public OpusDecoder(int sampleRate, int channels)
        {
            var handle = opus_decoder_create(sampleRate, channels, out var error);
            Check(error, "decoder create");
            _decoder = new LockedValue(handle);
            this.channels = channels;
        }

        public bool EnableForwardErrorCorrection { get; set; } = true;

        /// <summary>Decodes one frame into dstSamples (whose length sets the frame length) and
        /// returns the samples per channel. A lost packet is rebuilt from the next packet's FEC
        /// data when FEC is on and that packet is given; otherwise Opus conceals the gap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe int DecodeFloats(EncodedBuffer encoded, ArraySegment<float> dstSamples)
        {
            var data = encoded.Encoded;
            var fec = encoded.PacketLost && EnableForwardErrorCorrection && data.HasValue;
            if (encoded.PacketLost && !fec) data = null;
            lock (_decoder._lockObject)
            {
                fixed (byte* src = data.HasValue ? data.Value.AsSpan() : default)
                fixed (float* pcm = dstSamples.AsSpan())
                    return Check(opus_decode_float(_decoder.Live, src, data?.Count ?? 0, pcm, dstSamples.Count / channels, fec ? 1 : 0), "decode");
            }
        }

        public void Dispose()
        {
            lock (_decoder._lockObject)
            {
                if (_decoder._value == IntPtr.Zero) return;
                opus_decoder_destroy(_decoder._value);
                _decoder._value = IntPtr.Zero;
            }
        }
    }
}

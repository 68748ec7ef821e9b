// Stand-in for Dissonance's voice settings asset (Dissonance.Config.VoiceSettings) and the enums
// its capture pipeline reads. Clear Voice patches the getters, so they are never inlined.
using System.Runtime.CompilerServices;

namespace Dissonance.Config
{
    public enum NoiseSuppressionLevels { Low, Moderate, High, VeryHigh }

    public enum AecSuppressionLevels { Low, Moderate, High }

    public enum AecmRoutingMode { Earpiece, Speakerphone, LoudSpeakerphone }

    /// <summary>
    /// Read each time a capture pipeline is built, so changes (and patches) apply on the next
    /// capture restart.
    /// </summary>
    public sealed class VoiceSettings
    {
        public static VoiceSettings Instance { get; } = new();

        public NoiseSuppressionLevels DenoiseAmount { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = NoiseSuppressionLevels.High;
        public bool BackgroundSoundRemovalEnabled { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = true;
        public AecSuppressionLevels AecSuppressionAmount { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = AecSuppressionLevels.Moderate;
        public AecmRoutingMode AecmRoutingMode { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = AecmRoutingMode.Speakerphone;
        public FrameSize FrameSize { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = FrameSize.Medium;
        public AudioQuality Quality { get; set; } = AudioQuality.Medium;
        public bool ForwardErrorCorrection { get; set; } = true;
    }
}

namespace Dissonance
{
    public enum AudioQuality { Low, Medium, High }

    /// <summary>Frame lengths at 48 kHz: 10, 20, 40 and 60 ms (all valid Opus frame lengths).</summary>
    public enum FrameSize { Tiny, Small, Medium, Large }

    public static class FrameSizeExtensions
    {
        public static int Samples(this FrameSize size) => size switch
        {
            FrameSize.Tiny => 480,
            FrameSize.Small => 960,
            FrameSize.Large => 2880,
            _ => 1920,
        };
    }
}

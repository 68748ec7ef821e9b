using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Codecs.Opus;
using Dissonance.Audio.Playback;
using Dissonance.Config;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking.Client;
using HarmonyLib;
using LethalVoiceRouter.Audio;
using UnityEngine;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class ClearVoiceTests
{
    /// <summary>
    /// Owner id that ClearVoicePatched filters on; an empty result means no patch of that owner
    /// remains anywhere.
    /// </summary>
    private const string HarmonyId = "io.lethalloopback.ClearVoice";

    [Fact]
    public void FitsPacketCountsHeaderChannelsAndDestinations()
    {
        // 1200-byte packets: 16 header bytes, 4 per channel, 8 per destination.
        Assert.True(ClearVoicePolicy.FitsPacket(900, 1, 35));
        // 900 + 16 + 4·1 + 8·36 = 1208, over 1200; with 35 destinations the sum is exactly 1200,
        // so the limit is inclusive.
        Assert.False(ClearVoicePolicy.FitsPacket(900, 1, 36));
        // A second channel adds 4 bytes: 900 + 16 + 8 + 280 = 1204.
        Assert.False(ClearVoicePolicy.FitsPacket(900, 2, 35));
        // 1184 + 16 header bytes = 1200 fits; 1185 is one byte over.
        Assert.True(ClearVoicePolicy.FitsPacket(1184, 0, 0));
        Assert.False(ClearVoicePolicy.FitsPacket(1185, 0, 0));
        Assert.True(ClearVoicePolicy.FitsPacket(0, 0, 0));
        // Negative inputs are rejected rather than allowed to lower the total.
        Assert.False(ClearVoicePolicy.FitsPacket(-1, 1, 1));
        Assert.False(ClearVoicePolicy.FitsPacket(100, -1, 1));
        Assert.False(ClearVoicePolicy.FitsPacket(100, 1, -1));
        // Values whose sum overflows int must still be rejected.
        Assert.False(ClearVoicePolicy.FitsPacket(int.MaxValue, int.MaxValue, int.MaxValue));
    }

    [Fact]
    public void PatchesApplySettingsAndDisposeRestoresThem()
    {
        var (config, logger, log) = Setup();
        // Built before Start, so the constructor patch never touches it; it is checked below to
        // keep 17000 bps.
        using var before = new OpusEncoder(AudioQuality.Medium, FrameSize.Medium, false);
        var voice = new GameObject("voice", typeof(AudioSource), typeof(OccludeAudio), typeof(VoicePlayback));
        var door = new GameObject("door", typeof(OccludeAudio));
        var comms = new GameObject("comms", typeof(DissonanceComms), typeof(NfgoCommsNetwork));
        // A 440 Hz tone at amplitude 0.3 gives the capture pipeline sound to encode later in the
        // test.
        UnityHost.AddMicrophone("Speaking mic", t => 0.3f * (float)Math.Sin(2 * Math.PI * 440 * t));
        try
        {
            // Start reads the Enabled key that Setup switched on.
            ClearVoiceRuntime.Start(config, logger);
            var runtime = ClearVoiceRuntime.Instance!;
            Assert.True(ClearVoiceRuntime.Active);
            Assert.Contains("Clear Voice enabled (300 kbps, FEC on).", log);

            // The constructor postfix sets the target on each new encoder; encoders from before
            // the start keep theirs.
            using var encoder = new OpusEncoder(AudioQuality.Medium, FrameSize.Medium, false);
            Assert.Equal((300000, 1), (runtime.ActualBitrate, runtime.ActualFec));
            Assert.Equal((300000, true), (encoder.Native.Bitrate, encoder.Native.EnableForwardErrorCorrection));
            Assert.Equal(17000, before.Native.Bitrate);
            // A changed setting reaches the encoder on its next frame, within the 900-byte cap.
            runtime.BitrateKbps.Value = 64;
            runtime.FecEnabled.Value = false;
            var tone = Enumerable.Range(0, 960).Select(i => 0.5f * (float)Math.Sin(i * 0.7)).ToArray();
            // 960 samples is 20 ms at 48 kHz; the 4000-byte output buffer is larger than 900, so
            // the upper bound checks the encoder's own cap.
            Assert.InRange(encoder.Encode(new(tone), new(new byte[4000])), 1, 900);
            Assert.Equal((64000, 0), (runtime.ActualBitrate, runtime.ActualFec));

            // Decoders follow the FEC setting.
            using var decoder = new OpusNative.OpusDecoder(48000, 1);
            decoder.DecodeFloats(new EncodedBuffer(null, true), new(new float[960]));
            Assert.False(decoder.EnableForwardErrorCorrection);

            // Preprocessing is bypassed and frames are small.
            var settings = VoiceSettings.Instance;
            Assert.Equal((FrameSize.Small, false), (settings.FrameSize, settings.BackgroundSoundRemovalEnabled));
            Assert.Equal((NoiseSuppressionLevels)(-1), settings.DenoiseAmount);
            var quiet = Enumerable.Repeat(0.001f, 960).ToArray();
            new WebRtcPreprocessingPipeline.WebRtcPreprocessor(NoiseSuppressionLevels.High, AecSuppressionLevels.Low, AecmRoutingMode.Earpiece)
                .Process(48000, quiet, quiet, 0, false);
            new WebRtcPreprocessingPipeline.RnnoisePreprocessor().Process(48000, quiet, quiet);
            // Every sample still equals 0.001 after both preprocessors, so neither changed the
            // buffer.
            Assert.All(quiet, sample => Assert.Equal(0.001f, sample));

            // A frame too big for the packet with 40 destinations is dropped; with 2 it is sent.
            var sender = new VoiceSender<NfgoConn>();
            sender.OpenChannels.Add("Global");
            for (ulong id = 1; id <= 40; id++) sender.Peers.Add(new NfgoConn(id));
            // 900 + 16 + 4 + 8·40 = 1240 bytes, over 1200, so the frame is dropped and counted
            // rather than sent.
            sender.Send(new(new byte[900]));
            Assert.Equal((0L, 1L), (sender.PacketsSent, runtime.DroppedPackets));
            // Keeps the first two peers; 900 + 16 + 4 + 16 = 936 bytes now fits.
            sender.Peers.RemoveRange(2, 38);
            sender.Send(new(new byte[900]));
            // One frame raised PacketsSent from 0 to 2, so it counts one send per peer.
            Assert.Equal(2L, sender.PacketsSent);

            // Voice gets the 20 kHz filter, other sounds keep 10 kHz.
            UnityHost.Frame();
            Assert.Equal(20000f, voice.GetComponent<OccludeAudio>().lowPassCutoff);
            Assert.Equal(10000f, door.GetComponent<OccludeAudio>().lowPassCutoff);

            // Dissonance's own capture pipeline encodes at the target too.
            var network = comms.GetComponent<NfgoCommsNetwork>();
            network.Sender.OpenChannels.Add("Global");
            network.Sender.Peers.Add(new NfgoConn(1));
            comms.GetComponent<DissonanceComms>().IsNetworkInitialized = true;
            Thread.Sleep(150);
            UnityHost.Frame();
            Assert.True(network.Sender.PacketsSent > 0);
            // Still 64000 because the setting changed above stays in force for encoders the
            // pipeline creates.
            Assert.Equal(64000, runtime.ActualBitrate);

            runtime.Dispose();
            Assert.Null(ClearVoiceRuntime.Instance);
            // Dispose puts back the encoder's values from before the patches: 17000 bps and FEC
            // off.
            Assert.Equal((17000, false), (encoder.Native.Bitrate, encoder.Native.EnableForwardErrorCorrection));
            Assert.True(decoder.EnableForwardErrorCorrection);
            // Frame size and denoise return to the Medium and High they had before Start.
            Assert.Equal((FrameSize.Medium, NoiseSuppressionLevels.High), (settings.FrameSize, settings.DenoiseAmount));
            UnityHost.Frame();
            // The voice filter drops back to 10000 Hz only once another frame has run its update.
            Assert.Equal(10000f, voice.GetComponent<OccludeAudio>().lowPassCutoff);
            Assert.Empty(ClearVoicePatched());
        }
        finally
        {
            UnityHost.RemoveMicrophone("Speaking mic");
            Cleanup(config, voice, door, comms);
        }
    }

    [Fact]
    public void FailuresDisableClearVoiceAndLeaveNothingPatched()
    {
        // Unexpected game code at startup: a second 10000 Hz constant in OccludeAudio.Update.
        var game = new Harmony("test.occlude");
        // Installed before Start, so the runtime sees the game's method already carrying an extra
        // constant.
        game.Patch(AccessTools.Method(typeof(OccludeAudio), "Update"), transpiler: new HarmonyMethod(typeof(ClearVoiceTests), nameof(SecondCutoff)));
        var (config, logger, log) = Setup();
        try
        {
            ClearVoiceRuntime.Start(config, logger);
            Assert.False(ClearVoiceRuntime.Active);
            Assert.Contains("Clear Voice failed; feature disabled.", log);
            // After a failed start the instance still exists and reports the failure through
            // Status and Failure.
            Assert.StartsWith("PATCH FAILED", ClearVoiceRuntime.Instance!.Status());
            Assert.Contains("patch count: 2", ClearVoiceRuntime.Instance.Failure);
            Assert.Empty(ClearVoicePatched());
            using var encoder = new OpusEncoder(AudioQuality.Medium, FrameSize.Medium, false);
            // The encoder is built after the failed start and keeps the default 17000 bps, showing
            // no constructor patch stayed.
            Assert.Equal(17000, encoder.Native.Bitrate);
        }
        finally { ClearVoiceRuntime.Instance?.Dispose(); game.UnpatchSelf(); }

        // A failure while running (reported from an audio thread) is handled on the next update:
        // encoders get their settings back and the patches go.
        log.Clear();
        // The second start runs without the test transpiler, so it succeeds.
        ClearVoiceRuntime.Start(config, logger);
        var runtime = ClearVoiceRuntime.Instance!;
        try
        {
            using var encoder = new OpusEncoder(AudioQuality.Medium, FrameSize.Medium, false);
            Assert.Equal(300000, encoder.Native.Bitrate);
            // Fail only marks the feature inactive; the restore and unpatching wait for the Update
            // the test calls next.
            runtime.Fail(new InvalidOperationException("native encoder lost"));
            Assert.False(ClearVoiceRuntime.Active);
            runtime.Update();
            Assert.Contains("Clear Voice failed; feature disabled.", log);
            Assert.Equal("native encoder lost", runtime.Failure);
            Assert.Equal(17000, encoder.Native.Bitrate);
            Assert.Empty(ClearVoicePatched());
        }
        finally { Cleanup(config); }
    }

    /// <summary>
    /// Prepends ldc.r4 10000 then pop, which leaves the stack unchanged but adds a second 10000f
    /// constant for the runtime to find.
    /// </summary>
    private static IEnumerable<CodeInstruction> SecondCutoff(IEnumerable<CodeInstruction> instructions) =>
        new[] { new CodeInstruction(OpCodes.Ldc_R4, 10000f), new CodeInstruction(OpCodes.Pop) }.Concat(instructions);

    /// <summary>
    /// GetPatchInfo can return null, and the == true comparison counts such methods as not owned;
    /// ToList takes a snapshot for the assertions.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> ClearVoicePatched() =>
        Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method)?.Owners.Contains(HarmonyId) == true).ToList();

    /// <summary>
    /// A Guid in the file name gives each test its own config file; Enabled is bound with default
    /// false and then set true, and the log keeps each event's Data as text.
    /// </summary>
    private static (ConfigFile Config, ManualLogSource Logger, List<string> Log) Setup()
    {
        var config = new ConfigFile(Path.Combine(Path.GetTempPath(), $"clearvoice-{Guid.NewGuid():N}.cfg"), false);
        config.Bind("ClearVoice", "Enabled", false).Value = true;
        var logger = new ManualLogSource("ClearVoiceTests");
        var log = new List<string>();
        logger.LogEvent += (_, args) => log.Add(args.Data.ToString()!);
        return (config, logger, log);
    }

    /// <summary>
    /// Runs a frame after the destroys so they take effect before the next test, then deletes the
    /// temporary config file.
    /// </summary>
    private static void Cleanup(ConfigFile config, params GameObject[] objects)
    {
        ClearVoiceRuntime.Instance?.Dispose();
        foreach (var gameObject in objects) UnityEngine.Object.Destroy(gameObject);
        UnityHost.Frame();
        File.Delete(config.ConfigFilePath);
    }
}

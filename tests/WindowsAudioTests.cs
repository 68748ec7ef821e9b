/*
 * Exercises the Core Audio wrappers against files. Setup points the audio layer at a new folder
 * and endpoint list through Lobby settings. WasapiOutput streams append interleaved float frames
 * to an endpoint's .f32 file, AudioDevices lists and resolves endpoints including the default and
 * communications roles, and WindowsProcessAudioPolicy stores one endpoint per role. Changing a
 * setting mid-test changes what later calls see, including calls on a stream that is already open.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LethalVoiceRouter.Audio;
using LethalVoiceRouter.Example;
using Xunit;

namespace LethalVoiceRouter.Tests;

/// <summary>
/// The Core Audio layer over the Windows audio stand-in (stubs/WindowsAudio).
/// </summary>
public sealed class WindowsAudioTests
{
    /// <summary>
    /// The HResult expected for an unknown endpoint or a missing default role.
    /// </summary>
    private const int NotFound = unchecked((int)0x80070490);

    [Fact]
    public void StreamReachesItsEndpointFileAndDrainsOnceStarted()
    {
        // spk holds the default role and hp the communications role.
        string dir = Setup("spk=Speakers;hp=Headphones", "spk", "hp");
        // Ramp values rise steadily and alternate in sign, so the file shows both write order and
        // channel interleaving; first and second do not overlap.
        float[] first = Ramp(960, 0), second = Ramp(480, 5000);
        using (var output = new WasapiOutput("communications", 48000, 50))
        {
            Assert.Equal(("hp", "Headphones"), (output.Device.Id, output.Device.Name));
            // 48000 Hz at 50 ms gives 2400 frames.
            Assert.Equal(2400, output.BufferFrames);
            output.Write(first, 960);
            output.Write(second, 480);
            // Nothing drains before Start, so a write larger than the free room is refused.
            Assert.Equal(2400 - 1440, output.AvailableFrames);
            var tooLarge = Assert.Throws<COMException>(() => output.Write(new float[4800], 2400));
            Assert.Equal(unchecked((int)0x88890006), tooLarge.HResult);
            output.Start();
            Thread.Sleep(100);
            // After Start, the buffer empties within the 100 ms wait.
            Assert.Equal(2400, output.AvailableFrames);
        }
        // The communications stream wrote only to hp, in write order.
        Assert.Equal(first.Concat(second), ReadFloats(Path.Combine(dir, "hp.f32")));
        Assert.False(File.Exists(Path.Combine(dir, "spk.f32")));

        using (var output = new WasapiOutput("default", 44100, 20))
        {
            Assert.Equal("spk", output.Device.Id);
            output.Write(second, 480);
        }
        using (var output = new WasapiOutput("hp", 48000, 20))
        {
            output.Write(first, 960);
        }
        // The default stream is never started, yet its samples still reach spk.f32.
        Assert.Equal(second, ReadFloats(Path.Combine(dir, "spk.f32")));
        // Opening hp again by id appends to its existing file.
        Assert.Equal(first.Concat(second).Concat(first), ReadFloats(Path.Combine(dir, "hp.f32")));
    }

    [Fact]
    public void UnknownEndpointMissingDefaultAndUnpluggedDeviceFailWithTheirHResult()
    {
        Setup("spk=Speakers", null, "spk");
        var unknown = Assert.Throws<COMException>(() => new WasapiOutput("gone", 48000, 50));
        Assert.Equal(NotFound, unknown.HResult);
        var noDefault = Assert.Throws<COMException>(() => AudioDevices.Resolve("default"));
        Assert.Equal(NotFound, noDefault.HResult);
        Assert.Contains("0x80070490", AudioError.Describe(noDefault));
        // A null id fails with the same code while no default is set.
        Assert.Equal(NotFound, Assert.Throws<COMException>(() => new WasapiOutput(null, 48000, 50)).HResult);

        // An endpoint that leaves the list invalidates the stream opened on it.
        using var output = new WasapiOutput("communications", 48000, 50);
        output.Write(new float[200], 100);
        Lobby.Setting("LVR_AUDIO_ENDPOINTS", "other=Other");
        // The next call on the open stream throws, not the setting change itself.
        var removed = Assert.Throws<COMException>(() => output.AvailableFrames);
        Assert.Equal(unchecked((int)0x88890004), removed.HResult);
        Assert.Contains("0x88890004", AudioError.Describe(removed));
        // The communications role no longer resolves either, since its endpoint is gone.
        Assert.Equal(NotFound, Assert.Throws<COMException>(() => AudioDevices.Resolve("communications")).HResult);
    }

    [Fact]
    public void ListGivesActiveEndpointsWithNamesAndDefaultsResolve()
    {
        Setup("a=Speakers (Réaltek Audio);b=Casque 🎧;c=", "b", "a");
        var devices = AudioDevices.List();
        Assert.Equal(new[] { "a", "b", "c" }, devices.Select(device => device.Id));
        // Names pass through with accents and emoji intact, and an endpoint with no name is named
        // by its id.
        Assert.Equal(new[] { "Speakers (Réaltek Audio)", "Casque 🎧", "c" }, devices.Select(device => device.Name));
        Assert.Equal("Casque 🎧", AudioDevices.Resolve("default").Name);
        Assert.Equal("a", AudioDevices.Resolve("communications").Id);
        Assert.Equal("c", AudioDevices.Resolve("c").Id);
        Lobby.Setting("LVR_AUDIO_ENDPOINTS", null);
        // An unset endpoint list gives no devices rather than an error.
        Assert.Empty(AudioDevices.List());
    }

    [Fact]
    public void ProcessEndpointPerRoleRoundTripsAndClears()
    {
        string dir = Setup("spk=Speakers", "spk", "spk");
        const string id = "{0.0.0.00000000}.{5b0bc4e1-3f4a-4d1a-9c6b-2f35c1e7a0d9}";
        using (var policy = new WindowsProcessAudioPolicy(4242))
        {
            // A role that was never set reads as null.
            Assert.Null(policy.GetEndpoint(0));
            policy.SetEndpoint(0, id);
            policy.SetEndpoint(1, "spk");
            Assert.Equal(id, policy.GetEndpoint(0));
            Assert.Equal("spk", policy.GetEndpoint(1));
            // The policy keeps the full device interface path; the caller strips prefix and suffix.
            Assert.Contains(@"\\?\SWD#MMDEVAPI#" + id + "#{e6327cad-dcec-4949-ae8a-991e976a79d2}", File.ReadAllText(Path.Combine(dir, "policy-4242.txt")));
            policy.SetEndpoint(0, null);
            Assert.Null(policy.GetEndpoint(0));
            // Clearing role 0 leaves role 1 untouched.
            Assert.Equal("spk", policy.GetEndpoint(1));
        }
        using (var other = new WindowsProcessAudioPolicy(4243))
        {
            // A policy made with another number does not see the first policy's settings.
            Assert.Null(other.GetEndpoint(1));
            Lobby.Setting("LVR_AUDIO_SESSIONLESS", "1");
            // In sessionless mode, reading throws InvalidOperationException while writing fails
            // with a COMException.
            Assert.Throws<InvalidOperationException>(() => other.GetEndpoint(1));
            Assert.Equal(unchecked((int)0x80070057), Assert.Throws<COMException>(() => other.SetEndpoint(1, "spk")).HResult);
        }
    }

    /// <summary>
    /// Points the stand-in at a fresh folder and endpoint list.
    /// </summary>
    private static string Setup(string endpoints, string? defaultId, string? communicationsId)
    {
        // A fresh folder per call keeps endpoint files from earlier tests out of the reads.
        string dir = Path.Combine(Path.GetTempPath(), "lvr-audio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Lobby.Setting("LVR_AUDIO_DIR", dir);
        Session.Audio(endpoints, defaultId, communicationsId);
        return dir;
    }

    /// <summary>
    /// Gives frames*2 floats counting up from index start; even indices are positive, odd ones
    /// negative, and each value is index/100000, so Ramp(1, 0) is 0, -0.00001.
    /// </summary>
    private static float[] Ramp(int frames, int start) =>
        Enumerable.Range(start, frames * 2).Select(index => (index % 2 == 0 ? 1 : -1) * index / 100000f).ToArray();

    /// <summary>
    /// Reinterprets the whole file as floats, so the comparisons expect nothing but samples in it.
    /// </summary>
    private static float[] ReadFloats(string path) => MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(path)).ToArray();
}

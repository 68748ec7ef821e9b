/*
 * Checks how output-device choices are labelled and mapped back to ids, and how the runtime keeps
 * a device-name entry and a device-id entry in step, including legacy and disconnected ids.
 */
using LethalVoiceRouter.Audio;
using LethalVoiceRouter.Example;
using Xunit;

namespace LethalVoiceRouter.Tests;

public sealed class DeviceChoicesTests
{
    [Fact]
    public void LabelsAreUniqueRoundTripAndKeepADisconnectedId()
    {
        AudioDevice[] devices = [new("a", "Speakers"), new("b", "Speakers"), new("c", "Default output device")];
        var voice = DeviceChoices.Create(devices, "gone", false);
        // The plain label goes to the first Speakers; the second Speakers and the device whose
        // name clashes with the built-in default entry get their id in brackets, and an unknown
        // saved id becomes a disconnected entry.
        Assert.Equal(["Default output device", "Speakers", "Speakers [b]", "Default output device [c]", "Disconnected device [gone]"], voice.Labels);
        foreach (var label in voice.Labels)
        {
            // Each label maps back to one id whose label is the same, so no two labels collide.
            Assert.True(voice.TryGetDeviceId(label, out var id));
            Assert.Equal(label, voice.GetLabel(id));
        }
        // The game-output choice exists only when the last argument is true.
        Assert.False(voice.TryGetDeviceId("Original game output", out _));

        var game = DeviceChoices.Create(devices, "game", true);
        Assert.Equal(["Original game output", "Default output device", "Speakers", "Speakers [b]", "Default output device [c]"], game.Labels);
        Assert.True(game.TryGetDeviceId("Original game output", out var gameId));
        Assert.Equal("game", gameId);
    }

    [Fact]
    public void DeviceNamesFollowTheirIdsAndPickIdsThroughTheRuntime()
    {
        using var session = new Session(config =>
        {
            config.Bind("Output", "DeviceId", "default").Value = "gone";
            config.Bind("GameOutput", "DeviceId", "game").Value = "b";
        }, "a=Speakers;b=Speakers");
        var deviceId = session.Entry<string>("Output", "DeviceId");
        var deviceName = session.Entry<string>("Output", "DeviceName");
        Assert.Equal("Disconnected device [gone]", deviceName.Value);
        Assert.Equal("Speakers [b]", session.Entry<string>("GameOutput", "DeviceName").Value);

        deviceName.Value = "Speakers [b]";
        Assert.Equal("b", deviceId.Value);
        // A name matching no label leaves the id unchanged.
        deviceName.Value = "No such device";
        Assert.Equal("b", deviceId.Value);
        session.Entry<string>("GameOutput", "DeviceName").Value = "Original game output";
        Assert.Equal("game", session.Entry<string>("GameOutput", "DeviceId").Value);
    }

    [Fact]
    public void LegacyCommunicationsIdBecomesTheCommunicationsEndpointOrDefault()
    {
        using (var session = new Session(config => config.Bind("Output", "DeviceId", "default").Value = "communications"))
            Assert.Equal(Lobby.HeadsetId, session.Entry<string>("Output", "DeviceId").Value);

        using (var session = new Session(config =>
        {
            config.Bind("Output", "DeviceId", "default").Value = "communications";
            // The third argument empty means no communications endpoint, which triggers the
            // fallback and warning.
            Session.Audio($"{Lobby.SpeakersId}=Speakers", Lobby.SpeakersId, "");
        }))
        {
            Assert.Equal("default", session.Entry<string>("Output", "DeviceId").Value);
            Assert.Contains("[Warning] Default communications device unavailable; using the Windows default output.", session.Lobby.Log);
        }
    }
}

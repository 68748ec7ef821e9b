using System;
using System.Collections.Generic;
using System.Linq;
using LethalVoiceRouter.Audio;

namespace LethalVoiceRouter;

/// <summary>
/// Two-way map between output device ids and menu labels, the output twin of MicrophoneChoices.
/// </summary>
internal sealed class DeviceChoices
{
    internal const string GameId = "game";
    internal const string GameLabel = "Original game output";
    internal const string DefaultId = "default";
    internal const string DefaultLabel = "Default output device";

    private readonly Dictionary<string, string> ids = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> labels = new(StringComparer.Ordinal);

    private DeviceChoices()
    {
    }

    /// <summary>
    /// Labels are listed in insertion order: "game" (game list only), "default", then the devices.
    /// </summary>
    internal IReadOnlyList<string> Labels => ids.Keys.ToArray();

    internal static DeviceChoices Create(AudioDevice[] devices, string currentId, bool game)
    {
        var choices = new DeviceChoices();
        if (game) choices.Add(GameId, GameLabel);
        choices.Add(DefaultId, DefaultLabel);

        foreach (var device in devices.Where(device => !string.IsNullOrWhiteSpace(device.Id)))
        {
            // Windows can list several endpoints with one friendly name, so a label already taken
            // gets the endpoint id appended to stay selectable.
            var label = string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name;
            choices.Add(device.Id, choices.ids.ContainsKey(label) ? $"{label} [{device.Id}]" : label);
        }

        // A saved endpoint that is no longer listed keeps a "Disconnected" entry so the stored
        // choice is not silently lost.
        if (!string.IsNullOrWhiteSpace(currentId) && !choices.labels.ContainsKey(currentId))
        {
            choices.Add(currentId, $"Disconnected device [{currentId}]");
        }

        return choices;
    }

    private void Add(string id, string label)
    {
        // The first label registered for an id wins, and later duplicates are dropped.
        if (labels.ContainsKey(id) || ids.ContainsKey(label))
        {
            return;
        }

        labels.Add(id, label);
        ids.Add(label, id);
    }

    internal bool TryGetDeviceId(string label, out string id) => ids.TryGetValue(label, out id!);

    /// <summary>
    /// Unknown ids fall back to the first fixed label.
    /// </summary>
    internal string GetLabel(string id) => labels.TryGetValue(id, out var label) ? label : ids.Keys.First();
}

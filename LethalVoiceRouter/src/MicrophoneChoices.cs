/*
 * Builds the microphone dropdown's options, keeping a two-way map between device ids and the
 * labels shown. Create adds the game-setting entry first, then each distinct non-blank device
 * name, and finally a placeholder for a saved id that is no longer present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalVoiceRouter;

internal sealed class MicrophoneChoices
{
    internal const string GameSettingId = "__lvr_game_setting__";
    internal const string GameSettingLabel = "Use game setting";

    /// <summary>
    /// Despite their names, ids maps label to id and labels maps id to label; Add keeps the two in
    /// step.
    /// </summary>
    private readonly Dictionary<string, string> ids = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> labels = new(StringComparer.Ordinal);

    private MicrophoneChoices()
    {
    }

    internal IReadOnlyList<string> Labels => ids.Keys.ToArray();

    internal static MicrophoneChoices Create(IEnumerable<string> devices, string currentId)
    {
        var choices = new MicrophoneChoices();
        choices.Add(GameSettingId, GameSettingLabel);

        foreach (var device in devices.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal))
        {
            // A device literally named like the game-setting label gets its name repeated in
            // brackets, so its label cannot collide with the game-setting key in ids.
            var label = device == GameSettingLabel ? $"{device} [{device}]" : device;
            choices.Add(device, label);
        }

        // For example, a saved id "USB Mic" missing from devices becomes the option "Disconnected
        // microphone [USB Mic]", so the saved choice still shows.
        if (!string.IsNullOrWhiteSpace(currentId)
            && currentId != GameSettingId
            && !choices.labels.ContainsKey(currentId))
        {
            choices.Add(currentId, $"Disconnected microphone [{currentId}]");
        }

        return choices;
    }

    private void Add(string id, string label)
    {
        // A duplicate id is ignored and keeps its first label.
        if (labels.ContainsKey(id))
        {
            return;
        }

        labels.Add(id, label);
        ids.Add(label, id);
    }

    internal bool TryGetDeviceId(string label, out string id) => ids.TryGetValue(label, out id!);

    /// <summary>
    /// An unknown id falls back to the game-setting label.
    /// </summary>
    internal string GetLabel(string id) => labels.TryGetValue(id, out var label) ? label : GameSettingLabel;
}

namespace LethalVoiceRouter.Audio;

/// <summary>
/// A render endpoint: its Core Audio id and its friendly name.
/// </summary>
public sealed class AudioDevice
{
    public AudioDevice(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
}

// Stand-in for the game's own scripts (Assembly-CSharp) that the plugin reads: the network
// manager, the round, sound and menu managers, the pre-init scene and OccludeAudio. Only the
// members the plugin uses; the host fills them in. Instances register themselves in Awake.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager? Instance { get; private set; }
    public PlayerControllerB? localPlayerController;
    public bool gameHasStarted;
    public AudioClip? buttonPressSFX;
    public AudioClip? buttonSelectSFX;

    /// <summary>Read by name: the lobby id of the session (stands in for the platform lobby);
    /// null outside a lobby.</summary>
    public ulong? currentLobby { get; set; }

    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound? Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = [];
    public AudioListener? audioListener;

    private void Awake() => Instance = this;
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager? Instance { get; private set; }
    /// <summary>Per-player voice volume, indexed by client id; -70 or less silences a player.</summary>
    public float[] playerVoiceVolumes = new float[4];

    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

/// <summary>The first scene's script; its menu sounds are the fallback before the network
/// manager exists.</summary>
public class PreInitSceneScript : MonoBehaviour
{
    public AudioClip? selectSFX;
    public AudioClip? hoverSFX;
}

/// <summary>Muffles a sound behind walls: a low-pass cutoff of 1500 Hz when occluded, 10000 Hz
/// otherwise (the host sets occluded).</summary>
public class OccludeAudio : MonoBehaviour
{
    public bool occluded;
    public float lowPassCutoff = 10000f;

    // Clear Voice rewrites this body, which must hold the 10000 Hz constant exactly once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        lowPassCutoff = occluded ? 1500f : 10000f;
    }
}

// Stand-in for the game's player script: the fields the plugin reads and sets.
using Dissonance;
using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : MonoBehaviour
{
    public bool disableLookInput;
    public bool disableMoveInput;
    public QuickMenuManager? quickMenuManager;
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public AudioSource? currentVoiceChatAudioSource;
    public VoicePlayerState? voicePlayerState;
    public ulong playerClientId;
}

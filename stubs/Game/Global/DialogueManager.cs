// Stand-in for the game's DialogueManager (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class DialogueManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void NextSpeaker() { }
}

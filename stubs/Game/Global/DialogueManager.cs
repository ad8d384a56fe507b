// Stand-in for the game's DialogueManager (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
public class DialogueManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void NextSpeaker() { lineIndex++; SetSpeaker(); }
    private bool hasExitCondition;
    private string currentText;
    private object currentDialogue;
    public List<string> lines = new List<string>();
    private int lineIndex;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetSpeaker() { currentText = lineIndex < lines.Count ? lines[lineIndex] : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HideDialogue() { currentDialogue = null; currentText = null; }
}

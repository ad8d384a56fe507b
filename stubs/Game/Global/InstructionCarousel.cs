// Stand-in for the game's InstructionCarousel (only what the mods use).
using UnityEngine;
using TMPro;
public class InstructionCarousel : MonoBehaviour
{
    private TMP_Text captionDisplay;
}

// Stand-in for the game's BnbBuyInScreen (only what the mods use).
using UnityEngine;
public class BnbBuyInScreen : MonoBehaviour
{
    private InstructionCarousel instructionCarousel;
    private BnbEventBuyInButton eventBuyInButton;
}

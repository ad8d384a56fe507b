// Stand-in for the game's HUBGameModeController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using MatchLogic;
public class HUBGameModeController : MonoBehaviour
{
    public static GameMode gameMode;
    public static GameplayType gameplayType;
    // A mode holds no name here, so its id comes from its place among the modes the host lists.
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetGameModeLocString(GameMode mode) { int i = orderedGameModes.IndexOf(mode); return i < 0 ? null : "game_mode_" + i; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static IEnumerable<GameMode> GetOrderedGameModes() { return orderedGameModes; }
    private GameObject PlayButtonContainer;
    private GameObject BottomElements;
    private Animator currentGameplayTypeAnimator;
    public static List<GameMode> orderedGameModes = new List<GameMode>();
}

// Stand-in for the game's HUBGameModeController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using MatchLogic;
public class HUBGameModeController : MonoBehaviour
{
    public static GameMode gameMode;
    public static GameplayType gameplayType;
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetGameModeLocString(GameMode mode) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static IEnumerable<GameMode> GetOrderedGameModes() { return orderedGameModes; }
    private GameObject PlayButtonContainer;
    private GameObject BottomElements;
    private Animator currentGameplayTypeAnimator;
    public static List<GameMode> orderedGameModes = new List<GameMode>();
}

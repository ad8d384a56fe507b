// Stand-in for the game's NetworkMatchController (only what the mods use).
using UnityEngine;
using MatchLogic;
using RainierClientSDK;
public class NetworkMatchController : MonoBehaviour
{
    public static MatchInfo currentMatchInfo;
    public static GameplayType gameplayType;
    public static bool isPlayer1;
    public static PlayerDetails[] playerDetails;
}

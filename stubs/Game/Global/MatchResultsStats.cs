// Stand-in for the game's MatchResultsStats (only what the mods use).
using UnityEngine;
public class MatchResultsStats : MonoBehaviour
{
}

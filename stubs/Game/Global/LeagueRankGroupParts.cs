// Stand-in for the game's LeagueRankGroupParts (only what the mods use).
using UnityEngine;
public class LeagueRankGroupParts : MonoBehaviour
{
}

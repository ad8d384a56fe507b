// Stand-in for the game's MatchRewardView (only what the mods use).
using UnityEngine;
public class MatchRewardView : MonoBehaviour
{
}

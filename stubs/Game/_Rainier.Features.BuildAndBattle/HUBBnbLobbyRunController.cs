// Stand-in for the game's HUBBnbLobbyRunController (only what the mods use).
using UnityEngine;

namespace _Rainier.Features.BuildAndBattle
{
    public class HUBBnbLobbyRunController : MonoBehaviour
    {
    }
}

// Stand-in for the game's AddFriendFromMatchResults (only what the mods use).
using UnityEngine;
public class AddFriendFromMatchResults : MonoBehaviour
{
}

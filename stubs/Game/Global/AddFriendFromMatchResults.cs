// Stand-in for the game's AddFriendFromMatchResults (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
public class AddFriendFromMatchResults : MonoBehaviour
{
    private Button _sendRequestButton;
}

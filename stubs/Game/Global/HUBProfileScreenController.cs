// Stand-in for the game's HUBProfileScreenController (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class HUBProfileScreenController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
    private FriendsHUBScreenController friendsHubScreenController;
    private Button friendsButton;
    private HUBProfileController _hubProfileController;
}

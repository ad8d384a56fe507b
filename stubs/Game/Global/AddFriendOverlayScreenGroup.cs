// Stand-in for the game's AddFriendOverlayScreenGroup (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System.Runtime.CompilerServices;
public class AddFriendOverlayScreenGroup : MonoBehaviour
{
    public UnityEvent<string> OnAddFriendFail = new UnityEvent<string>();
    public UnityEvent<string> OnAddFriendSuccess = new UnityEvent<string>();
    public UnityEvent OnClose = new UnityEvent();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { gameObject.SetActive(false); OnClose?.Invoke(); }
    private TMP_InputField _inputField;
    private Button sendRequestButton;
}

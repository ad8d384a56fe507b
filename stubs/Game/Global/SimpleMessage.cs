// Stand-in for the game's SimpleMessage (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class SimpleMessage : MonoBehaviour
{
    private Button acceptButton;
    private Button closeButton;
    private LocText messageTitleLoc;
    private LocText messageTextLoc;
    private LocText buttonTextLoc;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenNewMessage(string titleLocId, string messageLocId, string buttonLocId, UnityAction onAccept, UnityAction onClose, bool showClose) { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenNewMessage(string titleLocId, string messageLocId, object[] messageParams, string buttonLocId, UnityAction onAccept, UnityAction onClose, bool showClose) { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { gameObject.SetActive(false); }
}

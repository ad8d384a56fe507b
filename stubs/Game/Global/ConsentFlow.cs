// Stand-in for the game's ConsentFlow (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class ConsentFlow : MonoBehaviour
{
    private CanvasGroup canvasGroup;
    private Toggle privacy;
    private Toggle tos;
    private Button tosConfirm;
    [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeConsentUI() { gameObject.SetActive(true); }
}

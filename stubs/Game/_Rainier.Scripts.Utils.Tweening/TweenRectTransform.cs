// Stand-in for the game's TweenRectTransform (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace _Rainier.Scripts.Utils.Tweening
{
    public class TweenRectTransform : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Play() { }
    }
}

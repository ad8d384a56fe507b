// Stand-in for the game's TweenRectTransform (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace _Rainier.Scripts.Utils.Tweening
{
    public class TweenRectTransform : MonoBehaviour
    {
        private RectTransform _rectTransform;
        public Vector3 endBottomLeft, endTopRight;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Play() { if (_rectTransform != null) _rectTransform.SetWorldCorners(endBottomLeft, endTopRight); }
    }
}

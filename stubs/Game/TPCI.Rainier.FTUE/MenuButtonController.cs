// Stand-in for the game's MenuButtonController (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.FTUE
{
    public class MenuButtonController : MonoBehaviour
    {
        private PreviousElementData _previousElement;
        public PreviousElementData previousElement
        {
            get => _previousElement;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _previousElement = value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Unfocus() { _previousElement = null; }
    }
}

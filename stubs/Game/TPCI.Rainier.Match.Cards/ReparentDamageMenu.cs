// Stand-in for the game's ReparentDamageMenu (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class ReparentDamageMenu : MonoBehaviour, ISelectionRequestHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public ReparentDamageController GetDamageController() => default;
    }
}

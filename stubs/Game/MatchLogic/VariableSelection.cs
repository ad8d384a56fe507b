// Stand-in for the game's VariableSelection (only what the mods use).
using System.Runtime.CompilerServices;
namespace MatchLogic
{
    public class VariableSelection
    {
        public LocParams locParams;
        public VariableSelectionSettings.SelectionMethod selectionMethod;
        [MethodImpl(MethodImplOptions.NoInlining)] public string GetLocId() { return locId; }
        public string locId;
    }
}

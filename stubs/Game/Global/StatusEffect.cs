// Stand-in for the game's StatusEffect (only what the mods use).
using System.Runtime.CompilerServices;
public class StatusEffect
{
    public string actionName;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetLocId() { return locId; }
    public string locId;
}

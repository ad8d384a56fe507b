// Stand-in for the game's NetworkProfile (only what the mods use).
using System.Runtime.CompilerServices;
public class NetworkProfile
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetPlayerName() { return playerName; }
    public static string playerName;
}

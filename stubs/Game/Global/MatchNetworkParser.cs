// Stand-in for the game's MatchNetworkParser (only what the mods use).
using System;
using System.Runtime.CompilerServices;
using _Rainier.Scripts.BattleLog;
public class MatchNetworkParser
{
    public static event Action onOperationBatchComplete;
    public static event Action<MatchOperation, MatchOperation> onOperationComplete;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool PerformingAnimations() { return performingAnimations; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void ResetCachedStaticElements() { onOperationBatchComplete = null; onOperationComplete = null; }
    public static void OperationComplete(MatchOperation done, MatchOperation next) { onOperationComplete?.Invoke(done, next); }
    public static void OperationBatchComplete() { onOperationBatchComplete?.Invoke(); }
    public static bool performingAnimations;
}

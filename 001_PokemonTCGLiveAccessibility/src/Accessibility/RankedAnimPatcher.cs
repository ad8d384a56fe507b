/*
 * Speaks rank progress animations. Apply stores the speech engine and patches
 * RankedAnimController.AnimateToExp and Play separately, so either announcement still works if the
 * other method is missing. AnimateToExp_Postfix announces the points gained. Play_Postfix reads
 * the controller's animationText label and, in Rank mode, its pd rank data by reflection, then
 * speaks them together. Rank names are resolved through LocalizationCache.
 */
using System;
using HarmonyLib;
using SharedLogicUtils.source.DataTypes.RankProgression.DataObjects;

namespace Accessibility;

internal static class RankedAnimPatcher
{
    private static SpeechEngine _speech;
    public static void Apply(Harmony harmony, SpeechEngine speech)
    {
        _speech = speech;

        var anim = AccessTools.Method(typeof(RankedAnimController), nameof(RankedAnimController.AnimateToExp));
        if (anim != null)
        {
            harmony.Patch(anim,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RankedAnimPatcher), nameof(AnimateToExp_Postfix))));
        }
        else FileLogger.LogError("[PTCGAccess] RankAnnouncer: RankedAnimController.AnimateToExp not found.");

        var play = AccessTools.Method(typeof(RankedAnimController), nameof(RankedAnimController.Play));
        if (play != null)
        {
            harmony.Patch(play,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RankedAnimPatcher), nameof(Play_Postfix))));
        }
        else FileLogger.LogError("[PTCGAccess] RankAnnouncer: RankedAnimController.Play not found.");

        FileLogger.Log("[PTCGAccess] Patch: Rank announcer.");
    }

    private static void AnimateToExp_Postfix(uint startExp, uint endExp)
    {
        // An end value equal to or below the start says nothing, which also keeps the uint
        // subtraction from wrapping.
        if (_speech == null || endExp <= startExp)
            return;
        var delta = endExp - startExp;
        // Example: startExp 120 and endExp 135 give "Gained 15 points. Total 135."; a delta of 1
        // uses "point".
        var s = string.Format("Gained {0} {1}. Total {2}.", delta, delta == 1 ? "point" : "points", endExp);
        _speech.Speak(s, true);
        FileLogger.Log("[PTCGAccess] Rank exp: " + s);
    }

    private static void Play_Postfix(RankedAnimController __instance, RankedAnimController.Mode animMode)
    {
        if (_speech == null)
            return;
        try
        {
            // If the field is missing or not a LocText, the title is null.
            var title = CleanText(GetFieldValue<TPCI.Localization.LocText>(__instance, "animationText"));

            string rankName = null;
            if (animMode == RankedAnimController.Mode.Rank)
            {
                var pd = GetFieldValue<RankData>(__instance, "pd");
                rankName = CleanRankName(pd?.rankName);
            }

            // With both a title and a rank name the result is "title — rank"; with only one, that
            // one is spoken; with neither, nothing is spoken.
            string detail;
            if (!string.IsNullOrWhiteSpace(title))
                detail = string.IsNullOrWhiteSpace(rankName) ? title : $"{title} — {rankName}";
            else if (!string.IsNullOrWhiteSpace(rankName))
                detail = rankName;
            else
                return;

            _speech.Speak(detail, false);
            FileLogger.Log("[PTCGAccess] Rank animation: " + detail);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed so the game's own Play still completes.
            FileLogger.LogError("[PTCGAccess] RankAnnouncer failed: " + ex.Message);
        }
    }

    private static string CleanText(TPCI.Localization.LocText label)
    {
        var value = label != null ? label.CurrentText : null;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string CleanRankName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // The rank name is treated as a localization key. An unresolved result, or one that still
        // contains '{', counts as missing.
        var resolved = LocalizationCache.GetCachedString(value);
        if (string.IsNullOrWhiteSpace(resolved) || resolved.Contains("{"))
            return null;
        return resolved.Trim();
    }

    /// <summary>
    /// Searches the runtime type and then each base type, so private fields declared on a base
    /// class are found. Returns null if no type has the field or its value isn't a T.
    /// </summary>
    private static T GetFieldValue<T>(object instance, string fieldName) where T : class
    {
        for (var type = instance.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field != null)
                return field.GetValue(instance) as T;
        }
        return null;
    }
}

/*
 * Tracks the game's first-time user experience (tutorial) through Harmony postfixes and exposes
 * what it sees as static queries. Postfixes on FTUEManager.AddState, RemoveState and ForceRestart
 * keep a list of active tutorial state objects, which the boolean properties scan by type.
 * Postfixes on the MenuButtonController previousElement setter and on UnObscure track the
 * highlighted Selectable and raise FocusedElementChanged. Nothing updates until ApplyPatches runs;
 * until then the list stays empty and FocusedElement stays null. Deck-editor details are read by
 * reflection from the first active FTUEDeckEditorIndicator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility;

internal static class FtueState
{
    /// <summary>
    /// Kept in insertion order without duplicates, and emptied by ForceRestart.
    /// </summary>
    private static readonly List<object> ActiveFtueStates = new List<object>();

    /// <summary>
    /// Resolved once, when the type is first used. If the field doesn't exist this is null, and
    /// DeckEditorFtueCardId then returns null.
    /// </summary>
    private static readonly FieldInfo FtueDeckCardIdField =
        AccessTools.Field(typeof(TPCI.Rainier.FTUE.FTUEDeckEditorIndicator), "targetedCardId");

    private static readonly FieldInfo FtueDeckElementField =
        AccessTools.Field(typeof(TPCI.Rainier.FTUE.FTUEDeckEditorIndicator), "deckElement");

    public static Selectable FocusedElement { get; private set; }

    public static bool FocusedElementIsOverlay { get; private set; }

    public static event Action FocusedElementChanged;

    /// <summary>
    /// True only when the manager, its behavior set and a running strategy all exist and IsRunning
    /// is true. Any exception gives false.
    /// </summary>
    public static bool FtueIsRunning
    {
        get
        {
            try
            {
                var manager = ManagerSingleton<FTUEManager>.instance;
                if (manager == null)
                    return false;
                var behaviorSet = manager.GuidedBehaviorSet;
                return behaviorSet != null && behaviorSet.RunningStrategy?.IsRunning == true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns null for a null manager or on an exception; otherwise it returns the handler's
    /// SecondaryIsCardTargetable delegate, which can itself be null. HasSecondaryTargeting relies
    /// on this.
    /// </summary>
    public static Func<TPCI.Rainier.Match.Cards.Card3D, bool> GetSecondaryTargetingFilter(MatchManager manager)
    {
        try
        {
            return manager != null ? manager.TargetingHandler.SecondaryIsCardTargetable : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool HasSecondaryTargeting(MatchManager manager)
    {
        return GetSecondaryTargetingFilter(manager) != null;
    }

    /// <summary>
    /// Returns the first match in the order the states were entered.
    /// </summary>
    private static object ActiveDeckEditorIndicator()
    {
        for (var i = 0; i < ActiveFtueStates.Count; i++)
        {
            if (ActiveFtueStates[i] is FTUEDeckEditorIndicator)
                return ActiveFtueStates[i];
        }
        return null;
    }

    /// <summary>
    /// States of these five types are left out when FtueSpeechClaimingStateActive checks the list.
    /// </summary>
    private static bool IsSpeechClaimableDidAction(object state)
    {
        if (state is FTUEWaitForScreenLeave) return true;
        if (state is FTUEWaitForMenu) return true;
        if (state is FTUEWaitForGameOver) return true;
        if (state is FTUEAnalytics) return true;
        if (state is FTUECheckpoint) return true;
        return false;
    }

    public static void ApplyPatches(Harmony harmony)
    {
        var setter = AccessTools.PropertySetter(typeof(TPCI.Rainier.FTUE.MenuButtonController), nameof(TPCI.Rainier.FTUE.MenuButtonController.previousElement));
        if (setter == null)
        {
            FileLogger.LogError("[PTCGAccess] FtueNav: MenuButtonController.previousElement setter not found.");
            // This early return also skips the UnObscure and FTUEManager patches below, so state
            // tracking depends on this setter being found.
            return;
        }
        harmony.Patch(setter,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueState), nameof(PreviousElement_Postfix))));

        // Type.EmptyTypes selects the parameterless overload of UnObscure.
        var clear = AccessTools.Method(typeof(TPCI.Rainier.FTUE.MenuButtonController), nameof(TPCI.Rainier.FTUE.MenuButtonController.UnObscure), Type.EmptyTypes);
        if (clear != null)
            harmony.Patch(clear, postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueState), nameof(Unfocus_Postfix))));

        var enter = AccessTools.Method(typeof(TPCI.Rainier.FTUE.FTUEManager), nameof(TPCI.Rainier.FTUE.FTUEManager.AddState));
        if (enter != null)
            harmony.Patch(enter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueState), nameof(AddState_Postfix))));

        var leave = AccessTools.Method(typeof(TPCI.Rainier.FTUE.FTUEManager), nameof(TPCI.Rainier.FTUE.FTUEManager.RemoveState));
        if (leave != null)
            harmony.Patch(leave,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueState), nameof(RemoveState_Postfix))));

        var force = AccessTools.Method(typeof(TPCI.Rainier.FTUE.FTUEManager), nameof(TPCI.Rainier.FTUE.FTUEManager.ForceRestart));
        if (force != null)
            harmony.Patch(force,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueState), nameof(ForceRestart_Postfix))));

        FileLogger.Log("[PTCGAccess] Patch: FTUE menu navigator.");
    }

    private static void ForceRestart_Postfix()
    {
        // Drops every tracked state without logging. The focused element is left as it is.
        ActiveFtueStates.Clear();
    }

    private static void PreviousElement_Postfix(TPCI.Rainier.FTUE.MenuButtonController __instance)
    {
        try
        {
            var focused = __instance.previousElement;
            // Only the first Selectable of the new element is used. A null or empty list, or the
            // element already focused, is ignored, so the event fires only on a real change.
            var element = focused != null && focused.elements?.Count > 0 ? focused.elements[0] : null;
            if (element == null || element == FocusedElement)
                return;
            FocusedElement = element;
            FocusedElementIsOverlay = focused.isOverlay;
            FileLogger.Log($"[PTCGAccess] FTUE focus → {element.gameObject.name} (overlay {FocusedElementIsOverlay}, path {DescribeAncestors(element.transform)})");
            FocusedElementChanged?.Invoke();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarning("[PTCGAccess] FtueNav ERROR: " + ex.Message);
        }
    }

    private static string DescribeAncestors(Transform t)
    {
        var sb = new StringBuilder();
        var depth = 0;
        // Walks up at most 8 ancestors, starting at the parent, so t's own name is left out; the
        // nearest parent comes first, e.g. "Panel > Canvas".
        for (var a = t != null ? t.parent : null; a != null && depth < 8; a = a.parent, depth++)
        {
            if (sb.Length > 0) sb.Append(" > ");
            sb.Append(a.gameObject.name);
        }
        return sb.ToString();
    }

    private static void Unfocus_Postfix()
    {
        // The event fires only when something was actually focused.
        if (FocusedElement == null)
            return;
        FocusedElement = null;
        FocusedElementIsOverlay = false;
        FileLogger.Log("[PTCGAccess] FTUE focus cleared by UnObscure");
        FocusedElementChanged?.Invoke();
    }

    private static void AddState_Postfix(object state)
    {
        // A state added twice is kept once, so a single RemoveState takes it out.
        if (state == null || ActiveFtueStates.Contains(state))
            return;
        ActiveFtueStates.Add(state);
        FileLogger.Log($"[PTCGAccess] FTUE state entered: {state.GetType().Name} (active states {ActiveFtueStates.Count})");
    }

    private static void RemoveState_Postfix(object state)
    {
        if (state == null)
            return;
        if (ActiveFtueStates.Remove(state))
            FileLogger.Log($"[PTCGAccess] FTUE state exited: {state.GetType().Name} (active states {ActiveFtueStates.Count})");
    }

    /// <summary>
    /// True as soon as any active state is outside the five excluded types; an empty list gives
    /// false.
    /// </summary>
    public static bool FtueSpeechClaimingStateActive
    {
        get
        {
            for (var i = 0; i < ActiveFtueStates.Count; i++)
            {
                if (!IsSpeechClaimableDidAction(ActiveFtueStates[i]))
                    return true;
            }
            return false;
        }
    }

    public static bool ActionArmingIndicatorActive
    {
        get
        {
            for (var i = 0; i < ActiveFtueStates.Count; i++)
            {
                var state = ActiveFtueStates[i];
                if (state is FTUEActionIndicator)
                    return true;
                if (state is TPCI.Rainier.FTUE.States.Match.BattleUi.FTUEAbilityIndicator)
                    return true;
            }
            return false;
        }
    }

    public static bool DragDamageCoachActive
    {
        get
        {
            for (var i = 0; i < ActiveFtueStates.Count; i++)
            {
                if (ActiveFtueStates[i] is FTUEDragDamage)
                    return true;
            }
            return false;
        }
    }

    public static bool DeckEditorFtueActive => ActiveDeckEditorIndicator() != null;

    public static string DeckEditorFtueCardId
    {
        get
        {
            var state = ActiveDeckEditorIndicator();
            // A field value that isn't a string also becomes null.
            return state == null ? null : FtueDeckCardIdField?.GetValue(state) as string;
        }
    }

    public static string DeckEditorFtueElement
    {
        get
        {
            var state = ActiveDeckEditorIndicator();
            // ToString is used, so a field of any type yields text.
            return state == null ? null : FtueDeckElementField?.GetValue(state)?.ToString();
        }
    }
}

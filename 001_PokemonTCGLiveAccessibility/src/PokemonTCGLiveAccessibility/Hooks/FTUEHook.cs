/*
 * Tracks the game's guided tutorial so the rest of the mod can follow it. Postfixes on
 * MenuButtonController record the element the tutorial highlights in FocusedElement, and raise
 * FocusedElementChanged when that element changes or is cleared. Postfixes on FTUEManager mirror
 * its running-state list in _trackedStates. The query properties scan that list by state type to
 * report drag-damage coaching, deck-editor hints, action indicators, and whether any non-passive
 * state is active. Nothing updates until Install has run, and a forced tutorial restart empties
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Rainier.FTUE;
using TPCI.Rainier.FTUE.States.Match.BattleUi;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class FTUEHook
    {
        public static Selectable FocusedElement { get; private set; }

        public static bool FocusedElementIsOverlay { get; private set; }

        public static event Action FocusedElementChanged;

        /// <summary>
        /// True only when the manager singleton exists and its running strategy reports it is
        /// running. Any exception reads as false.
        /// </summary>
        public static bool FtueIsRunning
        {
            get
            {
                try
                {
                    FTUEManager mgr = ManagerSingleton<FTUEManager>.instance;
                    return mgr != null && mgr.GuidedBehaviorSet?.RunningStrategy?.IsRunning == true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns the targeting handler's secondary card filter. It returns null when there is no
        /// manager or reading the filter throws, and FtueGovernsMatch treats a non-null result as
        /// the tutorial governing the match.
        /// </summary>
        public static System.Func<TPCI.Rainier.Match.Cards.Card3D, bool> MatchFtuePermit(MatchManager mgr)
        {
            try { return mgr != null ? mgr.TargetingHandler.SecondaryIsCardTargetable : null; }
            catch { return null; }
        }

        public static bool FtueGovernsMatch(MatchManager mgr) => MatchFtuePermit(mgr) != null;

        public static bool DragDamageCoachActive
        {
            get
            {
                for (int i = 0; i < _trackedStates.Count; i++)
                    if (_trackedStates[i] is FTUEDragDamage) return true;
                return false;
            }
        }

        /// <summary>
        /// Tutorial state objects in the order they were added, with no nulls or duplicates. Only
        /// the add, remove and restart postfixes change this list.
        /// </summary>
        private static readonly List<object> _trackedStates = new List<object>();

        public static bool DeckEditorFtueActive => FindTrackedDeckIndicator() != null;

        /// <summary>
        /// Reads the cardId field by reflection from the first tracked deck-editor indicator. The
        /// result is null when no indicator is tracked, the field was not resolved, or the value is
        /// not a string.
        /// </summary>
        public static string DeckEditorFtueCardId =>
            FindTrackedDeckIndicator() is object d ? _deckCardIdField?.GetValue(d) as string : null;

        public static string DeckEditorFtueElement =>
            FindTrackedDeckIndicator() is object d ? _deckElementField?.GetValue(d)?.ToString() : null;

        /// <summary>
        /// Resolved once when the type initializes. If a field name is not found, the FieldInfo is
        /// null and the matching property above returns null.
        /// </summary>
        private static readonly FieldInfo _deckCardIdField =
            AccessTools.Field(typeof(FTUEDeckEditorIndicator), "cardId");
        private static readonly FieldInfo _deckElementField =
            AccessTools.Field(typeof(FTUEDeckEditorIndicator), "element");

        private static object FindTrackedDeckIndicator()
        {
            for (int i = 0; i < _trackedStates.Count; i++)
                if (_trackedStates[i] is FTUEDeckEditorIndicator) return _trackedStates[i];
            return null;
        }

        /// <summary>
        /// Waits, analytics and checkpoints are treated as passive, so they never count toward
        /// FtueSpeechClaimingStateActive.
        /// </summary>
        private static bool IsPassiveWaitState(object state)
        {
            if (state is FTUEWaitForScreenLeave) return true;
            if (state is FTUEWaitForMenu) return true;
            if (state is FTUEWaitForGameOver) return true;
            if (state is FTUEAnalytics) return true;
            if (state is FTUECheckpoint) return true;
            return false;
        }

        /// <summary>
        /// True if any tracked state is not passive. For example, a lone FTUECheckpoint gives
        /// false, but adding an FTUEActionIndicator makes it true.
        /// </summary>
        public static bool FtueSpeechClaimingStateActive
        {
            get
            {
                for (int i = 0; i < _trackedStates.Count; i++)
                    if (!IsPassiveWaitState(_trackedStates[i])) return true;
                return false;
            }
        }

        public static bool ActionArmingIndicatorActive
        {
            get
            {
                for (int i = 0; i < _trackedStates.Count; i++)
                {
                    object s = _trackedStates[i];
                    if (s is FTUEActionIndicator) return true;
                    if (s is FTUEAbilityIndicator) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// If the previousElement setter cannot be resolved, the whole install stops and none of
        /// the state-tracking patches are applied. Each later patch is skipped on its own when its
        /// method is missing.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            MethodInfo setter = AccessTools.PropertySetter(typeof(MenuButtonController), "previousElement");
            if (setter == null) { Log.Error("FTUEHook: could not resolve MenuButtonController.previousElement setter"); return; }
            harmony.Patch(setter, postfix: new HarmonyMethod(
                              AccessTools.Method(typeof(FTUEHook), nameof(PreviousElement_Postfix))));

            MethodInfo unfocus = AccessTools.Method(typeof(MenuButtonController), "Unfocus", Type.EmptyTypes);
            if (unfocus != null)
                harmony.Patch(unfocus, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(FTUEHook), nameof(Unfocus_Postfix))));

            MethodInfo add = AccessTools.Method(typeof(FTUEManager), "AddToCurrentRunningStates");
            if (add != null)
                harmony.Patch(add, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(FTUEHook), nameof(AddState_Postfix))));
            MethodInfo remove = AccessTools.Method(typeof(FTUEManager), "RemoveFromCurrentRunningStates");
            if (remove != null)
                harmony.Patch(remove, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(FTUEHook), nameof(RemoveState_Postfix))));

            MethodInfo restart = AccessTools.Method(typeof(FTUEManager), "ForceRestartFTUEFromStart");
            if (restart != null)
                harmony.Patch(restart, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(FTUEHook), nameof(ForceRestart_Postfix))));

            Log.Info("FTUEHook installed");
        }

        private static void ForceRestart_Postfix() => _trackedStates.Clear();

        private static void PreviousElement_Postfix(MenuButtonController __instance)
        {
            try
            {
                var previous = __instance.previousElement;
                // Only the first element of the previous group is used. A null or empty group
                // leaves focus unchanged.
                UnityEngine.UI.Selectable el = previous != null && previous.elements?.Count > 0 ? previous.elements[0] : null;
                // Setting the same element again raises no event, so listeners hear only real
                // focus moves.
                if (el == null || el == FocusedElement) return;

                FocusedElement = el;
                FocusedElementIsOverlay = previous.isOverlay;
                Log.Info($"FTUE focus: {el.gameObject.name} (overlay={FocusedElementIsOverlay})  chain: {ParentChain(el.transform)}");
                FocusedElementChanged?.Invoke();
            }
            catch (Exception e) { Log.Warn("FTUEHook.PreviousElement_Postfix threw: " + e.Message); }
        }

        private static string ParentChain(Transform t)
        {
            StringBuilder sb = new StringBuilder();
            int guard = 0;
            // Walks up to eight ancestors, starting at the parent, and joins their names with " <
            // " for the log.
            for (Transform p = t != null ? t.parent : null; p != null && guard < 8; p = p.parent, guard++)
            {
                if (sb.Length > 0) sb.Append(" < ");
                sb.Append(p.gameObject.name);
            }
            return sb.ToString();
        }

        private static void Unfocus_Postfix()
        {
            // Skips the event when nothing was focused, so repeated unfocus calls notify listeners
            // only once.
            if (FocusedElement == null) return;
            FocusedElement = null;
            FocusedElementIsOverlay = false;
            Log.Info("FTUE focus cleared");
            FocusedElementChanged?.Invoke();
        }

        private static void AddState_Postfix(object state)
        {
            if (state == null || _trackedStates.Contains(state)) return;
            _trackedStates.Add(state);
            Log.Info($"FTUE state entered: {state.GetType().Name} (total={_trackedStates.Count})");
        }

        private static void RemoveState_Postfix(object state)
        {
            if (state == null) return;
            // Logs only when the state was actually tracked. List.Remove drops the first matching
            // entry.
            if (_trackedStates.Remove(state))
                Log.Info($"FTUE state exited: {state.GetType().Name} (total={_trackedStates.Count})");
        }
    }
}

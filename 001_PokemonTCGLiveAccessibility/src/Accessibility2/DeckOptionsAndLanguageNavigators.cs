/*
 * Two navigators hook game UI classes through Harmony postfixes and expose their buttons to a
 * ScreenManager as INamedTarget entries driven by a GridNavigator. When the patched method runs,
 * the static postfix stores the live UI instance on the singleton navigator and pushes it onto the
 * screen manager. The navigator then gathers active buttons, orders them by screen position and
 * hands them to its GridNavigator. Reset removes the navigator once its UI object is gone, or once
 * a language has been chosen, so a later postfix can push it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    // Deck options
    internal sealed partial class DeckOptionsNavigator : INamedTarget
    {
        /// <summary>
        /// Harmony calls the postfix as a static method, so the constructor records the single
        /// navigator here for it to reach.
        /// </summary>
        private static DeckOptionsNavigator instance;
        private readonly ScreenManager screenManager;
        private readonly GridNavigator navigator;
        private LandscapeDeckOptions deckOptions;
        /// <summary>
        /// Tracks whether this navigator is already pushed; it is set by the first Show and cleared
        /// only in Reset.
        /// </summary>
        private bool entered;

        public string Name => StringTable.Bx();

        public DeckOptionsNavigator(ScreenManager mod)
        {
            screenManager = mod;
            navigator = new GridNavigator(screenManager.Speech) { AllowTab = false };
            instance = this;
            // The navigator's back action closes the options panel rather than popping this target
            // directly.
            navigator.OnBack = () => Back();
        }

        public static void ApplyPatch(HarmonyLib.Harmony harmony, ScreenManager mod)
        {
            // The constructor registers itself in the static instance, so the returned object is
            // not kept.
            new DeckOptionsNavigator(mod);

            // Only the overload taking one string is patched; if it is not found an error is
            // logged, nothing is patched and the navigator never activates.
            System.Reflection.MethodInfo show = HarmonyLib.AccessTools.Method(typeof(LandscapeDeckOptions), StringTable.iM(), new Type[] { typeof(string) }, null);
            if (show == null)
            {
                FileLogger.LogError(StringTable.nI());
                return;
            }

            harmony.Patch(show, postfix: new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(DeckOptionsNavigator), StringTable.ie())));
            FileLogger.Log(StringTable.ni());
        }

        private static void Show_Postfix(LandscapeDeckOptions __instance)
        {
            if (instance == null) return;

            instance.deckOptions = __instance;

            // The first Show pushes this target; later Shows while still entered rebuild and
            // announce in place instead of pushing a second copy.
            if (!instance.entered)
            {
                instance.entered = true;
                instance.screenManager.Push(instance);
                return;
            }

            instance.Refresh(announce: true);
        }

        public void Activate()
        {
            Refresh(true);
        }

        public void Focus()
        {
            Refresh(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Refresh(true);
        }

        public string GetDescription()
        {
            return deckOptions == null
                ? StringTable.nj()
                : string.Format(StringTable.nJ(), navigator.Index, GetStatusText());
        }

        public void Reset()
        {
            // When the panel is gone or inactive, the target is popped and state cleared so the
            // next Show starts over with a fresh push.
            if (deckOptions == null || !deckOptions.gameObject.activeInHierarchy)
            {
                entered = false;
                screenManager.Remove(this);
                deckOptions = null;
                return;
            }

            // While the application lacks focus, the grid position is left as it is.
            if (!Application.isFocused)
                return;

            navigator.ResetPosition();
        }

        private void Back()
        {
            deckOptions?.Deactivate();
        }

        private void Refresh(bool announce)
        {
            if (deckOptions == null || !deckOptions.gameObject.activeInHierarchy)
                return;

            // Passing false skips inactive objects, and the isActiveAndEnabled filter also drops
            // disabled buttons; sorting uses GetPositionKey.
            List<Selectable> controls = deckOptions.GetComponentsInChildren<Button>(false)
                .Where(button => button.isActiveAndEnabled)
                .OrderBy(button => GetPositionKey(button.transform))
                .Cast<Selectable>()
                .ToList();

            navigator.SetItems(controls, null);
            navigator.UseVerticalNavigation();

            // With announce false only the item list is rebuilt, with no speech and no selection
            // change.
            if (!announce) return;

            string status = GetStatusText();
            screenManager.Speech.A(string.IsNullOrWhiteSpace(status) ? Name : Name + StringTable.m() + status, true);

            // If no control matches the predicate A, the navigator falls back to a horizontal
            // move, and only when there is at least one control.
            int startIndex = controls.FindIndex(A);
            if (startIndex >= 0)
            {
                navigator.SelectItemAt(startIndex, true, false);
                return;
            }

            if (controls.Count > 0)
                navigator.MoveHorizontal(true, false);
        }

        private string GetStatusText()
        {
            if (deckOptions == null)
                return StringTable.R();

            // The status text sits in a field read by reflection; a missing field, a null LocText
            // or blank text all yield the same StringTable.R() fallback.
            LocText status = GetFieldValue<LocText>(deckOptions, StringTable.nK());
            string text = status != null ? status.CurrentText : null;
            return string.IsNullOrWhiteSpace(text) ? StringTable.R() : text.Trim();
        }

        /// <summary>
        /// Each type in the hierarchy is searched in turn because Type.GetField with NonPublic does
        /// not return private fields declared on base classes; the result is null when no type
        /// declares the field or its value is not a T.
        /// </summary>
        private static T GetFieldValue<T>(object instance, string fieldName) where T : class
        {
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(instance) as T;
            }

            return null;
        }

        /// <summary>
        /// Orders rows top to bottom, then left to right: a button at (100, 500) gets -4999900 and
        /// one at (300, 200) gets -1999700, so the higher one sorts first; a y gap of one unit
        /// outweighs any x gap under 10000.
        /// </summary>
        private static float GetPositionKey(Transform transform)
        {
            Vector3 screen = transform.position;
            return -screen.y * 10000f + screen.x;
        }
    }

    // Language Select
    internal sealed partial class LanguageSelectNavigator : INamedTarget
    {
        private static LanguageSelectNavigator instance;
        private readonly ScreenManager screenManager;
        private readonly GridNavigator navigator;
        private LanguageSelect languageSelect;

        public string Name => StringTable.nk();

        public LanguageSelectNavigator(ScreenManager mod)
        {
            screenManager = mod;
            navigator = new GridNavigator(mod.Speech);
            instance = this;
        }

        public static void ApplyPatch(HarmonyLib.Harmony harmony, ScreenManager mod)
        {
            new LanguageSelectNavigator(mod);

            System.Reflection.MethodInfo initialize = AccessTools.Method(typeof(LanguageSelect), StringTable.nL());
            if (initialize == null) { FileLogger.LogError(StringTable.nl()); return; }

            HarmonyLib.HarmonyMethod postfix = new HarmonyLib.HarmonyMethod(AccessTools.Method(typeof(LanguageSelectNavigator), StringTable.nM()));
            harmony.Patch(initialize, postfix: postfix);
            FileLogger.Log(StringTable.nm());
        }

        /// <summary>
        /// Runs after each call of the patched method, but does nothing once the player has already
        /// picked a language.
        /// </summary>
        private static void Initialize_Postfix(LanguageSelect __instance)
        {
            if (instance == null) return;
            if (__instance.hasPlayerSelectedLanguage) return;

            instance.languageSelect = __instance;
            instance.screenManager.Push(instance);
        }

        public void Activate()
        {
            if (languageSelect == null || languageSelect.hasPlayerSelectedLanguage) return;

            // Buttons held in two private fields of LanguageSelect are left out of the navigable
            // list.
            HashSet<Button> hiddenControls = GetExcludedButtons(languageSelect);
            List<Selectable> controls = languageSelect.GetComponentsInChildren<Button>(false)
                .Where(button => !hiddenControls.Contains(button))
                .Cast<Selectable>()
                .OrderBy(control => GetPositionKey(control.transform))
                .ToList();

            // With no usable buttons the target stays pushed but announces nothing and keeps no
            // items.
            if (controls.Count == 0)
            {
                FileLogger.LogWarning(StringTable.nN());
                return;
            }

            navigator.SetItems(controls, null);
            // Unlike the deck options grid, both axes are enabled here while Tab stays off.
            navigator.AllowVertical = true;
            navigator.AllowHorizontal = true;
            navigator.AllowTab = false;

            // When a returns null the target's own Name is used, both as the paused title and for
            // the spoken text.
            string announcement = a(languageSelect) ?? Name;
            screenManager.SetPausedTitle(this, announcement);
            screenManager.Speech.A(announcement, true);
            navigator.MoveHorizontal(true, true);
        }

        public void Focus()
        {
            // Each of these handlers is a no-op once a language is chosen, which leaves Reset to
            // remove the target.
            if (languageSelect == null || languageSelect.hasPlayerSelectedLanguage) return;

            navigator.MoveVertical(true, true);
        }

        public void Exit()
        {
            if (languageSelect == null || languageSelect.hasPlayerSelectedLanguage) return;

            string announcement = a(languageSelect) ?? Name;
            screenManager.Speech.A(announcement, true);
            navigator.MoveVertical(true, true);
        }

        public string GetDescription()
        {
            // The first argument only tells whether a LanguageSelect instance is currently held.
            return string.Format(StringTable.nn(),
                languageSelect == null ? StringTable.no() : StringTable.nO(),
                navigator.Index);
        }

        public void Enter()
        {
        }

        public void Reset()
        {
            // Unlike the deck options Reset, languageSelect is not cleared here, so the same check
            // removes the target again on any later Reset.
            if (languageSelect == null || languageSelect.hasPlayerSelectedLanguage)
            {
                screenManager.Remove(this);
                return;
            }

            navigator.ResetPosition();
        }

        /// <summary>
        /// Only fields declared on LanguageSelect itself are searched; a missing field or a value
        /// that is not a Button is skipped without error.
        /// </summary>
        private static HashSet<Button> GetExcludedButtons(LanguageSelect instance)
        {
            HashSet<Button> hidden = new HashSet<Button>();
            Type type = typeof(LanguageSelect);

            if (type.GetField(StringTable.nP(), BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(instance) is Button backOnce)
                hidden.Add(backOnce);

            if (type.GetField(StringTable.np(), BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(instance) is Button backTwice)
                hidden.Add(backTwice);

            return hidden;
        }

        /// <summary>
        /// Same ordering as the deck options key: higher buttons first, then smaller x within a
        /// row.
        /// </summary>
        private static float GetPositionKey(Transform transform)
        {
            Vector3 screen = transform.position;
            return -screen.y * 10000f + screen.x;
        }
    }
}

/*
 * Speaks and navigates the game's error overlay. A Harmony postfix on
 * OverlayScreenGroup.OnActivate picks out ErrorOverlay instances and stores the one it sees. On
 * the first activation it asks the router to activate this handler, whose OnEnter rebuilds and
 * announces; on later activations it rebuilds and announces directly. Rebuild loads the overlay's
 * active buttons, in reading order, into the KeyboardNavigator and speaks the error text and then
 * the user-action text. Each Tick checks that the overlay's GameObject is still active; once it is
 * not, the handler clears its state and deactivates itself on the router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Localization;
using TPCI.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // ErrorOverlayScreen
    // The error overlay with its message and buttons.
    // This is a real overlay screen group (not a modal), so it belongs on the router.
    // Hooking OverlayScreenGroup.OnActivate means the frame is spoken in the
    // same instant the game shows it.
    internal sealed class ErrorOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor and read by the static postfix; Install creates the handler
        /// before patching, so the postfix never runs without it.
        /// </summary>
        private static ErrorOverlayScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private ErrorOverlay _overlay;
        /// <summary>
        /// True from the first activation until Tick sees the overlay gone; it decides whether an
        /// activation goes through the router or only rebuilds.
        /// </summary>
        private bool _active;

        public string Name
        {
            get { return "Error"; }
        }

        public ErrorOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;

            // Back closes the overlay.
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            _nav.OnBack = Close;
        }

        // The first button's own click handler is the game's supported exit; the group
        // is deactivated directly only when that button is not usable.
        private void Close()
        {
            // Items are sorted by ReadingOrder, so this is the leftmost button of the top row.
            Button close = _nav.Items.OfType<Button>().FirstOrDefault();
            if (close != null && close.isActiveAndEnabled && close.IsInteractable())
            {
                close.onClick?.Invoke();
                return;
            }

            // Fallback when there is no usable button; it does nothing if no overlay is bound.
            if (_overlay != null) _overlay.Deactivate();
        }

        // ---- Install ------------------------------------------------------

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new ErrorOverlayScreen(router);

            // Type.EmptyTypes selects the parameterless overload. Patching the base method means
            // the postfix fires for every overlay group, so the postfix must filter by type.
            MethodInfo onActivate = AccessTools.Method(typeof(OverlayScreenGroup), "OnActivate", Type.EmptyTypes);
            if (onActivate == null)
            {
                Log.Error("ErrorOverlayScreen: could not resolve OverlayScreenGroup.OnActivate");
                return;
            }

            harmony.Patch(onActivate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ErrorOverlayScreen), "Activate_Postfix")));

            Log.Info("ErrorOverlayScreen installed");
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // Harmony injects the patched object as __instance; overlay groups that are not
            // ErrorOverlay are ignored.
            if (_instance == null || !(__instance is ErrorOverlay overlay)) return;

            _instance._overlay = overlay;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                // Re-activation: rebind to the fresh instance and announce it again.
                _instance.Rebuild(announce: true);
            }
        }

        // ---- Lifecycle ----------------------------------------------------

        public void OnEnter()
        {
            Rebuild(announce: true);
        }

        public void OnResume()
        {
            Rebuild(announce: true);
        }

        public void OnExit()
        {
        }

        public void RespeakAll()
        {
            Rebuild(announce: true);
        }

        public string StateSignature()
        {
            if (_overlay == null) return "Error|dead";
            // Including the focus index and the message makes the signature change when either one
            // changes.
            return "Error|" + _nav.Index + "|" + Message();
        }

        public void Tick()
        {
            // Closed = the group's GameObject deactivated.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                // Resetting _active lets the next OnActivate go through router activation again;
                // clearing _overlay makes StateSignature report dead.
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }

            if (!Application.isFocused) return;

            _nav.Tick();
        }

        // ---- Content ------------------------------------------------------

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;

            // Passing false skips buttons on inactive GameObjects, and isActiveAndEnabled also
            // drops disabled Button components.
            List<Selectable> items = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .OrderBy(b => ReadingOrder(b.transform))
                .Cast<Selectable>()
                .ToList();

            _nav.SetItems(items);

            // The buttons sit side by side.
            _nav.AllowHorizontal = true;

            if (!announce) return;
            string msg = Message();
            // When both texts are empty, the screen name is spoken instead.
            _router.Speech.Say(string.IsNullOrWhiteSpace(msg) ? Name : msg, interrupt: true);
            if (items.Count > 0) _nav.FocusFirst();

            Log.Info("ErrorOverlay: " + msg + " | " + items.Count + " buttons");
        }

        private string Message()
        {
            if (_overlay == null) return "";

            // The error text first, then the instruction for the user.
            var parts = new List<string>(2);

            // The localized text is preferred; the TMP field is read only when the LocText is
            // missing or blank.
            string error = LocOf(ReadField<LocText>(_overlay, "errorLocText"))
                           ?? TmpOf(ReadField<TMP_Text>(_overlay, "errorText"));
            if (!string.IsNullOrWhiteSpace(error)) parts.Add(error);

            string action = LocOf(ReadField<LocText>(_overlay, "userActionLocText"))
                            ?? TmpOf(ReadField<TMP_Text>(_overlay, "userActionText"));
            if (!string.IsNullOrWhiteSpace(action)) parts.Add(action);

            // For example, an error of "Connection lost" and an action of "Try again" give
            // "Connection lost. Try again"; with only one part there is no separator.
            return string.Join(". ", parts);
        }

        private static string LocOf(LocText t)
        {
            string text = t != null ? t.CurrentText : null;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        private static string TmpOf(TMP_Text t)
        {
            string text = t != null ? t.text : null;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        // Walks the type chain, including non-public fields.
        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Type.GetField with Instance flags does not return private fields declared on base
            // types, so each type is asked in turn. The first field found with the name wins, and
            // a value that is not a T gives null.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        // Row (top down) then left to right, so Ctrl+Up/Down moves between rows.
        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // For example, a button at (100, 50) scores -499900 and one at (300, 50) scores
            // -499700, so the second follows the first. A button at y 40 scores about -400000 and
            // sorts after both.
            return -p.y * 10000f + p.x;
        }
    }
}

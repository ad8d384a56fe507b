/*
 * Voices the friend-options overlay and drives it from the keyboard. A postfix on
 * OverlayScreenGroup.OnActivate picks out FriendOptionsOverlayScreenGroup instances. The first
 * activation brings this handler in through the router; later ones rebuild and re-announce.
 * Rebuild reads the challenge and remove buttons from serialized fields, picks one close button
 * from the remaining buttons, and gives the list with custom labels to the KeyboardNavigator. Tick
 * drops the handler once the overlay's GameObject is inactive. Otherwise it sends Return on the
 * close button to the group's own Close before the navigator runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.UI.PlaySubGroups;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // FriendOptionsOverlayScreen
    // The options overlay for a friend's deck. It has two options, Challenge and Remove,
    // held in the serialized challengeOption/removeOption buttons, plus a close button.
    internal sealed class FriendOptionsOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Static reference used by the static postfix; it is set in the constructor, which Install
        /// calls before patching.
        /// </summary>
        private static FriendOptionsOverlayScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private FriendOptionsOverlayScreenGroup _overlay;
        /// <summary>
        /// Chosen again on every Rebuild. Tick and OptionLabel compare against it by reference, so
        /// it must always point to the current overlay's button.
        /// </summary>
        private Selectable _closeButton;
        /// <summary>
        /// Separates a first activation, which goes through the router, from a re-activation, which
        /// only rebuilds.
        /// </summary>
        private bool _active;

        public string Name
        {
            get { return "Friend options"; }
        }

        public FriendOptionsOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;

            // Back closes the overlay. No tab navigation on this overlay.
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new FriendOptionsOverlayScreen(router);

            // This is the same base method the error overlay handler patches. Harmony chains
            // several postfixes on one method, and each handler filters for its own group type.
            MethodInfo onActivate = AccessTools.Method(typeof(OverlayScreenGroup), "OnActivate", Type.EmptyTypes);
            if (onActivate == null)
            {
                Log.Error("FriendOptionsOverlayScreen: could not resolve OverlayScreenGroup.OnActivate");
                return;
            }

            harmony.Patch(onActivate,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(FriendOptionsOverlayScreen), "Activate_Postfix")));

            Log.Info("FriendOptionsOverlayScreen installed");
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // Any overlay group that is not a friend-options group is ignored.
            if (_instance == null || !(__instance is FriendOptionsOverlayScreenGroup overlay))
                return;

            _instance._overlay = overlay;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                _instance.Rebuild(announce: true);
            }
        }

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
            if (_overlay == null) return "FriendOptions|dead";
            // The focus index and the header text make the signature change when either one
            // changes.
            return "FriendOptions|" + _nav.Index + "|" + Header();
        }

        public void Tick()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                _active = false;
                // _active is reset so the next activation routes through the router again;
                // _overlay is cleared so StateSignature reports dead.
                _router.Deactivate(this);
                _overlay = null;
                return;
            }

            if (!Application.isFocused) return;

            // On the close button, Return closes through the group instead of clicking.
            if (_closeButton != null && _nav.Current == _closeButton)
            {
                // Only Return and KeypadEnter are intercepted; every other key, and Return on any
                // other item, reaches the navigator unchanged.
                if (Input.GetKeyDown(KeyCode.Return) ||
                    Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    Close();
                    // Returning skips _nav.Tick, so the same key press is not handled a second
                    // time.
                    return;
                }
            }

            _nav.Tick();
        }

        // ---- Close -------------------------------------------------------

        private void Close()
        {
            // When no overlay is bound, a Back press does nothing.
            _overlay?.Close();
        }

        // ---- Content -----------------------------------------------------

        // Challenge and remove come from the two serialized buttons; the close button is
        // the first remaining top-level, non-full-screen button, preferring one named "close".
        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;

            var items = new List<Selectable>();
            Button challenge = ReadField<Button>(_overlay, "challengeOption");
            Button remove = ReadField<Button>(_overlay, "removeOption");
            // Keeps the two option buttons out of the close-button search and tags them "(opt)" in
            // the log.
            var known = new HashSet<Button>();

            // Missing or inactive options are skipped, so the list can start with zero, one or two
            // options.
            if (challenge != null && challenge.isActiveAndEnabled)
            {
                items.Add(challenge);
                known.Add(challenge);
            }
            if (remove != null && remove.isActiveAndEnabled)
            {
                items.Add(remove);
                known.Add(remove);
            }

            // Candidates exclude the options, buttons inside another button below the overlay
            // root, and buttons that cover more than 60% of the screen.
            List<Button> chrome = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled && !known.Contains(b))
                .Where(b => !IsNested(b, _overlay.transform))
                .Where(b => !IsFullScreen(b))
                .OrderBy(b => ReadingOrder(b.transform))
                .ToList();

            // The name match ignores case, so "CloseButton" and "btn_close" both qualify.
            // Otherwise the first remaining button in reading order is used; with none left, there
            // is no close item.
            _closeButton = chrome.FirstOrDefault(
                b => b.gameObject.name.ToLowerInvariant().Contains("close"))
                ?? chrome.FirstOrDefault();
            if (_closeButton != null) items.Add(_closeButton);

            // OptionLabel announces the chosen close button as "Close" whatever its own text;
            // other items use the default label.
            _nav.SetItems(items, OptionLabel);
            _nav.AllowVertical = true;
            _nav.AllowHorizontal = true;

            if (!announce) return;
            string header = Header();
            _router.Speech.Say(string.IsNullOrWhiteSpace(header) ? Name : header, interrupt: true);
            // The first item is challenge when it is active, then remove, then close.
            if (items.Count > 0) _nav.FocusFirst();

            LogButtons(known);
        }

        private string OptionLabel(Selectable s)
        {
            if (s == _closeButton) return "Close";
            return KeyboardNavigator.DefaultLabel(s);
        }

        // ---- Vocabulary --------------------------------------------------

        // The header text as the game shows it, trimmed; the screen name when empty.
        private string Header()
        {
            TMP_Text t = ReadField<TMP_Text>(_overlay, "headerText");
            string text = t != null ? t.text : null;
            // Header never returns blank, so the announcement and signature always carry text.
            return string.IsNullOrWhiteSpace(text) ? Name : text.Trim();
        }

        // Through the base type chain, so a field declared on a base class is found too.
        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks base types, because private fields declared on a base class are not returned
            // for the derived type.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        // A Button with a Button ancestor below the overlay root is nested.
        private static bool IsNested(Button b, Transform root)
        {
            // The walk stops at the root, so a Button on the overlay root itself does not make a
            // child nested.
            for (Transform p = b.transform.parent; p != null && p != root; p = p.parent)
                if (p.GetComponent<Button>() != null) return true;
            return false;
        }

        // Width*height against the screen: more than 60% counts as a full-screen blocker.
        private static bool IsFullScreen(Button b)
        {
            var rt = b.transform as RectTransform;
            if (rt == null) return false;

            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            Canvas canvas = b.GetComponentInParent<Canvas>();
            // WorldToScreenPoint needs a null camera for ScreenSpaceOverlay canvases; other render
            // modes use the canvas's worldCamera.
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so entries 0 and 2 are opposite corners.
            Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);

            var width = Mathf.Abs(max.x - min.x);
            var height = Mathf.Abs(max.y - min.y);
            // On a 1920x1080 screen the threshold is 1244160 square pixels: a 1600x900 button
            // (1440000) is excluded, and an 800x600 one (480000) is kept.
            return width * height > 0.6f * Screen.width * Screen.height;
        }

        // Logs every active button with its classification: (opt), (nested) or (blocker).
        private void LogButtons(HashSet<Button> known)
        {
            if (_overlay == null) return;

            // Tags are checked in order: option first, then nested, then blocker, so each button
            // gets at most one tag.
            IEnumerable<string> buttons = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .Select(b => b.gameObject.name + (known.Contains(b)
                    ? "(opt)" : IsNested(b, _overlay.transform) ? "(nested)" : IsFullScreen(b)
                    ? "(blocker)" : ""));

            Log.Info("FriendOptions: " + Header() + " | buttons=[" + string.Join(", ", buttons) + "]");
        }

        // Row (top down) then left to right, so Ctrl+Up/Down moves between rows.
        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // For example, buttons at (100, 50) and (300, 50) score -499900 and -499700, so they
            // keep left-to-right order. Anything at y 40 sorts after both.
            return -p.y * 10000f + p.x;
        }
    }
}

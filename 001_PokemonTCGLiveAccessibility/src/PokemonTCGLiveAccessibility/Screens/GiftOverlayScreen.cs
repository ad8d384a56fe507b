/*
 * Gives speech access to the game's gift-granting overlay. Harmony postfixes on its activation and
 * deactivation methods hand one static handler to the screen router. While the handler is active,
 * Tick reads the arrow keys and Enter each frame, and private overlay fields found by reflection
 * supply the text components, the claim button and the reward holder. Present rebuilds a list of
 * non-blank lines and speaks them joined, and ReadLine steps through that list by index. The
 * handler removes itself from the router when the overlay is gone or hidden.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// Gift-grant overlay: announces its super title, title, body,
    /// gift name and reward count; Up/Down step through those lines,
    /// Enter presses the claim button.
    internal sealed class GiftOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static Harmony postfixes can reach the handler; a later
        /// construction replaces it.
        /// </summary>
        static GiftOverlayScreen _instance;
        readonly ScreenRouter _router;
        GiftGrantingOverlay _overlay;
        /// <summary>
        /// Tracks whether the router holds this handler, so a repeated activation re-announces
        /// instead of activating twice.
        /// </summary>
        bool _active;
        public string Name { get { return "Gift"; } }

        readonly List<string> _lines = new List<string>();
        int _lineIndex = -1;

        /// <summary>
        /// Private overlay fields resolved by name once; any of them may be null if not found, and
        /// every use checks for that.
        /// </summary>
        static readonly FieldInfo ClaimBtnF =
            AccessTools.Field(typeof(GiftGrantingOverlay), "claimButton");
        static readonly FieldInfo SuperTitleF =
            AccessTools.Field(typeof(GiftGrantingOverlay), "superTitleLoc");
        static readonly FieldInfo TitleF =
            AccessTools.Field(typeof(GiftGrantingOverlay), "titleLoc");
        static readonly FieldInfo BodyF =
            AccessTools.Field(typeof(GiftGrantingOverlay), "bodyLoc");
        static readonly FieldInfo GiftNameF =
            AccessTools.Field(typeof(GiftGrantingOverlay), "giftNameLoc");
        static readonly FieldInfo RewardHolderF =
            AccessTools.Field(typeof(GiftGrantingOverlay), "rewardHolder");

        public GiftOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        /// <summary>
        /// The constructor call sets the static instance. ActivateGiftPopup must resolve or nothing
        /// is patched, while OnDeActivate is optional because Tick also notices a hidden or lost
        /// overlay.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new GiftOverlayScreen(router);
            MethodInfo a = AccessTools.Method(
                typeof(GiftGrantingOverlay), "ActivateGiftPopup");
            if (a == null) {
                Log.Error("GiftOverlayScreen: could not resolve " +
                          "GiftGrantingOverlay.ActivateGiftPopup");
                return;
            }
            harmony.Patch(a, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(GiftOverlayScreen),
                    "Activate_Postfix")));
            MethodInfo o = AccessTools.Method(
                typeof(GiftGrantingOverlay), "OnDeActivate");
            if (o != null) {
                harmony.Patch(o, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(GiftOverlayScreen),
                        "Deactivate_Postfix")));
            }

            Log.Info("GiftOverlayScreen installed");
        }

        /// <summary>
        /// Harmony passes the patched overlay as __instance after the original method has run.
        /// </summary>
        static void Activate_Postfix(GiftGrantingOverlay __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            if (!_instance._active) {
                _instance._active = true;
                _instance._router.Activate(_instance);
            } else {
                _instance.Present(announce: true);
            }
        }

        static void Deactivate_Postfix(GiftGrantingOverlay __instance)
        {
            // Ignores deactivation of any overlay other than the one being tracked.
            if (_instance == null || _instance._overlay != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._overlay = null;
        }

        public void OnEnter() { Present(announce: true); }
        public void OnResume() { Present(announce: true); }
        public void OnExit() { }
        public void RespeakAll() { Present(announce: true); }

        /// <summary>
        /// The signature changes when the line index changes or the overlay is lost.
        /// </summary>
        public string StateSignature()
        {
            return _overlay == null ? "Gift|dead" : "Gift|" + _lineIndex;
        }

        public void Tick()
        {
            // The overlay was lost without the deactivate postfix running, so the handler leaves
            // the router.
            if (_overlay == null) {
                _active = false;
                _router.Deactivate(this);
                return;
            }
            // Skips input while the game window lacks focus, so keys pressed in other windows are
            // not acted on.
            if (!Application.isFocused) return;
            if (!_overlay.gameObject.activeInHierarchy) {
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow)) {
                ReadLine(1);
            } else if (Input.GetKeyDown(KeyCode.UpArrow)) {
                ReadLine(-1);
            } else if (Input.GetKeyDown(KeyCode.Return) ||
                       Input.GetKeyDown(KeyCode.KeypadEnter)) {
                // Enter invokes the claim button's onClick directly; if the field or button is
                // missing, speech reports it instead.
                var b = ClaimBtnF?.GetValue(_overlay) as Button;
                if (b != null) {
                    b.onClick.Invoke();
                } else {
                    _router.Speech.Say("Can't claim the gift", true);
                }
            }
        }

        void Present(bool announce)
        {
            BuildLines();
            // Reset so that the next Down starts again from the first line.
            _lineIndex = -1;
            if (!announce) return;
            string l = string.Join(". ", _lines);
            // Falls back to the screen name when no line has any text.
            _router.Speech.Say(string.IsNullOrWhiteSpace(l) ? Name : l, true);
            Log.Info("GiftOverlay: " + (_lines.Count > 0 ? _lines[0] : Name));
        }

        void BuildLines()
        {
            _lines.Clear();
            AddIf(Tmp(SuperTitleF));
            AddIf(Tmp(TitleF));
            AddIf(Tmp(BodyF));
            AddIf(Tmp(GiftNameF));
            int n = RewardCount();
            if (n > 0) {
                // For example, 3 active children give "3 rewards".
                _lines.Add(n == 1 ? "1 reward" : n + " rewards");
            }
        }

        void ReadLine(int dir)
        {
            // With 5 lines at index 4, Down gives 5, which is out of range, so the index stays at
            // 4 and nothing is spoken. Up from index 0 gives -1, which resets the index without
            // speaking.
            if (_lines.Count == 0) return;
            int n = _lineIndex + dir;
            if (n < 0) {
                _lineIndex = -1;
                return;
            }
            if (n >= _lines.Count) return;
            _lineIndex = n;
            _router.Speech.Say(_lines[_lineIndex], interrupt: true);
        }

        int RewardCount()
        {
            var h = RewardHolderF?.GetValue(_overlay) as Transform;
            if (h is null) return 0;
            int n = 0;
            // Only direct children are counted, and children with activeSelf false are skipped.
            foreach (Transform c in h) {
                if (c != null && c.gameObject.activeSelf) n++;
            }
            return n;
        }

        /// <summary>
        /// Reads the text of a TMP_Text on the component, or else of its first active child. It
        /// returns null when the field, component, active object or text is missing or blank, so
        /// AddIf then skips that line.
        /// </summary>
        string Tmp(FieldInfo field)
        {
            if (field == null || _overlay == null) return null;
            var c = field.GetValue(_overlay) as Component;
            if (c is null || !c.gameObject.activeInHierarchy) return null;
            var t = c.GetComponent<TMP_Text>()
                ?? c.GetComponentInChildren<TMP_Text>(false);
            return (t != null && !string.IsNullOrWhiteSpace(t.text))
                ? t.text : null;
        }

        void AddIf(string s)
        {
            if (!string.IsNullOrWhiteSpace(s)) _lines.Add(s);
        }
    }
}

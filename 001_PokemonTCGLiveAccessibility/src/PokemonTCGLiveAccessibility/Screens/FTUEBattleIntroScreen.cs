/*
 * Voices the first-time battle intro canvas and lets the keyboard reach its buttons. Harmony
 * postfixes on FTUEManager's ChangeBattleText, CloseBattleCanvas and PlayBattle move the handler
 * into and out of the router. A single static instance, created by Install, is what those static
 * postfixes act on. Every read goes through the manager's CurrentParts, fetched by reflection on
 * each call, so the canvas, texts and buttons come from the manager's current parts. The title and
 * body are spoken together, then focus lands on the first visible button among play, skip this and
 * skip all.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    internal sealed class FTUEBattleIntroScreen : IScreenHandler
    {
        public string Name { get { return "FTUEBattleIntro"; } }

        /// <summary>
        /// Set by the constructor; the static Harmony postfixes have no instance of their own and
        /// reach the handler through this.
        /// </summary>
        private static FTUEBattleIntroScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;

        public FTUEBattleIntroScreen(ScreenRouter router)
        {
            _router = router;
            _nav = new KeyboardNavigator(router.Speech);
            _instance = this;
        }

        /// <summary>
        /// If ChangeBattleText cannot be resolved, this returns before patching the two hide
        /// methods as well.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new FTUEBattleIntroScreen(router);

            var onShow = AccessTools.Method(typeof(FTUEManager), "ChangeBattleText");
            if (onShow == null) { Log.Error("FTUEBattleIntroScreen: ChangeBattleText not found"); return; }
            harmony.Patch(onShow, postfix: new HarmonyMethod(AccessTools.Method(typeof(FTUEBattleIntroScreen), nameof(CanvasShown_Postfix))));

            // Both closing paths share one postfix, and a missing method is only logged so the
            // other one is still patched.
            foreach (var n in new[] { "CloseBattleCanvas", "PlayBattle" })
            {
                var m = AccessTools.Method(typeof(FTUEManager), n);
                if (m == null) { Log.Error("FTUEBattleIntroScreen: " + n + " not found"); continue; }
                harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(FTUEBattleIntroScreen), nameof(CanvasHidden_Postfix))));
            }

            Log.Info("FTUEBattleIntroScreen installed");
        }

        // If we are not the active handler, push; otherwise just refresh in place so focus is
        // not disturbed mid-read.
        private static void CanvasShown_Postfix()
        {
            // The text change can arrive while the canvas is inactive; in that case the handler
            // removes itself instead of speaking stale text.
            if (_instance == null) return;
            if (!_instance.IsOpen) { _instance.Close(); return; }

            if (_instance.IsActiveHandler)
            {
                _instance.BuildNav();
                _instance.Announce();
                return;
            }

            _instance._router.Activate(_instance);
        }

        private static void CanvasHidden_Postfix() { if (_instance != null) _instance.Close(); }

        /// <summary>
        /// Compares by reference, so only this exact object counts as the active handler.
        /// </summary>
        private bool IsActiveHandler { get { return ReferenceEquals(_router.Active, this); } }

        public void OnEnter() { BuildNav(); Announce(); }
        /// <summary>
        /// Rebuilds because buttons may have been shown or hidden while another handler was on top,
        /// then re-speaks the focused button instead of the intro text.
        /// </summary>
        public void OnResume() { BuildNav(); _nav.RefocusCurrent(announce: true, interrupt: true); }
        public void OnExit() { }
        public void RespeakAll() { Announce(); }

        public string StateSignature()
        {
            // Including the title, body and focus index means a change to any of them yields a
            // different signature.
            if (!IsOpen) return "FTUEBattleIntro|dead";
            var (title, body) = ReadTexts();
            return "FTUEBattleIntro|" + title + "|" + body + "|" + _nav.Index;
        }

        public void Tick()
        {
            // Closes as soon as the canvas is inactive, which covers hides that do not go through
            // the patched methods.
            if (!IsOpen) { Close(); return; }
            _nav.Tick();
        }

        private void Close() { _router.Deactivate(this); }

        private void BuildNav()
        {
            var parts = GetCurrentParts();
            var items = new List<Selectable>();
            if (parts != null)
            {
                // The order here is the navigation order: play, skip this, skip all; null or
                // inactive buttons are left out, so the list can be empty.
                if (parts.playButton != null && parts.playButton.gameObject.activeInHierarchy) items.Add(parts.playButton);
                if (parts.skipThisButton != null && parts.skipThisButton.gameObject.activeInHierarchy) items.Add(parts.skipThisButton);
                if (parts.skipAllButton != null && parts.skipAllButton.gameObject.activeInHierarchy) items.Add(parts.skipAllButton);
            }
            _nav.SetItems(items);
            _nav.ForceFlatVertical();
            _nav.AllowTab = false;
        }

        private void Announce()
        {
            var (title, body) = ReadTexts();
            // With title T and body B this speaks "T. B"; if one is blank only the other is
            // spoken, and if both are blank nothing is said.
            string line = string.IsNullOrWhiteSpace(title) ? body
                : string.IsNullOrWhiteSpace(body) ? title
                : title + ". " + body;
            if (!string.IsNullOrWhiteSpace(line)) _router.Speech.Say(line, interrupt: true);
            // The text interrupts earlier speech; the first button is announced without
            // interrupting, so it follows the text.
            _nav.FocusFirst(announce: true, interruptPrior: false);
        }

        private (string, string) ReadTexts()
        {
            var parts = GetCurrentParts();
            // The null-conditional chain yields nulls when the parts or text components are
            // missing, which Announce treats as blank.
            return (parts?.battleCountText?.CurrentText, parts?.battleText?.CurrentText);
        }

        private bool IsOpen
        {
            get
            {
                var canvas = GetCurrentParts()?.battleCanvas;
                return canvas != null && canvas.activeInHierarchy;
            }
        }

        private FTUEManagerParts GetCurrentParts()
        {
            var mgr = ManagerSingleton<FTUEManager>.instance;
            // A null result is treated as closed by IsOpen and as empty by BuildNav and ReadTexts.
            if (mgr == null || CurrentPartsGetter == null) return null;
            return CurrentPartsGetter.Invoke(mgr, null) as FTUEManagerParts;
        }

        /// <summary>
        /// Resolved once for the class; CurrentParts is only reached through this getter.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CurrentPartsGetter =
            AccessTools.PropertyGetter(typeof(FTUEManager), "CurrentParts");
    }
}

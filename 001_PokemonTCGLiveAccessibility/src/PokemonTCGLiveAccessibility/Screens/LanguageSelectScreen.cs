/*
 * Presents the game's language picker with speech until the player has chosen a language. Install
 * creates the single handler and adds a postfix to LanguageSelect.Initialize. The postfix records
 * the component and activates the handler only when no language has been selected yet. OnEnter
 * collects the buttons under the component, leaving out two debug buttons read by reflection, and
 * sorts them in reading order. It then sets and speaks the prompt and focuses the first button.
 * Tick deactivates the handler once hasPlayerSelectedLanguage becomes true or the component is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // =========================================================================
    // Language select screen. The language buttons are discovered from the live
    // object rather than a hardcoded language list.
    // =========================================================================
    internal sealed partial class LanguageSelectScreen : IScreenHandler
    {
        /// <summary>
        /// The static postfix reaches the handler through this field. The constructor sets it.
        /// </summary>
        private static LanguageSelectScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private LanguageSelect _ls;

        public string Name { get { return "Select Language"; } }

        public LanguageSelectScreen(ScreenRouter router)
        {
            _router = router;
            _nav = new KeyboardNavigator(router.Speech);
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new LanguageSelectScreen(router);

            MethodInfo init = AccessTools.Method(typeof(LanguageSelect), "Initialize");
            if (init == null)
            {
                Log.Error("LanguageSelectScreen: could not resolve LanguageSelect.Initialize");
                return;
            }
            var post = new HarmonyMethod(
                AccessTools.Method(typeof(LanguageSelectScreen), "Initialize_Postfix"));
            harmony.Patch(init, postfix: post);
            Log.Info("LanguageSelectScreen installed (patched LanguageSelect.Initialize)");
        }

        // ---------- harmony hook ----------

        private static void Initialize_Postfix(LanguageSelect __instance)
        {
            if (_instance == null)
            {
                return;
            }
            // Once a language has been chosen, initializing does not reopen the picker.
            if (__instance.hasPlayerSelectedLanguage)
            {
                return;
            }
            _instance._ls = __instance;
            _instance._router.Activate(_instance);
        }

        // ---------- IScreenHandler ----------

        public void OnEnter()
        {
            if (_ls == null || _ls.hasPlayerSelectedLanguage)
            {
                return;
            }

            // Buttons held in the skipDebugButton and disablePTCSButton fields are kept out of the
            // navigable list.
            HashSet<Button> debug = CollectDebugButtons(_ls);
            var buttons = _ls.GetComponentsInChildren<Button>(false)
                .Where(delegate (Button b) { return !debug.Contains(b); })
                .OrderBy(delegate (Button b) { return ReadingOrder(b.transform); })
                .Cast<Selectable>()
                .ToList();

            // With no buttons, the navigator keeps its previous items and nothing is spoken. The
            // handler stays active until Tick releases it.
            if (buttons.Count == 0)
            {
                Log.Warn("LanguageSelectScreen: no language buttons discovered under LanguageSelect");
                return;
            }

            _nav.SetItems(buttons, null);
            // Both arrow axes move through the list, while Tab does not.
            _nav.AllowVertical = true;
            _nav.AllowHorizontal = true;
            _nav.AllowTab = false;

            // Name is used when ReadTitleText returns null. The same prompt is set as the router's
            // title and spoken.
            string prompt = (ReadTitleText(_ls) ?? Name);
            _router.SetCurrentTitle(this, prompt);
            _router.Speech.Say(prompt, true);
            _nav.FocusFirst(true, true);
        }

        public void OnResume()
        {
            if (_ls == null || _ls.hasPlayerSelectedLanguage)
            {
                return;
            }
            // Resuming refocuses the current button without repeating the prompt. RespeakAll
            // speaks the prompt first.
            _nav.RefocusCurrent(true, true);
        }

        public void RespeakAll()
        {
            if (_ls == null || _ls.hasPlayerSelectedLanguage)
            {
                return;
            }
            string prompt = (ReadTitleText(_ls) ?? Name);
            _router.Speech.Say(prompt, true);
            _nav.RefocusCurrent(true, true);
        }

        public string StateSignature()
        {
            // The signature changes with the focused index and when the component is dropped.
            return "LangSelect|" + (_ls == null ? "dead" : "live") + "|" + _nav.Index;
        }

        public void OnExit() { }

        public void Tick()
        {
            // This covers both a finished selection and a destroyed component, since Unity's ==
            // null is true for destroyed objects.
            if (_ls == null || _ls.hasPlayerSelectedLanguage)
            {
                _router.Deactivate(this);
                return;
            }
            _nav.Tick();
        }

        // ---------- helpers ----------

        private static HashSet<Button> CollectDebugButtons(LanguageSelect ls)
        {
            var hs = new HashSet<Button>();
            Type t = typeof(LanguageSelect);
            // These private fields are read by name. A missing field or a null value is simply
            // left out through the ?. operator.
            var skip = t.GetField("skipDebugButton", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(ls) as Button;
            if (skip != null)
            {
                hs.Add(skip);
            }
            var ptcs = t.GetField("disablePTCSButton", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(ls) as Button;
            if (ptcs != null)
            {
                hs.Add(ptcs);
            }
            return hs;
        }

        // top-down, then left-to-right reading order
        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // This uses the same formula as the deck options screen. For example, y 50 gives
            // -500000 plus x, so higher buttons come first.
            return (-p.y * 10000f) + p.x;
        }
    }
}

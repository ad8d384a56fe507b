/*
 * Speaks the game's startup loading messages while the game loads. Install creates the single
 * handler and patches UpdateLoadString. Each call of that method passes the component and its step
 * and final flag to OnProgress, which reads the text by reflection, strips a trailing counter, and
 * activates the handler with the ScreenRouter at the start of a load and deactivates it at the
 * end. _lastPhrase suppresses repeats and is what OnResume and RespeakAll say again.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Loading screen, driven by a postfix on StartupScreenText.UpdateLoadString.
    internal sealed class LoadingScreen : IScreenHandler
    {
        /// <summary>
        /// Static so the static postfix can reach the handler; each constructor call replaces it.
        /// </summary>
        private static LoadingScreen _instance;
        private readonly ScreenRouter _router;
        private static readonly Regex TrailingNumbers =
            new Regex(@"\s*\d+\s*[/\\]\s*\d+\s*$",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        private StartupScreenText _sst;
        /// <summary>
        /// Cleared on final, so the next load speaks its first phrase even if it matches the last
        /// one.
        /// </summary>
        private string _lastPhrase;
        private bool _active;

        public string Name { get { return "Loading"; } }

        public LoadingScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The discard is enough because the constructor stores itself in _instance.
            _ = new LoadingScreen(router);

            MethodInfo m = AccessTools.Method(typeof(StartupScreenText), "UpdateLoadString");
            // Without the patch the handler exists but is never activated.
            if (m == null)
            {
                Log.Error("LoadingScreen: could not resolve StartupScreenText.UpdateLoadString");
                return;
            }

            var post = new HarmonyMethod(AccessTools.Method(typeof(LoadingScreen), nameof(UpdateLoadString_Postfix)));
            harmony.Patch(m, postfix: post);
            Log.Info("LoadingScreen installed (patched StartupScreenText.UpdateLoadString)");
        }

        // Harmony postfix; __instance is the StartupScreenText component being updated.
        private static void UpdateLoadString_Postfix(StartupScreenText __instance, int step, bool final)
        {
            if (_instance == null) return;
            _instance._sst = __instance;
            _instance.OnProgress(step, final);
        }

        // Activates on the first step > 0 or on final, speaks each new phrase, and
        // deactivates on final.
        private void OnProgress(int step, bool final)
        {
            if (_sst == null) return;
            string phrase = ReadPhrase(_sst);

            // Non-final calls with step 0 neither activate the handler nor speak; the first step
            // above 0 activates it, and its phrase is spoken in the same call.
            if (!_active && (step > 0 || final))
            {
                _active = true;
                _router.Activate(this);
            }
            if (!_active) return;

            if (!string.IsNullOrEmpty(phrase) && phrase != _lastPhrase)
            {
                _lastPhrase = phrase;
                // Queued rather than interrupting, so quick successive phrases are all heard.
                _router.Speech.Say(phrase, interrupt: false);
            }

            // On final the phrase is spoken first, and only then is the handler deactivated.
            if (final)
            {
                _active = false;
                _router.Deactivate(this);
                _lastPhrase = null;
            }
        }

        public void OnEnter() { }

        public void OnResume()
        {
            if (!string.IsNullOrEmpty(_lastPhrase))
                _router.Speech.Say(_lastPhrase, interrupt: false);
        }

        public void OnExit() { }

        public void RespeakAll()
        {
            if (!string.IsNullOrEmpty(_lastPhrase))
                _router.Speech.Say(_lastPhrase, interrupt: false);
        }

        public string StateSignature() => "Loading|" + _lastPhrase;

        public void Tick()
        {
            // Patch-driven: no polling.
        }

        // Read the current phrase from the loadingText TMP field, stripping a trailing
        // step/total counter.
        private static string ReadPhrase(StartupScreenText sst)
        {
            const string fieldName = "loadingText";
            // A missing field or a non-TMP value gives "", and OnProgress then speaks nothing.
            FieldInfo f = typeof(StartupScreenText).GetField(fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            TMP_Text txt = f?.GetValue(sst) as TMP_Text;
            string s = txt?.text ?? "";
            return TrailingNumbers.Replace(s, "").Trim();
        }
    }
}

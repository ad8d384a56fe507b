/*
 * Gives speech and keyboard access to the prompt that exchanges all Credits for cards. A Harmony
 * postfix on the shared OverlayScreenGroup.OnActivate keeps only CraftAllConfirmOverlay instances
 * and stores the overlay on the single registered handler. On first activation it hands the
 * handler to the router; on a repeat activation it rebuilds and re-announces. Rebuild gives the
 * overlay's visible buttons to the KeyboardNavigator in reading order and speaks the header and
 * cost. Tick releases the handler once the overlay is gone or hidden.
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
using _Rainier.Scripts.UI.DeckEditor.Collection;
using TMP_Text = TMPro.TMP_Text;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The modal that asks to redeem ALL Credits for exchangeable cards. Activated on OverlayScreenGroup.
    /// OnActivate (rather than the instance constructor) because .ctor postfixes are unstable in IL2CPP-MelonLoader.
    /// OnActivate is the lifecycle hook the game calls and it is reliable here.
    /// </summary>
    internal sealed class CraftAllConfirmOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// The most recently constructed handler; the static postfix reaches instance state through
        /// it and does nothing while it is null.
        /// </summary>
        private static CraftAllConfirmOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private CraftAllConfirmOverlay _overlay;
        private bool _active;
        public string Name => "Exchange cards";

        public CraftAllConfirmOverlayScreen(ScreenRouter router)
        {
            _router = router; _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            // Back from the navigator deactivates the game overlay; Tick notices it is inactive
            // and tears the handler down.
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new CraftAllConfirmOverlayScreen(router);
            MethodInfo onActivate = AccessTools.Method(typeof(OverlayScreenGroup), "OnActivate", Type.EmptyTypes);
            // If the method cannot be resolved, nothing is patched and the handler is never
            // activated.
            if (onActivate == null) { Log.Error("CraftAllConfirmOverlayScreen: could not resolve OverlayScreenGroup.OnActivate"); return; }
            harmony.Patch(onActivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftAllConfirmOverlayScreen), nameof(Activate_Postfix))));
            Log.Info("CraftAllConfirmOverlayScreen installed");
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // The patch sits on the base group, so every overlay's activation lands here; the type
            // test keeps only this prompt.
            if (!(__instance is CraftAllConfirmOverlay overlay) || _instance == null) return;
            _instance._overlay = overlay;
            // A repeat activation while already active rebuilds in place rather than registering
            // with the router a second time.
            if (!_instance._active) { _instance._active = true; _instance._router.Activate(_instance); }
            else _instance.Rebuild(true);
        }

        public void OnEnter() => Rebuild(true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(announce: true);
        public string StateSignature() => _overlay == null ? "Exchange|dead" : $"Exchange|{_nav.Index}|{Message()}";

        public void Tick()
        {
            // Clearing _active lets the next OnActivate register the handler with the router
            // again.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) { _active = false; _router.Deactivate(this); _overlay = null; return; }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        // Deactivating the game group invokes the OnExit wired in by the opener, which closes the popup.
        private void Close() => _overlay?.Deactivate();

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            // The list is rebuilt on each call, so buttons shown or enabled since the last rebuild
            // are picked up.
            List<Selectable> items = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled).OrderBy(b => ReadingOrder(b.transform))
                .Cast<Selectable>().ToList();
            _nav.SetItems(items);
            _nav.AllowHorizontal = true;      // left/right moves between the confirm/cancel row
            if (!announce) return;
            string msg = Message();
            _router.Speech.Say(string.IsNullOrWhiteSpace(msg) ? Name : msg, interrupt: true);
            if (items.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
        }

        // The header and the cost are the whole point of the prompt.
        private string Message()
        {
            if (_overlay == null) return Name;
            string header = TmpOf(ReadField<TMP_Text>(_overlay, "headerLabel"));
            string cost = TmpOf(ReadField<TMP_Text>(_overlay, "costLabel"));
            var parts = new List<string>(2);
            if (!string.IsNullOrWhiteSpace(header)) parts.Add(header);
            if (!string.IsNullOrWhiteSpace(cost)) parts.Add("cost " + cost);
            // Example: a cost label of "1200" after a header gives "<header>. cost 1200"; if both
            // labels are blank or unreadable, the result is just Name.
            return parts.Count == 0 ? Name : string.Join(". ", parts);
        }

        private static string TmpOf(TMP_Text t) { string s = t != null ? t.text : null; return string.IsNullOrWhiteSpace(s) ? null : s; }

        /// <summary>
        /// Walks up through base types because GetField with NonPublic does not return private
        /// fields declared on a base class. The first field with the name wins, and a value of
        /// another type gives null.
        /// </summary>
        private static T ReadField<T>(object inst, string name) where T : class
        {
            for (Type t = inst.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(inst) as T;
            }
            return null;
        }

        /// <summary>
        /// Higher y sorts first, then smaller x. Example: (x 50, y 100) scores -999950 and (x 0, y
        /// 50) scores -500000, so the upper button comes first.
        /// </summary>
        private static float ReadingOrder(Transform t) { Vector3 p = t.position; return -p.y * 10000f + p.x; }
    }
}

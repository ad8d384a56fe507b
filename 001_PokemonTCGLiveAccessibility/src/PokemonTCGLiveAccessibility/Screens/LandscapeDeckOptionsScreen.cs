/*
 * Makes the deck options popup keyboard-navigable and spoken. Install creates the single handler
 * and adds a postfix to the popup's ShowPopup method. The postfix records the popup and then does
 * one of two things: on the first call it activates the handler with the router, and on later
 * calls it rebuilds the item list. Each rebuild collects the active, enabled buttons in reading
 * order. With announcement on, it speaks the name and deck title and focuses the first button
 * whose text contains a letter. Tick releases the handler and forgets the popup once the popup is
 * no longer active in the hierarchy.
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
    // LandscapeDeckOptionsScreen: the deck management panel shown over the deck
    // details screen. Hooked through a postfix on LandscapeDeckOptions.ShowPopup.
    // =========================================================================
    internal sealed class LandscapeDeckOptionsScreen : IScreenHandler
    {
        /// <summary>
        /// A Harmony patch method is static, so the postfix reaches the handler through this field.
        /// The constructor sets it, so the last constructed handler wins.
        /// </summary>
        private static LandscapeDeckOptionsScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;

        private LandscapeDeckOptions _popup;
        /// <summary>
        /// This is true from the first postfix call until Tick sees the popup gone. A repeated
        /// ShowPopup therefore rebuilds instead of activating the handler again.
        /// </summary>
        private bool _active;

        public string Name
        {
            get { return "Deck options"; }
        }

        public LandscapeDeckOptionsScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // Tab does not move focus here. The navigator's Back action closes the popup.
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            _nav.OnBack = Close;
        }

        // ---------- install ----------

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores itself in _instance, so the result need not be kept.
            new LandscapeDeckOptionsScreen(router);

            // The method is looked up by name and its single string parameter. If the lookup
            // fails, the handler exists but is never activated.
            MethodInfo show = AccessTools.Method(
                typeof(LandscapeDeckOptions), "ShowPopup", new Type[] { typeof(string) });
            if (show == null)
            {
                Log.Error("LandscapeDeckOptionsScreen: could not resolve LandscapeDeckOptions.ShowPopup");
                return;
            }

            harmony.Patch(show,
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(LandscapeDeckOptionsScreen), "Show_Postfix")));
            Log.Info("LandscapeDeckOptionsScreen installed");
        }

        /// <summary>
        /// Harmony fills __instance by parameter name with the popup that ShowPopup ran on. This
        /// runs after the original method returns.
        /// </summary>
        private static void Show_Postfix(LandscapeDeckOptions __instance)
        {
            if (_instance == null)
            {
                return;
            }

            _instance._popup = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                // Already tracking the panel: rebuild so the current items are focusable.
                _instance.Rebuild(true);
            }
        }

        // ---------- IScreenHandler ----------

        public void OnEnter()
        {
            Rebuild(true);
        }

        public void OnResume()
        {
            Rebuild(true);
        }

        public void OnExit()
        {
        }

        public void RespeakAll()
        {
            Rebuild(true);
        }

        public string StateSignature()
        {
            // The signature changes when the focused index or the title changes. It reads "dead"
            // once the popup has been dropped.
            return _popup == null
                ? "DeckOptions|dead"
                : ("DeckOptions|" + _nav.Index + "|" + Title());
        }

        public void Tick()
        {
            // Unity's == null is also true for a destroyed object, so a destroyed or hidden popup
            // both release the handler here.
            if (_popup == null || !_popup.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _popup = null;
                return;
            }
            // Navigation input is ignored while the game window lacks focus.
            if (!Application.isFocused)
            {
                return;
            }
            _nav.Tick();
        }

        // ---------- navigation ----------

        private void Close()
        {
            // LandscapeDeckOptions derives from HUBGroupController.
            if (_popup != null)
            {
                // Once the popup is inactive, the next Tick deactivates this handler.
                _popup.Deactivate();
            }
        }

        private void Rebuild(bool announce)
        {
            if (_popup == null || !_popup.gameObject.activeInHierarchy)
            {
                return;
            }

            // The false argument skips buttons on inactive objects. isActiveAndEnabled also drops
            // disabled Button components.
            List<Selectable> items = _popup
                .GetComponentsInChildren<Button>(false)
                .Where(delegate(Button b) { return b.isActiveAndEnabled; })
                .OrderBy(delegate(Button b) { return ReadingOrder(b.transform); })
                .Cast<Selectable>()
                .ToList();

            _nav.SetItems(items, null);
            _nav.ForceFlatVertical();
            if (!announce)
            {
                return;
            }

            string title = Title();
            // With a title such as X, this speaks "Deck options. X". With a blank title it speaks
            // just "Deck options".
            _router.Speech.Say(string.IsNullOrWhiteSpace(title) ? Name : (Name + ". " + title), true);
            // Buttons whose labels contain no letter, such as icon-only or numeric ones, are
            // skipped for the initial focus. If none qualify, focus goes to the first item.
            int first = items.FindIndex(HasLetterLabel);
            if (first >= 0)
            {
                _nav.FocusIndex(first, true, false);
            }
            else if (items.Count > 0)
            {
                _nav.FocusFirst(true, false);
            }
        }

        // The panel's title is the text of its deckNameText field.
        private string Title()
        {
            if (_popup == null)
            {
                return "";
            }
            // The field is read through reflection. A missing field or a value of another type
            // gives null, and then "".
            var name = ReadField<TPCI.Localization.LocText>(_popup, "deckNameText");
            string txt = (name != null) ? name.CurrentText : null;
            return string.IsNullOrWhiteSpace(txt) ? "" : txt.Trim();
        }

        private static bool HasLetterLabel(Selectable s)
        {
            foreach (TMPro.TMP_Text t in s.GetComponentsInChildren<TMPro.TMP_Text>(false))
            {
                if (!string.IsNullOrEmpty(t.text) && t.text.Any(char.IsLetter))
                {
                    return true;
                }
            }
            return false;
        }

        // ---------- helpers ----------

        private static T ReadField<T>(object inst, string name) where T : class
        {
            // GetField on a derived type does not return private fields declared on its base
            // classes, so each type up the chain is searched in turn.
            for (Type t = inst.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f.GetValue(inst) as T;
                }
            }
            return null;
        }

        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Higher y sorts first, then smaller x. For example, (100, 50) gives -499900 and (0,
            // 40) gives -400000. A 1-unit y difference outweighs any x difference under 10000.
            return -p.y * 10000f + p.x;
        }
    }
}

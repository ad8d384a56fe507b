using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // The consent flow. Each step is a MenuGroup under the ConsentFlow; the open one is found by walking the consent's
    // subtree. The screen takes focus while the flow's canvas group blocks raycasts and a step is open.
    // The terms step (the one holding the privacy and terms toggles) is split into navigation groups: document buttons,
    // the two toggles, and the confirm button. Any other step becomes a single group. Tab cycles the groups.
    // The step's larger texts, outside any control, form its spoken description.
    internal sealed class ConsentScreen : IScreenHandler
    {
        /// <summary>
        /// One instance; the Harmony postfix and the static Poll reach it through here.
        /// </summary>
        private static ConsentScreen _instance;
        private readonly ScreenRouter _router;
        private ConsentFlow _consent;
        /// <summary>
        /// Compared every tick against the open step to detect a step change.
        /// </summary>
        private MenuGroup _lastOpenMenuGroup;   // which step is currently shown, if any
        private bool _active;

        public string Name => "Consent";

        // The current step's navigation groups; Tab moves between them.
        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// -1 until a step is built; it is only indexed while _groups is not empty.
        /// </summary>
        private int _activeGroup = -1;

        public ConsentScreen(ScreenRouter router) { _router = router; _instance = this; }

        public static void Install(Harmony harmony, ScreenRouter router) {
            new ConsentScreen(router);
            // Only stores the flow instance; activation is left to Poll.
            var init = AccessTools.Method(typeof(ConsentFlow), "InitializeConsentUI");
            if (init == null) { Log.Error("ConsentScreen: could not resolve ConsentFlow.InitializeConsentUI"); return; }
            harmony.Patch(init, postfix: new HarmonyMethod(typeof(ConsentScreen), nameof(Init_Postfix)));
            Log.Info("ConsentScreen installed");
        }

        private static void Init_Postfix(ConsentFlow __instance) {
            if (_instance == null) return;
            _instance._consent = __instance;
        }

        // Polled: when the consent flow is blocking and a step is open, take focus.
        public static void Poll() => _instance?.TryActivate();

        /// <summary>
        /// Focus is taken only when the flow blocks raycasts and has an open step, so an idle
        /// consent object never grabs the screen.
        /// </summary>
        private void TryActivate() {
            if (_active || _consent == null) return;
            var cg = ReadField<CanvasGroup>(_consent, "canvasGroup");
            if (cg == null || !cg.blocksRaycasts) return;
            if (FindOpenMenuGroup() == null) return;   // no step has opened yet
            // _active must be set before Activate, because OnResume and RespeakAll return early
            // while it is false.
            _active = true;   // so OnEnter (which announces) runs
            _router.Activate(this);
        }

        public void OnEnter() => BuildForCurrentStep();

        // Rebuild if the step changed meanwhile, otherwise refocus the current item.
        public void OnResume() {
            if (!_active) return;
            // The step can change while another screen is on top, so a resume rebuilds instead of
            // refocusing a stale group.
            if (FindOpenMenuGroup() != _lastOpenMenuGroup) { BuildForCurrentStep(); return; }
            if (_groups.Count > 0) _groups[_activeGroup].RefocusCurrent(true, true);
        }
        public void OnExit() { }

        public void RespeakAll() {
            if (!_active || _consent == null) return;
            if (FindOpenMenuGroup() != _lastOpenMenuGroup) { BuildForCurrentStep(); return; }   // step changed
            // Re-read the current step's description, then the current item.
            if (_lastOpenMenuGroup != null) {
                string desc = BuildDescription(_lastOpenMenuGroup.gameObject);
                if (!string.IsNullOrWhiteSpace(desc)) _router.Speech.Say(desc, true);
            }
            if (_groups.Count > 0) _groups[_activeGroup].RefocusCurrent(true, true);
        }

        // Step, active group and position within it.
        public string StateSignature() {
            if (_consent == null) return "Consent|dead";
            int pos = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            string step = _lastOpenMenuGroup != null ? _lastOpenMenuGroup.name : "none";
            return "Consent|" + step + "|" + _activeGroup + "|" + pos;
        }

        public void Tick() {
            // If the flow is lost or stops blocking input, the screen releases focus and must pass
            // TryActivate again.
            if (_consent == null) { _active = false; _router.Deactivate(this); return; }
            var cg = ReadField<CanvasGroup>(_consent, "canvasGroup");
            if (cg == null || !cg.blocksRaycasts) { _active = false; _router.Deactivate(this); return; }

            // Step change: the open MenuGroup changed -> rebuild
            var open = FindOpenMenuGroup();
            // Rebuilds only when a different step is open. While no step is open, the old groups
            // are kept.
            if (open != null && open != _lastOpenMenuGroup) { BuildForCurrentStep(); return; }
            if (_groups.Count == 0) return;

            if (!Application.isFocused) return;
            // Tab / Shift+Tab cycles through the step's groups and focuses the first item of the new one.
            if (Input.GetKeyDown(KeyCode.Tab)) {
                if (_groups.Count > 1) {
                    bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Adding Count before the modulo keeps Shift+Tab from going negative. With 3
                    // groups, 0 goes back to 2.
                    _activeGroup = (_activeGroup + (back ? -1 : 1) + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(true, true);
                }
                return;
            }
            // Arrow and Enter keys go only to the active group.
            _groups[_activeGroup].Tick();
        }

        private MenuGroup FindOpenMenuGroup() {
            if (_consent == null) return null;
            // Only active objects are searched, and the first open MenuGroup in hierarchy order
            // wins.
            foreach (var g in _consent.GetComponentsInChildren<MenuGroup>(false))
                if (g.IsOpen) return g;
            return null;
        }

        private void BuildForCurrentStep() {
            if (_consent == null) return;
            var open = FindOpenMenuGroup();
            if (open == null) return;
            _lastOpenMenuGroup = open;

            // All of the current step's active selectables from its own subtree
            var selectables = open.GetComponentsInChildren<Selectable>(false)
                .Where(s => s.gameObject.activeInHierarchy).ToList();

            // Old groups are dropped even if the new step yields none; the early return below then
            // leaves no navigable group.
            _groups.Clear();

            // The terms step gets sub-groups: body buttons, the terms+privacy toggles, the confirm button.
            // Everything else gets a single group
            var privacy = ReadField<Toggle>(_consent, "privacy");
            var tos = ReadField<Toggle>(_consent, "tos");
            var tosConfirm = ReadField<Button>(_consent, "tosConfirm");
            // The split is used only when all three fields resolve and the toggles belong to the
            // open step, so other steps use a single group.
            if (privacy != null && tos != null && tosConfirm != null &&
                privacy.GetComponentInParent<MenuGroup>() == open) {
                AddTermsSubGroups(selectables, privacy, tos, tosConfirm);
            } else {
                AddMenuGroupAsSingleGroup(open, selectables);
            }

            // _activeGroup is left unchanged when nothing is navigable.
            if (_groups.Count == 0) return;
            _activeGroup = 0;

            // The step's description: set as the screen title, spoken, then the first item.
            string desc = BuildDescription(open.gameObject);
            // The title is set even when empty, so the previous step's title does not carry over.
            _router.SetCurrentTitle(this, desc);
            if (!string.IsNullOrWhiteSpace(desc)) _router.Speech.Say(desc, true);
            _groups[_activeGroup].FocusFirst(true, false);
        }

        // The terms page split: body buttons in reading order (all buttons except the confirm), then the terms and
        // privacy toggles, then the confirm button.
        private void AddTermsSubGroups(List<Selectable> termsSelectables, Toggle privacy, Toggle tos, Button tosConfirm) {
            // Toggles are left out here because they form their own group. The body keeps only
            // buttons other than the confirm.
            var body = termsSelectables.Where(s => s is Button && s != tosConfirm)
                .OrderBy(s => ReadingOrder(s.transform)).ToList();
            // The body group is omitted when empty, so Tab then cycles only the toggles and
            // confirm.
            if (body.Count > 0) {
                var bodyG = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = null };
                bodyG.SetItems(body);
                _groups.Add(bodyG);
            }
            var topG = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = null };
            // Terms come before privacy regardless of on-screen position.
            topG.SetItems(new List<Selectable> { tos, privacy });
            _groups.Add(topG);
            var nextG = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = null };
            nextG.SetItems(new List<Selectable> { tosConfirm });
            _groups.Add(nextG);
        }

        private void AddMenuGroupAsSingleGroup(MenuGroup menuGroup, List<Selectable> selectables) {
            var nav = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = null };
            var ordered = selectables.OrderBy(s => ReadingOrder(s.transform)).ToList();
            nav.SetItems(ordered);
            _groups.Add(nav);
        }

        /// <summary>
        /// Only fields declared on ConsentFlow itself are looked up, unlike the confirm screen's
        /// base-type walk. A missing field gives null.
        /// </summary>
        private static T ReadField<T>(ConsentFlow consent, string name) where T : class {
            // The fields are declared on ConsentFlow itself.
            var f = typeof(ConsentFlow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return f?.GetValue(consent) as T;
        }

        // The step's spoken description: its non-empty texts outside any control, keeping those at least 40% of the
        // largest font size, in reading order.
        private static string BuildDescription(GameObject scope) {
            // Texts inside a Selectable are skipped because they are spoken as control labels.
            var total = scope.GetComponentsInChildren<TMP_Text>(false)
                .Where(t => !string.IsNullOrWhiteSpace(t.text))
                .Where(t => t.GetComponentInParent<Selectable>() == null)
                .ToList();
            if (total.Count == 0) return string.Empty;
            float maxFont = total.Max(t => t.fontSize);
            // The 40% cut drops small print. With a 50pt heading, texts under 20pt are omitted.
            var main = total.Where(t => t.fontSize >= maxFont * 0.4f).OrderBy(t => ReadingOrder(t.transform));
            return string.Join(". ", main.Select(t => t.text.Trim()));
        }

        // On-screen reading order: top to bottom, left to right
        private static float ReadingOrder(Transform t) {
            // Vertical position dominates; the same key scheme is used for controls and texts.
            Vector3 p = t.position;
            return -p.y * 10000f + p.x;
        }
    }
}

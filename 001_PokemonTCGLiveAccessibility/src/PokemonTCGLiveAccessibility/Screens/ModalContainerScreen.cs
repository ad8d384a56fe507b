/*
 * Gives keyboard and speech access to the game's modal containers, such as title screens and
 * pop-ups. Harmony postfixes on ModalElementContainer.Open and Close keep one static handler
 * pointed at the topmost modal. Any modal that was already showing is stacked and gets control
 * back when the newer one closes, and the handler is activated or deactivated on the router. On
 * entry the title and visible text are spoken as a preamble. The modal's selectables are split
 * into a body group and a bottom-button group, each driven by a KeyboardNavigator. Tick switches
 * groups on Tab and otherwise passes input to the active group, and the modal's private fields are
 * read by reflection.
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
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Drives ModalElementContainer (title screens, pop-ups).
    /// </summary>
    internal sealed class ModalContainerScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor. The static postfixes reach the handler only through this field,
        /// so they do nothing until Install has run.
        /// </summary>
        private static ModalContainerScreen _instance;

        private readonly ScreenRouter _router;
        /// <summary>
        /// The modal currently being driven, or null when none is tracked.
        /// </summary>
        private ModalElementContainer _modal;
        /// <summary>
        /// Modals that were open when a newer one opened. Close_Postfix pops them to hand control
        /// back.
        /// </summary>
        private readonly Stack<ModalElementContainer> _outerModals = new Stack<ModalElementContainer>();

        public string Name { get; } = "Modal";

        public ModalContainerScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores itself in _instance, so the returned object is not kept.
            new ModalContainerScreen(router);

            var open = AccessTools.Method(typeof(ModalElementContainer), "Open");
            // Without the Open patch nothing ever sets _modal, so Close is not patched either.
            if (open == null)
            {
                Log.Error("ModalContainerScreen: could not resolve ModalElementContainer.Open");
                return;
            }
            harmony.Patch(open,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ModalContainerScreen), nameof(Open_Postfix))));

            var close = AccessTools.Method(typeof(ModalElementContainer), "Close");
            if (close != null)
            {
                harmony.Patch(close,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ModalContainerScreen), nameof(Close_Postfix))));
            }

            Log.Info("ModalContainerScreen installed");
        }

        private static void Open_Postfix(ModalElementContainer __instance)
        {
            if (_instance == null) return;
            // A repeated Open on the modal already tracked does not push it, so it is never
            // stacked under itself.
            if (_instance._modal != null && _instance._modal != __instance)
                _instance._outerModals.Push(_instance._modal);
            _instance._modal = __instance;
            // Typically sits ON TOP of the game screen underneath.  Push so its
            // controls intercept Tab/Esc and stop leaking to the game scene.
            _instance._router.Activate(_instance);
        }

        private static void Close_Postfix(ModalElementContainer __instance)
        {
            // A Close on any modal other than the tracked one is ignored. That modal stays stacked
            // and is discarded later, when the loop finds it inactive.
            if (_instance == null || _instance._modal != __instance) return;
            // The modal underneath takes over again, unless it was closed meanwhile.
            while (_instance._outerModals.Count > 0)
            {
                _instance._modal = _instance._outerModals.Pop();
                // Destroyed entries and ones no longer active in the hierarchy are dropped. The
                // loop keeps popping until it finds a live modal or the stack is empty.
                if (_instance._modal == null || !_instance._modal.gameObject.activeInHierarchy) continue;
                // The handler is still active on the router, so only its groups and preamble are
                // rebuilt for the restored modal.
                _instance.OnEnter();
                return;
            }
            // No outer modal is left, so control returns to whatever the router had beneath this
            // handler.
            _instance._router.Deactivate(_instance);
            _instance._modal = null;
        }

        // --- input --------------------------------------------------------------

        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// Index into _groups of the group that receives keys.
        /// </summary>
        private int _activeGroup = -1;

        public void OnEnter()
        {
            if (_modal == null) return;
            // The title component is read first so that BuildBodyText can leave it out of the
            // body.
            var titleText = ReadField<LocText>(_modal, "titleText");
            var title = ReadTmpText(titleText) ?? "";
            _router.SetCurrentTitle(this, title);

            var body = BuildBodyText(titleText);
            var preamble = BuildPreamble(title, body);

            var blocker = ReadField<Button>(_modal, "backgroundBlockerButton");
            var bottoms = ReadField<List<Button>>(_modal, "bottomButtons") ?? new List<Button>();
            // A set of the bottom buttons, used to keep them out of the body group.
            var bottomSet = new HashSet<Selectable>(bottoms.Cast<Selectable>());

            // Body (drawers, scroller, close X, etc.) vs. confirmation buttons — two groups, Tab cycles.
            var bodySel = _modal.GetComponentsInChildren<Selectable>(false)
                .Where(s => s != blocker)
                .Where(s => !(s is Scrollbar))
                .Where(s => s.gameObject.activeInHierarchy)
                .Where(s => !bottomSet.Contains(s))
                .Where(s => s.GetComponentInParent<CardUI>() == null)
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();

            // Bottom buttons that are null or inactive are skipped, and the rest are sorted
            // top-to-bottom, left-to-right.
            var confirmSel = bottoms
                .Where(b => b != null && b.gameObject.activeInHierarchy)
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();

            _groups.Clear();
            if (bodySel.Count > 0)
            {
                // Tab is disabled in the navigators because Tick uses it to switch between groups.
                var ng = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = null };
                ng.SetItems(bodySel);
                _groups.Add(ng);
            }
            if (confirmSel.Count > 0)
            {
                var ng = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = null };
                ng.SetItems(confirmSel);
                _groups.Add(ng);
            }

            // Esc backs out, but only for modals with a blocker that closes on click (drawers).
            Action onBack = ReadBlockerState(_modal) == ModalElementContainer.BlockerState.BlockAndClosesOnClick
                ? new Action(() => _modal.Close())
                : null;
            // Both groups share the same back action, so Esc behaves alike whichever group has
            // focus.
            foreach (var g in _groups)
                g.OnBack = onBack;

            // With no selectables the title is still set, but nothing is spoken, and Tick and
            // OnResume stay idle.
            if (_groups.Count == 0) return;

            // Body first.
            _activeGroup = 0;
            // The preamble interrupts any speech in progress, and then the first body item gets
            // focus.
            if (!string.IsNullOrWhiteSpace(preamble)) _router.Speech.Say(preamble, interrupt: true);
            _groups[_activeGroup].FocusFirst(true, false);
        }

        public void OnResume()
        {
            // Don't re-read the preamble — we're just coming back from an interrupt.
            if (_modal == null || _groups.Count == 0) return;
            // Only the focused item is re-announced, and the active group is kept.
            _groups[_activeGroup].RefocusCurrent(announce: true, interrupt: true);
        }

        public void OnExit() { }

        /// <summary>
        /// Rebuilds the preamble from the live texts, so changes made while the modal was open are
        /// heard.
        /// </summary>
        public void RespeakAll()
        {
            if (_modal == null || _groups.Count == 0) return;
            var titleText = ReadField<LocText>(_modal, "titleText");
            var title = ReadTmpText(titleText) ?? "";
            var body = BuildBodyText(titleText);
            var preamble = BuildPreamble(title, body);
            if (!string.IsNullOrWhiteSpace(preamble)) _router.Speech.Say(preamble, interrupt: true);
            // This does not interrupt, so the focused item is spoken after the preamble rather
            // than cutting it off.
            _groups[_activeGroup].RefocusCurrent(announce: true, interrupt: false);
        }

        public string StateSignature()
        {
            if (_modal == null)
            {
                return "Modal|dead";
            }
            int idx = _groups.Count > 0 && _activeGroup >= 0
                ? _groups[_activeGroup].Index
                : -1;
            // For example, the third item of the bottom group gives "Modal|1|2". The string
            // changes whenever the group or the focus moves.
            return $"Modal|{_activeGroup}|{idx}";
        }

        public void Tick()
        {
            if (_modal == null)
            {
                // With no tracked modal the handler removes itself from the router.
                _router.Deactivate(this);
                return;
            }
            if (_groups.Count == 0) return;
            // Keys are ignored while the game window lacks focus.
            if (!Application.isFocused) return;

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                if (_groups.Count > 1)
                {
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Adding Count keeps the left operand non-negative. For example, with two
                    // groups, Shift+Tab from group 0 gives (0 - 1 + 2) % 2 = 1.
                    _activeGroup = (_activeGroup + (shift ? -1 : 1) + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(true, true);
                }
                // With only one group, Tab is consumed and does nothing.
                return;
            }

            _groups[_activeGroup].Tick();
        }

        // ---------------------------------------------------------------------
        // Body extraction
        // ---------------------------------------------------------------------

        /// <summary>
        /// Combine the title with the modal body.  A title that is empty or
        /// repeats the paused screen's title is skipped.  With no body the
        /// preamble is just the title.
        /// </summary>
        private string BuildPreamble(string title, string body)
        {
            // The title of the screen paused beneath this one, compared without regard to case or
            // surrounding spaces.
            var paused = _router.PausedTitle;
            bool titleIsNew = !string.IsNullOrWhiteSpace(title) &&
                              !string.Equals(title.Trim(), paused?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!titleIsNew)
            {
                // When the title is not new, the body alone is used. If the body is also blank,
                // the title is still returned, even when it repeats the paused screen's title or
                // is empty.
                return string.IsNullOrWhiteSpace(body) ? title : body;
            }
            if (string.IsNullOrWhiteSpace(body)) return title;
            // For example, title "Trade" and body "Are you sure?" give "Trade. Are you sure?".
            return title + ". " + body;
        }

        private string BuildBodyText(LocText titleText)
        {
            if (_modal == null) return "";

            // Instance IDs, so that a text reached through bodyText and again through the child
            // scan is read only once.
            var seen = new HashSet<int>();
            var parts = new List<(float order, string text)>();

            void Consider(TMP_Text t, bool allowUnderSelectable)
            {
                if (t == null) return;
                if (!t.gameObject.activeInHierarchy) return;
                if (titleText != null && t.gameObject == titleText.gameObject) return;
                // Texts inside a Selectable are usually labels that the navigator speaks on focus,
                // so they are skipped here unless allowed.
                if (!allowUnderSelectable && t.GetComponentInParent<Selectable>() != null) return;
                if (!seen.Add(t.GetInstanceID())) return;

                string s = t.text;
                if (string.IsNullOrWhiteSpace(s))
                {
                    // LocText lookup is lazy and can lag on the first Modal.Open.
                    var loc = t.GetComponent<LocText>();
                    // Falls back to looking up the resource id directly when the rendered text is
                    // still blank.
                    if (loc != null && !string.IsNullOrEmpty(loc.resourceId))
                        s = Hooks.LocalizationHook.Get(loc.resourceId) ?? "";
                }
                if (!string.IsNullOrWhiteSpace(s))
                    parts.Add((ReadingOrder(t.transform), s.Trim()));
            }

            // The body field is considered first and allowed under a Selectable. Its ID then
            // enters seen, so the general scan below skips it.
            var bodyText = ReadField<LocText>(_modal, "bodyText");
            if (bodyText != null)
            {
                var t = bodyText.GetComponent<TMP_Text>() ?? bodyText.GetComponentInChildren<TMP_Text>(true);
                if (t != null) Consider(t, allowUnderSelectable: true);
            }

            // Only active texts, in hierarchy order. The final order comes from ReadingOrder.
            foreach (var t in _modal.GetComponentsInChildren<TMP_Text>(false))
                Consider(t, allowUnderSelectable: false);

            // Drawer options without a Selectable of their own: read their
            // labels even when they sit under another Selectable.
            if (_modal.CurrentOptions != null)
            {
                foreach (var opt in _modal.CurrentOptions)
                {
                    if (opt == null) continue;
                    if (opt.GetComponent<Selectable>() != null) continue;
                    // Inactive children are fetched, but Consider still drops any that are not
                    // active in the hierarchy.
                    foreach (var t in opt.GetComponentsInChildren<TMP_Text>(true))
                        Consider(t, allowUnderSelectable: true);
                }
            }

            // Parts are sorted by screen position and joined with ". ". An empty list gives an
            // empty string.
            return string.Join(". ", parts.OrderBy(p => p.order).Select(p => p.text));
        }

        private static T ReadField<T>(ModalElementContainer modal, string name) where T : class
        {
            var f = typeof(ModalElementContainer).GetField(name,
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Returns null when the field does not exist or holds a different type.
            return f?.GetValue(modal) as T;
        }

        private static ModalElementContainer.BlockerState ReadBlockerState(ModalElementContainer modal)
        {
            var f = typeof(ModalElementContainer).GetField("backgroundBlockerState",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (f?.GetValue(modal) is ModalElementContainer.BlockerState s) return s;
            // A missing field counts as BlockOnly, so Esc gets no back action.
            return ModalElementContainer.BlockerState.BlockOnly;
        }

        private static string ReadTmpText(Component c)
        {
            if (c == null) return null;
            // The raw text is returned, which may be null. Callers substitute an empty string.
            var tmp = c.GetComponent<TMP_Text>() ?? c.GetComponentInChildren<TMP_Text>();
            return tmp?.text;
        }

        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            // Y is weighted by 10000 so that rows higher on screen sort first, and x orders items
            // within a row. For example, (100, 500) gives -4999900, which sorts before (50, 400)
            // at -3999950.
            return -p.y * 10000f + p.x;
        }
    }
}

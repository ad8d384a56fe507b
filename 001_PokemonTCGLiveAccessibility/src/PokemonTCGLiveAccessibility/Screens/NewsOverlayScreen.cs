/*
 * Makes the news overlay readable and navigable by keyboard. Harmony postfixes on
 * NewsOverlay.Activate and OnDeActivate bind a single handler instance to the overlay and register
 * it with the router. The static reflection members at the end read the header, page container,
 * close button, page index and page count. Each frame, Tick drops the handler if the overlay is
 * gone and speaks the page when its index differs from _lastReadPage. It then maps key presses
 * onto the overlay's click methods. Every lifecycle hook forces a fresh read on the next Tick by
 * setting _lastReadPage to -1.
 */
using HarmonyLib;
using PokemonTCGLiveAccessibility.Util;
using System.Reflection;
using TMPro;
using TPCI.UI.News;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Accessibility for the NewsOverlay — the modal news view the game pushes
    /// over the home screen after login. Each time the page changes, the page
    /// count, title, body and close-button label are spoken. Right advances;
    /// Left/Backspace go back; Enter advances, or closes the overlay once the
    /// close button is showing.
    /// </summary>
    internal sealed class NewsOverlayScreen : IScreenHandler
    {
        private static NewsOverlayScreen _instance;

        private readonly ScreenRouter _router;
        private NewsOverlay _overlay;
        /// <summary>
        /// Keeps repeated Activate calls from registering the handler twice and keeps deactivation
        /// from running twice.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Page indexes start at 0, so -1 makes the next Tick read the page.
        /// </summary>
        private int _lastReadPage = -1;

        public string Name { get; } = "News";

        public NewsOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new NewsOverlayScreen(router);

            // Only the parameterless Activate overload is patched.
            var activate = AccessTools.Method(typeof(NewsOverlay), "Activate", System.Type.EmptyTypes);
            if (activate == null)
            {
                Log.Error("NewsOverlayScreen: could not resolve NewsOverlay.Activate");
                return;
            }
            harmony.Patch(activate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(NewsOverlayScreen), nameof(Activate_Postfix))));

            var deactivate = AccessTools.Method(typeof(NewsOverlay), "OnDeActivate");
            if (deactivate != null)
            {
                harmony.Patch(deactivate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(NewsOverlayScreen), nameof(Deactivate_Postfix))));
            }

            Log.Info("NewsOverlayScreen installed");
        }

        private static void Activate_Postfix(NewsOverlay __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            _instance._lastReadPage = -1; // force a read on the first page
            if (!_instance._active)
            {
                _instance._active = true;
                // Only the first Activate registers with the router. Later calls just rebind the
                // overlay and reset the page.
                _instance._router.Activate(_instance);
            }
        }

        private static void Deactivate_Postfix(NewsOverlay __instance)
        {
            // Deactivation of an overlay other than the bound one is ignored.
            if (_instance == null || _instance._overlay != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._overlay = null;
        }

        /// <summary>
        /// None of these speak directly. They mark the page unread, and Tick reads it on the next
        /// frame.
        /// </summary>
        public void OnEnter() { _lastReadPage = -1; }
        public void OnResume() { _lastReadPage = -1; }
        public void OnExit() { }
        public void RespeakAll() { _lastReadPage = -1; }

        public string StateSignature()
        {
            if (_overlay == null) return "News|dead";
            // For example, page index 2 gives "News|2". A missing index field gives "News|0".
            return $"News|{CurrentPage()}";
        }

        public void Tick()
        {
            if (_overlay == null)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }
            // An overlay hidden without the deactivate postfix firing still releases the handler
            // here.
            if (!_overlay.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            if (!Application.isFocused) return;

            int page = CurrentPage();
            // Reading comes before key handling. A page turned by a key this frame is read on the
            // next frame, when the index differs.
            if (page != _lastReadPage)
            {
                _lastReadPage = page;
                ReadPage();
            }

            // Sampled before any click this frame, so Enter acts on the page that was showing when
            // the key was pressed.
            bool onLast = OnLastPage();
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                _overlay.NextClicked();
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.Backspace))
            {
                _overlay.PreviousClicked();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter closes the overlay once the close button is showing. Before that it turns
                // the page, just like Right.
                if (onLast) _overlay.CloseClicked();
                else _overlay.NextClicked();
            }
        }

        private void ReadPage()
        {
            if (_overlay == null) return;

            var parts = new System.Collections.Generic.List<string>();
            int page = CurrentPage();
            int total = TotalPages();
            // Pages are spoken 1-based, and the counter is left out when there is one page or the
            // count is unknown (0). For example, index 0 of 3 gives "Page 1 of 3".
            if (total > 1) parts.Add(string.Format("Page {0} of {1}", page + 1, total));

            string title = TmpOf(HeaderF?.GetValue(_overlay) as Component);
            if (!string.IsNullOrWhiteSpace(title)) parts.Add(title);

            // The loaded page content lives under newsPage.
            // Read every visible text under it.
            var newsPage = NewsPageF?.GetValue(_overlay) as Component;
            // The cast to object bypasses UnityEngine.Object's == overload, so only a real null
            // reference is skipped here.
            if ((object)newsPage != null)
            {
                foreach (var t in newsPage.GetComponentsInChildren<TMP_Text>(false))
                {
                    // Each visible text is added untrimmed, in hierarchy order.
                    if (!string.IsNullOrWhiteSpace(t.text)) parts.Add(t.text);
                }
            }

            var closeBtn = CloseBtnF?.GetValue(_overlay) as Button;
            if ((object)closeBtn != null && closeBtn.gameObject.activeInHierarchy)
            {
                string confirm = LabelOf(closeBtn);
                if (!string.IsNullOrWhiteSpace(confirm)) parts.Add(confirm);
            }

            // Falls back to speaking Name when nothing was found.
            _router.Speech.Say(parts.Count > 0 ? string.Join(". ", parts) : Name, interrupt: true);
            Log.Info(string.Format("News: page {0}/{1}", page + 1, total));
        }

        private bool OnLastPage()
        {
            // The close button only shows once the overlay has reached its last page.
            if (_overlay != null)
            {
                var closeBtn = CloseBtnF?.GetValue(_overlay) as Button;
                // If the close-button field cannot be read, this returns false, so Enter always
                // turns the page.
                if ((object)closeBtn != null) return closeBtn.gameObject.activeInHierarchy;
            }
            return false;
        }

        private int CurrentPage()
        {
            if (_overlay == null || PageIdxF == null) return 0;
            // A missing field or a non-int value counts as page 0.
            return PageIdxF.GetValue(_overlay) is int i ? i : 0;
        }

        private int TotalPages()
        {
            try
            {
                if (_overlay != null && TotalPagesG != null)
                {
                    // The TotalPageCount getter is invoked by reflection. A missing getter, a
                    // non-int result or any exception gives 0.
                    object v = TotalPagesG.Invoke(_overlay, null);
                    if (v is int n) return n;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string LabelOf(Component c)
        {
            var t = c != null ? c.GetComponentInChildren<TMP_Text>(false) : null;
            return (t != null && !string.IsNullOrWhiteSpace(t.text)) ? t.text : null;
        }

        private static string TmpOf(Component c)
        {
            if (c == null || !c.gameObject.activeInHierarchy) return null;
            var t = c.GetComponent<TMP_Text>() ?? c.GetComponentInChildren<TMP_Text>(false);
            return (t != null && !string.IsNullOrWhiteSpace(t.text)) ? t.text : null;
        }

        /// <summary>
        /// Resolved once when the type is initialised. Each is null when the member does not exist,
        /// and every user checks for that.
        /// </summary>
        private static readonly FieldInfo HeaderF = AccessTools.Field(typeof(NewsOverlay), "headerLoc");
        private static readonly FieldInfo NewsPageF = AccessTools.Field(typeof(NewsOverlay), "newsPage");
        private static readonly FieldInfo CloseBtnF = AccessTools.Field(typeof(NewsOverlay), "closeButton");
        private static readonly FieldInfo PageIdxF = AccessTools.Field(typeof(NewsOverlay), "_currentPageIndex");
        private static readonly MethodInfo TotalPagesG = AccessTools.PropertyGetter(typeof(NewsOverlay), "TotalPageCount");
    }
}

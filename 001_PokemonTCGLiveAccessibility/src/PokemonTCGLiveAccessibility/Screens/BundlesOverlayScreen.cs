/*
 * Gives the "All bundles" product browser speech and keyboard navigation. A postfix on the
 * parameterless BundlesOverlay.OnActivate stores the overlay and activates the handler with the
 * router once; later activations only replace the overlay reference. The navigable items are the
 * first active button of each visible ShopProductController. Tick watches a signature built from
 * the products' item set IDs: when it changes, for example after paging, the list is rebuilt, and
 * otherwise keys go to the navigator. Back calls the overlay's Deactivate, and the next Tick then
 * sees the inactive object and releases the handler.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The "All bundles" browser. BundlesOverlay is an HUBGroupController, not an
    /// OverlayScreenGroup, so it gets a dedicated handler.
    /// </summary>
    internal sealed class BundlesOverlayScreen : IScreenHandler
    {
        private static BundlesOverlayScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private BundlesOverlay _overlay;
        private bool _active;
        /// <summary>
        /// Becomes true only after an announcement that includes at least one product. OnEnter,
        /// OnResume and RespeakAll reset it.
        /// </summary>
        private bool _announced;

        /// <summary>
        /// The ProductSig value from the last rebuild: the visible products' item set IDs joined by
        /// commas.
        /// </summary>
        private string _sig = string.Empty;
        public string Name => "All bundles";

        public BundlesOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new BundlesOverlayScreen(router);
            var onActivate = AccessTools.Method(typeof(BundlesOverlay), "OnActivate",
                System.Type.EmptyTypes);
            if (onActivate == null)
            {
                Log.Error("BundlesOverlayScreen: could not resolve BundlesOverlay.OnActivate");
                return;
            }
            harmony.Patch(onActivate, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(BundlesOverlayScreen), nameof(Activate_Postfix))));
            Log.Info("BundlesOverlayScreen installed");
        }

        private static void Activate_Postfix(BundlesOverlay __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            // No rebuild happens when the handler is already active; the signature check in Tick
            // picks up the new rows instead.
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        public void OnEnter()
        {
            _announced = false;
            Rebuild(announce: true);
        }

        public void OnResume()
        {
            _announced = false;
            Rebuild(announce: true);
        }

        public void OnExit() { }

        public void RespeakAll()
        {
            _announced = false;
            Rebuild(announce: true);
        }

        public string StateSignature()
            => _overlay == null ? "AllBundles|dead" : $"AllBundles|{_nav.Index}|{ProductSig()}";

        public void Tick()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            if (!Application.isFocused) return;

            // Paging re-instantiates the product rows; pick up the new page.
            string sig = ProductSig();
            if (sig != _sig)
            {
                _sig = sig;
                // Suppose the rows have not spawned on enter. Rebuild then speaks only the name
                // and leaves _announced false. When the products appear, the signature change
                // triggers a full announcement; later page changes rebuild silently.
                Rebuild(announce: !_announced);
                return;
            }

            _nav.Tick();
        }

        private void Close()
        {
            if (_overlay != null) _overlay.Deactivate();
        }

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            var items = ProductButtons();
            _nav.SetItems(items, null);
            // Refreshing the signature here keeps the next Tick from rebuilding again for the same
            // rows.
            _sig = ProductSig();
            if (!announce) return;
            // With no products, only the name is spoken and _announced stays false, so the first
            // non-empty rebuild will still announce.
            if (items.Count == 0)
            {
                _router.Speech.Say(Name, interrupt: true);
                return;
            }
            _announced = true;
            _router.Speech.Say(Name, interrupt: true);
            _nav.FocusFirst(announce: true, interruptPrior: false);
        }

        /// <summary>
        /// The first active button of each visible <see cref="ShopProductController"/>,
        /// in reading order.
        /// </summary>
        private List<Selectable> ProductButtons()
        {
            if (_overlay == null) return new List<Selectable>();
            var seen = new List<Selectable>();
            foreach (var p in _overlay.GetComponentsInChildren<ShopProductController>(false))
            {
                // Only the first active button of each product is navigable; any other buttons on
                // that product cannot be reached.
                var button = p.GetComponentInChildren<Button>(false);
                if (button != null && button.isActiveAndEnabled) seen.Add(button);
            }
            return seen.OrderBy(s => ReadingOrder(s.transform)).ToList();
        }

        private string ProductSig()
        {
            if (_overlay == null) return "none";
            var ids = _overlay.GetComponentsInChildren<ShopProductController>(false)
                .Select(p => { try { return p.GetItemSetID(); } catch { return ""; } });
            return string.Join(",", ids);
        }

        private static float ReadingOrder(Transform t)
        {
            // Higher on screen sorts first, then further left, with Y weighted 10000 times over X.
            var p = t.position;
            return (-p.y * 10000f) + p.x;
        }
    }
}

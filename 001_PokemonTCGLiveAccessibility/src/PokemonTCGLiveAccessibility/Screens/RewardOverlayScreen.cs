/*
 * Speaks reward overlays and turns their buttons into a keyboard menu. A postfix on
 * ActivateCustomView records the controller and pushes the single handler, or rebuilds and
 * re-announces while it is already active. A postfix on CloseScreen pops it for the tracked
 * controller only, and FTUEHook focus events rebuild the list when the tutorial spotlight moves.
 * Rebuild is the central path: it picks the items, hands them to the KeyboardNavigator with
 * RewardButtonLabel, then speaks the assembled title and the first item. Tick leaves the router
 * once the overlay is gone, no longer current, or has no buttons. SummarizeRewards and TmpText are
 * static and need no instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using CardDatabase.DataAccess;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Auto-speaks reward/summary overlays (tutorial badges, "New Items" after a
    /// pack) and provides a button list. Covers two overlay kinds:
    ///  * custom views activated via RewardOverlaysController.ActivateCustomView
    ///    (SingleTierCustomView)
    ///  * content overlays (ContentItemRewardOverlay)
    /// While open: the overlay's own buttons form the navigable menu;
    /// re-opening re-reads.
    /// </summary>
    internal sealed class RewardOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// The patches and the FTUE event reach the handler only through this; they do nothing
        /// until Install has run.
        /// </summary>
        private static RewardOverlayScreen _instance;

        private readonly ScreenRouter _router;
        private RewardOverlaysController _controller;
        /// <summary>
        /// True while pushed on the router; every exit path clears it so the next activation pushes
        /// again.
        /// </summary>
        private bool _active;
        private readonly KeyboardNavigator _nav;
        private Selectable _lastFtueTarget;  // the FTUE target the item list was last built for, if any

        public string Name => "Rewards";

        public RewardOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // Tab is disabled; the navigator speaks through the router's speech engine.
            _nav = new KeyboardNavigator(router.Speech) { AllowTab = false };
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new RewardOverlayScreen(router);
            var act = AccessTools.Method(typeof(RewardOverlaysController), "ActivateCustomView");
            // Without this hook nothing else is installed, the FTUE subscription included.
            if (act == null) { Log.Error("RewardOverlayScreen: could not resolve RewardOverlaysController.ActivateCustomView"); return; }
            harmony.Patch(act, postfix: new HarmonyMethod(AccessTools.Method(typeof(RewardOverlayScreen), nameof(Activate_Postfix))));
            var close = AccessTools.Method(typeof(RewardOverlaysController), "CloseScreen");
            if (close != null) harmony.Patch(close, postfix: new HarmonyMethod(AccessTools.Method(typeof(RewardOverlayScreen), nameof(Close_Postfix))));
            // _instance is read when the event fires; OnFtueFocusChanged itself ignores events
            // while the screen is inactive.
            FTUEHook.FocusedElementChanged += () => _instance?.OnFtueFocusChanged();
            Log.Info("RewardOverlayScreen installed");
        }

        private static void Activate_Postfix(RewardOverlaysController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else _instance.Rebuild(announce: true);
        }

        private static void Close_Postfix(RewardOverlaysController __instance)
        {
            // Closing a different controller leaves this screen alone.
            if (_instance == null || _instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        public void OnEnter()    { Rebuild(announce: true); }
        public void OnResume()   { Rebuild(announce: true); }
        public void OnExit()     { }
        public void RespeakAll() { Rebuild(announce: true); }
        /// <summary>
        /// Changes whenever focus moves or the item count changes.
        /// </summary>
        public string StateSignature() => _controller == null ? "Rewards|dead" : $"Rewards|{_nav.Index}|{_nav.Count}";

        public void Tick()
        {
            if (_controller == null) { _active = false; _router.Deactivate(this); return; }
            if (!Application.isFocused) return;
            // Leave once the overlay has closed or is no longer the current one.
            var ov2 = _controller.activeOverlay;
            if (ov2 == null || !ov2.gameObject.activeInHierarchy || !IsOverlayCurrent(ov2)) { _active = false; _router.Deactivate(this); _controller = null; return; }
            // An overlay with no navigable items is left too, so the router moves on rather than
            // holding an empty menu.
            if (_nav.Count == 0) { _active = false; _router.Deactivate(this); _controller = null; return; }
            _nav.Tick();
        }

        private static bool IsOverlayCurrent(OverlayScreenGroup ov)
        {
            // A missing manager compares as not current, so the screen leaves; an exception counts
            // as current and keeps it.
            try { return OverlayManager.instance?.currentOverlay == ov; } catch { return true; }
        }

        // While a tutorial runs and focuses an overlay element, that element is
        // the only navigable item.
        private static Selectable FtueTarget()
        {
            if (!FTUEHook.FtueIsRunning || !FTUEHook.FocusedElementIsOverlay) return null;
            var s = FTUEHook.FocusedElement;
            // An inactive or disabled element gives null, so the list falls back to the overlay's
            // buttons.
            return (s != null && s.isActiveAndEnabled) ? s : null;
        }

        // Rebuilds the item list when the tutorial focus moves to or away from
        // an element of this overlay.
        private void OnFtueFocusChanged()
        {
            if (!_active || _controller == null) return;
            var target = FtueTarget();
            if (ReferenceEquals(target, _lastFtueTarget)) return;   // same target, nav state already correct
            // A new target is announced without repeating the title; losing the target says only
            // the title.
            if (target == null) Rebuild(announce: false, speakTitle: true); else Rebuild(announce: true, speakTitle: false);
        }

        private void Rebuild(bool announce, bool speakTitle = true)
        {
            if (_controller == null) return;
            var ftueTarget = FtueTarget();
            // Recorded before building so later focus events compare against the target actually
            // used.
            _lastFtueTarget = ftueTarget;
            var items = ftueTarget != null ? new List<Selectable> { ftueTarget } : CollectButtons();
            _nav.SetItems(items, RewardButtonLabel);
            // Left and right keys are disabled while the single tutorial target is the only item.
            _nav.AllowHorizontal = ftueTarget == null;
            var title = speakTitle ? OverlayTitle() : null;
            // Without announce only the title is said (the tutorial spotlight left), and no item is focused.
            if (!announce) { if (!string.IsNullOrWhiteSpace(title)) _router.Speech.Say(title, true); return; }
            if (!string.IsNullOrWhiteSpace(title))
            {
                _router.Speech.Say(title, true);
                Log.Info($"RewardOverlay: {title} ({items.Count} buttons{(ftueTarget != null ? ", tutorial-focused" : "")})");
            }
            // The first item interrupts only when no title was said; after a spoken title it is
            // queued behind it. With no buttons the screen name is spoken instead, queued behind the
            // title if there was one.
            if (items.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: string.IsNullOrWhiteSpace(title));
            else _router.Speech.Say(Name, string.IsNullOrWhiteSpace(title));
        }

        // Title: tier for custom views, title and content count for content
        // overlays, then the reward summary and the custom view's bottom message.
        private string OverlayTitle()
        {
            var sb = new List<string>();
            // The custom-view and content-overlay branches are exclusive; a custom view wins when
            // both exist.
            var stv = _controller?.activeCustomView as SingleTierCustomView;
            if (stv != null)
            {
                var tier = TmpText(stv.tierTxt);
                // A digits-only tier such as "3" becomes "Tier 3".
                if (!string.IsNullOrWhiteSpace(tier)) sb.Add(NumericToTier(tier));
            }
            else if (_controller?.activeOverlay is ContentItemRewardOverlay cio)
            {
                var title = TmpText(cio.titleTxt);
                if (!string.IsNullOrWhiteSpace(title)) sb.Add(title);
                var count = TmpText(cio.contentCountTxt);
                if (!string.IsNullOrWhiteSpace(count)) sb.Add(count);
            }
            var summary = RewardsSummary();
            // A summary with no heading gets "Rewards" in front, e.g. "Rewards, booster pack times
            // 2".
            if (!string.IsNullOrWhiteSpace(summary)) { if (sb.Count == 0) sb.Add("Rewards"); sb.Add(summary); }
            if (stv != null) { var bottom = TmpText(stv.bottomMessageTxt); if (!string.IsNullOrWhiteSpace(bottom)) sb.Add(bottom); }
            // Parts are joined with commas; null when nothing was found.
            return sb.Count > 0 ? string.Join(", ", sb) : null;
        }

        // Reward slots of a content overlay, named one by one.
        private string RewardsSummary()
        {
            var cio = _controller?.activeOverlay as ContentItemRewardOverlay;
            return cio == null ? null : SummarizeRewards(cio.rewardHolder);
        }

        internal static string SummarizeRewards(Transform rewardHolder)
        {
            if (rewardHolder == null) return null;
            var names = new List<string>();
            // Inactive slots are not visited.
            foreach (var slot in rewardHolder.GetComponentsInChildren<ProductItemSummarySlot>(false))
            {
                // A value that is not ItemData falls back to the default ItemData; slots of type
                // None are skipped.
                var item = ReadFieldObj(slot, "currentItem") is SharedLogicUtils.source.DataTypes.ItemData d
                    ? d : default(SharedLogicUtils.source.DataTypes.ItemData);
                if (item.itemType == SharedLogicUtils.source.DataTypes.ItemData.ItemType.None) continue;
                // Count comes from numberOfItems when positive, else from amount when positive,
                // else 1. Example: numberOfItems 0 and amount 5 give 5; both 0 give 1.
                var number = ReadFieldObj(slot, "numberOfItems") is int n && n > 0 ? n
                    : (item.amount > 0 ? item.amount : 1);
                var name = ItemName(item);
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Only counts above one are spoken, e.g. "deck box times 3".
                names.Add(number > 1 ? $"{name} times {number}" : name);
            }
            return names.Count > 0 ? string.Join(", ", names) : null;
        }

        private List<Selectable> CollectButtons()
        {
            var result = new List<Selectable>();
            if (_controller == null) return result;
            // The controller and overlay roots may overlap; the set keeps each button once.
            var seen = new HashSet<Selectable>();
            void AddButtons(GameObject root)
            {
                if (root == null) return;
                foreach (var b in root.GetComponentsInChildren<Button>(false))
                {
                    if (!b.isActiveAndEnabled) continue;
                    // Buttons inside reward slots are skipped.
                    if (b.GetComponentInParent<ProductItemSummarySlot>() != null) continue;
                    if (seen.Add(b)) result.Add(b);
                }
            }
            AddButtons(_controller.gameObject);
            if (_controller.activeOverlay != null) AddButtons(_controller.activeOverlay.gameObject);
            // Sorted top row first, then left to right, so arrow order follows the screen.
            return result.OrderBy(s => ReadingOrder(s.transform)).ToList();
        }

        // A button with lettered text gets the default label; one without any
        // is announced as a dismiss.
        private static string RewardButtonLabel(Selectable s)
        {
            // Example: a button reading "OK" gets the default label, while one showing only an
            // icon or a number is spoken as "Close".
            foreach (var t in s.GetComponentsInChildren<TMPro.TMP_Text>(false))
                if (!string.IsNullOrEmpty(t.text) && t.text.Any(char.IsLetter))
                    return KeyboardNavigator.DefaultLabel(s);
            return "Close";
        }

        private static string NumericToTier(string s)
            => s.Any(char.IsLetter) ? s : $"Tier {s}";

        private static string ItemName(SharedLogicUtils.source.DataTypes.ItemData item)
        {
            if (item.itemType == SharedLogicUtils.source.DataTypes.ItemData.ItemType.Card &&
                !string.IsNullOrEmpty(item.clientId))
            {
                try
                {
                    // Lookup failures and exceptions fall through to the type-based names below.
                    var card = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(item.clientId);
                    if (card != null) return CardText.NameWithType(card);
                }
                catch { }
            }
            switch (item.itemType)
            {
                // Currency slots are named by their currency.
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.PTCGP:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.PTCGP);
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.PL:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.GrassEn);
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.DevWhite:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.HourGlass);
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Coin:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.EnergyCoin);
            }
            // A localized content name wins over the generic type word.
            var loc = Loc(item.contentLocId);
            if (loc != null) return loc;
            if (item.itemType == SharedLogicUtils.source.DataTypes.ItemData.ItemType.Content)
            {
                // Content slots may carry the name in their client id.
                var byId = Loc(item.clientId);
                if (byId != null) return byId;
            }
            switch (item.itemType)
            {
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Content: return "booster pack";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Energy: return "coin";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Sleeve: return "card sleeve";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.DeckBox: return "deck box";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Deck: return "deck";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Avatar: return "avatar item";
                default: return "item";
            }
        }

        // Localized display name for a product-data id; null when absent/missing.
        private static string Loc(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var s = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
            // Text containing "(Missing)" counts as absent; found text is trimmed.
            return (string.IsNullOrWhiteSpace(s) || s.Contains("(Missing)")) ? null : s.Trim();
        }

        private static object ReadFieldObj(object instance, string name)
        {
            if (instance == null) return null;
            // Walks the base types because GetField does not return private fields declared on a
            // base class; the most derived match wins.
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null) return f.GetValue(instance);
            }
            return null;
        }

        internal static string TmpText(Component c)
        {
            // Hidden text gives null so it is never spoken.
            if (c == null || !c.gameObject.activeInHierarchy) return null;
            // The component's own TMP_Text comes first, then the first active child.
            var tmp = c.GetComponent<TMP_Text>() ?? c.GetComponentInChildren<TMP_Text>(false);
            return tmp != null ? tmp.text : null;
        }

        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            // Y is weighted by 10000 so height decides before x. Example: (0,100) gives -1000000,
            // (50,100) gives -999950, (0,50) gives -500000, which sorts the two upper buttons left
            // to right, then the lower.
            return -p.y * 10000f + p.x;
        }
    }
}

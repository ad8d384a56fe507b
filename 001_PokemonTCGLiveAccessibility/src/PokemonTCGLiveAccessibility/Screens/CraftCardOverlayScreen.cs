/*
 * Gives speech and keyboard control to the single-card exchange popup, which the game reuses
 * between openings. Postfixes on ShowPurchasePopup and HidePurchasePopup attach the handler to the
 * popup and detach it again. Tick maps arrow, plus and minus keys to the game's count buttons,
 * Enter to confirm, and Escape or Backspace to hide. Count, owned copies and cost are read from
 * private popup fields by reflection. The owned count is snapshotted at Confirm and compared again
 * on hide, which decides whether the shared JustCrafted flag is raised.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using TPCI.Localization;
using TMP_Text = TMPro.TMP_Text;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The card exchange popup, opened from a card image: pick how many copies to exchange and confirm.
    ///
    /// CardPurchasePopupParts is reused between openings, so we patch its show/hide rather than its constructor.
    /// </summary>
    internal sealed class CraftCardOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Set only by Hide_Postfix, after a confirmed exchange raised the owned count while the
        /// add-card or card-dex screen is open; nothing in this class clears it.
        /// </summary>
        public static bool JustCrafted;
        private static CraftCardOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private CardPurchasePopupParts _popup;
        private bool _active;
        /// <summary>
        /// Set by Confirm and cleared by Show, Hide, OnResume or a throwing confirm call; while it
        /// is set, Tick accepts only the close keys.
        /// </summary>
        private bool _confirming;
        public string Name => "Exchange";
        /// <summary>
        /// Owned count at the moment of Confirm; -1 means no confirmation is pending.
        /// </summary>
        private int _ownedAtConfirm = -1;

        public CraftCardOverlayScreen(ScreenRouter router) { _router = router; _instance = this; }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new CraftCardOverlayScreen(router);

            MethodInfo show = AccessTools.Method(typeof(CardPurchasePopupParts), "ShowPurchasePopup");
            MethodInfo hide = AccessTools.Method(typeof(CardPurchasePopupParts), "HidePurchasePopup");
            // Both methods must resolve, otherwise neither is patched and the handler never
            // activates.
            if (show == null || hide == null)
            {
                Log.Error("CraftCardOverlayScreen: could not resolve CardPurchasePopupParts Show/HidePurchasePopup");
                return;
            }
            harmony.Patch(show, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftCardOverlayScreen), nameof(Show_Postfix))));
            harmony.Patch(hide, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftCardOverlayScreen), nameof(Hide_Postfix))));
            Log.Info("CraftCardOverlayScreen installed");
        }

        private static void Show_Postfix(CardPurchasePopupParts __instance)
        {
            if (_instance == null) return;
            _instance._popup = __instance;
            _instance._confirming = false;
            _instance._ownedAtConfirm = -1;              // a fresh open: any earlier snapshot no longer means anything
            // A show while already active (the popup reopened in place) re-announces instead of
            // activating again.
            if (!_instance._active) { _instance._active = true; _instance._router.Activate(_instance); }
            else _instance.Announce(interrupt: true);
        }

        // Hide also runs when the game hides the panel incidentally (opening another popup), not only on Close.
        private static void Hide_Postfix(CardPurchasePopupParts __instance)
        {
            // Hides of a different popup instance, or while this handler is inactive, are ignored.
            if (_instance == null || _instance._popup != __instance || !_instance._active) return;

            // A confirmed exchange raised the owned count: flag it for the card screen underneath, if one is open.
            if (_instance._ownedAtConfirm >= 0 && _instance.Owned() > _instance._ownedAtConfirm)
            {
                // Example: 2 owned at Confirm and 3 after the hide gives 3 > 2, so the flag is
                // raised. An unreadable count snapshots -1 and never raises it.
                bool viaCardScreen = AddCardOverlayScreen.IsOpen || CardDexCardOverlayScreen.IsOpen;
                if (viaCardScreen) JustCrafted = true;
            }

            _instance._active = false;
            _instance._confirming = false;
            _instance._ownedAtConfirm = -1;
            _instance._router.Deactivate(_instance);
            _instance._popup = null;
        }

        public void OnEnter() => Announce(interrupt: true);
        public void OnResume() { _confirming = false; Announce(interrupt: true); }
        public void OnExit() { }
        public void RespeakAll() => Announce(interrupt: false);
        public string StateSignature() => _popup == null ? "Craft|dead" : $"Craft|{Count()}|{Cost()}|{_confirming}";

        public void Tick()
        {
            // Also tears down when the popup turns invisible without a hide being observed.
            if (_popup == null || !IsOpen()) { _active = false; _router.Deactivate(this); _popup = null; return; }
            if (!Application.isFocused) return;

            // Close keys are tested before the _confirming guard so the popup can still be
            // dismissed while a request is pending.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace)) { Close(); return; }
            if (_confirming) return;       // the backend request is in flight - the buttons are disabled

            // Each branch returns, so at most one action runs per frame.
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Plus)) { Step(1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) { Step(-1); return; }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Confirm(); return; }
        }

        private bool IsOpen()
        {
            if (_popup == null) return false;
            // Prefers the animated visibility flag when one exists. If it is null or throws, the
            // GameObject's active state is used, and a failure there counts as closed.
            try { var a = _popup.AnimatedSetActive; if (a != null) return a.currentlyVisible; } catch { }
            try { return _popup.gameObject.activeInHierarchy; } catch { return false; }
        }

        /// <summary>
        /// HidePurchasePopup is the patched method, so closing here also runs Hide_Postfix and
        /// deactivates the handler.
        /// </summary>
        private void Close() { try { _popup?.HidePurchasePopup(); } catch { } }

        private void Step(int dir)
        {
            if (_popup == null) return;
            // Example: at 4 copies with the game already at its limit, an increase leaves Count at
            // 4, so "Maximum" is spoken instead of the count.
            int before = Count();
            try { if (dir > 0) _popup.IncreaseCardCountActions(); else _popup.DecreaseCardCountActions(); } catch { }
            // The game clamps silently - say so, otherwise a blocked adjust sounds identical to a broken one.
            if (Count() == before) _router.Speech.Say(dir > 0 ? "Maximum" : "Minimum", true);
            else _router.Speech.Say(CountAndCost(), true);
        }

        private void Confirm()
        {
            if (_popup == null) return;
            _confirming = true;
            // The snapshot is taken before the game call so Hide_Postfix compares against the
            // count from before the exchange.
            _ownedAtConfirm = Owned();
            _router.Speech.Say("Exchanging", true);
            try { _popup.ConfirmPurchaseButtonActions(); } catch { _confirming = false; }
        }

        private void Announce(bool interrupt)
        {
            if (_popup == null) { _router.Speech.Say(Name, interrupt); return; }
            // Example: 2 copies costing 400 with 3 owned read "Exchange. 2 cards, cost 400
            // Credits, 3 owned". The owned part is dropped when Owned reads -1.
            var sb = new StringBuilder($"{Name}. {CountAndCost()}");
            int owned = Owned();
            if (owned >= 0) sb.Append($", {owned} owned");
            _router.Speech.Say(sb.ToString(), interrupt);
        }

        private string CountAndCost()
        {
            int n = Count(), cost = Cost();
            string s = n == 1 ? "1 card" : $"{n} cards";
            // A cost of 0, or the unreadable default -1, leaves the cost out.
            if (cost > 0) s += $", cost {cost} {CurrencyName()}";
            return s;
        }

        /// <summary>
        /// Defaults when a field can't be read: count 1, owned and cost -1.
        /// </summary>
        private int Count() => ReadInt(CountField, 1);
        private int Owned() => ReadInt(OwnedField, -1);
        private int Cost() => ReadInt(CostField, -1);

        private int ReadInt(FieldInfo f, int dflt)
        {
            // A missing popup, a missing field, a non-int value or a reflection failure all return
            // the default.
            try { return _popup != null && f != null && f.GetValue(_popup) is int v ? v : dflt; } catch { return dflt; }
        }

        private static string CurrencyName()
        {
            // Falls back to "Credits" when the lookup throws, is blank, or contains the
            // "(Missing)" marker.
            try { string s = LocalizationManager.Instance?.GetString("currency_tc"); if (!string.IsNullOrWhiteSpace(s) && !s.Contains("(Missing)")) return s.Trim(); } catch { }
            return "Credits";
        }

        /// <summary>
        /// Resolved once at type initialisation; a field that is not found stays null, and ReadInt
        /// then returns its default.
        /// </summary>
        private static readonly FieldInfo CountField = AccessTools.Field(typeof(CardPurchasePopupParts), "cardCount");
        private static readonly FieldInfo OwnedField = AccessTools.Field(typeof(CardPurchasePopupParts), "numOwned");
        private static readonly FieldInfo CostField = AccessTools.Field(typeof(CardPurchasePopupParts), "calculatedCurrencyAmount");
    }
}

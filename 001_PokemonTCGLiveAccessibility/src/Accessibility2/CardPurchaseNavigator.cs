/*
 * Hooks the purchase popup's show and hide methods with Harmony postfixes, so one shared navigator
 * is pushed onto the screen manager when the popup opens and removed when it closes. While pushed,
 * Reset polls keys and calls the popup's own increase, decrease, confirm and hide methods. It then
 * speaks the count, cost and owned total, which are read by reflection from three private fields.
 * ConfirmPurchase stores the owned count, so the hide postfix can detect a finished purchase and
 * raise PendingPopupSuppress. The postfixes do nothing until a constructor has set the static
 * instance, and ApplyPatches does that before patching.
 */
using System.Reflection;
using System.Text;
using Accessibility;
using HarmonyLib;
using Localization2;
using TPCI.Localization;
using UnityEngine;

namespace Accessibility2
{
    // Card purchase popup: arrows and plus/minus change the amount, Enter confirms, Escape or Backspace closes.
    internal sealed class CardPurchaseNavigator : INamedTarget
    {
        /// <summary>
        /// Only Hide_Postfix writes this, setting it to true when a purchase finished while another
        /// overlay was open; nothing in this class clears it.
        /// </summary>
        public static bool PendingPopupSuppress;

        /// <summary>
        /// The latest constructed navigator, through which the static postfixes reach instance
        /// state; constructing another one redirects them.
        /// </summary>
        private static CardPurchaseNavigator instance;

        /// <summary>
        /// Looked up once per type load; a null FieldInfo makes ReadInt return its fallback instead
        /// of throwing.
        /// </summary>
        private static readonly FieldInfo SelectedCountField = AccessTools.Field(typeof(CardPurchasePopupParts), StringTable.ik());
        private static readonly FieldInfo OwnedCountField = AccessTools.Field(typeof(CardPurchasePopupParts), StringTable.iL());
        private static readonly FieldInfo CostField = AccessTools.Field(typeof(CardPurchasePopupParts), StringTable.il());

        private readonly ScreenManager manager;
        private CardPurchasePopupParts popup;
        private bool active;
        private bool confirming;
        /// <summary>
        /// Owned count captured when Enter confirms, or -1 while no purchase is pending;
        /// Hide_Postfix compares the current count against it.
        /// </summary>
        private int ownedBeforePurchase = -1;

        public string Name { get { return StringTable.Du(); } }

        public CardPurchaseNavigator(ScreenManager manager)
        {
            this.manager = manager;
            instance = this;
        }

        public static void ApplyPatches(Harmony harmony, ScreenManager manager)
        {
            // The constructor stores itself in the static instance, so no local is needed to keep
            // the object.
            new CardPurchaseNavigator(manager);

            MethodInfo show = AccessTools.Method(typeof(CardPurchasePopupParts), StringTable.iD(), null, null);
            MethodInfo hide = AccessTools.Method(typeof(CardPurchasePopupParts), StringTable.id(), null, null);
            // If either method is missing, neither is patched and the navigator never becomes
            // active.
            if (show == null || hide == null)
            {
                FileLogger.LogError(StringTable.iE());
                return;
            }

            harmony.Patch(show, postfix: new HarmonyMethod(AccessTools.Method(typeof(CardPurchaseNavigator), StringTable.ie(), null, null)));
            harmony.Patch(hide, postfix: new HarmonyMethod(AccessTools.Method(typeof(CardPurchaseNavigator), StringTable.iF(), null, null)));
            FileLogger.Log(StringTable.@if());
        }

        private static void Show_Postfix(CardPurchasePopupParts __instance)
        {
            if (instance == null)
            {
                return;
            }

            // Each show clears pending-purchase state; the first show pushes the navigator, whose
            // Activate announces, while a show during an active session only re-announces with
            // interruption.
            instance.popup = __instance;
            instance.confirming = false;
            instance.ownedBeforePurchase = -1;
            if (!instance.active)
            {
                instance.active = true;
                instance.manager.Push(instance);
                return;
            }

            instance.Announce(true);
        }

        private static void Hide_Postfix(CardPurchasePopupParts __instance)
        {
            // Hides of another popup instance are ignored, so an unrelated popup closing does not
            // remove this navigator.
            if (instance == null || instance.popup != __instance || !instance.active)
            {
                return;
            }

            // A completed purchase raised the owned count while an add-card overlay is still open.
            if (instance.ownedBeforePurchase >= 0 && instance.GetOwnedCount() > instance.ownedBeforePurchase)
            {
                // For example, a baseline of 2 and a read of 3 passes the check above, while a
                // read of -1 from an unreadable field never does; even then the flag is set only
                // if one of these overlays is open.
                if (AddCardOverlayPatch.IsOpen || PurchaseOverlayAccessibility.IsOpen)
                {
                    PendingPopupSuppress = true;
                }
            }

            instance.active = false;
            instance.confirming = false;
            instance.ownedBeforePurchase = -1;
            instance.manager.Remove(instance);
            instance.popup = null;
        }

        public void Activate()
        {
            Announce(true);
        }

        /// <summary>
        /// Returning to this target clears confirming, which re-enables the amount keys after an
        /// earlier Enter.
        /// </summary>
        public void Focus()
        {
            confirming = false;
            Announce(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Announce(false);
        }

        public string GetDescription()
        {
            if (popup != null)
            {
                // Debug summary of count, cost and confirm state; without a popup a fixed string
                // is returned.
                return string.Format(StringTable.iG(), GetSelectedCount(), GetCost(), confirming);
            }

            return StringTable.ig();
        }

        public void Reset()
        {
            // If the popup is null or no longer visible, the navigator removes itself here even
            // when the hide postfix never ran.
            if (popup == null || !IsVisible())
            {
                active = false;
                manager.Remove(this);
                popup = null;
                return;
            }

            // Keys are ignored while the game window lacks focus, so typing in other applications
            // changes nothing.
            if (!Application.isFocused)
            {
                return;
            }

            // Closing is checked before the confirming guard, so Escape and Backspace still work
            // while a purchase is in progress.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                ClosePopup();
                return;
            }

            // After Enter, amount keys and further confirms are blocked until Focus or a new show
            // clears confirming.
            if (confirming)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.Equals)
                || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Plus))
            {
                ChangeCount(1);
                return;
            }

            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.Minus)
                || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                ChangeCount(-1);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                ConfirmPurchase();
            }
        }

        private bool IsVisible()
        {
            if (popup == null)
            {
                return false;
            }

            try
            {
                AnimatedSetActive animated = popup.AnimatedSetActive;
                if (animated != null)
                {
                    return animated.currentlyVisible;
                }
            }
            catch
            {
            }

            try
            {
                return popup.gameObject.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        private void ClosePopup()
        {
            try
            {
                popup?.HidePurchasePopup();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A step greater than 0 increases the amount; 0 or any negative step decreases it.
        /// </summary>
        private void ChangeCount(int step)
        {
            if (popup == null)
            {
                return;
            }

            // The count is compared before and after the popup call. If it is unchanged because of
            // a limit or a swallowed exception, one of two fixed strings chosen by direction is
            // spoken instead of repeating the amount.
            int before = GetSelectedCount();
            try
            {
                if (step > 0)
                {
                    popup.IncreaseCardCountActions();
                }
                else
                {
                    popup.DecreaseCardCountActions();
                }
            }
            catch
            {
            }

            if (GetSelectedCount() == before)
            {
                manager.Speech.A(step > 0 ? StringTable.ih() : StringTable.iH(), true);
                return;
            }

            manager.Speech.A(DescribeCount(), true);
        }

        private void ConfirmPurchase()
        {
            if (popup == null)
            {
                return;
            }

            // Both values are set before the popup's confirm call, so a hide raised during that
            // call already sees them; if the call throws, only confirming is reset.
            confirming = true;
            ownedBeforePurchase = GetOwnedCount();
            manager.Speech.A(StringTable.iI(), true);
            try
            {
                popup.ConfirmPurchaseButtonActions();
            }
            catch
            {
                confirming = false;
            }
        }

        private void Announce(bool interrupt)
        {
            if (popup == null)
            {
                manager.Speech.A(Name, interrupt);
                return;
            }

            // Name, a separator and the count description are joined, and the owned total is
            // appended only when its field reads non-negative.
            StringBuilder announcement = new StringBuilder(Name).Append(StringTable.m()).Append(DescribeCount());
            int owned = GetOwnedCount();
            if (owned >= 0)
            {
                announcement.Append(StringTable.d()).Append(owned).Append(StringTable.Dw());
            }

            manager.Speech.A(announcement.ToString(), interrupt);
        }

        private string DescribeCount()
        {
            int count = GetSelectedCount();
            int cost = GetCost();
            // Example: a count of 3 with a cost of 150 formats the plural string with 3 and then
            // appends the price string with 150 and the currency name; a cost of 0 or the -1
            // fallback adds no price.
            string description = count == 1 ? StringTable.iJ() : string.Format(StringTable.ii(), count);
            if (cost > 0)
            {
                description += string.Format(StringTable.ij(), cost, GetCurrencyName());
            }

            return description;
        }

        private int GetSelectedCount()
        {
            // A missing selected count reads as 1, so the singular wording is used. Owned and cost
            // fall back to -1, which Announce, DescribeCount and Hide_Postfix each treat as
            // unknown.
            return ReadInt(SelectedCountField, 1);
        }

        private int GetOwnedCount()
        {
            return ReadInt(OwnedCountField, -1);
        }

        private int GetCost()
        {
            return ReadInt(CostField, -1);
        }

        private int ReadInt(FieldInfo field, int fallback)
        {
            try
            {
                if (popup != null && field != null)
                {
                    object value = field.GetValue(popup);
                    // Null or non-int values return the fallback, just as a thrown exception does.
                    if (value is int n)
                    {
                        return n;
                    }
                }

                return fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static string GetCurrencyName()
        {
            try
            {
                string value = LocalizationManager.Instance?.GetString(StringTable.iK());
                // Blank values, or values containing the StringTable.a() text, fall through to the
                // fixed name returned below.
                if (!string.IsNullOrWhiteSpace(value) && !value.Contains(StringTable.a()))
                {
                    return value.Trim();
                }
            }
            catch
            {
            }

            return StringTable.Bh();
        }
    }
}

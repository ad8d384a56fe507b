/*
 * Narrates the reward overlay in which granted content items are shown one at a time. Harmony
 * postfixes on the overlay's activate and deactivate methods push the narrator onto the
 * ScreenManager and remove it again, and Reset then polls both overlay state and the keyboard.
 * Reset chooses one of three modes: the final card display, a booster pack reward handled by
 * HandlePackReward, or any other reward. Within a reward, sub-tab 0 steps through detail lines
 * with Up and Down, and Right moves to sub-tab 1, the collect-all button. Overlay internals are
 * read by reflection through GetFieldValue, using field names taken from StringTable.
 */
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using CardDatabase.DataAccess;
using HarmonyLib;
using Localization2;
using MelonLoader;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    internal sealed class RewardOverlayNarrator : INamedTarget
    {
        private static RewardOverlayNarrator instance;

        private readonly ScreenManager coordinator;
        private ContentItemGrantingOverlay activeOverlay;
        private bool activated;
        private ContentItemRewardController activeReward;
        /// <summary>
        /// Detail lines for the current reward or pack card; Down and Up walk them.
        /// </summary>
        private List<string> rewardInfoLines = new();
        /// <summary>
        /// -1 means the reward's headline is current rather than one of its detail lines.
        /// </summary>
        private int rewardInfoLineIndex = -1;
        private bool onCardDisplay;
        /// <summary>
        /// Set when SpeakCurrentReward found neither a card nor description text, so each Reset
        /// retries speaking that reward until text appears.
        /// </summary>
        private bool rewardFallbackValid;
        private ContentItemRewardController_Booster activePackReward;
        /// <summary>
        /// int.MinValue is the sentinel for no index. GetPackCardIndex returns the same value when
        /// it can't read the index, so in that case nothing is spoken for the pack.
        /// </summary>
        private int activePackCardIndex = int.MinValue;
        /// <summary>
        /// 0 means the reward details and 1 means the collect-all button.
        /// </summary>
        private int packSubTab;
        /// <summary>
        /// Cached once for all instances, from the first display type it is looked up on.
        /// </summary>
        private static MethodInfo doClickMethod;

        public string Name => StringTable.lF();

        public RewardOverlayNarrator(ScreenManager c)
        {
            coordinator = c;
            instance = this;
        }

        public static void ApplyPatches(HarmonyLib.Harmony harmony, ScreenManager c)
        {
            _ = new RewardOverlayNarrator(c);

            System.Reflection.MethodInfo activateMethod = AccessTools.Method(typeof(ContentItemGrantingOverlay), StringTable.hZ());
            if (activateMethod == null) { FileLogger.LogError(StringTable.NS()); return; }

            harmony.Patch(
                original: activateMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RewardOverlayNarrator), StringTable.IA())));

            MethodInfo deactivateMethod = AccessTools.Method(typeof(ContentItemGrantingOverlay), StringTable.DQ());
            if (deactivateMethod != null)
                harmony.Patch(original: deactivateMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(RewardOverlayNarrator), StringTable.Dq())));

            FileLogger.Log(StringTable.Ns());
        }

        private static void Activate_Postfix(ContentItemGrantingOverlay __instance)
        {
            if (instance == null) return;
            // Always records the latest overlay, but pushes the narrator only on the first
            // activation.
            instance.activeOverlay = __instance;
            if (!instance.activated)
            {
                instance.activated = true;
                instance.coordinator.Push(instance);
            }
        }

        private static void Deactivate_Postfix(ContentItemGrantingOverlay __instance)
        {
            // Ignores deactivation of an overlay other than the one being narrated.
            if (instance == null || instance.activeOverlay != __instance) return;
            if (!instance.activated) return;
            instance.activated = false;
            instance.coordinator.Remove(instance);
            instance.activeOverlay = null;
        }

        public void Activate()
        {
            // Clearing activeReward makes the next Reset see the reward as new and speak it.
            activeReward = null;
            rewardInfoLineIndex = -1;
            onCardDisplay = false;
        }

        public void Focus()
        {
            // Unlike Activate, this keeps onCardDisplay, so a final display already announced is
            // not repeated.
            activeReward = null;
            rewardInfoLineIndex = -1;
        }

        public void Enter() { }

        public void Exit()
        {
            // Re-speaks the current reward when another target is removed from above this one.
            if (activeReward != null) SpeakCurrentReward(activeReward, force: true);
        }

        public string GetDescription()
        {
            if (activeOverlay == null) return StringTable.Nt();
            // Reports three state values: whether a reward is tracked, the line index and the
            // final-display flag.
            return string.Format(StringTable.NT(), activeReward != null, rewardInfoLineIndex, onCardDisplay);
        }

        public void Reset()
        {
            // The overlay has gone inactive: the narrator leaves the stack, but activeOverlay is
            // kept here.
            if (activeOverlay == null || !activeOverlay.gameObject.activeInHierarchy)
            {
                activated = false;
                coordinator.Remove(this);
                return;
            }

            // Keys are not read while the game window lacks focus.
            if (!Application.isFocused) return;

            // The final card display takes priority over item-by-item rewards and is announced
            // once on entry.
            if (IsOnCardDisplay())
            {
                if (!onCardDisplay)
                {
                    onCardDisplay = true;
                    activeReward = null;
                    SpeakFinalDisplay(interrupt: true);
                }

                // Enter or Backspace advance past the final display through the overlay's own
                // handler.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Backspace))
                    activeOverlay.OnFinalDisplayClick();
                return;
            }
            else
            {
                onCardDisplay = false;
            }

            // The overlay's current item drives narration, so a change of item is detected by
            // comparing it with activeReward.
            ContentItemRewardController reward = activeOverlay.currentItem;

            if (reward is ContentItemRewardController_Booster packReward)
            {
                HandlePackReward(packReward);
                return;
            }
            // Leaving a pack clears its tracking, so returning to the same pack counts as new.
            activePackReward = null;

            // A new item resets the line index and sub-tab before it is spoken.
            if (reward != activeReward)
            {
                activeReward = reward;
                rewardInfoLineIndex = -1;
                packSubTab = 0;
                if (reward != null)
                    SpeakCurrentReward(reward, force: true);
            }
            else if (rewardFallbackValid && reward != null)
            {
                // Retries a reward whose text was not readable on the previous call.
                SpeakCurrentReward(reward, force: true);
            }

            if (reward == null) return;

            // The collect-all sub-tab can only be entered while its button is shown.
            bool collectAllAvailable = activeOverlay.collectAllButton != null && activeOverlay.collectAllButton.isActiveAndEnabled;

            // Left returns from collect-all to the reward headline and does nothing when already
            // on sub-tab 0.
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (packSubTab != 0)
                {
                    packSubTab = 0;
                    rewardInfoLineIndex = -1;
                    SpeakCurrentReward(reward, force: true);
                }
                return;
            }

            // Right moves to collect-all once; pressing it again there stays silent.
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (collectAllAvailable && packSubTab != 1)
                {
                    packSubTab = 1;
                    coordinator.Speech.Speak(ReadCollectAllText(), interrupt: true);
                }
                return;
            }

            // On the collect-all sub-tab, only Enter has an effect, and arrows other than Left and
            // Right are ignored.
            if (packSubTab == 1)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    ActivateCollectAll();
                return;
            }

            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (rewardInfoLines.Count > 0)
                {
                    // Moves down and clamps at the last line. Example: with 3 lines the index goes
                    // -1, 0, 1, 2 and then stays at 2, repeating that line.
                    rewardInfoLineIndex = Mathf.Min(rewardInfoLineIndex + 1, rewardInfoLines.Count - 1);
                    coordinator.Speech.Speak(rewardInfoLines[rewardInfoLineIndex], interrupt: true);
                }
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // From the first line or the headline, Up speaks the headline again.
                if (rewardInfoLineIndex <= 0)
                {
                    rewardInfoLineIndex = -1;
                    SpeakCurrentReward(reward, force: true);
                }
                else
                {
                    rewardInfoLineIndex--;
                    coordinator.Speech.Speak(rewardInfoLines[rewardInfoLineIndex], interrupt: true);
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Backspace))
            {
                // Enter or Backspace trigger the item's own click handling.
                reward.OnClick();
            }
        }

        private void SpeakFinalDisplay(bool interrupt)
        {
            // The reward text comes from the same reflected display component that IsOnCardDisplay
            // checks.
            string rewardText = ReadCurrentReward();
            string message = string.IsNullOrWhiteSpace(rewardText) ? StringTable.Nu() : StringTable.NU() + rewardText;
            message += StringTable.NV();
            coordinator.Speech.Speak(message, interrupt);
            // The spoken message is also written to the log.
            FileLogger.Log(StringTable.Nv() + rewardText);
        }

        private bool IsOnCardDisplay()
        {
            // Counts as on the final display only while that reflected component exists and is
            // active in the hierarchy.
            Component display = GetFieldValue<Component>(activeOverlay, StringTable.NW());
            return display != null && display.gameObject.activeInHierarchy;
        }

        private string ReadCurrentReward()
        {
            Component reward = GetFieldValue<Component>(activeOverlay, StringTable.NW());
            if (reward == null) return string.Empty;

            var info = new List<string>();

            // Each call pairs a field whose GameObject shows the value, a field holding its text
            // and a label; only visible, non-empty values are added, in this fixed order.
            AppendRewardValue(reward, StringTable.Nw(), StringTable.NX(), StringTable.Nx(), info);
            AppendRewardValue(reward, StringTable.NY(), StringTable.Ny(), StringTable.Bg(), info);
            AppendRewardValue(reward, StringTable.NZ(), StringTable.Nz(), StringTable.Bh(), info);
            AppendRewardValue(reward, StringTable.nA(), StringTable.na(), StringTable.nB(), info);

            return string.Join(StringTable.d(), info);
        }

        private static void AppendRewardValue(object target, string activeFieldName, string textFieldName, string fallbackLabel,
                                               List<string> infos)
        {
            GameObject activeObject = GetFieldValue<GameObject>(target, activeFieldName);
            if (activeObject == null || !activeObject.activeInHierarchy) return;
            string valueText = ReadText(GetFieldValue<Component>(target, textFieldName))?.Trim();
            if (string.IsNullOrWhiteSpace(valueText)) return;
            // Numbers alone get the label appended. Example: text 250 with no letters becomes 250
            // plus the separator and the label, while text containing letters is used as is.
            infos.Add(HasLetters(valueText) ? valueText : valueText + StringTable.G() + fallbackLabel);
        }

        private static bool HasLetters(string value)
        {
            for (int i = 0; i < value.Length; i++) if (char.IsLetter(value[i])) return true;
            return false;
        }

        private string ReadCollectAllText()
        {
            Button button = activeOverlay?.collectAllButton;
            TMPro.TMP_Text label = button != null ? button.GetComponentInChildren<TMPro.TMP_Text>(false) : null;
            // Falls back to a StringTable label when the button has no readable text.
            string labelText = label != null && !string.IsNullOrWhiteSpace(label.text) ? label.text : StringTable.nb();
            // A suffix marks a button that is shown but not interactable.
            return button != null && !button.IsInteractable() ? labelText + StringTable.DV() : labelText;
        }

        private void ActivateCollectAll()
        {
            Button button = activeOverlay?.collectAllButton;
            if (button == null || !button.isActiveAndEnabled) return;
            // A non-interactable button is announced instead of clicked.
            if (!button.IsInteractable())
            {
                coordinator.Speech.Speak(ReadCollectAllText(), interrupt: true);
                return;
            }
            button.onClick?.Invoke();
        }

        private void SpeakCurrentReward(ContentItemRewardController reward, bool force)
        {
            // Resets the fallback flag and the detail lines before deciding which path to speak;
            // force is passed as the interrupt flag.
            if (reward == null) return;
            onCardDisplay = false;
            rewardFallbackValid = false;
            rewardInfoLines = new List<string>();

            GrantedItem grantedItem = GetFieldValue<GrantedItem>(reward, StringTable.nC());
            string clientId = grantedItem?.clientId;
            // Only a granted item whose client id resolves in the card database is spoken as a
            // card.
            CardDataRow card = string.IsNullOrEmpty(clientId)
                ? null
                : CardDatabaseManager.instance?.TryGetCardFromDatabase(clientId);

            if (card != null)
            {
                rewardInfoLines = CardTextHelper.GetDetailLines(card);
                // New cards get a status prefix; others get an empty prefix from StringTable.
                string status = grantedItem is { isNewCard: true } ? StringTable.nc() : StringTable.R();
                coordinator.Speech.Speak(status + CardTextHelper.GetNameWithVariant(card), force);
                return;
            }

            Component descriptionBox = GetFieldValue<Component>(reward, StringTable.nD());
            string directText = descriptionBox != null
                ? GetRewardValueText(descriptionBox, StringTable.nd())
                : null;
            // With no description text nothing is spoken, and the flag makes Reset try again.
            if (string.IsNullOrWhiteSpace(directText))
            {
                rewardFallbackValid = true;
                return;
            }

            rewardFallbackValid = false;
            string summary = descriptionBox != null ? GetRewardValueText(descriptionBox, StringTable.nE()) : null;

            // The description text is spoken first, followed by the summary when there is one.
            var parts = new List<string> { directText };
            if (!string.IsNullOrWhiteSpace(summary)) parts.Add(summary);
            coordinator.Speech.Speak(string.Join(StringTable.d(), parts), force);
        }

        private void HandlePackReward(ContentItemRewardController_Booster packReward)
        {
            // A different pack object resets all per-pack state, and activeReward is set so the
            // generic path sees it as current.
            if (!ReferenceEquals(packReward, activePackReward))
            {
                activePackReward = packReward;
                activePackCardIndex = int.MinValue;
                activeReward = packReward;
                rewardInfoLines = new List<string>();
                rewardInfoLineIndex = -1;
                packSubTab = 0;
            }

            int cardIndex = GetPackCardIndex(packReward);
            if (cardIndex != activePackCardIndex)
            {
                activePackCardIndex = cardIndex;
                rewardInfoLineIndex = -1;
                packSubTab = 0;
                // Index 0 or below speaks the pack summary, and index n above 0 speaks cards[n -
                // 1]. Example: index 3 reads the third card in the list.
                if (cardIndex <= 0)
                {
                    rewardInfoLines = new List<string>();
                    coordinator.Speech.Speak(GetPackCardSummary(packReward), interrupt: true);
                }
                else
                {
                    SpeakPackCard(packReward, cardIndex - 1, interrupt: true);
                }
            }

            // The keys below mirror those in Reset, but the headline is the summary or the current
            // card, and Enter opens the pack display.
            bool collectAllAvailable = activeOverlay.collectAllButton != null
                                       && activeOverlay.collectAllButton.isActiveAndEnabled;

            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (packSubTab != 0)
                {
                    packSubTab = 0;
                    rewardInfoLineIndex = -1;
                    if (activePackCardIndex <= 0)
                        coordinator.Speech.Speak(GetPackCardSummary(packReward), interrupt: true);
                    else
                        SpeakPackCard(packReward, activePackCardIndex - 1, interrupt: true);
                }
                return;
            }

            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (collectAllAvailable && packSubTab != 1)
                {
                    packSubTab = 1;
                    coordinator.Speech.Speak(ReadCollectAllText(), interrupt: true);
                }
                return;
            }

            if (packSubTab == 1)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    ActivateCollectAll();
                return;
            }

            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (rewardInfoLines.Count > 0)
                {
                    rewardInfoLineIndex = Mathf.Min(rewardInfoLineIndex + 1, rewardInfoLines.Count - 1);
                    coordinator.Speech.Speak(rewardInfoLines[rewardInfoLineIndex], interrupt: true);
                }
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (rewardInfoLineIndex <= 0)
                {
                    rewardInfoLineIndex = -1;
                    if (activePackCardIndex <= 0)
                        coordinator.Speech.Speak(GetPackCardSummary(packReward), interrupt: true);
                    else
                        SpeakPackCard(packReward, activePackCardIndex - 1, interrupt: true);
                }
                else
                {
                    rewardInfoLineIndex--;
                    coordinator.Speech.Speak(rewardInfoLines[rewardInfoLineIndex], interrupt: true);
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Backspace))
            {
                // Enter or Backspace invoke the display's click method by reflection.
                ActivatePackRewardDisplay(packReward);
            }
        }

        private string GetPackCardSummary(ContentItemRewardController_Booster packReward)
        {
            var lines = new List<string>
            {
                string.Format(StringTable.ne(), GetPackSetName(packReward) ?? StringTable.nF(), packReward.numberOfCards)
            };

            Component descriptionBox = GetFieldValue<Component>(packReward, StringTable.nD());
            string summary = descriptionBox != null ? GetRewardValueText(descriptionBox, StringTable.nE()) : null;
            // A summary containing the marker string from StringTable.a() is skipped.
            if (!string.IsNullOrWhiteSpace(summary) && !summary.Contains(StringTable.a()))
                lines.Add(summary.Trim());

            return string.Join(StringTable.m(), lines);
        }

        private string GetPackSetName(ContentItemRewardController_Booster packReward)
        {
            // The localized string for the granted item's client id is tried first, then the
            // description text, which gets the same marker check as the summary.
            string setText = TryGetLocalizedString(GetFieldValue<GrantedItem>(packReward, StringTable.nC())?.clientId);
            if (setText != null) return setText;

            Component descriptionBox = GetFieldValue<Component>(packReward, StringTable.nD());
            string directText = descriptionBox != null ? GetRewardValueText(descriptionBox, StringTable.nd()) : null;
            if (string.IsNullOrWhiteSpace(directText) || directText.Contains(StringTable.a())) return null;
            return directText.Trim();
        }

        private static string TryGetLocalizedString(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Any exception from localization yields null so the caller can fall back.
            try
            {
                string value = LocalizationManager.Instance?.GetString(key);
                return string.IsNullOrWhiteSpace(value) || value.Contains(StringTable.a()) ? null : value.Trim();
            }
            catch { return null; }
        }

        private void SpeakPackCard(ContentItemRewardController_Booster packReward, int index, bool interrupt)
        {
            rewardInfoLines = new List<string>();
            var cards = GetFieldValue<System.Collections.IList>(packReward, StringTable.nf());
            // An out-of-range index or a missing card list speaks the same fallback used for an
            // unknown set name.
            if (cards == null || index < 0 || index >= cards.Count)
            {
                coordinator.Speech.Speak(StringTable.nF(), interrupt);
                return;
            }

            var cardState = cards[index] as GrantedItem;
            string clientId = cardState?.clientId;
            CardDataRow card = string.IsNullOrEmpty(clientId)
                ? null
                : CardDatabaseManager.instance?.TryGetCardFromDatabase(clientId);
            if (card != null)
            {
                rewardInfoLines = CardTextHelper.GetDetailLines(card);
                string status = cardState is { isNewCard: true }
                    ? StringTable.nc()
                    : StringTable.R();
                coordinator.Speech.Speak(
                    string.Format(StringTable.GQ(), status, CardTextHelper.GetNameWithVariant(card), index + 1, packReward.numberOfCards), interrupt);
            }
            else
            {
                // A card not in the database is spoken by its raw client id, or by a StringTable
                // fallback when there is no id.
                coordinator.Speech.Speak(string.IsNullOrEmpty(clientId) ? StringTable.B() : clientId, interrupt);
            }
        }

        private static int GetPackCardIndex(ContentItemRewardController_Booster packReward)
        {
            Component cardDisplay = GetFieldValue<Component>(packReward, StringTable.nG());
            if (cardDisplay == null) return int.MinValue;
            // Reads a non-public instance field on the display's runtime type only, with no walk
            // up base types; a missing field or a non-int value gives int.MinValue.
            object indexValue = cardDisplay.GetType()
                .GetField(StringTable.ng(), BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(cardDisplay);
            return indexValue is int index ? index : int.MinValue;
        }

        private static void ActivatePackRewardDisplay(ContentItemRewardController_Booster packReward)
        {
            try
            {
                Component display = GetFieldValue<Component>(packReward, StringTable.nG());
                if (display == null) return;
                // Looks up public or non-public instance methods, and the cached method is reused
                // even if a later display has a different type.
                doClickMethod ??= display.GetType().GetMethod(StringTable.nH(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                doClickMethod?.Invoke(display, null);
            }
            catch (System.Exception ex)
            {
                // Failures, including exceptions thrown by the invoked method, are logged rather
                // than rethrown.
                FileLogger.LogError(StringTable.nh() + ex.Message);
            }
        }

        private static string GetRewardValueText(Component header, string valueFieldName)
        {
            return ReadText(GetFieldValue<Component>(header, valueFieldName));
        }

        private static string ReadText(Component component)
        {
            if (component == null) return null;
            // Prefers a TMP_Text on the component itself, then the first active one among its
            // children; blank text counts as none.
            TMPro.TMP_Text tmpText = component.GetComponent<TMPro.TMP_Text>() ?? component.GetComponentInChildren<TMPro.TMP_Text>(false);
            if (tmpText == null || string.IsNullOrWhiteSpace(tmpText.text)) return null;
            return tmpText.text;
        }

        private static T GetFieldValue<T>(object target, string fieldName)
            where T : class
        {
            // Walks up the base types because GetField does not return private fields declared on
            // a base class. The first match, starting from the most derived type, wins, and a
            // value that is not a T gives null, as does a missing field. A null target throws.
            System.Type type = target.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target) as T;
                type = type.BaseType;
            }

            return null;
        }
    }
}

/*
 * Makes the season-end rewards popup usable by speech by adding a Harmony postfix to
 * SeasonEndRewardsSetter.Open. Install must run first, because its constructor call sets the
 * static instance that the postfix reads. The first Open pushes this target onto the
 * ScreenManager, and later Opens re-announce in place. Refresh reads the setter's private fields
 * by reflection, caches each lookup, builds a menu holding at most the claim button, and speaks a
 * comma-joined snapshot of the visible texts. Reset takes the target off the stack once the
 * setter's season-reset overlay is no longer the current overlay.
 */
using System;
using System.Collections.Generic;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Accessibility for the season-reset rewards popup.
    /// </summary>
    internal sealed class SeasonEndRewardsAnnouncer : INamedTarget
    {
        public string Name => Strings.SeasonEndRewards_Announce;

        /// <summary>
        /// Static so the static Harmony postfix can reach the announcer; each constructor call
        /// overwrites it, so the last one built is the one used.
        /// </summary>
        private static SeasonEndRewardsAnnouncer instance;
        private readonly ScreenManager state;
        private readonly GridNavigator menu;

        /// <summary>
        /// Cache keyed by field name; a null FieldInfo is stored too, so a missing field is looked
        /// up and warned about only once rather than on every refresh.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.FieldInfo> rewardsFields = new Dictionary<string, System.Reflection.FieldInfo>();

        private SeasonEndRewardsSetter activeSetter;
        /// <summary>
        /// True while this target is pushed on the ScreenManager; Open_Postfix sets it on the first
        /// push and Reset clears it on removal, so the next Open pushes again.
        /// </summary>
        private bool patchesApplied;

        public SeasonEndRewardsAnnouncer(ScreenManager state)
        {
            this.state = state;
            instance = this;
            this.menu = new GridNavigator(state.Speech) { AllowTab = false };
        }

        public static void Install(HarmonyLib.Harmony harmony, ScreenManager state)
        {
            // The object is discarded here but stays reachable, because the constructor stores it
            // in the static instance.
            new SeasonEndRewardsAnnouncer(state);
            var openMethod = AccessTools.Method(typeof(SeasonEndRewardsSetter), "Open");
            // If Open cannot be resolved, nothing is patched and the announcer never appears,
            // although the instance exists.
            if (openMethod == null)
            {
                FileLogger.LogError(Strings.A11y_SeasonResetOpenMissing);
                return;
            }

            harmony.Patch(
                openMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SeasonEndRewardsAnnouncer), nameof(Open_Postfix))));
            FileLogger.Log(Strings.A11y_SeasonResetPatched);
        }

        /// <summary>
        /// Harmony fills __instance with the setter whose Open just ran. That setter becomes the
        /// source of every field read.
        /// </summary>
        private static void Open_Postfix(SeasonEndRewardsSetter __instance)
        {
            if (instance == null) return;
            instance.activeSetter = __instance;
            // The first Open pushes the target instead of refreshing directly. Any Open while it
            // is still pushed refreshes and announces at once.
            if (!instance.patchesApplied)
            {
                instance.patchesApplied = true;
                instance.state.Push(instance);
                return;
            }
            instance.Refresh(announce: true);
        }

        public void Activate() => Refresh(announce: true);
        public void Focus() => Refresh(announce: true);
        public void Enter() { }
        public void Exit() => Refresh(announce: true);

        public string GetDescription()
        {
            return activeSetter == null
                ? Strings.Status_WindowNotRecognized
                : string.Format(Strings.SeasonEndRewards_Status, menu.Index, menu.Count);
        }

        public void Reset()
        {
            // Detaches when no setter is recorded or its overlay is no longer current, clearing
            // all state so a later Open starts over.
            if (activeSetter == null || !IsSeasonResetOverlayVisible())
            {
                patchesApplied = false;
                state.Remove(this);
                activeSetter = null;
                return;
            }

            // While the game window lacks focus, the target stays pushed but the menu position is
            // left as it is.
            if (!Application.isFocused) return;
            menu.ResetPosition();
        }

        private bool IsSeasonResetOverlayVisible()
        {
            try
            {
                // Visible means the setter's season-reset overlay exists and is exactly
                // OverlayManager's current overlay; any null in the chain yields false.
                var overlay = activeSetter?.screenOverlays?.seasonResetOverlay;
                return overlay != null
                    && ManagerSingleton<OverlayManager>.instance?.currentOverlay == overlay;
            }
            catch
            {
                // Any exception counts as visible, so a failed read keeps the target rather than
                // removing it.
                return true;
            }
        }

        private void Refresh(bool announce)
        {
            if (activeSetter == null) return;

            var claimButton = Field<Button>("claimRewardsButton");
            var selectables = new List<Selectable>();
            // The menu therefore holds either zero items or the single claim button, and only
            // while it is active in the hierarchy.
            if (claimButton != null && claimButton.gameObject.activeInHierarchy)
                selectables.Add(claimButton);
            menu.SetItems(selectables, null);

            if (!announce) return;
            string info = BuildInfoText();
            if (!string.IsNullOrWhiteSpace(info))
            {
                state.Speech.Say(info, interrupt: true);
                FileLogger.Log(string.Format(Strings.A11y_SeasonResetSnapshot, info, selectables.Count));
            }

            // With a button, focus moves to it, passing true only when no info was spoken.
            // Otherwise the Name is spoken, interrupting only if nothing came before it.
            if (selectables.Count > 0) menu.MoveHorizontal(true, string.IsNullOrWhiteSpace(info));
            else state.Speech.Say(Name, interrupt: string.IsNullOrWhiteSpace(info));
        }

        private string BuildInfoText()
        {
            var lines = new List<string>();
            // Parts are added in screen order and blank ones are skipped; for example, only a
            // title "Season 3" and a countdown "2d" give "Season 3, 2d". These Strings values are
            // used as the setter's field names.
            Append(ref lines, ReadText(Strings.SeasonEndRewards_SeasonTitle));
            Append(ref lines, ReadText(Strings.SeasonEndRewards_SpecialReward));
            Append(ref lines, RewardOverlayReader.GetComponentText(Field<Component>("standardRewardCardView")));
            Append(ref lines, ReadText(Strings.SeasonEndRewards_ClaimWait));
            Append(ref lines, ReadText(Strings.SeasonEndRewards_ClaimCountdown));
            Append(ref lines, RewardOverlayReader.DescribeRewardHolder(Field<Transform>("standardRewardCardHolder")));
            return lines.Count == 0 ? null : string.Join(", ", lines);
        }

        private string ReadText(string fieldName)
        {
            var text = Field<LocText>(fieldName);
            // A missing or inactive label adds nothing to the snapshot.
            if (text == null || !text.gameObject.activeInHierarchy) return null;
            return text.CurrentText;
        }

        private T Field<T>(string fieldName) where T : class
        {
            // Returns null when there is no setter, when the field is missing, or when its value
            // is not a T.
            if (activeSetter == null) return null;

            System.Reflection.FieldInfo field;
            if (!rewardsFields.TryGetValue(fieldName, out field))
            {
                field = AccessTools.Field(typeof(SeasonEndRewardsSetter), fieldName);
                rewardsFields[fieldName] = field;
                if (field == null)
                    FileLogger.LogWarning(Strings.A11y_SeasonResetFieldMissingPrefix + fieldName + Strings.A11y_SeasonResetFieldMissingSuffix);
            }

            return field?.GetValue(activeSetter) as T;
        }

        private static void Append(ref List<string> lines, string line)
        {
            // Lines are trimmed, and null or whitespace lines are dropped, so the join never holds
            // empty entries.
            if (!string.IsNullOrWhiteSpace(line)) lines.Add(line.Trim());
        }
    }
}

/*
 * Adds speech to the post-match results screen through Harmony postfixes on the results overlay,
 * the reward view and the stats panel, all of which forward to one shared static instance. Showing
 * the overlay stores it as the root, builds the win or loss announcement and pushes the target
 * onto the ScreenManager the first time. Each pass of Reset then either follows the stats panel's
 * usable buttons through a GridNavigator, or watches the continue button and presses it on a key.
 * Private game fields are read by reflection, by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using CardDatabase.DataAccess;
using HarmonyLib;
using Localization2;
using SharedLogicUtils.source.DataTypes;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

#nullable disable
namespace Accessibility2;

/// <summary>
/// Speech for the post-match results screen.
/// Reads the match outcome, the post-match stats and the rewards as they appear, announces the
/// continue button once it can be used, and presses it with Enter or Space.
/// </summary>
internal sealed class MatchResultsSpeechPatch : INamedTarget
{
    /// <summary>
    /// Static so the static Harmony postfixes can reach the target; each constructor call
    /// overwrites it with the newest instance.
    /// </summary>
    private static MatchResultsSpeechPatch _instance;
    private readonly ScreenManager _ctx;
    private readonly GridNavigator _choices;
    /// <summary>
    /// Overlay passed to the last Show; null until then, and Reset drops the target once it or its
    /// GameObject is gone.
    /// </summary>
    private MatchResultsScreenOverlay _root;
    /// <summary>
    /// True from the push in OnShow until Reset removes the target; reward views shown while it is
    /// false are ignored.
    /// </summary>
    private bool _active;
    /// <summary>
    /// True from a stats update until the stats panel hides; while set, Reset drives the button
    /// navigator instead of the continue button.
    /// </summary>
    private bool _speakStatsOnUpdate;
    /// <summary>
    /// Edge flag so the continue button is described once each time it becomes usable, not on every
    /// pass.
    /// </summary>
    private bool _buttonWasActive;
    private static FieldInfo _continueButtonField;
    private string _lastAnnouncement = StringTable.R();
    /// <summary>
    /// Last button-name signature; Reset compares against it to see whether the stats panel's
    /// buttons changed.
    /// </summary>
    private string _selectableKeys = StringTable.R();

    public string Name => StringTable.Oq();

    public MatchResultsSpeechPatch(ScreenManager manager)
    {
        _ctx = manager;
        _instance = this;
        // Tab is turned off; movement is vertical, set in EnsureSelectables.
        _choices = new GridNavigator(_ctx.Speech) { AllowTab = false };
    }

    public static void ApplyPatches(Harmony harmony, ScreenManager manager)
    {
        try
        {
            // The constructor stores itself in _instance, which is the only reference the patches
            // need.
            new MatchResultsSpeechPatch(manager);
            MethodInfo show = AccessTools.Method(typeof(MatchResultsScreenOverlay), "Show");
            // Without the overlay Show patch nothing else is patched; the reward and stats patches
            // are optional and are only skipped when their method is not found.
            if (show == null)
            {
                FileLogger.LogError(StringTable.Or());
                return;
            }
            // The postfix methods are located by names held in StringTable entries.
            harmony.Patch(show, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultsSpeechPatch), StringTable.ie())));

            MethodInfo rewardsShow = AccessTools.Method(typeof(MatchRewardView), "Show");
            if (rewardsShow != null)
                harmony.Patch(rewardsShow, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultsSpeechPatch), StringTable.Os())));
            else
                FileLogger.LogWarning(StringTable.OT());

            MethodInfo statsUpdate = AccessTools.Method(typeof(MatchResultsStats), "UpdateFromMatchResults");
            if (statsUpdate != null)
                harmony.Patch(statsUpdate, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultsSpeechPatch), StringTable.OU())));

            MethodInfo statsHide = AccessTools.Method(typeof(MatchResultsStats), "Hide");
            if (statsHide != null)
                harmony.Patch(statsHide, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultsSpeechPatch), StringTable.OV())));

            FileLogger.Log(StringTable.Ov());
        }
        catch (Exception ex) { FileLogger.LogError(StringTable.OW() + ex.Message); }
    }

    private static void Show_Postfix(MatchResultsScreenOverlay __instance, bool won, string gameEndReasonLocID)
    {
        // Postfixes do nothing until ApplyPatches has created the instance.
        if (_instance == null) return;
        try { _instance.OnShow(__instance, won, gameEndReasonLocID); }
        catch (Exception ex) { FileLogger.LogError("MatchResults categorize failed: " + ex.Message); }
    }

    /// <summary>
    /// Speaks the post-match stat values once they have been applied.
    /// </summary>
    private static void StatsShow_Postfix(MatchResultsStats __instance)
    {
        if (_instance == null) return;
        try { _instance.OnStatsUpdated(__instance); }
        catch (Exception ex) { FileLogger.LogError("MatchResults stats read failed: " + ex.Message); }
    }

    /// <summary>
    /// Stops following the stats panel's buttons once the panel hides.
    /// </summary>
    private static void StatsHide_Postfix()
    {
        if (_instance != null) _instance._speakStatsOnUpdate = false;
    }

    private void OnStatsUpdated(MatchResultsStats stats)
    {
        // Set before reading so the next Reset pass already follows the stats panel buttons.
        _speakStatsOnUpdate = true;
        string statsText = BuildStatsText(stats);
        if (!string.IsNullOrWhiteSpace(statsText)) _ctx.Speech.Say(statsText, true);
        EnsureSelectables();
        // Storing the current signature keeps Reset from rebuilding the list again until the
        // buttons actually change.
        _selectableKeys = SelectableKeysSignature();
        // The chosen item is announced only when no stats text was spoken.
        if (_choices.Count > 0) EnsureSelection(string.IsNullOrWhiteSpace(statsText));
    }

    /// <summary>
    /// Selects the last choice that is not the add-friend button.
    /// </summary>
    private void EnsureSelection(bool announce)
    {
        if (_choices.Count == 0) return;

        Button addFriendButton = GetAddFriendButton();
        // Example: items [Retry, AddFriend] start at index 1, which is the add-friend button, so
        // index 0 (Retry) is chosen. The loop stops at 0, so a lone add-friend button is still
        // selected; with no add-friend button found the last item is used.
        int initial = _choices.Count - 1;
        while (initial > 0 && ReferenceEquals(_choices.Items[initial], addFriendButton)) initial--;

        _choices.SelectItemAt(initial, true, announce);
    }

    private Button GetAddFriendButton()
    {
        if (_root == null) return null;
        try
        {
            AddFriendFromMatchResults addFriend = _root.GetComponentInChildren<AddFriendFromMatchResults>(true);
            // The button field name comes from a StringTable entry; any failure yields null.
            return addFriend != null ? GetPrivateField<Button>(addFriend, StringTable.Ox()) : null;
        }
        catch
        {
            return null;
        }
    }

    private static void Rewards_Postfix(MatchRewardView __instance)
    {
        // Reward views are only read while the results target is active.
        if (_instance == null || !_instance._active) return;
        try { _instance.OnRewardsShown(__instance); }
        catch (Exception ex) { FileLogger.LogError("MatchReward read failed: " + ex.Message); }
    }

    private void OnRewardsShown(MatchRewardView view)
    {
        List<string> parts = new List<string>();

        AppendText(parts, view, "_titleLabel", "Rewards:");
        AppendText(parts, view, "_subtitleLabel", "Details:");
        AppendText(parts, view, "_notificationTextLabel", "Notification:");

        // Reads every reward slot of the visible summary.
        Transform summaryScrollers = GetPrivateField<Transform>(view, "_summaryScrollers");
        if (summaryScrollers != null && summaryScrollers.gameObject.activeInHierarchy)
        {
            foreach (ProductItemSummarySlot slot in summaryScrollers.GetComponentsInChildren<ProductItemSummarySlot>(false))
            {
                object rawData = GetPrivateField<object>(slot, "_data");
                // Missing data or a value of another type falls back to default(ItemData); slots
                // whose type is None are skipped.
                ItemData item = rawData as ItemData? ?? default(ItemData);
                if (item.itemType == ItemData.ItemType.None) continue;

                object rawAmount = GetPrivateField<object>(slot, "_amount");
                // The slot's own _amount wins if it is a positive int, then the item's amount if
                // positive, else 1. Example: _amount absent and item.amount 3 gives "name, 3"; an
                // amount of 1 adds no count.
                int amount = rawAmount is int configured && configured > 0
                    ? configured
                    : item.amount > 0 ? item.amount : 1;
                string summary = DescribeItem(item);
                if (!string.IsNullOrWhiteSpace(summary))
                    parts.Add(amount > 1 ? string.Format("{0}, {1}", summary, amount) : summary);
            }
        }

        // Localized heading by key, with a fixed English fallback when the lookup is empty.
        string heading = LocalizationCache.GetCachedString("Trick_to_Get_this_tm");
        if (string.IsNullOrWhiteSpace(heading)) heading = "Rewards";
        // Heading first, then every part, all joined by the same StringTable separator.
        string announcement = parts.Count > 0 ? heading + StringTable.m() + string.Join(StringTable.m(), parts) : heading;
        _ctx.Speech.Say(announcement, true);
        FileLogger.Log("Rewards: " + string.Join(" | ", parts));
    }

    private static void AppendText(List<string> parts, MatchRewardView view, string fieldName, string label)
    {
        LocText text = GetPrivateField<LocText>(view, fieldName);
        // Missing labels and labels hidden in the hierarchy add nothing.
        if (text == null || !text.gameObject.activeInHierarchy) return;

        string value = text.CurrentText;
        if (string.IsNullOrWhiteSpace(value)) return;
        parts.Add(label + StringTable.d() + value.Trim());
    }

    private static string DescribeItem(ItemData item)
    {
        // Cards are named from the card database; a failed or empty lookup falls through to the
        // generic naming below.
        if (item.itemType == ItemData.ItemType.CardItem && !string.IsNullOrEmpty(item.clientId))
        {
            try
            {
                CardDataRow card = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(item.clientId);
                if (card != null)
                    return CardTextHelper.GetCardDisplayName(card);
            }
            catch { }
        }

        switch (item.itemType)
        {
            case ItemData.ItemType.Coin: return ShopLabelText.GetCurrencyName(SharedLogicUtils.source.DataTypes.CurrencyType.Coin);
            case ItemData.ItemType.Crown: return ShopLabelText.GetCurrencyName(SharedLogicUtils.source.DataTypes.CurrencyType.Crown);
            case ItemData.ItemType.ExpertCoin: return ShopLabelText.GetCurrencyName(SharedLogicUtils.source.DataTypes.CurrencyType.ExpertCoin);
            case ItemData.ItemType.EventCurrency: return ShopLabelText.GetCurrencyName(SharedLogicUtils.source.DataTypes.CurrencyType.EventCurrency);
        }

        string localized = LocalizationCache.GetCachedString(item.contentLocId);
        // Localized text containing "fake_esc" is rejected, leaving the per-type fallback labels.
        if (!string.IsNullOrWhiteSpace(localized) && !localized.Contains("fake_esc"))
            return localized.Trim();

        switch (item.itemType)
        {
            case ItemData.ItemType.CardPack: return StringTable.lt();
            case ItemData.ItemType.CardBack: return StringTable.lU();
            case ItemData.ItemType.Playmat: return StringTable.lu();
            case ItemData.ItemType.Avatar: return StringTable.lV();
            case ItemData.ItemType.Emote: return StringTable.LX();
            case ItemData.ItemType.ExtraFrame: return StringTable.lv();
            default: return StringTable.lW();
        }
    }

    private static T GetPrivateField<T>(object instance, string fieldName) where T : class
    {
        // Walks up the base types so fields declared on a parent class are found; the first match
        // wins, and a value that is not a T comes back as null.
        for (Type type = instance.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field.GetValue(instance) as T;
        }
        return null;
    }

    private void OnShow(MatchResultsScreenOverlay inst, bool won, string gameEndReasonLocID)
    {
        _root = inst;
        // Cleared so the continue button is announced again for this showing.
        _buttonWasActive = false;
        string outcome = LocalizationCache.GetCachedString(gameEndReasonLocID);
        _lastAnnouncement = won ? StringTable.oI() : StringTable.oh();
        if (!string.IsNullOrWhiteSpace(outcome)) _lastAnnouncement = _lastAnnouncement + StringTable.G() + outcome;

        // On the first show the target is only pushed and the method returns; later shows while
        // active speak the outcome directly.
        if (!_active)
        {
            _active = true;
            _ctx.Push(this);
            return;
        }

        Announce();
    }

    /// <summary>
    /// Activate, Focus and Exit all repeat the stored outcome; Enter does nothing.
    /// </summary>
    public void Activate() { Announce(); }
    public void Focus() { Announce(); }
    public void Enter() { }
    public void Exit() { Announce(); }

    public string GetDescription()
    {
        // Before any Show the description is a fixed StringTable text.
        if (_root == null) return StringTable.oJ();
        return "Rewards: " + _lastAnnouncement;
    }

    private void Announce()
    {
        _ctx.Speech.Say(_lastAnnouncement, true);
    }

    private string BuildStatsText(MatchResultsStats stats)
    {
        List<string> parts = new List<string>();
        AppendIfPresent(parts, Text(GetPrivateField<LocText>(stats, "_statusText")));
        AppendIfPresent(parts, Text(GetPrivateField<LocText>(stats, "_gptText")));
        // The _qp and _mission panels are read as plain Components and handed to MissionText.
        AppendIfPresent(parts, MissionText(GetPrivateField<Component>(stats, "_qp")));
        AppendIfPresent(parts, MissionText(GetPrivateField<Component>(stats, "_mission")));
        return string.Join(StringTable.m(), parts);
    }

    /// <summary>Returns the description of a progress panel followed by its level entries.</summary>
    private static string MissionText(Component mission)
    {
        if (mission == null) return null;
        string description = Text(GetPrivateField<LocText>(mission, "_description"));
        // Two entry field names come from StringTable; empty entries are dropped before joining.
        string progress = string.Join(StringTable.d(), new[]{StringTable.oA(), StringTable.oa()}.Select(fieldName => AdvancementEntryText(GetPrivateField<Component>(mission, fieldName))).Where(value => !string.IsNullOrWhiteSpace(value)));
        // Both present gives "description: progress"; with only one, that one is returned; with
        // neither, null.
        if (string.IsNullOrWhiteSpace(description)) return string.IsNullOrWhiteSpace(progress) ? null : progress;
        return string.IsNullOrWhiteSpace(progress) ? description : description + ": " + progress;
    }

    private static string AdvancementEntryText(Component entry)
    {
        if (entry == null) return null;
        string current = Text(GetPrivateField<LocText>(entry, "_currentLevels"));
        string next = Text(GetPrivateField<LocText>(entry, "_nextLevels"));
        if (string.IsNullOrWhiteSpace(current) && string.IsNullOrWhiteSpace(next)) return null;
        // Either side may be null, which concatenates as empty before the trim.
        return (current + StringTable.G() + next).Trim();
    }

    private void EnsureSelectables()
    {
        if (_root == null) return;
        // Only active, enabled, interactable buttons, ordered top to bottom and then left to right
        // by ScreenPosition.
        List<Selectable> ordered = _root
            .GetComponentsInChildren<Button>(false)
            .Where(button => button.isActiveAndEnabled && button.IsInteractable())
            .OrderBy(button => ScreenPosition(button.transform))
            .Cast<Selectable>()
            .ToList();

        _choices.SetItems(ordered, null);
        _choices.UseVerticalNavigation();
    }

    /// <summary>
    /// Builds a key from the object names of the usable buttons on the results screen.
    /// </summary>
    private string SelectableKeysSignature()
    {
        if (_root == null) return StringTable.R();
        // Same filter as EnsureSelectables but in hierarchy order, since it only serves change
        // detection.
        IEnumerable<string> keys = _root
            .GetComponentsInChildren<Button>(false)
            .Where(button => button.isActiveAndEnabled && button.IsInteractable())
            .Select(button => button.gameObject.name);
        return string.Join("|", keys);
    }

    private static string Text(LocText text)
    {
        string value = text != null ? text.CurrentText : null;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static void AppendIfPresent(List<string> parts, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
    }

    private static float ScreenPosition(Transform t)
    {
        Vector3 p = t.position;
        // Higher y sorts first and x breaks ties. Example: (x 100, y 50) gives -499900 and (x 20,
        // y 40) gives -399980, so the higher button comes first; this holds while x gaps stay
        // below 10000 per unit of y.
        return -p.y * 10000f + p.x;
    }

    public void Reset()
    {
        // Unity's overloaded null check also catches a destroyed overlay; the target then
        // deactivates and removes itself.
        if (_root == null || _root.gameObject == null)
        {
            _active = false;
            _ctx.Remove(this);
            return;
        }
        // Nothing is read or pressed while the application window lacks focus.
        if (!Application.isFocused) return;

        if (_speakStatsOnUpdate)
        {
            string signature = SelectableKeysSignature();
            // A changed signature rebuilds the list; only a list that was empty before gets an
            // announced selection, and the return skips ResetPosition for this pass.
            if (signature != _selectableKeys)
            {
                bool hadNone = _choices.Count == 0;
                _selectableKeys = signature;
                EnsureSelectables();
                if (hadNone && _choices.Count > 0) EnsureSelection(true);
                return;
            }

            _choices.ResetPosition();
            return;
        }

        Button button = GetContinueButton(_root);
        bool active = button != null && button.isActiveAndEnabled && button.IsInteractable();
        // The continue button is spoken only on the pass where it turns usable.
        if (active && !_buttonWasActive) { _buttonWasActive = true; _ctx.Speech.Say(GridNavigator.DescribeSelectable(button), false); }
        else if (!active) _buttonWasActive = false;

        // Enter, keypad Enter or Space presses the button; this runs only while the stats panel is
        // not being followed.
        if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(KeyCode.Space))
            PressButton();
    }

    /// <summary>Presses the continue button, or marks the screen as tapped when the button is not usable.</summary>
    private void PressButton()
    {
        if (_root == null) return;
        try
        {
            Button button = GetContinueButton(_root);
            if (button != null && button.isActiveAndEnabled && button.IsInteractable())
            {
                button.onClick.Invoke();
                return;
            }
            // An unusable or missing button falls back to the overlay's own tapped flag.
            _root.SetButtonTappedFlag();
        }
        catch (Exception ex) { FileLogger.LogError("MatchResults press failed: " + ex.Message); }
    }

    private static Button GetContinueButton(MatchResultsScreenOverlay inst)
    {
        // The field is looked up once and cached; if it is not found, the lookup repeats on later
        // calls and null is returned.
        if (_continueButtonField == null) _continueButtonField = typeof(MatchResultsScreenOverlay).GetField("_continueButton", BindingFlags.Instance | BindingFlags.NonPublic);
        return _continueButtonField?.GetValue(inst) as Button;
    }
}

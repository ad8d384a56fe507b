/*
 * Reads the gift-granting overlay aloud and lets the keyboard step through its texts and accept
 * it. Postfixes on GiftGrantingOverlay.Activate and Deactivate record the overlay and push or
 * remove the single instance on the ScreenManager. Rebuild collects the visible title, message,
 * button label, skip text and a reward count from private fields, then speaks them joined. Reset
 * moves through that list with the arrows and clicks the overlay's enter button on Enter.
 */
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2;

internal sealed class GiftOverlayNavigator : INamedTarget
{
    /// <summary>
    /// Private overlay fields resolved once by name. A null FieldInfo just leaves its text or count
    /// out.
    /// </summary>
    private static readonly FieldInfo? enterButtonField = AccessTools.Field(typeof(GiftGrantingOverlay), "enterButton");
    private static readonly FieldInfo? skipTextField = AccessTools.Field(typeof(GiftGrantingOverlay), "skipText");
    private static readonly FieldInfo? titleField = AccessTools.Field(typeof(GiftGrantingOverlay), "title");
    private static readonly FieldInfo? messageField = AccessTools.Field(typeof(GiftGrantingOverlay), "messageText");
    private static readonly FieldInfo? buttonLabelField = AccessTools.Field(typeof(GiftGrantingOverlay), Loc.GiftButtonLabelFieldName);
    private static readonly FieldInfo? rewardListField = AccessTools.Field(typeof(GiftGrantingOverlay), "rewardList");

    private static GiftOverlayNavigator? Instance;

    private readonly ScreenManager mod;
    private GiftGrantingOverlay? overlay;
    private readonly List<string> entries = [];
    private int entryIndex = -1;
    private bool active;

    public string Name => Loc.GiftOverlayScreen;

    public GiftOverlayNavigator(ScreenManager mod)
    {
        this.mod = mod;
        Instance = this;
    }

    public static void Install(Harmony harmony, ScreenManager mod)
    {
        _ = new GiftOverlayNavigator(mod);

        MethodInfo? activateMethod = AccessTools.Method(typeof(GiftGrantingOverlay), nameof(GiftGrantingOverlay.Activate));
        if (activateMethod is null)
        {
            FileLogger.LogError(Loc.GiftPatchSkipped);
            return;
        }

        harmony.Patch(activateMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(GiftOverlayNavigator), nameof(Activate_Postfix))));

        MethodInfo? deactivateMethod = AccessTools.Method(typeof(GiftGrantingOverlay), nameof(GiftGrantingOverlay.Deactivate));
        if (deactivateMethod is not null)
        {
            harmony.Patch(deactivateMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(GiftOverlayNavigator), nameof(Deactivate_Postfix))));
        }

        FileLogger.Log(Loc.GiftPatchWired);
    }

    /// <summary>
    /// A second Activate while the target is already pushed only re-reads and re-announces the
    /// texts, so the target is never pushed twice.
    /// </summary>
    private static void Activate_Postfix(GiftGrantingOverlay __instance)
    {
        if (Instance is null)
        {
            return;
        }

        Instance.overlay = __instance;
        if (!Instance.active)
        {
            Instance.active = true;
            Instance.mod.Push(Instance);
        }
        else
        {
            Instance.Rebuild(true);
        }
    }

    private static void Deactivate_Postfix(GiftGrantingOverlay __instance)
    {
        // Ignores the deactivation of a different overlay, and any deactivation that arrives after
        // the target was already removed.
        if (Instance is null || Instance.overlay != __instance || !Instance.active)
        {
            return;
        }

        Instance.active = false;
        Instance.mod.Remove(Instance);
        Instance.overlay = null;
    }

    public void Activate()
    {
        Rebuild(true);
    }

    public void Focus() => Rebuild(true);

    public void Enter()
    {
    }

    public void Exit() => Rebuild(true);

    /// <summary>
    /// Reports entryIndex as stored, which is -1 before the first Down press.
    /// </summary>
    public string GetDescription()
    {
        return overlay == null ? Loc.ScreenClosed : string.Format(Loc.GiftCardFormat, entryIndex);
    }

    /// <summary>
    /// Removes the target when the overlay is gone or inactive. It ignores input without window
    /// focus and acts only on keys that went down this frame.
    /// </summary>
    public void Reset()
    {
        if (overlay == null)
        {
            active = false;
            mod.Remove(this);
            return;
        }

        if (!Application.isFocused)
        {
            return;
        }

        if (!overlay.gameObject.activeInHierarchy)
        {
            active = false;
            mod.Remove(this);
            overlay = null;
            return;
        }

        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            Step(1);
        }
        else if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            Step(-1);
        }
        else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            // Enter clicks the accept button whichever entry is current. When the button field is
            // missing, the user hears that accepting is unavailable.
            Button? acceptButton = enterButtonField?.GetValue(overlay) as Button;
            if (acceptButton != null)
            {
                acceptButton.onClick.Invoke();
            }
            else
            {
                mod.Speech.Speak(Loc.GiftAcceptUnavailable, true);
            }
        }
    }

    /// <summary>
    /// The order is title, message, button label, skip text, then the reward count, with blanks
    /// skipped. Announcing speaks them all joined, or the screen name when none were found.
    /// entryIndex returns to -1, so the next Down reads the first entry.
    /// </summary>
    private void Rebuild(bool announce)
    {
        entries.Clear();
        AddLabeled(titleField);
        AddLabeled(messageField);
        AddLabeled(buttonLabelField);
        AddLabeled(skipTextField);

        int rewards = CountRewards();
        if (rewards > 0)
        {
            entries.Add(rewards == 1 ? Loc.GiftReward : string.Format(Loc.GiftRewardsFormat, rewards));
        }

        entryIndex = -1;
        if (!announce)
        {
            return;
        }

        string spoken = string.Join(Loc.Separator, entries);
        mod.Speech.Speak(string.IsNullOrWhiteSpace(spoken) ? Name : spoken, true);
        FileLogger.Log(Loc.GiftCardOpenedPrefix + (entries.Count > 0 ? entries[0] : Name));
    }

    /// <summary>
    /// From -1, Down reads entry 0, and Up from 0 returns to -1 silently. Down past the end does
    /// nothing. Example: with 3 entries at index 2, next is 3, which is not below 3, so nothing
    /// changes.
    /// </summary>
    private void Step(int delta)
    {
        if (entries.Count == 0)
        {
            return;
        }

        int next = entryIndex + delta;
        if (next < 0)
        {
            entryIndex = -1;
            return;
        }

        if (next >= entries.Count)
        {
            return;
        }

        entryIndex = next;
        mod.Speech.Speak(entries[entryIndex], true);
    }

    private void AddLabeled(FieldInfo? field)
    {
        string? value = ReadText(field);
        if (!string.IsNullOrWhiteSpace(value))
        {
            entries.Add(value);
        }
    }

    /// <summary>
    /// Counts direct children of the reward list that are activeSelf. Example: 3 active children
    /// out of 5 give 3, spoken through the plural format, while exactly 1 uses the singular text.
    /// </summary>
    private int CountRewards()
    {
        Transform? rewardList = rewardListField?.GetValue(overlay) as Transform;
        if (rewardList is null)
        {
            return 0;
        }

        int count = 0;
        foreach (Transform entry in rewardList)
        {
            if (entry != null && entry.gameObject.activeSelf)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The field must hold a Component whose object is active in the hierarchy. Its text comes from
    /// a TMP_Text on that object or its first active descendant with one, and blank text counts as
    /// none.
    /// </summary>
    private string? ReadText(FieldInfo? field)
    {
        if (field is null || overlay == null)
        {
            return null;
        }

        Component? spoken = field.GetValue(overlay) as Component;
        if (spoken is null || !spoken.gameObject.activeInHierarchy)
        {
            return null;
        }

        TMP_Text? textComponent = spoken.GetComponent<TMP_Text>() ?? spoken.GetComponentInChildren<TMP_Text>(false);
        return textComponent != null && !string.IsNullOrWhiteSpace(textComponent.text) ? textComponent.text : null;
    }
}

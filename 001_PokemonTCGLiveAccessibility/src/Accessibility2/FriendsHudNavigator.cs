/*
 * Gives the friends panel of the profile hub a keyboard and speech list. Harmony postfixes on the
 * profile controller's Activate and Deactivate capture the controller, its friends sub-controller
 * and the panel transform, or clear them and remove this target from the ScreenManager.
 * ProcessPendingOpen pushes the single instance once the panel has been seen closed and is then
 * found on screen. Reset then polls the arrows, Enter, Escape and Backspace. The entry list is
 * rebuilt from the controller's private friend list on each Activate, Focus and Exit, and choosing
 * an entry calls the controller's private methods through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using _Rainier.Scripts.Utils.Tweening;
using Accessibility;
using HarmonyLib;
using RainierClientSDK.source.Friend;
using SharedLogicUtils.source.Services.Query.Contexts;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Accessibility2;

internal sealed class FriendsHudNavigator : INamedTarget
{
    /// <summary>
    /// Single shared instance set by the constructor; every static postfix and ProcessPendingOpen
    /// acts on it and returns early while it is null.
    /// </summary>
    private static FriendsHudNavigator? Instance;

    /// <summary>
    /// Controller methods resolved once by name through Loc. Any of them may be null, and the
    /// caller then does nothing for that action. Accept, reject and unfriend each take the friend
    /// id string.
    /// </summary>
    private static readonly MethodInfo? AcceptMethod = AccessTools.Method(typeof(FriendsHUBScreenController), Loc.FriendAcceptMethodName, new[] { typeof(string) });
    private static readonly MethodInfo? RejectMethod = AccessTools.Method(typeof(FriendsHUBScreenController), Loc.FriendRejectMethodName, new[] { typeof(string) });
    private static readonly MethodInfo? UnfriendMethod = AccessTools.Method(typeof(FriendsHUBScreenController), Loc.FriendUnfriendMethodName, new[] { typeof(string) });
    private static readonly MethodInfo? ShowClickedFriendMethod = AccessTools.Method(typeof(FriendsHUBScreenController), Loc.FriendShowClickedMethodName);
    private static readonly MethodInfo? UnopenedGiftCountMethod = AccessTools.Method(typeof(FriendsHUBScreenController), Loc.FriendUnopenedGiftCountMethodName);

    private readonly ScreenManager mod;
    private readonly List<Entry> entries = [];
    /// <summary>
    /// Position in entries, or -1 when nothing is selected. It is kept across rebuilds, and Focus
    /// pulls it back to 0 when it falls outside the new list.
    /// </summary>
    private int listIndex = -1;
    private HUBProfileScreenController? profileController;
    private FriendsHUBScreenController? friendsController;
    private RectTransform? panelTransform;
    /// <summary>
    /// active is true while this target is pushed on the ScreenManager. deferActivation is cleared
    /// on each profile activation and set when the panel is seen closed. ProcessPendingOpen pushes
    /// only while deferActivation is set.
    /// </summary>
    private bool active;
    private bool deferActivation;
    public string Name => Loc.FriendsScreen;

    public FriendsHudNavigator(ScreenManager mod)
    {
        this.mod = mod;
        Instance = this;
    }

    public static void Install(Harmony harmony, ScreenManager mod)
    {
        // The constructor stores the new object in Instance, so the result needs no variable.
        _ = new FriendsHudNavigator(mod);

        MethodInfo? activateMethod = AccessTools.Method(typeof(HUBProfileScreenController), nameof(HUBProfileScreenController.Activate));
        // Without Activate nothing would capture the controller, so no patch is installed at all.
        // The Deactivate patch is optional, and without it the captured references simply stay
        // set.
        if (activateMethod is null)
        {
            FileLogger.LogError(Loc.FriendsPatchSkipped);
            return;
        }

        harmony.Patch(activateMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(FriendsHudNavigator), nameof(ProfileActivated_Postfix))));

        MethodInfo? deactivateMethod = AccessTools.Method(typeof(HUBProfileScreenController), nameof(HUBProfileScreenController.Deactivate));
        if (deactivateMethod is not null)
        {
            harmony.Patch(deactivateMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(FriendsHudNavigator), nameof(ProfileDeactivated_Postfix))));
        }

        FileLogger.Log(Loc.FriendsPatchWired);
    }

    private static void ProfileActivated_Postfix(HUBProfileScreenController __instance)
    {
        if (Instance is null)
        {
            return;
        }

        Instance.profileController = __instance;
        // The friends controller is a private field of the profile controller, looked up by name.
        // It may come back null, which leaves the navigator inert.
        Instance.friendsController = GetPrivateField<FriendsHUBScreenController>(__instance, "m_friendsHUBScreenController");
        Instance.panelTransform = Instance.FindPanelTransform();
        // Cleared so that a push waits until ProcessPendingOpen has seen the panel closed at least
        // once since this activation.
        Instance.deferActivation = false;
    }

    private static void ProfileDeactivated_Postfix(HUBProfileScreenController __instance)
    {
        // Ignores the deactivation of any profile controller other than the captured one.
        if (Instance is null || Instance.profileController != __instance)
        {
            return;
        }

        if (Instance.active)
        {
            Instance.active = false;
            Instance.mod.Remove(Instance);
        }

        Instance.profileController = null;
        Instance.friendsController = null;
        Instance.panelTransform = null;
    }

    /// <summary>
    /// Callers poll this. Example: after the profile opens, a first call while the panel is off
    /// screen sets deferActivation, and a later call once it is on screen pushes the navigator. If
    /// the panel is already on screen at the first call after activation, nothing is pushed.
    /// </summary>
    public static void ProcessPendingOpen()
    {
        FriendsHudNavigator? instance = Instance;
        if (instance is null || instance.active || instance.friendsController == null)
        {
            return;
        }

        if (!instance.IsScreenOpen())
        {
            instance.deferActivation = true;
            return;
        }

        if (instance.deferActivation)
        {
            instance.active = true;
            instance.mod.Push(instance);
        }
    }

    /// <summary>
    /// Rebuilds the entries and speaks the screen name with interrupt. It then reads the first
    /// entry with interrupt false.
    /// </summary>
    public void Activate()
    {
        BuildEntries();
        mod.Speech.Speak(Name, true);
        if (entries.Count > 0)
        {
            listIndex = 0;
            AnnounceCurrent(false);
        }
    }

    /// <summary>
    /// Repairs an index that the rebuild left out of range before reading the current entry again.
    /// </summary>
    public void Focus()
    {
        BuildEntries();
        if (listIndex < 0 || listIndex >= entries.Count)
        {
            listIndex = entries.Count > 0 ? 0 : -1;
        }

        if (listIndex >= 0)
        {
            AnnounceCurrent(false);
        }
    }

    public void Enter()
    {
    }

    /// <summary>
    /// Speaks the name again and re-reads the kept position. Unlike Focus, it does not repair an
    /// index that fell outside the rebuilt list.
    /// </summary>
    public void Exit()
    {
        BuildEntries();
        mod.Speech.Speak(Name, true);
        if (listIndex >= 0 && listIndex < entries.Count)
        {
            AnnounceCurrent(false);
        }
    }

    /// <summary>
    /// Reports listIndex as stored, which is 0 for the first entry, together with the entry count.
    /// </summary>
    public string GetDescription()
    {
        return friendsController == null
            ? Loc.ScreenClosed
            : string.Format(Loc.ItemCount, listIndex, entries.Count);
    }

    /// <summary>
    /// Removes the target when the controller is gone or the panel is no longer open. It ignores
    /// input while the application window lacks focus. Keys are read with Input.GetKeyDown, so each
    /// key acts only on the frame it went down.
    /// </summary>
    public void Reset()
    {
        if (friendsController == null)
        {
            active = false;
            mod.Remove(this);
            return;
        }

        if (!Application.isFocused)
        {
            return;
        }

        if (!IsScreenOpen())
        {
            active = false;
            mod.Remove(this);
            return;
        }

        // Backspace closes the panel only when no text field has focus, so it still deletes text
        // in an input field. Escape always closes.
        if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsInputFieldFocused()))
        {
            CloseFriendsOverlay();
            return;
        }

        if (entries.Count == 0)
        {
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
            ActivateSelected();
        }
    }

    private void Step(int delta)
    {
        if (entries.Count == 0)
        {
            return;
        }

        // Clamps rather than wraps. Example: with 4 entries at index 3, Down gives Clamp(4, 0, 3)
        // = 3, the same index, so nothing is spoken.
        int next = Mathf.Clamp(listIndex + delta, 0, entries.Count - 1);
        if (next == listIndex)
        {
            return;
        }

        listIndex = next;
        AnnounceCurrent(true);
    }

    /// <summary>
    /// While the controller exists, the list always starts with the add-friend entry. After it
    /// comes either the empty-list message or one or two entries per friend, in the controller's
    /// order.
    /// </summary>
    private void BuildEntries()
    {
        entries.Clear();
        if (friendsController == null)
        {
            return;
        }

        entries.Add(new Entry
        {
            Kind = EntryKind.AddFriend,
            Label = Loc.AddFriendCode,
        });

        List<FriendInfo>? friends = GetPrivateField<List<FriendInfo>>(friendsController, "m_friends");
        // A missing or empty list falls back to the game's own empty-list text, added only when
        // that text is non-blank.
        if (friends is null || friends.Count == 0)
        {
            string? noFriendsLabel = ReadNoFriendsMessage();
            if (!string.IsNullOrWhiteSpace(noFriendsLabel))
            {
                entries.Add(new Entry
                {
                    Kind = EntryKind.Message,
                    Label = noFriendsLabel,
                });
            }

            return;
        }

        foreach (FriendInfo friend in friends)
        {
            // Friends without an id are skipped, since every action passes the id to the
            // controller.
            if (string.IsNullOrEmpty(friend.id))
            {
                continue;
            }

            string name = string.IsNullOrWhiteSpace(friend.screenName) ? Loc.FriendGeneric : friend.screenName;
            // An incoming invitation adds two entries for the same friend. Accept calls
            // AcceptMethod and Decline calls RejectMethod.
            if (friend.requestType == FriendRequestType.INVITATION)
            {
                entries.Add(new Entry
                {
                    Kind = EntryKind.Accept,
                    Label = Loc.FriendRequestFrom + name,
                    FriendId = friend.id,
                    Info = friend,
                });
                entries.Add(new Entry
                {
                    Kind = EntryKind.Decline,
                    Label = Loc.FriendRejectFrom + name,
                    FriendId = friend.id,
                    Info = friend,
                });
                continue;
            }

            // A pending match request replaces the normal status entry with its own label; Enter
            // opens the friend on both.
            if (friend.challengeRequest is not null)
            {
                entries.Add(new Entry
                {
                    Kind = EntryKind.Challenge,
                    Label = name + Loc.FriendMatchRequestSuffix,
                    FriendId = friend.id,
                    Info = friend,
                });
                continue;
            }

            entries.Add(new Entry
            {
                Kind = EntryKind.Friend,
                Label = FriendEntryLabel(friend, name),
                FriendId = friend.id,
                Info = friend,
            });
        }
    }

    /// <summary>
    /// The label is the name, a separator and the online or offline status. A positive gift count
    /// is added through the format string; 0 or the -1 failure value leaves it out.
    /// </summary>
    private string FriendEntryLabel(FriendInfo friend, string name)
    {
        string label = name + Loc.Separator + (friend.online ? Loc.FriendOnline : Loc.FriendOffline);
        int unopened = GetUnopenedGiftCount(friend);
        if (unopened > 0)
        {
            label = string.Format(Loc.FriendUnopenedGiftsFormat, label, unopened);
        }

        return label;
    }

    /// <summary>
    /// Calls the controller's private gift-count method with the FriendInfo. Returns -1 when the
    /// method is missing, throws, or does not return an int.
    /// </summary>
    private int GetUnopenedGiftCount(FriendInfo friend)
    {
        if (UnopenedGiftCountMethod is null || friendsController == null)
        {
            return -1;
        }

        try
        {
            object? value = UnopenedGiftCountMethod.Invoke(friendsController, [friend]);
            return value is int count ? count : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Add-friend and message entries are spoken bare. The others get a position counted among
    /// friend-related entries only. Example: in [AddFriend, Accept A, Decline A, Friend B], index 3
    /// gives 3 of 3 and index 1 gives 1 of 3.
    /// </summary>
    private void AnnounceCurrent(bool interrupt)
    {
        if (listIndex < 0 || listIndex >= entries.Count)
        {
            return;
        }

        Entry entry = entries[listIndex];
        if (entry.Kind == EntryKind.AddFriend || entry.Kind == EntryKind.Message)
        {
            mod.Speech.Speak(entry.Label, interrupt);
        }
        else
        {
            int subjectIndex = 0;
            int subjectCount = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Kind != EntryKind.AddFriend && entries[i].Kind != EntryKind.Message)
                {
                    subjectCount++;
                    if (i <= listIndex)
                    {
                        subjectIndex = subjectCount;
                    }
                }
            }

            mod.Speech.Speak(SpeechFormatter.FormatWithDescription(entry.Label, null, subjectIndex, subjectCount), interrupt);
        }
    }

    /// <summary>
    /// Returns the first non-blank TMP text, trimmed, under the controller's empty-list object;
    /// inactive children are searched too.
    /// </summary>
    private string? ReadNoFriendsMessage()
    {
        GameObject? blankState = GetPrivateField<GameObject>(friendsController, "m_emptyListMessage");
        if (blankState == null)
        {
            return null;
        }

        foreach (TMP_Text textComponent in blankState.GetComponentsInChildren<TMP_Text>(true))
        {
            if (!string.IsNullOrWhiteSpace(textComponent.text))
            {
                return textComponent.text.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the RectTransform stored inside the controller's presentation tween. Falls back to
    /// the controller's own transform.
    /// </summary>
    private RectTransform? FindPanelTransform()
    {
        if (friendsController == null)
        {
            return null;
        }

        TweenRectTransform? presentation = GetPrivateField<TweenRectTransform>(friendsController, "_screenPresentation");
        if (presentation != null)
        {
            RectTransform? panel = GetPrivateField<RectTransform>(presentation, "_transform");
            if (panel != null)
            {
                return panel;
            }
        }

        return friendsController.transform as RectTransform;
    }

    /// <summary>
    /// Open means the controller object is active and its panel, projected to screen pixels, is at
    /// least 2 pixels wide and tall with its centre on screen. Example: corners projected to x
    /// -1900 and -100 give centre x -1000, so the panel counts as closed even while active.
    /// </summary>
    private bool IsScreenOpen()
    {
        if (friendsController == null)
        {
            return false;
        }

        GameObject screen = friendsController.gameObject;
        if (!screen.activeInHierarchy)
        {
            return false;
        }

        // Caches the panel on first need, which covers a panel that was not found when the profile
        // activated.
        RectTransform? rect = panelTransform ?? (panelTransform = FindPanelTransform());
        if (rect == null)
        {
            return screen.activeInHierarchy;
        }

        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Camera? camera = ReadRenderCamera(rect);
        Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        if (Mathf.Abs(topRight.x - bottomLeft.x) < 2f || Mathf.Abs(topRight.y - bottomLeft.y) < 2f)
        {
            return false;
        }

        Vector2 center = (bottomLeft + topRight) * 0.5f;
        return center.x >= 0f && center.x <= Screen.width && center.y >= 0f && center.y <= Screen.height;
    }

    /// <summary>
    /// Screen-space overlay canvases need a null camera for WorldToScreenPoint; every other render
    /// mode uses the canvas world camera.
    /// </summary>
    private static Camera? ReadRenderCamera(RectTransform rect)
    {
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            return canvas.worldCamera;
        }

        return null;
    }

    /// <summary>
    /// True when the EventSystem's selected object carries a legacy or TMP input field.
    /// </summary>
    private static bool IsInputFieldFocused()
    {
        EventSystem eventSystem = EventSystem.current;
        GameObject? selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        if (selected == null)
        {
            return false;
        }

        return selected.GetComponent<InputField>() != null || selected.GetComponent<TMP_InputField>() != null;
    }

    /// <summary>
    /// Message entries match no case and do nothing. Accept, Decline and Remove invoke the matching
    /// controller method with the friend id. Friend and Challenge open the friend.
    /// </summary>
    private void ActivateSelected()
    {
        if (listIndex < 0 || listIndex >= entries.Count || friendsController == null)
        {
            return;
        }

        Entry entry = entries[listIndex];
        switch (entry.Kind)
        {
            case EntryKind.AddFriend:
                friendsController.OpenAddFriendOverlay();
                break;
            case EntryKind.Accept:
                PressFriendAction(AcceptMethod, entry.FriendId);
                break;
            case EntryKind.Decline:
                PressFriendAction(RejectMethod, entry.FriendId);
                break;
            case EntryKind.Remove:
                PressFriendAction(UnfriendMethod, entry.FriendId);
                break;
            case EntryKind.Friend:
            case EntryKind.Challenge:
                OpenFriend(entry);
                break;
        }
    }

    private void OpenFriend(Entry entry)
    {
        MethodInfo? method = ShowClickedFriendMethod;
        if (method is null || friendsController == null)
        {
            return;
        }

        // If building the match context throws, the error is swallowed and the friend is opened
        // without a context.
        FriendDirectMatchContext? matchContext = null;
        try
        {
            matchContext = entry.Info.GetFriendDirectMatchContext();
        }
        catch
        {
            matchContext = null;
        }

        // An argument mismatch or any exception from the reflected call is logged as a warning
        // instead of propagating.
        try
        {
            method.Invoke(friendsController, [entry.FriendId, true, matchContext]);
        }
        catch (Exception error)
        {
            FileLogger.LogWarning(Loc.FriendOpenFailedPrefix + error.Message);
        }
    }

    private void PressFriendAction(MethodInfo? method, string id)
    {
        if (method is null || friendsController == null)
        {
            return;
        }

        try
        {
            method.Invoke(friendsController, [id]);
        }
        catch (Exception error)
        {
            FileLogger.LogWarning(Loc.FriendActionFailedPrefix + method.Name + Loc.FriendInvokeFailedMiddle + error.Message);
        }
    }

    /// <summary>
    /// Plays the controller's presentation tween, the same object FindPanelTransform reads the
    /// panel from. When the tween is missing, only a warning is logged, and the target stays pushed
    /// until Reset sees the panel closed.
    /// </summary>
    private void CloseFriendsOverlay()
    {
        TweenRectTransform? presentation = GetPrivateField<TweenRectTransform>(friendsController, "_screenPresentation");
        if (presentation != null)
        {
            presentation.Play();
            return;
        }

        FileLogger.LogWarning(Loc.FriendsCloseNoHandle);
    }

    /// <summary>
    /// Walks from the runtime type up through its base types, so private fields declared on a base
    /// class are found. The first field with that name wins. A value of another type gives null,
    /// just like a missing field.
    /// </summary>
    private static T? GetPrivateField<T>(object instance, string name) where T : class
    {
        for (Type? type = instance.GetType(); type is not null; type = type.BaseType)
        {
            FieldInfo? field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field is not null)
            {
                return field.GetValue(instance) as T;
            }
        }

        return null;
    }

    private enum EntryKind
    {
        AddFriend,
        Accept,
        Decline,
        Remove,
        Friend,
        Challenge,
        Message
    }

    /// <summary>
    /// FriendId and Info stay at their defaults for AddFriend and Message entries.
    /// </summary>
    private struct Entry
    {
        public EntryKind Kind;
        public string Label;
        public string FriendId;
        public FriendInfo Info;
    }
}

/*
 * Gives keyboard and speech access to the profile customization screen. Harmony postfixes on the
 * game's profile controller register this single handler with the ScreenRouter and unregister it.
 * While the handler is active, the router calls OnEnter, OnResume, OnExit and Tick. The handler
 * builds ordered KeyboardNavigator groups from the live UI and moves Tab and arrow keys between
 * them. While the tutorial hook reports a running tutorial with a live focused widget, the groups
 * shrink to that one widget, and announcements wait in a coroutine until the tutorial settles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Coroutines;
using TPCI.Localization;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Profile / Player Customization screen — the player's persona page.
    /// </summary>
    internal sealed class HUBProfileScreen : IScreenHandler
    {
        /// <summary>
        /// Harmony postfixes are static, so they reach the handler through this field. The
        /// constructor sets it, so a later construction would replace it.
        /// </summary>
        private static HUBProfileScreen _instance;

        private readonly ScreenRouter _router;
        /// <summary>
        /// The controller instance passed to the last activation postfix. Tick treats null as the
        /// screen being gone and deactivates.
        /// </summary>
        private HUBProfileScreenController _controller;

        /// <summary>
        /// Stops Activate_Postfix from registering with the router twice while the screen is
        /// already up.
        /// </summary>
        private bool _active;

        /// <summary>
        /// Order matters: the list index is both the Tab cycle position and the Up/Down order.
        /// RebuildGroups adds the top strip, friends button, avatar grid and then leftovers.
        /// </summary>
        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// Holds -1 until a group is chosen, and again after RebuildForFtue finds no usable target.
        /// </summary>
        private int _activeGroup = -1;

        /// <summary>
        /// Group sizes joined by commas, saved in OnExit and compared in OnResume to detect a
        /// changed layout.
        /// </summary>
        private string _structureAtPause = string.Empty;
        /// <summary>
        /// Item index inside the active group at exit, or -1 when there was no valid group.
        /// </summary>
        private int _indexAtPause = -1;
        /// <summary>
        /// Position of the avatar grid in _groups, or -1 when no avatar buttons were found.
        /// PickDefaultGroup prefers it.
        /// </summary>
        private int _avatarGridGroupIndex = -1;

        /// <summary>
        /// The first Announce starts from the group's first item; later ones re-read the current
        /// item.
        /// </summary>
        private bool _hasAnnouncedAtAll;

        public string Name { get { return "Profile"; } }

        // Widget the tutorial last highlighted; navigation is locked to it while the tutorial runs.
        private Selectable _lastFtueTarget;

        /// <summary>
        /// Makes sure OnFtueFocusChanged is attached only once. It stays attached, and the handler
        /// checks _active itself.
        /// </summary>
        private bool _subscribedToFtue;
        /// <summary>
        /// The running settlement coroutine, or null. The coroutine clears this itself when it
        /// finishes, so a later cancel does not stop a finished routine.
        /// </summary>
        private Coroutine _ftueWaitCoroutine;

        public HUBProfileScreen(ScreenRouter router)
        {
            // The router is kept for Activate/Deactivate calls and for its Speech output, which is
            // passed to every navigator.
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The new object is not kept here; the constructor stores it in _instance, which is
            // all the postfixes need.
            new HUBProfileScreen(router);

            MethodInfo activate = AccessTools.Method(typeof(HUBProfileScreenController), "OnActivate");
            // Without OnActivate nothing is patched, so the screen is never routed. The
            // deactivation patch below is optional.
            if (activate == null)
            {
                Log.Error("HUBProfileScreen: could not resolve HUBProfileScreenController.OnActivate");
                return;
            }

            harmony.Patch(
                activate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBProfileScreen), nameof(Activate_Postfix))));

            MethodInfo deactivate = AccessTools.Method(typeof(HUBProfileScreenController), "OnDeactivate");
            if (deactivate != null)
            {
                harmony.Patch(
                    deactivate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBProfileScreen), nameof(Deactivate_Postfix))));
            }

            Log.Info("HUBProfileScreen installed");
        }

        /// <summary>
        /// Runs after the game's OnActivate. It always records the newest controller instance, but
        /// asks the router to activate only on the first activation.
        /// </summary>
        private static void Activate_Postfix(HUBProfileScreenController __instance)
        {
            if (_instance == null)
            {
                return;
            }

            _instance._controller = __instance;

            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        private static void Deactivate_Postfix(HUBProfileScreenController __instance)
        {
            // Ignores deactivation of a controller other than the tracked one, so an older
            // instance closing does not tear down the current screen.
            if (_instance == null || _instance._controller != __instance)
            {
                return;
            }

            if (!_instance._active)
            {
                return;
            }

            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        public void OnEnter()
        {
            // Subscribes before any rebuild so tutorial focus changes are caught from the start.
            SubscribeToFtue();

            // Tutorial running with a live focused target: lock nav to just that widget.
            if (FTUEHook.FtueIsRunning)
            {
                var target = FTUEHook.FocusedElement;
                if (target != null && target.isActiveAndEnabled)
                {
                    RebuildForFtue();
                    return;
                }
            }

            RebuildGroups();
            if (_groups.Count == 0)
            {
                return;
            }

            _activeGroup = PickDefaultGroup();
            // Focus is set silently here; speech comes from Announce or from the settlement
            // coroutine once the tutorial has settled.
            _groups[_activeGroup].FocusFirst(announce: false, interruptPrior: true);

            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
            }
            else
            {
                Announce();
            }
        }

        /// <summary>
        /// Like OnEnter, except that it keeps the previous _activeGroup when that index still fits
        /// the rebuilt list.
        /// </summary>
        public void OnResume()
        {
            if (FTUEHook.FtueIsRunning)
            {
                var target = FTUEHook.FocusedElement;
                if (target != null && target.isActiveAndEnabled)
                {
                    RebuildForFtue();
                    return;
                }
            }

            RebuildGroups();
            if (_groups.Count == 0)
            {
                return;
            }

            // Example: the layout shrank from three groups to two while _activeGroup was 2, so the
            // default group is chosen again.
            if (_activeGroup < 0 || _activeGroup >= _groups.Count)
            {
                _activeGroup = PickDefaultGroup();
            }
            _groups[_activeGroup].FocusFirst(announce: false, interruptPrior: true);

            // Same tutorial guard as in OnEnter.
            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
            }
            else if (StructureSignature() != _structureAtPause)
            {
                Announce();
            }
            else
            {
                RestoreGroupFocus();
            }
        }

        public void OnExit()
        {
            // Stops a pending announcement so it does not speak after the screen is left.
            CancelFtueSettlementWait();
            _structureAtPause = StructureSignature();
            // The range check guards against exiting while locked to a tutorial target with no
            // group, where _activeGroup is -1.
            _indexAtPause = _groups.Count > 0 && _activeGroup >= 0 && _activeGroup < _groups.Count
                ? _groups[_activeGroup].Index
                : -1;
        }

        /// <summary>
        /// Falls back to RefocusCurrent when the saved index no longer fits. Example: the saved
        /// index is 7 but the group now has only 5 items.
        /// </summary>
        private void RestoreGroupFocus()
        {
            var group = _groups[_activeGroup];
            if (_indexAtPause >= 0 && _indexAtPause < group.Count)
            {
                group.FocusIndex(_indexAtPause, announce: true, interrupt: false);
            }
            else
            {
                group.RefocusCurrent(announce: true, interrupt: false);
            }
        }

        // Kick off the settlement wait (stop any in-flight one) — fired from OnEnter and
        // OnResume so a mid-tutorial re-open is also caught.
        private void StartFtueSettlementWait()
        {
            CancelFtueSettlementWait();
            // Runs on AnywhereCoroutine's unmanaged runner, because this handler is not a
            // MonoBehaviour and cannot start coroutines itself.
            _ftueWaitCoroutine = AnywhereCoroutine.Instance.unmanaged.StartCoroutine(WaitForFtueToSettle());
        }

        private void CancelFtueSettlementWait()
        {
            if (_ftueWaitCoroutine != null)
            {
                AnywhereCoroutine.Instance.unmanaged.StopCoroutine(_ftueWaitCoroutine);
                _ftueWaitCoroutine = null;
            }
        }

        // Waits while the tutorial runs with its animator disabled, then one more frame;
        // stays silent if the tutorial claims speech, otherwise announces the screen.
        private IEnumerator WaitForFtueToSettle()
        {
            // If the manager or its Animator is missing, the loop is skipped and only the single
            // extra frame is waited.
            var ftueManager = ManagerSingleton<FTUEManager>.instance;
            var ftueAnimator = ftueManager != null ? ftueManager.GetComponent<Animator>() : null;
            while (FTUEHook.FtueIsRunning && ftueAnimator != null && !ftueAnimator.enabled)
            {
                yield return null;
            }

            // One more frame after the animator comes back, so the tutorial's speech-claim state
            // has a chance to update before it is read.
            yield return null;
            if (FTUEHook.FtueSpeechClaimingStateActive)
            {
                Log.Info("Profile: FTUE speech-claim active, staying silent");
                _ftueWaitCoroutine = null;
                yield break;
            }

            Log.Info("Profile: FTUE settled with no speech-claim, announcing");
            _ftueWaitCoroutine = null;
            // The screen may have been deactivated or emptied while waiting, so it announces only
            // when still active with groups.
            if (_active && _groups.Count > 0)
            {
                Announce();
            }
        }

        // Rebuilds a single navigator around exactly the widget the tutorial currently focuses.
        private void RebuildForFtue()
        {
            // Any pending announcement is dropped, because FocusFirst below speaks the target
            // immediately.
            CancelFtueSettlementWait();
            _groups.Clear();
            _activeGroup = -1;
            var target = FTUEHook.FocusedElement;
            // Stored even when null or inactive, so OnFtueFocusChanged can skip a repeated
            // notification for the same element.
            _lastFtueTarget = target;
            if (target == null || !target.isActiveAndEnabled)
            {
                return;
            }

            AddGroup(new List<Selectable> { target });
            _activeGroup = 0;
            // A tutorial target that is a Toggle is navigated in radio mode; any other widget is
            // not.
            _groups[0].RadioToggleMode = target is Toggle;
            _groups[0].FocusFirst(announce: true, interruptPrior: true);
        }

        private void SubscribeToFtue()
        {
            if (_subscribedToFtue)
            {
                return;
            }
            FTUEHook.FocusedElementChanged += OnFtueFocusChanged;
            _subscribedToFtue = true;
        }

        private void OnFtueFocusChanged()
        {
            // The subscription outlives the screen, so notifications are ignored unless this
            // screen is active with a controller.
            if (!_active)
            {
                return;
            }

            if (_controller == null)
            {
                return;
            }

            if (FTUEHook.FtueIsRunning)
            {
                // The same element reported again needs no rebuild or repeated speech.
                if (FTUEHook.FocusedElement == _lastFtueTarget)
                {
                    return;
                }
                RebuildForFtue();
            }
            else if (_lastFtueTarget != null || _groups.Count == 0)
            {
                _lastFtueTarget = null;
                RebuildGroups();
                if (_groups.Count > 0)
                {
                    _activeGroup = PickDefaultGroup();
                    _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: true);
                }
            }
        }

        public void RespeakAll()
        {
            if (_groups.Count == 0)
            {
                return;
            }
            Announce();
        }

        public string StateSignature()
        {
            if (_controller == null)
            {
                return "Profile|dead";
            }
            // Example signature: "Profile|2|4|5,1,12" means group 2, item 4, with group sizes 5, 1
            // and 12.
            int idx = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            return "Profile|" + _activeGroup + "|" + idx + "|" + StructureSignature();
        }

        public void Tick()
        {
            // Unity's overloaded equality also treats a destroyed controller as null, so a
            // vanished screen deactivates itself here.
            if (_controller == null)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }

            if (_groups.Count == 0)
            {
                return;
            }

            // Input.GetKeyDown is global — ignore keys while the game window is not focused.
            if (!Application.isFocused)
            {
                // Focus checks come before any key handling, including Tab.
                return;
            }

            // Tab / Shift+Tab cycles groups; Up/Down at a group's edge row moves to the
            // neighbouring group, keeping the column.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // With a single group, Tab is consumed but does nothing.
                if (_groups.Count > 1)
                {
                    bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Adding _groups.Count keeps the result non-negative. Example: with 3 groups
                    // and active 0, Shift+Tab gives (0 - 1 + 3) % 3 = 2.
                    _activeGroup = (_activeGroup + (back ? -1 : 1) + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: true);
                }
                return;
            }

            KeyboardNavigator g = _groups[_activeGroup];
            // Up from the top row of a group goes to the previous group's last row, keeping the
            // column. Inside a group, the navigator handles the arrow itself.
            if (Input.GetKeyDown(KeyCode.UpArrow) && _activeGroup > 0 && g.IsAtTopRow)
            {
                int col = g.CurrentColumn;
                _activeGroup--;
                _groups[_activeGroup].FocusLastRow(col, announce: true, interruptPrior: true);
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow) && _activeGroup < _groups.Count - 1 && g.IsAtBottomRow)
            {
                int col = g.CurrentColumn;
                _activeGroup++;
                _groups[_activeGroup].FocusFirstRow(col, announce: true, interruptPrior: true);
            }
            else
            {
                // All other keys go to the active group's own navigator, including Back, which
                // opens the overflow menu.
                g.Tick();
            }
        }

        private void Announce()
        {
            if (_groups.Count == 0)
            {
                return;
            }

            if (!_hasAnnouncedAtAll)
            {
                // The first-ever announcement starts at the group's first item; later calls, such
                // as RespeakAll, repeat the current item.
                _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: true);
                _hasAnnouncedAtAll = true;
            }
            else
            {
                _groups[_activeGroup].RefocusCurrent(announce: true, interrupt: true);
            }
        }

        private string StructureSignature()
        {
            // Only group sizes are compared, so a layout with the same counts but different
            // widgets counts as unchanged.
            return string.Join(",", _groups.Select(g => g.Count));
        }

        private void RebuildGroups()
        {
            _groups.Clear();
            // Reset before the null-controller exit, so PickDefaultGroup never points at a stale
            // avatar index.
            _avatarGridGroupIndex = -1;

            if (_controller == null)
            {
                return;
            }

            // Top nav strip, pulled from HUBTopController_L.persistentNavButtons and sorted
            // by reading order.
            HUBTopController_L topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                // Private game fields are read by name through ReadField. A missing field gives
                // null and skips the strip.
                var groups = ReadField<List<PersistentNavButtonGroup>>(topController, "persistentNavButtons");
                // These logs record why a top-strip button was or was not included.
                Log.Info("Profile top strip: topController.allow=" + topController.allow
                    + " groups=" + (groups?.Count ?? -1));
                if (groups != null)
                {
                    foreach (var pnb in groups)
                    {
                        var btn = pnb != null ? ReadField<Button>(pnb, "navButton") : null;
                        Log.Info("  pnb=" + (pnb != null ? pnb.gameObject.name : "<null>")
                            + " pnbActive=" + pnb?.gameObject.activeInHierarchy
                            + " btn=" + (btn != null ? btn.gameObject.name : "<null>")
                            + " btnActive=" + btn?.gameObject.activeInHierarchy
                            + " btnEnabled=" + btn?.isActiveAndEnabled
                            + " interactable=" + btn?.IsInteractable());
                    }
                    // Keeps only non-null, active and interactable buttons, so disabled nav
                    // entries are never announced.
                    var ordered = groups
                        .Where(pnb => pnb != null)
                        .Select(pnb => ReadField<Button>(pnb, "navButton"))
                        .Where(b => b != null && b.isActiveAndEnabled && b.IsInteractable())
                        .OrderBy(b => ReadingOrder(b.transform))
                        .Cast<Selectable>()
                        .ToList();
                    if (ordered.Count > 0)
                    {
                        AddGroup(ordered, UiLabels.TopNavLabel);
                    }
                }
            }

            // Selectables already claimed by a dedicated group; the leftover walk skips them.
            var knownOnProfile = new HashSet<Selectable>();

            // Friends button gets its own group.
            var friendsButton = ReadField<Button>(_controller, "friendsButton");
            // Claimed only when active, so a hidden friends button can still be picked up by the
            // leftover walk if it becomes visible later.
            if (friendsButton != null && friendsButton.gameObject.activeInHierarchy)
            {
                knownOnProfile.Add(friendsButton);
                AddGroup(new List<Selectable> { friendsButton });
            }

            // Avatar customization items: claim the item's own Selectables, those of its
            // children and those on its parent chain up to the controller. The item's own
            // active Buttons form the avatar group.
            var avatarButtons = new List<Selectable>();
            // Passing false excludes inactive items, so hidden avatar slots are not claimed.
            foreach (var widget in _controller.GetComponentsInChildren<TPCI.Avatar.Customizations.AvatarCustomizationGridItem>(false))
            {
                foreach (var own in widget.GetComponents<UnityEngine.UI.Selectable>())
                {
                    if (own != null && own.gameObject.activeInHierarchy)
                    {
                        knownOnProfile.Add(own);
                        if (own is UnityEngine.UI.Button)
                        {
                            avatarButtons.Add(own);
                        }
                    }
                }
                foreach (var s in widget.GetComponentsInChildren<UnityEngine.UI.Selectable>(false))
                {
                    if (s != null)
                    {
                        knownOnProfile.Add(s);
                    }
                }
                // The walk stops before the controller itself. Each widget was found under the
                // controller, so the loop always ends there.
                for (Transform parent = widget.transform.parent;
                     parent != null && parent != _controller.transform;
                     parent = parent.parent)
                {
                    foreach (var s in parent.GetComponents<UnityEngine.UI.Selectable>())
                    {
                        if (s != null)
                        {
                            knownOnProfile.Add(s);
                        }
                    }
                }
            }

            if (avatarButtons.Count > 0)
            {
                var avatarItems = avatarButtons
                    .OrderBy(s => ReadingOrder(s.transform))
                    .ToList();
                AddGroup(avatarItems);
                _avatarGridGroupIndex = _groups.Count - 1;
                string avatarGroupTitle = LocalizationManager.Instance?.GetString("avatar_customization_title");
                // A missing or placeholder "(Missing)" localization leaves the group unnamed.
                if (!string.IsNullOrWhiteSpace(avatarGroupTitle) && !avatarGroupTitle.Contains("(Missing)"))
                {
                    _groups[_avatarGridGroupIndex].GroupName = avatarGroupTitle;
                }
            }

            // Submenus whose controls are left out of the leftover walk.
            var hubProfile = ReadField<HUBProfileController>(_controller, "_hubProfileController");
            // These submenus and the friends hub have their own handling, so their controls are
            // excluded from the leftover group below.
            var friendsHub = ReadField<FriendsHUBScreenController>(_controller, "friendsHubScreenController");
            Transform itemsMenuT = null;
            Transform avatarGroupObjectsT = null;
            if (hubProfile != null)
            {
                var itemsMenu = ReadField<Animator>(hubProfile, "_itemsMenu");
                if (itemsMenu != null)
                {
                    itemsMenuT = itemsMenu.transform;
                }
                var animGroupObjsMenu = ReadField<TPCI.Avatar.Customizations.AvatarGroupObjectsController>(
                    hubProfile, "_avatarGroupObjectsController");
                if (animGroupObjsMenu != null)
                {
                    avatarGroupObjectsT = animGroupObjsMenu.transform;
                }
            }
            Transform friendsHubHubT = friendsHub != null ? friendsHub.transform : null;
            // Leftovers are the active Buttons and Toggles that no earlier group claimed and that
            // lie outside the items menu, avatar group objects and friends hub.
            var leftovers = _controller.GetComponentsInChildren<UnityEngine.UI.Selectable>(false)
                .Where(s => !knownOnProfile.Contains(s))
                .Where(s => s is UnityEngine.UI.Button || s is UnityEngine.UI.Toggle)
                .Where(s => s.isActiveAndEnabled)
                .Where(s => itemsMenuT == null || !s.transform.IsChildOf(itemsMenuT))
                .Where(s => avatarGroupObjectsT == null || !s.transform.IsChildOf(avatarGroupObjectsT))
                // Everything under the Friends HUB belongs to that screen.
                .Where(s => friendsHubHubT == null || !s.transform.IsChildOf(friendsHubHubT))
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();

            if (leftovers.Count > 0)
            {
                AddGroup(leftovers);
            }
        }

        private void AddGroup(List<Selectable> items, KeyboardNavigator.LabelResolver resolver = null)
        {
            // AllowTab is false because Tick owns Tab for cycling groups. Every group shares the
            // router's speech output.
            var navigator = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            navigator.SetItems(items, resolver);
            // Back on any group opens the overflow menu.
            navigator.OnBack = OpenOverflowMenu;
            _groups.Add(navigator);
            // The log preview lists at most 20 names. Example: 32 items print 20 names plus " (+12
            // more)".
            string preview = string.Join(", ", items.Take(20).Select(i => i != null ? i.gameObject.name : "<null>"));
            string extra = items.Count > 20 ? " (+" + (items.Count - 20) + " more)" : string.Empty;
            Log.Info("Profile group " + _groups.Count + ": " + items.Count + " items — " + preview + extra);
        }

        private int PickDefaultGroup()
        {
            // The avatar grid is the default landing group; otherwise the first group in the list,
            // which is the top strip when present.
            if (_avatarGridGroupIndex >= 0 && _avatarGridGroupIndex < _groups.Count)
            {
                return _avatarGridGroupIndex;
            }

            return 0;
        }

        // Prefers the localized avatar customization title; otherwise the largest
        // non-interactive text on the screen.
        private string FindSectionHeader()
        {
            // Same title lookup and "(Missing)" check as the avatar group name in RebuildGroups.
            string avatarTitle = LocalizationManager.Instance?.GetString("avatar_customization_title");
            if (!string.IsNullOrWhiteSpace(avatarTitle) && !avatarTitle.Contains("(Missing)"))
            {
                return avatarTitle;
            }

            if (_controller == null)
            {
                return "Profile";
            }
            var candidates = _controller.GetComponentsInChildren<TMP_Text>(false)
                .Where(t => !string.IsNullOrWhiteSpace(t.text))
                .Where(t => t.GetComponentInParent<UnityEngine.UI.Selectable>() == null)
                .OrderByDescending(t => t.fontSize)
                .ToList();
            if (candidates.Count > 0)
            {
                return candidates[0].text.Trim();
            }
            return "Profile";
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks base types because GetField with NonPublic does not return private fields
            // declared on base classes. It returns null when the field is absent or its value is
            // not a T.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f.GetValue(instance) as T;
                }
            }
            return null;
        }

        private static void OpenOverflowMenu()
        {
            // Shared Back handler assigned to every navigator in AddGroup.
            HUBOverflowMenuScreen.TryOpen();
        }

        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Higher on screen sorts first, then left to right. Example: (x 50, y 100) gives
            // -999950 and (x 0, y 90) gives -900000, so the first comes earlier.
            return -p.y * 10000f + p.x;
        }
    }
}

/*
 * Gives keyboard and speech access to the add-friend popup. A Harmony postfix on the profile
 * screen's activation reaches the friends hub through a private field and subscribes to its
 * open-add-friend event. That event locates the overlay, hooks its close and result events and
 * marks it open. Poll then hands this handler to the router once the overlay is visible, and Tick
 * gives control back when it closes or hides. Rebuild splits the overlay into an input group and a
 * button group, Tab switches between them, and add-friend results are spoken through localized
 * text with English fallbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    internal sealed class AddFriendOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static postfix and Poll can reach the live handler; a
        /// later construction replaces it.
        /// </summary>
        private static AddFriendOverlayScreen _instance;

        private readonly ScreenRouter _router;
        /// <summary>
        /// One navigator per focus group: the input field first when it is shown, then the buttons.
        /// Rebuild clears and refills this list.
        /// </summary>
        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// CurrentNav yields null when this index is out of range, for example when Rebuild found
        /// nothing.
        /// </summary>
        private int _activeGroup;
        private AddFriendOverlayScreenGroup _overlay;
        /// <summary>
        /// These two fields record the hub and overlay already subscribed, so repeated activations
        /// do not add duplicate listeners.
        /// </summary>
        private FriendsHUBScreenController _wiredHub;
        private AddFriendOverlayScreenGroup _wiredOverlay;
        /// <summary>
        /// _active means the router has this handler; _open means the overlay was requested and not
        /// yet closed. Poll activates only when open and not yet active.
        /// </summary>
        private bool _active;
        private bool _open;

        public string Name
        {
            get
            {
                return "Add friend";
            }
        }

        public AddFriendOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        /// <summary>
        /// The target method is resolved first; if it is missing, nothing ever calls
        /// OnOpenRequested, so the overlay is never handled.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new AddFriendOverlayScreen(router);
            MethodInfo activated = AccessTools.Method(typeof(HUBProfileScreenController), "OnActivate");
            if (activated == null)
            {
                Log.Error("AddFriendOverlayScreen: could not resolve HUBProfileScreenController.OnActivate");
                return;
            }
            harmony.Patch(activated, postfix: new HarmonyMethod(AccessTools.Method(typeof(AddFriendOverlayScreen), "ProfileActivated")));
            Log.Info("AddFriendOverlayScreen installed");
        }

        /// <summary>
        /// The parameter name __instance makes Harmony pass the profile controller whose OnActivate
        /// just ran.
        /// </summary>
        private static void ProfileActivated(HUBProfileScreenController __instance)
        {
            if (_instance == null) return;
            FriendsHUBScreenController hub = ReadField<FriendsHUBScreenController>(__instance, "friendsHubScreenController");
            if (hub == null || _instance._wiredHub == hub) return;
            _instance._wiredHub = hub;
            hub.OnOpenAddFriend?.AddListener(_instance.OnOpenRequested);
        }

        /// <summary>
        /// The overlay may still be hidden at this point, which is why Poll checks visibility
        /// before activating.
        /// </summary>
        private void OnOpenRequested()
        {
            _overlay = FindOverlay();
            WireOverlayEvents(_overlay);
            _open = true;
        }

        public static void Poll()
        {
            AddFriendOverlayScreen inst = _instance;
            if (inst == null || inst._active || !inst._open) return;
            if (inst._overlay == null) inst._overlay = inst.FindOverlay();
            // Activation waits until the popup is actually shown, so Tick does not end it early.
            if (!IsVisible(inst._overlay)) return;

            inst._active = true;
            inst._router.Activate(inst);
        }

        public void OnEnter()
        {
            Rebuild(true);
        }

        public void OnResume()
        {
            Rebuild(true);
        }

        public void OnExit()
        {
        }

        public void RespeakAll()
        {
            Rebuild(true);
        }

        /// <summary>
        /// With the second group active and item 3 focused, this gives "AddFriend|1|3". The -1
        /// means there is no current navigator.
        /// </summary>
        public string StateSignature()
        {
            return _open ? "AddFriend|" + _activeGroup + "|" + (CurrentNav?.Index ?? -1) : "AddFriend|dead";
        }

        private KeyboardNavigator CurrentNav
        {
            get { return _activeGroup >= 0 && _activeGroup < _groups.Count ? _groups[_activeGroup] : null; }
        }

        public void Tick()
        {
            // The OnClose listener clears _open, and hiding the overlay has the same effect here.
            // Resetting both flags lets Poll activate again after the next open request.
            if (!_open || !IsVisible(_overlay))
            {
                _active = false;
                _open = false;
                _router.Deactivate(this);
                return;
            }
            // Keys are ignored while the game window lacks focus.
            if (!Application.isFocused) return;
            if (_groups.Count == 0) return;

            if (UnityEngine.Input.GetKeyDown(KeyCode.Tab))
            {
                if (_groups.Count > 1)
                {
                    bool back = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
                    // Adding Count keeps the sum non-negative before the modulo. For example, with
                    // two groups, Shift+Tab from group 0 gives (0 - 1 + 2) % 2 = 1.
                    _activeGroup = (_activeGroup + (back ? -1 : 1) + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: true);
                }
                return;
            }

            CurrentNav?.Tick();
        }

        private void Close()
        {
            _overlay?.Close();
        }

        /// <summary>
        /// Every call clears and rediscovers the controls, so items appearing or vanishing between
        /// visits are picked up.
        /// </summary>
        private void Rebuild(bool announce)
        {
            _groups.Clear();
            if (_overlay == null) return;

            TMP_InputField input = ReadField<TMP_InputField>(_overlay, "_inputField");
            if (input != null && input.isActiveAndEnabled) AddGroup(new List<Selectable> { input });

            Button send = ReadField<Button>(_overlay, "sendRequestButton");
            // Buttons are kept when active and passing IsRealButton, then sorted top to bottom and
            // left to right.
            List<Selectable> buttons = _overlay.GetComponentsInChildren<Button>()
                .Where(b => b.isActiveAndEnabled)
                .Where(b => IsRealButton(b, send, _overlay.transform))
                .OrderBy(b => ReadingOrder(b.transform)).Cast<Selectable>().ToList();
            if (buttons.Count > 0)
            {
                KeyboardNavigator row = AddGroup(buttons);
                row.AllowVertical = true;
                row.AllowHorizontal = true;
            }
            // If there is no input field and no usable button, nothing is focused or spoken.
            if (_groups.Count == 0) return;

            _activeGroup = 0;
            if (!announce) return;
            _router.Speech.Say(Name);
            _groups[0].FocusFirst(announce: true, interruptPrior: false);
            LogButtons();
        }

        private KeyboardNavigator AddGroup(List<Selectable> items)
        {
            // Tab is left to Tick for switching groups. Back in any group closes the overlay.
            KeyboardNavigator nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            nav.SetItems(items);
            nav.OnBack = Close;
            _groups.Add(nav);
            return nav;
        }

        /// <summary>
        /// The send button is always kept. Any button nested inside another button below the
        /// overlay root is dropped. A button named like "icon" or "bg" survives only if a child
        /// label contains a letter.
        /// </summary>
        private static bool IsRealButton(Button b, Button send, Transform overlayRoot)
        {
            if (send != null && b == send) return true;
            for (Transform t = b.transform.parent; t != null && t != overlayRoot; t = t.parent)
            {
                if (t.GetComponent<Button>() != null) return false;
            }
            if (IsDecorativeName(b.gameObject.name) && !HasWordedLabel(b)) return false;
            return true;
        }

        private static bool IsDecorativeName(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "icn":
                case "img":
                case "icon":
                case "image":
                case "bg":
                case "background":
                case "blocker":
                    return true;
            }
            return false;
        }

        private static bool HasWordedLabel(Component b)
        {
            foreach (TMP_Text label in b.GetComponentsInChildren<TMP_Text>())
            {
                // Labels made only of digits or symbols, such as "+" or "10", do not count as
                // words.
                if (!string.IsNullOrWhiteSpace(label.text) && label.text.Any(char.IsLetter)) return true;
            }
            return false;
        }

        private void LogButtons()
        {
            if (_overlay == null) return;
            // This lists every active button, with rejected ones marked "(dropped)", to help
            // compare the filter against the real hierarchy.
            IEnumerable<string> all = _overlay.GetComponentsInChildren<Button>().Where(b => b.isActiveAndEnabled)
                .Select(b => b.gameObject.name + (IsRealButton(b, ReadField<Button>(_overlay, "sendRequestButton"), _overlay.transform) ? "" : "(dropped)"));
            Log.Info("AddFriend overlay: groups=" + _groups.Count + ", buttons=[" + string.Join(", ", all) + "]");
        }

        private AddFriendOverlayScreenGroup FindOverlay()
        {
            // Including inactive objects lets the overlay be found before it is shown.
            return UnityEngine.Object.FindAnyObjectByType<AddFriendOverlayScreenGroup>(FindObjectsInactive.Include);
        }

        private void WireOverlayEvents(AddFriendOverlayScreenGroup ov)
        {
            if (ov == null || _wiredOverlay == ov) return;
            _wiredOverlay = ov;
            // Clearing _open makes the next Tick deactivate the handler.
            ov.OnClose?.AddListener(() => _open = false);
            ov.OnAddFriendSuccess?.AddListener(SpeakResult);
            ov.OnAddFriendFail?.AddListener(SpeakResult);
        }

        private void SpeakResult(string locId)
        {
            string loc = TPCI.Localization.LocalizationManager.Instance?.GetString(locId);
            // The English fallback is used when the lookup gives nothing, whitespace, or text
            // containing "(Missing)".
            string spoken = !string.IsNullOrWhiteSpace(loc) && !loc.Contains("(Missing)") ? loc : Fallback(locId);
            Log.Info("AddFriend result: " + locId + " -> loc='" + loc + "' spoken='" + spoken + "'");
            if (!string.IsNullOrWhiteSpace(spoken)) _router.Speech.Say(spoken);
        }

        private static string Fallback(string locId)
        {
            // Unknown ids fall into the generic failure message, so some text is always spoken.
            switch (locId)
            {
                case "friend_add_friend_success": return "Friend request sent";
                case "friend_add_friend_already_friends": return "Already friends, or a request is already pending";
                case "friend_max_friend_title": return "Your friend list is full";
                default: return "Could not send friend request";
            }
        }

        private static bool IsVisible(AddFriendOverlayScreenGroup ov)
        {
            // GetComponentInParent also checks the overlay's own object. A nearly transparent
            // canvas group, with alpha at or below 0.1, counts as hidden.
            if (ov == null || !ov.gameObject.activeInHierarchy) return false;
            CanvasGroup cg = ov.GetComponentInParent<CanvasGroup>();
            return cg == null || cg.alpha > 0.1f;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // The loop walks base types because GetField with these flags does not return private
            // fields declared on a base class. The result is null when the field is missing or
            // holds another type.
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Higher y sorts first and x breaks ties. For example, a button at (100, 50) scores
            // -499900 and one at (0, 40) scores -400000, so the higher button comes first.
            return -p.y * 10000f + p.x;
        }
    }
}

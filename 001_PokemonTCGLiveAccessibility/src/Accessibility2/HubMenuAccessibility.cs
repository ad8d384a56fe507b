/*
 * Gives screen-reader navigation to the hub's overflow menu by hooking HUBOverflowMenuController
 * with Harmony postfixes. PatchMenu creates the one shared instance and installs the hooks. When
 * the controller activates, the instance records it and registers with the ScreenManager through
 * Push. When that same controller deactivates, the instance unregisters. While it is registered,
 * Refresh gathers the overlay's visible buttons, minus the top bar's persistent buttons, sorts
 * them top-to-bottom then left-to-right, and hands them to a vertical GridNavigator whose back
 * action dismisses the menu.
 */
using System.Collections.Generic;
using System.Linq;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;

namespace Accessibility2
{
    internal sealed class HubMenuAccessibility : INamedTarget
    {
        /// <summary>
        /// Set by the constructor so the static postfixes, which receive only the game controller,
        /// can reach the mod state. Constructing again replaces it.
        /// </summary>
        private static HubMenuAccessibility _instance;
        private readonly ScreenManager mod;
        /// <summary>
        /// The controller from the last activation. Deactivate_Postfix ignores any other controller
        /// instance, and null means nothing is tracked.
        /// </summary>
        private HUBOverflowMenuController _controller;
        /// <summary>
        /// True between Push and Remove, so a repeated activation never pushes a second entry.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Cleared by Activate so the menu name is spoken once per activation rather than on every
        /// refresh.
        /// </summary>
        private bool _announced;
        private readonly GridNavigator _menuLevel;

        public string Name => StringTable.Bt();

        public HubMenuAccessibility(ScreenManager mod)
        {
            this.mod = mod;
            _instance = this;
            _menuLevel = new GridNavigator(mod.Speech) { AllowTab = true };
        }

        /// <summary>
        /// Must run once, before the menu opens, and it constructs the instance first so the
        /// postfixes have a target. If the activate method isn't found, it logs an error and
        /// installs neither patch. If only the deactivate method is missing, that postfix is
        /// skipped, and removal then depends on Reset finding the overlay gone.
        /// </summary>
        public static void PatchMenu(HarmonyLib.Harmony harmony, ScreenManager mod)
        {
            new HubMenuAccessibility(mod);

            var activate = HarmonyLib.AccessTools.Method(
                typeof(HUBOverflowMenuController),
                StringTable.MG(),
                null,
                null);

            if (activate == null)
            {
                FileLogger.LogError(StringTable.Mg());
                return;
            }

            // Harmony looks the postfix up by name on this class, and it fills the __instance
            // parameter with the patched controller, so the private static methods below must keep
            // that parameter name.
            harmony.Patch(
                activate,
                postfix: new HarmonyLib.HarmonyMethod(
                    HarmonyLib.AccessTools.Method(
                        typeof(HubMenuAccessibility),
                        StringTable.IA(),
                        null,
                        null)));

            var deactivate = HarmonyLib.AccessTools.Method(
                typeof(HUBOverflowMenuController),
                StringTable.MH(),
                null,
                null);

            if (deactivate != null)
            {
                harmony.Patch(
                    deactivate,
                    postfix: new HarmonyLib.HarmonyMethod(
                        HarmonyLib.AccessTools.Method(
                            typeof(HubMenuAccessibility),
                            StringTable.Dq(),
                            null,
                            null)));
            }

            FileLogger.Log(StringTable.Mh());
        }

        /// <summary>
        /// A repeat activation while already active only re-reads the buttons and re-speaks instead
        /// of pushing again.
        /// </summary>
        private static void Activate_Postfix(HUBOverflowMenuController __instance)
        {
            if (_instance == null)
            {
                return;
            }

            _instance._controller = __instance;

            if (!_instance._active)
            {
                _instance._active = true;
                _instance.mod.Push(_instance);
            }
            else
            {
                _instance.Refresh(true);
            }
        }

        /// <summary>
        /// Only the tracked controller can end tracking. A deactivate from another instance, or one
        /// arriving while inactive, does nothing.
        /// </summary>
        private static void Deactivate_Postfix(HUBOverflowMenuController __instance)
        {
            if (_instance == null || _instance._controller != __instance || !_instance._active)
            {
                return;
            }

            _instance._active = false;
            _instance.mod.Remove(_instance);
            _instance._controller = null;
        }

        public void Activate()
        {
            _announced = false;
            Refresh(true);
        }

        public void Focus()
        {
            Refresh(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Refresh(true);
        }

        /// <summary>
        /// While a controller is tracked, formats the navigator's Index and Count into a position
        /// summary, and otherwise returns a fixed string.
        /// </summary>
        public string GetDescription()
        {
            if (_controller != null)
            {
                return string.Format(StringTable.MI(), _menuLevel.Index, _menuLevel.Count);
            }

            return StringTable.Mi();
        }

        /// <summary>
        /// Drops the target when the controller is gone, or when its overlay group is null or
        /// inactive in the hierarchy. While the application lacks focus it changes nothing, so
        /// losing focus is not taken as the menu closing. Otherwise it returns the cursor to the
        /// start.
        /// </summary>
        public void Reset()
        {
            if (_controller == null)
            {
                _active = false;
                mod.Remove(this);
                return;
            }

            if (!UnityEngine.Application.isFocused)
            {
                return;
            }

            var overlayGroup = _controller.MyOverlayScreenGroup;

            if (overlayGroup == null || !overlayGroup.gameObject.activeInHierarchy)
            {
                _active = false;
                mod.Remove(this);
                _controller = null;
                return;
            }

            _menuLevel.ResetPosition();
        }

        private void Refresh(bool speakEntry)
        {
            if (_controller == null)
            {
                return;
            }

            var overlayGroup = _controller.MyOverlayScreenGroup;
            // The returned set works as an exclusion list: its buttons are filtered out of the
            // items below.
            var excludedButtons = BuildAllowedButtons();

            // Only active, enabled buttons are kept, and the false argument skips inactive
            // children. A null overlay group gives an empty list.
            List<UnityEngine.UI.Selectable> items = overlayGroup != null
                ? overlayGroup.GetComponentsInChildren<UnityEngine.UI.Button>(false)
                    .Where(
                        r => r.isActiveAndEnabled)
                    .Where(
                        r => !IsSettingsButton(r.gameObject.name))
                    .Where(
                        delegate (UnityEngine.UI.Button r)
                        {
                            return !excludedButtons.Contains(r);
                        })
                    .Cast<UnityEngine.UI.Selectable>()
                    .OrderBy(
                        r => GetSortKey(r.transform))
                    .ToList()
                : new List<UnityEngine.UI.Selectable>();

            // Items and the back action are reassigned on each refresh. OnBack dismisses whichever
            // controller is tracked at the moment back is pressed.
            _menuLevel.SetItems(items, null);
            _menuLevel.UseVerticalNavigation();
            _menuLevel.OnBack = new System.Action(
                delegate
                {
                    _controller?.Dismiss();
                });

            if (!speakEntry)
            {
                return;
            }

            if (!_announced)
            {
                mod.Speech.Speak(Name, true);
                _announced = true;
            }

            // The navigator is moved only when there is at least one item, so an empty menu gets
            // no selection attempt.
            if (items.Count > 0)
            {
                _menuLevel.MoveHorizontal(true, false);
            }

            // The log line holds the count and at most the first 16 object names.
            FileLogger.Log(
                string.Format(
                    StringTable.MJ(),
                    items.Count,
                    string.Join(
                        StringTable.d(),
                        items
                            .Take(16)
                            .Select(
                                r => r.gameObject.name))));
        }

        /// <summary>
        /// Returns true when it acted. If the menu is active, it dismisses the tracked controller.
        /// Otherwise it clicks the top controller's settingsButton, provided that button exists and
        /// is active, enabled and interactable. It returns false when there is no top controller or
        /// that button can't be pressed.
        /// </summary>
        public static bool TryDismissMenu()
        {
            if (_instance != null && _instance._active)
            {
                _instance._controller?.Dismiss();
                return true;
            }

            var topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();

            if (topController == null)
            {
                return false;
            }

            var settingsButton = GetPrivateObject<UnityEngine.Transform>(topController, StringTable.KH());
            var button = settingsButton != null
                ? settingsButton.GetComponent<UnityEngine.UI.Button>()
                : null;

            if (button == null || !button.isActiveAndEnabled || !button.IsInteractable())
            {
                return false;
            }

            button.onClick?.Invoke();
            return true;
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, because Type.GetField with these
        /// flags does not return private fields declared on a base class. The first type declaring
        /// the name wins, and a value of a different type comes back as null through the as cast.
        /// </summary>
        private static T GetPrivateObject<T>(object source, string name) where T : class
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(
                    name,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (field != null)
                {
                    return field.GetValue(source) as T;
                }
            }

            return null;
        }

        private static bool IsSettingsButton(string name)
        {
            return name == StringTable.JW() || name == StringTable.Mj();
        }

        /// <summary>
        /// Collects the button from each non-null entry of the top controller's group list, plus
        /// its settingsButton. Without a top controller the set is empty, so nothing is excluded.
        /// </summary>
        private static HashSet<UnityEngine.UI.Selectable> BuildAllowedButtons()
        {
            var result = new HashSet<UnityEngine.UI.Selectable>();
            var topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();

            if (topController == null)
            {
                return result;
            }

            var groups = GetPrivateObject<List<PersistentNavButtonGroup>>(
                topController,
                StringTable.aS());

            if (groups != null)
            {
                foreach (var group in groups)
                {
                    var button = group != null
                        ? GetPrivateObject<UnityEngine.UI.Button>(group, StringTable.Kg())
                        : null;

                    if (button != null)
                    {
                        result.Add(button);
                    }
                }
            }

            var settingsButton = GetPrivateObject<UnityEngine.Transform>(topController, StringTable.KH());
            var settingsUiButton = settingsButton != null
                ? settingsButton.GetComponent<UnityEngine.UI.Button>()
                : null;

            if (settingsUiButton != null)
            {
                result.Add(settingsUiButton);
            }

            return result;
        }

        /// <summary>
        /// Sorts higher on screen first, then left to right. Example: y=300, x=120 gives
        /// -2,999,880, while y=200, x=50 gives -1,999,950, so the y=300 button comes first. The x
        /// term only breaks ties within a row while x differences stay under 10000 per unit of y.
        /// </summary>
        private static float GetSortKey(UnityEngine.Transform transform)
        {
            var position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}

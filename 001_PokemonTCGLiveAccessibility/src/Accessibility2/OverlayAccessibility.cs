/*
 * Makes the overlays opened by the overflow menu's About, TOS and Privacy actions readable and
 * navigable. Three Harmony postfixes on HUBOverflowMenuController each call Open with the
 * controller field that holds that overlay and a localized topic title. Open stores the overlay
 * group and the overlay manager read from private fields, then registers the one shared instance
 * with ScreenManager on first use. Refresh rebuilds the layout, collects visible buttons in
 * spatial order, and speaks the title followed by the overlay's non-button text. Back and Reset
 * end in Close, which closes the overlay if it is still open and unregisters.
 */
using System.Collections.Generic;
using System.Linq;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;
using TPCI.Localization;

namespace Accessibility2
{
    internal sealed class OverlayAccessibility : INamedTarget
    {
        /// <summary>
        /// Set by the constructor so the static postfixes can reach the instance state.
        /// </summary>
        private static OverlayAccessibility _instance;
        private readonly ScreenManager mod;
        private readonly GridNavigator _menuLevel;
        /// <summary>
        /// Re-read from the controller on each Open and possibly null. When it is null, IsOpen
        /// falls back to the group's active state and Close cannot close the overlay itself.
        /// </summary>
        private OverlayManager _overlayManager;
        private OverlayScreenGroup _overlayGroup;
        private bool _active;

        public string Name => _topicTitle;

        /// <summary>
        /// Starts as the same fallback the About topic uses, and is replaced on each Open.
        /// </summary>
        private string _topicTitle = StringTable.MK();

        public OverlayAccessibility(ScreenManager mod)
        {
            this.mod = mod;
            _instance = this;
            _menuLevel = new GridNavigator(mod.Speech) { AllowTab = false };
        }

        /// <summary>
        /// The instance is constructed before patching so the postfixes have a target. Each failed
        /// method lookup is logged and skipped without stopping the other patches.
        /// </summary>
        public static void PatchOverflowMenu(HarmonyLib.Harmony harmony, ScreenManager mod)
        {
            new OverlayAccessibility(mod);
            Patch(harmony, StringTable.Mk(), StringTable.ML());
            Patch(harmony, StringTable.Ml(), StringTable.MM());
            Patch(harmony, StringTable.Mm(), StringTable.MN());
            FileLogger.Log(StringTable.Mn());
        }

        /// <summary>
        /// Despite its name, prefixName is the method installed as a postfix, looked up by name on
        /// this class. Harmony injects the patched controller through the __instance parameter.
        /// </summary>
        private static void Patch(HarmonyLib.Harmony harmony, string methodName, string prefixName)
        {
            var method = HarmonyLib.AccessTools.Method(
                typeof(HUBOverflowMenuController),
                methodName,
                null,
                null);

            if (method == null)
            {
                FileLogger.LogError(StringTable.MO() + methodName);
                return;
            }

            harmony.Patch(
                method,
                postfix: new HarmonyLib.HarmonyMethod(
                    HarmonyLib.AccessTools.Method(
                        typeof(OverlayAccessibility),
                        prefixName,
                        null,
                        null)));
        }

        /// <summary>
        /// Each topic postfix passes the controller field that holds its overlay group and a title
        /// localized from a key, with a fixed fallback.
        /// </summary>
        private static void About_Postfix(HUBOverflowMenuController __instance)
        {
            Open(
                __instance,
                StringTable.Mo(),
                LocalizeKey(StringTable.MP(), StringTable.MK()));
        }

        private static void TOS_Postfix(HUBOverflowMenuController __instance)
        {
            Open(
                __instance,
                StringTable.Mp(),
                LocalizeKey(StringTable.MQ(), StringTable.Mq()));
        }

        private static void Privacy_Postfix(HUBOverflowMenuController __instance)
        {
            Open(
                __instance,
                StringTable.MR(),
                LocalizeKey(StringTable.Mr(), StringTable.MS()));
        }

        /// <summary>
        /// This runs inside a game method's postfix, so every exception is caught and logged
        /// instead of propagating. A missing overlay field logs a warning and leaves state
        /// unchanged. Opening another topic while active swaps the group and title and refreshes
        /// instead of pushing again.
        /// </summary>
        private static void Open(HUBOverflowMenuController controller, string fieldName, string topicTitle)
        {
            try
            {
                if (_instance == null || controller == null)
                {
                    return;
                }

                var overlayGroup = GetPrivateObject<OverlayScreenGroup>(
                    controller,
                    fieldName);

                if (overlayGroup == null)
                {
                    FileLogger.LogWarning(StringTable.Ms() + fieldName + StringTable.MT());
                    return;
                }

                _instance._overlayManager = GetPrivateObject<OverlayManager>(
                    controller,
                    StringTable.Mt());
                _instance._overlayGroup = overlayGroup;
                _instance._topicTitle = topicTitle;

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
            catch (System.Exception exception)
            {
                FileLogger.LogError(StringTable.MU() + exception.Message);
            }
        }

        public void Activate()
        {
            Refresh(true);
        }

        /// <summary>
        /// Refreshes only while the overlay is still open, so regaining focus after it closed
        /// speaks nothing.
        /// </summary>
        public void Focus()
        {
            if (!IsOpen())
            {
                return;
            }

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
        /// While open, formats the topic title with the navigator's Index and Count, and otherwise
        /// returns a fixed string.
        /// </summary>
        public string GetDescription()
        {
            if (IsOpen())
            {
                return string.Format(
                    StringTable.Mu(),
                    _topicTitle,
                    _menuLevel.Index,
                    _menuLevel.Count);
            }

            return StringTable.MV();
        }

        /// <summary>
        /// A closed overlay leads to Close, which unregisters. While the application lacks focus
        /// nothing changes. Otherwise the cursor returns to the start.
        /// </summary>
        public void Reset()
        {
            if (!IsOpen())
            {
                Close();
                return;
            }

            if (!UnityEngine.Application.isFocused)
            {
                return;
            }

            _menuLevel.ResetPosition();
        }

        private void Refresh(bool speakEntry)
        {
            if (_overlayGroup == null)
            {
                return;
            }

            // Forces the layout to rebuild before positions are read, because GetSortKey uses
            // world positions that UI layout may not have settled yet. This applies only when the
            // group's transform is a RectTransform.
            var canvasTransform = _overlayGroup.transform as UnityEngine.RectTransform;

            if (canvasTransform != null)
            {
                UnityEngine.Canvas.ForceUpdateCanvases();
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(canvasTransform);
            }

            // Keeps only active, enabled buttons whose object name is not one of the two skipped
            // names, ordered by GetSortKey.
            List<UnityEngine.UI.Selectable> items = _overlayGroup
                .GetComponentsInChildren<UnityEngine.UI.Button>(false)
                .Where(
                    r => r.isActiveAndEnabled)
                .Where(
                    r => !ShouldSkipButton(r.gameObject.name))
                .Cast<UnityEngine.UI.Selectable>()
                .OrderBy(
                    r => GetSortKey(r.transform))
                .ToList();

            _menuLevel.SetItems(
                items,
                Describe);

            _menuLevel.UseVerticalNavigation();
            // Back runs Close, which closes this overlay through the manager and unregisters the
            // target.
            _menuLevel.OnBack = new System.Action(
                    Close);

            if (!speakEntry)
            {
                return;
            }

            mod.SetPausedTitle(this, _topicTitle);

            // When text exists, the spoken message is the title, the separator, then each text
            // item joined with that same separator. When no text exists, only the title is spoken.
            string content = ExtractVisibleContent(items);
            string message = string.IsNullOrWhiteSpace(content)
                ? _topicTitle
                : _topicTitle + StringTable.m() + content;

            mod.Speech.Speak(message, true);

            if (items.Count > 0)
            {
                _menuLevel.MoveHorizontal(true, false);
            }

            // The log line holds the title, the count and at most the first 12 object names.
            FileLogger.Log(
                string.Format(
                    StringTable.Mv(),
                    _topicTitle,
                    items.Count,
                    string.Join(
                        StringTable.d(),
                        items
                            .Take(12)
                            .Select(
                                r => r.gameObject.name))));
        }

        /// <summary>
        /// Reads active TMP_Text components that have no Button in their parents, so button labels
        /// are left out of the content. Results are trimmed and ordered with the same sort key as
        /// the buttons, so the text reads top-to-bottom then left to right.
        /// </summary>
        private string ExtractVisibleContent(List<UnityEngine.UI.Selectable> selectables)
        {
            if (_overlayGroup == null)
            {
                return StringTable.R();
            }

            var seen = new HashSet<int>();
            var items = new List<(float Sort, string Text)>();

            foreach (var text in _overlayGroup.GetComponentsInChildren<TMPro.TMP_Text>(false))
            {
                if (text == null || text.GetComponentInParent<UnityEngine.UI.Button>() != null)
                {
                    continue;
                }

                if (!seen.Add(text.GetInstanceID()))
                {
                    continue;
                }

                string value = text.text;

                // A blank rendered text falls back first to the LocText's CurrentText.
                if (string.IsNullOrWhiteSpace(value))
                {
                    var locText = text.GetComponent<LocText>();

                    if (locText != null)
                    {
                        value = locText.CurrentText;

                        // The localization cache is consulted only when CurrentText is also blank
                        // and the LocText has a resourceId.
                        if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(locText.resourceId))
                        {
                            value = LocalizationCache.GetCachedString(locText.resourceId) ?? StringTable.R();
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                items.Add((GetSortKey(text.transform), value.Trim()));
            }

            return string.Join(
                StringTable.m(),
                items
                    .OrderBy(
                        p => p.Sort)
                    .Select(
                        p => p.Text));
        }

        /// <summary>
        /// Clears _active first, so a second call returns at the guard. The overlay is closed only
        /// if the manager still reports it open. Failures are logged without stopping the cleanup,
        /// so the group is still cleared and the target removed.
        /// </summary>
        private void Close()
        {
            if (!_active)
            {
                return;
            }

            _active = false;

            try
            {
                if (_overlayManager != null && _overlayGroup != null && _overlayManager.IsOverlayOpen(_overlayGroup))
                {
                    _overlayManager.CloseOverlay(_overlayGroup);
                }
            }
            catch (System.Exception exception)
            {
                FileLogger.LogError(StringTable.MW() + exception.Message);
            }

            _overlayGroup = null;
            mod.Remove(this);
        }

        /// <summary>
        /// Prefers the manager's answer. If there is no manager or its query throws, it falls back
        /// to whether the group's GameObject is active in the hierarchy.
        /// </summary>
        private bool IsOpen()
        {
            if (_overlayGroup == null)
            {
                return false;
            }

            try
            {
                if (_overlayManager != null)
                {
                    return _overlayManager.IsOverlayOpen(_overlayGroup);
                }
            }
            catch
            {
            }

            if (_overlayGroup != null)
            {
                return _overlayGroup.gameObject.activeInHierarchy;
            }

            return false;
        }

        /// <summary>
        /// Supplies the per-item text that the navigator speaks for each button.
        /// </summary>
        private static string Describe(UnityEngine.UI.Selectable selectable)
        {
            return GridNavigator.DescribeSelectable(selectable);
        }

        private static bool ShouldSkipButton(string name)
        {
            return name == StringTable.JW() || name == StringTable.Mj();
        }

        /// <summary>
        /// Returns the fallback when the localization manager is missing, when the lookup throws,
        /// when the result is blank, or when it contains the string from StringTable.a().
        /// </summary>
        private static string LocalizeKey(string key, string fallback)
        {
            try
            {
                string value = LocalizationManager.Instance?.GetString(key);

                if (!string.IsNullOrWhiteSpace(value) && !value.Contains(StringTable.a()))
                {
                    return value;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Searches the type chain from the runtime type upward, since private fields declared on a
        /// base class are not found by GetField on a derived type. A value of another type yields
        /// null.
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

        /// <summary>
        /// Example within one row at y=100: x=40 gives -999,960 and x=90 gives -999,910, so the
        /// left item sorts first.
        /// </summary>
        private static float GetSortKey(UnityEngine.Transform transform)
        {
            var position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}

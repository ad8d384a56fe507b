/*
 * Makes the news overlay usable from the keyboard. Harmony postfixes on the overlay's activate and
 * deactivate methods push a single static navigator onto the screen manager and remove it again.
 * While it is registered, Reset notices when the overlay's private step field changes and builds
 * the step's text from the reflected headline, body and Previous-button fields. It maps Right,
 * Left/Backspace and Enter to the overlay's NextClicked, PreviousClicked and CloseClicked. The
 * registered flag stops repeated activations from pushing the navigator twice, and Reset
 * unregisters it once the overlay is gone or inactive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using HarmonyLib;
using Localization2;
using TMPro;
using TPCI.UI.News;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Accessibility for the tutorial <see cref="NewsOverlay"/>.
    ///
    /// The overlay's activation and deactivation are patched. Each step is read
    /// aloud, and the keyboard drives the overlay's own buttons
    /// (<c>NextClicked</c>/<c>PreviousClicked</c>/<c>CloseClicked</c>).
    /// </summary>
    internal sealed class NewsNavigator : INamedTarget
    {
        private static NewsNavigator instance;

        private readonly ScreenManager screenManager;

        // ---- Cached member handles -------------------------------------------
        private TPCI.UI.News.NewsOverlay overlay;
        /// <summary>
        /// True while the navigator is pushed. Both postfixes and Reset keep this flag in step with
        /// Push and Remove.
        /// </summary>
        private bool registered;
        /// <summary>
        /// These handles are resolved once, by name, and any of them may be null; every use checks
        /// for null.
        /// </summary>
        private static readonly FieldInfo headlineField = AccessTools.Field(typeof(NewsOverlay), StringTable.ot());
        private static readonly FieldInfo bodyField = AccessTools.Field(typeof(NewsOverlay), StringTable.oU());
        private static readonly FieldInfo previousButtonField = AccessTools.Field(typeof(NewsOverlay), StringTable.ou());
        private static readonly FieldInfo stepField = AccessTools.Field(typeof(NewsOverlay), StringTable.oV());
        private static readonly MethodInfo stepCountGetter = AccessTools.PropertyGetter(typeof(NewsOverlay), StringTable.ov());

        public string Name => StringTable.oQ();
        /// <summary>
        /// -1 differs from any step GetStep has read, so the next Reset call announces the current
        /// step.
        /// </summary>
        private int lastStep = -1;

        public NewsNavigator(ScreenManager handler)
        {
            screenManager = handler;
            instance = this;
        }

        public static void ApplyPatches(HarmonyLib.Harmony harmony, ScreenManager handler)
        {
            new NewsNavigator(handler);

            // Type.EmptyTypes selects the parameterless overload.
            var activate = AccessTools.Method(typeof(NewsOverlay), StringTable.hZ(), Type.EmptyTypes);
            if (activate == null)
            {
                FileLogger.LogError(StringTable.oq());
                return;
            }

            harmony.Patch(activate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(NewsNavigator), StringTable.IA())));

            var deactivate = AccessTools.Method(typeof(NewsOverlay), StringTable.DQ());
            if (deactivate != null)
            {
                harmony.Patch(deactivate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(NewsNavigator), StringTable.Dq())));
            }

            FileLogger.Log(StringTable.oR());
        }

        private static void Activate_Postfix(NewsOverlay __instance)
        {
            if (instance == null)
            {
                return;
            }

            instance.overlay = __instance;
            // Every activation clears lastStep, so the opening step is announced even if it has
            // the same number as last time.
            instance.lastStep = -1;
            if (!instance.registered)
            {
                instance.registered = true;
                instance.screenManager.Push(instance);
            }
        }

        private static void Deactivate_Postfix(NewsOverlay __instance)
        {
            // A deactivation of a different overlay, or while not registered, is ignored.
            if (instance == null || instance.overlay != __instance || !instance.registered)
            {
                return;
            }

            instance.registered = false;
            instance.screenManager.Remove(instance);
            instance.overlay = null;
        }

        // ---- INamedTarget ------------------------------------------------------

        public void Activate()
        {
            // Activate, Focus and Exit each clear lastStep, so the next Reset repeats the current
            // step.
            lastStep = -1;
        }

        public void Focus()
        {
            lastStep = -1;
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            lastStep = -1;
        }

        public string GetDescription()
        {
            return overlay == null
                ? StringTable.oS()
                : string.Format(StringTable.@or(), this.GetStep());
        }

        public void Reset()
        {
            if (overlay == null)
            {
                registered = false;
                screenManager.Remove(this);
                return;
            }

            // The overlay became inactive without the deactivate postfix removing the navigator,
            // so it unregisters itself here.
            if (!overlay.gameObject.activeInHierarchy)
            {
                registered = false;
                screenManager.Remove(this);
                overlay = null;
                return;
            }

            // An overlay can linger after tabbing away; the arrow keys must not
            // act on it then.
            if (!Application.isFocused)
            {
                return;
            }

            var step = this.GetStep();
            // The step is announced at most once per change, before keys are handled. A step
            // change caused by this frame's key press is spoken on a later call.
            if (step != lastStep)
            {
                lastStep = step;
                this.AnnounceStep();
            }

            // This is read before key handling, so Enter acts on the Previous button's state as it
            // was when the frame began.
            var canPrevious = this.IsPreviousShown();
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                overlay.NextClicked();
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.Backspace))
            {
                overlay.PreviousClicked();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter closes the overlay while Previous is shown and advances
                // to the next step otherwise.
                if (canPrevious)
                {
                    overlay.CloseClicked();
                }
                else
                {
                    overlay.NextClicked();
                }
            }
        }

        private void AnnounceStep()
        {
            if (overlay == null)
            {
                return;
            }

            var parts = new List<string>();

            var step = this.GetStep();
            var stepCount = this.GetStepCount();
            // Step numbers are one-based: step field 0 of 3 gives the arguments 1 and 3. A count
            // of 0 or 1 adds no counter.
            if (stepCount > 1)
            {
                parts.Add(string.Format(StringTable.os(), step + 1, stepCount));
            }

            var headline = GetHeadline(headlineField?.GetValue(overlay) as Component);
            if (!string.IsNullOrWhiteSpace(headline))
            {
                parts.Add(headline);
            }

            // Only active text components under the body are read, in hierarchy order, and blank
            // ones are skipped.
            if (bodyField?.GetValue(overlay) is Component bodyText)
            {
                foreach (var part in bodyText.GetComponentsInChildren<TMP_Text>(false))
                {
                    if (!string.IsNullOrWhiteSpace(part.text))
                    {
                        parts.Add(part.text);
                    }
                }
            }

            // The Previous button's label is added only while the button is active.
            if (previousButtonField?.GetValue(overlay) is Button previous && previous.gameObject.activeInHierarchy)
            {
                var label = GetButtonText(previous);
                if (!string.IsNullOrWhiteSpace(label))
                {
                    parts.Add(label);
                }
            }

            // When nothing was collected, Name is passed instead.
            screenManager.Speech.A(parts.Count > 0 ? string.Join(StringTable.m(), parts) : Name, true);
            FileLogger.Log(string.Format(StringTable.oT(), step + 1, stepCount));
        }

        /// Whether the Previous button is shown.
        private bool IsPreviousShown()
        {
            return overlay != null &&
                   previousButtonField?.GetValue(overlay) is Button previous &&
                   previous.gameObject.activeInHierarchy;
        }

        private int GetStep()
        {
            if (overlay == null || stepField == null)
            {
                return 0;
            }

            // A null value or a value that is not an int gives 0.
            return stepField.GetValue(overlay) is int step ? step : 0;
        }

        private int GetStepCount()
        {
            try
            {
                // A null result, a result that is not an int, or an exception from the getter
                // gives 0, which also suppresses the step counter.
                return overlay != null && stepCountGetter != null
                    ? stepCountGetter.Invoke(overlay, null) as int? ?? 0
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string GetButtonText(Component component)
        {
            // Only active children are searched, and blank text gives null.
            var text = component != null ? component.GetComponentInChildren<TMP_Text>(false) : null;
            return text != null && !string.IsNullOrWhiteSpace(text.text) ? text.text : null;
        }

        /// The first visible text on or under a node.
        private static string GetHeadline(Component component)
        {
            if (component == null || !component.gameObject.activeInHierarchy)
            {
                return null;
            }

            // The component's own text is preferred; otherwise the first active child text is
            // used.
            var text = component.GetComponent<TMP_Text>() ??
                       component.GetComponentInChildren<TMP_Text>(false);
            return text != null && !string.IsNullOrWhiteSpace(text.text) ? text.text : null;
        }
    }
}

/*
 * Hooks a message dialog's open and close methods with Harmony postfixes so that each dialog
 * becomes a screen on the ScreenManager stack while it is shown. The static postfixes reach the
 * instance callbacks through one static instance, which the constructor sets. That instance also
 * holds the dialog that is currently open. On activation the dialog's title and body are read by
 * reflection and spoken, and the visible confirm and back buttons go to a GridNavigator. Register
 * must run before any dialog opens, because until then the postfixes find no instance and do
 * nothing.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Accessibility.MessageReader
{
    internal sealed class MessagePatch : INamedTarget
    {
        /// <summary>
        /// Each construction overwrites this field, so only the most recently created MessagePatch
        /// receives postfix calls.
        /// </summary>
        private static MessagePatch instance;
        private readonly ScreenManager screenManager;
        private readonly GridNavigator navigator;
        /// <summary>
        /// The open postfix sets this field and the close postfix clears it. While it is null, most
        /// callbacks return early.
        /// </summary>
        private SimpleMessage currentMessage;
        public string Name => Localization2.StringTable.Ps();

        public MessagePatch(ScreenManager manager)
        {
            screenManager = manager;
            navigator = new GridNavigator(manager.Speech);
            instance = this;
        }

        /// <summary>
        /// Looks up a six-parameter and a seven-parameter overload of the same open method, plus a
        /// close method. Any lookup that returns null is skipped, so whichever methods exist still
        /// get patched.
        /// </summary>
        public static void Register(Harmony harmony, ScreenManager manager)
        {
            new MessagePatch(manager);
            MethodInfo openMethod = AccessTools.Method(typeof(SimpleMessage), Localization2.StringTable.PT(), new Type[6]
            {
                typeof(string),
                typeof(string),
                typeof(string),
                typeof(UnityAction),
                typeof(UnityAction),
                typeof(bool)
            });
            MethodInfo openFormattedMethod = AccessTools.Method(typeof(SimpleMessage), Localization2.StringTable.PT(), new Type[7]
            {
                typeof(string),
                typeof(string),
                typeof(object[]),
                typeof(string),
                typeof(UnityAction),
                typeof(UnityAction),
                typeof(bool)
            });
            MethodInfo closeMethod = AccessTools.Method(typeof(SimpleMessage), Localization2.StringTable.JW());
            // Both open overloads share one postfix because it only needs the dialog instance.
            HarmonyMethod openPostfix = new HarmonyMethod(AccessTools.Method(typeof(MessagePatch), Localization2.StringTable.CP()));
            HarmonyMethod closePostfix = new HarmonyMethod(AccessTools.Method(typeof(MessagePatch), Localization2.StringTable.oM()));
            if (openMethod != null)
            {
                harmony.Patch(openMethod, null, openPostfix);
            }
            if (openFormattedMethod != null)
            {
                harmony.Patch(openFormattedMethod, null, openPostfix);
            }
            if (closeMethod != null)
            {
                harmony.Patch(closeMethod, null, closePostfix);
            }
            FileLogger.Log(Localization2.StringTable.Pt());
        }

        private static void Open_Postfix(SimpleMessage __instance)
        {
            if (instance == null)
            {
                return;
            }
            // A second open while a dialog is tracked replaces it and pushes this screen again.
            instance.currentMessage = __instance;
            instance.screenManager.Push(instance);
        }

        private static void Close_Postfix(SimpleMessage __instance)
        {
            // Close calls for any dialog other than the tracked one are ignored, so closing an
            // older dialog leaves the newer one's screen in place.
            if (instance == null || instance.currentMessage != __instance)
            {
                return;
            }
            instance.screenManager.Remove(instance);
            instance.currentMessage = null;
        }

        public void Activate()
        {
            if (currentMessage == null)
            {
                return;
            }
            // The third text, Extra, is read but not used here.
            var (title, body, _) = ReadTexts(currentMessage);
            screenManager.SetPausedTitle(this, title);
            List<Selectable> buttons = new List<Selectable>();
            Button confirmButton = GetFieldValue<Button>(currentMessage, Localization2.StringTable.PU());
            Button backButton = GetFieldValue<Button>(currentMessage, Localization2.StringTable.ou());
            // Only buttons active in the hierarchy are added. Confirm is added before back, so
            // when both are present confirm is item 0.
            if (confirmButton != null && confirmButton.gameObject.activeInHierarchy)
            {
                buttons.Add(confirmButton);
            }
            if (backButton != null && backButton.gameObject.activeInHierarchy)
            {
                buttons.Add(backButton);
            }
            navigator.SetItems(buttons, null);
            // Back handling is set only while the back button is visible. The lambda captures the
            // local button, so it clicks this dialog's button.
            navigator.OnBack = backButton != null && backButton.gameObject.activeInHierarchy ? new Action(() => backButton.onClick?.Invoke()) : null;
            // PausedTitle is read after SetPausedTitle. If it reports the title that was just set,
            // ComposeSpeech treats the title as already known and speaks only the body.
            string speakText = ComposeSpeech(title, body, screenManager.PausedTitle);
            if (!string.IsNullOrWhiteSpace(speakText))
            {
                screenManager.Speech.A(speakText, true);
            }
            navigator.MoveHorizontal(true, false);
        }

        /// <summary>
        /// Examples: title "Error" and body "Failed" give the title, the separator and then the
        /// body. A blank title gives "Failed". A title equal to pausedTitle after trimming,
        /// ignoring case, gives the body, or the title if the body is blank. A blank body gives the
        /// title.
        /// </summary>
        private static string ComposeSpeech(string title, string body, string pausedTitle)
        {
            if (string.IsNullOrWhiteSpace(title) || string.Equals(title?.Trim(), pausedTitle?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(body))
                {
                    return body;
                }
                return title;
            }
            if (string.IsNullOrWhiteSpace(body))
            {
                return title;
            }
            return title + Localization2.StringTable.m() + body;
        }

        /// <summary>
        /// Acts only while a dialog is tracked. The navigator is left as Activate set it up.
        /// </summary>
        public void Focus()
        {
            if (currentMessage != null)
            {
                navigator.MoveVertical(true, true);
            }
        }

        /// <summary>
        /// Speaks the same text as Activate but rebuilds neither the button list nor the paused
        /// title.
        /// </summary>
        public void Exit()
        {
            if (currentMessage == null)
            {
                return;
            }
            var (title, body, _) = ReadTexts(currentMessage);
            string speakText = ComposeSpeech(title, body, screenManager.PausedTitle);
            if (!string.IsNullOrWhiteSpace(speakText))
            {
                screenManager.Speech.A(speakText, true);
            }
            navigator.MoveVertical(true, false);
        }

        public string GetDescription()
        {
            if (currentMessage == null)
            {
                return Localization2.StringTable.Pu();
            }
            var (title, body, _) = ReadTexts(currentMessage);
            // The format receives the title, the body and the navigator's current index, in that
            // order.
            return string.Format(Localization2.StringTable.PV(), title, body, navigator.Index);
        }

        public void Enter()
        {
        }

        /// <summary>
        /// With no tracked dialog this screen removes itself from the manager. Otherwise only the
        /// navigator position is reset.
        /// </summary>
        public void Reset()
        {
            if (currentMessage == null)
            {
                screenManager.Remove(this);
            }
            else
            {
                navigator.ResetPosition();
            }
        }

        private static (string Title, string Body, string Extra) ReadTexts(SimpleMessage message)
        {
            return (ReadText(message, Localization2.StringTable.Pv()), ReadText(message, Localization2.StringTable.PW()), ReadText(message, Localization2.StringTable.Pw()));
        }

        /// <summary>
        /// Needs a public instance field holding a Component, otherwise it returns null. The order
        /// tried is TMP_Text with non-blank text, then the LocText current text, then the cached
        /// string for its resourceId.
        /// </summary>
        private static string ReadText(SimpleMessage message, string fieldName)
        {
            Component fieldComponent = typeof(SimpleMessage).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(message) as Component;
            if (fieldComponent == null)
            {
                return null;
            }
            TMP_Text tmpText = fieldComponent.GetComponent<TMP_Text>();
            if (tmpText != null && !string.IsNullOrWhiteSpace(tmpText.text))
            {
                return tmpText.text;
            }
            if (fieldComponent is TPCI.Localization.LocText locText)
            {
                if (!string.IsNullOrWhiteSpace(locText.CurrentText))
                {
                    return locText.CurrentText;
                }
                if (!string.IsNullOrEmpty(locText.resourceId))
                {
                    string cachedText = LocalizationCache.GetCachedString(locText.resourceId);
                    if (!string.IsNullOrWhiteSpace(cachedText))
                    {
                        return cachedText;
                    }
                }
            }
            // The last fallback returns the TMP text even when it is blank, so callers get an
            // empty string rather than null when a text component exists.
            if (tmpText == null)
            {
                return null;
            }
            return tmpText.text;
        }

        /// <summary>
        /// Returns null when the field is missing, is not public, or holds a value that is not a T.
        /// </summary>
        private static T GetFieldValue<T>(SimpleMessage message, string fieldName) where T : class
        {
            return typeof(SimpleMessage).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(message) as T;
        }
    }
}

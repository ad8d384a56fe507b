/*
 * Gives keyboard and speech access to four kinds of overlay screen by patching a method of
 * OverlayScreenGroup with a Harmony postfix. When a supported overlay activates, the single
 * instance records it and pushes itself onto the ScreenManager once. If it is already pushed, it
 * refreshes and announces straight away instead. The manager's calls then gather the overlay's
 * active buttons into a GridNavigator in reading order and speak the overlay's text. Reset watches
 * a signature of button names to pick up changes, and leaves the manager's stack once the overlay
 * is gone or inactive.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;

namespace Accessibility2
{
    internal sealed partial class BuildAndBattleOverlayNavigator : INamedTarget
    {
        /// <summary>
        /// Static so the Harmony postfix can reach the object; the constructor stores itself here,
        /// so the last one built wins.
        /// </summary>
        private static BuildAndBattleOverlayNavigator instance;

        private readonly ScreenManager manager;
        private readonly GridNavigator navigator;

        private OverlayScreenGroup overlay;

        /// <summary>
        /// True while this target is on the manager's stack; it keeps repeated activations from
        /// pushing it twice.
        /// </summary>
        private bool isPushed;
        /// <summary>
        /// Set by Activate instead of speaking there; the next Reset that passes its checks speaks
        /// once and clears it.
        /// </summary>
        private bool pendingAnnounce;

        public string Name => StringTable.hy();

        /// <summary>
        /// Signature of the button set at the last refresh; Reset compares a fresh one against it
        /// to detect changes.
        /// </summary>
        private string lastSignature = StringTable.R();

        public BuildAndBattleOverlayNavigator(ScreenManager manager)
        {
            this.manager = manager;
            BuildAndBattleOverlayNavigator.instance = this;
            this.navigator = new GridNavigator(this.manager.Speech)
            {
                AllowTab = false
            };
            this.navigator.OnBack = delegate()
            {
                this.PressBackButton();
            };
        }

        public static void Install(Harmony harmony, ScreenManager manager)
        {
            // The constructor registers the instance, so the result need not be kept; it stays
            // registered even if patching is skipped below.
            new BuildAndBattleOverlayNavigator(manager);
            MethodInfo activate = AccessTools.Method(typeof(OverlayScreenGroup), StringTable.hZ(), null, null);
            if (activate == null)
            {
                FileLogger.LogError(StringTable.hz());
                return;
            }
            // Registered as a postfix, so it runs after the overlay's own method has finished.
            harmony.Patch(activate, null, new HarmonyMethod(AccessTools.Method(typeof(BuildAndBattleOverlayNavigator), StringTable.IA(), null, null)), null, null);
            FileLogger.Log(StringTable.Ia());
        }

        private static bool IsSupportedOverlay(OverlayScreenGroup group)
        {
            // Other OverlayScreenGroup subclasses pass through the patched base method too and are
            // ignored here.
            return group is BuildAndBattlePurchaseOverlay || group is BuildAndBattleGenericOverlay || group is BuildAndBattleBoxOpeningPopup || group is BuildAndBattleDeckInspectorController;
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            if (BuildAndBattleOverlayNavigator.instance == null || !BuildAndBattleOverlayNavigator.IsSupportedOverlay(__instance))
            {
                return;
            }
            // The reference is replaced even while pushed, so a newer supported overlay takes over
            // from the previous one.
            BuildAndBattleOverlayNavigator.instance.overlay = __instance;
            if (!BuildAndBattleOverlayNavigator.instance.isPushed)
            {
                BuildAndBattleOverlayNavigator.instance.isPushed = true;
                BuildAndBattleOverlayNavigator.instance.manager.Push(BuildAndBattleOverlayNavigator.instance);
                return;
            }
            BuildAndBattleOverlayNavigator.instance.RefreshItems();
            BuildAndBattleOverlayNavigator.instance.AnnounceOverlay();
        }

        public void Activate()
        {
            this.RefreshItems();
            // Storing the signature now keeps the first Reset from treating the current buttons as
            // a change.
            this.lastSignature = this.ComputeSignature();
            this.pendingAnnounce = true;
        }

        public void Focus()
        {
            this.RefreshItems();
            this.lastSignature = this.ComputeSignature();
            this.AnnounceOverlay();
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            this.RefreshItems();
            this.AnnounceOverlay();
        }

        public string GetDescription()
        {
            // Unity's overloaded == makes a destroyed overlay compare equal to null.
            if (!(this.overlay == null))
            {
                return string.Format(StringTable.IB(), this.overlay.GetType().Name, this.navigator.Count);
            }
            return StringTable.Ib();
        }

        public void Reset()
        {
            // Clearing isPushed and the overlay lets the next activation push this target again.
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                this.isPushed = false;
                this.manager.Remove(this);
                this.overlay = null;
                return;
            }
            // While the game window lacks focus nothing runs, so a pending announcement waits
            // until focus returns.
            if (!Application.isFocused)
            {
                return;
            }
            if (this.pendingAnnounce)
            {
                this.pendingAnnounce = false;
                this.AnnounceOverlay();
                return;
            }

            string signature = this.ComputeSignature();
            // Only a change from no buttons to some buttons is spoken: a count going from 0 to 3
            // announces the overlay, while 3 to 4 just rebuilds the list quietly.
            if (signature != this.lastSignature)
            {
                bool wasEmpty = this.navigator.Count == 0;
                this.lastSignature = signature;
                this.RefreshItems();
                if (wasEmpty && this.navigator.Count > 0)
                {
                    this.AnnounceOverlay();
                }
                return;
            }

            this.navigator.ResetPosition();
        }

        private void PressBackButton()
        {
            // Takes the first active button whose name matches a back-like fragment; if none
            // matches, Back does nothing.
            Button button = this.GetActiveButtons().FirstOrDefault((Button h) => BuildAndBattleOverlayNavigator.IsBackButtonName(h.gameObject.name));
            if (button != null && button.isActiveAndEnabled)
            {
                button.onClick.Invoke();
            }
        }

        private void RefreshItems()
        {
            if (this.overlay == null)
            {
                return;
            }
            List<Selectable> buttons = (from t in this.GetActiveButtons().Cast<Selectable>()
                                        orderby BuildAndBattleOverlayNavigator.SortKey(t.transform)
                                        select t).ToList<Selectable>();
            this.navigator.SetItems(buttons, null);
            // Both axes are enabled after every SetItems call.
            this.navigator.AllowVertical = true;
            this.navigator.AllowHorizontal = true;
        }

        private void AnnounceOverlay()
        {
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                return;
            }
            string overlayText = this.ReadOverlayText();
            // A blank overlay text falls back to the navigator's Name, so something is always
            // spoken.
            this.manager.Speech.Speak(string.IsNullOrWhiteSpace(overlayText) ? this.Name : overlayText, true);
            if (this.navigator.Count > 0)
            {
                this.navigator.MoveHorizontal(true, false);
            }
            FileLogger.Log(string.Format(StringTable.IC(), this.overlay.GetType().Name, overlayText, this.navigator.Count));
        }

        private List<Button> GetActiveButtons()
        {
            if (!(this.overlay == null))
            {
                // Inactive objects are skipped by the false argument; the filter also drops
                // buttons whose component is disabled on an active object.
                return this.overlay.GetComponentsInChildren<Button>(false).Where((Button h) => h.isActiveAndEnabled).ToList<Button>();
            }
            return new List<Button>();
        }

        private string ComputeSignature()
        {
            List<Button> buttons = this.GetActiveButtons();
            // Count, a separator, then the object names joined; for buttons named A and B it is
            // "2", a separator, "A", a separator, "B". Label text changes do not alter it.
            return buttons.Count.ToString() + StringTable.hp() + string.Join(StringTable.hQ(), from h in buttons
                                                   select h.gameObject.name);
        }

        private static bool IsBackButtonName(string name)
        {
            // Case-insensitive substring match against five fragments.
            string lowerName = name.ToLowerInvariant();
            return lowerName.Contains(StringTable.Ic()) || lowerName.Contains(StringTable.ID()) || lowerName.Contains(StringTable.Id()) || lowerName.Contains(StringTable.IE()) || lowerName.Contains(StringTable.Ie());
        }

        private static float SortKey(UnityEngine.Transform transform)
        {
            // Higher on screen sorts first, then left to right. For example, y=100, x=50 gives
            // -999950, which sorts before y=90, x=0 at -900000. Two buttons whose heights differ
            // by 0.01 are only 100 units apart, so an x gap above 100 can reorder them.
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}

/*
 * Reads a bundle shop overlay as a list of product buttons. A postfix on a parameterless
 * BundlesOverlay method records the overlay and pushes this navigator onto the ScreenManager once.
 * The manager's calls then collect one button per ShopProductController, sort them in reading
 * order, and speak the navigator's name followed by the first item. Reset rebuilds the list when a
 * signature made from the products' item-set IDs changes, and removes the navigator once the
 * overlay is inactive. Back closes the overlay through Deactivate.
 */
using System;
using System.Linq;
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
    internal sealed class BundlesOverlayNavigator : INamedTarget
    {
        /// <summary>
        /// Static so the Harmony postfix can reach the object; set by the constructor.
        /// </summary>
        private static BundlesOverlayNavigator instance;

        private readonly ScreenManager manager;
        private readonly GridNavigator navigator;

        private BundlesOverlay overlay;

        private bool isPushed;
        /// <summary>
        /// True once a refresh has spoken with at least one product. Reset uses it to rebuild
        /// quietly after that, and Activate, Focus and Exit clear it so they speak again.
        /// </summary>
        private bool hasAnnounced;

        public string Name => StringTable.IF();

        private string lastSignature = string.Empty;

        public BundlesOverlayNavigator(ScreenManager manager)
        {
            this.manager = manager;
            BundlesOverlayNavigator.instance = this;
            this.navigator = new GridNavigator(this.manager.Speech)
            {
                AllowTab = false
            };
            this.navigator.OnBack = new Action(this.CloseOverlay);
        }

        public static void Install(Harmony harmony, ScreenManager manager)
        {
            new BundlesOverlayNavigator(manager);
            // Type.EmptyTypes selects the overload with no parameters.
            MethodInfo methodInfo = AccessTools.Method(typeof(BundlesOverlay), StringTable.dh(), Type.EmptyTypes, null);
            if (methodInfo == null)
            {
                FileLogger.LogError(StringTable.If());
                return;
            }
            harmony.Patch(methodInfo, null, new HarmonyMethod(AccessTools.Method(typeof(BundlesOverlayNavigator), StringTable.IA(), null, null)), null, null);
            FileLogger.Log(StringTable.IG());
        }

        private static void Activate_Postfix(BundlesOverlay __instance)
        {
            if (BundlesOverlayNavigator.instance == null)
            {
                return;
            }
            BundlesOverlayNavigator.instance.overlay = __instance;
            // A repeat activation while pushed only swaps the overlay reference; nothing is spoken
            // here.
            if (!BundlesOverlayNavigator.instance.isPushed)
            {
                BundlesOverlayNavigator.instance.isPushed = true;
                BundlesOverlayNavigator.instance.manager.Push(BundlesOverlayNavigator.instance);
            }
        }

        public void Activate()
        {
            this.hasAnnounced = false;
            this.Refresh(true);
        }

        public void Focus()
        {
            this.hasAnnounced = false;
            this.Refresh(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            this.hasAnnounced = false;
            this.Refresh(true);
        }

        public string GetDescription()
        {
            if (!(this.overlay == null))
            {
                return string.Format(StringTable.Ig(), this.navigator.Index, this.ComputeSignature());
            }
            return StringTable.IH();
        }

        public void Reset()
        {
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                this.isPushed = false;
                this.manager.Remove(this);
                this.overlay = null;
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }

            string text = this.ComputeSignature();
            // A change announces only if no announcement with products has happened yet. For
            // example, products filling in after an empty first list get the announcement then.
            if (text != this.lastSignature)
            {
                this.lastSignature = text;
                this.Refresh(!this.hasAnnounced);
                return;
            }

            this.navigator.ResetPosition();
        }

        private void CloseOverlay()
        {
            if (this.overlay != null)
            {
                // Back closes the overlay; the next Reset then sees it inactive and removes this
                // target.
                this.overlay.Deactivate();
            }
        }

        private void Refresh(bool announce)
        {
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                return;
            }
            List<Selectable> list = this.CollectProductButtons();
            this.navigator.SetItems(list, null);
            // The signature is stored even on a silent refresh, so Reset does not rebuild again
            // for the same products.
            this.lastSignature = this.ComputeSignature();
            if (!announce)
            {
                return;
            }
            // With no products the name is spoken but hasAnnounced stays false, so products
            // arriving later trigger a full announcement.
            if (list.Count == 0)
            {
                this.manager.Speech.Speak(this.Name, true);
                return;
            }
            this.hasAnnounced = true;
            this.manager.Speech.Speak(this.Name, true);
            this.navigator.MoveHorizontal(true, false);
        }

        private List<Selectable> CollectProductButtons()
        {
            if (this.overlay == null)
            {
                return new List<Selectable>();
            }
            List<Selectable> list = new List<Selectable>();
            foreach (ShopProductController component in this.overlay.GetComponentsInChildren<ShopProductController>(false))
            {
                // One entry per product: the first active Button under it. Products without a
                // usable button are left out of the list.
                Button componentInChildren = component.GetComponentInChildren<Button>(false);
                if (componentInChildren != null && componentInChildren.isActiveAndEnabled)
                {
                    list.Add(componentInChildren);
                }
            }
            return (from t in list
                    orderby BundlesOverlayNavigator.SortKey(t.transform)
                    select t).ToList<Selectable>();
        }

        private string ComputeSignature()
        {
            if (this.overlay == null)
            {
                return StringTable.K();
            }
            // Built from every active product, including those with no button, so it can change
            // while the button list stays the same.
            IEnumerable<string> values = from t in this.overlay.GetComponentsInChildren<ShopProductController>(false)
                                          select BundlesOverlayNavigator.GetItemId(t);
            return string.Join(StringTable.hQ(), values);
        }

        private static string GetItemId(ShopProductController product)
        {
            // A product whose ID lookup throws contributes a fixed fallback string rather than
            // breaking the whole signature.
            try
            {
                return product.GetItemSetID();
            }
            catch
            {
                return StringTable.R();
            }
        }

        private static float SortKey(UnityEngine.Transform transform)
        {
            // Reading order: -y*10000 + x, so higher rows come first and, within a row, left comes
            // before right.
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}

/*
 * Speaks the season-end rewards overlay and lets the keyboard reach its button. A Harmony postfix
 * on the setter's open method stores the setter on the single static handler. On the first open it
 * asks the router to activate the handler; while already active, it rebuilds and re-announces
 * instead. Rebuild puts the continue button into the navigator and speaks one title joined from
 * the setter's text fields, league plate and rewards summary. Tick clears the setter and
 * deactivates once the setter's overlay is no longer the OverlayManager's current overlay, so the
 * next open starts fresh.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Localization;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The season-end rewards overlay: its title, league name, trophy count, ladder text and
    /// rewards. Announce point: SeasonEndRewardsSetter.OpenSeasonResetOverlay. Continue is the
    /// only actionable control. The setter's fields are reached by reflection.
    /// </summary>
    internal sealed class SeasonResetOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static postfix can reach the live handler; constructing
        /// another handler replaces it.
        /// </summary>
        private static SeasonResetOverlayScreen _instance;
        /// <summary>
        /// Reflected fields keyed by name, shared by every handler; a null result is cached too, so
        /// a missing field is looked up and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _fields = new Dictionary<string, FieldInfo>();

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private SeasonEndRewardsSetter _setter;
        private bool _active;

        public string Name => "Season rewards";

        public SeasonResetOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(router.Speech) { AllowTab = false };
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor registers itself in _instance, so the object need not be kept, and
            // it exists even when the patch below cannot be applied.
            new SeasonResetOverlayScreen(router);
            MethodInfo open = AccessTools.Method(typeof(SeasonEndRewardsSetter), "OpenSeasonResetOverlay");
            if (open == null)
            {
                Log.Error("SeasonResetOverlayScreen: could not resolve SeasonEndRewardsSetter.OpenSeasonResetOverlay");
                return;
            }
            harmony.Patch(open,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SeasonResetOverlayScreen), "Open_Postfix")));
            Log.Info("SeasonResetOverlayScreen installed");
        }

        /// <summary>
        /// When already active, the router is not asked again, so a reopen with a new setter is
        /// announced directly through Rebuild.
        /// </summary>
        private static void Open_Postfix(SeasonEndRewardsSetter __instance)
        {
            if (_instance == null) return;
            _instance._setter = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else _instance.Rebuild(announce: true);
        }

        public void OnEnter() => Rebuild(announce: true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(announce: true);

        /// <summary>
        /// The signature changes when focus moves, when the item count changes, or when the setter
        /// is dropped.
        /// </summary>
        public string StateSignature()
            => _setter == null ? "SeasonRewards|dead" : $"SeasonRewards|{_nav.Index}|{_nav.Count}";

        public void Tick()
        {
            // Resetting _active means the next open activates the handler through the router again
            // rather than only rebuilding.
            if (_setter == null || !IsOverlayCurrent())
            {
                _active = false;
                _router.Deactivate(this);
                _setter = null;
                return;
            }
            // Navigation input is ignored while the game window lacks focus, but the liveness
            // check above still runs.
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        /// <summary>True while this setter's season-reset overlay is the OverlayManager's current overlay.</summary>
        private bool IsOverlayCurrent()
        {
            // Any exception while reading these fields counts as still current, so the handler
            // stays up rather than dropping.
            try
            {
                OverlayScreenGroup current = _setter?.screenOverlays?.seasonResetOverlay;
                if (current == null) return false;
                OverlayScreenGroup top = ManagerSingleton<OverlayManager>.instance?.currentOverlay;
                return top == current;
            }
            catch { return true; }
        }

        private void Rebuild(bool announce)
        {
            if (_setter == null) return;
            var actions = new List<Selectable>();
            var cont = Field<Button>("continueButton");
            // Continue is listed only when active in the hierarchy, so the list may be empty.
            if (cont != null && cont.gameObject.activeInHierarchy) actions.Add(cont);
            _nav.SetItems(actions);
            if (!announce) return;

            string title = OverlayTitle();
            if (!string.IsNullOrWhiteSpace(title))
            {
                _router.Speech.Say(title, interrupt: true);
                Log.Info($"SeasonResetOverlay: {title} ({actions.Count} buttons)");
            }
            // If a title was spoken, the focus announcement queues behind it; if none was, it
            // interrupts. With no buttons, the screen name is spoken instead, interrupting only
            // when no title came before it.
            if (actions.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: string.IsNullOrWhiteSpace(title));
            else _router.Speech.Say(Name, string.IsNullOrWhiteSpace(title));
        }

        private string OverlayTitle()
        {
            var parts = new List<string>();
            // Blank parts are skipped and the rest trimmed, so parts "Season over" and " 3 " join
            // as "Season over, 3"; with no parts the title is null.
            Add(LocLine("otherLoc"));
            Add(LocLine("titleLoc"));
            Add(RewardOverlayScreen.TmpText(Field<Component>("leagueNamePlate")));
            Add(LocLine("seasonRankNewTrophyCount"));
            Add(LocLine("ladderLoc"));
            Add(RewardOverlayScreen.SummarizeRewards(Field<Transform>("rewardHolder")));
            return parts.Count > 0 ? string.Join(", ", parts) : null;
            void Add(string s) { if (!string.IsNullOrWhiteSpace(s)) parts.Add(s.Trim()); }
        }

        private string LocLine(string field)
        {
            var loc = Field<LocText>(field);
            // Text on an inactive object is treated as absent, so hidden labels are not read.
            return loc != null && loc.gameObject.activeInHierarchy ? loc.CurrentText : null;
        }

        private T Field<T>(string name) where T : class
        {
            if (_setter == null) return null;
            if (!_fields.TryGetValue(name, out FieldInfo fi))
            {
                fi = AccessTools.Field(typeof(SeasonEndRewardsSetter), name);
                _fields[name] = fi;
                if (fi == null) Log.Warn($"SeasonResetOverlayScreen: field '{name}' not found");
            }
            // A value that is not a T comes back as null, like a missing field.
            return fi?.GetValue(_setter) as T;
        }
    }
}

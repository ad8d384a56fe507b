/*
 * Gives keyboard and speech navigation to the HUBExpansionChallengeScreenController screen by
 * sorting its buttons into GridNavigator groups that the user moves between. Harmony postfixes on
 * the controller's activate and deactivate methods push this navigator onto the ScreenManager
 * stack and remove it again, reaching it through one static instance. Activate and Focus rebuild
 * the groups from fields the screen, the top bar, the quest panels and the tier scroller expose or
 * hide, then pick a start group and announce. Enter saves the layout so that Focus can return to
 * the old item when nothing changed. Each time Reset runs, it compares a state signature to decide
 * on a rebuild and routes Tab and arrow keys between groups. While FtueState reports a running
 * FTUE, the groups shrink to the single focused element, and announcements wait in a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Accessibility;
using Accessibility.MessageReader;
using CardDatabase.DataAccess;
using EnhancedUI.EnhancedScroller;
using HarmonyLib;
using Localization2;
using SharedLogicUtils.source.DataTypes;
using TMPro;
using TPCI.Coroutines;
using TPCI.Localization;
using TPCI.Rainier.BattlePass;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2 {
    /// <summary>
    /// Implements INamedTarget so that the ScreenManager can hold it on its stack. The Harmony
    /// postfixes are static and can reach the navigator only through the static instance field.
    /// </summary>
    internal sealed class ExpansionChallengeNavigator :  INamedTarget {
        
        /// <summary>
        /// Set by the constructor, so the most recently constructed navigator is the one the static
        /// postfixes drive. Both postfixes do nothing while it is null.
        /// </summary>
        private static ExpansionChallengeNavigator instance;
        
        private readonly  ScreenManager screens;
        
        /// <summary>
        /// Groups in Tab order. Rebuild and FollowFtueFocus clear this list and create new
        /// GridNavigator objects, so no group survives a rebuild.
        /// </summary>
        private readonly System.Collections.Generic.List<GridNavigator> groups = new System.Collections.Generic.List<GridNavigator>();
        
        /// <summary>
        /// The controller passed to the last activate postfix. Deactivate_Postfix sets it to null,
        /// and Reset then drops this navigator from the stack.
        /// </summary>
        private HUBExpansionChallengeScreenController screen;
        
        /// <summary>
        /// Index into groups, or -1 when no group is chosen. Focus and RebuildKeepingGroup bring it
        /// back into range before they use it.
        /// </summary>
        private int groupIndex = -1;
        
        /// <summary>
        /// Keeps the navigator from being pushed twice when the activate method runs again while
        /// the screen is already up.
        /// </summary>
        private bool isOpen;
        
        /// <summary>
        /// Set after the first full summary is spoken. No method of this class clears it, so later
        /// announcements read only the current item.
        /// </summary>
        private bool announced;
        
        /// <summary>
        /// The layout signature captured by Enter. Focus compares it with the current signature to
        /// choose between announcing and restoring the old item.
        /// </summary>
        private string savedLayout = string.Empty;
        
        /// <summary>
        /// The item index captured by Enter, or -1 when no group was selected.
        /// </summary>
        private int savedItemIndex = -1;
        
        /// <summary>
        /// The last state signature seen. Reset rebuilds the groups when the current signature
        /// differs from it.
        /// </summary>
        private string lastState = string.Empty;
        
        /// <summary>
        /// The FTUE element that the single group currently holds, so repeated change events for
        /// the same element are ignored.
        /// </summary>
        private UnityEngine.UI.Selectable ftueFocus;
        
        private bool focusHooked;
        
        /// <summary>
        /// The running FTUE wait coroutine, kept so that a new wait, Enter or FollowFtueFocus can
        /// stop it first.
        /// </summary>
        private UnityEngine.Coroutine ftueWait;
        
        /// <summary>
        /// Position of the quest group from the last Rebuild, or -1 when there is none.
        /// GetStartGroup prefers it over every other group.
        /// </summary>
        private int questGroupIndex = -1;
        
        /// <summary>
        /// Position of the first group added after the landmarks, or -1 when there is none.
        /// GetStartGroup uses it when no quest group exists.
        /// </summary>
        private int defaultGroupIndex = -1;
        
        public  ExpansionChallengeNavigator( ScreenManager screenManager) {
            // Storing the instance in the static field is what lets the Harmony postfixes reach
            // it.
            this.screens = screenManager;
            ExpansionChallengeNavigator.instance = this;
        }
        
        public string Name {
            // Returns the same StringTable.Br() text that opens the screen summary and names the
            // group of other buttons.
            get {
                return StringTable.Br();
            }
        }
        
        /// <summary>
        /// Builds the single navigator and patches the controller. Install must run before the
        /// screen first activates, or the postfixes find no instance.
        /// </summary>
        public static void  Install( HarmonyLib.Harmony harmony,  ScreenManager screenManager) {
            _ = new ExpansionChallengeNavigator( screenManager);
            System.Reflection.MethodInfo activateMethod = HarmonyLib.AccessTools.Method( typeof( HUBExpansionChallengeScreenController), StringTable.dh());
            // A null lookup means the controller has no method by that name. In that case an error
            // is logged and nothing is patched, not even deactivation.
            if ((activateMethod == null)) {
                FileLogger.LogError( StringTable.lc());
                return;
            }
            // Harmony calls Activate_Postfix after the original method and passes the patched
            // controller in as __instance.
            harmony.Patch( activateMethod, postfix: new HarmonyLib.HarmonyMethod( HarmonyLib.AccessTools.Method( typeof( ExpansionChallengeNavigator), StringTable.IA())));
            System.Reflection.MethodInfo deactivateMethod = HarmonyLib.AccessTools.Method( typeof( HUBExpansionChallengeScreenController), StringTable.Jy());
            // Deactivation is patched only when the method is found, and a missing method is not
            // logged as an error.
            if ((deactivateMethod != null)) {
                harmony.Patch( deactivateMethod, postfix: new HarmonyLib.HarmonyMethod( HarmonyLib.AccessTools.Method( typeof( ExpansionChallengeNavigator), StringTable.Dq())));
            }
            FileLogger.Log( StringTable.lD());
        }
        
        /// <summary>
        /// Runs after every activation. The screen field always follows the latest controller, even
        /// while the navigator is open, but the push happens only once per open period.
        /// </summary>
        private static void  Activate_Postfix( HUBExpansionChallengeScreenController __instance) {
            if ((ExpansionChallengeNavigator.instance == null)) {
                return;
            }
            ExpansionChallengeNavigator.instance.screen = __instance;
            if (!ExpansionChallengeNavigator.instance.isOpen) {
                ExpansionChallengeNavigator.instance.isOpen = true;
                ExpansionChallengeNavigator.instance.screens.Push( ExpansionChallengeNavigator.instance);
            }
        }
        
        private static void  Deactivate_Postfix( HUBExpansionChallengeScreenController __instance) {
            // Deactivation of any controller other than the bound one is ignored, and so is a
            // repeat call after the navigator has already closed.
            if (((ExpansionChallengeNavigator.instance == null) 
                        || ( ExpansionChallengeNavigator.instance.screen != __instance))) {
                return;
            }
            if (!ExpansionChallengeNavigator.instance.isOpen) {
                return;
            }
            ExpansionChallengeNavigator.instance.isOpen = false;
            ExpansionChallengeNavigator.instance.screens.Remove( ExpansionChallengeNavigator.instance);
            ExpansionChallengeNavigator.instance.screen = null;
        }
        
        /// <summary>
        /// Called when the navigator takes the top of the stack. The focus-change hook is installed
        /// before anything else so that later FTUE focus moves are followed.
        /// </summary>
        public void  Activate() {
            this.HookFocusChanges();
            // While the FTUE runs and its focused element is live, that element replaces the whole
            // layout and the full rebuild is skipped.
            if (FtueState.FtueIsRunning) {
                UnityEngine.UI.Selectable focusedElement = FtueState.FocusedElement;
                if (((focusedElement != null) 
                            && focusedElement.isActiveAndEnabled)) {
                    this.FollowFtueFocus();
                    return;
                }
            }
            // With no usable buttons there are no groups, and neither focus nor speech happens.
            this.Rebuild();
            if ((this.groups.Count == 0)) {
                return;
            }
            // Activate always starts from GetStartGroup, unlike Focus, which keeps the previous
            // group when it is still valid.
            this.groupIndex = this.GetStartGroup();
            this.groups[this.groupIndex].MoveHorizontal( false, true);
            // While the FTUE runs, the announcement is left to WaitForFtueRoutine instead of being
            // spoken now.
            if (FtueState.FtueIsRunning) {
                this.WaitForFtue();
                return;
            }
            this.Announce();
        }
        
        /// <summary>
        /// Called when the navigator returns to the top of the stack. It rebuilds the groups, then
        /// either announces or restores the item that Enter saved.
        /// </summary>
        public void  Focus() {
            if (FtueState.FtueIsRunning) {
                UnityEngine.UI.Selectable focusedElement = FtueState.FocusedElement;
                if (((focusedElement != null) 
                            && focusedElement.isActiveAndEnabled)) {
                    this.FollowFtueFocus();
                    return;
                }
            }
            this.Rebuild();
            if ((this.groups.Count == 0)) {
                return;
            }
            // The previous group is kept only when the rebuild left it in range. For example,
            // groupIndex 2 with only two groups now falls back to GetStartGroup.
            if (((this.groupIndex < 0) 
                        || (this.groupIndex >= this.groups.Count))) {
                this.groupIndex = this.GetStartGroup();
            }
            this.groups[this.groupIndex].MoveHorizontal( false, true);
            if (FtueState.FtueIsRunning) {
                this.WaitForFtue();
                return;
            }
            // Any change in group sizes counts as a new layout. For example, the counts 1, 3 and 5
            // saved by Enter against 1, 2 and 5 now lead to a fresh announcement instead of a
            // restore.
            if ((this.GetLayoutSignature() != this.savedLayout)) {
                this.Announce();
                return;
            }
            this.RestoreFocus();
        }
        
        // Remembers the current group layout and item before the screen loses focus.
        public void  Enter() {
            this.StopFtueWait();
            this.savedLayout = this.GetLayoutSignature();
            // Records -1 when groupIndex does not point into groups, which makes RestoreFocus fall
            // back to MoveVertical.
            this.savedItemIndex = (((this.groups.Count > 0) 
                        && ((this.groupIndex >= 0) 
                        && (this.groupIndex < this.groups.Count)))
                        ? this.groups[this.groupIndex].Index
                        : -1);
        }
        
        /// <summary>
        /// Expects groupIndex to be valid; Focus only calls this after confirming that groups is
        /// not empty.
        /// </summary>
        private void  RestoreFocus() {
            GridNavigator group = this.groups[this.groupIndex];
            // The saved index is reused only if the current group still has that many items. For
            // example, a saved 4 with a current count of 3 falls back to MoveVertical.
            if (((this.savedItemIndex >= 0) 
                        && (this.savedItemIndex < group.Count))) {
                group.SelectItemAt( this.savedItemIndex, false, true);
                return;
            }
            group.MoveVertical( false, true);
        }
        
        // Re-announces the screen summary and the current item.
        public void  Exit() {
            // Exit also indexes groups with groupIndex unchecked, so it relies on a group having
            // been selected.
            if ((this.groups.Count == 0)) {
                return;
            }
            this.screens.Speech.A( this.GetScreenSummary(), true);
            this.groups[this.groupIndex].MoveVertical( true, false);
        }
        
        /// <summary>
        /// Packs the group index, the item index and the state signature into one formatted string.
        /// When no screen is bound, a fixed string is returned instead.
        /// </summary>
        public string GetDescription() {
            if ((this.screen == null)) {
                return StringTable.ld();
            }
            int itemIndex = ((this.groups.Count > 0) 
                        && (this.groupIndex >= 0))
                        ? this.groups[this.groupIndex].Index
                        : -1;
            return string.Format( StringTable.lE(), this.groupIndex, itemIndex, this.GetStateSignature());
        }
        
        // Rebuilds on state changes, then routes Tab / Shift+Tab and arrow keys between groups.
        public void  Reset() {
            // Once deactivation has cleared the screen, the next Reset closes the navigator and
            // removes it from the stack.
            if ((this.screen == null)) {
                this.isOpen = false;
                this.screens.Remove( this);
                return;
            }
            // While the application window lacks focus, neither change detection nor key handling
            // runs.
            if (!UnityEngine.Application.isFocused) {
                return;
            }
            // Skipped while the FTUE runs, so the single group that FollowFtueFocus built is not
            // replaced by a full rebuild.
            if (!FtueState.FtueIsRunning) {
                string state = this.GetStateSignature();
                if ((state != this.lastState)) {
                    this.lastState = state;
                    // Returning after a rebuild means that keys pressed during this same call are
                    // not handled.
                    this.RebuildKeepingGroup();
                    return;
                }
            }
            if ((this.groups.Count == 0)) {
                return;
            }
            GridNavigator group = this.groups[this.groupIndex];
            if (UnityEngine.Input.GetKeyDown( UnityEngine.KeyCode.Tab)) {
                bool shiftHeld = (UnityEngine.Input.GetKey( UnityEngine.KeyCode.LeftShift) 
                            || UnityEngine.Input.GetKey( UnityEngine.KeyCode.RightShift));
                // With a single group, Tab does nothing here, since AddGroup turns off the groups'
                // own Tab handling.
                if ((this.groups.Count > 1)) {
                    // Adding the count before the modulo keeps the result non-negative. For
                    // example, with three groups, Shift+Tab from 0 gives (0 - 1 + 3) % 3 = 2, and
                    // Tab from 2 gives (2 + 1 + 3) % 3 = 0.
                    this.groupIndex = ((((this.groupIndex + (shiftHeld ? -1 : 1)) 
                                    + this.groups.Count) 
                                    % this.groups.Count));
                    this.groups[this.groupIndex].MoveHorizontal( true, true);
                }
                return;
            }
            // Up moves to the previous group only from the current group's top row, and never
            // wraps past the first group.
            if ((UnityEngine.Input.GetKeyDown( UnityEngine.KeyCode.UpArrow) 
                        && ((this.groupIndex > 0) 
                        && group.IsAtTopRow))) {
                // The column is read before groupIndex changes, so the new group is entered at the
                // same column.
                int column = group.CurrentColumn;
                this.groupIndex = (this.groupIndex - 1);
                this.groups[this.groupIndex].MoveToColumn( column, true, true);
                return;
            }
            // Down moves to the next group only from the bottom row of the current group, and
            // never wraps past the last group.
            if ((UnityEngine.Input.GetKeyDown( UnityEngine.KeyCode.DownArrow) 
                        && ((this.groupIndex < (this.groups.Count - 1)) 
                        && group.IsAtBottomRow))) {
                int column = group.CurrentColumn;
                this.groupIndex = (this.groupIndex + 1);
                this.groups[this.groupIndex].MoveToRow( column, true, true);
                return;
            }
            // When no group switch happened, the call passes on to the current group's
            // ResetPosition.
            group.ResetPosition();
        }
        
        // Announces the screen summary the first time, afterwards only the current item.
        private void  Announce() {
            // Also guards groupIndex, which is only set once groups has items.
            if ((this.groups.Count == 0)) {
                return;
            }
            if (!this.announced) {
                // The summary is spoken first, then the current item is read without interrupting
                // it, which is why the second call passes false.
                this.screens.Speech.A( this.GetScreenSummary(), true);
                this.groups[this.groupIndex].MoveHorizontal( true, false);
                this.announced = true;
                return;
            }
            // Every announcement after the first reads only the current item.
            this.groups[this.groupIndex].MoveVertical( true, true);
        }
        
        // Summarizes the group sizes for change detection.
        private string GetLayoutSignature() {
            // The counts are joined by the StringTable separator. For example, groups of 4, 3 and
            // 10 items give the three counts in that order, so both a changed count and a changed
            // group count alter the signature.
            return string.Join( StringTable.hQ(), this.groups.Select( group => group.Count));
        }
        
        // Rebuilds the groups: top bar landmarks, other buttons, quests, then collect-all and tier rewards.
        private void  Rebuild() {
            // The indexes are cleared first so that a group missing from this rebuild cannot leave
            // a stale position behind.
            this.groups.Clear();
            this.questGroupIndex = -1;
            this.defaultGroupIndex = -1;
            if ((this.screen == null)) {
                // Even with no screen, lastState is refreshed so that Reset does not rebuild again
                // on its next call.
                this.lastState = this.GetStateSignature();
                return;
            }
            System.Collections.Generic.HashSet<UnityEngine.UI.Selectable> groupedSelectables = new System.Collections.Generic.HashSet<UnityEngine.UI.Selectable>();
            System.Collections.Generic.List<UnityEngine.UI.Selectable> landmarks = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            // The top bar is looked up across the scene, not under the screen, because its
            // controller sits outside the challenge screen's hierarchy.
            HUBTopController_L hubTopController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if ((hubTopController != null)) {
                System.Collections.Generic.List<PersistentNavButtonGroup> persistentNavButtonGroups = ExpansionChallengeNavigator.GetField<System.Collections.Generic.List<PersistentNavButtonGroup>>( hubTopController, StringTable.aS());
                if ((persistentNavButtonGroups != null)) {
                    // Null entries and buttons that are inactive, disabled or not interactable are
                    // skipped, so only usable top-bar buttons become landmarks.
                    foreach ( PersistentNavButtonGroup group in persistentNavButtonGroups) {
                        UnityEngine.UI.Button persistentNavButton = ((group != null) 
                                    ? ExpansionChallengeNavigator.GetField<UnityEngine.UI.Button>( group, StringTable.Kg())
                                    : null);
                        if (((persistentNavButton != null) 
                                    && (persistentNavButton.isActiveAndEnabled && persistentNavButton.IsInteractable()))) {
                            landmarks.Add( persistentNavButton);
                        }
                    }
                }
                // This field holds a Transform, and the Button is taken from its GameObject.
                UnityEngine.Transform managerToggleTransform = ExpansionChallengeNavigator.GetField<UnityEngine.Transform>( hubTopController, StringTable.KH());
                UnityEngine.UI.Button managerToggle = ((managerToggleTransform != null) 
                            ? managerToggleTransform.GetComponent<UnityEngine.UI.Button>()
                            : null);
                if (((managerToggle != null) 
                            && (managerToggle.isActiveAndEnabled && managerToggle.IsInteractable()))) {
                    landmarks.Add( managerToggle);
                }
            }
            if ((landmarks.Count > 0)) {
                // Landmarks are sorted by on-screen position and marked as grouped so that
                // GetOtherButtons does not list them a second time.
                List<UnityEngine.UI.Selectable> orderedRegularLandmarkList = landmarks.OrderBy( selectable => ExpansionChallengeNavigator.GetScreenOrder( selectable.transform)).ToList();
                foreach ( UnityEngine.UI.Selectable selectable in orderedRegularLandmarkList) {
                    _ = groupedSelectables.Add( selectable);
                }
                this.AddGroup( orderedRegularLandmarkList, new GridNavigator.LabelResolver( SelectableLabelResolver.GetNavGroupLabel), null);
            }
            // Quest and tier buttons are gathered and marked as grouped before the others are
            // collected, so GetOtherButtons leaves them out even though their groups are added
            // later.
            List<UnityEngine.UI.Selectable> questItems = this.GetQuestButtons();
            foreach ( UnityEngine.UI.Selectable questItem in questItems) {
                _ = groupedSelectables.Add( questItem);
            }
            UnityEngine.UI.Button collectAll = this.GetCollectAllButton();
            List<UnityEngine.UI.Selectable> tierRewards = this.GetTierButtons();
            foreach ( UnityEngine.UI.Selectable tierReward in tierRewards) {
                _ = groupedSelectables.Add( tierReward);
            }
            List<UnityEngine.UI.Selectable> others = this.GetOtherButtons( groupedSelectables, collectAll);
            if ((others.Count > 0)) {
                foreach ( UnityEngine.UI.Selectable other in others) {
                    _ = groupedSelectables.Add( other);
                }
                this.AddGroup( others, new GridNavigator.LabelResolver( this.DescribeOther), StringTable.Br());
                // defaultGroupIndex ends up at the first group added after the landmarks,
                // whichever of others, quests or tiers that is. For example, with landmarks and
                // quests only, the groups are [landmarks, quests] and both indexes are 1.
                if ((this.defaultGroupIndex < 0)) {
                    this.defaultGroupIndex = (this.groups.Count - 1);
                }
            }
            if ((questItems.Count > 0)) {
                this.AddGroup( questItems, new GridNavigator.LabelResolver( this.DescribeQuest), StringTable.le());
                this.questGroupIndex = (this.groups.Count - 1);
                if ((this.defaultGroupIndex < 0)) {
                    this.defaultGroupIndex = (this.groups.Count - 1);
                }
            }
            List<UnityEngine.UI.Selectable> tierGroup = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            // The collect-all button is checked for being active and enabled but not for being
            // interactable, and it is always placed ahead of the tier rewards.
            if (((collectAll != null) 
                        && collectAll.isActiveAndEnabled)) {
                tierGroup.Add( collectAll);
            }
            tierGroup.AddRange( tierRewards);
            if ((tierGroup.Count > 0)) {
                this.AddGroup( tierGroup, new GridNavigator.LabelResolver( this.DescribeTier), StringTable.lF());
                if ((this.defaultGroupIndex < 0)) {
                    this.defaultGroupIndex = (this.groups.Count - 1);
                }
            }
            // Storing the signature of the state just built keeps Reset from treating it as a
            // change.
            this.lastState = this.GetStateSignature();
        }
        
        // While the tutorial runs, the only group holds the tutorial's focused element.
        private void  FollowFtueFocus() {
            // Any pending FTUE announcement is stopped, because the layout it would read is about
            // to be replaced.
            this.StopFtueWait();
            this.groups.Clear();
            this.groupIndex = -1;
            this.questGroupIndex = -1;
            this.defaultGroupIndex = -1;
            // The signature is cleared so that, once the tutorial ends, Reset rebuilds the full
            // groups.
            this.lastState = string.Empty;
            UnityEngine.UI.Selectable focusedElement = FtueState.FocusedElement;
            this.ftueFocus = focusedElement;
            // When the element is null or inactive, groups stays empty and groupIndex stays -1.
            if (((focusedElement == null) 
                        || !focusedElement.isActiveAndEnabled)) {
                return;
            }
            // A single-item group without a label resolver or a name; the element then describes
            // itself through GridNavigator.
            this.AddGroup( new System.Collections.Generic.List<UnityEngine.UI.Selectable>{
                        focusedElement}, null);
            this.groupIndex = 0;
            // A Toggle element puts the group in RadioToggleMode, and any other selectable leaves
            // it off.
            this.groups[0].RadioToggleMode = (focusedElement is UnityEngine.UI.Toggle);
            this.groups[0].MoveHorizontal( true, true);
        }
        
        // Chooses the starting group after a refresh: the quests, else the first content group, else the first group.
        private int GetStartGroup() {
            // Both stored indexes are range-checked, so they are safe even if groups was changed
            // after Rebuild set them.
            if (((this.questGroupIndex >= 0) 
                        && (this.questGroupIndex < this.groups.Count))) {
                return this.questGroupIndex;
            }
            if (((this.defaultGroupIndex >= 0) 
                        && (this.defaultGroupIndex < this.groups.Count))) {
                return this.defaultGroupIndex;
            }
            return 0;
        }
        
        // Summarizes the user-visible battle pass state for change detection.
        private string GetStateSignature() {
            if ((this.screen == null)) {
                return StringTable.K();
            }
            int rank = -1;
            int redeemed = -1;
            int tierCells = 0;
            bool collectAllActive = false;
            // Each read sits in its own try, so one failure leaves only its own part at the
            // default: -1 for ranks, 0 cells, false for collect-all.
            try {
                rank = ( (this.screen.serverData != null) 
                            ? this.screen.serverData.highestUnlockedRank
                            : -1);
            } catch {
            }
            try {
                // A null highestRedeemedRank gives -1. Otherwise the highest claimed tier is
                // derived from it by ExpansionChallengeExtensions.
                redeemed = this.screen.serverData?.highestRedeemedRank != null
                    ? ExpansionChallengeExtensions.GetHighestClaimedRewardsTier(this.screen.serverData.highestRedeemedRank)
                    : -1;
            } catch {
            }
            try {
                EnhancedScroller tierScroller = this.screen.tiers?.Scroller;
                if ((tierScroller != null)) {
                    // The number of live cell views changes as the scroller shows different tiers,
                    // so scrolling alone can trigger a rebuild.
                    tierCells = tierScroller.ActiveCellViews.Count;
                }
            } catch {
            }
            try {
                UnityEngine.UI.Button collectAllButton = this.GetCollectAllButton();
                collectAllActive = ((collectAllButton != null) 
                            && collectAllButton.isActiveAndEnabled);
            } catch {
            }
            string quests = string.Empty;
            try {
                // Adds one marker per quest panel, chosen in this order: the KQ marker for a
                // missing or inactive panel, bS when the lf object is active, br when the lG
                // object is active, and bw otherwise.
                foreach ( DailyQuestPanelParts parts in this.GetQuestPanels()) {
                    quests = (quests + ( ((parts != null) 
                                    && parts.gameObject.activeInHierarchy)
                                    ? ( ExpansionChallengeNavigator.IsActiveObject( parts, StringTable.lf())
                                        ? StringTable.bS()
                                        : ( ExpansionChallengeNavigator.IsActiveObject( parts, StringTable.lG())
                                            ? StringTable.br()
                                            : StringTable.bw()))
                                    : StringTable.KQ()));
                }
            } catch {
            }
            // All five parts go into one string, so a change in any of them makes Reset rebuild.
            return string.Format( StringTable.lg(), quests, rank, redeemed, tierCells, collectAllActive);
        }
        
        // Rebuilds the groups and stays in the group the user was on.
        private void  RebuildKeepingGroup() {
            // The old index is saved before Rebuild, because Rebuild may add or drop groups.
            int oldIndex = this.groupIndex;
            this.Rebuild();
            if ((this.groups.Count == 0)) {
                this.groupIndex = -1;
                return;
            }
            // A valid old index is clamped to the new range, and -1 falls back to GetStartGroup.
            // For example, old index 3 with only two groups left becomes 1.
            this.groupIndex = UnityEngine.Mathf.Clamp( ( (oldIndex < 0) 
                            ? this.GetStartGroup()
                            : oldIndex), 0, (this.groups.Count - 1));
            // Passes false so the rebuild refocuses without interrupting, and the speech flag lets
            // the current item be read again.
            this.groups[this.groupIndex].MoveVertical( false, true);
        }
        
        /// <summary>
        /// Returns the quest panels held in three named fields of the quests controller, in a fixed
        /// order. Null fields are skipped, so the list holds between zero and three panels.
        /// </summary>
        private System.Collections.Generic.List<DailyQuestPanelParts> GetQuestPanels() {
            System.Collections.Generic.List<DailyQuestPanelParts> panels = new System.Collections.Generic.List<DailyQuestPanelParts>();
            DailyQuestsController controller = ((this.screen != null) 
                        ? this.screen.quests
                        : null);
            if ((controller == null)) {
                return panels;
            }
            string[] fieldNames = new string[] {
                    StringTable.lH(),
                    StringTable.lh(),
                    StringTable.lI()};
            foreach ( string fieldName in fieldNames) {
                DailyQuestPanelParts parts = ExpansionChallengeNavigator.GetField<DailyQuestPanelParts>( controller, fieldName);
                if ((parts != null)) {
                    panels.Add( parts);
                }
            }
            return panels;
        }
        
        // Collects the active quest rows' buttons.
        private System.Collections.Generic.List<UnityEngine.UI.Selectable> GetQuestButtons() {
            System.Collections.Generic.List<UnityEngine.UI.Selectable> buttons = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            foreach ( DailyQuestPanelParts parts in this.GetQuestPanels()) {
                if (((parts == null) 
                            || !parts.gameObject.activeInHierarchy)) {
                    continue;
                }
                // At most one button per active panel is taken, from the panel's li field, and
                // only if it is active and enabled.
                UnityEngine.UI.Button button = ExpansionChallengeNavigator.GetField<UnityEngine.UI.Button>( parts, StringTable.li());
                if (((button != null) 
                            && button.isActiveAndEnabled)) {
                    buttons.Add( button);
                }
            }
            return buttons;
        }
        
        // The active button inside the tiers controller's reward panel.
        private UnityEngine.UI.Button GetCollectAllButton() {
            ExpansionChallengeTiersController tiers = ((this.screen != null) 
                        ? this.screen.tiers
                        : null);
            if ((tiers == null)) {
                return null;
            }
            // Returns null when there is no tiers controller or the reward panel field is missing
            // or empty.
            UnityEngine.GameObject rewardPanel = ExpansionChallengeNavigator.GetField<UnityEngine.GameObject>( tiers, StringTable.lJ());
            if ((rewardPanel == null)) {
                return null;
            }
            // Passing false leaves out inactive objects. The first Button found on the panel
            // itself or below it is treated as the collect-all button.
            return rewardPanel.GetComponentInChildren<UnityEngine.UI.Button>(false);
        }
        
        // The reward buttons of every tier cell the scroller currently shows.
        private System.Collections.Generic.List<UnityEngine.UI.Selectable> GetTierButtons() {
            System.Collections.Generic.List<UnityEngine.UI.Selectable> buttons = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            // Returns an empty list when either the tiers controller or its scroller is missing.
            EnhancedScroller scroller = ((this.screen != null) 
                        && (this.screen.tiers != null))
                        ? this.screen.tiers.Scroller
                        : null;
            if ((scroller == null)) {
                return buttons;
            }
            // Only indexes below Count are read, because the SmallList backing array can be longer
            // than the number of live cells.
            EnhancedUI.SmallList<EnhancedScrollerCellView> activeCells = scroller.ActiveCellViews;
            for ( int i = 0; (i < activeCells.Count); i++) {
                // Cells of any other view type, and tier views without a reward controller, are
                // skipped.
                if ((activeCells.data[i] is ExpansionChallengeTierView view) 
                            && (view.tierRewardController != null)) {
                    UnityEngine.UI.Button button = view.tierRewardController.RewardButton;
                    if (((button != null) 
                                && button.isActiveAndEnabled)) {
                        buttons.Add( button);
                    }
                }
            }
            // The scroller's cell order is replaced by screen position, so navigation follows what
            // is seen.
            return buttons.OrderBy( selectable => ExpansionChallengeNavigator.GetScreenOrder( selectable.transform)).ToList();
        }
        
        // Collects the remaining interactive buttons outside the tier list, the quest rows and the progress bar.
        private System.Collections.Generic.List<UnityEngine.UI.Selectable> GetOtherButtons( System.Collections.Generic.HashSet<UnityEngine.UI.Selectable> groupedSelectables,  UnityEngine.UI.Button collectAll) {
            System.Collections.Generic.List<UnityEngine.UI.Selectable> others = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            if ((this.screen == null)) {
                return others;
            }
            // Buttons under the tier scroller are excluded wholesale, including ones that
            // GetTierButtons did not pick up, such as inactive rewards.
            Transform tierArea = (((this.screen.tiers != null) 
                        && (this.screen.tiers.Scroller != null))
                        ? this.screen.tiers.Scroller.transform
                        : null);
            // Quest panels are collected here as transforms so that anything nested in a quest row
            // is excluded, not only its claim button.
            System.Collections.Generic.List<UnityEngine.Transform> questPanelTransforms = this.GetQuestPanels().Where( parts => parts != null).Select( parts => parts.transform).ToList();
            UnityEngine.RectTransform progressBar = ((this.screen.exp != null) 
                        ? this.screen.exp.progressBar
                        : null);
            UnityEngine.UI.Button[] buttons = this.screen.GetComponentsInChildren<UnityEngine.UI.Button>(false);
            for ( int n = 0; (n < buttons.Length); n++) {
                UnityEngine.UI.Button button = buttons[n];
                // Inactive, disabled and non-interactable buttons are skipped, as are buttons
                // already placed in a group.
                if (((((button == null) 
                            || !button.isActiveAndEnabled) 
                            || !button.IsInteractable()) 
                            || groupedSelectables.Contains( button))) {
                    continue;
                }
                // The collect-all button belongs to the tier group, so it is excluded here even
                // when it is not inside the scroller.
                if (((button == collectAll) 
                            || ((tierArea != null) 
                            && button.transform.IsChildOf( tierArea)))) {
                    continue;
                }
                // The progress-bar test runs the other way round: a button is dropped when the
                // progress bar sits inside it, not when the button sits inside the progress bar.
                if (( questPanelTransforms.Any( panelTransform => button.transform.IsChildOf( panelTransform)) 
                            || ((progressBar != null) 
                            && progressBar.IsChildOf( button.transform)))) {
                    continue;
                }
                others.Add( button);
            }
            // Sorted by screen position like the other groups, so the group reads from top-left to
            // bottom-right.
            return others.OrderBy( selectable => ExpansionChallengeNavigator.GetScreenOrder( selectable.transform)).ToList();
        }
        
        // Announcement composed from the screen title, expansion name, time left, rank and experience.
        private string GetScreenSummary() {
            // The summary always opens with the same text as Name, even when every later part is
            // missing.
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>{
                    StringTable.Br()};
            if ((this.screen != null)) {
                try {
                    IBattlePassData battlePassData = ( (this.screen.builder != null) 
                                ? this.screen.builder.LoadedBattlePassData
                                : null);
                    string expansionName = (( battlePassData != null) 
                                ? ExpansionChallengeNavigator.Localize( (StringTable.e() + (battlePassData.ExpansionId ?? string.Empty).ToLowerInvariant()))
                                : null);
                    if (!string.IsNullOrWhiteSpace( expansionName)) {
                        parts.Add( expansionName);
                    }
                } catch {
                }
                try {
                    object timeLeftHolder = ((this.screen.header != null) 
                                ? this.screen.header.timeLeft
                                : null);
                    // Reads the hr field of the header's timeLeft object. A missing header or
                    // field gives an empty reading, and the part is left out.
                    string timeLeft = ExpansionChallengeNavigator.ReadText( ExpansionChallengeNavigator.GetField<LocText>( timeLeftHolder, StringTable.hr()));
                    if (!string.IsNullOrWhiteSpace( timeLeft)) {
                        parts.Add( (StringTable.lj() + timeLeft));
                    }
                } catch {
                }
                try {
                    // Without the experience widget, the R fallback is used, and a blank value
                    // adds no rank part.
                    string rank = ( (this.screen.exp != null) 
                                ? ExpansionChallengeNavigator.ReadText( this.screen.exp.rankText)
                                : StringTable.R());
                    if (!string.IsNullOrWhiteSpace( rank)) {
                        parts.Add( (StringTable.lK() + rank));
                    }
                } catch {
                }
                try {
                    string exp = ( (this.screen.exp != null) 
                                ? ExpansionChallengeNavigator.ReadText( this.screen.exp.expText)
                                : StringTable.R());
                    if (!string.IsNullOrWhiteSpace( exp)) {
                        // The experience text has the EJ text replaced by the dc text, then gets
                        // the lk suffix that the quest reward text also uses.
                        parts.Add( (exp.Replace( StringTable.EJ(), StringTable.dc()) + StringTable.lk()));
                    }
                } catch {
                }
            }
            // Parts are joined with the d separator, the same one used for quest and tier
            // descriptions.
            return string.Join( StringTable.d(), parts);
        }
        
        // Buttons with readable text describe themselves; the others fall back to the screen summary.
        private string DescribeOther( UnityEngine.UI.Selectable selectable) {
            if (ExpansionChallengeNavigator.HasReadableText( selectable)) {
                return GridNavigator.DescribeSelectable( selectable);
            }
            // For a button without letters in its text, such as an icon or a "3/5" counter, the
            // whole screen summary is read, followed by the BP suffix.
            return (this.GetScreenSummary() + StringTable.BP());
        }
        
        // A quest row: title, description, rewards, claim state.
        private string DescribeQuest( UnityEngine.UI.Selectable selectable) {
            // GetComponentInParent also checks the selectable itself, so it finds the panel both
            // from the button and from any button nested in the row.
            DailyQuestPanelParts parts = selectable.GetComponentInParent<DailyQuestPanelParts>();
            if ((parts == null)) {
                return GridNavigator.DescribeSelectable( selectable);
            }
            System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
            string title = ExpansionChallengeNavigator.ReadText( ExpansionChallengeNavigator.GetField<LocText>( parts, StringTable.lL()));
            if (!string.IsNullOrWhiteSpace( title)) {
                items.Add( title);
            }
            string description = ExpansionChallengeNavigator.ReadText( ExpansionChallengeNavigator.GetField<LocText>( parts, StringTable.ll()));
            if (!string.IsNullOrWhiteSpace( description)) {
                // The description gets the same EJ-to-dc replacement as the experience text in the
                // summary.
                items.Add( description.Replace( StringTable.EJ(), StringTable.dc()));
            }
            string rewards = this.DescribeQuestRewards( parts);
            if (!string.IsNullOrWhiteSpace( rewards)) {
                items.Add( (StringTable.lM() + rewards));
            }
            string state = this.DescribeQuestState( parts);
            if (!string.IsNullOrWhiteSpace( state)) {
                items.Add( state);
            }
            // The lm text is used only when title, description, rewards and state are all blank.
            return ((items.Count > 0) 
                        ? string.Join( StringTable.d(), items)
                        : StringTable.lm());
        }
        
        // The reward text and the reward chip's item of a quest row.
        private string DescribeQuestRewards( DailyQuestPanelParts parts) {
            System.Collections.Generic.List<string> rewardTexts = new System.Collections.Generic.List<string>();
            // The reward text field is read first and, when present, gets the lk suffix, so it
            // comes before the chip item.
            string rewardText = ExpansionChallengeNavigator.ReadText( ExpansionChallengeNavigator.GetField<LocText>( parts, StringTable.lN()));
            if (!string.IsNullOrWhiteSpace( rewardText)) {
                rewardTexts.Add( (rewardText + StringTable.lk()));
            }
            UnityEngine.Component chip = ExpansionChallengeNavigator.GetField<UnityEngine.Component>( parts, StringTable.ln());
            if ((chip != null)) {
                // GetFieldValue is used here because GetField only returns classes, while ItemData
                // and the amount are read as values.
                object chipItemDataValue = ExpansionChallengeNavigator.GetFieldValue( chip, StringTable.lO());
                // A field of any other type leaves the default ItemData, and the NotSet check
                // below then skips the chip.
                ItemData chipItemData = ((chipItemDataValue is ItemData) 
                            ? (ItemData) chipItemDataValue
                            : default(ItemData));
                if ((chipItemData.itemType != ItemData.ItemType.NotSet)) {
                    object chipAmountValue = ExpansionChallengeNavigator.GetFieldValue( chip, StringTable.lo());
                    int chipAmount;
                    // A positive amount on the chip wins; otherwise the item's own amount is used,
                    // and a zero or negative one is read as 1. For example, a chip amount of 0
                    // with an item amount of 3 gives 3.
                    if (((chipAmountValue is int) 
                                && (((int) chipAmountValue) > 0))) {
                        chipAmount = (int) chipAmountValue;
                    } else {
                        chipAmount = ((chipItemData.amount <= 0) 
                                    ? 1
                                    : chipItemData.amount);
                    }
                    string chipText = ExpansionChallengeNavigator.DescribeItem( chipItemData);
                    if (!string.IsNullOrWhiteSpace( chipText)) {
                        // The count is only spoken above 1. For example, 3 of an item uses the k
                        // format, while a single item reads as its name alone.
                        rewardTexts.Add( (( chipAmount > 1) 
                                    ? string.Format( StringTable.k(), chipText, chipAmount)
                                    : chipText));
                    }
                }
            }
            // The reward text and the chip item are joined with the kg separator. With neither
            // present the result is empty, and DescribeQuest leaves rewards out.
            return string.Join( StringTable.kg(), rewardTexts);
        }
        
        // Claim state words for a quest row.
        private string DescribeQuestState( DailyQuestPanelParts parts) {
            // The checks run in a fixed order and the first active object wins, so the lG state
            // hides the lf and lR states.
            if (ExpansionChallengeNavigator.IsActiveObject( parts, StringTable.lG())) {
                string completeText = ExpansionChallengeNavigator.ReadText( ExpansionChallengeNavigator.GetField<LocText>( parts, StringTable.lP()));
                if (!string.IsNullOrWhiteSpace( completeText)) {
                    // When the lP text exists, it follows the lp prefix; otherwise the plain lQ
                    // word is used.
                    return (StringTable.lp() + completeText);
                }
                return StringTable.lQ();
            }
            if (ExpansionChallengeNavigator.IsActiveObject( parts, StringTable.lf())) {
                return StringTable.lq();
            }
            if (ExpansionChallengeNavigator.IsActiveObject( parts, StringTable.lR())) {
                return StringTable.lr();
            }
            return StringTable.R();
        }
        
        // A tier button: rank, rewards, claim state; or the collect-all button.
        private string DescribeTier( UnityEngine.UI.Selectable selectable) {
            // The collect-all button is looked up again on each call, so it is recognised even
            // after the reward panel has changed.
            if ((selectable == this.GetCollectAllButton())) {
                return StringTable.lS();
            }
            ExpansionChallengeTierView tierView = selectable.GetComponentInParent<ExpansionChallengeTierView>();
            if ((tierView == null)) {
                return GridNavigator.DescribeSelectable( selectable);
            }
            System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
            // The unlocked rank text is preferred, and the locked one is read only when the first
            // is blank.
            string rankText = ExpansionChallengeNavigator.ReadText( tierView.indexTxt_Unlocked);
            if (string.IsNullOrWhiteSpace( rankText)) {
                rankText = ExpansionChallengeNavigator.ReadText( tierView.indexTxt_Locked);
            }
            // Every tier description starts with a rank part; the lT text stands in when neither
            // rank text can be read.
            items.Add( (string.IsNullOrWhiteSpace( rankText)
                        ? StringTable.lT()
                        : (StringTable.ls() + rankText)));
            try {
                // Asks the tiers controller for the rewards of the single rank from tierView.rank
                // to tierView.rank. A missing controller passes null, and DescribeItems then
                // returns the R fallback.
                string rewardText = ExpansionChallengeNavigator.DescribeItems( ((this.screen != null) 
                                && (this.screen.tiers != null))
                                ? this.screen.tiers.GetRewards( tierView.rank, tierView.rank)
                                : null);
                if (!string.IsNullOrWhiteSpace( rewardText)) {
                    items.Add( rewardText);
                }
            } catch {
            }
            // The state part is always added, even when it comes back as the R fallback.
            items.Add( this.DescribeTierState( tierView.rank));
            return string.Join( StringTable.d(), items);
        }
        
        // Claim state words for a tier, driven by the highest unlocked and redeemed ranks.
        private string DescribeTierState( int rank) {
            try {
                ExpansionChallengeServerData serverData = ((this.screen != null) 
                            ? this.screen.serverData
                            : null);
                if ((serverData == null)) {
                    return StringTable.R();
                }
                // Redeemed is checked before unlocked. For example, with unlocked rank 7 and
                // claimed tier 4, rank 3 gives lQ, rank 6 gives lq, and rank 9 gives Lk.
                if ((serverData.highestRedeemedRank != null) 
                            && (ExpansionChallengeExtensions.GetHighestClaimedRewardsTier( serverData.highestRedeemedRank) >= rank)) {
                    return StringTable.lQ();
                }
                if ((serverData.highestUnlockedRank >= rank)) {
                    return StringTable.lq();
                }
                return StringTable.Lk();
            } catch {
                return StringTable.R();
            }
        }
        
        // Joins an item group with currency totals first.
        private static string DescribeItems( SharedLogicUtils.source.DataTypes.ItemData[] items) {
            if (((items == null) 
                        || (items.Length == 0))) {
                return StringTable.R();
            }
            int coins = 0;
            int pckPts = 0;
            int tournamentPts = 0;
            System.Collections.Generic.List<string> others = new System.Collections.Generic.List<string>();
            for ( int i = 0; (i < items.Length); i++) {
                SharedLogicUtils.source.DataTypes.ItemData item = items[i];
                // The three currencies are summed across all entries before speaking. For example,
                // Coins 50, a card and Coins 25 give one coin entry of 75, ahead of the card.
                switch (item.itemType) {
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Coins:
                    coins = (coins + item.amount);
                    break;
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.PckPts:
                    pckPts = (pckPts + item.amount);
                    break;
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.MarkOfCreation:
                    tournamentPts = (tournamentPts + item.amount);
                    break;
                default:
                    string text = ExpansionChallengeNavigator.DescribeItem( item);
                    if (!string.IsNullOrWhiteSpace( text)) {
                        // Other items keep their list order, and each gets its own count only when
                        // its amount exceeds 1.
                        others.Add( ((item.amount > 1)
                                        ? string.Format( StringTable.k(), text, item.amount)
                                        : text));
                    }
                    break;
                }
            }
            // Currency totals come first, in a fixed order (credits, pack points, tournament
            // points), and only when positive; the other items follow.
            System.Collections.Generic.List<string> lead = new System.Collections.Generic.List<string>();
            if ((coins > 0)) {
                lead.Add( string.Format( StringTable.t(), coins, ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.Credits)));
            }
            if ((pckPts > 0)) {
                lead.Add( string.Format( StringTable.t(), pckPts, ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.Pack)));
            }
            if ((tournamentPts > 0)) {
                lead.Add( string.Format( StringTable.t(), tournamentPts, ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.TournamentPoints)));
            }
            lead.AddRange( others);
            return string.Join( StringTable.d(), lead);
        }
        
        // One item: card name, currency name, the item's localized name, or a per-kind word.
        private static string DescribeItem( SharedLogicUtils.source.DataTypes.ItemData item) {
            // A card's display name comes from the card database. When the manager is missing, the
            // card is not found or the lookup throws, the item falls through to the type switch.
            if (((item.itemType == SharedLogicUtils.source.DataTypes.ItemData.ItemType.Card) 
                        && !string.IsNullOrEmpty( item.clientId))) {
                try {
                    CardDataRow cardRow = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase( item.clientId);
                    if ((cardRow != null)) {
                        return CardTextHelper.GetCardDisplayName( cardRow);
                    }
                } catch {
                }
            }
            switch (item.itemType) {
            case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Coins:
                return ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.Credits);
            case SharedLogicUtils.source.DataTypes.ItemData.ItemType.PckPts:
                return ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.Pack);
            case SharedLogicUtils.source.DataTypes.ItemData.ItemType.MarkOfCreation:
                return ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.TournamentPoints);
            // Scratch is named here but not summed in DescribeItems, so it is read once per entry
            // with its own amount.
            case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Scratch:
                return ShopLabelText.GetCurrencyName( SharedLogicUtils.source.DataTypes.CurrencyType.Scratch);
            default:
                // Localize returns null, never an empty string, for a missing or untranslated key,
                // so this null check is enough to reach the per-kind words.
                string text = ExpansionChallengeNavigator.Localize( item.contentLocId);
                if ((text != null)) {
                    return text;
                }
                switch (item.itemType) {
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.BoosterPack:
                    return StringTable.lt();
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.RandomBooster:
                    return StringTable.lU();
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.DirectPacks:
                    return StringTable.lu();
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.RandomCard:
                    return StringTable.lV();
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Cosmetic:
                    return StringTable.LX();
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.UniqueCosmetic:
                    return StringTable.lv();
                // Any type not listed, including NotSet, gets the lW word.
                default:
                    return StringTable.lW();
                }
            }
        }
        
        // Adds a navigable group and logs its contents.
        private void  AddGroup( System.Collections.Generic.List<UnityEngine.UI.Selectable> items, GridNavigator.LabelResolver labelResolver = null, string groupName = null) {
            // AllowTab is false because Reset handles Tab and Shift+Tab between groups.
            GridNavigator group = new GridNavigator( this.screens.Speech) {
                        AllowTab = false,
                        GroupName = groupName
                    };
            group.SetItems( items, labelResolver);
            // Each group's back action returns to the hub through HubMenuAccessibility.
            group.OnBack = new System.Action( ExpansionChallengeNavigator.ReturnToHub);
            this.groups.Add( group);
            // Only the first 20 names are logged, with the Mz text for null entries. For example,
            // a group of 25 logs 20 names and a remainder of 5 through the lw format.
            string summary = string.Join( StringTable.d(), items.Take( 20).Select( selectable => ((selectable != null) 
                        ? selectable.gameObject.name
                        : StringTable.Mz())));
            string more = ((items.Count > 20) ? string.Format( StringTable.lw(), (items.Count - 20)) : string.Empty);
            // The logged group number is the count after adding, so it is one-based.
            FileLogger.Log( string.Format( StringTable.lX(), this.groups.Count, (groupName ?? StringTable.KQ()), items.Count, summary, more));
        }
        
        // Whether the GameObject behind a reflected field is active.
        private static bool  IsActiveObject( object instance,  string fieldName) {
            // A field that is missing, null or not a GameObject counts as inactive.
            UnityEngine.GameObject fieldObject = ExpansionChallengeNavigator.GetField<UnityEngine.GameObject>( instance, fieldName);
            return ((fieldObject != null) 
                        && fieldObject.activeInHierarchy);
        }
        
        // Whether any active text under the selectable contains a letter.
        private static bool  HasReadableText( UnityEngine.UI.Selectable selectable) {
            // Only active text objects are checked. For example, "12/30" has no letter and gives
            // false, while "Claim 2" gives true.
            TMP_Text[] labels = selectable.GetComponentsInChildren<TMP_Text>(false);
            for ( int n = 0; (n < labels.Length); n++) {
                if (string.IsNullOrEmpty( labels[n].text)) {
                    continue;
                }
                string text = labels[n].text;
                for ( int i = 0; (i < text.Length); i++) {
                    if (char.IsLetter( text[i])) {
                        return true;
                    }
                }
            }
            return false;
        }
        
        // A LocText's currently displayed, cleaned text.
        private static string ReadText( LocText t) {
            // A null LocText and blank text both give the R fallback; other text has tags stripped
            // and is trimmed.
            if ((t == null)) {
                return StringTable.R();
            }
            string text = t.CurrentText;
            if (!string.IsNullOrWhiteSpace( text)) {
                return ExpansionChallengeNavigator.StripTags( text).Trim();
            }
            return StringTable.R();
        }
        
        // Localizes a loc key through the game's manager, cleaned.
        private static string Localize( string key) {
            if (string.IsNullOrEmpty( key)) {
                return null;
            }
            // A null LocalizationManager gives null, which counts as whitespace and returns null.
            string localized = LocalizationManager.Instance?.GetString( key);
            // Results that contain the StringTable.a marker are treated as untranslated and give
            // null.
            if ((string.IsNullOrWhiteSpace( localized) 
                        || localized.Contains( StringTable.a()))) {
                return null;
            }
            return ExpansionChallengeNavigator.StripTags( localized).Trim();
        }
        
        // Removes rich-text tags.
        private static string StripTags( string text) {
            // Symbols are replaced before tags are stripped, and a text with no '<' is returned as
            // is.
            text = CardTextHelper.ReplaceSymbols( text);
            if ((text.IndexOf( '<') < 0)) {
                return text;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder( text.Length);
            bool insideTag = false;
            string source = text;
            // Everything from '<' to the next '>' is dropped, and '>' itself is never copied. For
            // example, "a<b>c</b>d" becomes "acd".
            for ( int index = 0; (index < source.Length); index++) {
                char character = source[index];
                if ((character == '<')) {
                    insideTag = true;
                    continue;
                }
                if ((character == '>')) {
                    insideTag = false;
                    continue;
                }
                if (!insideTag) {
                    _ = builder.Append( character);
                }
            }
            return builder.ToString();
        }
        
        /// <summary>
        /// Subscribes at most once per instance, which is what the focusHooked flag is for.
        /// </summary>
        private void  HookFocusChanges() {
            if (this.focusHooked) {
                return;
            }
            FtueState.FocusedElementChanged +=  new System.Action(this.OnFocusedElementChanged);
            this.focusHooked = true;
        }
        
        // Follows the tutorial's focused element while this screen is on top.
        private void  OnFocusedElementChanged() {
            // Events are ignored while the navigator is closed or has no screen.
            if ((!this.isOpen 
                        || (this.screen == null))) {
                return;
            }
            // Another target on top of the stack keeps its own focus; this navigator only reacts
            // while it is the active one.
            if ((this.screens.Active != this)) {
                return;
            }
            // A repeat event for the element already held is ignored, so the single group is not
            // rebuilt or re-announced.
            if ((FtueState.FocusedElement == this.ftueFocus)) {
                return;
            }
            // After the FTUE ends, focus changes no longer rebuild anything here; Reset picks up
            // the full layout through its cleared signature.
            if (FtueState.FtueIsRunning) {
                this.FollowFtueFocus();
            }
        }
        
        /// <summary>
        /// This class is not a MonoBehaviour, so the coroutine is hosted by AnywhereCoroutine's
        /// unmanaged runner.
        /// </summary>
        private void  WaitForFtue() {
            // Any earlier wait is stopped first, so at most one wait coroutine runs at a time.
            this.StopFtueWait();
            this.ftueWait = global::TPCI.Coroutines.AnywhereCoroutine.Instance.@unmanaged.StartCoroutine( this.WaitForFtueRoutine());
        }
        
        private void  StopFtueWait() {
            if ((this.ftueWait != null)) {
                global::TPCI.Coroutines.AnywhereCoroutine.Instance.@unmanaged.StopCoroutine( this.ftueWait);
                this.ftueWait = null;
            }
        }
        
        // Waits while the tutorial's animator is disabled, then announces unless the tutorial is speaking a claim.
        private System.Collections.IEnumerator WaitForFtueRoutine() {
            FTUEManager ftueManager = ManagerSingleton<FTUEManager>.instance;
            UnityEngine.Animator ftueAnimator = ((ftueManager != null) 
                        ? ftueManager.GetComponent<UnityEngine.Animator>()
                        : null);
            // Waits one frame at a time while the FTUE runs and its animator is disabled. A
            // missing manager or animator ends the loop at once.
            while ((FtueState.FtueIsRunning 
                        && ((ftueAnimator != null) 
                        && !ftueAnimator.enabled))) {
                yield return null;
            }
            // One more frame passes after the loop before the announcement check.
            yield return null;
            // When the FTUE claiming state is active, the wait ends without speaking.
            if (FtueState.FtueSpeechClaimingStateActive) {
                this.ftueWait = null;
                yield break;
            }
            // ftueWait is cleared before announcing, so a later StopFtueWait does not stop a
            // coroutine that has already finished.
            this.ftueWait = null;
            // The navigator may have closed or lost its groups during the wait, so both are
            // checked again.
            if ((this.isOpen && (this.groups.Count > 0))) {
                this.Announce();
            }
        }
        
        // Reads a field by name through the inheritance chain.
        private static  T GetField<T>( object instance,  string fieldName) where T : class {
            if ((instance == null)) {
                return default(T);
            }
            // Walks up the base types because Type.GetField with NonPublic does not return private
            // fields declared on base classes.
            for ( System.Type type = instance.GetType(); (type != null); type = type.BaseType) {
                System.Reflection.FieldInfo field = type.GetField( fieldName, ( System.Reflection.BindingFlags.Instance | ( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)));
                if ((field != null)) {
                    // Stops at the first field with that name. If its value is not a T, the result
                    // is null and no base class is searched.
                    return ( field.GetValue( instance) as T);
                }
            }
            return default(T);
        }
        
        // Reads a field value by name through the inheritance chain.
        private static object GetFieldValue( object instance, string name) {
            if ((instance == null)) {
                return null;
            }
            for ( System.Type type = instance.GetType(); (type != null); type = type.BaseType) {
                System.Reflection.FieldInfo field = type.GetField( name, ( System.Reflection.BindingFlags.Instance | ( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)));
                if ((field != null)) {
                    return field.GetValue( instance);
                }
            }
            return null;
        }
        
        private static void  ReturnToHub() {
            // Set as the OnBack action of every group, so Back in any group leaves the challenge
            // screen in the same way.
            HubMenuAccessibility.TryDismissMenu();
        }
        
        // Orders by screen position, top to bottom then left to right.
        private static float  GetScreenOrder( UnityEngine.Transform transform) {
            // World y counts ten thousand times more than x, so higher items come first. For
            // example, (x 100, y 500) gives -4999900 and sorts before (x 900, y 400), which gives
            // -3999100.
            UnityEngine.Vector3 position = transform.position;
            return (((0f - position.y) * 10000f) + position.x);
        }
    }
}
